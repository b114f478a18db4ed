/*
 * Keeps the emulator's user settings in two ways: some properties read and write
 * ApplicationData.Current.LocalSettings on every access, while the rest stay in memory until Save
 * writes them and Load reads them back. Reset fills the in-memory values with defaults, Fetch
 * copies them from the video, audio and input singletons, and Commit pushes them back into those
 * singletons. Keyboard customisations, gamepad mappings and HID device mappings are kept as
 * delimited text and parsed when read or committed. One shared instance is built by the static
 * constructor, and some members read their tables from it rather than from the current instance.
 */
using PriviFen.Audio;
using PriviFen.Engine;
using PriviFen.Inputs;
using PriviFen.Video;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Windows.Storage;
using Windows.System;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Media;

namespace PriviFen.App {
    /// <summary>
    /// Mixes write-through properties, whose getters and setters touch LocalSettings directly, with
    /// plain auto-properties that only reach storage through Save and Load. A new setting must be
    /// added to the right group: a plain auto-property is lost on restart unless Save and Load both
    /// handle its key.
    /// </summary>
    public class Configurations {
        // general
        //
        const string kConfigVersion = "config.version";
        /// <summary>
        /// Each string below is the key under which a value sits in LocalSettings, so the exact
        /// text is the storage identity; changing any of them makes Load and the getters miss
        /// values already saved under the old text and fall back to defaults.
        /// </summary>
        const string kConfigGeneralRunInBackground = "config.general.runinbackground";
        const string kConfigGeneralAskForConfirmation = "config.general.askforconfirmation";
        const string kConfigGeneralHasGameCrashed = "config.general.hasgamecrashed";

        // video
        //
        const string kConfigVideoLayoutPreset = "config.video.layout.preset";
        /// <summary>
        /// The second set of layout keys (the ones ending in 2) holds a separate layout for the
        /// renderer's Layout2, AspectRatio2, VideoScale2 and Alignment2 properties; both sets are
        /// written by Save and read by Load independently.
        /// </summary>
        const string kConfigVideoLayoutAspectRatio = "config.version.layout.aspectratio";
        const string kConfigVideoLayoutScale = "config.video.layout.scale";
        const string kConfigVideoLayoutAlignment = "config.video.layout.alignment";
        const string kConfigVideoLayoutPreset2 = "config.video.layout.preset2";
        const string kConfigVideoLayoutAspectRatio2 = "config.version.layout.aspectratio2";
        const string kConfigVideoLayoutScale2 = "config.video.layout.scale2";
        const string kConfigVideoLayoutAlignment2 = "config.video.layout.alignment2";
        /// <summary>
        /// Read and written only by the SkipFrames property, never by Save or Load, so a change
        /// takes effect in storage at once.
        /// </summary>
        const string kConfigVideoSkipFrames = "config.video.layout.skipframes";
        /// <summary>
        /// Effect and quality are stored as the integer value of their enums and cast back on Load;
        /// reordering those enums would change what saved numbers mean.
        /// </summary>
        const string kConfigVideoEffectColor = "config.video.effect.color";
        const string kConfigVideoEffectQuality = "config.video.effect.quality";

        // audio
        //
        const string kConfigAudioEnabled = "config.audio.enabled";
        const string kConfigAudioVolume = "config.audio.volume";

        // control
        //
        const string kConfigControlKeyboardPreset1P = "config.control.keyboard.1p.preset";
        const string kConfigControlKeyboardCustomization2P = "config.control.keyboard.2p.customization";
        const string kConfigControlKeyboardPreset2P = "config.control.keyboard.2p.preset";
        const string kConfigControlKeyboardCustomization1P = "config.control.keyboard.1p.customization";

        /// <summary>
        /// The connect order and both presets are stored as integers; the two mapping keys hold
        /// comma-separated integers built by GetGamepadMappingText and read back through
        /// ParseGamepadMapping.
        /// </summary>
        const string kConfigControlGamepadConnectOrder = "config.control.gamepad.connectorder";
        const string kConfigControlGamepadPreset1P = "config.control.gamepad.1p.preset";
        const string kConfigControlGamepadPreset2P = "config.control.gamepad.2p.preset";

        const string kConfigControlGamepadMapping1P = "config.control.gamepad.1p.mappings";
        const string kConfigControlGamepadMapping2P = "config.control.gamepad.2p.mappings";

        /// <summary>
        /// Both HID keys are written straight through their properties: the order as an integer via
        /// SetConfiguration, the device mappings as newline-separated key|value lines.
        /// </summary>
        const string kConfigControlGamepadHidConnectOrder = "config.control.gamepad.hid.connectorder";
        const string kConfigControlGamepadHidKnownDeviceMappings = "conig.control.gamepad.hid.knowndevice.mappings";

        /// <summary>
        /// Touch-control settings; the keys ending in 2 hold a second vertical position and scale
        /// that CommitControls passes to the touchpad's VerticalOffset2 and Scale2.
        /// </summary>
        const string kConfigControlTouchpadEnabled = "config.control.touchpad.enabled";
        const string kConfigControlTouchpadPlayer = "config.control.touchpad.player";
        const string kConfigControlTouchpadControlStyle = "config.control.touchpad.controlstyle";
        const string kConfigControlTouchpadActionStyle = "config.control.touchpad.actionstyle";
        const string kConfigControlTouchpadHandedness = "config.control.touchpad.handedness";
        const string kConfigControlTouchpadVPosition = "config.control.touchpad.vposition";
        const string kConfigControlTouchpadScale = "config.control.touchpad.scale";
        const string kConfigControlTouchpadVPosition2 = "config.control.touchpad.vposition2";
        const string kConfigControlTouchpadScale2 = "config.control.touchpad.scale2";

        /// <summary>
        /// The first two flags go through Save and Load; the mappings key is written through
        /// GamepadKeyboardMappings as soon as it is set.
        /// </summary>
        const string kConfigControlUseKeyboardAsGamePads = "config.control.general.keyboardasgamepads";
        const string kConfigControlUseGamePadsAsConsoleKeyboard = "config.control.general.gamepadsasconsolekeyboard";
        const string kConfigControlGamePadsKeyboardMappings = "config.control.general.gamepadkeyboardmappings";

        /// <summary>
        /// Save always stores the current version string; Load reads it into Version, and nothing
        /// in this class compares it to decide how to read the other keys.
        /// </summary>
        const string kConfigVersion1 = "1.0";
        const string kConfigVersionCurrent = kConfigVersion1;

        // phone
        //
        const string kConfigDataFileAccessTokenCurrentGame = "config.data.fileaccesstoken.currentgame";
        /// <summary>
        /// Returns null when no token has been stored; the `as` cast also gives null if the stored
        /// value is not a string.
        /// </summary>
        public string FileAccessTokenCurrentGame {
            get {
                var currentValues = ApplicationData.Current.LocalSettings.Values;
                if (currentValues.ContainsKey(kConfigDataFileAccessTokenCurrentGame)) {
                    return currentValues[kConfigDataFileAccessTokenCurrentGame] as string;
                }
                return null;
            }
            set {
                var currentValues = ApplicationData.Current.LocalSettings.Values;
                // Assigning null deletes the key instead of storing a null, so the getter's
                // ContainsKey check then fails and it returns null.
                if (value == null) {
                    if (currentValues.ContainsKey(kConfigDataFileAccessTokenCurrentGame)) {
                        currentValues.Remove(kConfigDataFileAccessTokenCurrentGame);
                    }
                } else {
                    currentValues[kConfigDataFileAccessTokenCurrentGame] = value;
                }
            }
        }

