// Stand-in for the phone's Windows Runtime XAML framework (Windows.UI.Xaml and its Controls,
// Navigation, Media, Input and Data namespaces): the elements the project's pages use keep their
// state and raise their events as on the phone; the phone shell shows and drives them.
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.UI.Core;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Markup;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Navigation;

namespace Windows.UI.Xaml
{
    public enum Visibility { Visible = 0, Collapsed = 1 }
    public enum HorizontalAlignment { Left = 0, Center = 1, Right = 2, Stretch = 3 }
    public enum VerticalAlignment { Top = 0, Center = 1, Bottom = 2, Stretch = 3 }
    public enum TextWrapping { NoWrap = 1, Wrap = 2 }
    public enum TextAlignment { Center = 0, Left = 1, Right = 2, Justify = 3 }

    public struct Thickness
    {
        public Thickness(double uniform) : this(uniform, uniform, uniform, uniform) { }
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; internal set; }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);
    public delegate void WindowActivatedEventHandler(object sender, WindowActivatedEventArgs e);
    public delegate void SuspendingEventHandler(object sender, SuspendingEventArgs e);
    public delegate void ApplicationInitializationCallback(ApplicationInitializationCallbackParams p);
    public sealed class ApplicationInitializationCallbackParams { }
    public sealed class UnhandledExceptionEventArgs : EventArgs
    {
        public Exception Exception { get; internal set; }
        public bool Handled { get; set; }
    }

    public class DependencyObject
    {
        public CoreDispatcher Dispatcher => CoreDispatcher.Main;
    }

    public sealed class ResourceDictionary : Dictionary<object, object> { }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }
        public ManipulationModes ManipulationMode { get; set; }
        public event ManipulationDeltaEventHandler ManipulationDelta;

        internal bool ListensToManipulation => ManipulationDelta != null;
        internal void RaiseManipulationDelta(ManipulationDeltaRoutedEventArgs e) { ManipulationDelta?.Invoke(this, e); }
        internal virtual IEnumerable<object> LogicalChildren() { return Enumerable.Empty<object>(); }
    }

    public class FrameworkElement : UIElement
    {
        internal Dictionary<string, object> NameScope;

        public string Name { get; set; }
        public Style Style { get; set; }
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Stretch;
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Stretch;
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        /// <summary>
        /// With no layout pass, ActualWidth is just Width, or 0 when Width is unset. On the
        /// platform it is the size the last layout gave the element, even when Width is NaN.
        /// </summary>
        public double ActualWidth => double.IsNaN(Width) ? 0 : Width;
        public double ActualHeight => double.IsNaN(Height) ? 0 : Height;
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();
        public event RoutedEventHandler Loaded;

        internal void RaiseLoaded()
        {
            foreach (var child in LogicalChildren().OfType<FrameworkElement>()) child.RaiseLoaded();
            Loaded?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        }

        public object FindName(string name)
        {
            if (NameScope != null && NameScope.TryGetValue(name, out var found)) return found;
            if (Name == name) return this;
            return LogicalChildren().OfType<FrameworkElement>().Select(c => c.FindName(name)).FirstOrDefault(c => c != null);
        }
    }

    public sealed class Style { }

    public class DataTemplate : DependencyObject { }

    public sealed class Window
    {
        public static Window Current { get; } = new Window();
        private bool _activated;

        public UIElement Content { get; set; }
        public bool Visible { get; internal set; } = true;
        public event WindowActivatedEventHandler Activated;

        public void Activate()
        {
            if (_activated) return;
            RaiseActivated(CoreWindowActivationState.CodeActivated);
        }

        internal void RaiseActivated(CoreWindowActivationState state)
        {
            _activated = state != CoreWindowActivationState.Deactivated;
            Activated?.Invoke(this, new WindowActivatedEventArgs { WindowActivationState = state });
        }
    }

    public class Application
    {
        public static Application Current { get; private set; }

        public Application() { Current = this; }

        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();
        public event SuspendingEventHandler Suspending;
        public event EventHandler<object> Resuming;

        protected virtual void OnLaunched(LaunchActivatedEventArgs args) { }
        protected virtual void OnActivated(IActivatedEventArgs args) { }

        /// <summary>Loads the component's XAML, embedded in its assembly under the file's name.</summary>
        public static void LoadComponent(object component, Uri resourceLocator) { XamlLoader.Load(component, resourceLocator); }

        /// <summary>Launches the app in the phone shell and takes the user's actions from standard input.</summary>
        public static void Start(ApplicationInitializationCallback callback) { Windows.Phone.Shell.PhoneShell.Run(callback); }

        internal void Launch(string arguments) { OnLaunched(new LaunchActivatedEventArgs(arguments)); }
        internal void Activate(IActivatedEventArgs args) { OnActivated(args); }
        internal SuspendingOperation Suspend()
        {
            var operation = new SuspendingOperation();
            Suspending?.Invoke(this, new SuspendingEventArgs(operation));
            return operation;
        }
        internal void Resume() { Resuming?.Invoke(this, null); }
    }
}

