/*
 * A settings page that copies current general, video, audio and touchpad options into pivot
 * controls and writes the user's changes back to Configurations.Default. Each visit subscribes the
 * back-button and control handlers, then every Update method detaches its section's handlers,
 * loads values into the controls and reattaches them, so filling the controls writes nothing back.
 * The video, audio and touchpad handlers set a Configurations property and then call the matching
 * Commit method and Save. The two general handlers and the skip-frames slider only set the
 * property. The chosen pivot tab is kept in a static property between visits.
 */
using PriviFen.Inputs;
using PriviFen.Video;
using PriviFen.Audio;
using Windows.ApplicationModel;
using Windows.Phone.UI.Input;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Navigation;

namespace PriviFen.App
{
    public sealed partial class SettingsPivot
    {
        /// <summary>
        /// Each read returns the shared default renderer, so the video section shows the renderer's
        /// live ratio, effect and quality rather than stored configuration values.
        /// </summary>
        private VideoRenderer VideoRenderer { get { return VideoRenderer.Default; } }
        
        private AudioRenderer AudioRenderer { get { return AudioRenderer.Default; } }
       
        /// <summary>
        /// Touchpad state is likewise read from the shared default instance; the handlers below
        /// write to Configurations instead.
        /// </summary>
        private OEInputTouchpad InputTouchpad { get { return OEInputTouchpad.Default; } }

        public SettingsPivot()
        {
            this.InitializeComponent();

            // An optional extra general section comes from a configured type, built through its
            // parameterless constructor. If the type does not implement ISettingsFlyoutSection,
            // the as cast yields null and nothing is added. Any exception while building it is
            // swallowed, so the page still opens without that section.
            if (Configurations.Default.SettingsFlyoutGeneralSectionType != null)
            {
                try
                {
                    var instance = System.Activator.CreateInstance(Configurations.Default.SettingsFlyoutGeneralSectionType) as ISettingsFlyoutSection;
                    if (instance != null && instance.Control != null)
                    {
                        _systemSettingsGrid.Children.Add(instance.Control);
                    }
                }
                catch { }
            }

            // The skip-frames panel is hidden here, once per page instance; its slider is still
            // loaded and wired by the video methods.
            if (!Configurations.Default.ShouldShowSkipFrames)
                _stackPanelSkipFrames.Visibility = Visibility.Collapsed;
        }


        /// <summary>
        /// Static so the selection outlives page instances: it is saved on leaving and restored on
        /// arrival, and it starts at 0, the first tab.
        /// </summary>
        public static int SelectedPivotIndex
        {
            get;
            set;
        }


        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            SelectedPivotIndex = _pivot.SelectedIndex;

            // Detaching here stops a page that is no longer shown from consuming hardware back
            // presses.
            HardwareButtons.BackPressed -= OnHardwareButtonsBackPressed;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // The section handlers are subscribed before the Update calls because each Update
            // unsubscribes and then resubscribes its own section. The net result is one attachment
            // per event, and controls are filled while their handlers are detached.
            HardwareButtons.BackPressed += OnHardwareButtonsBackPressed;
            SubscribeGeneralEvents();
            SubscribeVideoEvents();
            SubscribeAudioEvents();
            SubscribeTouchpadEvents();
            UpdateGeneralSettings();
            UpdateVideoSettings();
            UpdateAudioSettings();
            UpdateTouchpadSettings();
            // This is set after the sections are filled, returning the user to the tab open on the
            // last visit.
            _pivot.SelectedIndex = SelectedPivotIndex;
            _stackPanelAspectRatio.Visibility = Configurations.Default.Phone.IsSettingsVideoAspectRatioEnabled ? Visibility.Visible : Visibility.Collapsed;

            // A configured title of "X" produces "X SETTINGS"; an empty or null title keeps the
            // pivot's own title.
            if (!string.IsNullOrEmpty(Configurations.Default.Phone.SettingsPivotTitle))
                _pivot.Title = string.Format("{0} SETTINGS", Configurations.Default.Phone.SettingsPivotTitle);

            _hyperLinkWebsiteContent.Text = Configurations.Default.Website;
            // System.Uri throws on a string that is not a valid absolute URI, so Website must hold
            // a full address.
            _hyperLinkWebsite.NavigateUri = new System.Uri(Configurations.Default.Website);

            _hyperLinkEmailContent.Text = Configurations.Default.Email.Replace("mailto://", "");
            _hyperLinkEmail.NavigateUri = new System.Uri(Configurations.Default.Email);
        }