        const string kConfigPhoneUseBackButtonAsMenuButton = "config.phone.general.backasmenu";
        /// <summary>
        /// Write-through: the value goes to LocalSettings on every set. The try blocks swallow any
        /// failure, including an invalid cast when the stored value is not a bool, so a bad or
        /// missing value reads as false and a failed write is silently dropped.
        /// </summary>
        public bool ShouldRunInBackground  {
            get {
                try {
                    var currentValues = ApplicationData.Current.LocalSettings.Values;
                    if (currentValues.ContainsKey(kConfigGeneralRunInBackground)) {
                        return (bool)currentValues[kConfigGeneralRunInBackground];
                    }
                } catch {
                }
                return false;
            }
            set {
                try {
                    var currentValues = ApplicationData.Current.LocalSettings.Values;
                    currentValues[kConfigGeneralRunInBackground] = value;
                } catch {
                }
            }
        }

        /// <summary>
        /// Same write-through pattern as ShouldRunInBackground, but a missing or unreadable value
        /// reads as true, so confirmation is asked until the user turns it off.
        /// </summary>
        public bool ShouldAskForConfirmation {
            get {
                try {
                    var currentValues = ApplicationData.Current.LocalSettings.Values;
                    if (currentValues.ContainsKey(kConfigGeneralAskForConfirmation)) {
                        return (bool)currentValues[kConfigGeneralAskForConfirmation];
                    }
                } catch {
                }

                return true;
            }
            set {
                try {
                    var currentValues = ApplicationData.Current.LocalSettings.Values;
                    currentValues[kConfigGeneralAskForConfirmation] = value;
                } catch {
                }
            }
        }

        const string kConfigAppOrientation = "config.app.orientation";
        /// <summary>
        /// Write-through flag; reads false when never set or when the stored value cannot be cast
        /// to bool.
        /// </summary>
        public bool IsOrienationRotated {
            get {
                try {
                    var currentValues = ApplicationData.Current.LocalSettings.Values;
                    if (currentValues.ContainsKey(kConfigAppOrientation)) {
                        return (bool)currentValues[kConfigAppOrientation];
                    }
                } catch {
                }
                return false;
            }
            set {
                try {
                    var currentValues = ApplicationData.Current.LocalSettings.Values;
                    currentValues[kConfigAppOrientation] = value;
                } catch { 
                }
            }
        }

        /// <summary>
        /// Write-through flag so its value survives even if the app ends before Save runs; reads
        /// false when missing or unreadable.
        /// </summary>
        public bool HasGameCrashed {
            get {
                try {
                    var currentValues = ApplicationData.Current.LocalSettings.Values;
                    if (currentValues.ContainsKey(kConfigGeneralHasGameCrashed)) {
                        return (bool)currentValues[kConfigGeneralHasGameCrashed];
                    }
                } catch { 
                }
                return false;
            }
            set {
                try {
                    var currentValues = ApplicationData.Current.LocalSettings.Values;
                    currentValues[kConfigGeneralHasGameCrashed] = value;
                } catch { 
                }
            }
        }

        const string kConfigAppSaveStateFolderPath = "config.app.savestatefolderpath";
        const string kConfigAppGameFolderPath = "config.app.gamefolderpath";

        /// <summary>
        /// Write-through path; reads null when nothing is stored or the stored value is not a
        /// string, since the cast failure is caught.
        /// </summary>
        public string AppSaveStateFolderPath {
            get {
                try {
                    var currentValues = ApplicationData.Current.LocalSettings.Values;
                    if (currentValues.ContainsKey(kConfigAppSaveStateFolderPath)) {
                        return (string)currentValues[kConfigAppSaveStateFolderPath];
                    }
                } catch { }
                return null;
            }
            set {
                try {
                    var currentValues = ApplicationData.Current.LocalSettings.Values;
                    currentValues[kConfigAppSaveStateFolderPath] = value;
                } catch {
                }
            }
        }

        /// <summary>
        /// Same pattern as AppSaveStateFolderPath, under its own key.
        /// </summary>
        public string AppGameFolderPath {
            get {
                try {
                    var currentValues = ApplicationData.Current.LocalSettings.Values;
                    if (currentValues.ContainsKey(kConfigAppGameFolderPath)) {
                        return (string)currentValues[kConfigAppGameFolderPath];
                    }
                } catch { }
                return null;
            }
            set {
                try {
                    var currentValues = ApplicationData.Current.LocalSettings.Values;
                    currentValues[kConfigAppGameFolderPath] = value;
                } catch {
                }
            }
        }

        /// <summary>
        /// Created once by the static constructor, so the instance constructor, and with it Reset
        /// and the lookup tables, runs before Default is first read.
        /// </summary>
        private static readonly Configurations _default;
        static Configurations() {
            _default = new Configurations();
        }
        public static Configurations Default { get { return _default; } }

        /// <summary>
        /// These capability flags and the members down to Email are never saved; they get their
        /// values from the constructor or from whoever assigns them at run time.
        /// </summary>
        public bool ShouldLoadGameInMemory { get; set; }
        public bool ShouldShowSkipFrames { get; set; }
        public bool IsKeyboardSupported { get; set; }
        public bool IsPlayer2Supported { get; set; }
        public bool IsStatesSupported { get; set; }
        /// <summary>
        /// The stored value is clamped to 0 through 5 on every read, so a stored 7 reads as 5 and a
        /// stored -2 reads as 0. The setter does not clamp upward, so assigning 9 stores 9 but
        /// reads back as 5.
        /// </summary>
        public int SkipFrames {
            get {
                var currentValues = ApplicationData.Current.LocalSettings.Values;
                if (currentValues.ContainsKey(kConfigVideoSkipFrames)) {
                    int v = (int)currentValues[kConfigVideoSkipFrames];
                    if (v < 0) v = 0;
                    if (v > 5) v = 5;
                    return v;
                }
                return 0;
            }
            set {
                var currentValues = ApplicationData.Current.LocalSettings.Values;
                // Zero or a negative value removes the key rather than storing it, which the
                // getter then reports as 0 through its missing-key branch.
                if (value <= 0) {
                    if (currentValues.ContainsKey(kConfigVideoSkipFrames)) {
                        currentValues.Remove(kConfigVideoSkipFrames);
                    }
                    return;
                }

                currentValues[kConfigVideoSkipFrames] = value;
            }
        }

        /// <summary>
        /// Filled once by InitializeAllowedCustomizableKeys; maps each keyboard key the user may
        /// assign to the short label shown for it.
        /// </summary>
        public Dictionary<VirtualKey, string> AllowedCustomizableKeys { get; private set; }
        public Dictionary<OEGamepadButtons, string> CustomizableGamepadButtonNames { get; private set; }
        public Dictionary<OEKeyboardKeys, string> CustomizableKeyboardKeyNames { get; private set; }

        /// <summary>
        /// The order of this array decides which key slot feeds which button: CommitControls gives
        /// the first GameButtons.Length customised keys to these buttons in this order, and the
        /// remaining keys to GameTurboButtons.
        /// </summary>
        public OEGamepadButtons[] GameButtons { get;set;}
        public OEGamepadButtons[] GameTurboButtons { get; set; }

        /// <summary>
        /// Only a flag for callers; nothing in this class sets it besides its accessor or reacts to
        /// it.
        /// </summary>
        public bool IsGamepadKeyboardMappingChanged { get; set; }

        public string[] GameButtonNames { get; set; }
        public string[] KeyboardPresetDisplayTitles { get; set; }

        public Type SettingsFlyoutGeneralSectionType { get; set; }
        public string GamePageAdditonalNotes { get; set; }

        public string Website { get; set; }
        public string Email { get; set; }

        #region HID
        /// <summary>
        /// HID Gamepad Mapping Order
        /// </summary>
        public OEInputHIDGamepadMappingOrders HIDGamepadMappingOrder {
            // Cast from the stored integer; with no stored value GetConfigurationAsInt32 returns
            // 0, so the order is whichever OEInputHIDGamepadMappingOrders member has value 0.
            get { return (OEInputHIDGamepadMappingOrders)GetConfigurationAsInt32(kConfigControlGamepadHidConnectOrder); }
            set { SetConfiguration(kConfigControlGamepadHidConnectOrder, (int)value); }
        }

