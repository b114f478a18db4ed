// Stand-in for the phone itself (the host): launches the app as the phone does, then reads the
// user's actions from standard input, one a line, and prints what they bring (see README.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Windows.ApplicationModel.Activation;
using Windows.Foundation.Collections;
using Windows.Graphics.Display;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Input;

namespace Windows.Phone.Shell
{
    internal static class PhoneShell
    {
        private sealed class ShellError : Exception { public ShellError(string message) : base(message) { } }

        private sealed class Picker
        {
            public string Kind, CommitText, SuggestedName;
            public List<string> FileTypes;
            public ValueSet Data;
        }

        internal static FlyoutBase OpenFlyout;
        private static MessageDialog _dialog;
        private static TaskCompletionSource<IUICommand> _dialogResult;
        private static Picker _picker;

        private static CoreDispatcher Ui => CoreDispatcher.Main;
        private static Page CurrentPage => (Window.Current.Content as Frame)?.Content as Page;

        public static void Run(ApplicationInitializationCallback callback)
        {
            Console.OutputEncoding = Encoding.UTF8;
            Ui.Start();
            Console.WriteLine("phone: starting the app (commands: screen, tap, select, slide, answer, pick, back, pinch, rotate, deactivate, activate, suspend, resume, wait, tile, quit)");
            OnUi(() =>
            {
                callback(new ApplicationInitializationCallbackParams());
                Application.Current.Launch(string.Join(" ", Environment.GetCommandLineArgs().Skip(1)));
            });
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (!Execute(line.Trim())) return;
            }
            Close();
        }

        private static bool Execute(string line)
        {
            if (line.Length == 0) return true;
            var space = line.IndexOf(' ');
            var command = space < 0 ? line : line.Substring(0, space);
            var argument = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
            var words = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (command)
            {
                case "screen": OnUi(() => Console.Write(Screen())); break;
                case "tap": OnUi(() => Tap(argument)); break;
                case "select": OnUi(() => Find<Selector>(words.ElementAtOrDefault(0)).SelectedIndex = Number(words, 1, "select NAME INDEX")); break;
                case "slide": OnUi(() => Find<RangeBase>(words.ElementAtOrDefault(0)).Value = Number(words, 1, "slide NAME VALUE")); break;
                case "answer": OnUi(() => Answer(argument)); break;
                case "pick": OnUi(() => Pick(argument)); break;
                case "back":
                    bool leave = false;
                    OnUi(() => leave = Back());
                    if (leave) { Close(); return false; }
                    break;
                case "pinch": OnUi(() => Pinch(argument)); break;
                case "rotate": OnUi(() => DisplayInformation.GetForCurrentView().Rotate(Orientation(argument))); break;
                case "deactivate": OnUi(() => Window.Current.RaiseActivated(CoreWindowActivationState.Deactivated)); break;
                case "activate": OnUi(() => Window.Current.RaiseActivated(CoreWindowActivationState.CodeActivated)); break;
                case "suspend": Suspend(); break;
                case "resume": OnUi(() => { Application.Current.Resume(); Window.Current.Visible = true; Window.Current.RaiseActivated(CoreWindowActivationState.CodeActivated); }); break;
                case "wait": global::System.Threading.Thread.Sleep(int.TryParse(argument, out var ms) ? ms : 0); Ui.WaitIdle(); break;
                case "tile": Console.WriteLine(Tile()); break;
                case "quit": Close(); return false;
                default: Console.WriteLine("unknown command: " + command); break;
            }
            return _closed == false;
        }

        private static bool _closed;

        /// <summary>Runs an action on the UI thread, waits until the app is idle and prints why it failed, if it did.</summary>
        private static void OnUi(Action action)
        {
            Exception error = null;
            Ui.Invoke(() => { try { action(); } catch (Exception e) { error = e; } });
            if (error != null) Console.WriteLine(error is ShellError ? error.Message : "error: " + error.Message);
        }

        private static int Number(string[] words, int index, string usage)
        {
            if (words.Length <= index || !int.TryParse(words[index], out var value)) throw new ShellError("usage: " + usage);
            return value;
        }

        private static DisplayOrientations Orientation(string name)
        {
            if (!Enum.TryParse<DisplayOrientations>(name, true, out var orientation) || orientation == DisplayOrientations.None || !Enum.IsDefined(orientation))
                throw new ShellError("usage: rotate portrait|landscape|landscapeflipped|portraitflipped");
            return orientation;
        }