        private void UpdateGeneralSettings()
        {
            // Detaching first means that assigning IsOn cannot raise Toggled and write the same
            // value back into Configurations.
            UnsubscribeGeneralEvents();

            _switchAskForConfirmations.IsOn = Configurations.Default.ShouldAskForConfirmation;
            _cbUseBackAsMenu.IsChecked = Configurations.Default.PhoneUseBackAsMenu;

            // The version shown comes from the installed package identity, formatted as
            // Major.Minor.Build.Revision.
            var pv = Package.Current.Id.Version;
            _textVersion.Text = string.Format("{0}.{1}.{2}.{3}", pv.Major, pv.Minor, pv.Build, pv.Revision);

            SubscribeGeneralEvents();
        }

        private void UpdateVideoSettings()
        {
            UnsubscribeVideoEvents();

            // The label shows the renderer's content size; a width of 320 and a height of 240 give
            // "Origin (320:240)".
            _rbRatioOrigin.Content = string.Format("Origin ({0}:{1})", VideoRenderer.ContentWidth, VideoRenderer.ContentHeight);
            // Only Ratio4to3 checks the 4:3 button; every other value, including unknown ones,
            // checks Origin.
            switch (VideoRenderer.AspectRatio)
            {
                case VideoAspectRatios.Ratio4to3:
                    _rbRatio4to3.IsChecked = true;
                    _rbRatioOrigin.IsChecked = false;
                    break;
                case VideoAspectRatios.Origin:
                default:
                    _rbRatio4to3.IsChecked = false;
                    _rbRatioOrigin.IsChecked = true;
                    break;
            }

            // All three are cleared before one is set, and any effect that is not Sepia or
            // Monochrome falls back to Normal.
            _rbColorNormal.IsChecked = false;
            _rbColorBlackAndWhite.IsChecked = false;
            _rbColorSepia.IsChecked = false;

            switch (VideoRenderer.Effect)
            {
                case VideoEffects.Sepia:
                    _rbColorSepia.IsChecked = true;
                    break;
                case VideoEffects.Monochrome:
                    _rbColorBlackAndWhite.IsChecked = true;
                    break;
                case VideoEffects.None:
                default:
                    _rbColorNormal.IsChecked = true;
                    break;
            }

            _rbQualityLevel0.IsChecked = false;
            _rbQualityLevel1.IsChecked = false;
            _rbQualityLevel2.IsChecked = false;
            _rbQualityLevel3.IsChecked = false;

            // Quality levels run in reverse: Level0 is Perfect and Level3 is Low, the same mapping
            // OnRadioButtonQualitiesChecked uses when writing back.
            switch (VideoRenderer.Quality)
            {
                case VideoQualities.Low:
                    _rbQualityLevel3.IsChecked = true;
                    break;
                case VideoQualities.Normal:
                    _rbQualityLevel2.IsChecked = true;
                    break;
                case VideoQualities.High:
                    _rbQualityLevel1.IsChecked = true;
                    break;
                case VideoQualities.Perfect:
                default:
                    _rbQualityLevel0.IsChecked = true;
                    break;
            }

            
            // Unlike the other video controls, skip frames is read from Configurations rather than
            // from the renderer.
            _sliderSkipFrames.Value = Configurations.Default.SkipFrames;

            UpdateVideoSkipFramesLabel();

            SubscribeVideoEvents();
        }

        /// <summary>
        /// Each label gives the frame rate as 60 / (n + 1); for example n = 3 gives 60 / 4 = 15
        /// fps. Any value outside 0 to 5 shows the 0 label.
        /// </summary>
        private void UpdateVideoSkipFramesLabel()
        {
            string label = string.Empty;

            switch (Configurations.Default.SkipFrames)
            {
                case 5:
                    label = "5 (10 fps)";
                    break;
                case 4:
                    label = "4 (12 fps)";
                    break;
                case 3:
                    label = "3 (15 fps)";
                    break;
                case 2:
                    label = "2 (20 fps)";
                    break;
                case 1:
                    label = "1 (30 fps)";
                    break;
                case 0:
                default:
                    label = "0 (60 fps)";
                    break;
            }

            _textSkipFrames.Text = label;
        }

        private void UpdateAudioSettings()
        {
            UnsubscribeAudioEvents();

            // Both audio values come from the renderer's current state, not from the stored
            // configuration.
            _switchSoundOn.IsOn = AudioRenderer.IsOn;
            _sliderVolume.Value = AudioRenderer.Volume;

            SubscribeAudioEvents();
        }