namespace Windows.UI.Xaml.Markup
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public string Name { get; set; }
    }
}

namespace Windows.UI.Xaml.Data
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, string language);
        object ConvertBack(object value, Type targetType, object parameter, string language);
    }
}

namespace Windows.UI.Xaml.Input
{
    [Flags] public enum ManipulationModes { None = 0, Scale = 16, All = 0xFFFF }

    public struct ManipulationDelta
    {
        public float Scale { get; set; }
    }

    public sealed class ManipulationDeltaRoutedEventArgs : RoutedEventArgs
    {
        public ManipulationDelta Delta { get; internal set; }
        public bool Handled { get; set; }
    }

    public delegate void ManipulationDeltaEventHandler(object sender, ManipulationDeltaRoutedEventArgs e);
}

namespace Windows.UI.Xaml.Media
{
    public class Brush : DependencyObject { }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush() { }
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; set; }
    }
}

namespace Windows.UI.Xaml.Media.Animation
{
    public class Transition : DependencyObject { }
    public sealed class NavigationThemeTransition : Transition { }
    public sealed class TransitionCollection : List<Transition> { }
}

namespace Windows.UI.Xaml.Navigation
{
    public enum NavigationMode { New = 0, Back = 1, Forward = 2, Refresh = 3 }
    public enum NavigationCacheMode { Disabled = 0, Required = 1, Enabled = 2 }

    /// <summary>
    /// Only Parameter is carried. The platform's NavigationEventArgs also gives NavigationMode and
    /// SourcePageType, which pages here cannot read.
    /// </summary>
    public sealed class NavigationEventArgs : EventArgs
    {
        internal NavigationEventArgs(object parameter) { Parameter = parameter; }
        public object Parameter { get; }
    }

    public sealed class NavigatingCancelEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);
}

namespace Windows.UI.Xaml.Controls.Primitives
{
    public enum FlyoutPlacementMode { Top = 0, Bottom = 1, Left = 2, Right = 3, Full = 4 }

    public class FlyoutBase : DependencyObject
    {
        public FlyoutPlacementMode Placement { get; set; }

        /// <summary>
        /// placementTarget and Placement are ignored, and the shell only records this as the single
        /// open flyout, so showing another flyout replaces it. The platform positions the flyout
        /// relative to the target.
        /// </summary>
        public void ShowAt(FrameworkElement placementTarget) { Windows.Phone.Shell.PhoneShell.OpenFlyout = this; }

        public void Hide()
        {
            if (Windows.Phone.Shell.PhoneShell.OpenFlyout == this) Windows.Phone.Shell.PhoneShell.OpenFlyout = null;
        }
    }