        private static void Suspend()
        {
            Windows.ApplicationModel.SuspendingOperation operation = null;
            OnUi(() =>
            {
                Window.Current.Visible = false;
                Window.Current.RaiseActivated(CoreWindowActivationState.Deactivated);
                operation = Application.Current.Suspend();
            });
            // A late app only gets a message and the shell goes on, while Windows ends an app that
            // misses its suspending deadline.
            if (operation != null && !operation.WaitDeferrals()) Console.WriteLine("the app did not finish suspending in time");
            Ui.WaitIdle();
        }

        private static void Close()
        {
            if (_closed) return;
            _closed = true;
            Suspend();
            Console.WriteLine("the app was closed");
        }

        // ---- dialogs, pickers ----

        internal static Task<IUICommand> ShowDialog(MessageDialog dialog)
        {
            if (_dialog != null) throw new UnauthorizedAccessException("Access is denied.");
            _dialog = dialog;
            _dialogResult = new TaskCompletionSource<IUICommand>();
            Console.WriteLine(DescribeDialog());
            return _dialogResult.Task;
        }

        private static void Answer(string label)
        {
            if (_dialog == null) throw new ShellError("no dialog is open");
            var command = _dialog.Commands.FirstOrDefault(c => c.Label == label) ?? throw new ShellError("the dialog has no button " + label);
            CloseDialog(command);
        }

        private static void CloseDialog(IUICommand command)
        {
            var result = _dialogResult;
            _dialog = null;
            command?.Invoked?.Invoke(command);
            result.SetResult(command);
        }

        internal static void OpenPicker(string kind, List<string> fileTypes, ValueSet data, string commitText, string suggestedName = null)
        {
            _picker = new Picker { Kind = kind, FileTypes = fileTypes, Data = data, CommitText = commitText, SuggestedName = suggestedName };
            Console.WriteLine(DescribePicker());
        }

        private static void Pick(string path)
        {
            var picker = _picker ?? throw new ShellError("no picker is open");
            IActivatedEventArgs args;
            bool cancel = path.Length == 0;
            if (!cancel) path = Path.GetFullPath(path);
            if (!cancel && picker.Kind == "save" && Path.GetExtension(path).Length == 0) path += picker.FileTypes.FirstOrDefault();
            if (picker.Kind == "folder")
            {
                if (!cancel && !Directory.Exists(path)) throw new ShellError("no such folder: " + path);
                args = new FolderPickerContinuationEventArgs(picker.Data, cancel ? null : new StorageFolder(path));
            }
            else
            {
                if (!cancel && !picker.FileTypes.Contains("*") && !picker.FileTypes.Any(t => t.Equals(Path.GetExtension(path), StringComparison.OrdinalIgnoreCase)))
                    throw new ShellError("the picker shows only " + string.Join(", ", picker.FileTypes) + " files");
                if (picker.Kind == "save")
                {
                    if (!cancel) File.WriteAllBytes(path, new byte[0]);
                    args = new FileSavePickerContinuationEventArgs(picker.Data, cancel ? null : new StorageFile(path));
                }
                else
                {
                    if (!cancel && !File.Exists(path)) throw new ShellError("no such file: " + path);
                    args = new FileOpenPickerContinuationEventArgs(picker.Data, cancel ? new List<StorageFile>() : new List<StorageFile> { new StorageFile(path) });
                }
            }
            _picker = null;
            Application.Current.Activate(args);
        }

        // ---- user input on the page ----

        /// <summary>Presses the back button; true when nothing handled it, so the app is left.</summary>
        private static bool Back()
        {
            var page = CurrentPage;
            if (_dialog != null) CloseDialog(null);
            else if (_picker != null) Pick(string.Empty);
            else if (OpenFlyout != null) OpenFlyout.Hide();
            else if (page?.BottomAppBar != null && page.BottomAppBar.IsOpen) page.BottomAppBar.IsOpen = false;
            else return !Windows.Phone.UI.Input.HardwareButtons.RaiseBackPressed();
            return false;
        }

        private static void Pinch(string direction)
        {
            if (direction != "in" && direction != "out") throw new ShellError("usage: pinch in|out");
            var targets = Visible(CurrentPage).OfType<UIElement>().Where(e => e.ListensToManipulation).ToList();
            if (targets.Count == 0) throw new ShellError("nothing on the screen responds to a pinch");
            foreach (var target in targets)
                target.RaiseManipulationDelta(new ManipulationDeltaRoutedEventArgs { Delta = new ManipulationDelta { Scale = direction == "in" ? 0.5f : 2f } });
        }

