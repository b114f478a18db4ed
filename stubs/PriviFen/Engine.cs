// Stand-in for the maker's emulator engine interfaces (PriviFen.Engine): the interfaces and enums
// the project calls, with the values that stored settings use.
using System;
using System.Collections.Generic;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace PriviFen.Engine
{
    public enum OEInputCommands { None = 0, Reset = 1, QuickSaveState = 2, QuickLoadState = 3 }

    [Flags]
    public enum OEGamepadButtons
    {
        None = 0, Up = 1, Down = 2, Left = 4, Right = 8, Start = 16, Select = 32,
        L = 256, R = 512, A = 4096, B = 8192, X = 16384, Y = 32768
    }

    /// <summary>Named keys of an emulated keyboard; 48-57 and 97-122 are the digits and letters.</summary>
    public enum OEKeyboardKeys
    {
        BACKSPACE = 8, RETURN = 13, ESCAPE = 27, SPACE = 32,
        UP = 200, DOWN = 201, LEFT = 202, RIGHT = 203, F1 = 210, F2 = 211
    }

    public sealed class OEInputEventArgs
    {
        public OEInputEventArgs(OEInputCommands command) { Command = command; }
        public OEInputCommands Command { get; }
    }

    public interface IOEInputSource { }

    public interface IOEMachineControl
    {
        bool IsPowerOn { get; }
        bool LoadGame(IBuffer game, IDictionary<string, object> properties);
        void Power(bool on);
        void Reset();
        void Run(bool skip);
        IBuffer SaveState();
        void LoadState(IBuffer state);
        event EventHandler<IDictionary<string, string>> RequestEnvironmentVariables;
    }

    public interface IOEVideoSource
    {
        int Width { get; }
        int Height { get; }
        IBuffer VideoBuffer { get; }
        event TypedEventHandler<IOEVideoSource, object> VideoSizeChanged;
    }

    public interface IOEAudioSource
    {
        IBuffer AudioBuffer { get; }
        void SetPreferedAudioFormat(int format, int channels, int samplesPerSecond, int bitsPerSample, int blockAlignment);
    }

    public interface IOEMachine : IOEMachineControl, IOEVideoSource, IOEAudioSource
    {
        void SetInputSource(IOEInputSource source);
    }
}