        /// <summary>
        /// HID Gamepad Mappings
        /// </summary>
        public Dictionary<string, string> HIDGamepadMappings {
            // Parses lines of the form key|value separated by newlines into a fresh dictionary on
            // each read, so changing the returned dictionary does not change storage until it is
            // assigned back. A line without a second non-empty part is skipped; if a value itself
            // contains a pipe, only the text before it is kept.
            get {
                var currentValues = ApplicationData.Current.LocalSettings.Values;
                string mappingText = currentValues[kConfigControlGamepadHidKnownDeviceMappings] as string;
                Dictionary<string, string> mappings = new Dictionary<string, string>();
                if (!string.IsNullOrEmpty(mappingText)) {
                    try {
                        var items = mappingText.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
                        string[] p;

                        foreach (var item in items) {
                            p = item.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);

                            if (p.Length >= 2) {
                                // Add throws on a repeated key; the catch then empties the whole
                                // dictionary, so one duplicate line makes the getter return no
                                // mappings at all.
                                mappings.Add(p[0], p[1]);
                            }
                        }
                    } catch {
                        mappings.Clear();
                    }
                }
                return mappings;
            }
            // Rewrites the whole stored text from the given dictionary; null stores an empty
            // string, which the getter reads back as an empty dictionary. For example, one entry
            // with key k and value 1,2 is written as k|1,2 followed by a newline.
            set {
                var currentValues = ApplicationData.Current.LocalSettings.Values;
                var sb = new StringBuilder();
                if (value != null) {
                    foreach (var mapping in value) {
                        sb.AppendFormat("{0}|{1}\n", mapping.Key, mapping.Value);
                    }
                }
                currentValues[kConfigControlGamepadHidKnownDeviceMappings] = sb.ToString();
            }
        }

        /// <summary>
        /// [Not user configurable] HID Gamepad Mappings, for customize UI to save the default, original mappings.
        /// </summary>
        public string HIDGamepadDefaultMappings { get; set; }

        /// <summary>
        /// Reads an integer setting with 0 as the fallback when the key is missing.
        /// </summary>
        private int GetConfigurationAsInt32(string name) {
            return GetConfigurationAsInt32(name, 0);
        }

        private int GetConfigurationAsInt32(string name, int defaultValue) {
            var currentValues = ApplicationData.Current.LocalSettings.Values;
            if (currentValues.ContainsKey(name)) {
                // Unlike the write-through bool properties there is no try here, so a stored value
                // that is not a boxed int makes this cast throw to the caller.
                return (int)currentValues[name];
            }
            return defaultValue;
        }

        /// <summary>
        /// Writes at once; used by the HID order setter.
        /// </summary>
        private void SetConfiguration(string name, int value) {
            var currentValues = ApplicationData.Current.LocalSettings.Values;
            currentValues[name] = value;
        }
        #endregion

        /// <summary>
        /// Write-through flag with the same swallow-and-default pattern as the other bools; reads
        /// false when missing or unreadable.
        /// </summary>
        public bool PhoneUseBackAsMenu {
            get {
                try {
                    var currentValues = ApplicationData.Current.LocalSettings.Values;
                    if (currentValues.ContainsKey(kConfigPhoneUseBackButtonAsMenuButton)) {
                        return (bool)currentValues[kConfigPhoneUseBackButtonAsMenuButton];
                    }
                }
                catch {
                }
                return false;
            }
            set
            {
                try {
                    var currentValues = ApplicationData.Current.LocalSettings.Values;
                    currentValues[kConfigPhoneUseBackButtonAsMenuButton] = value;
                } catch {
                }
            }
        }

        /// <summary>
        /// Created by the constructor and only replaceable from inside this class.
        /// </summary>
        public PhoneConfigurations Phone {
            get; private set;
        }

        /// <summary>
        /// Loads nothing from storage; callers must call Load to replace these defaults with saved
        /// values.
        /// </summary>
        public Configurations() {
            // Reset runs first and reads ShouldUseKeyboardAsGamePadsDefault, which is only
            // assigned further down, so at this point Reset copies that property's initial value
            // of false into ShouldUseKeyboardAsGamePads; later Reset calls copy whatever the
            // default then holds.
            Reset();
            InitializeAllowedCustomizableKeys();
            InitializeGamepadButtonNames();
            InitializeKeyboardKeyNames();
            //
            // default support settings

            GameButtons = new OEGamepadButtons[] {
                OEGamepadButtons.Up,
                OEGamepadButtons.Down,
                OEGamepadButtons.Left,
                OEGamepadButtons.Right,
                OEGamepadButtons.Select,
                OEGamepadButtons.Start,
                OEGamepadButtons.B,
                OEGamepadButtons.A
            };
            // These turbo buttons take the customised keys that come after the first
            // GameButtons.Length keys in CommitControls.
            GameTurboButtons = new OEGamepadButtons[] {
                OEGamepadButtons.B,
                OEGamepadButtons.A
            };

            // Capability defaults that other code can change after construction; none of them is
            // persisted.
            ShouldLoadGameInMemory = true;
            ShouldShowSkipFrames = false;
            IsPlayer2Supported = true;
            IsKeyboardSupported = false;
            IsStatesSupported = true;

            // From here on, calling Reset again sets ShouldUseKeyboardAsGamePads to true.
            ShouldUseKeyboardAsGamePadsDefault = true;
            HIDGamepadDefaultMappings = "5,6,1,2,3,4";
            Phone = new PhoneConfigurations();
        }

        /// <summary>
        /// Restores defaults only for the in-memory settings; the write-through properties, such as
        /// the general flags, SkipFrames, HID settings and folder paths, keep their stored values,
        /// and nothing reaches storage until Save is called.
        /// </summary>
        public void Reset() {
            // general
            //
            Version = kConfigVersionCurrent;

            // video
            //
            VideoLayoutPreset = VideoLayouts.StretchAspectRatio;
            VideoAspectRatio = VideoAspectRatios.AspectRatioIgnored;
            VideoScale = 1f;
            VideoAlignment = VideoAlignments.Center;

            VideoEffect = VideoEffects.Original;
            VideoQuality = VideoQualities.Level1;

            VideoLayoutPreset2 = VideoLayouts.StretchAspectRatio;
            VideoAspectRatio2 = VideoAspectRatios.AspectRatioIgnored;
            VideoScale2 = 1f;
            VideoAlignment2 = VideoAlignments.Center;

            // audio
            //
            AudioEnabled = true;
            AudioVolume = 80;

            // control
            //

            // player 1
            //
            KeyboardPreset1P = OEKeyboardMappingPresets.Default1P;

            // player 2
            KeyboardPreset2P = OEKeyboardMappingPresets.Default2P;

            // Clearing the raw text makes both KeyboardCustomization arrays read as empty, so
            // CommitControls skips installing custom key mappings.
            KeyboardCustomization1PValue = null;
            KeyboardCustomization2PValue = null;

            GamepadConnectOrder = OEGamepadMappingOrders.OnConnected;

            GamepadPreset1P = OEGamepadMappingPresets.PriviFen;
            GamepadPreset2P = OEGamepadMappingPresets.PriviFen;

            // Default numbers for a customised gamepad layout; Reset only stores them here and
            // does not copy them into GamepadMapping1P or GamepadMapping2P.
            GamepadDefaultCustomizedMappings = new int[]{
                (int)OEGamepadButtons.Up, (int)OEGamepadButtons.Down, (int)OEGamepadButtons.Left, (int)OEGamepadButtons.Right,
                (int)OEGamepadButtons.Select, (int)OEGamepadButtons.Start,
                (int)OEGamepadButtons.A, (int)OEGamepadButtons.B, (int)OEGamepadButtons.X, (int)OEGamepadButtons.Y};

            TouchpadEnabled = true;
            TouchpadFlipped = false;
            TouchpadConnectOrder = OETouchpadPlayerMappingOrders.Player1;
            TouchpadControlButtonStyle = OETouchpadControlButtonStyles.CircularButton;
            TouchpadActionButtonStyle = OETouchpadActionButtonStyles.ABButtonsMapping;
            TouchpadVerticalPosition = 0;
            TouchpadScale = 1;
            TouchpadVerticalPosition2 = 0;
            TouchpadScale2 = 1f;

            // Copies the current default flag, so the result depends on whether the constructor
            // has already set ShouldUseKeyboardAsGamePadsDefault.
            ShouldUseKeyboardAsGamePads = ShouldUseKeyboardAsGamePadsDefault;
            ShouldUseGamePadsAsConsoleKeyboard = false;
        }