        private static void Tap(string text)
        {
            if (_dialog != null) throw new ShellError("a dialog is open: answer it first");
            if (_picker != null) throw new ShellError("a picker is open: pick first");
            var page = CurrentPage;
            if (OpenFlyout is MenuFlyout menu)
            {
                var item = menu.Items.OfType<MenuFlyoutItem>().FirstOrDefault(i => i.Visibility == Visibility.Visible && (i.Name == text || i.Text == text));
                menu.Hide();
                if (item != null) { Enabled(item, text); item.OnClick(); return; }
            }

            var element = Visible(page).FirstOrDefault(e => (e is ButtonBase || e is ToggleSwitch) && Keys(e).Contains(text));
            if (element != null)
            {
                Enabled((Control)element, text);
                if (element is ToggleSwitch toggle) toggle.IsOn = !toggle.IsOn;
                else ((ButtonBase)element).OnClick();
                return;
            }

            var bar = page?.BottomAppBar as CommandBar;
            if (bar != null && bar.Visibility == Visibility.Visible)
            {
                if (text == "...") { bar.IsOpen = !bar.IsOpen; return; }
                var button = BarButtons(bar).FirstOrDefault(b => Keys(b).Contains(text));
                if (button != null)
                {
                    Enabled(button, text);
                    button.OnClick();
                    bar.IsOpen = false;
                    return;
                }
            }
            throw new ShellError("nothing to tap named " + text);
        }

        private static void Enabled(Control control, string text)
        {
            if (!control.IsEnabled) throw new ShellError(text + " is disabled");
        }

        private static T Find<T>(string name) where T : class
        {
            return Visible(CurrentPage).OfType<T>().FirstOrDefault(e => (e as FrameworkElement)?.Name == name) ?? throw new ShellError("nothing on the screen named " + name);
        }

        private static IEnumerable<string> Keys(object element)
        {
            if (element is FrameworkElement fe && fe.Name != null) yield return fe.Name;
            if (element is AppBarButton ab) yield return ab.Label;
            if (element is AppBarToggleButton atb) yield return atb.Label;
            if (element is ContentControl cc && TextOf(cc.Content) is string content) yield return content;
            if (element is ToggleSwitch ts && ts.Header is string header) yield return header;
        }

        private static IEnumerable<ButtonBase> BarButtons(CommandBar bar)
        {
            var shown = bar.IsOpen || bar.ClosedDisplayMode == AppBarClosedDisplayMode.Compact ? bar.PrimaryCommands : Enumerable.Empty<ICommandBarElement>();
            if (bar.IsOpen) shown = shown.Concat(bar.SecondaryCommands);
            return shown.OfType<ButtonBase>().Where(b => b.Visibility == Visibility.Visible);
        }

        /// <summary>The visible elements of a page, in order; only the selected item of a pivot is visible.</summary>
        private static IEnumerable<object> Visible(object element)
        {
            if (element == null || element is UIElement ui && ui.Visibility != Visibility.Visible) yield break;
            yield return element;
            var children = element is Pivot pivot ? new[] { pivot.SelectedItem } : element is UIElement e && !(e is ButtonBase) ? e.LogicalChildren() : Enumerable.Empty<object>();
            foreach (var child in children.Where(c => c is UIElement))
                foreach (var visible in Visible(child)) yield return visible;
        }

        // ---- what the phone shows ----

        private static string TextOf(object content)
        {
            switch (content)
            {
                case null: return null;
                case string s: return s;
                case TextBlock t: return t.Text;
                case ContentControl c: return TextOf(c.Content);
                case StorageFolder folder: return folder.Name + "/";
                case IStorageItem item: return item.Name;
                case UIElement _: return null;
                default: return content.ToString();
            }
        }

        private static string Screen()
        {
            var page = CurrentPage;
            var screen = new StringBuilder();
            screen.AppendLine("== " + (page == null ? "(no page)" : page.GetType().Name) + " ==");
            if (page != null) foreach (var element in Visible(page)) Describe(element, screen);
            if (page?.BottomAppBar is CommandBar bar && bar.Visibility == Visibility.Visible)
            {
                var buttons = BarButtons(bar).Select(b => "[" + Label(b) + (b is ToggleButton t ? (t.IsChecked == true ? ": on" : ": off") : "") + (b.IsEnabled ? "" : " (disabled)") + "]");
                screen.AppendLine("app bar (" + bar.ClosedDisplayMode.ToString().ToLowerInvariant() + (bar.IsOpen ? ", open" : "") + "): " + string.Join(" ", buttons.Concat(new[] { "[...]" })));
            }
            if (OpenFlyout is MenuFlyout menu)
                screen.AppendLine("menu: " + string.Join(" ", menu.Items.OfType<MenuFlyoutItem>().Where(i => i.Visibility == Visibility.Visible).Select(i => "[" + i.Text + "]")));
            if (_dialog != null) screen.AppendLine(DescribeDialog());
            if (_picker != null) screen.AppendLine(DescribePicker());
            return screen.ToString();
        }