        private void UpdateTouchpadSettings()
        {
            UnsubscribeTouchpadEvents();


            
            // The switch is on only for P1P2Order; OnSwitchTouchpadPlayerToggled maps on back to
            // P1P2Order and off to P2P1Order.
            _switchTouchpadPlayer.IsOn = InputTouchpad.PlayerMappingOrder == OETouchpadPlayerMappingOrders.P1P2Order;

            // The switch is the inverse of the flip flag: on means not flipped, and
            // OnSwitchTouchpadHandednessToggled negates it again when writing.
            _switchTouchpadHandedness.IsOn = !InputTouchpad.IsHorizontalFlipped;


            // When a converter is configured, it supplies the text for the three action-button
            // entries, fed 0, 1 and 2 as doubles. The results replace existing items at the
            // enum-valued indices, so the combo box must already hold that many entries.
            if (Configurations.Default.TouchpadControlButtonStylesValueConverter != null)
            {
                string text = Configurations.Default.TouchpadControlButtonStylesValueConverter.Convert(0d, typeof(string), null, null) as string;
                _cbTouchpadActionButtons.Items[(int)OETouchpadActionButtonStyles.Action1] = text;
                text = Configurations.Default.TouchpadControlButtonStylesValueConverter.Convert(1d, typeof(string), null, null) as string;
                _cbTouchpadActionButtons.Items[(int)OETouchpadActionButtonStyles.Action2] = text;
                text = Configurations.Default.TouchpadControlButtonStylesValueConverter.Convert(2d, typeof(string), null, null) as string;
                _cbTouchpadActionButtons.Items[(int)OETouchpadActionButtonStyles.Action3] = text;
            }

            // The combo box index equals the enum's numeric value, and any unrecognised style
            // selects Action1.
            switch (InputTouchpad.ActionButtonStyle)
            {
                case OETouchpadActionButtonStyles.Action3:
                    _cbTouchpadActionButtons.SelectedIndex = (int)OETouchpadActionButtonStyles.Action3;
                    break;
                case OETouchpadActionButtonStyles.Action2:
                    _cbTouchpadActionButtons.SelectedIndex = (int)OETouchpadActionButtonStyles.Action2;
                    break;
                case OETouchpadActionButtonStyles.Action1:
                default:
                    _cbTouchpadActionButtons.SelectedIndex = (int)OETouchpadActionButtonStyles.Action1;
                    break;
            }

            // Scale is mapped into three bands: 0.9 or less is index 0, 1.1 or more is index 2,
            // and anything between is index 1. OnTouchpadSizeChanged writes 0.75, 1 and 1.25, and
            // each falls into its own band: 0.75 gives 0, 1 gives 1 and 1.25 gives 2.
            if (InputTouchpad.Scale <= 0.9)
                _cbTouchpadSize.SelectedIndex = 0;
            else if (InputTouchpad.Scale >= 1.1)
                _cbTouchpadSize.SelectedIndex = 2;
            else
                _cbTouchpadSize.SelectedIndex = 1;

            SubscribeTouchpadEvents();
        }

        #region Event Handlers

        /// <summary>
        /// The press is marked handled only when the frame has history; otherwise Handled stays
        /// false and the platform's default back behavior applies.
        /// </summary>
        void OnHardwareButtonsBackPressed(object sender, BackPressedEventArgs e)
        {
            if (this.Frame.CanGoBack)
            {
                e.Handled = true;
                this.Frame.GoBack();
            }
        }

        /// <summary>
        /// Each Subscribe method must list the same handlers as its Unsubscribe partner, or an
        /// Update call would leave a handler attached twice or not at all.
        /// </summary>
        private void SubscribeGeneralEvents()
        {
            _switchAskForConfirmations.Toggled += OnSwitchAskForConfirmationsToggled;
            _cbUseBackAsMenu.Click += OnCheckBoxUseBackAsMenuClick;
        }

        private void UnsubscribeGeneralEvents()
        {
            _switchAskForConfirmations.Toggled -= OnSwitchAskForConfirmationsToggled;
            _cbUseBackAsMenu.Click -= OnCheckBoxUseBackAsMenuClick;
        }