        /// <summary>
        /// Writes every in-memory setting to LocalSettings, overwriting what was there.
        /// Write-through properties are not touched because they are already stored; Load reads the
        /// same keys back.
        /// </summary>
        public void Save() {
            var currentValues = ApplicationData.Current.LocalSettings.Values;
            //
            // general
            //
            currentValues[kConfigVersion] = kConfigVersionCurrent;

            // video
            //
            currentValues[kConfigVideoLayoutPreset] = (int)VideoLayoutPreset;
            // Enum values are stored as integers and floats as floats; Load casts with exactly
            // these types, so changing a stored type here requires the matching change in Load.
            currentValues[kConfigVideoLayoutAspectRatio] = (int)VideoAspectRatio;
            currentValues[kConfigVideoLayoutScale] = VideoScale;
            currentValues[kConfigVideoLayoutAlignment] = (int)VideoAlignment;
            currentValues[kConfigVideoLayoutPreset2] = (int)VideoLayoutPreset2;
            currentValues[kConfigVideoLayoutAspectRatio2] = (int)VideoAspectRatio2;
            currentValues[kConfigVideoLayoutScale2] = VideoScale2;
            currentValues[kConfigVideoLayoutAlignment2] = (int)VideoAlignment2;
            currentValues[kConfigVideoEffectColor] = (int)VideoEffect;
            currentValues[kConfigVideoEffectQuality] = (int)VideoQuality;

            // audio
            //
            currentValues[kConfigAudioEnabled] = AudioEnabled;
            currentValues[kConfigAudioVolume] = AudioVolume;

            // control : keyboard
            //
            // player 1
            currentValues[kConfigControlKeyboardPreset1P] = (int)KeyboardPreset1P;
            // player 2
            currentValues[kConfigControlKeyboardPreset2P] = (int)KeyboardPreset2P;
            //
            currentValues[kConfigControlKeyboardCustomization1P] = KeyboardCustomization1PValue;
            currentValues[kConfigControlKeyboardCustomization2P] = KeyboardCustomization2PValue;

            // control : gamepad
            //
            currentValues[kConfigControlGamepadConnectOrder] = (int)GamepadConnectOrder;
            currentValues[kConfigControlGamepadPreset1P] = (int)GamepadPreset1P;
            currentValues[kConfigControlGamepadPreset2P] = (int)GamepadPreset2P;

            // A null mapping array is stored as an empty string, which ParseGamepadMapping turns
            // back into null, so null survives a Save and Load round trip.
            currentValues[kConfigControlGamepadMapping1P] = GetGamepadMappingText(GamepadMapping1P);
            currentValues[kConfigControlGamepadMapping2P] = GetGamepadMappingText(GamepadMapping2P);

            // control : touchpad
            //
            currentValues[kConfigControlTouchpadEnabled] = TouchpadEnabled;
            currentValues[kConfigControlTouchpadPlayer] = (int)TouchpadConnectOrder;
            currentValues[kConfigControlTouchpadControlStyle] = (int)TouchpadControlButtonStyle;
            currentValues[kConfigControlTouchpadActionStyle] = (int)TouchpadActionButtonStyle;
            currentValues[kConfigControlTouchpadHandedness] = TouchpadFlipped;
            currentValues[kConfigControlTouchpadVPosition] = TouchpadVerticalPosition;
            currentValues[kConfigControlTouchpadScale] = TouchpadScale;
            currentValues[kConfigControlTouchpadVPosition2] = TouchpadVerticalPosition2;
            currentValues[kConfigControlTouchpadScale2] = TouchpadScale2;

            currentValues[kConfigControlUseKeyboardAsGamePads] = ShouldUseKeyboardAsGamePads;
            currentValues[kConfigControlUseGamePadsAsConsoleKeyboard] = ShouldUseGamePadsAsConsoleKeyboard;
        }

        // return: 1,25,20,10,2,
        private string GetGamepadMappingText(int[] mappings) {
            if (mappings == null) {
                return string.Empty;
            }
            var sb = new StringBuilder();
            foreach (var mapping in mappings) {
                sb.AppendFormat("{0},", mapping);
            }
            return sb.ToString();
        }

        // text: 1,25,20,10,2,
        private int[] ParseGamepadMapping(string text) {
            // Null or empty text gives null rather than an empty array.
            if (string.IsNullOrEmpty(text)) {
                return null;
            }

            var mappings = new List<int>();

            // Dropping empty entries discards the trailing comma that GetGamepadMappingText always
            // writes.
            var segments = text.Split( new string[] {","}, StringSplitOptions.RemoveEmptyEntries );

            // The try wraps the whole loop, so the first segment that int.Parse rejects ends
            // parsing and the numbers read so far are returned; for example 1,2,x,4 gives {1,2}.
            try {
                foreach (var item in segments) {
                    var mapping = int.Parse(item);
                    mappings.Add(mapping);
                }
            }
            catch {
                // ignored
            }

            return mappings.ToArray();
        }

