/*
 * Runs an emulated machine and the app around it. Initialize takes one machine object as the
 * control, video source and audio source, and hooks up renderer, input and window events.
 * LoadGameAsync unzips, copies or reads a game file and hands it to the machine. Start runs
 * RunLoop on a thread-pool work item, which steps the machine, pushes audio and video, and catches
 * up with an unrendered frame when it falls behind. The loop, Pause/Resume, screenshots and state
 * loads all take lock(this), so state changes happen between frames. Window deactivation saves a
 * temporary state and a live tile, and a crash flag with a recent-file token lets the next launch
 * offer to resume.
 */
using System;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;

using Windows.Storage;
using Windows.UI.Popups;
using Windows.Foundation;
using Windows.UI.Core;
using Windows.System.Threading;
using Windows.UI.Xaml;
using Windows.Storage.Streams;
using Windows.Storage.FileProperties;
using Windows.Storage.AccessCache;
using Windows.ApplicationModel.Resources.Core;
using Windows.Graphics.Imaging;
using Windows.UI.Notifications;

using PriviFen.Zlib;
using PriviFen.Video;
using PriviFen.Audio;
using PriviFen.Inputs;
using PriviFen.Engine;
using static PriviFen.App.Events;

#pragma warning disable 4014

namespace PriviFen.App
{
    public partial class GameLoop
    {
        /// <summary>
        /// Upper bound on catch-up frames per loop iteration: when the loop is late it runs at most
        /// one extra frame without rendering before the next rendered frame.
        /// </summary>
        private const int _maxFrameSkipping  = 1;

        /// <summary>
        /// Shared instance used through Default; both the static constructor and the getter create
        /// it on first need, so Default never returns null.
        /// </summary>
        private static GameLoop _default;
        public static GameLoop Default { 
            get {
                if (_default == null) { _default = new GameLoop(); }
                return _default;
            }
        }

        static GameLoop()
        {
            if (_default == null) { _default = new GameLoop(); }
        }

        /// <summary>
        /// Sets 60 fps as the target pacing and a tolerance factor of 0.9, which RunLoop multiplies
        /// by the frame period to get its lateness threshold (0.9 × 16.67 ms ≈ 15 ms).
        /// </summary>
        public GameLoop()
        {
            this.IsGameLoaded = false;
            this.ExpectedFrameRate = 60;
            this.AcceptableFrameRate = 57;
            this.ExpectedFrameRateTorolence = 0.9;
        }

        /// <summary>
        /// Handle of the running thread-pool work item; RunLoop polls its Status to know when to
        /// exit, and Start/Stop use it to tell whether a loop is already running.
        /// </summary>
        private IAsyncAction RenderingWorker { get; set; }

        public bool IsPaused { get; set; }

