// Stand-in for the maker's video and audio renderers (PriviFen.Video, PriviFen.Audio): no drawing
// or sound. The video renderer keeps every setting it is given, places its overlays in the swap-chain
// panel and presents each new frame to it at most once a vsync (1/60 s); the audio renderer opens a
// stand-in device and takes the samples.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using PriviFen.Engine;
using Windows.Storage.Streams;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace PriviFen.Video
{
    public enum VideoLayouts { StretchAspectRatio = 0, Screenshot = 1, Stretch = 2, Custom = Screenshot }
    public enum VideoAspectRatios { AspectRatioIgnored = 0, ForceSquarePixel = 1, Origin = AspectRatioIgnored, Ratio4to3 = ForceSquarePixel }
    public enum VideoAlignments { Center = 0, Left = 1, Right = 2 }
    public enum VideoEffects { Original = 0, Monochrome = 1, Sepia = 2, None = Original }
    public enum VideoQualities { Level0 = 0, Level1 = 1, Level2 = 2, Level3 = 3, Perfect = Level0, High = Level1, Normal = Level2, Low = Level3 }

    public sealed class VideoRenderer
    {
        public static VideoRenderer Default { get; } = new VideoRenderer();

        private readonly object _lock = new object();
        private readonly List<UIElement> _overlays = new List<UIElement>();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private double _nextVsync;
        private IOEVideoSource _source;
        private SwapChainPanel _panel;
        private byte[] _frame;
        private int _frameWidth, _frameHeight;
        private bool _hasNewFrame;

        public VideoLayouts Layout { get; set; }
        public VideoAspectRatios AspectRatio { get; set; }
        public float VideoScale { get; set; } = 1f;
        public VideoAlignments Alignment { get; set; }
        public VideoLayouts Layout2 { get; set; }
        public VideoAspectRatios AspectRatio2 { get; set; }
        public float VideoScale2 { get; set; } = 1f;
        public VideoAlignments Alignment2 { get; set; }
        public VideoEffects Effect { get; set; }
        public VideoQualities Quality { get; set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public int ContentWidth => _source?.Width ?? Width;
        public int ContentHeight => _source?.Height ?? Height;

        public void SetSize(int width, int height) { Width = width; Height = height; }
        public void SetVideoSource(IOEVideoSource source) { _source = source; }
        public void CommitChanges() { }

        public void SetSwapChainPanel(SwapChainPanel panel)
        {
            lock (_lock)
            {
                foreach (var overlay in _overlays) { _panel?.Children.Remove(overlay); panel.Children.Add(overlay); }
                _panel = panel;
            }
        }

        public void Add(UIElement overlay)
        {
            lock (_lock) { _overlays.Add(overlay); _panel?.Children.Add(overlay); }
        }

        public void Remove(UIElement overlay)
        {
            lock (_lock) { _overlays.Remove(overlay); _panel?.Children.Remove(overlay); }
        }

        /// <summary>Copies the source's current frame.</summary>
        public void Update(IBuffer frame)
        {
            lock (_lock)
            {
                _frame = frame.ToArray(0, (int)frame.Capacity);
                _frameWidth = _source?.Width ?? Width;
                _frameHeight = _source?.Height ?? Height;
                _hasNewFrame = true;
            }
        }

        /// <summary>Presents a new frame to the panel, then waits for the next vsync.</summary>
        public void Render()
        {
            lock (_lock)
            {
                if (_hasNewFrame && _panel != null) _panel.Present(_frameWidth, _frameHeight);
                _hasNewFrame = false;
            }
            var now = _clock.Elapsed.TotalMilliseconds;
            _nextVsync = Math.Max(_nextVsync + 1000.0 / 60, now);
            var wait = _nextVsync - now;
            if (wait > 0) Thread.Sleep(TimeSpan.FromMilliseconds(wait));
        }

        public void Clear()
        {
            lock (_lock) { _frame = null; _hasNewFrame = false; }
        }

        public void Trim()
        {
            lock (_lock) _frame = null;
        }
    }
}

namespace PriviFen.Audio
{
    public sealed class AudioRenderer
    {
        public static AudioRenderer Default { get; } = new AudioRenderer();

        public bool IsOn { get; set; } = true;
        public int Volume { get; set; } = 80;
        public int AudioFormat { get; private set; }
        public int AudioChannels { get; private set; }
        public int AudioSamplesPerSecond { get; private set; }
        public int AudioBitsPerSample { get; private set; }
        public int AudioBlockAlignment { get; private set; }
        public event EventHandler<object> AudioFormatChanged;

        /// <summary>Opens the stand-in device: 16-bit stereo PCM at 44.1 kHz.</summary>
        public void Initialize()
        {
            AudioFormat = 1;
            AudioChannels = 2;
            AudioSamplesPerSecond = 44100;
            AudioBitsPerSample = 16;
            AudioBlockAlignment = 4;
            AudioFormatChanged?.Invoke(this, null);
        }

        public void RenderAudio(IBuffer samples)
        {
            // the stand-in device plays nothing
        }
    }
}