    [ContentProperty(Name = "Content")]
    public class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;
        internal virtual void OnClick() { RaiseClick(); }
        internal void RaiseClick() { Click?.Invoke(this, new RoutedEventArgs { OriginalSource = this }); }
    }

    public class ToggleButton : ButtonBase
    {
        private bool? _isChecked = false;
        public event RoutedEventHandler Checked;

        public bool? IsChecked
        {
            get { return _isChecked; }
            set
            {
                if (_isChecked == value) return;
                _isChecked = value;
                OnCheckedChanged();
                if (value == true) Checked?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
            }
        }

        internal virtual void OnCheckedChanged() { }
        internal override void OnClick() { IsChecked = IsChecked != true; base.OnClick(); }
    }

    public sealed class RangeBaseValueChangedEventArgs : RoutedEventArgs
    {
        public double OldValue { get; internal set; }
        public double NewValue { get; internal set; }
    }

    public delegate void RangeBaseValueChangedEventHandler(object sender, RangeBaseValueChangedEventArgs e);

    public class RangeBase : Control
    {
        private double _value;
        public double Minimum { get; set; }
        /// <summary>
        /// Setting Minimum or Maximum later never coerces Value here. On the platform, changing
        /// either bound pulls Value into the new range.
        /// </summary>
        public double Maximum { get; set; } = 1;
        public event RangeBaseValueChangedEventHandler ValueChanged;

        public double Value
        {
            get { return _value; }
            set
            {
                var coerced = Math.Max(Minimum, Math.Min(Maximum, value));
                if (coerced == _value) return;
                var old = _value;
                _value = coerced;
                ValueChanged?.Invoke(this, new RangeBaseValueChangedEventArgs { OriginalSource = this, OldValue = old, NewValue = coerced });
            }
        }
    }

    public class Selector : ItemsControl
    {
        private int _selectedIndex = -1;
        public event SelectionChangedEventHandler SelectionChanged;

        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                if (value == _selectedIndex) return;
                var view = ItemsView;
                if (value < -1 || value >= view.Count) throw new ArgumentException("Value does not fall within the expected range.");
                var removed = _selectedIndex >= 0 && _selectedIndex < view.Count ? new List<object> { view[_selectedIndex] } : new List<object>();
                _selectedIndex = value;
                var added = value >= 0 ? new List<object> { view[value] } : new List<object>();
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(removed, added) { OriginalSource = this });
            }
        }

        public object SelectedItem => _selectedIndex >= 0 && _selectedIndex < ItemsView.Count ? ItemsView[_selectedIndex] : null;

        internal override void OnItemsSourceChanged() { _selectedIndex = -1; }
        internal void SelectSilently(int index) { _selectedIndex = index; }
    }
}

namespace Windows.UI.Xaml.Controls
{
    public enum AppBarClosedDisplayMode { Compact = 0, Minimal = 1, Hidden = 2 }
    public enum Symbol { Up = 0xE110, Cancel = 0xE10A, Refresh = 0xE149, Folder = 0xE188, OpenFile = 0xE1A5, Shop = 0xE14D }