        private static string Label(ButtonBase button)
        {
            return button is AppBarButton ab ? ab.Label : button is AppBarToggleButton atb ? atb.Label : TextOf(button.Content);
        }

        private static void Describe(object element, StringBuilder screen)
        {
            var fe = element as FrameworkElement;
            string state = null, text = null;
            switch (element)
            {
                case SwapChainPanel panel:
                    screen.AppendLine(string.Format("game screen: {0} frames presented{1}", panel.FramesPresented, panel.FramesPresented > 0 ? string.Format(", {0}x{1}", panel.FrameWidth, panel.FrameHeight) : ""));
                    return;
                case Pivot pivot:
                    text = TextOf(pivot.Title);
                    state = string.Join(" ", pivot.Items.OfType<PivotItem>().Select((p, i) => i == pivot.SelectedIndex ? "*" + TextOf(p.Header) + "*" : TextOf(p.Header)));
                    break;
                case Selector selector:
                    text = TextOf((selector as ComboBox)?.Header);
                    state = "selected " + selector.SelectedIndex + "; items: " + string.Join(", ", selector.ItemsView.Select((item, i) => i + " \"" + TextOf(item) + "\""));
                    break;
                case ToggleSwitch toggle:
                    text = TextOf(toggle.Header);
                    state = TextOf(toggle.IsOn ? toggle.OnContent : toggle.OffContent) + (toggle.IsOn ? " (on)" : " (off)");
                    break;
                case ToggleButton check:
                    text = TextOf(check.Content);
                    state = check.IsChecked == true ? "checked" : "unchecked";
                    break;
                case ButtonBase button:
                    text = TextOf(button.Content);
                    break;
                case RangeBase range:
                    text = TextOf((range as Slider)?.Header);
                    state = range.Value + " (" + range.Minimum + " to " + range.Maximum + ")";
                    break;
                case TextBlock block:
                    if (string.IsNullOrEmpty(block.Text) && block.Name == null) return;
                    text = block.Text;
                    break;
                case ProgressRing ring:
                    if (!ring.IsActive) return;
                    state = "busy";
                    break;
                case ContentControl content when content.Content is string && !(content is PivotItem):
                    text = (string)content.Content;
                    break;
                default:
                    return;
            }
            if (element is Control control && !control.IsEnabled) state = (state == null ? "" : state + ", ") + "disabled";
            screen.AppendLine(element.GetType().Name + (fe?.Name != null ? " " + fe.Name : "") + (text != null ? " \"" + text.Replace("\r\n", "\n").Replace("\n", "\\n") + "\"" : "") + (state != null ? ": " + state : ""));
        }

        private static string DescribeDialog()
        {
            return "dialog \"" + _dialog.Title + "\": " + _dialog.Content.Replace("\r\n", " ") + " " + string.Join(" ", _dialog.Commands.Select(c => "[" + c.Label + "]"));
        }

        private static string DescribePicker()
        {
            var what = _picker.Kind == "folder" ? "a folder" : _picker.Kind == "save" ? "where to save (" + _picker.SuggestedName + ")" : "a file";
            return "picker: choose " + what + (_picker.FileTypes.Count > 0 ? " of " + string.Join(", ", _picker.FileTypes) : "") + " to " + _picker.CommitText + "; pick PATH, or pick to cancel";
        }

        private static string Tile()
        {
            var file = Windows.UI.Notifications.TileUpdater.TileFile;
            if (!File.Exists(file)) return "tile: the app's default tile";
            var tile = XDocument.Load(file);
            var texts = tile.Descendants("text").Select(t => t.Value).Where(t => t.Length > 0).Distinct();
            var image = tile.Descendants("image").Select(i => (string)i.Attribute("src")).FirstOrDefault();
            var local = image != null && image.StartsWith("ms-appdata:///local/") ? Path.Combine(ApplicationData.Current.LocalFolder.Path, image.Substring(20)) : null;
            return "tile: " + string.Join(" ", texts) + ", image " + image + (local != null && File.Exists(local) ? " (" + new FileInfo(local).Length + " bytes)" : " (missing)");
        }
    }
}
