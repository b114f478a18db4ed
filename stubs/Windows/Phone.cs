// Stand-in for the phone's Windows Runtime services: the app package and its resources, suspending,
// the store (an unpaid trial), live tiles, the JPEG encoder, the display, the status bar, the
// hardware back button and message dialogs. Each is plain and kept for the phone shell to show.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Windows.Data.Xml.Dom;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.ApplicationModel
{
    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }

    public sealed class PackageId
    {
        public PackageVersion Version
        {
            get
            {
                // Reads the entry assembly's version, while Windows takes the version from the app
                // package manifest; a Build or Revision the assembly leaves undefined (-1) becomes
                // zero.
                var version = global::System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
                return new PackageVersion { Major = (ushort)version.Major, Minor = (ushort)version.Minor, Build = (ushort)Math.Max(0, version.Build), Revision = (ushort)Math.Max(0, version.Revision) };
            }
        }
    }

    public sealed class Package
    {
        public static Package Current { get; } = new Package();
        public PackageId Id { get; } = new PackageId();
    }

    public sealed class SuspendingDeferral
    {
        private readonly TaskCompletionSource<bool> _done;
        internal SuspendingDeferral(TaskCompletionSource<bool> done) { _done = done; }
        public void Complete() { _done.TrySetResult(true); }
    }

    public sealed class SuspendingOperation
    {
        private readonly List<Task> _deferrals = new List<Task>();
        public SuspendingDeferral GetDeferral()
        {
            var done = new TaskCompletionSource<bool>();
            _deferrals.Add(done.Task);
            return new SuspendingDeferral(done);
        }
        internal bool WaitDeferrals() { return Task.WaitAll(_deferrals.ToArray(), TimeSpan.FromSeconds(5)); }
    }

    public sealed class SuspendingEventArgs
    {
        internal SuspendingEventArgs(SuspendingOperation operation) { SuspendingOperation = operation; }
        public SuspendingOperation SuspendingOperation { get; }
    }
}

namespace Windows.ApplicationModel.Resources.Core
{
    public sealed class ResourceContext
    {
        public static ResourceContext GetForCurrentView() { return new ResourceContext(); }
    }

    public sealed class ResourceManager
    {
        public static ResourceManager Current { get; } = new ResourceManager();
        public ResourceMap MainResourceMap { get; } = new ResourceMap();
    }

    /// <summary>The app package's files: those under the app's output folder.</summary>
    public sealed class ResourceMap
    {
        public ResourceCandidate GetValue(string resource, ResourceContext context)
        {
            // The context is ignored and the name is joined to the app's output folder, while
            // Windows uses the context to choose among qualified candidates.
            return new ResourceCandidate(Path.Combine(AppContext.BaseDirectory, resource));
        }
    }

    public sealed class ResourceCandidate
    {
        private readonly string _path;
        internal ResourceCandidate(string path) { _path = path; }
        public Task<StorageFile> GetValueAsFileAsync() { return StorageFile.GetFileFromPathAsync(_path); }
    }
}

namespace Windows.ApplicationModel.Store
{
    public delegate void LicenseChangedEventHandler();

    /// <summary>The store's answer for this app: an active trial, never paid.</summary>
    public sealed class LicenseInformation
    {
        internal LicenseInformation() { }
        public bool IsActive { get; internal set; } = true;
        public bool IsTrial { get; internal set; } = true;
        /// <summary>
        /// Nothing in this stub raises LicenseChanged.
        /// </summary>
        public event LicenseChangedEventHandler LicenseChanged;
    }

    public static class CurrentApp
    {
        public static LicenseInformation LicenseInformation { get; } = new LicenseInformation();

        public static Task<string> RequestAppPurchaseAsync(bool includeReceipt)
        {
            // Always refuses: the license stays a trial and the result is empty even when a
            // receipt is asked for, while the store shows its purchase flow.
            Console.WriteLine("store: the purchase was not completed");
            return Task.FromResult(string.Empty);
        }
    }
}

namespace Windows.UI.Notifications
{
    public enum TileTemplateType { TileSquareImage = 0, TileWideImage = 8, TileSquare310x310ImageAndText01 = 78 }

    public sealed class TileNotification
    {
        public TileNotification(XmlDocument content) { Content = content; }
        public XmlDocument Content { get; }
    }

    /// <summary>Keeps the app's tile (in the local folder, as the start screen keeps it) for the shell to show.</summary>
    public sealed class TileUpdater
    {
        internal static string TileFile => Path.Combine(ApplicationData.Current.LocalFolder.Path, ".tile.xml");
        public void Clear() { File.Delete(TileFile); }
        public void Update(TileNotification notification) { File.WriteAllText(TileFile, notification.Content.GetXml()); }
    }

    public static class TileUpdateManager
    {
        public static TileUpdater CreateTileUpdaterForApplication() { return new TileUpdater(); }

        public static XmlDocument GetTemplateContent(TileTemplateType type)
        {
            var binding = type == TileTemplateType.TileSquare310x310ImageAndText01
                ? "<binding template=\"TileSquare310x310ImageAndText01\"><image id=\"1\" src=\"\"/><text id=\"1\"></text></binding>"
                : "<binding template=\"" + type + "\"><image id=\"1\" src=\"\"/></binding>";
            var document = new XmlDocument();
            document.LoadXml("<tile><visual version=\"2\">" + binding + "</visual></tile>");
            return document;
        }
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Rgba8 = 30, Bgra8 = 87 }
    public enum BitmapAlphaMode { Premultiplied = 0, Straight = 1, Ignore = 2 }