        /// <summary>
        /// Overwrites each in-memory setting only when its key exists, so settings never saved keep
        /// the values set by Reset or earlier code. Casts are not guarded, so a stored value of an
        /// unexpected type throws out of Load and leaves the settings after it unread.
        /// </summary>
        public void Load() {
            var currentValues = ApplicationData.Current.LocalSettings.Values;
            //
            // general
            //
            string key = null;

            key = kConfigVersion;
            if (currentValues.ContainsKey(key)) {
                // Uses `as`, so a non-string stored value becomes null instead of throwing.
                Version = currentValues[key] as string;
            }

            // video
            //
            key = kConfigVideoLayoutPreset;
            if (currentValues.ContainsKey(key)) {
                VideoLayoutPreset = (VideoLayouts)(int)currentValues[key];
            }

            key = kConfigVideoLayoutAspectRatio;
            if (currentValues.ContainsKey(key)) {
                VideoAspectRatio = (VideoAspectRatios)(int)currentValues[key];
            }

            key = kConfigVideoLayoutScale;
            if (currentValues.ContainsKey(key)) {
                // Scales are saved as float by Save, so they are unboxed as float here; unboxing a
                // stored double would throw.
                VideoScale = (float)currentValues[key];
            }

            key = kConfigVideoLayoutAlignment;
            if (currentValues.ContainsKey(key)) {
                VideoAlignment = (VideoAlignments)(int)currentValues[key];
            }

            key = kConfigVideoLayoutPreset2;
            if (currentValues.ContainsKey(key)) {
                VideoLayoutPreset2 = (VideoLayouts)(int)currentValues[key];
            }

            key = kConfigVideoLayoutAspectRatio2;
            if (currentValues.ContainsKey(key)) {
                VideoAspectRatio2 = (VideoAspectRatios)(int)currentValues[key];
            }

            key = kConfigVideoLayoutScale2;
            if (currentValues.ContainsKey(key)) {
                VideoScale2 = (float)currentValues[key];
            }

            key = kConfigVideoLayoutAlignment2;
            if (currentValues.ContainsKey(key)) {
                VideoAlignment2 = (VideoAlignments)(int)currentValues[key];
            }

            key = kConfigVideoEffectColor;
            if (currentValues.ContainsKey(key)) {
                VideoEffect = (VideoEffects)(int)currentValues[key];
            }

            key = kConfigVideoEffectQuality;
            if (currentValues.ContainsKey(key)) {
                VideoQuality = (VideoQualities)(int)currentValues[key];
            }

            // audio
            //
            key = kConfigAudioEnabled;
            if (currentValues.ContainsKey(key)) {
                AudioEnabled = (bool)currentValues[key];
            }

            key = kConfigAudioVolume;
            if (currentValues.ContainsKey(key)) {
                AudioVolume = (int)currentValues[key];
            }

            // control : keyboard
            //

            // player 1
            key = kConfigControlKeyboardPreset1P;
            if (currentValues.ContainsKey(key)) {
                KeyboardPreset1P = (OEKeyboardMappingPresets)(int)currentValues[key];
            }

            // player 2
            key = kConfigControlKeyboardPreset2P;
            if (currentValues.ContainsKey(key)) {
                KeyboardPreset2P = (OEKeyboardMappingPresets)(int)currentValues[key];
            }

            //
            key = kConfigControlKeyboardCustomization1P;
            if (currentValues.ContainsKey(key)) {
                // Reads the raw pipe-separated text; the KeyboardCustomization1P property parses
                // it into keys only when read.
                KeyboardCustomization1PValue = (string)currentValues[key];
            }
            key = kConfigControlKeyboardCustomization2P;
            if (currentValues.ContainsKey(key)) {
                KeyboardCustomization2PValue = (string)currentValues[key];
            }

            // control : gamepad
            //

            key = kConfigControlGamepadConnectOrder;
            if (currentValues.ContainsKey(key)) {
                GamepadConnectOrder = (OEGamepadMappingOrders)(int)currentValues[key];
            }

            key = kConfigControlGamepadPreset1P;
            if (currentValues.ContainsKey(key)) {
                GamepadPreset1P = (OEGamepadMappingPresets)(int)currentValues[key];
            }

            key = kConfigControlGamepadPreset2P;
            if (currentValues.ContainsKey(key)) {
                GamepadPreset2P = (OEGamepadMappingPresets)(int)currentValues[key];
            }

            key = kConfigControlGamepadMapping1P;
            if (currentValues.ContainsKey(key)) {
                // Parses the comma text written by Save; a malformed entry cuts the array short
                // instead of failing the load.
                GamepadMapping1P = ParseGamepadMapping((string)currentValues[key]);
            }

            key = kConfigControlGamepadMapping2P;
            if (currentValues.ContainsKey(key)) {
                GamepadMapping2P = ParseGamepadMapping((string)currentValues[key]);
            }

            // control : touchpad
            //
            key = kConfigControlTouchpadEnabled;
            if (currentValues.ContainsKey(key)) {
                TouchpadEnabled = (bool)currentValues[key];
            }

            key = kConfigControlTouchpadPlayer;
            if (currentValues.ContainsKey(key)) {
                TouchpadConnectOrder = (OETouchpadPlayerMappingOrders)(int)currentValues[key];
            }

            key = kConfigControlTouchpadControlStyle;
            if (currentValues.ContainsKey(key)) {
                TouchpadControlButtonStyle = (OETouchpadControlButtonStyles)(int)currentValues[key];
            }

            key = kConfigControlTouchpadActionStyle;
            if (currentValues.ContainsKey(key)) {
                TouchpadActionButtonStyle = (OETouchpadActionButtonStyles)(int)currentValues[key];
            }

            key = kConfigControlTouchpadHandedness;
            if (currentValues.ContainsKey(key)) {
                TouchpadFlipped = (bool)currentValues[key];
            }

            key = kConfigControlTouchpadVPosition;
            if (currentValues.ContainsKey(key)) {
                TouchpadVerticalPosition = (int)currentValues[key];
            }

            key = kConfigControlTouchpadScale;
            if (currentValues.ContainsKey(key)) {
                TouchpadScale = (float)currentValues[key];
            }

            key = kConfigControlTouchpadVPosition2;
            if (currentValues.ContainsKey(key)) {
                TouchpadVerticalPosition2 = (int)currentValues[key];
            }

            key = kConfigControlTouchpadScale2;
            if (currentValues.ContainsKey(key)) {
                TouchpadScale2 = (float)currentValues[key];
            }

            // control: general
            key = kConfigControlUseKeyboardAsGamePads;
            // The two general control flags are the last settings Load restores.
            if (currentValues.ContainsKey(key)) {
                ShouldUseKeyboardAsGamePads = (bool)currentValues[key];
            }

            key = kConfigControlUseGamePadsAsConsoleKeyboard;
            if (currentValues.ContainsKey(key)) {
                ShouldUseGamePadsAsConsoleKeyboard = (bool)currentValues[key];
            }
        }

        // fetch configurations from settings objects
        public void Fetch() {

            // video
            //
            var videoRenderer = VideoRenderer.Default;
            //
            VideoLayoutPreset = videoRenderer.Layout;
            // Fetch copies state from the renderer and input singletons into these properties, the
            // reverse of Commit, so that a later Save can persist it. It leaves the keyboard
            // customisations, gamepad mapping arrays and HID device mappings as they are.
            VideoAspectRatio = videoRenderer.AspectRatio;
            VideoScale = videoRenderer.VideoScale;
            VideoAlignment = videoRenderer.Alignment;

            VideoLayoutPreset2 = videoRenderer.Layout2;
            VideoAspectRatio2 = videoRenderer.AspectRatio2;
            VideoScale2 = videoRenderer.VideoScale2;
            VideoAlignment2 = videoRenderer.Alignment2;

            VideoEffect = videoRenderer.Effect;
            VideoQuality = videoRenderer.Quality;

            // audio
            //
            var audioRenderer = AudioRenderer.Default;
            //
            AudioEnabled = audioRenderer.IsOn;
            AudioVolume = audioRenderer.Volume;

            // control : keyboard
            //
            var controlKeyboard = OEInputKeyboard.Default;
            //
            KeyboardPreset1P = controlKeyboard.KeyboardMappingsPreset1;
            KeyboardPreset2P = controlKeyboard.KeyboardMappingsPreset2;

            //
            var controlGamepad = OEInputGamepad.Default;
            //
            GamepadConnectOrder = controlGamepad.GamepadMappingOrder;
            GamepadPreset1P = controlGamepad.GamepadMappingPreset1;
            GamepadPreset2P = controlGamepad.GamepadMappingPreset2;

            var controlHIDGamepad = OEInputHIDGamepad.Default;
            // Unlike the other fetched values, this property writes to LocalSettings immediately,
            // so Fetch changes stored data even if Save is never called.
            HIDGamepadMappingOrder = controlHIDGamepad.GamepadMappingOrder;

            var controlTouchpad = OEInputTouchpad.Default;
            //
            TouchpadEnabled = controlTouchpad.IsEnabled;
            TouchpadConnectOrder = controlTouchpad.PlayerMappingOrder;
            TouchpadControlButtonStyle = controlTouchpad.ControlButtonStyle;
            TouchpadActionButtonStyle = controlTouchpad.ActionButtonStyle;
            TouchpadFlipped = controlTouchpad.IsHorizontalFlipped;
            TouchpadVerticalPosition = controlTouchpad.VerticalOffset;
            TouchpadScale = controlTouchpad.Scale;
            TouchpadVerticalPosition2 = controlTouchpad.VerticalOffset2;
            TouchpadScale2 = controlTouchpad.Scale2;

            // Stored inverted: a virtual keyboard means keys are not used as gamepads.
            // CommitControls applies the same inversion, so Fetch followed by Commit leaves
            // IsVirtualKeyboard unchanged.
            ShouldUseKeyboardAsGamePads = !controlKeyboard.IsVirtualKeyboard;
        }