    public sealed class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList<object> removedItems, IList<object> addedItems) { RemovedItems = removedItems; AddedItems = addedItems; }
        public IList<object> AddedItems { get; }
        public IList<object> RemovedItems { get; }
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class Control : FrameworkElement
    {
        public bool IsEnabled { get; set; } = true;
        public Brush Background { get; set; }
    }

    [ContentProperty(Name = "Content")]
    public class ContentControl : Control
    {
        public object Content { get; set; }
        internal override IEnumerable<object> LogicalChildren() { return Content == null ? Enumerable.Empty<object>() : new[] { Content }; }
    }

    [ContentProperty(Name = "Content")]
    public class UserControl : Control
    {
        public UIElement Content { get; set; }
        internal override IEnumerable<object> LogicalChildren() { return Content == null ? Enumerable.Empty<object>() : new object[] { Content }; }
    }

    public class Page : UserControl
    {
        public Frame Frame { get; internal set; }
        public AppBar BottomAppBar { get; set; }
        public NavigationCacheMode NavigationCacheMode { get; set; }

        protected internal virtual void OnNavigatedTo(NavigationEventArgs e) { }
        protected internal virtual void OnNavigatedFrom(NavigationEventArgs e) { }
        protected internal virtual void OnNavigatingFrom(NavigatingCancelEventArgs e) { }
    }

    /// <summary>Navigates between pages, keeping a back stack of each page's type and parameter.</summary>
    public class Frame : ContentControl
    {
        private readonly Stack<KeyValuePair<Type, object>> _backStack = new Stack<KeyValuePair<Type, object>>();
        private readonly Dictionary<Type, Page> _cache = new Dictionary<Type, Page>();
        private object _parameter;

        /// <summary>
        /// CacheSize is ignored, so every page whose cache mode is Enabled or Required stays cached
        /// for good. The platform keeps at most CacheSize pages with Enabled and discards the
        /// oldest.
        /// </summary>
        public int CacheSize { get; set; }
        public TransitionCollection ContentTransitions { get; set; }
        public bool CanGoBack => _backStack.Count > 0;
        public event NavigatedEventHandler Navigated;

        public bool Navigate(Type sourcePageType) { return Navigate(sourcePageType, null); }
        public bool Navigate(Type sourcePageType, object parameter) { return Navigate(sourcePageType, parameter, NavigationMode.New); }

        public void GoBack()
        {
            if (!CanGoBack) return;
            var entry = _backStack.Peek();
            if (Navigate(entry.Key, entry.Value, NavigationMode.Back)) _backStack.Pop();
        }

        private bool Navigate(Type type, object parameter, NavigationMode mode)
        {
            var old = Content as Page;
            if (old != null)
            {
                var navigating = new NavigatingCancelEventArgs();
                old.OnNavigatingFrom(navigating);
                if (navigating.Cancel) return false;
            }

            if (!_cache.TryGetValue(type, out var page))
            {
                page = (Page)Activator.CreateInstance(type);
                if (page.NavigationCacheMode != NavigationCacheMode.Disabled) _cache[type] = page;
            }

            if (old != null)
            {
                if (mode == NavigationMode.New) _backStack.Push(new KeyValuePair<Type, object>(old.GetType(), _parameter));
                old.OnNavigatedFrom(new NavigationEventArgs(parameter));
            }

            Content = page;
            _parameter = parameter;
            page.Frame = this;
            var args = new NavigationEventArgs(parameter);
            Navigated?.Invoke(this, args);
            page.OnNavigatedTo(args);
            Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => { if (Content == page) page.RaiseLoaded(); });
            return true;
        }
    }

    public class UIElementCollection : List<UIElement> { }

    [ContentProperty(Name = "Children")]
    public class Panel : FrameworkElement
    {
        public UIElementCollection Children { get; } = new UIElementCollection();
        public Brush Background { get; set; }
        internal override IEnumerable<object> LogicalChildren() { return Children; }
    }

    public class Grid : Panel { }

    public class StackPanel : Panel { }

    /// <summary>The surface the game's frames are presented to; the shell shows how many and their size.</summary>
    public class SwapChainPanel : Grid
    {
        private long _framesPresented;
        public long FramesPresented => global::System.Threading.Interlocked.Read(ref _framesPresented);
        public int FrameWidth { get; private set; }
        public int FrameHeight { get; private set; }

        public void Present(int width, int height)
        {
            FrameWidth = width;
            FrameHeight = height;
            global::System.Threading.Interlocked.Increment(ref _framesPresented);
        }
    }

    public sealed class ScrollViewer : ContentControl { }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = string.Empty;
        public TextWrapping TextWrapping { get; set; }
        public TextAlignment TextAlignment { get; set; }
    }

    public sealed class ProgressRing : Control
    {
        public bool IsActive { get; set; }
    }

    public class Button : ButtonBase { }

    public sealed class HyperlinkButton : ButtonBase
    {
        public Uri NavigateUri { get; set; }
        internal override void OnClick()
        {
            // The link is only written to standard output, whereas the platform opens the address
            // in the browser.
            if (NavigateUri != null) Console.WriteLine("opens " + NavigateUri.OriginalString);
            base.OnClick();
        }
    }

    public class CheckBox : ToggleButton { }

    public sealed class RadioButton : ToggleButton
    {
        public string GroupName { get; set; }
        /// <summary>
        /// Exclusion covers only the buttons placed in Group, which starts empty, and GroupName is
        /// never read. The platform unchecks the other buttons that share the group name, or the
        /// parent when no name is set.
        /// </summary>
        internal RadioButton[] Group = new RadioButton[0];

        internal override void OnClick() { IsChecked = true; RaiseClick(); }

        internal override void OnCheckedChanged()
        {
            if (IsChecked != true) return;
            foreach (var other in Group.Where(r => r != this)) other.IsChecked = false;
        }
    }

    public class IconElement : FrameworkElement { }

    public sealed class SymbolIcon : IconElement
    {
        public SymbolIcon() { }
        public SymbolIcon(Symbol symbol) { Symbol = symbol; }
        public Symbol Symbol { get; set; }
    }

    public sealed class FontIcon : IconElement
    {
        public string Glyph { get; set; }
    }

    public interface ICommandBarElement { }

    public class AppBarButton : Button, ICommandBarElement
    {
        public string Label { get; set; }
        public IconElement Icon { get; set; }
    }

    public sealed class AppBarToggleButton : ToggleButton, ICommandBarElement
    {
        public string Label { get; set; }
        public IconElement Icon { get; set; }
    }

    public class AppBar : ContentControl
    {
        private bool _isOpen;
        public AppBarClosedDisplayMode ClosedDisplayMode { get; set; }
        public event EventHandler<object> Closed;

        public bool IsOpen
        {
            get { return _isOpen; }
            set
            {
                if (_isOpen == value) return;
                _isOpen = value;
                if (!value) Closed?.Invoke(this, null);
            }
        }
    }

    [ContentProperty(Name = "PrimaryCommands")]
    public sealed class CommandBar : AppBar
    {
        public IList<ICommandBarElement> PrimaryCommands { get; } = new List<ICommandBarElement>();
        public IList<ICommandBarElement> SecondaryCommands { get; } = new List<ICommandBarElement>();
    }

    public class ItemCollection : List<object> { }

    [ContentProperty(Name = "Items")]
    public class ItemsControl : Control
    {
        private object _itemsSource;
        public ItemCollection Items { get; } = new ItemCollection();
        public DataTemplate ItemTemplate { get; set; }

        public object ItemsSource
        {
            get { return _itemsSource; }
            set { _itemsSource = value; OnItemsSourceChanged(); }
        }

        internal IList<object> ItemsView => _itemsSource is global::System.Collections.IEnumerable source ? source.Cast<object>().ToList() : (IList<object>)Items;
        internal virtual void OnItemsSourceChanged() { }
    }

    public sealed class ComboBox : Selector
    {
        public object Header { get; set; }
    }

    public sealed class ComboBoxItem : ContentControl { }

    public class ListViewBase : Selector
    {
        /// <summary>
        /// The body is empty, so nothing scrolls, unlike the platform, which brings the item into
        /// view.
        /// </summary>
        public void ScrollIntoView(object item) { }
    }

    public sealed class ListView : ListViewBase { }

    public sealed class Pivot : Selector
    {
        public Pivot() { SelectSilently(0); }
        public object Title { get; set; }
        internal override IEnumerable<object> LogicalChildren() { return Items; }
    }

    public sealed class PivotItem : ContentControl
    {
        public object Header { get; set; }
    }

    /// <summary>
    /// Slider inherits a Maximum of 1 here, while the platform's Slider defaults to 100.
    /// </summary>
    public sealed class Slider : RangeBase
    {
        public double StepFrequency { get; set; } = 1;
        public object Header { get; set; }
    }

    public sealed class ToggleSwitch : Control
    {
        private bool _isOn;
        public object Header { get; set; }
        public object OnContent { get; set; } = "On";
        public object OffContent { get; set; } = "Off";
        public event RoutedEventHandler Toggled;

        public bool IsOn
        {
            get { return _isOn; }
            set
            {
                if (_isOn == value) return;
                _isOn = value;
                Toggled?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
            }
        }
    }

    [ContentProperty(Name = "Items")]
    public sealed class MenuFlyout : FlyoutBase
    {
        public IList<MenuFlyoutItemBase> Items { get; } = new List<MenuFlyoutItemBase>();
    }

    public class MenuFlyoutItemBase : Control { }

    public sealed class MenuFlyoutItem : MenuFlyoutItemBase
    {
        public string Text { get; set; }
        public event RoutedEventHandler Click;
        internal void OnClick() { Click?.Invoke(this, new RoutedEventArgs { OriginalSource = this }); }
    }

    public class DataTemplateSelector
    {
        protected virtual DataTemplate SelectTemplateCore(object item) { return null; }
        protected virtual DataTemplate SelectTemplateCore(object item, DependencyObject container) { return null; }
    }
}