    /// <summary>Writes a real JPEG, handing on to StbImageWriteSharp.</summary>
    public sealed class BitmapEncoder
    {
        public static Guid JpegEncoderId { get; } = new Guid("1a34f5c1-4a5a-46dc-b644-1f4567e7a676");
        private readonly Stream _stream;
        private byte[] _rgb;
        private int _width, _height;

        private BitmapEncoder(Stream stream) { _stream = stream; }

        public static Task<BitmapEncoder> CreateAsync(Guid encoderId, IRandomAccessStream stream)
        {
            // The encoder ID is ignored, so the output is always JPEG, and only this stub's
            // RandomAccessStream gets past the cast; Windows accepts any IRandomAccessStream.
            return Task.FromResult(new BitmapEncoder(((RandomAccessStream)stream).Stream));
        }

        public void SetPixelData(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode, uint width, uint height, double dpiX, double dpiY, byte[] pixels)
        {
            // The alpha mode and both DPI values are ignored, while Windows records the DPI in the
            // image.
            _width = (int)width;
            _height = (int)height;
            _rgb = new byte[_width * _height * 3];
            bool bgra = pixelFormat == BitmapPixelFormat.Bgra8;
            for (int i = 0; i < _width * _height; i++)
            {
                _rgb[i * 3] = pixels[i * 4 + (bgra ? 2 : 0)];
                _rgb[i * 3 + 1] = pixels[i * 4 + 1];
                _rgb[i * 3 + 2] = pixels[i * 4 + (bgra ? 0 : 2)];
            }
        }

        public Task FlushAsync()
        {
            new StbImageWriteSharp.ImageWriter().WriteJpg(_rgb, _width, _height, StbImageWriteSharp.ColorComponents.RedGreenBlue, _stream, 90);
            _stream.Flush();
            return Task.CompletedTask;
        }
    }
}

namespace Windows.Graphics.Display
{
    [Flags] public enum DisplayOrientations { None = 0, Landscape = 1, Portrait = 2, LandscapeFlipped = 4, PortraitFlipped = 8 }

    public sealed class DisplayInformation
    {
        private static readonly DisplayInformation Current = new DisplayInformation();
        public static DisplayInformation GetForCurrentView() { return Current; }
        public DisplayOrientations CurrentOrientation { get; private set; } = DisplayOrientations.Portrait;
        public event Windows.Foundation.TypedEventHandler<DisplayInformation, object> OrientationChanged;

        internal void Rotate(DisplayOrientations orientation)
        {
            CurrentOrientation = orientation;
            bool portrait = orientation == DisplayOrientations.Portrait || orientation == DisplayOrientations.PortraitFlipped;
            Windows.UI.Core.CoreWindow.Current.Bounds = portrait ? new Windows.Foundation.Rect(0, 0, 480, 800) : new Windows.Foundation.Rect(0, 0, 800, 480);
            OrientationChanged?.Invoke(this, null);
        }
    }
}

namespace Windows.UI.ViewManagement
{
    public sealed class StatusBarProgressIndicator
    {
        /// <summary>
        /// These do nothing here, as do the status bar's ShowAsync and HideAsync, while on the
        /// phone they show or hide the indicator and the bar.
        /// </summary>
        public Task ShowAsync() { return Task.CompletedTask; }
        public Task HideAsync() { return Task.CompletedTask; }
    }

    public sealed class StatusBar
    {
        private static readonly StatusBar Current = new StatusBar();
        public static StatusBar GetForCurrentView() { return Current; }
        public StatusBarProgressIndicator ProgressIndicator { get; } = new StatusBarProgressIndicator();
        public Task ShowAsync() { return Task.CompletedTask; }
        public Task HideAsync() { return Task.CompletedTask; }
    }
}

namespace Windows.Phone.UI.Input
{
    public sealed class BackPressedEventArgs
    {
        public bool Handled { get; set; }
    }

    public static class HardwareButtons
    {
        public static event EventHandler<BackPressedEventArgs> BackPressed;

        internal static bool RaiseBackPressed()
        {
            var args = new BackPressedEventArgs();
            BackPressed?.Invoke(null, args);
            return args.Handled;
        }
    }
}

namespace Windows.UI.Popups
{
    public delegate void UICommandInvokedHandler(IUICommand command);

    public interface IUICommand
    {
        string Label { get; set; }
        object Id { get; set; }
        UICommandInvokedHandler Invoked { get; set; }
    }

    public sealed class UICommand : IUICommand
    {
        public UICommand(string label) { Label = label; }
        public UICommand(string label, UICommandInvokedHandler action) : this(label) { Invoked = action; }
        public UICommand(string label, UICommandInvokedHandler action, object commandId) : this(label, action) { Id = commandId; }
        public string Label { get; set; }
        public object Id { get; set; }
        public UICommandInvokedHandler Invoked { get; set; }
    }

    /// <summary>Shown by the phone shell; completes with the command the user presses.</summary>
    public sealed class MessageDialog
    {
        public MessageDialog(string content, string title) { Content = content; Title = title; }
        public string Content { get; set; }
        public string Title { get; set; }
        public IList<IUICommand> Commands { get; } = new List<IUICommand>();
        public uint DefaultCommandIndex { get; set; }

        public Task<IUICommand> ShowAsync()
        {
            if (Commands.Count == 0) Commands.Add(new UICommand("Close"));
            return Windows.Phone.Shell.PhoneShell.ShowDialog(this);
        }
    }
}
