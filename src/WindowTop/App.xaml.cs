/*
 * Drives the application from launch to exit. Startup loads the platform-specific app manager, the
 * cache, the translations, the activation manager and the settings. It then settles
 * single-instance and run-as-admin relaunches and waits up to 30 seconds for the licence state,
 * blocking further if the program may not run unlicensed. After that it starts the window, hotkey
 * and tray subsystems, queues the first-run dialogs and starts the background OnRunning loop. Two
 * DispatcherTimers handle the hourly update checks and the delayed rating prompt. The flags Exited
 * and IsAppDisabled are shared with the background thread and end its loop; WindowManager.Windows
 * serves as the lock around starting, stopping and tearing down that thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using SourceChord.FluentWPF;
using WindowTop.Helpers;
using WindowTop.Managers;
using WindowTop.Managers.ActivationManagers;
using WindowTop.Managers.ActivationManagers.UwpActivationManager;
using WindowTop.Managers.AppManagers;
using WindowTop.Managers.AutoMovableWinsManager;
using WindowTop.UI.Dialogs;
using WindowTop.UI.Dialogs.Helpers;
using WindowTop.UI.Settings;
using WindowTop.UI.Toast;
using WindowTop.UI.Tray;
using Unclassified.TxLib;

namespace WindowTop
{
    public partial class App
    {
        /// <summary>
        /// Command-line argument given to the elevated copy started by
        /// RunAdminInstanceAndExitProgram; when it is present, OnStartup waits for the old instance
        /// to exit instead of running the single-instance checks.
        /// </summary>
        private const string ARG_CMD_APP_ADMIN = "app_admin";

        // Logger
        private static readonly AppLogger log = new AppLogger();

        // About
        public static string AppName { get; } = "WindowTop";

        // State
        public bool IsAppDisabled { get; private set; } = true;
        /// <summary>
        /// Set once by ExitProgram and never cleared; both the background loop and the activation
        /// wait loop in OnStartup poll it to stop.
        /// </summary>
        public static bool Exited { get; private set; }

        // Instance
        public static App Instance { get; private set; }

        // Toast manager
        public static ToastManager ToastManager { get; private set; }

        // Managers
        public static IAppManager AppManager { get; private set; }
        public static IActivationManager ActivationManager { get; private set; }

        // Programming timers
        private static readonly DispatcherTimer checkUpdatesDispatcher = new DispatcherTimer();
        /// <summary>
        /// checkUpdatesDispatcher gets its hourly interval and Tick handler in OnStartup and is
        /// only switched on or off through ScheduleProcessCheckForUpdates; the rating timer is
        /// one-shot and stops itself on its first tick.
        /// </summary>
        private static readonly DispatcherTimer askRateDispatcherTimer = new DispatcherTimer();

        // Updates
        public static bool? IsNewVersionAvailable { get; set; } = null;


        // Windows
        private static FatalErrorWindow fatalErrorWindow;
        private SettingsWindow settingsWindow;
        private SettingsWizardWindow settingsWizardWindow;
        /// <summary>
        /// FIFO queue of first-run windows; each queued window's Closed event shows the next one,
        /// so only one is on screen at a time.
        /// </summary>
        private readonly List<AcrylicWindow> startupDialogs = new List<AcrylicWindow>();

        private LoadingLicenseWindow loadingLicenseWindow;
        private SuggestProVerDialog suggestProVerDialog;
        private TrialExpiredMessage trialExpiredMessage;

        // Fields
        private static bool silentInstallUpdate = false;
        /// <summary>
        /// Background thread running OnRunning; it is created and cleared only while
        /// WindowManager.Windows is locked.
        /// </summary>
        private Thread onRunningThread;
        /// <summary>
        /// Measures time since the last trial re-check; it is null when the session is not in trial
        /// mode, and it is started and stopped by HandleActivationState.
        /// </summary>
        private Stopwatch watch_Check30DaysTrial;
        /// <summary>
        /// True while the free-version warning toast is up, so repeated toggles do not stack
        /// warnings; the toast's callback clears it.
        /// </summary>
        private bool showingFreeLimitationNote;

        /// <summary>
        /// Forwards the Startup event declared in App.xaml into the startup sequence.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            OnStartup(e);
        }

        #region App Startup Handle
        /// <summary>
        /// Startup order matters: the app manager must set up paths before Cache and Settings load,
        /// and the activation manager must exist before Settings and the licence checks read it.
        /// Every early return leaves the background thread and the tray unstarted.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            Instance = this;

            WpfHelpers.Init();

            // Configs the shadow behavior
            ConfigureWpfSystemParameters();

            // Toast manager
            ToastManager = new ToastManager();

            //
            // Load core modules
            //

            // Load app manager
            log.Info("Loading the app manager");
            // Picks the UWP or the desktop manager from the runtime environment; AppManager is
            // used by nearly every later step.
            LoadAppManager(e);
            AppManager.ConfigurePathsEnvironments();

            // core modules
            log.Info("Loading cached data");
            Cache.Load();

            // General
            Tx.LoadFromEmbeddedResource("WindowTop.languages.txd");

            // Activation manager
            log.Info("Loading the activation manager");
            LoadActivationManager();

            // Load settings
            log.Info("Load settings");
            Settings.Load();

            // A loading window is shown when no licence is cached, or when the program may not run
            // in free mode and is neither activated nor in trial; it is hidden once the activation
            // load finishes or times out, and closed after the background loop starts.
            if (!ActivationManager.IsLicenseCached || (!ActivationManager.IsFreeModeAllowed && !ActivationManager.IsActivated && !ActivationManager.IsTrialMode))
            {
                loadingLicenseWindow = new LoadingLicenseWindow();
                loadingLicenseWindow.Show();
            }
            // Detect if we neet to re-run as admin
            if (AppManager.IsStartAsAdminSupported && AppManager.IsAdministrator && AppManager.IsStartedBySystem && !Settings.Values.General.IsRunAsAdmin)
            {
                // Started elevated at system logon while the user has turned admin mode off: the
                // admin autostart entry is removed and this run quits, so nothing else gets
                // initialised.
                AppManager.SetStartWithWindowsAsAdmin(false);
                Instance.Shutdown();
                return;
            }

            log.Info("Setting the defined language");
            SetDefinedLanguage();


            // Normal launches go through the single-instance and elevation checks; the else branch
            // handles the elevated relaunch, which arrives with ARG_CMD_APP_ADMIN as its first
            // argument.
            if (AppManager.IsStartedByUserOrSystem)
            {

                //// Verifying whether some other process is running. Currently it is the most reliable way to disable multiple instances.
                if (AppManager.IsAppAlreadyRunning())
                {
                    // A duplicate started at logon quits quietly; a duplicate started by hand gets
                    // a warning toast whose callback shuts the application down.
                    if (!AppManager.IsStartedBySystem)
                    {
                        ToastManager.Show(Notifications.Wpf.NotificationType.Warning, AppName, "Some other instance of the application is already running (or starting up).", TimeSpan.FromSeconds(10), "", null, () => Application.Current.Shutdown());
                    }
                    else
                    {
                        Application.Current.Shutdown();
                    }
                    return;
                }

                // Re-run the app as admin if aligned to multi startup

                if (AppManager.IsStartAsAdminSupported && Settings.Values.General.IsRunAsAdmin && !AppManager.IsAdministrator && !Settings.Values.General.AskForRunAsAdmin)
                {
                    // RunAdminInstanceAndExitProgram returns false only when starting the elevated
                    // process throws; in that case admin mode is switched off and startup
                    // continues unelevated.
                    if (RunAdminInstanceAndExitProgram())
                    {
                        return;
                    }
                    else
                    {
                        // Ignore re-running as admin
                        Settings.Values.General.IsRunAsAdmin = false;
                    }
                }
            }
            else
            {
                if (e.Args[0] == ARG_CMD_APP_ADMIN)
                {
                    var stopwatch = Stopwatch.StartNew();
                    // The previous instance calls ExitProgram right after launching this copy, so
                    // this loop polls every 500 ms until it is gone. Once the seconds part of the
                    // elapsed time reaches 20, it shows an error and requests shutdown.
                    while (AppManager.IsAppAlreadyRunning())
                    {
                        if (stopwatch.Elapsed.Seconds >= 20)
                        {
                            ToastManager.ShowError(Tx.T("Failed to run WindowTop as Admin_ The original process did not exited in a reasonable time"));
                            Application.Current.Shutdown();
                            return;
                        }

                        Thread.Sleep(500);
                    }
                }
            }

            // Check activation state in background
            log.Info("Loading activation state");



            // Races the activation load against a 30-second delay. Reading Result afterwards
            // cannot block, because WhenAny returned the finished task.
            var loadActivationTask = ActivationManager.LoadActivationStateAsync();
            // Wait for maximum 30 seconds
            if (await Task.WhenAny(loadActivationTask, Task.Delay(TimeSpan.FromSeconds(30))) == loadActivationTask)
            {
                // Activation system loaded properly displaying the relevant message
                var loadActivationResult = loadActivationTask.Result;
                // A loaded state shows the matching toast or dialog; a failed load goes through
                // the same failure handling as a timeout.
                if (loadActivationResult.IsActivationLoaded)
                {
                    HandleActivationState(loadActivationResult.IsActivationStateChanged);
                }
                else
                {
                    log.Error("Failed to load the activation state");
                    // App cannot run and must get license (or we died) - force exit
                    HandleActivationLoadFailure(loadActivationResult.LoadingFailureMessage);
                }
                // Close loading license window
                loadingLicenseWindow?.Hide();
                // When free mode is not allowed, startup is suspended here by polling every 100 ms
                // on a pool thread until activation succeeds or ExitProgram sets Exited, for
                // example from the failure toast.
                if (!ActivationManager.IsActivated && !ActivationManager.IsFreeModeAllowed)
                {
                    // Waits until the user activates the program
                    await Task.Run(async () =>
                    {
                        while (!Exited && !ActivationManager.IsActivated)
                        {
                            await Task.Delay(TimeSpan.FromMilliseconds(100));
                        }
                    });
                    if (Exited)
                    {
                        return;
                    }
                }
            }
            else
            {
                // Close loading license window
                loadingLicenseWindow?.Hide();
                // On a timeout, HandleActivationLoadFailure decides from the cached licence state
                // whether to keep running, run limited, or offer an exit.
                HandleActivationLoadFailure("Timeout getting activation information");
                if (Exited)
                {
                    return;
                }
            }

            log.Info("Load Window Manager subsystem");

            // Load general windows manager
            WindowManager.Init();

            // Load hotkeys manager
            log.Info("Loading hotkeys");
            HotKeyManager.Init();

            // Create system tray
            log.Info("Creating system tray");
            TrayManager.Init();

            // Show main window / dialogs
            SetUpStartupDialogs();

            // Run background thread
            log.Info("Start background thread loop");

            // The stopwatch lets OnRunning re-check the trial once the hours part of its elapsed
            // time reaches one.
            if (ActivationManager.IsTrialMode)
            {
                // In trial mode we need to the config is not open to reactivate setting it again in intervals
                watch_Check30DaysTrial = Stopwatch.StartNew();
            }
            // Must be cleared before StartMainAppThread, because the OnRunning loop ends at once
            // while IsAppDisabled is true.
            IsAppDisabled = false;
            StartMainAppThread();
            // Closed here rather than where it was hidden, so the window object lives until the
            // background loop is running.
            if (loadingLicenseWindow != null)
            {
                log.Info("Closing the \"Getting license window\"");
                loadingLicenseWindow.Close();
            }

            // Enable ads
            if (ActivationManager.IsAdsMode)
            {
                log.Info("Enabling Ads");
                await AdsManager.EnableAdsAsync();
            }

            // Process update check flow
            log.Info("Processing update check flow");
            // The interval and the Tick handler are set up before any call to
            // ScheduleProcessCheckForUpdates, so enabling the timer later always has a handler to
            // run.
            checkUpdatesDispatcher.Interval = TimeSpan.FromHours(1);
            checkUpdatesDispatcher.Tick += async (object sender, EventArgs args) => await ProcessCheckForUpdatesHook();
            if (ShouldCheckForUpdates())
            {
                // A false result means the version state is still unknown or no update was
                // installed, so the hourly timer is switched on to try again.
                if (!await ProcessCheckForUpdatesAsync(null, true))
                {
                    // Schedule to check for updates every hour
                    ScheduleProcessCheckForUpdates(true);
                }
            }

            // Unless the user ticked "don't show again", the rating prompt is armed with a delay
            // worked out from the cache.
            if (!Cache.Values.Other.DontAskRateAgain)
            {
                log.Info("Scheduling ask-for-rate dialog");
                ScheduleAskForRateDialog();
            }
        }

        /// <summary>
        /// Works out the delay before the rating prompt. Example: a last prompt 10 days ago with
        /// AskedToRate false needs 15 days, so the delay is 5 days; a last prompt 20 days ago gives
        /// 3 hours. If AskedToRate is true, the wait is 3 days instead of 15.
        /// </summary>
        private void ScheduleAskForRateDialog()
        {
            TimeSpan timeToWaitForShowPopup;
            // A missing timestamp, or one in the future (such as after a clock change), restarts
            // the 15-day wait from now.
            if (Cache.Values.Other.LastAskRateTime == null || Cache.Values.Other.LastAskRateTime >= DateTime.Now)
            {
                Cache.Values.Other.LastAskRateTime = DateTime.Now;
                timeToWaitForShowPopup = TimeSpan.FromDays(15);
            }
            else
            {
                var currentTimePassedFromLastAskRate = DateTime.Now - Cache.Values.Other.LastAskRateTime.Value;
                var needToWaitTime = Cache.Values.Other.AskedToRate ? TimeSpan.FromDays(3) : TimeSpan.FromDays(15);

                if (currentTimePassedFromLastAskRate < needToWaitTime)
                {
                    timeToWaitForShowPopup = needToWaitTime - currentTimePassedFromLastAskRate;
                }
                else
                {
                    timeToWaitForShowPopup = TimeSpan.FromHours(3);
                }
            }

            askRateDispatcherTimer.Interval = timeToWaitForShowPopup;
            // The handler is added on every call; the shown code calls this method only once, from
            // OnStartup.
            askRateDispatcherTimer.Tick += async (object sender, EventArgs args) => await AskRateDispatcherTimerOnTick();
            askRateDispatcherTimer.Start();
        }

        private async Task AskRateDispatcherTimerOnTick()
        {
            // Stopped first, so the timer cannot fire again while the awaited dialogs are still
            // open.
            askRateDispatcherTimer.Stop();

            var askRateDialog = new YesNoDialog
            {
                Message = { Text = Tx.T("_ASK_FOR_RATE_QUESTION_") },
                DontShowCheckBox = { Visibility = Visibility.Visible }
            };

            await WpfHelpers.ShowPopupAsync(askRateDialog);

            // Save configuration
            Cache.Values.Other.AskedToRate = true;
            Cache.Values.Other.LastAskRateTime = DateTime.Now;
            // The checkbox state is saved whatever the answer; a successful rating below also sets
            // this flag.
            Cache.Values.Other.DontAskRateAgain = askRateDialog.DontShowChecked;

            // Yes asks the app manager to open the rating flow; No offers a feedback page instead,
            // opened with Process.Start.
            if (askRateDialog.YesClicked)
            {
                var result = await AppManager.RequestRateAppAsync();
                if (result)
                {
                    Cache.Values.Other.DontAskRateAgain = true;
                    new CloseDialog()
                    {
                        Message = { Text = Tx.T("_THANKS_FOR_FEEDBACK_MESSAGE_") }
                    }.Show();
                }
            }
            else
            {
                var askFeedbackDialog = new YesNoDialog
                {
                    Message = { Text = Tx.T("_PROVIDE_FEEDBACK_QUESTION_") }
                };

                await WpfHelpers.ShowPopupAsync(askFeedbackDialog);

                if (askFeedbackDialog.YesClicked)
                {
                    Process.Start("https://support-portal.example/contact/");
                }
            }
        }

        /// <summary>
        /// Tick target for the hourly timer; errors are not shown, so background checks stay quiet.
        /// </summary>
        private static async Task ProcessCheckForUpdatesHook()
        {
            await ProcessCheckForUpdatesAsync(null, false);
        }

        /// <summary>
        /// Changes IsEnabled only when the value differs, so an enabled timer does not restart its
        /// hour.
        /// </summary>
        public static void ScheduleProcessCheckForUpdates(bool enable)
        {
            log.Debug($"ScheduleProcessCheckForUpdates(): {nameof(enable)} = {enable}");
            if (checkUpdatesDispatcher.IsEnabled != enable)
            {
                checkUpdatesDispatcher.IsEnabled = enable;
            }
        }

        /// <summary>
        /// Returns true when the update question is settled (no newer version, update installed, or
        /// the user was asked) and false when a later retry makes sense. IsNewVersionAvailable
        /// caches the check, so once it is known, later calls skip the network check.
        /// </summary>
        public static async Task<bool> ProcessCheckForUpdatesAsync(Window ownerWindow, bool showError)
        {
            // Null means not yet known; a null result from the check stays null, and the next call
            // checks again.
            if (IsNewVersionAvailable == null)
            {
                log.Info("IsNewVersionAvailable is null, checking if we have new version");
                IsNewVersionAvailable = await AppManager.CheckForUpdatesAsync(ownerWindow, showError);
            }

            log.Debug($"{nameof(IsNewVersionAvailable)}={IsNewVersionAvailable}");
            if (IsNewVersionAvailable == null)
            {
                return false;
            }

            if (IsNewVersionAvailable == false)
            {
                return true;
            }

            if (IsNewVersionAvailable == true)
            {
                // Self-updating managers install directly. A null result switches to silent
                // install for the next attempt; false stops hourly prompting for this session;
                // true stops the timer.
                if (AppManager.SupportSelfUpdate)
                {
                    log.Debug($"Calling to {nameof(AppManager)}.{nameof(AppManager.InstallUpdatesAsync)}(): {nameof(ownerWindow)}={ownerWindow},{nameof(silentInstallUpdate)}={silentInstallUpdate},{nameof(showError)}={showError}");
                    var result = await AppManager.InstallUpdatesAsync(ownerWindow, silentInstallUpdate, showError);
                    log.Debug($"{nameof(result)}={result}");

                    if (result == null)
                    {
                        silentInstallUpdate = true;
                    }
                    else if (result == false)
                    {
                        ScheduleProcessCheckForUpdates(false);
                        ToastManager.ShowNotification(Tx.T("WindowTop will not ask you to update until the next restart"), title: AppName);
                    }

                    if (result == true)
                    {
                        ScheduleProcessCheckForUpdates(false);
                        return true;
                    }

                    return false;
                }

                log.Info("Asking the user if he wants to download new version");
                var yesNoDialog = new YesNoDialog
                {
                    Message = { Text = string.Format(Tx.T("A new version has been released _X_ would you like to download it now_"), AppManager.LastVersion) },
                };

                // Managers that cannot self-update only open the download page when the user
                // agrees; the timer is stopped before the dialog so the question is asked once per
                // session.
                yesNoDialog.OnYesEvent += (object sender, EventArgs args) => AppManager.OpenDownloadPage();

                ScheduleProcessCheckForUpdates(false);
                await WpfHelpers.ShowPopupAsync(yesNoDialog);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks when there is no stored timestamp, when it does not parse as invariant culture,
        /// or when more than 3 whole days have passed. Example: 3.9 days truncates to 3, so no
        /// check; 4.0 days gives 4, so it checks.
        /// </summary>
        private static bool ShouldCheckForUpdates()
        {
            if (Settings.Values.General.Updates.LastUpdateCheckTime == null)
            {
                return true;
            }

            // Time has passed?
            if (!DateTime.TryParse(Settings.Values.General.Updates.LastUpdateCheckTime,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateTime lastUpdateTime))
            {
                return true;
            }

            if ((int)(DateTime.Now - lastUpdateTime).TotalDays > 3)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Overrides the application resource under the system drop-shadow key with false, so
        /// lookups of that key see shadows turned off.
        /// </summary>
        private static void ConfigureWpfSystemParameters()
        {
            Current.Resources[SystemParameters.DropShadowKey] = false;
        }

        /// <summary>
        /// Marks exceptions as handled so the app keeps running, and shows at most one error window
        /// at a time; an exception raised while that window is open is handled and dropped.
        /// </summary>
        private async void App_OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Left unhandled, so an out-of-memory error still ends the process through the default
            // handling.
            if (e.Exception is OutOfMemoryException)
            {
                // Do not catch!
                return;
            }

            e.Handled = true;

            if (fatalErrorWindow == null)
            {
                bool exitProgramRequested = false;
                log.Debug($"Got fatal exception and handled by {nameof(App_OnDispatcherUnhandledException)}: {e.Exception}");
                if (!Exited)
                {
                    bool elementsManagerRunning = AutoMovableWinsManager.IsRunning;
                    bool elementsManagerThreadStopped = false;
                    bool mainThreadPaused = false;
                    // The background thread and the auto-move managers are paused while the error
                    // window is open. The two flags record what was actually paused, so only those
                    // parts are resumed afterwards.
                    try
                    {
                        onRunningThread?.Suspend();
                        mainThreadPaused = true;
                    }
                    catch (Exception ex)
                    {
                        log.Error($"Failed to suspend {nameof(onRunningThread)}. Exception: {ex}");
                        log.Fatal(ex);
                    }
                    if (elementsManagerRunning)
                    {
                        try
                        {
                            AutoMovableWinsManager.SuspendAll();
                            elementsManagerThreadStopped = true;
                        }
                        catch (Exception ex)
                        {
                            log.Error($"Failed to stop {nameof(AutoMovableWinsManager)}. Exception: {ex}");
                        }
                    }

                    // Topmost keeps the error window above the windows the app manages; it is
                    // awaited, then cleared so the next exception can open a new one.
                    try
                    {
                        fatalErrorWindow = new FatalErrorWindow(e.Exception)
                        {
                            Topmost = true
                        };

                        await WpfHelpers.ShowPopupAsync(fatalErrorWindow);

                        // If the user checked the checkbox - it means that we exit the program
                        exitProgramRequested = fatalErrorWindow.ExitProgramRequested;
                        fatalErrorWindow = null;
                    }
                    catch (Exception ex)
                    {
                        log.Error($"Failed to open fatal error window. Exception: {ex}");
                        fatalErrorWindow = null;
                    }

                    try
                    {
                        if (mainThreadPaused)
                        {
                            onRunningThread?.Resume();
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error($"Failed to resume {nameof(onRunningThread)}. Exception: {ex}");
                    }
                    if (elementsManagerThreadStopped)
                    {
                        try
                        {
                            AutoMovableWinsManager.ResumeAll();
                        }
                        catch (Exception ex)
                        {
                            log.Error($"Failed to resume {nameof(AutoMovableWinsManager)}. Exception: {ex}");
                        }
                    }
                    // Exit happens only after the paused parts have been resumed, so ExitProgram
                    // can stop the background thread normally.
                    if (exitProgramRequested)
                    {
                        try
                        {
                            ExitProgram();
                        }
                        catch (Exception ex)
                        {
                            log.Error($"Failed in {nameof(ExitProgram)}(). Error: {ex}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The lock is shared with StopMainAppThread and ExitProgram; a new thread is created only
        /// when none is alive, so repeated calls never run two loops.
        /// </summary>
        private void StartMainAppThread()
        {
            lock (WindowManager.Windows)
            {
                if (onRunningThread == null || !onRunningThread.IsAlive)
                {
                    onRunningThread = new Thread(OnRunning);
                    onRunningThread.Start();
                }
            }
        }

        /// <summary>
        /// Callers set IsAppDisabled or Exited first so the loop can end by itself; it gets 5
        /// seconds before Abort, and the field is cleared either way.
        /// </summary>
        private void StopMainAppThread()
        {
            lock (WindowManager.Windows)
            {
                if (onRunningThread != null)
                {
                    if (onRunningThread.IsAlive)
                    {
                        if (!Utils.WaitUntil(() => !onRunningThread.IsAlive, 5000))
                        {
                            onRunningThread.Abort();
                        }
                    }
                    onRunningThread = null;
                }
            }
        }

        /// <summary>
        /// Starts this executable elevated through the shell "runas" verb, which brings up the
        /// elevation prompt, and then exits this instance. A refused prompt surfaces as an
        /// exception, so the method returns false.
        /// </summary>
        public bool RunAdminInstanceAndExitProgram()
        {
            try
            {
                var proc = new Process()
                {
                    StartInfo =
                    {
                        FileName = Assembly.GetExecutingAssembly().Location,
                        Arguments = ARG_CMD_APP_ADMIN,
                        UseShellExecute = true,
                        Verb = "runas",
                    }
                };

                // Even when Start reports false, the method still exits and returns true.
                if (!proc.Start())
                {
                    ToastManager.ShowError("Failed to start WindowTop as admin");
                }

                ExitProgram();
                return true;
            }
            catch (Exception ex)
            {
                ToastManager.ShowFatalError(ex, "Start WindowTop as Admin");
            }

            return false;
        }

        /// <summary>
        /// Every queued dialog advances the queue when it closes.
        /// </summary>
        private void RegisterStartupDialog(AcrylicWindow dialog)
        {
            dialog.Closed += (object sender, EventArgs args) => ShowNextStartupDialog();
            startupDialogs.Add(dialog);
        }

        /// <summary>
        /// Shows the head of the queue and removes it; an empty queue ends the chain.
        /// </summary>
        private void ShowNextStartupDialog()
        {
            if (startupDialogs.Count == 0)
            {
                return;
            }

            var dialogWindow = startupDialogs[0];
            dialogWindow.Show();
            startupDialogs.RemoveAt(0);
        }

        /// <summary>
        /// Queues the dialogs in this order: run-as-admin, start with Windows, settings wizard, Pro
        /// suggestion. Only the first one is shown now.
        /// </summary>
        private void SetUpStartupDialogs()
        {
            // Ask for Run As Admin
            void RegisterRunAsAdminDialogIfNeeded()
            {
                if (AppManager.IsStartAsAdminSupported &&
                    Settings.Values.General.IsRunAsAdmin &&
                    !AppManager.IsAdministrator &&
                    Settings.Values.General.AskForRunAsAdmin)
                {
                    // Only reached when admin mode is on, the process is not elevated, and asking
                    // is enabled; the startup path relaunches directly when asking is off.
                    var askRunAsAdminDialog = YesNoDialog.AskRunAsAdminDialog((isUserChooseYes, showSuggestion) =>
                    {
                        // The dialog's "show again" choice is stored whatever the answer; admin
                        // mode is kept only if the elevated relaunch actually started.
                        Settings.Values.General.AskForRunAsAdmin = showSuggestion;
                        if (isUserChooseYes)
                        {
                            if (RunAdminInstanceAndExitProgram())
                            {
                                Settings.Values.General.IsRunAsAdmin = true;
                            }
                        }
                        else
                        {
                            Settings.Values.General.IsRunAsAdmin = false;
                        }
                    });

                    RegisterStartupDialog(askRunAsAdminDialog);
                }
            }


            // Start with Windows dialog
            void RegisterStartupDialogIfNeeded()
            {
                // Offered only for installed copies, and for desktop installs only when running
                // elevated.
                if (AppManager.IsInstalled)
                {
                    if (AppManager.IsAdministrator || AppManager is UwpAppManager)
                    {
                        if (!AppManager.IsStartWithWindows && Settings.Values.General.AskForStartWithWindows)
                        {
                            YesNoDialog startWithWindowsDialog = new YesNoDialog
                            {
                                Message = { Text = Tx.T("Would you like WindowTop to start with Windows") },
                                DontShowCheckBox = { Visibility = Visibility.Visible, IsChecked = true },
                            };

                            startWithWindowsDialog.OnYesEvent += (object sender, EventArgs args) =>
                            {
                                // The "don't show again" box starts ticked, so either answer stops
                                // future prompts unless the user unticks it.
                                Settings.Values.General.AskForStartWithWindows = startWithWindowsDialog.DontShowCheckBox.IsChecked != true;
                                AppManager.ConfigureStartWithWindows(true, Settings.Values.General.IsRunAsAdmin);
                            };

                            startWithWindowsDialog.OnNoEvent += (object sender, EventArgs args) =>
                            {
                                Settings.Values.General.AskForStartWithWindows = startWithWindowsDialog.DontShowCheckBox.IsChecked != true;
                            };

                            RegisterStartupDialog(startWithWindowsDialog);
                        }
                    }
                }
            }


            void RegisterWizardDialogIfNeeded()
            {
                if (Settings.Values.General.ShowSettingsWizard)
                {
                    settingsWizardWindow = new SettingsWizardWindow();
                    // Clearing the field on close lets other code tell whether the wizard is open.
                    settingsWizardWindow.Closed += (object sender, EventArgs args) => settingsWizardWindow = null;
                    RegisterStartupDialog(settingsWizardWindow);
                }
            }

            void RegisterSuggestProVerIfNeeded()
            {
                if (!ActivationManager.IsActivated
                    && !Settings.Values.Activation.ShowTrialExpiredDialog
                    && Settings.Values.Activation.ShowSuggestProVerDialog)
                {
                    // Creates the dialog without showing it, so the queue controls when it
                    // appears; if one already exists, it is activated and that same instance is
                    // queued.
                    OpenSuggestProVerDialog(false);
                    RegisterStartupDialog(suggestProVerDialog);
                }
            }

            RegisterRunAsAdminDialogIfNeeded();
            RegisterStartupDialogIfNeeded();
            RegisterWizardDialogIfNeeded();
            RegisterSuggestProVerIfNeeded();

            ShowNextStartupDialog();
        }

        #endregion

        #region Events

        /// <summary>
        /// Background loop: every 10 ms it runs a WindowManager pass and, in an activated trial,
        /// re-checks the trial about hourly. It ends when Exited or IsAppDisabled becomes true.
        /// </summary>
        public void OnRunning()
        {
            while (!Exited && !IsAppDisabled)
            {
                Thread.Sleep(10);

                // Exceptions are logged and the loop carries on, so one failing pass does not stop
                // window processing.
                try
                {
                    // Check if the trial has expired
                    if (ActivationManager.IsTrialMode && ActivationManager.IsActivated && watch_Check30DaysTrial?.Elapsed.Hours >= 1)
                    {
                        log.Info("Checking activation state");
                        // A true result means the trial state changed, for example expired, and
                        // the UI is updated on the dispatcher through HandleActivationState.
                        if (ActivationManager.UpdateTrailMode())
                        {
                            HandleActivationState(true);
                        }
                        // Restarts the hourly count whether or not anything changed.
                        watch_Check30DaysTrial.Restart();
                    }

                    // Process windows
                    WindowManager.Process();
                }
                catch (Exception ex)
                {
                    log.Fatal(ex);
                }
            }
        }


        #endregion

        #region Functions


        // Managers Loaders
        private static void LoadAppManager(StartupEventArgs startupEventArgs)
        {
            // Chooses between the UWP and the desktop implementation the same way
            // LoadActivationManager does, so the two managers always match.
            if (UwpHelpers.IsRunningAsUwp())
            {
                log.Info("Loading the UwpAppManager");
                AppManager = new UwpAppManager(startupEventArgs);
            }
            else
            {
                log.Info("Loading the DesktopAppManager");
                AppManager = new DesktopAppManager(startupEventArgs);
            }
        }
        private void LoadActivationManager()
        {
            if (UwpHelpers.IsRunningAsUwp())
            {
                log.Info("Loading the UwpActivationManager");
                ActivationManager = new UwpActivationManager();
                // Only the UWP manager has a handler attached; HandleActivationState uses a null
                // OnActivationStateChanged to decide that the stopwatch-based trial re-check must
                // be driven instead.
                ActivationManager.OnActivationStateChanged += isActivationChanged => HandleActivationState(isActivationChanged);
            }
            else
            {
                log.Info("Loading the DesktopActivationManager");
                ActivationManager = new DesktopActivationManager();
            }
        }

        // UI Actions
        public void OpenSettingsWindow(string settingsPage = "GettingStartedView")
        {
            // A window that is missing or closed is replaced; an open one is reused, switched to
            // the requested page, and brought forward.
            if (settingsWindow == null || settingsWindow.IsClosed)
            {
                settingsWindow = new SettingsWindow(settingsPage);
                settingsWindow.Show();
            }
            else
            {
                settingsWindow.SelectPageItem(settingsPage);
                settingsWindow.Show();
                if (!settingsWindow.IsActive)
                {
                    settingsWindow.Activate();
                }
            }
        }

        public void OpenSuggestProVerDialog(bool showDialog)
        {
            if (suggestProVerDialog == null)
            {
                suggestProVerDialog = new SuggestProVerDialog();
                // Clearing the field on close means the next call creates a fresh dialog.
                suggestProVerDialog.Closed += (object sender, EventArgs args) => suggestProVerDialog = null;
                if (showDialog)
                {
                    suggestProVerDialog.Show();
                }
            }
            else
            {
                suggestProVerDialog.Activate();
            }
        }

        /// <summary>
        /// Does nothing when the window is missing or already closed; otherwise it closes the
        /// window and drops the reference.
        /// </summary>
        public void CloseSettingsWindow()
        {
            if (settingsWindow == null || settingsWindow.IsClosed)
            {
                return;
            }

            settingsWindow?.Close();
            settingsWindow = null;
        }


        // State
        public void DisableProgram()
        {
            // Repeated calls are ignored. The flag is set before the thread is stopped so the loop
            // can end within the 5-second wait.
            if (IsAppDisabled)
            {
                log.Info("The program is already disabled");
                return;
            }

            log.Info("Disabling the program");
            IsAppDisabled = true;
            StopMainAppThread();
            WindowManager.OnProgramDisabled();
            HotKeyManager.UnloadHotKeys();
        }

        public void EnableProgram()
        {
            if (!IsAppDisabled)
            {
                log.Info("The program is already enabled");
                return;
            }

            log.Info("Enabling the program");
            // The flag is cleared before the thread starts, for the same reason as in OnStartup.
            IsAppDisabled = false;
            StartMainAppThread();
            WindowManager.OnProgramEnabled();
            HotKeyManager.LoadHotKeys();
        }

        // Exit
        public void ExitProgram()
        {
            log.Info("Exit program event");

            // Set first, so the background loop and the startup activation wait stop polling.
            Exited = true;

            // Stop all AutomovableWinsManager
            AutoMovableWinsManager.StopElementsManager();

            // Teardown holds the window lock, so it cannot interleave with starting or stopping
            // the background thread.
            lock (WindowManager.Windows)
            {
                // Clear memory
                WindowManager.ClearAllWindows();

                // Dispose system tray
                TrayManager.HideTrayIcon();

                // Stop main app thread
                StopMainAppThread();

                // Shutdown the application
                Instance.Shutdown();
            }
        }

        // Hooks
        public void SetDefinedLanguage(bool save = true)
        {
            // Default is resolved from the OS UI language. Example: de-AT gives "de", which maps
            // to German; "es" has no case and falls back to English. With save true, the resolved
            // language replaces Default in the settings.
            var langCode = Settings.Values.General.Language;

            if (langCode == Settings.GeneralType.LanguageType.Default)
            {
                var systemLang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                switch (systemLang)
                {
                    case "zh":
                        langCode = Settings.GeneralType.LanguageType.Chinese;
                        break;
                    case "de":
                        langCode = Settings.GeneralType.LanguageType.German;
                        break;
                    case "fr":
                        langCode = Settings.GeneralType.LanguageType.French;
                        break;
                    case "pt":
                        langCode = Settings.GeneralType.LanguageType.Portuguese;
                        break;
                    default:
                        langCode = Settings.GeneralType.LanguageType.English;
                        break;
                }
                if (save)
                {
                    Settings.Values.General.Language = langCode;
                }
            }

            var definedLanguage = Settings.Values.General.Language;
            SetLanguage(langCode);
            if (!save)
            {
                Settings.Values.General.Language = definedLanguage;
            }
        }

        public void SetLanguage(Settings.GeneralType.LanguageType language, bool showNotification = false)
        {
            var langCode = "";
            // Maps the enum to a culture name understood by both Tx and CultureInfo; any other
            // value falls back to "en".
            switch (language)
            {
                case Settings.GeneralType.LanguageType.Chinese:
                    langCode = "zh-cn";
                    break;
                case Settings.GeneralType.LanguageType.German:
                    langCode = "de";
                    break;
                case Settings.GeneralType.LanguageType.French:
                    langCode = "fr";
                    break;
                case Settings.GeneralType.LanguageType.Portuguese:
                    langCode = "pt-BR";
                    break;
                default:
                    langCode = "en";
                    break;
            }

            // Switches the Tx translations and the cultures of the calling thread only; other
            // threads keep their own culture.
            Tx.SetCulture(langCode);
            var langCultureInfo = CultureInfo.GetCultureInfo(langCode);
            Thread.CurrentThread.CurrentCulture = langCultureInfo;
            Thread.CurrentThread.CurrentUICulture = langCultureInfo;

            // The chosen language is always written back to the settings.
            Settings.Values.General.Language = language;

            if (showNotification)
            {
                ToastManager.Show(Notifications.Wpf.NotificationType.Information, Tx.T("Language changed"), $"{Tx.T("The language changed to")} {language}");
            }
        }


        // Activation state
        private void HandleActivationLoadFailure(string error = null)
        {
            // Marshalled to the UI thread because the result may be shown from the timeout path or
            // the activation callbacks.
            WpfHelpers.EnsureRunInUiThread(() =>
            {
                // When the program cannot fall back to free or trial mode: without a usable cached
                // licence it shows an error whose callback is ExitProgram; with a cached active or
                // trial licence it warns and keeps running.
                if (!ActivationManager.IsFreeModeAllowed && !ActivationManager.IsTrialModeAvailable)
                {
                    if (!ActivationManager.IsLicenseCached || (!ActivationManager.IsActivated && !ActivationManager.IsTrialMode))
                    {
                        ToastManager.ShowError(Tx.T("Failed to load the activation information_ The program cant run without it"), null, () => ExitProgram(), TimeSpan.FromSeconds(15));
                    }
                    else if (ActivationManager.IsActivated || ActivationManager.IsTrialMode)
                    {
                        ToastManager.ShowWarning(Tx.T("Failed to load the activation information_ Assuming that the program is already activated"));
                    }
                }
                else
                {

                    // When free or trial mode is available, a cached active or trial licence is
                    // trusted; anything else runs with limited features.
                    if (ActivationManager.IsLicenseCached)
                    {

                        if (ActivationManager.IsActivated || ActivationManager.IsTrialMode)
                        {
                            ToastManager.ShowWarning(Tx.T("Failed to load the activation information_ Assuming that the program is already activated"));
                            return;
                        }
                    }

                    ToastManager.ShowError(Tx.T("Failed to load activation information_ The program will continue to run with limited functionality"));
                }
            });
        }

        /// <summary>
        /// Updates the UI for the current licence on the UI thread. There are three cases: not
        /// activated, activated in trial, and fully activated (by key or through ads).
        /// isActivationStateChanged controls the toasts and the WindowManager notice;
        /// activationChangedByUser switches between the automatic and the user-triggered wording.
        /// </summary>
        public void HandleActivationState(bool isActivationStateChanged, bool activationChangedByUser = false)
        {
            WpfHelpers.EnsureRunInUiThread(() =>
            {
                // Not activated: the trial re-check stops, and the expiry dialog is shown at most
                // once at a time while trial is unavailable and the setting allows it.
                if (!ActivationManager.IsActivated)
                {
                    // Handle trial mode
                    if (watch_Check30DaysTrial != null && watch_Check30DaysTrial.IsRunning)
                    {
                        watch_Check30DaysTrial.Stop();
                    }

                    if (!activationChangedByUser)
                    {
                        // Display trial expired message
                        if (!ActivationManager.IsTrialModeAvailable && Settings.Values.Activation.ShowTrialExpiredDialog && trialExpiredMessage == null)
                        {
                            trialExpiredMessage = new TrialExpiredMessage();
                            trialExpiredMessage.Closed += (object sender, EventArgs args) => trialExpiredMessage = null;
                            trialExpiredMessage.Show();
                        }

                        if (isActivationStateChanged)
                        {
                            ToastManager.Show(
                                Notifications.Wpf.NotificationType.Error,
                                Tx.T("WindowTop 30 days trial expired"),
                                Tx.T("_30_DAYS_TRIAL_EXPIRED_NOTIFICATION_MESSAGE_"),
                                TimeSpan.FromSeconds(20), "",
                                () => OpenSettingsWindow("LicenseView"));
                        }
                    }
                    else
                    {
                        ToastManager.ShowNotification(Tx.T("WindowTop is now deactivated and will no run with limited functionality"), title: AppName);
                    }
                }
                else if (ActivationManager.IsTrialMode)
                {
                    // In trial mode, the hourly re-check stopwatch is created or restarted only
                    // when no change callback is attached, that is for the desktop manager.
                    if (ActivationManager.OnActivationStateChanged == null)
                    {
                        if (watch_Check30DaysTrial == null)
                        {
                            watch_Check30DaysTrial = Stopwatch.StartNew();
                        }
                        else if (!watch_Check30DaysTrial.IsRunning)
                        {
                            watch_Check30DaysTrial.Start();
                        }
                    }

                    // Disable ads
                    if (AdsManager.AdsEnabled)
                    {
                        // Ads are turned off in trial and the activation manager is told, so the
                        // two stay in step.
                        AdsManager.DisableAds();
                        ActivationManager.NotifyAdsEnabled(false);
                    }

                    if (!activationChangedByUser)
                    {
                        if (isActivationStateChanged)
                        {
                            ToastManager.Show(Notifications.Wpf.NotificationType.Success, Tx.T("_30 days trial started"), Tx.T("_30_DAYS_TRIAL_STARTED_NOTIFICATION_MESSAGE_"), TimeSpan.FromSeconds(15), "");
                        }
                    }
                    else
                    {
                        ToastManager.ShowNotification(string.Format(Tx.T("_DEACTIVATED_BUT_RUNNING_AS_TRIAL_MODE_"), ActivationManager.DaysLeft), title: AppName, time: TimeSpan.FromSeconds(15));
                    }
                }
                else
                {
                    // Stop watch of 30 timer timer
                    if (ActivationManager.OnActivationStateChanged == null && watch_Check30DaysTrial != null && watch_Check30DaysTrial.IsRunning)
                    {
                        // Full activation stops the trial re-check; ads are removed unless
                        // activation itself comes from ads mode.
                        watch_Check30DaysTrial.Stop();
                    }

                    // Remove ads
                    if (!ActivationManager.IsAdsMode && AdsManager.AdsEnabled)
                    {
                        AdsManager.DisableAds();
                        ActivationManager.NotifyAdsEnabled(false);
                    }

                    if (isActivationStateChanged)
                    {
                        if (!ActivationManager.IsAdsMode)
                        {
                            if (AppManager is DesktopAppManager)
                            {
                                ToastManager.Show(Notifications.Wpf.NotificationType.Success, Tx.T("WindowTop is activated!"), Tx.T("WindowTop has been successfully activated by the product key"));
                            }
                            else if (AppManager is UwpAppManager)
                            {
                                ToastManager.Show(Notifications.Wpf.NotificationType.Success, Tx.T("WindowTop is activated!"), Tx.T("WindowTop has been successfully activated by Microsoft Store"));
                            }
                        }
                        else
                        {
                            ToastManager.Show(Notifications.Wpf.NotificationType.Success, Tx.T("WindowTop full functionality is unlocked!"), Tx.T("WindowTop full functionality is unlocked by enabling advertisements"));
                        }
                    }
                }

                // Windows are told only about real changes, so repeated calls with false cost
                // nothing there.
                if (isActivationStateChanged)
                {
                    WindowManager.OnActivationStateChanged();
                }
            });
        }

        /// <summary>
        /// Returns whether a Pro feature may be set to newFeatureState. Activated copies and
        /// switching a feature off are always allowed; switching on in the free version is refused,
        /// with at most one warning toast at a time. Example: two quick toggles both return false,
        /// but only the first shows a toast.
        /// </summary>
        public bool ConfigureProFeatureAllowed(bool newFeatureState)
        {
            if (ActivationManager.IsActivated)
            {
                return true;
            }

            if (newFeatureState == false)
            {
                return true;
            }

            if (showingFreeLimitationNote)
            {
                return false;
            }

            // Set before the toast is shown; the toast's callback clears it so a later attempt can
            // warn again.
            showingFreeLimitationNote = true;

            ToastManager.ShowWarning(Tx.T("The following configuration is not saved and is available only in WindowTop Pro"), null, () => showingFreeLimitationNote = false);

            return false;
        }

        #endregion
    }
}