        /// <summary>
        /// Applies the in-memory settings to video, audio and controls in that order; each part can
        /// also be called alone.
        /// </summary>
        public void Commit() {
            CommitVideo();
            CommitAudio();
            CommitControls();
        }

        /// <summary>
        /// Sets all renderer properties first and calls CommitChanges once at the end, so the
        /// renderer applies them as one batch.
        /// </summary>
        public void CommitVideo() {
            // video
            //
            var videoRenderer = VideoRenderer.Default;
            //
            videoRenderer.Layout = VideoLayoutPreset;
            // Aspect ratio and scale are only passed on when the layout just set is Screenshot;
            // for any other layout the renderer keeps its current aspect ratio and scale.
            if (videoRenderer.Layout == VideoLayouts.Screenshot) {
                videoRenderer.AspectRatio = VideoAspectRatio;
                videoRenderer.VideoScale = VideoScale;
            }
            videoRenderer.Alignment = VideoAlignment;

            videoRenderer.Layout2 = VideoLayoutPreset2;
            // The second layout follows the same rule, checked against Layout2 on its own.
            if (videoRenderer.Layout2 == VideoLayouts.Screenshot) {
                videoRenderer.AspectRatio2 = VideoAspectRatio2;
                videoRenderer.VideoScale2 = VideoScale2;
            }
            videoRenderer.Alignment2 = VideoAlignment2;

            videoRenderer.Effect = VideoEffect;
            videoRenderer.Quality = VideoQuality;

            videoRenderer.CommitChanges();
        }

        /// <summary>
        /// Sets audio on and volume directly; there is no batch call here, and the volume is passed
        /// without range checks.
        /// </summary>
        public void CommitAudio() {
            // audio
            //
            var audioRenderer = AudioRenderer.Default;
            //
            audioRenderer.IsOn = AudioEnabled;
            audioRenderer.Volume = AudioVolume;
        }

        /// <summary>
        /// Applies keyboard presets and customisations, then HID gamepad mappings, then touchpad
        /// settings, with each device's CommitChanges called after its own properties. The
        /// virtual-keyboard switch is set last, after the touchpad commit.
        /// </summary>
        public void CommitControls() {
            // control : keyboard
            //
            var controlKeyboard = OEInputKeyboard.Default;
            controlKeyboard.KeyboardMappingsPreset1 = KeyboardPreset1P;
            controlKeyboard.KeyboardMappingsPreset2 = KeyboardPreset2P;

            VirtualKey[] keyboardCustomizations;
            OEKeyboardMappingPresets preset;

            // Reading KeyboardCustomization1P parses the stored text each time; an empty array
            // means no custom keys, and the Custom1P mappings are then left as they were.
            if (KeyboardCustomization1P != null && KeyboardCustomization1P.Length > 0) {
                preset = OEKeyboardMappingPresets.Custom1P;

                // The first GameButtons.Length keys go to the normal buttons and the rest to the
                // turbo buttons. With 8 game buttons and 10 stored keys, keys 0–7 map to Up
                // through A and keys 8–9 to the two turbo buttons; with only 5 keys, Take yields 5
                // and Skip yields none.
                keyboardCustomizations = KeyboardCustomization1P.Take(Configurations.Default.GameButtons.Length).ToArray();
                // Button lists come from the shared Default instance, not from this one, so
                // changes to another instance's GameButtons do not affect this split.
                controlKeyboard.SetInputGameCommandMappings(preset, keyboardCustomizations, Configurations.Default.GameButtons);

                keyboardCustomizations = KeyboardCustomization1P.Skip(Configurations.Default.GameButtons.Length).ToArray();
                controlKeyboard.SetTurboGameCommandMappings(preset, keyboardCustomizations, Configurations.Default.GameTurboButtons);
            }

            if (KeyboardCustomization2P != null && KeyboardCustomization2P.Length > 0) {
                preset = OEKeyboardMappingPresets.Custom2P;

                // Player 2 is split exactly as player 1, under the Custom2P preset.
                keyboardCustomizations = KeyboardCustomization2P.Take(Configurations.Default.GameButtons.Length).ToArray();
                controlKeyboard.SetInputGameCommandMappings(preset, keyboardCustomizations, Configurations.Default.GameButtons);
                keyboardCustomizations = KeyboardCustomization2P.Skip(Configurations.Default.GameButtons.Length).ToArray();
                controlKeyboard.SetTurboGameCommandMappings(preset, keyboardCustomizations, Configurations.Default.GameTurboButtons);
            }

            // Called once after both players' custom mappings and presets are set.
            controlKeyboard.CommitChanges();

            //
            var controlGamepad = OEInputHIDGamepad.Default;
            // Sets the HID order from its stored value, read again from LocalSettings at this
            // point.
            controlGamepad.GamepadMappingOrder = HIDGamepadMappingOrder;

            // Reads and parses the stored device mappings once; a duplicate key in storage yields
            // an empty dictionary and no devices are mapped.
            Dictionary<string, string> hidMappings = HIDGamepadMappings;

            foreach (var mapping in hidMappings) {
                var mappings = new List<int>();
                int n = 0;
                // Each value is a comma list of numbers; entries that fail to parse or are
                // negative are dropped, so 5,6,-1,x,2 becomes {5,6,2}.
                var textMappings = mapping.Value.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var textMapping in textMappings) {
                    if (int.TryParse(textMapping, out n)) {
                        if (n >= 0) {
                            mappings.Add(n);
                        }
                    }
                }

                // Each device key is sent its own array, which may be empty if every entry was
                // dropped.
                controlGamepad.SetGameCommandMappings(mapping.Key, mappings.ToArray());
            }

            controlGamepad.CommitChanges();

            // control : touchpad
            //
            var controlTouchpad = OEInputTouchpad.Default;
            //
            controlTouchpad.IsEnabled = TouchpadEnabled;
            controlTouchpad.PlayerMappingOrder = TouchpadConnectOrder;
            controlTouchpad.ControlButtonStyle = TouchpadControlButtonStyle;
            controlTouchpad.ActionButtonStyle = TouchpadActionButtonStyle;
            controlTouchpad.IsHorizontalFlipped = TouchpadFlipped;
            controlTouchpad.VerticalOffset = TouchpadVerticalPosition;
            controlTouchpad.Scale = TouchpadScale;
            controlTouchpad.VerticalOffset2 = TouchpadVerticalPosition2;
            controlTouchpad.Scale2 = TouchpadScale2;
            //
            controlTouchpad.CommitChanges();

