/*
 * Runs an emulator game session on the phone and hosts its video and touch input. Navigating to
 * the page wires orientation, back-button, loop and machine events and gives the launch arguments'
 * machine to the shared GameLoop; navigating away unhooks them, saves internal state and stops the
 * loop. When the page loads it follows one of three paths: load the ROM chosen in RomsPicker,
 * restore saved internal states, or resume a game the shared loop already holds. File pickers use
 * the continue-after-activation model, so their results arrive in ContinueFileOpenPicker and
 * ContinueFileSavePicker, where a "loadstate" key tells state loads apart from game loads.
 * UpdateBottomAppBarButtons works out the app bar from the license, whether a game is loaded, the
 * power state and the save-file token, and UpdateVideoSettings writes the video scale for portrait
 * or landscape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using PriviFen.Engine;
using PriviFen.Video;
using Windows.ApplicationModel.Activation;
using Windows.ApplicationModel.Store;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Phone.UI.Input;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using Windows.UI.ViewManagement;

// The Blank Page item template is documented at http://go.microsoft.com/fwlink/?LinkId=391641

namespace PriviFen.App
{
    public sealed partial class GamePage : Page, IFileOpenPickerContinuable, IFileSavePickerContinuable
    {
        private List<AppBarButton[]> _bottomAppBarStack = new List<AppBarButton[]>();

        /// <summary>
        /// GameLoop.Default is shared by every instance of this page, so a loaded game survives
        /// leaving and re-entering the page; OnGamePageLoaded relies on this when it checks
        /// IsGameLoaded.
        /// </summary>
        private GameLoop GameController { get; set; }

        /// <summary>
        /// Dereferences Arguments without a null check, so it can only be used after OnNavigatedTo
        /// has set a non-null OELaunchArguments.
        /// </summary>
        private IOEMachine Machine { get { return Arguments.Machine; } }

        private OELaunchArguments Arguments { get; set; }

        /// <summary>
        /// Token in the MostRecentlyUsedList for the last Save As target. Null hides the
        /// save-to-file menu item. It is cleared whenever a new or bundled game loads, so Save has
        /// no target until the next Save As.
        /// </summary>
        private string FileAccessTokenSaveState { get; set; }

        private LicenseInformation LicenseInformation { get { return CurrentApp.LicenseInformation; } }

        /// <summary>
        /// Read from configuration on each navigation; when true, a single back press opens the app
        /// bar instead of leaving the page.
        /// </summary>
        private bool ShouldUseBackAsMenu { get; set; }
        /// <summary>
        /// Set by the first back press and checked 300 ms later; a second press inside that window
        /// clears it.
        /// </summary>
        private bool IsBackPressed { get; set; }

        public GamePage()
        {
            this.InitializeComponent();
            GameController = GameLoop.Default;
            // OnGamePageLoaded reads Arguments, which OnNavigatedTo assigns before Loaded is
            // raised.
            this.Loaded += OnGamePageLoaded;
        }

        /// <summary>
        /// Async void: the teardown after the await runs only once the save finishes.
        /// SaveInternalStates pauses, saves and stops the loop before the touchpad and handlers are
        /// detached.
        /// </summary>
        protected override async void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            var displayInformation = Windows.Graphics.Display.DisplayInformation.GetForCurrentView();
            displayInformation.OrientationChanged -= OnDisplayOrientationChanged;
            HardwareButtons.BackPressed -= OnHardwareButtonsBackPressed;

            await SaveInternalStates();


            // The touchpad is added to the renderer again on every OnNavigatedTo, so it is removed
            // from both the grid and the renderer here and is not registered twice on the shared
            // loop.
            _grid.Children.Remove(GameController.InputTouchpad);
            GameController.VideoRenderer.Remove(GameController.InputTouchpad);
            GameController.CommandExecuted -= OnCommandExecuted;
            GameController.FpsCalculated -= OnFpsCalculated;
            // Stop runs a second time; SaveInternalStates has already stopped the loop.
            GameController.Stop();

            Machine.VideoSizeChanged -= OnMachineVideoSizeChanged;

            base.OnNavigatingFrom(e);
        }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            //Hide The Status Bar
            var statusBar = StatusBar.GetForCurrentView();
            await statusBar.HideAsync();

            // Using `as` gives null for any other parameter type. The guarded block below then
            // skips renderer setup, but the Machine access at the event subscription still needs
            // Arguments.
            Arguments = e.Parameter as OELaunchArguments;
            ShouldUseBackAsMenu = Configurations.Default.PhoneUseBackAsMenu;

            var displayInformation = Windows.Graphics.Display.DisplayInformation.GetForCurrentView();
            displayInformation.OrientationChanged += OnDisplayOrientationChanged;

            HardwareButtons.BackPressed += OnHardwareButtonsBackPressed;
            GameController.CommandExecuted += OnCommandExecuted;
            Machine.VideoSizeChanged += OnMachineVideoSizeChanged;

            if (Arguments != null)
            {
                // Order matters for the renderer: video source first, then the touchpad overlay,
                // then the swap chain panel, and only then GameLoop.Initialize with the arguments.
                GameController.VideoRenderer.SetVideoSource(Arguments.Machine);
                GameController.VideoRenderer.Add(GameController.InputTouchpad);
                GameController.VideoRenderer.SetSwapChainPanel(_swapChainPanel);
                GameController.Initialize(Arguments);
                Configurations.Default.Load();
                Configurations.Default.Commit();
            }

            GameController.FpsCalculated += OnFpsCalculated;
            // Raises a settings event carrying the bottom command bar, so handlers elsewhere can
            // add their own commands to it.
            Events.Settings.RaiseGamePageAddCommands(this, new Events.GamePageAddCommandsEventArgs() { BottomCommandBar = _commandBarBottom });
        }

        /// <summary>
        /// The size change may be raised off the UI thread. UpdateVideoSettings reads the current
        /// thread's CoreWindow, so the call is sent to the UI dispatcher at High priority.
        /// </summary>
        private async void OnMachineVideoSizeChanged(IOEVideoSource sender, object args)
        {
            await Dispatcher.RunAsync(CoreDispatcherPriority.High, () => UpdateVideoSettings());
        }

        private async void OnGamePageLoaded(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(Arguments.BundledGameName))
            {
                _buttonBundledGame.Content = Arguments.BundledGameName;
            }

            if (!string.IsNullOrEmpty(Configurations.Default.GamePageAdditonalNotes))
            {
                _textNote.Text += "\r\n" + Configurations.Default.GamePageAdditonalNotes;
            }

            var licenseInformation = LicenseInformation;
            licenseInformation.LicenseChanged += OnLicenseInformationChanged;

            // The prompt appears only for a trial license that is inactive or marked expired in
            // configuration. Choosing Purchase calls OnPurchaseClick directly with the command as
            // sender.
            if (licenseInformation.IsTrial && (!licenseInformation.IsActive || Configurations.Default.Phone.IsTrialLicenseExpired))
            {
                var dialog = new MessageDialog("You may continue playing for a while.\r\nWould you like to purchase the full version?", "Trial has expired.");
                dialog.Commands.Add(new UICommand("Purchase"));
                dialog.Commands.Add(new UICommand("Later"));
                var command = await dialog.ShowAsync();
                if (command != null && command.Label == "Purchase")
                {
                    OnPurchaseClick(command, new RoutedEventArgs());
                }
            }

            UpdateVideoSettings();

            // The Enabled flag marks a return from the RomsPicker page that OnBrowseClick opens.
            // It is cleared first, so later Loaded events take the other branch.
            if (RomsPickerData.Default.Enabled)
            {
                RomsPickerData.Default.Enabled = false;

                var storageFile = RomsPickerData.Default.RomFile;

                // A null RomFile means the picker was left without a choice, so the game that
                // OnBrowseClick paused is resumed.
                if (storageFile != null)
                {
                    await LoadGameFromStorageFile(storageFile);
                    UpdateBottomAppBarButtons();
                }
                else
                {
                    UpdateBottomAppBarButtons();
                    Resume();
                }
            }
            else
            {
                // When the shared loop has no game, as on a fresh launch, internal states are
                // restored behind the loading overlay. Otherwise the game survived the earlier
                // navigation and is resumed and started, which also powers the machine on.
                if (!GameController.IsGameLoaded)
                {
                    _contentLoading.Visibility = Visibility.Visible;
                    await LoadInternalStates();
                    _contentLoading.Visibility = Visibility.Collapsed;
                }
                else
                {
                    UpdateBottomAppBarButtons();
                    Resume();
                    Start();
                }
            }
        }

        private void OnLicenseInformationChanged()
        {
            UpdateBottomAppBarButtons();
        }

        /// <summary>
        /// Only the first press is marked handled. A second press arrives while IsBackPressed is
        /// still true, clears it and is left unhandled, so normal back navigation goes ahead.
        /// Example: presses at 0 ms and 200 ms mean the 300 ms check in OnBackPressed finds the
        /// flag false and does nothing.
        /// </summary>
        private async void OnHardwareButtonsBackPressed(object sender, BackPressedEventArgs e)
        {
            if (ShouldUseBackAsMenu)
            {
                if (IsBackPressed == false)
                {
                    e.Handled = true;
                    IsBackPressed = true;
                    await Dispatcher.RunAsync(CoreDispatcherPriority.Low, OnBackPressed);
                }
                else
                {
                    IsBackPressed = false;
                }
            }
        }

        private async void OnBackPressed()
        {
            // This 300 ms wait is the window for detecting a double press.
            await Task.Delay(300);
            if (IsBackPressed)
            {
                IsBackPressed = false;
                UpdateBottomAppBarButtons();
                BottomAppBar.Visibility = Visibility.Visible;
                // A short pause between making the bar visible and opening it.
                await Task.Delay(100);
                BottomAppBar.IsOpen = true;
            }
        }

        private void OnBottomAppBarClosed(object sender, object e)
        {
            UpdateBottomAppBarButtons();
        }

        /// <summary>
        /// Start runs the loop before powering on; Stop stops the loop before powering off.
        /// </summary>
        private void Start()
        {
            GameController.Start();
            Machine.Power(true);
        }

        private void Pause()
        {
            GameController.Pause();
        }

        private void Resume()
        {
            GameController.Resume();
        }

        private void Stop()
        {
            GameController.Stop();
            Machine.Power(false);
        }

        /// <summary>
        /// Always returns true when it completes; an exception from the loop reaches the caller
        /// instead. The loop is left stopped, not paused.
        /// </summary>
        public async Task<bool> SaveInternalStates()
        {
            GameController.Pause();
            await GameController.SaveInternalStates();
            GameController.Stop();
            return true;
        }

        /// <summary>
        /// Any exception from the loop is swallowed and reported as false. The app bar is refreshed
        /// whether or not anything was restored.
        /// </summary>
        public async Task<bool> LoadInternalStates()
        {
            var bLoaded = false;
            try
            {
                bLoaded = await GameController.LoadInternalStates();
            }
            catch
            {
            }

            UpdateBottomAppBarButtons();

            return bLoaded;
        }

        private async void OnBundleGameClick(object sender, RoutedEventArgs e)
        {
            // The machine is powered only after a successful load, but the loop is resumed in
            // either case.
            var bLoaded = await GameController.LoadBundledGameAsync();
            if (bLoaded)
            {
                await GameController.PowerAsync();
            }

            Resume();
            FileAccessTokenSaveState = null;
            UpdateBottomAppBarButtons();
        }


        private void OnBrowseFileClick(object sender, RoutedEventArgs e)
        {
            // The loop is paused before the picker opens. The app may be suspended while the
            // picker is shown, and resuming happens in ContinueFileOpenPicker. With no "loadstate"
            // key, the pick is treated as a game file.
            Pause();
            var openPicker = new FileOpenPicker();
            openPicker.CommitButtonText = "Play";
            // Each picker purpose has its own SettingsIdentifier, so game files and save states
            // each remember their own folder.
            openPicker.SettingsIdentifier = "appgamefolderpath";

            foreach (var item in Arguments.GameFileTypes)
            {
                openPicker.FileTypeFilter.Add(item);
            }

            openPicker.PickSingleFileAndContinue();
        }

        private void OnBrowseClick(object sender, RoutedEventArgs e)
        {
            Pause();
            var args = new RomsPickerArguments();
            args.FileTypes = Arguments.GameFileTypes;

            // The return from this page is handled by the RomsPickerData branch of
            // OnGamePageLoaded.
            this.Frame.Navigate(typeof(RomsPicker), args);
        }

        private async void OnResetClick(object sender, RoutedEventArgs e)
        {
            await GameController.ResetAsync();
            UpdateBottomAppBarButtons();
        }

        private async void OnPowerClick(object sender, RoutedEventArgs e)
        {
            await GameController.PowerAsync();
            UpdateBottomAppBarButtons();
        }

        private async void OnQuickSaveClick(object sender, RoutedEventArgs e)
        {
            // Does nothing unless a game is loaded and the machine is powered on; the confirmation
            // toast comes from OnCommandExecuted.
            if (GameController.IsGameLoaded && Machine.IsPowerOn)
            {
                await GameController.QuickSaveStateAsync();
            }
        }

        private async void OnQuickLoadClick(object sender, RoutedEventArgs e)
        {
            if (GameController.IsGameLoaded && Machine.IsPowerOn)
            {
                await GameController.QuickLoadStateAsync();
            }
        }

        private void OnLoadFromClick(object sender, RoutedEventArgs e)
        {
            if (!GameController.IsGameLoaded || !Machine.IsPowerOn)
            {
                return;
            }

            Pause();
            var openPicker = new FileOpenPicker();
            openPicker.CommitButtonText = "Load";
            openPicker.SettingsIdentifier = "appsavestatefolderpath";
            openPicker.FileTypeFilter.Add(Arguments.SaveStateFileType);
            // This key tells ContinueFileOpenPicker to load the picked file as a save state rather
            // than as a game.
            openPicker.ContinuationData.Add("loadstate", true);
            openPicker.PickSingleFileAndContinue();
        }

        private void OnButtonSaveClick(object sender, RoutedEventArgs e)
        {
            // Both save and load menus are flyouts defined in the page resources and shown at the
            // bottom of the root grid.
            var menuFlyoutSave = Resources["_menuFlyoutSave"] as MenuFlyout;
            menuFlyoutSave.Placement = FlyoutPlacementMode.Bottom;
            menuFlyoutSave.ShowAt(_grid);
        }

        private void OnButtonLoadClick(object sender, RoutedEventArgs e)
        {
            var menuFlyoutLoad = Resources["_menuFlyoutLoad"] as MenuFlyout;
            menuFlyoutLoad.Placement = FlyoutPlacementMode.Bottom;
            menuFlyoutLoad.ShowAt(_grid);
        }

        private void OnButtonSettingsClick(object sender, RoutedEventArgs e)
        {
            this.Frame.Navigate(typeof(SettingsPivot));
        }

        private void OnButtonExitClick(object sender, RoutedEventArgs e)
        {
        }

        private void OnSaveAsClick(object sender, RoutedEventArgs e)
        {
            if (!GameController.IsGameLoaded || !Machine.IsPowerOn)
            {
                return;
            }

            Pause();
            var savePicker = new FileSavePicker();
            savePicker.CommitButtonText = "Save";
            savePicker.SettingsIdentifier = "appsavestatefolderpath";
            List<string> strList = new List<string>();
            strList.Add(Arguments.SaveStateFileType);
            savePicker.FileTypeChoices.Add(Arguments.SaveStateFileDecription, strList);
            // The picker's result is handled by ContinueFileSavePicker, which saves the state and
            // records the file's token.
            savePicker.SuggestedFileName = GameController.CurrentGameName;
            savePicker.PickSaveFileAndContinue();
        }

        private async void OnSaveClick(object sender, RoutedEventArgs e)
        {
            if (!GameController.IsGameLoaded || !Machine.IsPowerOn)
            {
                return;
            }

            Pause();
            // Resolves the token from the last Save As. If GetFileAsync throws, for example
            // because the token is null or the file is gone, nothing is saved, but the loop still
            // resumes.
            var recentList = StorageApplicationPermissions.MostRecentlyUsedList;
            StorageFile storageFile = null;
            try { storageFile = await recentList.GetFileAsync(FileAccessTokenSaveState); }
            catch { storageFile = null; }
            if (storageFile != null) { await GameController.SaveStateAsync(storageFile); }
            Resume();
        }

        private async void OnPurchaseClick(object sender, RoutedEventArgs e)
        {
            var licenseInformation = LicenseInformation;
            // The request goes out only while the app is inactive or a trial. Errors are ignored,
            // and the result is not used; a license change instead reaches
            // OnLicenseInformationChanged.
            if (!licenseInformation.IsActive || licenseInformation.IsTrial)
            {
                try
                {
                    var result = await CurrentApp.RequestAppPurchaseAsync(true);
                }
                catch (Exception)
                {
                }
            }
        }

        private void UpdateBottomAppBarButtons()
        {
            var licenseInformation = LicenseInformation;
            // The purchase button is shown when the license is inactive or a trial.
            _appButtonPurchase.Visibility = !licenseInformation.IsActive || licenseInformation.IsTrial ? Visibility.Visible : Visibility.Collapsed;

            if (GameController.IsGameLoaded)
            {
                _appbarButtonLoad.IsEnabled = true;
                _appbarButtonSave.IsEnabled = true;
            }
            else
            {
                _appbarButtonLoad.IsEnabled = false;
                _appbarButtonSave.IsEnabled = false;
            }

            _mfiSaveFile.Visibility = FileAccessTokenSaveState == null ? Visibility.Collapsed : Visibility.Visible;

            // Powered on: the game view takes the screen. The bar is hidden when back acts as the
            // menu, otherwise it is closed to Minimal. Powered off: the content grid shows with a
            // Compact bar.
            if (Machine.IsPowerOn)
            {
                _appButtonPower.IsChecked = true;
                _appButtonBrowse.IsEnabled = false;
                _appButtonBrowse.IsEnabled = true;

                if (ShouldUseBackAsMenu)
                {
                    BottomAppBar.Visibility = Visibility.Collapsed;
                }
                else
                {
                    BottomAppBar.Visibility = Visibility.Visible;
                    BottomAppBar.ClosedDisplayMode = AppBarClosedDisplayMode.Minimal;
                    BottomAppBar.IsOpen = false;
                }

                if (_contentGrid.Visibility == Visibility.Visible)
                {
                    _contentGrid.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                _appButtonPower.IsChecked = false;
                _appButtonBrowse.IsEnabled = false;
                _appButtonBrowse.IsEnabled = true;

                _contentGrid.Visibility = Visibility.Visible;

                BottomAppBar.IsOpen = false;
                BottomAppBar.Visibility = Visibility.Visible;
                BottomAppBar.ClosedDisplayMode = AppBarClosedDisplayMode.Compact;
            }
        }

        private async void OnDisplayOrientationChanged(Windows.Graphics.Display.DisplayInformation sender, object args)
        {
            // Orientation updates wait 100 ms in UpdateVideoSettingsDelayed before reading the
            // window bounds.
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, UpdateVideoSettingsDelayed);
        }

        private async void UpdateVideoSettingsDelayed()
        {
            await Task.Delay(100);
            UpdateVideoSettings();
        }

        public void UpdateVideoSettings()
        {
            // Computes one scale from the window size and writes it to a separate configuration
            // set for portrait (the "2" properties) or landscape. Any exception silently stops the
            // remaining steps.
            lock (this)
            {
                var videoWidth = GameController.VideoSource.Width;
                var videoHeight = GameController.VideoSource.Height;
                try
                {
                    var scaleX = 1.0;
                    var scaleY = 1.0;
                    var displayInformation = Windows.Graphics.Display.DisplayInformation.GetForCurrentView();

                    if (displayInformation.CurrentOrientation == Windows.Graphics.Display.DisplayOrientations.Portrait ||
                        displayInformation.CurrentOrientation == Windows.Graphics.Display.DisplayOrientations.PortraitFlipped)
                    {
                        var aspectRatio = Configurations.Default.VideoAspectRatio;
                        if (Configurations.Default.IsOrienationRotated)
                        {
                            // When IsOrienationRotated is set, the video is rotated, so its height
                            // is fitted across the window width and it is aligned Right instead of
                            // Center.
                            scaleX = Windows.UI.Core.CoreWindow.GetForCurrentThread().Bounds.Width / GameController.VideoSource.Height;
                        }
                        else
                        {
                            scaleX = Windows.UI.Core.CoreWindow.GetForCurrentThread().Bounds.Width / GameController.VideoSource.Width;

                            if (aspectRatio == VideoAspectRatios.ForceSquarePixel)
                            {
                                // Example: a 400 px wide window and 256x240 video give scaleX
                                // 400/256 = 1.5625; with ForceSquarePixel it becomes
                                // 1.5625/240*256*3/4 = 1.25.
                                scaleX = scaleX / GameController.VideoSource.Height * GameController.VideoSource.Width * 3 / 4;
                            }
                        }

                        Configurations.Default.VideoLayoutPreset2 = VideoLayouts.Custom;
                        Configurations.Default.VideoAspectRatio2 = aspectRatio;
                        Configurations.Default.VideoScale2 = (float) scaleX;
                        Configurations.Default.VideoAlignment2 = VideoAlignments.Center;
                        if (Configurations.Default.IsOrienationRotated)
                        {
                            Configurations.Default.VideoAlignment2 = VideoAlignments.Right;
                        }
                        // Each orientation branch commits the video settings, fetches and then
                        // saves configuration, in that order.
                        Configurations.Default.CommitVideo();
                        Configurations.Default.Fetch();
                        Configurations.Default.Save();

                        GameController.InputTouchpad.HitTestOffset = new Windows.Foundation.Point(0, 0);
                    }
                    else
                    {
                        var aspectRatio = Configurations.Default.VideoAspectRatio;
                        // Landscape fits the height. Example: a window 400 high and video 240 high
                        // give scale 1.667, aligned Left.
                        scaleY = Windows.UI.Core.CoreWindow.GetForCurrentThread().Bounds.Height / GameController.VideoSource.Height;
                        Configurations.Default.VideoLayoutPreset = VideoLayouts.Custom;
                        Configurations.Default.VideoAspectRatio = aspectRatio;
                        Configurations.Default.VideoScale = (float) scaleY;
                        Configurations.Default.VideoAlignment = VideoAlignments.Left;
                        Configurations.Default.CommitVideo();
                        Configurations.Default.Fetch();
                        Configurations.Default.Save();

                        if (displayInformation.CurrentOrientation == Windows.Graphics.Display.DisplayOrientations.Landscape)
                        {
                            GameController.InputTouchpad.HitTestOffset = new Windows.Foundation.Point(0, 0);
                        }
                        else
                        {
                            if (Configurations.Default.PhoneUseBackAsMenu)
                            {
                                GameController.InputTouchpad.HitTestOffset = new Windows.Foundation.Point(0, 0);
                            }
                            else
                            {
                                // For landscape other than the Landscape orientation, with the bar
                                // visible, touch hit-testing is shifted right by the app bar's
                                // actual width.
                                GameController.InputTouchpad.HitTestOffset = new Windows.Foundation.Point(BottomAppBar.ActualWidth, 0);
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Only the first picked file is used; an empty selection just resumes the loop.
        /// </summary>
        public async void ContinueFileOpenPicker(FileOpenPickerContinuationEventArgs args)
        {
            StorageFile file = null;
            if (args.Files.Count > 0)
            {
                file = args.Files.First();
            }

            if (file != null)
            {
                if (args.ContinuationData.ContainsKey("loadstate"))
                {
                    // The loop resumes only after a successful state load; after a failed load it
                    // stays paused.
                    var bLoaded = await GameController.LoadStateAsync(file);
                    if (bLoaded)
                    {
                        Resume();
                    }
                }
                else
                {
                    await LoadGameFromStorageFile(file);
                }
            }
            else
            {
                Resume();
            }
        }

        /// <summary>
        /// Shows the loading overlay, powers the machine only after a successful load, resumes in
        /// either case, and clears the save-file token.
        /// </summary>
        private async Task<bool> LoadGameFromStorageFile(StorageFile file)
        {
            bool bLoaded;

            _contentLoading.Visibility = Visibility.Visible;
            bLoaded = await GameController.LoadGameAsync(file);
            if (bLoaded)
            {
                await GameController.PowerAsync();
            }
            Resume();
            FileAccessTokenSaveState = null;
            UpdateBottomAppBarButtons();
            _contentLoading.Visibility = Visibility.Collapsed;

            return bLoaded;
        }

        /// <summary>
        /// A cancelled picker returns a null file, and the loop is resumed unchanged.
        /// </summary>
        public async void ContinueFileSavePicker(FileSavePickerContinuationEventArgs args)
        {
            var file = args.File;
            if (file == null)
            {
                Resume();
                return;
            }

            var bSaved = await GameController.SaveStateAsync(file);
            if (bSaved)
            {
                try
                {
                    var recentList = StorageApplicationPermissions.MostRecentlyUsedList;
                    // Reuses the existing token with AddOrReplace while the list still holds it,
                    // otherwise stores the new token from Add, so Save always targets the latest
                    // Save As file. List errors are ignored.
                    if (FileAccessTokenSaveState != null && recentList.ContainsItem(FileAccessTokenSaveState))
                    {
                        recentList.AddOrReplace(FileAccessTokenSaveState, file, "savestate");
                    }
                    else
                    {
                        FileAccessTokenSaveState = recentList.Add(file, "savestate");
                    }
                }
                catch
                {
                }

                UpdateBottomAppBarButtons();
            }
            Resume();
        }

        private async void OnCommandExecuted(object sender, OECommandEvent e)
        {
            // Failed commands produce no toast, and commands other than the quick save and load
            // are ignored.
            if (!e.IsSuccess)
            {
                return;
            }

            switch (e.Command)
            {
                case OEInputCommands.QuickLoadState:
                    await _toast.ShowAsync("Quick state LOADED.", Colors.DarkGreen);
                    break;
                case OEInputCommands.QuickSaveState:
                    await _toast.ShowAsync("Quick state SAVED.", Colors.DarkRed);
                    break;
            }
        }

        /// <summary>
        /// The call to RunAsync is not awaited. The text shows frames per second to one decimal,
        /// then the skipped-frame count, for example "59.8 2".
        /// </summary>
        private void OnFpsCalculated(object sender, EventArgs e)
        {
            Dispatcher.RunAsync(CoreDispatcherPriority.Low, async () =>
                {
                    _textFPS.Text = GameController.FramesPerSecond.ToString("0.0") + " " + GameController.FramesSkipped;
                    if (_textFPS.Visibility != Visibility.Visible)
                    {
                        _textFPS.Visibility = Visibility.Visible;
                    }
                });
        }
    }
}