        private void SubscribeVideoEvents()
        {
            _rbRatioOrigin.Checked += OnRadioButtonRatiosChecked;
            _rbRatio4to3.Checked += OnRadioButtonRatiosChecked;
            _rbColorNormal.Checked += OnRadioButtonColorsChecked;
            _rbColorBlackAndWhite.Checked += OnRadioButtonColorsChecked;
            _rbColorSepia.Checked += OnRadioButtonColorsChecked;
            _rbQualityLevel0.Checked += OnRadioButtonQualitiesChecked;
            _rbQualityLevel1.Checked += OnRadioButtonQualitiesChecked;
            _rbQualityLevel2.Checked += OnRadioButtonQualitiesChecked;
            _rbQualityLevel3.Checked += OnRadioButtonQualitiesChecked;
            _sliderSkipFrames.ValueChanged += OnSkipFramesValueChanged;
        }

        private void UnsubscribeVideoEvents()
        {
            _rbRatioOrigin.Checked -= OnRadioButtonRatiosChecked;
            _rbRatio4to3.Checked -= OnRadioButtonRatiosChecked;
            _rbColorNormal.Checked -= OnRadioButtonColorsChecked;
            _rbColorBlackAndWhite.Checked -= OnRadioButtonColorsChecked;
            _rbColorSepia.Checked -= OnRadioButtonColorsChecked;
            _rbQualityLevel0.Checked -= OnRadioButtonQualitiesChecked;
            _rbQualityLevel1.Checked -= OnRadioButtonQualitiesChecked;
            _rbQualityLevel2.Checked -= OnRadioButtonQualitiesChecked;
            _rbQualityLevel3.Checked -= OnRadioButtonQualitiesChecked;
            _sliderSkipFrames.ValueChanged -= OnSkipFramesValueChanged;
        }

        private void SubscribeAudioEvents()
        {
            _switchSoundOn.Toggled += OnSwitchSoundOnToggled;
            _sliderVolume.ValueChanged += OnSliderVolumeValueChanged;
        }

        private void UnsubscribeAudioEvents()
        {
            _switchSoundOn.Toggled -= OnSwitchSoundOnToggled;
            _sliderVolume.ValueChanged -= OnSliderVolumeValueChanged;
        }

        private void SubscribeTouchpadEvents()
        {
            _switchTouchpadPlayer.Toggled += OnSwitchTouchpadPlayerToggled;
            _switchTouchpadHandedness.Toggled += OnSwitchTouchpadHandednessToggled;
            _cbTouchpadActionButtons.SelectionChanged += OnTouchpadActionButtonStyleChanged;
            _cbTouchpadSize.SelectionChanged += OnTouchpadSizeChanged;
        }

        private void UnsubscribeTouchpadEvents()
        {
            _switchTouchpadPlayer.Toggled -= OnSwitchTouchpadPlayerToggled;
            _switchTouchpadHandedness.Toggled -= OnSwitchTouchpadHandednessToggled;
            _cbTouchpadActionButtons.SelectionChanged -= OnTouchpadActionButtonStyleChanged;
            _cbTouchpadSize.SelectionChanged -= OnTouchpadSizeChanged;
        }

        private void OnSwitchAskForConfirmationsToggled(object sender, RoutedEventArgs e)
        {
            Configurations.Default.ShouldAskForConfirmation = _switchAskForConfirmations.IsOn;
        }

        private void OnCheckBoxUseBackAsMenuClick(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so reading Value assumes the check box never enters
            // the indeterminate state.
            Configurations.Default.PhoneUseBackAsMenu = _cbUseBackAsMenu.IsChecked.Value;
        }

        private void OnRadioButtonRatiosChecked(object sender, RoutedEventArgs e)
        {
            // The sender is matched by reference; Checked is raised only on the newly checked
            // button, so one selection gives one write. An unmatched sender leaves the ratio
            // unchanged but still commits and saves.
            if (sender == _rbRatioOrigin)
            {
                Configurations.Default.VideoAspectRatio = VideoAspectRatios.Origin;
            }
            else if (sender == _rbRatio4to3)
            {
                Configurations.Default.VideoAspectRatio = VideoAspectRatios.Ratio4to3;
            }

            Configurations.Default.CommitVideo();
            Configurations.Default.Save();
        }

        private void OnRadioButtonColorsChecked(object sender, RoutedEventArgs e)
        {
            if (sender == _rbColorNormal)
            {
                Configurations.Default.VideoEffect = VideoEffects.None;
            }
            else if (sender == _rbColorBlackAndWhite)
            {
                Configurations.Default.VideoEffect = VideoEffects.Monochrome;
            }
            else if (sender == _rbColorSepia)
            {
                Configurations.Default.VideoEffect = VideoEffects.Sepia;
            }

            Configurations.Default.CommitVideo();
            Configurations.Default.Save();
        }

