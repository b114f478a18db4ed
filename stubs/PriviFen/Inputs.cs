// Stand-in for the maker's input devices (PriviFen.Inputs): the controller the machine reads, the
// keyboard, gamepad and HID gamepad (they keep their presets and mappings), and the touchpad, a
// control over the game that turns a pinch in into QuickSaveState and a pinch out into
// QuickLoadState through the controller's Command.
using System.Collections.Generic;
using PriviFen.Engine;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;

namespace PriviFen.Inputs
{
    public enum OEKeyboardMappingPresets { Default1P = 0, Default2P = 1, Custom1P = 2, Custom2P = 3 }
    public enum OEGamepadMappingOrders { OnConnected = 0 }
    public enum OEGamepadMappingPresets { PriviFen = 0, Custom = 1 }
    public enum OEInputHIDGamepadMappingOrders { OnConnected = 0 }
    public enum OETouchpadPlayerMappingOrders { P1P2Order = 0, P2P1Order = 1, Player1 = P1P2Order }
    public enum OETouchpadControlButtonStyles { CircularButton = 0, ImageRounded = 1 }
    public enum OETouchpadActionButtonStyles { Action1 = 0, Action2 = 1, Action3 = 2, ABButtonsMapping = Action1 }
    public enum OETouchpadShoulderButtonPresets { None = 0, MapAllReplacingAction = 1 }
    public enum OETouchpadActionButtonPresets { None = 0, CrossMulti = 1 }

    public sealed class OEInputController : IOEInputSource
    {
        public static OEInputController Default { get; } = new OEInputController();
        private CoreWindow _window;

        public bool IsEnabled { get; set; }
        public bool IsActive { get; set; }
        public event TypedEventHandler<IOEInputSource, OEInputEventArgs> Command;

        /// <summary>Binds the devices to the window's input; null releases them.</summary>
        public void Initialize(CoreWindow window) { _window = window; }

        internal void RaiseCommand(OEInputCommands command)
        {
            if (IsEnabled && IsActive && _window != null) Command?.Invoke(this, new OEInputEventArgs(command));
        }
    }

    public sealed class OEInputKeyboard
    {
        public static OEInputKeyboard Default { get; } = new OEInputKeyboard();
        private readonly Dictionary<OEKeyboardMappingPresets, Dictionary<VirtualKey, OEGamepadButtons>> _game = new Dictionary<OEKeyboardMappingPresets, Dictionary<VirtualKey, OEGamepadButtons>>();
        private readonly Dictionary<OEKeyboardMappingPresets, Dictionary<VirtualKey, OEGamepadButtons>> _turbo = new Dictionary<OEKeyboardMappingPresets, Dictionary<VirtualKey, OEGamepadButtons>>();

        public OEKeyboardMappingPresets KeyboardMappingsPreset1 { get; set; }
        public OEKeyboardMappingPresets KeyboardMappingsPreset2 { get; set; } = OEKeyboardMappingPresets.Default2P;
        public bool IsVirtualKeyboard { get; set; }

        public void SetInputGameCommandMappings(OEKeyboardMappingPresets preset, VirtualKey[] keys, OEGamepadButtons[] buttons) { _game[preset] = Map(keys, buttons); }
        public void SetTurboGameCommandMappings(OEKeyboardMappingPresets preset, VirtualKey[] keys, OEGamepadButtons[] buttons) { _turbo[preset] = Map(keys, buttons); }
        public void CommitChanges() { }

        private static Dictionary<VirtualKey, OEGamepadButtons> Map(VirtualKey[] keys, OEGamepadButtons[] buttons)
        {
            var map = new Dictionary<VirtualKey, OEGamepadButtons>();
            for (int i = 0; i < keys.Length && i < buttons.Length; i++) map[keys[i]] = buttons[i];
            return map;
        }
    }

    public sealed class OEInputGamepad
    {
        public static OEInputGamepad Default { get; } = new OEInputGamepad();
        public OEGamepadMappingOrders GamepadMappingOrder { get; set; }
        public OEGamepadMappingPresets GamepadMappingPreset1 { get; set; }
        public OEGamepadMappingPresets GamepadMappingPreset2 { get; set; }
    }

    public sealed class OEInputHIDGamepad
    {
        public static OEInputHIDGamepad Default { get; } = new OEInputHIDGamepad();
        private readonly Dictionary<string, int[]> _mappings = new Dictionary<string, int[]>();
        private int[] _inputTargets = new int[0], _turboTargets = new int[0];

        public OEInputHIDGamepadMappingOrders GamepadMappingOrder { get; set; }
        public void SetGameCommandMappings(string device, int[] mappings) { _mappings[device] = mappings; }
        public void SetInputGameCommandMappingTargets(int[] targets) { _inputTargets = targets; }
        public void SetTurboGameCommandMappingTargets(int[] targets) { _turboTargets = targets; }
        public void CommitChanges() { }
    }

    public sealed class OEInputTouchpad : Control
    {
        public static OEInputTouchpad Default { get; } = new OEInputTouchpad();

        private OEInputTouchpad()
        {
            IsActive = true;
            ManipulationMode = ManipulationModes.Scale;
            ManipulationDelta += OnManipulationDelta;
        }

        public bool IsActive { get; set; }
        public OETouchpadPlayerMappingOrders PlayerMappingOrder { get; set; }
        public OETouchpadControlButtonStyles ControlButtonStyle { get; set; }
        public OETouchpadActionButtonStyles ActionButtonStyle { get; set; }
        public OETouchpadShoulderButtonPresets ShoulderButtonPreset { get; set; }
        public OETouchpadActionButtonPresets ActionButtonPreset { get; set; }
        public bool IsHorizontalFlipped { get; set; }
        public int VerticalOffset { get; set; }
        public float Scale { get; set; } = 1f;
        public int VerticalOffset2 { get; set; }
        public float Scale2 { get; set; } = 1f;
        public Point HitTestOffset { get; set; }
        public void CommitChanges() { }

        private void OnManipulationDelta(object sender, ManipulationDeltaRoutedEventArgs e)
        {
            if (!IsEnabled || !IsActive || e.Delta.Scale == 1f) return;
            OEInputController.Default.RaiseCommand(e.Delta.Scale < 1f ? OEInputCommands.QuickSaveState : OEInputCommands.QuickLoadState);
        }
    }
}

namespace PriviFen.Zlib
{
    /// <summary>Zip archives, handing on to System.IO.Compression.</summary>
    public sealed class ZlibArchive
    {
        private System.IO.Compression.ZipArchive _archive;

        public bool Open(string path)
        {
            try { _archive = System.IO.Compression.ZipFile.OpenRead(path); return true; }
            catch (System.IO.InvalidDataException) { return false; }
        }

        /// <summary>The first entry with that extension, or null.</summary>
        public Windows.Storage.Streams.IBuffer Extract(string extension)
        {
            foreach (var entry in _archive.Entries)
            {
                if (!System.IO.Path.GetExtension(entry.FullName).Equals(extension, System.StringComparison.OrdinalIgnoreCase)) continue;
                using (var stream = entry.Open())
                using (var memory = new System.IO.MemoryStream())
                {
                    stream.CopyTo(memory);
                    return System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions.AsBuffer(memory.ToArray());
                }
            }
            return null;
        }

        public void Close() { _archive?.Dispose(); _archive = null; }
    }
}