        /// <summary>
        /// The getter reports only IsEnabled, but the setter always switches IsActive and IsEnabled
        /// together, so turning inputs back on also reactivates the controller.
        /// </summary>
        public bool IsInputsEnabled {
            get { return this.InputController.IsEnabled; }
            set { 
                if(value == true) {
                    this.InputController.IsActive = true;
                    this.InputController.IsEnabled = true;
                }
                else {
                    this.InputController.IsActive = false;
                    this.InputController.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Set to true only after the machine accepts a game in LoadGameAsync; PowerAsync,
        /// SaveInternalStates and TemporaryLoadAsync refuse to act on the machine until it is true.
        /// </summary>
        public bool IsGameLoaded { get; private set; }
        
        public String CurrentGameName { get; private set; }

        /// <summary>
        /// Size limits compared against basic properties: the compressed limit applies to .zip
        /// files, the other only when a plain file is read into memory.
        /// </summary>
        public ulong MaximumCompressedGameSize { get; set; }
        public ulong MaximumGameSize { get; set; }
        /// <summary>
        /// Extensions the machine accepts, possibly including ".zip"; LoadGameAsync takes the first
        /// non-zip entry as the extension for its private copies and tries each non-zip entry when
        /// extracting.
        /// </summary>
        private String[] GameFileTypes { get; set; }
        private String BundledGamePath { get; set; }
        private string SaveStateFileType {get; set;}
        /// <summary>
        /// Values handed to the machine when it asks with an empty dictionary; see
        /// OnRequestEnvironmentVariables.
        /// </summary>
        private Dictionary<string, string> EnvironmentVariables { get; set; }
        
        public event EventHandler<OECommandEvent> CommandExecuted;

        /// <summary>
        /// Both renderers are process-wide Default instances, so every GameLoop shares the same
        /// output devices.
        /// </summary>
        public VideoRenderer VideoRenderer { get { return VideoRenderer.Default; } }
        public AudioRenderer AudioRenderer { get { return AudioRenderer.Default; } }

        public IOEMachineControl MachineControl { get; set; }
        public IOEVideoSource VideoSource { get; set; }
        public IOEAudioSource AudioSource { get; set; }
        
        public OEInputKeyboard InputKeyboard { get { return OEInputKeyboard.Default; } }
        public OEInputTouchpad InputTouchpad { get { return OEInputTouchpad.Default; } }
        public OEInputController InputController { get { return OEInputController.Default; } }

        /// <summary>
        /// Pacing clock for RunLoop. It is reset every ExpectedFrameRate frames and restarted
        /// lazily on the next iteration, so its elapsed time always counts from the start of the
        /// current batch.
        /// </summary>
        private Stopwatch _stopWatcher = new Stopwatch();

        #region FPS

        public int ExpectedFrameRate { get; set; }

        public double ExpectedFrameRateTorolence { get; set; }

        public int AcceptableFrameRate { get; set; }

        public double FramesPerSecond { get; private set; }

        public int FramesSkipped { get; private set; }

        public event EventHandler FpsCalculated;

        /// <summary>
        /// Frame pacing loop run on the worker thread until Stop cancels the action. It keeps a
        /// schedule timeNextFrame that advances one frame period per frame. When the clock is more
        /// than threshold ahead of the schedule, it runs a frame with skip=true (machine stepped,
        /// nothing presented) to catch up. For example, at 60 fps the period is 16.67 ms and the
        /// threshold is 15 ms: if the clock shows 50 ms after the second frame (schedule 33.3 ms),
        /// the lag of 16.7 ms exceeds 15 and one skipped frame follows.
        /// </summary>
        private void RunLoop(IAsyncAction action)
        {
            double timeNextFrame = 0;
            
            double msecPerFrame = (1000.0 / ExpectedFrameRate); 
            double tolerance = ExpectedFrameRateTorolence;
            
            double threshold = tolerance * msecPerFrame;
            int frameCounter = 0;
                       
            FramesPerSecond = 0D;
            FramesSkipped = 0;

            // Cancellation is only seen here, so Stop takes effect after the current iteration
            // finishes.
            while (action.Status == AsyncStatus.Started)
            {
                // Holding the lock for a whole iteration makes Pause, Resume, TakeScreenshotAsync
                // and state loading wait until the frame is complete.
                lock (this)
                {
                    try
                    {
                        // Restarts the clock after a batch reset or on the first iteration, so
                        // timing starts at the first frame, not at the work item launch.
                        if (!_stopWatcher.IsRunning)
                        {
                            _stopWatcher.Restart();
                        }

                        this.DoRunLoop();
                        frameCounter++;

                        timeNextFrame += msecPerFrame;
                        // Runs at most _maxFrameSkipping extra frames, and only while the elapsed
                        // time still leads the schedule by more than threshold.
                        for (int loop = _maxFrameSkipping; loop > 0 && ((_stopWatcher.ElapsedMilliseconds - timeNextFrame) > (threshold)); loop--)
                        {
                            var frameTime1 = _stopWatcher.ElapsedMilliseconds;
                            this.DoRunLoop(true);
                            var frameTime2 = _stopWatcher.ElapsedMilliseconds;

                            // Shrinks the threshold by the time the skipped frame took. A skipped
                            // frame that took 4 ms at 60 fps gives 16.67 − 4 = 12.67 ms, so later
                            // lag is judged more strictly until the batch resets.
                            threshold = msecPerFrame - frameTime2 + frameTime1;

                            timeNextFrame += msecPerFrame;
                            frameCounter++;
                            FramesSkipped += 1;
                        }

                        // After one second's worth of frames (60 at the default rate), the
                        // schedule, clock and threshold start over. This keeps rounding drift and
                        // earlier lateness from building up.
                        if (frameCounter >= ExpectedFrameRate)
                        {
                            frameCounter = 0;
                            timeNextFrame = 0;

                            _stopWatcher.Reset();

                            threshold = tolerance * msecPerFrame;   
                        }
                    }
                    catch { }
                }   
                        
                           
            }  
            //Cancelled

            _stopWatcher.Reset();
        }

        /// <summary>
        /// Same pacing as RunLoop, and it also measures throughput. frameCounter now counts frames
        /// for the FPS figure, while fpsCounter drives the batch reset that RunLoop ties to
        /// frameCounter.
        /// </summary>
        private void RunLoopFps(IAsyncAction action)
        {
            double timeNextFrame = 0;
            
            double msecPerFrame = (1000.0 / ExpectedFrameRate); 
            double tolerance = ExpectedFrameRateTorolence;
            
            double threshold = tolerance * msecPerFrame;

            // Separate clock for the FPS measurement, independent of the pacing clock that is
            // reset each batch.
            var fpsWatcher = new Stopwatch();
            fpsWatcher.Restart();

            int frameCounter = 0;
            int fpsCounter = 0;
            
            
            FramesPerSecond = 0D;
            FramesSkipped = 0;

            while (action.Status == AsyncStatus.Started)
            {
                lock (this)
                {
                    try
                    {
                        if (!fpsWatcher.IsRunning)
                        {
                            fpsWatcher.Restart();
                        }
                        if (!_stopWatcher.IsRunning)
                        {
                            _stopWatcher.Restart();
                        }


                        this.DoRunLoop();
                        frameCounter++;
                        fpsCounter++;

                        timeNextFrame += msecPerFrame;
                        for (int loop = _maxFrameSkipping; loop > 0 && ((_stopWatcher.ElapsedMilliseconds - timeNextFrame) > (threshold)); loop--)
                        {
                            var frameTime1 = _stopWatcher.ElapsedMilliseconds;
                            this.DoRunLoop(true);
                            var frameTime2 = _stopWatcher.ElapsedMilliseconds;

                            threshold = msecPerFrame - frameTime2 + frameTime1;

                            timeNextFrame += msecPerFrame;
                            frameCounter++;
                            fpsCounter++;
                            FramesSkipped += 1;
                        }

                        if (fpsCounter >= ExpectedFrameRate)
                        {
                            fpsCounter = 0;
                            timeNextFrame = 0;

                            _stopWatcher.Reset();

                            threshold = tolerance * msecPerFrame;   
                        }
                    }
                    catch { }
                }

                // Measured outside the lock. Once at least a second has passed, FPS is frames ×
                // 1000 / elapsed ms; 58 frames over 1004 ms gives about 57.77. FpsCalculated is
                // raised on the worker thread.
                var fpsCurrent = fpsWatcher.ElapsedMilliseconds;
                if (fpsCurrent >= 1000)
                {
                    FramesPerSecond = ((double)frameCounter * 1000) / fpsCurrent;
                    if (this.FpsCalculated != null)
                    {
                        this.FpsCalculated(this, EventArgs.Empty);
                    }
                    fpsWatcher.Reset();
                    frameCounter = 0;
                }
            }
            //Cancelled
            
            _stopWatcher.Reset();                                   
        }

        /// <summary>
        /// Countdown of machine frames left to run without a video update when
        /// Configurations.Default.SkipFrames is non-zero.
        /// </summary>
        private int FramesToSkip { get; set; }

        protected void DoRunLoop()
        {
            this.DoRunLoop(false);
        }

        /// <summary>
        /// Steps the machine one frame and routes its output. If SkipFrames is 0, every frame
        /// updates video. Otherwise a full frame reloads the countdown, and the following
        /// SkipFrames frames run with Run(true) and no video update. With SkipFrames = 2 the
        /// pattern is full, skip, skip, full, so every third frame refreshes the image. Audio is
        /// rendered on every powered frame in all branches.
        /// </summary>
        protected void DoRunLoop(bool skip)
        {
            if (!this.IsPaused && this.MachineControl != null)
            {
                if (Configurations.Default.SkipFrames == 0)
                {
                    this.MachineControl.Run(false);
                    if (this.MachineControl.IsPowerOn)
                    {
                        this.AudioRenderer.RenderAudio(this.AudioSource.AudioBuffer);
                        // Empties the audio buffer after it has been handed to the renderer, so
                        // the next frame's samples do not play twice.
                        this.AudioSource.AudioBuffer.Length = 0;
                        this.VideoRenderer.Update(this.VideoSource.VideoBuffer);
                    }
                }
                else if (this.FramesToSkip <= 0)
                {
                    this.FramesToSkip = Configurations.Default.SkipFrames;
                    this.MachineControl.Run(false);
                    if (this.MachineControl.IsPowerOn)
                    {
                        this.AudioRenderer.RenderAudio(this.AudioSource.AudioBuffer);
                        this.AudioSource.AudioBuffer.Length = 0;
                        this.VideoRenderer.Update(this.VideoSource.VideoBuffer);
                    }
                }
                else
                {
                    this.FramesToSkip -= 1;
                    this.MachineControl.Run(true);
                    if (this.MachineControl.IsPowerOn)
                    {
                        this.AudioRenderer.RenderAudio(this.AudioSource.AudioBuffer);
                        this.AudioSource.AudioBuffer.Length = 0;
                    }
                }
            }

            // Presents the current image even when paused or with no machine, so the last frame
            // stays on screen. Catch-up frames from RunLoop pass skip=true and present nothing.
            if (!skip)
            {
                this.VideoRenderer.Render();
            }
        }

        #endregion
       
        #region Run Methods

        /// <summary>
        /// Returns false without changing anything when no machine is supplied. It uses
        /// CoreWindow.GetForCurrentThread and Window.Current, so it has to be called on the thread
        /// that owns the app window.
        /// </summary>
        public bool Initialize(OELaunchArguments parameters)
        {
            var machine = parameters.Machine;
            if (machine == null) { return false; }

            this.MaximumCompressedGameSize = parameters.MaximumCompressedGameSize;
            this.MaximumGameSize = parameters.MaximumGameSize;
            this.BundledGamePath = parameters.BundledGamePath;
            this.GameFileTypes = parameters.GameFileTypes;
            this.SaveStateFileType = parameters.SaveStateFileType;
            this.EnvironmentVariables = parameters.EnvironmentVariables;

            // One object plays all three roles, so machine control, video output and audio output
            // always refer to the same emulator instance.
            this.MachineControl = machine;
            this.VideoSource = machine;
            this.AudioSource = machine;

            this.VideoRenderer.SetSize(this.VideoSource.Width, this.VideoSource.Height);

            
            // Each subscription is removed before it is added, so calling Initialize again does
            // not attach a handler twice.
            this.MachineControl.RequestEnvironmentVariables -= OnRequestEnvironmentVariables;
            this.MachineControl.RequestEnvironmentVariables += OnRequestEnvironmentVariables;
            this.AudioRenderer.AudioFormatChanged -= OnAudioRendererFormatChanged;
            this.AudioRenderer.AudioFormatChanged += OnAudioRendererFormatChanged;
            // The format-changed handler is attached before AudioRenderer.Initialize. That handler
            // passes the audio format to the machine and calls Start, so the render loop can start
            // from there.
            this.AudioRenderer.Initialize();
            this.InputController.Command -= OnInputCommand;
            this.InputController.Command += OnInputCommand;
            this.InputController.Initialize(CoreWindow.GetForCurrentThread());
            machine.SetInputSource(this.InputController);
            
            Window.Current.Activated -= OnWindowActivated;
            Window.Current.Activated += OnWindowActivated;

            return true;
        }

        private void OnApplicationUnhandledException(object sender, Windows.UI.Xaml.UnhandledExceptionEventArgs e)
        {
        }


        /// <summary>
        /// Resolves BundledGamePath through the app's resource map for the current view and loads
        /// the file without adding it to the recently used list.
        /// </summary>
        public async Task<bool> LoadBundledGameAsync()
        {
            var rsc = ResourceContext.GetForCurrentView();
            var rm = ResourceManager.Current.MainResourceMap;
            ResourceCandidate candidate = rm.GetValue(this.BundledGamePath, rsc);
            var file = await candidate.GetValueAsFileAsync();
            if (file != null)
            {
                return await this.LoadGameAsync(file, false);
            }
            
            return false;
        }
        
        public async Task<bool> LoadGameAsync(StorageFile file)
        {
            return await this.LoadGameAsync(file, true);
        }

        /// <summary>
        /// Powers the machine off, then prepares the game in one of two ways. With
        /// ShouldLoadGameInMemory the game is passed as a buffer; otherwise it is written to a
        /// private file in the local folder and passed by path. A .zip is copied locally, and its
        /// first entry matching a non-zip extension is extracted. Returns the machine's LoadGame
        /// result, or false when a size limit is exceeded or an in-memory load yields no buffer.
        /// </summary>
        public async Task<bool> LoadGameAsync(StorageFile file, bool addToRecentList)
        {
            this.MachineControl.Power(false);

            IBuffer gameBuffer = null;
            string privatePath = null;
            // unzip the file
            var gameFileTypes = this.GameFileTypes.SkipWhile((t) => t.Equals(".zip", StringComparison.OrdinalIgnoreCase)).ToArray();
            // SkipWhile drops only leading ".zip" entries; for {".zip", ".nes"} the private copies
            // are named with ".nes".
            string gameFileType = gameFileTypes[0];
            if (file.FileType.Equals(".zip", StringComparison.CurrentCultureIgnoreCase))
            {
                var basicProperties = await file.GetBasicPropertiesAsync();
                if (basicProperties.Size > this.MaximumCompressedGameSize) { return false; }

                // The archive is copied into the local folder before being opened by path, and
                // with in-memory loading this copy's path is what the machine receives as
                // privatepath.
                var archived = await file.CopyAsync(ApplicationData.Current.LocalFolder, "game" + gameFileType, NameCollisionOption.ReplaceExisting);
                privatePath = archived.Path;

                var archive = new ZlibArchive();
                if (archive.Open(archived.Path))
                {
                    // Extensions are tried in configured order and the first that yields a buffer
                    // wins.
                    foreach (var ext in this.GameFileTypes) 
                    { 
                        if(!ext.Equals(".zip", StringComparison.CurrentCultureIgnoreCase))
                        {
                            gameBuffer = archive.Extract(ext);
                            if(gameBuffer != null) { break; }
                        }
                    }
                    archive.Close();
                    
                    // For file-based loading the archive copy is deleted, and the extracted bytes
                    // are written to "temp" plus the extension, which becomes the private path.
                    if (!Configurations.Default.ShouldLoadGameInMemory) 
                    {
                        try
                        {
                            // remove archived file
                            await archived.DeleteAsync();
                        }
                        catch {}
                        if (gameBuffer == null) { return false; }
                        var temp = await ApplicationData.Current.LocalFolder.CreateFileAsync("temp" + gameFileType, CreationCollisionOption.ReplaceExisting);
                        using (var stream = await temp.OpenStreamForWriteAsync())
                        {
                            await stream.WriteAsync(gameBuffer.ToArray(), 0, (int)gameBuffer.Length);
                            await stream.FlushAsync();
                        }
                        privatePath = temp.Path;
                    }
                }
            }
            else
            {
                if (Configurations.Default.ShouldLoadGameInMemory)
                {
                    using(var stream = await file.OpenAsync(FileAccessMode.Read))
                    {
                        // MaximumGameSize is checked only on this in-memory path.
                        if(stream.Size > this.MaximumGameSize) { return false; }
                        var reader = new DataReader(stream);
                        await (reader.LoadAsync((uint)stream.Size));
                        gameBuffer = reader.ReadBuffer((uint)stream.Size);
                        reader.Dispose();
                        stream.Dispose();
                    }
                    
                }
                else
                {
                    // A plain file loaded from disk is copied to "temp" plus the extension with no
                    // size check.
                    var copied = await file.CopyAsync(ApplicationData.Current.LocalFolder, "temp" + gameFileType, NameCollisionOption.ReplaceExisting);
                    privatePath = copied.Path;
                }
            }

            if (Configurations.Default.ShouldLoadGameInMemory && gameBuffer == null) 
            {
                return false;    
            }
                
            // load game
            var pairs = new Dictionary<String, Object>();
            // The machine receives the original path, the bare file name, and the private copy's
            // path when one exists.
            pairs["path"] = file.Path;
            pairs["filename"] = Path.GetFileNameWithoutExtension(file.Path);
            if(privatePath != null) { pairs["privatepath"] = privatePath; }

            var ret = this.MachineControl.LoadGame(gameBuffer, pairs);
            if (ret) 
            {
                this.IsGameLoaded = true;
                this.CurrentGameName = Path.GetFileNameWithoutExtension(file.Path);
            }
            
            // On success with addToRecentList, the file is stored in the most-recently-used list
            // and its token saved for LoadRecentGameAsync. With addToRecentList false (bundled
            // games), the token is cleared. A failed load with addToRecentList true leaves the
            // previous token as it was.
            if (file != null && addToRecentList)
            {
                if (ret)
                {
                    Configurations.Default.FileAccessTokenCurrentGame = StorageApplicationPermissions.MostRecentlyUsedList.Add(file, file.Name);
                }
            }
            else
            {
                Configurations.Default.FileAccessTokenCurrentGame = null;
            }

            return ret;
        }

        /// <summary>
        /// Reopens the game whose token was saved by LoadGameAsync. Returns false when there is no
        /// token or the file cannot be retrieved.
        /// </summary>
        public async Task<bool> LoadRecentGameAsync()
        {
            var accessToken = Configurations.Default.FileAccessTokenCurrentGame;
            if (accessToken == null) { return false; }

            StorageFile file = null;
            try { file = await StorageApplicationPermissions.MostRecentlyUsedList.GetFileAsync(accessToken); }
            catch { file = null;}

            if (file == null) { return false; }
            // The flag is set to true while a game runs and cleared on power-off and on window
            // deactivation, so finding it true means the last session ended without either.
            if (Configurations.Default.HasGameCrashed )
            {
                var dialog = new MessageDialog("It looks like your last game session has crashed. \r\nDo you still want to resume last game session?", "Crash Happened");
                dialog.Commands.Add(new UICommand("Yes, Resume", null, true));
                dialog.Commands.Add(new UICommand("No, Start Over", null, false));
                // Index 1 makes "No, Start Over" the default. A dismissed dialog (null command)
                // does not stop the resume.
                dialog.DefaultCommandIndex = 1;

                IUICommand command = await dialog.ShowAsync();
                if (command != null && (Boolean)command.Id == false) { return false; }
                
            }

            // Marked as running again before loading, so a crash during this session is detected
            // next time.
            Configurations.Default.HasGameCrashed = true;
            return await this.LoadGameAsync(file);
        }
        #endregion

        #region Screenshot
        /// <summary>
        /// Encodes the current frame as livetile.jpg in the local folder for the live tile. Any
        /// exception yields false.
        /// </summary>
        public async Task<bool> TakeScreenshotAsync()
        {
            try
            {
                var file = await ApplicationData.Current.LocalFolder.CreateFileAsync("livetile.jpg", CreationCollisionOption.ReplaceExisting);
                
                using (var stream = await file.OpenAsync(FileAccessMode.ReadWrite))
                {
                    var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, stream);
                    // The frame is copied under the loop's lock so the worker cannot write into
                    // the buffer mid-copy. The whole buffer capacity is passed as Bgra8 data,
                    // which the encoder expects to be Width × Height × 4 bytes.
                    lock (this)
                    {
                        var bitmap = this.VideoSource.VideoBuffer;
                        byte[] buff = bitmap.ToArray(0, (int)bitmap.Capacity);
                        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
                            (uint)this.VideoSource.Width, (uint)this.VideoSource.Height, 
                            96, 96, 
                            buff);
                    }
                    await encoder.FlushAsync();
                    stream.Dispose();

                    return true;
                }
            }
            catch {}
            return false;
        }
        #endregion

        #region Start, Stop, Pause and Resume & Temporary Save/ Load
        /// <summary>
        /// Returns false if a work item is already running. Otherwise it queues RunLoop at high
        /// priority; the handler receives the work item's IAsyncAction, whose status ends the loop.
        /// </summary>
        public bool Start()
        {
            lock (this)
            {
                if (this.RenderingWorker != null && this.RenderingWorker.Status == AsyncStatus.Started)
                    return false;
               WorkItemHandler workItemHandler = new WorkItemHandler(RunLoop);

                    this.RenderingWorker = ThreadPool.RunAsync(workItemHandler, WorkItemPriority.High, WorkItemOptions.TimeSliced);  

                return true;
            }
        }

        /// <summary>
        /// Cancels the work item and forgets it. The loop exits after its current iteration, and a
        /// later Start creates a new work item.
        /// </summary>
        public bool Stop()
        {
            lock (this)
            {
                if(this.RenderingWorker == null) { return false; }
                
                this.RenderingWorker.Cancel();
                this.RenderingWorker = null;

                return true;
            }
        }
        
        /// <summary>
        /// Under the lock, inputs and machine stepping stop together between frames. DoRunLoop
        /// keeps presenting the last image.
        /// </summary>
        public void Pause()
        {
            lock (this)
            {
                this.IsInputsEnabled = false;
                this.IsPaused = true;
            }
        }

        public void Resume()
        {
            lock (this)
            {
                this.IsInputsEnabled = true; 
                this.IsPaused = false;
            }
        }

        /// <summary>
        /// Toggles power for a loaded game and returns false when none is loaded. Powering off asks
        /// for confirmation if configured, clears the crash flag, removes the live tile and clears
        /// the screen. Powering on sets the crash flag only if the machine actually reports power.
        /// </summary>
        public async Task<bool> PowerAsync()
        {
            if (this.IsGameLoaded)
            {
                if (this.MachineControl.IsPowerOn)
                {
                    if (Configurations.Default.ShouldAskForConfirmation)
                    {
                        var dialog = new MessageDialog("Turn off current game will lose all unsaved progress.\r\nWould you like to turn off now?", "Power OFF");
                        dialog.Commands.Add(new UICommand("Power OFF", null));
                        dialog.Commands.Add(new UICommand("Cancel", null));

                        var command = await dialog.ShowAsync();
                        // The choice is identified by its label text, so the compared string must
                        // match the command added above.
                        if (command == null || command.Label != "Power OFF") { return false; }
                    }
                    
                    this.MachineControl.Power(false);
                    Configurations.Default.HasGameCrashed = false;
                      
                    // remove live tile
                    this.ClearLiveTile();

                    //remove screen remains
                    this.VideoRenderer.Clear();
                }
                else
                {
                    this.MachineControl.Power(true);
                    if (this.MachineControl.IsPowerOn) { Configurations.Default.HasGameCrashed = true; }
                }
                
                return true;
            }

            return false;
        }

        /// <summary>
        /// Records that this class deactivated the touchpad, so ResumeInputTouchpad reactivates
        /// only a touchpad it suspended itself.
        /// </summary>
        public void SuspendInputTouchpad()
        {
            if (this.InputTouchpad.IsEnabled) 
            {
                _isInputTouchpadSuspend = true;
                this.InputTouchpad.IsActive = false; 
            }
        }

        public void ResumeInputTouchpad()
        {
            if (_isInputTouchpadSuspend)
            {
                _isInputTouchpadSuspend = false;
                this.InputTouchpad.IsActive = true;
            }
        }

        /// <summary>
        /// Resets only a powered machine, after an optional confirmation. Returns false when off or
        /// cancelled.
        /// </summary>
        public async Task<bool> ResetAsync()
        {
            if (this.MachineControl.IsPowerOn)
            {
                if (Configurations.Default.ShouldAskForConfirmation)
                {
                    var dialog = new MessageDialog("Reset current game will lose all unsaved progress.\r\nWould you like to reset now?", "Reset Game");
                    dialog.Commands.Add(new UICommand("Reset", null));
                    dialog.Commands.Add(new UICommand("Cancel", null));

                    var command = await dialog.ShowAsync();
                    if (command == null || command.Label != "Reset") { return false; }
                }

                this.MachineControl.Reset();
                return true;
            }

            return false;
        }
        #endregion

        #region Internal State
        /// <summary>
        /// Called on deactivation. For a running game it writes the temporary state and refreshes
        /// the live tile. Otherwise it clears the recent-game token so the next launch does not
        /// reopen a game that was off. Always returns true.
        /// </summary>
        public async Task<bool> SaveInternalStates()
        {
            if (this.IsGameLoaded)
            {
                if(this.MachineControl.IsPowerOn)
                {
                    await this.TemporarySaveAsync();
                    await this.UpdateLiveTileAsync();
                }
                else
                {
                    Configurations.Default.FileAccessTokenCurrentGame = null;
                }
            }
            else
            {
                Configurations.Default.FileAccessTokenCurrentGame = null;
            }

            return true;
        }

        /// <summary>
        /// Restores the session: reloads the recent game if none is loaded, powers it on, resumes
        /// and starts the loop, then applies the temporary state. TemporaryLoadAsync does nothing
        /// without a loaded game. Always returns true.
        /// </summary>
        public async Task<bool> LoadInternalStates()
        {
            if (!this.IsGameLoaded) { await this.LoadRecentGameAsync();}
            if (this.IsGameLoaded) 
            {
                if (!this.MachineControl.IsPowerOn) { this.MachineControl.Power(true); }
                this.Resume();
                this.Start();
            }
             
            await this.TemporaryLoadAsync();
            return true;
        }
        #endregion

        #region Quick Save & Load
        /// <summary>
        /// Writes the whole buffer. A short write or any exception gives false.
        /// </summary>
        private async Task<bool> WriteSaveStateToStorageFileAsync(IStorageFile storageFile, IBuffer state)
        {
            try
            {
                using (var stream = await storageFile.OpenAsync(FileAccessMode.ReadWrite))
                {
                    var size = await stream.WriteAsync(state);
                    await stream.FlushAsync();
                    if (size != state.Length) { return false; }
                    stream.Dispose();
                }
            }
            catch { return false; }
            return true;
        }

        /// <summary>
        /// Reads the entire file into one buffer. Returns null for a null file or any exception. An
        /// empty file gives a zero-length buffer, which callers pass on to LoadState.
        /// </summary>
        private async Task<IBuffer> ReadSaveStateFromStorageFileAsync(IStorageFile storageFile)
        {
            if (storageFile == null) { return null; }
            
            IBuffer buf = null;
            try
            { 
                using (var stream = await storageFile.OpenAsync(FileAccessMode.Read))
                {
                    uint length = (uint)stream.Size;
                    var reader = new DataReader(stream.GetInputStreamAt(0));
                    await reader.LoadAsync(length);
                    buf = reader.ReadBuffer(length);
                    reader.Dispose();
                    stream.Dispose();
                }
            } 
            catch { buf = null; }
            return buf;
        }

        
        #endregion

        #region Live Tile
        /// <summary>
        /// Removes all notifications for the app's tile, returning it to its default look.
        /// </summary>
        private void ClearLiveTile()
        {
            var updater = TileUpdateManager.CreateTileUpdaterForApplication();
            updater.Clear();
        }

        private async Task<bool> UpdateLiveTileAsync()
        {
            var ret = await this.TakeScreenshotAsync();

            if (ret)
            {
                var imageName = "ms-appdata:///local/livetile.jpg";
                var gameName = this.CurrentGameName;
            

                // Clear the image updates
                TileUpdateManager.CreateTileUpdaterForApplication().Clear();

                // Get the tile template xml
                var largeContent = TileUpdateManager.GetTemplateContent(TileTemplateType.TileSquare310x310ImageAndText01);

                // Set the image
                var imageElement = largeContent.GetElementsByTagName("image").Item(0) as Windows.Data.Xml.Dom.XmlElement;
                imageElement.SetAttribute("src", imageName);
                imageElement.SetAttribute("alt", gameName);

                // Set the game name
                var textElement = largeContent.GetElementsByTagName("text").Item(0) as Windows.Data.Xml.Dom.XmlElement;
                textElement.InnerText = this.CurrentGameName;

                var wideContent = TileUpdateManager.GetTemplateContent(TileTemplateType.TileWideImage);
                imageElement = wideContent.GetElementsByTagName("image").Item(0) as Windows.Data.Xml.Dom.XmlElement;
                imageElement.SetAttribute("src", imageName);
                imageElement.SetAttribute("alt", gameName);

                var squareContent = TileUpdateManager.GetTemplateContent(TileTemplateType.TileSquareImage);
                imageElement = squareContent.GetElementsByTagName("image").Item(0) as Windows.Data.Xml.Dom.XmlElement;
                imageElement.SetAttribute("src", imageName);
                imageElement.SetAttribute("alt", gameName);


                // Copies the square and large bindings into the wide template's visual element, so
                // one notification updates every tile size at once.
                var node = wideContent.ImportNode(squareContent.GetElementsByTagName("binding").Item(0), true);
                wideContent.GetElementsByTagName("visual").Item(0).AppendChild(node);
                node = wideContent.ImportNode(largeContent.GetElementsByTagName("binding").Item(0), true);
                wideContent.GetElementsByTagName("visual").Item(0).AppendChild(node);

                var tileNotification = new TileNotification(wideContent);
                TileUpdateManager.CreateTileUpdaterForApplication().Update(tileNotification);
                

                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Asks before a quick save or load when confirmations are on, otherwise returns true at
        /// once. Only the two quick-state commands get caption, message and button texts; the
        /// answer is matched by the button label.
        /// </summary>
        private async Task<bool> PromptToConfirmPinchAction(OEInputCommands command)
        {
            if (!Configurations.Default.ShouldAskForConfirmation) { return true; }

            string message = String.Empty;
            string caption = String.Empty;
            string ok = String.Empty;
            switch (command)
            {
                case OEInputCommands.QuickSaveState:
                    caption = "Pinch In confirmation";
                    message = "Proceed to save to quick state?";
                    ok = "Save";
                    break;
                case OEInputCommands.QuickLoadState:
                    caption = "Pinch out confirmation";
                    message = "Proceed to load from quick state?";
                    ok = "Load";
                    break;
            }

            var dialog = new MessageDialog(message, caption);
            dialog.Commands.Add(new UICommand(ok, null));
            dialog.Commands.Add(new UICommand("Cancel", null));
            
            var answer = await dialog.ShowAsync();
            if (answer == null || answer.Label != ok) { return false; }
            
            return true;
        }
        #endregion
        
        #region Event Handlers
        /// <summary>
        /// Set by SuspendInputTouchpad and cleared by ResumeInputTouchpad.
        /// </summary>
        private bool _isInputTouchpadSuspend = false;
        /// <summary>
        /// Serves the machine's requests for settings. An empty dictionary is filled with every
        /// configured environment variable. Otherwise each requested key is looked up through
        /// Settings.RaiseRequestVariable and overwritten only when a value comes back.
        /// </summary>
        private void OnRequestEnvironmentVariables(Object sender, IDictionary<string, string> args)
        {
            if (args.Count == 0)
            {
                foreach (KeyValuePair<string, string> pair in this.EnvironmentVariables)
                {
                    args.Add(pair);
                }
            }
            else
            { 
                // Keys are copied to an array first, because assigning args[key] while enumerating
                // Keys would invalidate the enumerator.
                var keys = args.Keys.ToArray();
                foreach (var key in keys)
                {
                    var variableArgs = new RequestVariableEventArgs();
                    variableArgs.Key = key;
                    Settings.RaiseRequestVariable(this, variableArgs);
                    if (variableArgs.Value != null) { args[key] = variableArgs.Value; }
                }
            }
        }

        /// <summary>
        /// Passes the renderer's format, channels, sample rate, bit depth and block alignment to
        /// the machine so its samples match, then starts the loop. Start returns false if the loop
        /// is already running.
        /// </summary>
        private void OnAudioRendererFormatChanged(Object sender, Object args)
        {
            this.AudioSource.SetPreferedAudioFormat(this.AudioRenderer.AudioFormat, this.AudioRenderer.AudioChannels, this.AudioRenderer.AudioSamplesPerSecond, this.AudioRenderer.AudioBitsPerSample, this.AudioRenderer.AudioBlockAlignment);
            this.Start();
        }

        /// <summary>
        /// async void event handler dispatching reset and quick-state commands from the input
        /// controller. Quick save and load go through the confirmation prompt first; reset prompts
        /// inside ResetAsync.
        /// </summary>
        private async void OnInputCommand(IOEInputSource sender, OEInputEventArgs args)
        {
            switch (args.Command)
            {
                
                case OEInputCommands.Reset:
                    await this.ResetAsync();
                    break;
                case OEInputCommands.QuickLoadState:
                    if (await this.PromptToConfirmPinchAction(args.Command))
                    { 
                        await this.QuickLoadStateAsync();
                    }
                    break;
                case OEInputCommands.QuickSaveState:
                    if (await this.PromptToConfirmPinchAction(args.Command))
                    { 
                        await this.QuickSaveStateAsync();
                    }
                    break;
            }
        }

        /// <summary>
        /// On deactivation it pauses, saves the temporary state and tile, stops the loop and clears
        /// the crash flag, since the state is now saved. If running in the background is allowed it
        /// resumes, and if the window is still visible it restarts the loop. On activation it
        /// resumes, starts the loop, and marks the session as running if the machine is on.
        /// </summary>
        private async void OnWindowActivated(object sender, WindowActivatedEventArgs e)
        {
            if (e.WindowActivationState == CoreWindowActivationState.Deactivated)
            { 
                // auto save on deactivate
                this.Pause();
                await this.SaveInternalStates();

                this.Stop(); // cancel render loop
                Configurations.Default.HasGameCrashed = false;

                if (Configurations.Default.ShouldRunInBackground) { this.Resume(); }
                if (Window.Current.Visible) { this.Start(); }
            }  
            else
            {
                this.Resume();
                this.Start();

                if (this.MachineControl != null && this.MachineControl.IsPowerOn) { Configurations.Default.HasGameCrashed = true; }
            }
        }
        #endregion
    }

    public partial class GameLoop
    {
        #region QuickSave & Load
        /// <summary>
        /// Saves the machine state to the fixed local file "save", replacing any earlier one.
        /// CommandExecuted is raised with the result in every case, including false when the
        /// machine is off.
        /// </summary>
        public async Task<bool> QuickSaveStateAsync()
        {
            var ret = false;
            if (this.MachineControl.IsPowerOn)
            {
                IStorageFile file = null;
                try { file = await ApplicationData.Current.LocalFolder.CreateFileAsync("save", CreationCollisionOption.ReplaceExisting); }
                catch { file = null; }

                if (file != null)
                {
                    ret = await this.SaveStateAsync(file);
                }
            }
            

            if (this.CommandExecuted != null) 
            { 
                this.CommandExecuted(this, new OECommandEvent() 
                { 
                    Command = OEInputCommands.QuickSaveState, IsSuccess = ret
                });
            }
            
            return ret;
        }

        /// <summary>
        /// Loads from the local file "save". OpenIfExists creates an empty file when none exists,
        /// so LoadStateAsync then receives a zero-length buffer. CommandExecuted reports the result
        /// either way.
        /// </summary>
        public async Task<bool> QuickLoadStateAsync()
        {
            var ret = false;
            if (this.MachineControl.IsPowerOn)
            {
                IStorageFile file = null;
                try { file = await ApplicationData.Current.LocalFolder.CreateFileAsync("save", CreationCollisionOption.OpenIfExists); }
                catch { file = null; }

                if (file != null)
                {
                    ret = await this.LoadStateAsync(file);
                }
            }
            
            if (this.CommandExecuted != null) 
            { 
                this.CommandExecuted(this, new OECommandEvent() 
                { 
                    Command = OEInputCommands.QuickLoadState, IsSuccess = ret
                });
            }
            
            return ret;
        }
        #endregion
        
        #region Temporary Save & Load
        /// <summary>
        /// Writes the state to the fixed local file "temp", which TemporaryLoadAsync reads. It is
        /// separate from the "temp"-plus-extension game copy made by LoadGameAsync. Returns false
        /// when off, when the machine gives no state, or when the write fails.
        /// </summary>
        public async Task<bool> TemporarySaveAsync()
        {
            var ret = false;
            if (this.MachineControl.IsPowerOn)
            {
                IBuffer state = this.MachineControl.SaveState();
                if (state == null) { return false; }

                //always overwrite old state
                IStorageFile file = null;
                try
                {
                    file = await ApplicationData.Current.LocalFolder.CreateFileAsync("temp", CreationCollisionOption.ReplaceExisting);
                }
                catch { return false; }
                
                ret = await this.WriteSaveStateToStorageFileAsync(file, state);
            }

            return ret;
        }

        /// <summary>
        /// Reads "temp" and applies it only when a game is loaded, under the lock so the worker is
        /// between frames when the state changes.
        /// </summary>
        public async Task<bool> TemporaryLoadAsync()
        {
            var ret = false;
            if(this.IsGameLoaded)
            {
                IStorageFile file = null;
                try
                {
                    file = await ApplicationData.Current.LocalFolder.CreateFileAsync("temp", CreationCollisionOption.OpenIfExists);
                }
                catch { return false; }

                if (file == null) { return false; }
                IBuffer state = await this.ReadSaveStateFromStorageFileAsync(file);
                if (state == null) { return false; }
                
                lock (this) { this.MachineControl.LoadState(state); }
                ret = true;
            }

            return ret;
        }
        #endregion

        #region Save State to File
        /// <summary>
        /// The state is taken under the lock for a consistent snapshot between frames. The file
        /// write happens after the lock is released, so the loop is not held up by I/O.
        /// </summary>
        public async Task<bool> SaveStateAsync(IStorageFile storageFile)
        {
            IBuffer state;
            lock (this) { state = this.MachineControl.SaveState(); }
            if (state == null) { return false; }
                
            return await this.WriteSaveStateToStorageFileAsync(storageFile, state);
        }

        /// <summary>
        /// Returns false if the file is null or unreadable. Otherwise the state is applied under
        /// the lock, between frames.
        /// </summary>
        public async Task<bool> LoadStateAsync(IStorageFile storageFile)
        {
            IBuffer state = await this.ReadSaveStateFromStorageFileAsync(storageFile);
            if (state == null) { return false; }

            lock (this) { this.MachineControl.LoadState(state); }
            return true;
        }
        #endregion
        
    }
}