        private void OnRadioButtonQualitiesChecked(object sender, RoutedEventArgs e)
        {
            // The button-to-quality mapping mirrors UpdateVideoSettings, with Level0 as Perfect
            // through Level3 as Low.
            if (sender == _rbQualityLevel0)
            {
                Configurations.Default.VideoQuality = VideoQualities.Perfect;
            }
            else if (sender == _rbQualityLevel1)
            {
                Configurations.Default.VideoQuality = VideoQualities.High;
            }
            else if (sender == _rbQualityLevel2)
            {
                Configurations.Default.VideoQuality = VideoQualities.Normal;
            }
            else if (sender == _rbQualityLevel3)
            {
                Configurations.Default.VideoQuality = VideoQualities.Low;
            }

            Configurations.Default.CommitVideo();
            Configurations.Default.Save();
        }

        private void OnSkipFramesValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            // The int cast truncates the slider value, so 2.7 becomes 2, and the label is then
            // rebuilt from the stored value.
            Configurations.Default.SkipFrames = (int)_sliderSkipFrames.Value;
            UpdateVideoSkipFramesLabel();
        }
        
        private void OnSwitchSoundOnToggled(object sender, RoutedEventArgs e)
        {
            Configurations.Default.AudioEnabled = _switchSoundOn.IsOn;

            Configurations.Default.CommitAudio();
            Configurations.Default.Save();
        }

        private void OnSliderVolumeValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            // Volume is truncated to an int the same way before being committed and saved.
            Configurations.Default.AudioVolume = (int)_sliderVolume.Value;

            Configurations.Default.CommitAudio();
            Configurations.Default.Save();
        }

        private void OnSwitchTouchpadPlayerToggled(object sender, RoutedEventArgs e)
        {
            Configurations.Default.TouchpadConnectOrder = _switchTouchpadPlayer.IsOn ? OETouchpadPlayerMappingOrders.P1P2Order : OETouchpadPlayerMappingOrders.P2P1Order;

            Configurations.Default.CommitControls();
            Configurations.Default.Save();
        }

        private void OnSwitchTouchpadHandednessToggled(object sender, RoutedEventArgs e)
        {
            // The value is negated to match the display rule in UpdateTouchpadSettings, where on
            // means not flipped.
            Configurations.Default.TouchpadFlipped = !_switchTouchpadHandedness.IsOn;

            Configurations.Default.CommitControls();
            Configurations.Default.Save();
        }

        private void OnTouchpadActionButtonStyleChanged(object sender, SelectionChangedEventArgs e)
        {
            // The index is read as the enum's numeric value; -1, meaning no selection, or any
            // other index stores Action1.
            switch (_cbTouchpadActionButtons.SelectedIndex)
            {
                case (int)OETouchpadActionButtonStyles.Action3:
                    Configurations.Default.TouchpadActionButtonStyle = OETouchpadActionButtonStyles.Action3;
                    break;
                case (int)OETouchpadActionButtonStyles.Action2:
                    Configurations.Default.TouchpadActionButtonStyle = OETouchpadActionButtonStyles.Action2;
                    break;
                case (int)OETouchpadActionButtonStyles.Action1:
                default:
                    Configurations.Default.TouchpadActionButtonStyle = OETouchpadActionButtonStyles.Action1;
                    break;
            }

            // Listeners of the settings event are notified before CommitControls and Save run.
            Events.Settings.RaiseTouchpadSettingChanged(sender, System.EventArgs.Empty);
            Configurations.Default.CommitControls();
            Configurations.Default.Save();
        }

        private void OnTouchpadSizeChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 0 stores 0.75, index 2 stores 1.25, and anything else stores 1. Each value
            // falls inside the band that UpdateTouchpadSettings maps back to the same index.
            switch (_cbTouchpadSize.SelectedIndex)
            {
                case 2:
                    Configurations.Default.TouchpadScale = 1.25f;
                    break;
                case 0:
                    Configurations.Default.TouchpadScale = 0.75f;
                    break;
                case 1:
                default:
                    Configurations.Default.TouchpadScale = 1f;
                    break;
            }

            Configurations.Default.CommitControls();
            Configurations.Default.Save();
        }
        #endregion
    }
}
