using System;
using System.IO;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Navigation;
// The Blank Application template is documented at http://go.microsoft.com/fwlink/?LinkId=402347&clcid=0x409

namespace Pcestalgia
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public sealed partial class App : Application
    {
        private TransitionCollection transitions;
        private ContinuationManager continuationManager;        


        public PriviFen.App.GamePage GamePage
        {
            get
            {
                var frame = Window.Current.Content as Frame;
                return frame == null ? null : frame.Content as PriviFen.App.GamePage;
            }
        }


        /// <summary>
        /// Initializes the singleton Application object.  This is the first line of authored code
        /// executed, and as such is the logical equivalent of main() or WinMain().
        /// </summary>
        public App()
        {
            this.InitializeComponent();
            this.Suspending += OnSuspending;
            this.Resuming += OnResuming;            
        }

        /// <summary>
        /// Invoked when the application is launched normally by the end user.  Other entry points
        /// will be used when the application is launched to open a specific file, to display
        /// search results, and so forth.
        /// </summary>
        /// <param name="e">Details about the launch request and process.</param>
        /// 
        protected async override void OnLaunched(LaunchActivatedEventArgs e)
        {             
            var rootFrame = Window.Current.Content as Frame;

            // Do not repeat app initialization when the Window already has content,
            // just ensure that the window is active
            if (rootFrame == null)
            {
                // Create a Frame to act as the navigation context and navigate to the first page
                rootFrame = new Frame();
                rootFrame.CacheSize = 1;

                // Place the frame in the current Window
                Window.Current.Content = rootFrame;
            }

            if (rootFrame.Content == null)
            {
                // Removes the turnstile navigation for startup.
                if (rootFrame.ContentTransitions != null)
                {
                    this.transitions = new TransitionCollection();
                    foreach (var c in rootFrame.ContentTransitions)
                    {
                        this.transitions.Add(c);
                    }
                }

                rootFrame.ContentTransitions = null;
                rootFrame.Navigated += this.RootFrame_FirstNavigated;

                PriviFen.App.Configurations.Default.Load();
                LoadAppConfigurations();
                PriviFen.App.Configurations.Default.Commit();
                PriviFen.App.Configurations.Default.Save();

                PriviFen.App.OELaunchArguments launchArguments = new PriviFen.App.OELaunchArguments();
                {
                    launchArguments.Arguments = e.Arguments;

                    launchArguments.Machine = PriviFen.PCE.PceMachine.Default;

                    launchArguments.BundledGamePath = "Files/Games/Tongueman's Logic.pce";
                    launchArguments.BundledGameName = "Tongueman's Logic";

                    launchArguments.GameFileTypes = new string[] { ".zip", ".pce" };

                    launchArguments.SaveStateFileDecription = "Pcestalgia Save State";
                    launchArguments.SaveStateFileType = ".pcess";

                    launchArguments.MaximumGameSize = 5L * 1024L * 1024L;
                    launchArguments.MaximumCompressedGameSize = 2L * 1024L * 1024L;
                }

                

                try
                {
                    StorageFolder saveRamFolder = await ApplicationData.Current.LocalFolder.CreateFolderAsync("sram", CreationCollisionOption.OpenIfExists);
                    launchArguments.EnvironmentVariables["saveRamDirectory"] = saveRamFolder.Path;
                }
                catch {  }

                try
                {
                    StorageFolder savesFolder = await ApplicationData.Current.LocalFolder.CreateFolderAsync("SAVES", CreationCollisionOption.OpenIfExists);
                    launchArguments.EnvironmentVariables["systemDirectory"] = savesFolder.Path;
                }
                catch { }

                // When the navigation stack isn't restored navigate to the first page,
                // configuring the new page by passing required information as a navigation
                // parameter
                if (!rootFrame.Navigate(typeof(PriviFen.App.GamePage), launchArguments))
                {
                    throw new Exception("Failed to create initial page");
                }
            }

            // Ensure the current window is active
            Window.Current.Activate();
        }

        private void LoadAppConfigurations()
        {
            PriviFen.App.Configurations.Default.Phone.IsSettingsVideoAspectRatioEnabled = true;
            PriviFen.App.Configurations.Default.Phone.SettingsPivotTitle = "PCESTALGIA";
            PriviFen.App.Configurations.Default.Phone.SettingsPivotTitle += " MINI";


            PriviFen.App.Configurations.Default.TouchpadControlButtonStyle = PriviFen.Inputs.OETouchpadControlButtonStyles.ImageRounded;

            PriviFen.App.Configurations.Default.Website = "http://retrogames.example/";
            PriviFen.App.Configurations.Default.Email = "mailto://support@retrogames.example";

            PriviFen.App.Configurations.Default.KeyboardPresetDisplayTitles = new string[]
            {
                PriviFen.App.Configurations.Default.GetCustomizedKeysDisplayText(Windows.System.VirtualKey.W,    // UP
                                                                               Windows.System.VirtualKey.S,    // DOWN
                                                                               Windows.System.VirtualKey.A,    // LEFT
                                                                               Windows.System.VirtualKey.D,    // RIGHT
                                                                               Windows.System.VirtualKey.G,    // SELECT
                                                                               Windows.System.VirtualKey.H,    // RUN
                                                                               Windows.System.VirtualKey.J,    // II
                                                                               Windows.System.VirtualKey.K,    // I
                                                                               Windows.System.VirtualKey.U,    // TURBO II
                                                                               Windows.System.VirtualKey.I),   // TURBO I

                PriviFen.App.Configurations.Default.GetCustomizedKeysDisplayText(Windows.System.VirtualKey.Up,   // UP
                                                                               Windows.System.VirtualKey.Down, // DOWN
                                                                               Windows.System.VirtualKey.Left, // LEFT
                                                                               Windows.System.VirtualKey.Right,// RIGHT
                                                                               Windows.System.VirtualKey.Number5, // SELECT
                                                                               Windows.System.VirtualKey.Number1, // RUN
                                                                               Windows.System.VirtualKey.A,    // II
                                                                               Windows.System.VirtualKey.S,    // I
                                                                               Windows.System.VirtualKey.Z,    // TURBO II
                                                                               Windows.System.VirtualKey.X),   // TURBO I

                PriviFen.App.Configurations.Default.GetCustomizedKeysDisplayText(Windows.System.VirtualKey.Up,   // UP
                                                                               Windows.System.VirtualKey.Down, // DOWN
                                                                               Windows.System.VirtualKey.Left, // LEFT
                                                                               Windows.System.VirtualKey.Right,// RIGHT
                                                                               Windows.System.VirtualKey.Subtract, // SELECT
                                                                               Windows.System.VirtualKey.Add, // RUN
                                                                               Windows.System.VirtualKey.NumberPad1,    // II
                                                                               Windows.System.VirtualKey.NumberPad2,    // I
                                                                               Windows.System.VirtualKey.NumberPad4,    // TURBO II
                                                                               Windows.System.VirtualKey.NumberPad5)    // TURBO I
            };

            PriviFen.App.Configurations.Default.GameButtonNames = new string[10]
            {
                "UP",
                "DOWN",
                "LEFT",
                "RIGHT",
                "SELECT",
                "RUN",
                "II",
                "I",
                "TURBO II",
                "TURBO I"
            };


            PriviFen.Inputs.OEInputTouchpad.Default.ShoulderButtonPreset = PriviFen.Inputs.OETouchpadShoulderButtonPresets.MapAllReplacingAction;
            PriviFen.Inputs.OEInputTouchpad.Default.ActionButtonPreset = PriviFen.Inputs.OETouchpadActionButtonPresets.CrossMulti;

            PriviFen.Inputs.OEInputHIDGamepad.Default.SetInputGameCommandMappingTargets(new int[4]
            {
                2,
                3,
                0,
                8
            });
            
            PriviFen.Inputs.OEInputHIDGamepad.Default.SetTurboGameCommandMappingTargets(new int[2]
            {
                0,
                8
            });
        }

       

    

        /// <summary>
        /// Restores the content transitions after the app has launched.
        /// </summary>
        /// <param name="sender">The object where the handler is attached.</param>
        /// <param name="e">Details about the navigation event.</param>
        private void RootFrame_FirstNavigated(object sender, NavigationEventArgs e)
        {
            var rootFrame = sender as Frame;
            rootFrame.ContentTransitions = this.transitions ?? new TransitionCollection() { new NavigationThemeTransition() };
            rootFrame.Navigated -= this.RootFrame_FirstNavigated;
        }


        protected override void OnActivated(IActivatedEventArgs args)
        {
            base.OnActivated(args);

            continuationManager = new ContinuationManager();

            var continuationEventArgs = args as IContinuationActivatedEventArgs;
            if (continuationEventArgs != null)
            {
                var rootFrame = Window.Current.Content as Frame;
                if (rootFrame != null)
                {
                    // Call ContinuationManager to handle continuation activation
                    continuationManager.Continue(continuationEventArgs);
                }
            }
        }


      

        /// <summary>
        /// Invoked when application execution is being suspended.  Application state is saved
        /// without knowing whether the application will be terminated or resumed with the contents
        /// of memory still intact.
        /// </summary>
        /// <param name="sender">The source of the suspend request.</param>
        /// <param name="e">Details about the suspend request.</param>
        private async void OnSuspending(object sender, SuspendingEventArgs e)
        {
            SuspendingDeferral deferral = e.SuspendingOperation.GetDeferral();            
            var gamePage = GamePage;
            if (gamePage != null)
            {
                await gamePage.SaveInternalStates();
                PriviFen.Inputs.OEInputController.Default.Initialize(null); // Release the resources bound to UI core window
                PriviFen.Video.VideoRenderer.Default.Trim();  // Reduce memory usage while in suspended state
            }
            deferral.Complete();
        }

       
        private async void OnResuming(object sender, object e)
        {
            var gamePage = GamePage;
            if (gamePage != null)
            {
                PriviFen.Inputs.OEInputController.Default.Initialize(Windows.UI.Core.CoreWindow.GetForCurrentThread());  // Resume UI core window for resources related to input hardwares          
                await gamePage.LoadInternalStates();
            }            
        }
    }
}
