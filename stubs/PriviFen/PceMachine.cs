// Stand-in for the maker's PC Engine machine (PriviFen.PCE): not an emulator. It keeps a non-empty
// ROM, counts frames while powered on, draws each frame from the ROM and the frame number, adds a
// frame of audio, keeps the game's backup RAM as <filename>.sav in saveRamDirectory, and saves and
// loads states that carry the frame number and the game's identity.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using PriviFen.Engine;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace PriviFen.PCE
{
    public sealed class PceMachine : IOEMachine
    {
        public static PceMachine Default { get; } = new PceMachine();

        private static readonly byte[] StateMagic = { (byte)'P', (byte)'C', (byte)'E', (byte)'S' };
        private readonly object _lock = new object();
        private byte[] _rom;
        private byte[] _identity;
        private byte[] _backupRam = new byte[2048];
        private string _backupRamPath;
        private long _frame;
        private byte[] _video;
        private readonly byte[] _audio = new byte[16 * 1024];
        private int _samplesPerFrame = 735;

        private PceMachine() { SetScreen(256, 224); AudioBuffer = _audio.AsBuffer(); AudioBuffer.Length = 0; }

        public event EventHandler<IDictionary<string, string>> RequestEnvironmentVariables;
        public event TypedEventHandler<IOEVideoSource, object> VideoSizeChanged;

        public bool IsPowerOn { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public IBuffer VideoBuffer { get; private set; }
        public IBuffer AudioBuffer { get; }
        private IOEInputSource _inputSource;

        public void SetInputSource(IOEInputSource source) { _inputSource = source; }

        public void SetPreferedAudioFormat(int format, int channels, int samplesPerSecond, int bitsPerSample, int blockAlignment)
        {
            _samplesPerFrame = samplesPerSecond / 60 * channels;
        }

        public bool LoadGame(IBuffer game, IDictionary<string, object> properties)
        {
            var rom = game != null ? game.ToArray() : properties.TryGetValue("privatepath", out var path) ? File.ReadAllBytes((string)path) : null;
            if (rom == null || rom.Length == 0) return false;

            Power(false);
            var variables = new Dictionary<string, string>();
            RequestEnvironmentVariables?.Invoke(this, variables);
            variables.TryGetValue("saveRamDirectory", out var saveRamDirectory);
            var asked = new Dictionary<string, string> { { "saveRamDirectory", saveRamDirectory } };
            RequestEnvironmentVariables?.Invoke(this, asked);
            saveRamDirectory = asked["saveRamDirectory"];

            lock (_lock)
            {
                _rom = rom;
                _identity = SHA1.HashData(rom);
                _frame = 0;
                _backupRamPath = saveRamDirectory == null ? null : Path.Combine(saveRamDirectory, properties["filename"] + ".sav");
                _backupRam = _backupRamPath != null && File.Exists(_backupRamPath) ? File.ReadAllBytes(_backupRamPath) : new byte[2048];
                SetScreen((rom[0] & 1) == 0 ? 256 : 320, (rom[0] & 2) == 0 ? 224 : 240);
            }
            VideoSizeChanged?.Invoke(this, null);
            return true;
        }

        public void Power(bool on)
        {
            lock (_lock)
            {
                if (IsPowerOn && !on && _backupRamPath != null) File.WriteAllBytes(_backupRamPath, _backupRam);
                if (on && !IsPowerOn) _frame = 0;
                IsPowerOn = on && _rom != null;
            }
        }

        public void Reset()
        {
            lock (_lock) if (IsPowerOn) _frame = 0;
        }

        /// <summary>Advances one frame: the game counts the frames it has run in its backup RAM.</summary>
        public void Run(bool skip)
        {
            lock (_lock)
            {
                if (!IsPowerOn) return;
                _frame++;
                BitConverter.TryWriteBytes(new Span<byte>(_backupRam, 0, 8), BitConverter.ToInt64(_backupRam, 0) + 1);
                if (!skip)
                {
                    for (int y = 0, i = 0; y < Height; y++)
                        for (int x = 0; x < Width; x++, i += 4)
                        {
                            var value = (byte)(_rom[(y * Width + x) % _rom.Length] + x + y + _frame);
                            _video[i] = value;
                            _video[i + 1] = (byte)(value * 2);
                            _video[i + 2] = (byte)(value * 3);
                            _video[i + 3] = 255;
                        }
                }
                var bytes = Math.Min(_samplesPerFrame * 2, _audio.Length - (int)AudioBuffer.Length);
                for (int i = 0; i < bytes; i++) _audio[AudioBuffer.Length + i] = (byte)((_frame + i) * 7);
                AudioBuffer.Length += (uint)bytes;
            }
        }

        public IBuffer SaveState()
        {
            lock (_lock)
            {
                if (_rom == null) return null;
                return StateMagic.Concat(_identity).Concat(BitConverter.GetBytes(_frame)).ToArray().AsBuffer();
            }
        }

        /// <summary>Restores the frame number of a state saved by the same game; other data is ignored.</summary>
        public void LoadState(IBuffer state)
        {
            var data = state.ToArray();
            lock (_lock)
            {
                if (_rom == null || data.Length < 32 || !data.Take(4).SequenceEqual(StateMagic) || !data.Skip(4).Take(20).SequenceEqual(_identity)) return;
                _frame = BitConverter.ToInt64(data, 24);
            }
        }

        private void SetScreen(int width, int height)
        {
            Width = width;
            Height = height;
            _video = new byte[width * height * 4];
            VideoBuffer = _video.AsBuffer();
        }
    }
}