            // Inverted from ShouldUseKeyboardAsGamePads, mirroring the inversion in Fetch.
            controlKeyboard.IsVirtualKeyboard = !ShouldUseKeyboardAsGamePads;
        }

        /// <summary>
        /// Joins the labels of the given keys with no separator, reading labels from Default rather
        /// than this instance; keys without a label are skipped. For example {A, Up, F5} gives A↑,
        /// since F5 has no entry. A null array throws in the foreach.
        /// </summary>
        public string GetCustomizedKeysDisplayText(params VirtualKey[] keys) {
            string displayText = string.Empty;
            var keyTexts = Configurations.Default.AllowedCustomizableKeys;
            foreach (var key in keys) {
                if (keyTexts.ContainsKey(key)) {
                    displayText += keyTexts[key];
                }
            }
            return displayText;
        }

        /// <summary>
        /// Returns early if the table already exists, so repeated calls keep the first dictionary.
        /// </summary>
        private void InitializeAllowedCustomizableKeys() {
            if (AllowedCustomizableKeys != null) {
                return;
            }
            var allowedKeys = new Dictionary<VirtualKey, string>() 
            {
                { VirtualKey.A, VirtualKey.A.ToString() } ,
                { VirtualKey.B, VirtualKey.B.ToString() } ,
                { VirtualKey.C, VirtualKey.C.ToString() } ,
                { VirtualKey.D, VirtualKey.D.ToString() } ,
                { VirtualKey.E, VirtualKey.E.ToString() } ,
                { VirtualKey.F, VirtualKey.F.ToString() } ,
                { VirtualKey.G, VirtualKey.G.ToString() } ,
                { VirtualKey.H, VirtualKey.H.ToString() } ,
                { VirtualKey.I, VirtualKey.I.ToString() } ,
                { VirtualKey.J, VirtualKey.J.ToString() } ,
                { VirtualKey.K, VirtualKey.K.ToString() } ,
                { VirtualKey.L, VirtualKey.L.ToString() } ,
                { VirtualKey.M, VirtualKey.M.ToString() } ,
                { VirtualKey.N, VirtualKey.N.ToString() } ,
                { VirtualKey.O, VirtualKey.O.ToString() } ,
                { VirtualKey.P, VirtualKey.P.ToString() } ,
                { VirtualKey.Q, VirtualKey.Q.ToString() } ,
                { VirtualKey.R, VirtualKey.R.ToString() } ,
                { VirtualKey.S, VirtualKey.S.ToString() } ,
                { VirtualKey.T, VirtualKey.T.ToString() } ,
                { VirtualKey.U, VirtualKey.U.ToString() } ,
                { VirtualKey.V, VirtualKey.V.ToString() } ,
                { VirtualKey.W, VirtualKey.W.ToString() } ,
                { VirtualKey.X, VirtualKey.X.ToString() } ,
                { VirtualKey.Y, VirtualKey.Y.ToString() } ,
                { VirtualKey.Z, VirtualKey.Z.ToString() } ,

                { VirtualKey.Number1, "1" } ,
                { VirtualKey.Number2, "2" } ,
                { VirtualKey.Number3, "3" } ,
                { VirtualKey.Number4, "4" } ,
                { VirtualKey.Number5, "5" } ,
                { VirtualKey.Number6, "6" } ,
                { VirtualKey.Number7, "7" } ,
                { VirtualKey.Number8, "8" } ,
                { VirtualKey.Number9, "9" } ,
                { VirtualKey.Number0, "0" } ,

                { VirtualKey.NumberPad1, "➀" } ,
                { VirtualKey.NumberPad2, "➁" } ,
                { VirtualKey.NumberPad3, "➂" } ,
                { VirtualKey.NumberPad4, "➃" } ,
                { VirtualKey.NumberPad5, "➄" } ,
                { VirtualKey.NumberPad6, "➅" } ,
                { VirtualKey.NumberPad7, "➆" } ,
                { VirtualKey.NumberPad8, "➇" } ,
                { VirtualKey.NumberPad9, "➈" } ,
                { VirtualKey.NumberPad0, "➉" } ,

                { VirtualKey.Add, "⊕" } ,
                { VirtualKey.Subtract, "⊖" } ,
                { VirtualKey.Multiply, "⊗" } ,
                { VirtualKey.Divide, "⊘" } ,

                { VirtualKey.Left, "←" } ,
                { VirtualKey.Up, "↑" } ,
                { VirtualKey.Right, "→" } ,
                { VirtualKey.Down, "↓" } ,
                { VirtualKey.Space, "□" } ,
                { VirtualKey.Enter, "↩" } ,
                { VirtualKey.Back, "⌫" } ,
                { VirtualKey.Insert, "⌤" } ,
                { VirtualKey.Delete, "⌦" } ,
                { VirtualKey.Home, "↖" } ,
                { VirtualKey.End, "↘" } ,
                { VirtualKey.PageUp, "⇞" } ,
                { VirtualKey.PageDown, "⇟" } ,
                { (VirtualKey)189, "-" } ,
                { (VirtualKey)187, "=" } ,
                { (VirtualKey)219, "[" } ,
                { (VirtualKey)221, "]" } ,
                { (VirtualKey)186, ";" } ,
                { (VirtualKey)192, "'" } ,
                { (VirtualKey)188, "," } ,
                { (VirtualKey)190, "." } ,
                { (VirtualKey)191, "/" } ,
                { (VirtualKey)223, "`" } ,
                { (VirtualKey)222, "\\" } ,
            };
            // Assigned only after the whole dictionary is built, so the property is either null or
            // complete.
            AllowedCustomizableKeys = allowedKeys;
        }

        /// <summary>
        /// Only these eleven buttons get names; any other OEGamepadButtons value has no entry, so
        /// lookups should check ContainsKey first.
        /// </summary>
        private void InitializeGamepadButtonNames() {
            CustomizableGamepadButtonNames = new Dictionary<OEGamepadButtons, string>();
            CustomizableGamepadButtonNames.Add(OEGamepadButtons.Up, "UP");
            CustomizableGamepadButtonNames.Add(OEGamepadButtons.Down, "DOWN");
            CustomizableGamepadButtonNames.Add(OEGamepadButtons.Left, "LEFT");
            CustomizableGamepadButtonNames.Add(OEGamepadButtons.Right, "RIGHT");
            CustomizableGamepadButtonNames.Add(OEGamepadButtons.Start, "START");
            CustomizableGamepadButtonNames.Add(OEGamepadButtons.Y, "BUTTON 1");
            CustomizableGamepadButtonNames.Add(OEGamepadButtons.B, "BUTTON 2");
            CustomizableGamepadButtonNames.Add(OEGamepadButtons.A, "BUTTON 3");
            CustomizableGamepadButtonNames.Add(OEGamepadButtons.L, "BUTTON 4");
            CustomizableGamepadButtonNames.Add(OEGamepadButtons.X, "BUTTON 5");
            CustomizableGamepadButtonNames.Add(OEGamepadButtons.R, "BUTTON 6");
        }

        /// <summary>
        /// Builds the key-name table for keyboard keys of the emulated machine: ten named keys from
        /// the initializer plus the digits and letters added by the loops.
        /// </summary>
        private void InitializeKeyboardKeyNames() {
            CustomizableKeyboardKeyNames = new Dictionary<OEKeyboardKeys, string>() {
{ OEKeyboardKeys.RETURN , "RETURN"},
{ OEKeyboardKeys.ESCAPE, "ESCAPE"},
{ OEKeyboardKeys.BACKSPACE, "BACKSPACE"},

{ OEKeyboardKeys.UP, "UP"},
{ OEKeyboardKeys.DOWN, "DOWN"},
{ OEKeyboardKeys.LEFT, "LEFT"},
{ OEKeyboardKeys.RIGHT, "RIGHT"},
{ OEKeyboardKeys.SPACE, "SPACE"},

{ OEKeyboardKeys.F1, "F1"},
{ OEKeyboardKeys.F2, "F2"}
            };

            // Adds keys numbered 48 to 57 with labels from the same code points, giving 0 through
            // 9. Add throws if any of these keys is already in the initializer.
            for (int i = 0; i < 10; i++) {
                CustomizableKeyboardKeyNames.Add((OEKeyboardKeys)(48 + i), char.ConvertFromUtf32(48 + i));
            }

            // Adds keys numbered 97 to 122 but labels them from code points 65 to 90, so the key
            // at 97 is shown as A and the one at 122 as Z.
            for (int i = 0; i < 26; i++) {
                CustomizableKeyboardKeyNames.Add((OEKeyboardKeys)(97 + i), char.ConvertFromUtf32(65 + i));
            }
        }

        /// <summary>
        /// Parses the stored write-through text into an array each call; null or empty text gives
        /// an empty array.
        /// </summary>
        public GamepadKeyboardMapping[] GetGamepadKeyboardMappings() {
            var mappings = new List<GamepadKeyboardMapping>();
            // format: [button,keyboard_key];[button,keyboard_key]
            var text = GamepadKeyboardMappings;
            if (!string.IsNullOrEmpty(text)) {
                var mappingTexts = text.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var mappingText in mappingTexts) {
                    var parts = mappingText.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                    // Only pairs with exactly two non-empty parts are used, so a pair such as 3
                    // with no key is skipped.
                    if (parts != null && parts.Length == 2) {
                        // int.Parse is not guarded here, so a non-numeric part throws out of this
                        // method instead of skipping the pair.
                        mappings.Add(new GamepadKeyboardMapping { 
                            Button = (OEGamepadButtons)int.Parse(parts[0]), 
                            KeyboardKey = (OEKeyboardKeys)int.Parse(parts[1]) 
                        });
                    }
                }
            }
            return mappings.ToArray();
        }

        /// <summary>
        /// Null leaves the stored mappings as they are; an empty array stores an empty string,
        /// which reads back as no mappings.
        /// </summary>
        public void SetGamepadKeyboardMappings(GamepadKeyboardMapping[] mappings) {
            if (mappings == null) {
                return;
            }

            var sb = new StringBuilder();

            foreach (var mapping in mappings) {
                // format: [button,keyboard_key];[button,keyboard_key]
                sb.AppendFormat("{0},{1};", (int)mapping.Button, (int)mapping.KeyboardKey);
            }
            // Assigning the property writes to LocalSettings immediately. For example, one mapping
            // with button 4 and key 97 is stored as 4,97; with a trailing semicolon.
            GamepadKeyboardMappings = sb.ToString();
        }

        /// <summary>
        /// The first and third flags are persisted by Save and Load; the default flag is not stored
        /// and is only what Reset copies into ShouldUseKeyboardAsGamePads.
        /// </summary>
        public bool ShouldUseKeyboardAsGamePads { get; set; }
        public bool ShouldUseKeyboardAsGamePadsDefault { get; set; }
        public bool ShouldUseGamePadsAsConsoleKeyboard { get; set; }
        /// <summary>
        /// Write-through text in the button,key; format handled by the two methods above; reads
        /// null when missing or when the stored value cannot be cast to string.
        /// </summary>
        public string GamepadKeyboardMappings {
            get {
                try {
                    var currentValues = ApplicationData.Current.LocalSettings.Values;
                    if (currentValues.ContainsKey(kConfigControlGamePadsKeyboardMappings)) {
                        return (string)currentValues[kConfigControlGamePadsKeyboardMappings];
                    }
                }
                catch {
                }

                return null;
            }
            set {
                try {
                    var currentValues = ApplicationData.Current.LocalSettings.Values;
                    currentValues[kConfigControlGamePadsKeyboardMappings] = value;
                } catch {
                }
            }
        }

        /// <summary>
        /// Set from outside; nothing in this class reads or assigns it.
        /// </summary>
        public IValueConverter TouchpadControlButtonStylesValueConverter { get; set; }
        
        /// <summary>
        /// Set by Reset and Load; Save writes the constant current version rather than this
        /// property.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// From here down, plain properties that only reach storage through Save and Load, and
        /// reach the renderers and input devices through Commit.
        /// </summary>
        public VideoLayouts VideoLayoutPreset { get; set; }
        public VideoAspectRatios VideoAspectRatio { get; set; }
        public float VideoScale { get; set; }
        public VideoAlignments VideoAlignment { get; set; }

        public VideoLayouts VideoLayoutPreset2 { get; set; }
        public VideoAspectRatios VideoAspectRatio2 { get; set; }
        public float VideoScale2 { get; set; }
        public VideoAlignments VideoAlignment2 { get; set; }

        public VideoEffects VideoEffect { get; set; }
        public VideoQualities VideoQuality { get; set; }

        public bool AudioEnabled { get; set; }
        /// <summary>
        /// Stored and committed as given; no range is enforced here.
        /// </summary>
        public int AudioVolume { get; set; }

        public OEKeyboardMappingPresets KeyboardPreset1P { get; set; }
        public OEKeyboardMappingPresets KeyboardPreset2P { get; set; }

        /// <summary>
        /// Parses the raw text on every read, so the result is a new array each time and changes to
        /// it are not kept unless assigned back. The text is virtual-key numbers each followed by a
        /// pipe, so 65|38| gives {A, Up}.
        /// </summary>
        public VirtualKey[] KeyboardCustomization1P {
            get {
                var keys = new List<VirtualKey>();

                var keyText = KeyboardCustomization1PValue;

                if (!string.IsNullOrEmpty(keyText)) {
                    var segments = keyText.Split(new string[] {"|"}, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var seg in segments) {
                        // A non-numeric segment makes int.Parse throw out of the getter, and so
                        // out of CommitControls.
                        keys.Add((VirtualKey)int.Parse(seg));
                    }
                }

                return keys.ToArray();
            }
            // Null or an empty array stores an empty string rather than null; both read back as an
            // empty array.
            set {
                var sb = string.Empty;

                if (value != null && value.Length > 0) {
                    foreach (var key in value) {
                        sb += string.Concat((int)key, "|");
                    }
                }
             
                KeyboardCustomization1PValue = sb;
            }
        }

        /// <summary>
        /// Same format and behaviour as KeyboardCustomization1P, backed by the player 2 text.
        /// </summary>
        public VirtualKey[] KeyboardCustomization2P {
            get {
                var keys = new List<VirtualKey>();

                var keyText = KeyboardCustomization2PValue;

                if (!string.IsNullOrEmpty(keyText)) {
                    var segments = keyText.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var seg in segments) {
                        keys.Add((VirtualKey)int.Parse(seg));
                    }
                }

                return keys.ToArray();
            }
            set {
                var sb = string.Empty;

                if (value != null && value.Length > 0) {
                    foreach (var key in value) {
                        sb += string.Concat((int)key, "|");
                    }
                }

                KeyboardCustomization2PValue = sb;
            }
        }

        /// <summary>
        /// Raw stored text behind the two customisation arrays; Save and Load move this text, not
        /// the parsed arrays.
        /// </summary>
        public string KeyboardCustomization1PValue { get; set; }
        public string KeyboardCustomization2PValue { get; set; }

        public OEGamepadMappingOrders GamepadConnectOrder { get; set; }
        public OEGamepadMappingPresets GamepadPreset1P { get; set; }
        public OEGamepadMappingPresets GamepadPreset2P { get; set; }
        /// <summary>
        /// Set by Load from stored text; Reset does not clear them, and Save writes null ones as
        /// empty text.
        /// </summary>
        public int[] GamepadMapping1P { get; set; }
        public int[] GamepadMapping2P { get; set; }
        /// <summary>
        /// Only set by Reset; nothing in this class copies it into the player mappings.
        /// </summary>
        public int[] GamepadDefaultCustomizedMappings { get; set; }

        public bool TouchpadEnabled { get; set; }
        public OETouchpadPlayerMappingOrders TouchpadConnectOrder { get; set; }
        public OETouchpadControlButtonStyles TouchpadControlButtonStyle { get; set; }
        public OETouchpadActionButtonStyles TouchpadActionButtonStyle { get; set; }
        public bool TouchpadFlipped { get; set; }
        /// <summary>
        /// The vertical offsets and scales are passed to the touchpad unchecked; Reset sets offsets
        /// to 0 and scales to 1.
        /// </summary>
        public int TouchpadVerticalPosition { get; set; }
        public float TouchpadScale { get; set; }
        public int TouchpadVerticalPosition2 { get; set; }
        public float TouchpadScale2 { get; set; }
    }
}
