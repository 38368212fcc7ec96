/*
 * Drives the application's whole lifetime on the WPF UI thread. OnStartup picks the UWP or desktop
 * app and activation managers, then loads paths, cache, translations and settings. It may relaunch
 * elevated or stop for a second instance, and it waits up to 30 seconds for the activation state
 * before starting the window, hotkey and tray subsystems. A background thread runs OnRunning every
 * 10 ms until Exited or IsAppDisabled is set, which is why ExitProgram and DisableProgram set
 * those flags before StopMainAppThread. Dispatcher timers drive hourly update retries and a
 * one-shot rate prompt, startup dialogs appear one after another through a queue, and unhandled
 * dispatcher exceptions pause the background work behind a fatal-error window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;

using SourceChord.FluentWPF;
using Notifications.Wpf;
using System.Threading.Tasks;
using WindowTop.Helpers;
using WindowTop.Managers;
using WindowTop.Managers.ActivationManagers;
using WindowTop.UI.Settings;
using WindowTop.UI.Tray;
using WindowTop.Managers.AppManagers;
using WindowTop.UI;
using WindowTop.UI.Dialogs;
using WindowTop.UI.Dialogs.Helpers;
using WindowTop.UI.Toast;

using WindowTop.Managers.ActivationManagers.UwpActivationManager;

namespace WindowTop
{
    public partial class App
    {
        /// <summary>
        /// Set as the first step of OnStartup. The admin-shutdown path and ExitProgram reach the
        /// running application through it, and StartMainAppThread locks on it.
        /// </summary>
        public static App Instance { get; private set; }

        public static string AppName { get; } = "WindowTop";

        /// <summary>
        /// Set only by ExitProgram and never cleared. OnRunning, the startup activation wait loop
        /// and HandleFatalException all stop or bail out once it is true.
        /// </summary>
        public static bool Exited { get; private set; }

        /// <summary>
        /// Indicates whether the program is disabled. This is relevant in case there are system-wide issues or the user wants to pause the program
        /// Set this to <c>false</c> initially where whenever the program is disabled or enabled, after everything has been safely loaded
        /// </summary> 
        public bool IsAppDisabled { get; private set; } = true;

        private static readonly AppLogger log = new AppLogger();
        
        /// <summary>
        /// Chosen once in LoadAppManager as the UWP or desktop manager. It must be set before
        /// ConfigurePathsEnvironments, and every later startup step reads it.
        /// </summary>
        public static IAppManager AppManager { get; private set; }
        /// <summary>
        /// Chosen in LoadActivationManager. Only the UWP manager additionally gets
        /// HandleActivationState wired to its OnActivationStateChanged event.
        /// </summary>
        public static IActivationManager ActivationManager { get; private set; }

        /// <summary>
        /// First-in, first-out queue of first-run dialogs. SetUpStartupDialogs fills it, and each
        /// dialog's Closed handler shows and removes the next one.
        /// </summary>
        private readonly List<SourceChord.FluentWPF.AcrylicWindow> startupDialogs = new List<SourceChord.FluentWPF.AcrylicWindow>();

        /// <summary>
        /// Cached result of the update check for the whole run. Null means not checked yet or the
        /// check failed, so ProcessCheckForUpdatesAsync queries again only while it is null.
        /// </summary>
        private static bool? isNewVersionAvailable = null;
        public static bool? IsNewVersionAvailable { get => isNewVersionAvailable; set => isNewVersionAvailable = value; }

        public static ToastManager ToastManager { get; private set; }

        /// <summary>
        /// Hourly retry timer for update checks. OnStartup attaches its Tick handler, but the timer
        /// only runs after ScheduleProcessCheckForUpdates(true).
        /// </summary>
        private static readonly DispatcherTimer checkUpdatesDispatcher = new DispatcherTimer();
        /// <summary>
        /// One-shot timer for the rate prompt. ScheduleAskForRateDialog sets its interval, and
        /// AskRateDispatcherTimerOnTick stops it on the first tick.
        /// </summary>
        private static readonly DispatcherTimer askRateDispatcherTimer = new DispatcherTimer();

        /// <summary>
        /// Sole command-line argument passed to the elevated relaunch. OnStartup's else branch
        /// compares the first argument against it to recognise that relaunch.
        /// </summary>
        private const string ARG_CMD_APP_ADMIN = "app_admin";

        private SettingsWindow settingsWindow;
        private SettingsWizardWindow settingsWizardWindow;
        private LoadingLicenseWindow loadingLicenseWindow;
        private SuggestProVerDialog suggestProVerDialog;
        private TrialExpiredMessage trialExpiredMessage;
        /// <summary>
        /// Background thread running OnRunning. StartMainAppThread and StopMainAppThread guard it,
        /// and HandleFatalException pauses it while the error window is open.
        /// </summary>
        private Thread onRunningThread;
        /// <summary>
        /// Measures time since the last trial re-check. OnRunning re-checks once it reaches an hour
        /// and then restarts it, and HandleActivationState starts or stops it as the license
        /// changes.
        /// </summary>
        private Stopwatch watch_Check30DaysTrial;
        /// <summary>
        /// True while the Pro-only warning toast from ConfigureProFeatureAllowed is up, so repeated
        /// attempts do not stack toasts.
        /// </summary>
        private bool showingFreeLimitationNote;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            OnStartup(e);
        }


        /// <summary>
        /// Runs startup in a fixed order. Because it is async void, every await resumes on the UI
        /// thread, and any exception thrown here surfaces through the dispatcher, where
        /// App_OnDispatcherUnhandledException handles it.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            // Set first because later steps, such as the admin shutdown path and the lock in
            // StartMainAppThread, go through Instance.
            App.Instance = this;

            WpfHelpers.Init();
            ConfigureWpfSystemParameters();

            // Created before anything that may report a problem, since the duplicate-instance,
            // elevation and activation paths below all show toasts.
            ToastManager = new ToastManager();
            
            log.Info("Loading the app manager");
            // The startup arguments are handed to the chosen manager, and the IsStartedBy... and
            // administrator checks further down are asked of it.
            LoadAppManager(e);

            // Should be before loading the settings, because the location of installer/portable stuff can infulence on the
            // configuration file location
            AppManager.ConfigurePathsEnvironments();

            log.Info("Loading cached data");
            // Load the cached data
            Cache.Load();

            // Load the language
            Unclassified.TxLib.Tx.LoadFromEmbeddedResource("WindowTop.languages.txd");

            // Start the activation manager
            log.Info("Loading the activation manager");
            // Must exist before the cached-license check below, which reads its IsLicenseCached,
            // IsActivated and IsTrialMode flags.
            LoadActivationManager();

            // Load the settings, but before doing it, we need to know where the configuration file is automatic wether it is installed or portable
            log.Info("Load settings");
            Settings.Load();

            // While loading get the last cached activation status
            if (!ActivationManager.IsLicenseCached || !ActivationManager.IsFreeModeAllowed &&
                (!ActivationManager.IsActivated && !ActivationManager.IsTrialMode))
            {
                // Show a window to notify that we need to load information
                loadingLicenseWindow = new LoadingLicenseWindow();
                // Because && binds tighter than ||, this window shows when no license is cached,
                // or when the cached state is neither activated nor trial and free mode is not
                // allowed. It is hidden once activation loading ends and closed after the
                // subsystems start.
                loadingLicenseWindow.Show();
            }

            // if we are runned as admin automatic because the program ask to ru as admin on every startup
            // there for the per user startup will have the command for starting as admin in its value (or it will start THIS instance)
            // we want to tell the exe which started it for the regular user don't run as admin on startup because we started 
            // this instance manualy

            if (AppManager.IsStartAsAdminSupported && AppManager.IsAdministrator
                && AppManager.IsStartedBySystem && !Settings.Values.General.IsRunAsAdmin)
            {
                // Removes the elevated startup entry so the next sign-in starts unelevated, then
                // shuts down this elevated instance. The return keeps the rest of startup from
                // running.
                AppManager.SetStartWithWindowsAsAdmin(false);
                Instance.Shutdown();
                return;
            }

            // The language is applied only after Settings.Load, because SetDefinedLanguage reads
            // the stored choice, and before the translated toasts that follow.
            log.Info("Setting the defined language");
            // Load the language
            SetDefinedLanguage();

            // Normal launches, by the user or at sign-in, go through the duplicate and elevation
            // checks. The else branch handles the elevated relaunch, recognised by
            // ARG_CMD_APP_ADMIN as its first argument.
            if (AppManager.IsStartedByUserOrSystem)
            {
                // check if the program is already started, if it is, show a message to exit it (except if it is started by windows startup)
                if (AppManager.IsAppAlreadyRunning())
                {
                    // A second instance launched at sign-in shuts down quietly. One launched by hand
                    // shows a warning whose callback shuts it down. Both return before any
                    // subsystem starts.
                    if (!AppManager.IsStartedBySystem)
                    {
                        ToastManager.Show(NotificationType.Warning, "WindowTop", "Some other instance of the application is " +
                            "already running (or starting up).", TimeSpan.FromSeconds(10), "", null, 
                            () => Application.Current.Shutdown());
                    }
                    else
                    {
                        Application.Current.Shutdown();
                    }

                    return;
                }

                // if we are not admin and it configured to run we try to run our selfes as admin
                if (AppManager.IsStartAsAdminSupported && Settings.Values.General.IsRunAsAdmin && 
                    !AppManager.IsAdministrator && !Settings.Values.General.AskForRunAsAdmin)
                {
                    // True means the elevated copy was started and ExitProgram already ran. False
                    // means the launch threw, so this instance continues unelevated with the
                    // setting turned off.
                    if (RunAdminInstanceAndExitProgram())
                    {
                        // Exit this current instance
                        return;
                    }

                    // Failed to run as admin (i don't know how this will ever occurs but) continue to program
                    Settings.Values.General.IsRunAsAdmin = false;
                }
            }
            else if (e.Args[0] == ARG_CMD_APP_ADMIN)  // If the program is started as admin
            {
                // verify that that the program that started us is already closed, so we wont have 2 instances
                Stopwatch watch = Stopwatch.StartNew();
                // Waits, polling every 500 ms, for the unelevated parent to disappear; the parent
                // calls ExitProgram right after starting this process. This sleeps on the UI
                // thread, so the dispatcher processes nothing until the loop ends.
                while (AppManager.IsAppAlreadyRunning())
                {
                    // After 20 seconds the error toast is shown, shutdown is requested and startup
                    // ends.
                    if (watch.Elapsed.Seconds >= 20)
                    {
                        ToastManager.ShowError(Unclassified.TxLib.Tx.T("Failed to run WindowTop as Admin_ The original process did not exited in a reasonable time"));
                        Application.Current.Shutdown();
                        return;
                    }

                    Thread.Sleep(500);
                }
            }

            // load the activation information from the mainteance service
            log.Info("Loading activation state");
            // Started without awaiting so it can race against the 30-second delay below.
            var loadActivationTask = ActivationManager.LoadActivationStateAsync();

            // Task.WhenAny returns whichever task finishes first. If the delay wins, the timeout
            // branch runs while the activation task is still pending.
            if (await Task.WhenAny(loadActivationTask, Task.Delay(TimeSpan.FromSeconds(30))) == loadActivationTask)
            {
                // Reading Result does not block here because this task has already completed.
                var activationLoadResult = loadActivationTask.Result;

                if (activationLoadResult.IsActivationLoaded)
                {
                    HandleActivationState(activationLoadResult.IsActivationStateChanged);
                }
                else
                {
                    log.Error("Failed to load the activation state");
                    HandleActivationLoadFailure(activationLoadResult.LoadingFailureMessage);
                }

                // Only hidden here; it is closed after the subsystems start.
                loadingLicenseWindow?.Hide();

                // With no activation and no free mode, startup stalls here until activation
                // arrives or ExitProgram sets Exited.
                if (!ActivationManager.IsActivated && !ActivationManager.IsFreeModeAllowed)
                {
                    // Polls every 100 ms on a thread-pool thread. The UI thread stays free to run
                    // dispatcher work while OnStartup is suspended in this await.
                    await Task.Run(async () =>
                    {
                        while (!Exited)
                        {
                            if (ActivationManager.IsActivated)
                            {
                                break;
                            }

                            await Task.Delay(TimeSpan.FromMilliseconds(100));
                        }
                    });

                    // Program should already be shutdown by process monitor manager ExitProgram request, if not we return
                    if (Exited)
                    {
                        return;
                    }
                }
            }
            else
            {
                loadingLicenseWindow?.Hide();
                // A timeout is handled like a load failure. HandleActivationLoadFailure decides
                // from the cached license whether to continue with a message or exit.
                HandleActivationLoadFailure("Timeout getting activation information");

                // Program should already be shutdown by process monitor manager ExitProgram request, if not we return
                if (Exited)
                {
                    return;
                }
            }

            log.Info("Load Window Manager subsystem");
            // The window, hotkey and tray subsystems start only after the activation state has
            // been resolved or given up on.
            WindowManager.Init();

            log.Info("Loading hotkeys");
            HotKeyManager.Init();

            log.Info("Creating system tray");
            TrayManager.Init();

            // init the wizard setup showing and the suggestion and registration to startup dialogs
            SetUpStartupDialogs();

            log.Info("Start background thread loop");
            // Starts the hourly trial re-check clock that OnRunning reads, when the license is
            // already in trial at startup.
            if (ActivationManager.IsTrialMode)
            {
                watch_Check30DaysTrial = Stopwatch.StartNew();
            }

            // Must be cleared before StartMainAppThread. OnRunning's loop requires IsAppDisabled
            // to be false, so starting the thread earlier would end it at once.
            IsAppDisabled = false;
            StartMainAppThread();

            if (loadingLicenseWindow != null)
            {
                log.Info("Closing the \"Getting license window\"");
                loadingLicenseWindow.Close();
            }

            if (ActivationManager.IsAdsMode)
            {
                log.Info("Enabling Ads");
                await AdsManager.EnableAdsAsync(false);
            }

            log.Info("Processing update check flow");

            // Check for updates
            checkUpdatesDispatcher.Interval = TimeSpan.FromHours(1);
            // Attached once per startup. The timer is not started here; it is only enabled later
            // through ScheduleProcessCheckForUpdates(true).
            checkUpdatesDispatcher.Tick += async (object sender, EventArgs args) => 
                await ProcessCheckForUpdatesHook();

            // We checking again updates status if the user just update the program so we won't fail again
            // that would cause infinte loop if the advertisment dll will not upload to new version (or that we overall made a 
            // mistake) we won't keep asking for new version, it will ask only until fix will come
            if (ShouldCheckForUpdates())
            {
                // The first check may show errors to the user. A false result enables the hourly
                // retry timer.
                if (!await ProcessCheckForUpdatesAsync(null, true))
                {
                    ScheduleProcessCheckForUpdates(true);
                }
            }

            // if a user already rated or user already asked to not see this window we don't show it
            if (Cache.Values.Other.DontAskRateAgain == false)
            {
                log.Info("Scheduling ask-for-rate dialog");
                ScheduleAskForRateDialog();
            }
        }

        /// <summary>
        /// Computes the wait before the rate prompt from the cached LastAskRateTime and
        /// AskedToRate, then starts the one-shot timer.
        /// </summary>
        private void ScheduleAskForRateDialog()
        {
            TimeSpan askRateInterval;

            // A missing or future timestamp is reset to now, and the full 15 days are waited.
            if (Cache.Values.Other.LastAskRateTime == null || (Cache.Values.Other.LastAskRateTime >= DateTime.Now))
            {
                // Ask to rate every 15 days
                Cache.Values.Other.LastAskRateTime = DateTime.Now;
                askRateInterval = TimeSpan.FromDays(15);
            }
            else
            {
                var timeFromLastRateAsk = DateTime.Now - Cache.Values.Other.LastAskRateTime.Value;

                // if we asked before to give a feedback, ask again after 3 days
                var shouldAskRateAfter = Cache.Values.Other.AskedToRate ? TimeSpan.FromDays(3) : TimeSpan.FromDays(15);

                // If we are before the interval we set the left Interval time
                if (timeFromLastRateAsk < shouldAskRateAfter)
                {
                    // Remaining wait. For example, last asked 10 days ago with AskedToRate false
                    // gives 15 - 10 = 5 days.
                    askRateInterval = shouldAskRateAfter - timeFromLastRateAsk;
                }
                else
                {
                    // Already overdue, for example AskedToRate true and last asked 5 days ago,
                    // which is past the 3-day mark, so the prompt comes 3 hours into this run.
                    askRateInterval = TimeSpan.FromHours(3);
                }
            }

            askRateDispatcherTimer.Interval = askRateInterval;

            askRateDispatcherTimer.Tick += async (object sender, EventArgs args) =>
                await AskRateDispatcherTimerOnTick();
            
            askRateDispatcherTimer.Start();
        }

        /// <summary>
        /// Shows the rate question once. The timer is stopped first and never restarted here, so
        /// the prompt appears at most once per run and the next one is scheduled at the next
        /// startup.
        /// </summary>
        private async Task AskRateDispatcherTimerOnTick()
        {
            askRateDispatcherTimer.Stop();

            var askRateDialog = new YesNoDialog(){ Message =
                {
                    Text = Unclassified.TxLib.Tx.T("_ASK_FOR_RATE_QUESTION_")
                }};
            askRateDialog.DontShowCheckBox.Visibility = Visibility.Visible;
            await WpfHelpers.ShowPopupAsync(askRateDialog);

            // We don't ask again in 15 days, as we might ask in 3 days for feedback
            Cache.Values.Other.AskedToRate = true;
            Cache.Values.Other.LastAskRateTime = DateTime.Now;
            // AskedToRate switches later scheduling to the 3-day interval. The don't-show checkbox
            // alone decides DontAskRateAgain, unless the rating request below succeeds.
            Cache.Values.Other.DontAskRateAgain = askRateDialog.DontShowChecked;

            if (askRateDialog.YesClicked)
            {
                // Only a successful rating request suppresses future prompts and shows the thanks
                // dialog. A failed request leaves the checkbox choice in place.
                if (await AppManager.RequestRateAppAsync())
                {
                    Cache.Values.Other.DontAskRateAgain = true;

                    var closeDialog = new CloseDialog
                    {
                        Message =
                        {
                            Text = Unclassified.TxLib.Tx.T("_THANKS_FOR_FEEDBACK_MESSAGE_")
                        }
                    };
                    closeDialog.Show();
                }
            }
            else
            {
                // Declining to rate leads to a feedback offer; Yes opens the contact page through
                // the shell's default handler.
                var askFeedbackDialog = new YesNoDialog()
                {
                    Message =
                            {
                                Text = Unclassified.TxLib.Tx.T("_PROVIDE_FEEDBACK_QUESTION_")
                            }
                };
                await WpfHelpers.ShowPopupAsync(askFeedbackDialog);

                if (askFeedbackDialog.YesClicked)
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://app-site.example/contact/") { UseShellExecute = true });
                }
            }
        }

        /// <summary>
        /// Set after a failed self-update download and passed as the silent flag to
        /// InstallUpdatesAsync on later timer-driven attempts.
        /// </summary>
        private static bool silentInstallUpdate = false;
        /// <summary>
        /// Timer entry point. It retries with no owner window and without error dialogs.
        /// </summary>
        private static async Task ProcessCheckForUpdatesHook()
        {
            await ProcessCheckForUpdatesAsync(null, false);
        }

        /// <summary>
        /// Turns the hourly retry timer on or off. A request that matches the current state does
        /// nothing.
        /// </summary>
        public static void ScheduleProcessCheckForUpdates(bool enable)
        {
            log.Debug($"ScheduleProcessCheckForUpdates(): enable = {enable}");

            if (checkUpdatesDispatcher.IsEnabled == enable)
                return;

            checkUpdatesDispatcher.IsEnabled = enable;
        }

        // If a we have a version check state (either it went good or bad) we returning true which indicates that
        // there is no need to run the checking again
        // If we get to the part that will downlaod and install the updates (if we support that in the platform)
        // Then the program will exit, so this return doesn't matter anymore
        public static async Task<bool> ProcessCheckForUpdatesAsync(Window ownerWindow, bool showError)
        {
            // Queries only when no answer is cached, so after one successful check every later
            // call reuses it for the rest of the run.
            if (IsNewVersionAvailable == null)
            {
                log.Info("IsNewVersionAvailable is null, checking if we have new version");
                IsNewVersionAvailable = await AppManager.CheckForUpdatesAsync(ownerWindow, showError);
            }

            log.Debug($"IsNewVersionAvailable={IsNewVersionAvailable}");
            
            // It failed to get the version
            if (IsNewVersionAvailable == null)
            {
                // Still unknown after the query, so the caller gets false and should retry.
                return false;
            }
            
            if (IsNewVersionAvailable == false)  // No new versoin, ok continue
            {
                return true;
            }

            // We have a new version
            if (AppManager.SupportSelfUpdate)
            {
                log.Debug($"Calling to AppManager.InstallUpdatesAsync(): ownerWindow={ownerWindow},silentInstallUpdate={silentInstallUpdate},showError={showError}");
                // InstallUpdatesAsync answers true when downloaded, false when the user declined,
                // or null when the download failed. Each answer leads to a different timer state
                // and return value below.
                var result = await AppManager.InstallUpdatesAsync(ownerWindow, silentInstallUpdate, showError);
                log.Debug($"result={result}");

                if (result == null)  // We failed to download, so we try next time silently
                {
                    // The timer is left as it is and false is returned, so the next tick retries
                    // with silentInstallUpdate set.
                    silentInstallUpdate = true;
                } 
                else if (result == false)  // User does not want to update, tell him he wont get next attempt
                {
                    ScheduleProcessCheckForUpdates(false);

                    ToastManager.ShowNotification(Unclassified.TxLib.Tx.T("WindowTop will not ask you to update until the next restart"), AppName);
                }

                if (result == true)  // Updates are successsfuly downloaded we don't going to check for new versions for now
                {
                    ScheduleProcessCheckForUpdates(false);
                }

                // true indicates that we don't going to try again (unless we failed to install updates, so we want to try again silently)
                return result == true;
            }

            // If we not support auto updates we open the new release page
            log.Info("Asking the user if he wants to download new version");
            // Platforms without self-update only offer the download page. The retry timer is
            // switched off before the dialog opens, so an hourly tick cannot raise a second prompt
            // while this one is open.
            var downloadNewVersionDialog = new YesNoDialog()
            {
                Message =
                {
                    Text = string.Format(Unclassified.TxLib.Tx.T("A new version has been released _X_ would you like to download it now_"),
                                         AppManager.LastVersion)
                }
            };
            downloadNewVersionDialog.OnYesEvent += (object sender, EventArgs args) => 
                AppManager.OpenDownloadPage();

            ScheduleProcessCheckForUpdates(false);
            await WpfHelpers.ShowPopupAsync(downloadNewVersionDialog);

            return true;
        }

        /// <summary>
        /// Get wether program should re-check for updates because we pass some interval from the last check.
        /// When the program updates, we need to re-check for bvereifying updates fully downloaded
        /// </summary>
        /// <returns></returns>
        private static bool ShouldCheckForUpdates()
        {
            if (Settings.Values.General.Updates.LastUpdateCheckTime == null)
                return true;

            // The stored time is parsed with the invariant culture. A missing or unparsable value
            // forces a check.
            if (!DateTime.TryParse(Settings.Values.General.Updates.LastUpdateCheckTime, CultureInfo.InvariantCulture,
                                   DateTimeStyles.None, out var lastCheckTime))
            {
                return true;
            }
            
            // Whole days are compared, so a check needs four full days: 3.9 days truncates to 3
            // and is skipped, while 4.1 days truncates to 4 and runs.
            if ((int)(DateTime.Now - lastCheckTime).TotalDays > 3)  // Check every 3 days about version legit state
                return true;

            return false;
        }

        /// <summary>
        /// Overrides the system drop-shadow parameter in the application resources. OnStartup runs
        /// it before the first window is shown.
        /// </summary>
        private static void ConfigureWpfSystemParameters()
        {
            // We telling WPF we handle the drop shadow
            Application.Current.Resources[SystemParameters.DropShadowKey] = false;
        }

        /// <summary>
        /// Non-null while the fatal-error window is open. Further exceptions in that time are
        /// swallowed instead of opening a second window.
        /// </summary>
        private static FatalErrorWindow fatalErrorWindow = null;

        /// <summary>
        /// Shows the fatal-error window for an exception and answers whether it was handled, false
        /// for out-of-memory. The background thread and the auto-move work are paused while the
        /// error window is shown and resumed afterwards, and any failure along the way turns the
        /// result to false.
        /// </summary>
        public async Task<bool> HandleFatalException(Exception exception)
        {
            // Out-of-memory is never handled, so the dispatcher treats it as unhandled.
            if (exception is OutOfMemoryException)
            {
                return false;
            }

            if (fatalErrorWindow != null)
            {
                return true;
            }

            bool handled = true;
            bool exitProgram = false;

            log.Debug($"Got fatal exception and handled by App_OnDispatcherUnhandledException: {exception}");

            // Try to ignore "The parameter is incorrect" exception, which comes from starting a visual effect (Wave.GetVisual() api call)
            if (exception.Message == "The parameter is incorrect")
            {
                log.Warn("Skipping and ignoring exception");
                return true;
            }

            // After ExitProgram the exception is ignored because shutdown is already under way.
            if (Exited)
            {
                return true;
            }

            // Read before suspending, so only a manager that was running gets paused and later
            // resumed.
            var elementManagerThreadRunning = WindowManager.AutoMoveManager?.IsRunning == true;
            var elementManagerThreadSuspended = false;
            var onRunningThreadSuspended = false;

            try
            {
                // onRunningThreadSuspended records success so that Resume is only attempted on a
                // thread this method paused. With no thread, the null-conditional call does
                // nothing and the flag is still set.
                onRunningThread?.Suspend();
                onRunningThreadSuspended = true;
            }
            catch (Exception e)
            {
                log.Error($"Failed to suspend onRunningThread. Exception: {e}");
                log.Fatal(e);
            }

            if (elementManagerThreadRunning)
            {
                try
                {
                    WindowManager.AutoMoveManager.SuspendAll();
                    elementManagerThreadSuspended = true;
                }
                catch (Exception e)
                {
                    log.Error($"Failed to stop AbortPositioningThread. Exception: {e}");
                }
            }

            try
            {
                // It does not matter if it will be closed by us, we want won't to continue working in this state any way
                fatalErrorWindow = new FatalErrorWindow(exception);
                fatalErrorWindow.Topmost = true;
                await WpfHelpers.ShowPopupAsync(fatalErrorWindow);

                // Read before the field is cleared. The exit itself waits until both background
                // workers are resumed.
                exitProgram = fatalErrorWindow.ExitProgramRequested;
                fatalErrorWindow = null;
            }
            catch (Exception e)
            {
                log.Error($"Failed to open fatal error window. Exception: {e}");
                fatalErrorWindow = null;
                handled = false;
            }

            try
            {
                if (onRunningThreadSuspended)
                {
                    onRunningThread?.Resume();
                }
            }
            catch (Exception e)
            {
                log.Error($"Failed to resume onRunningThread. Exception: {e}");
                handled = false;
            }

            if (elementManagerThreadSuspended)
            {
                try 
                {
                    WindowManager.AutoMoveManager.ResumeAll();
                }
                catch (Exception e)
                {
                    log.Error($"Failed to resume elements manager thread. Exception: {e}");
                    handled = false;
                }
            }

            // Exit runs last, after resuming. A suspended OnRunning thread could not finish, and
            // StopMainAppThread waits for it to finish.
            if (exitProgram)
            {
                try
                {
                    ExitProgram();
                }
                catch (Exception e)
                {
                    log.Error($"Failed in ExitProgram(). Error: {e}");
                    handled = false;
                }
            }

            return handled;
        }

        /// <summary>
        /// Marks the dispatcher's unhandled exceptions as handled at once, except out-of-memory,
        /// and then lets HandleFatalException show the error window; when it answers false, the
        /// program ends.
        /// </summary>
        private async void App_OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            e.Handled = !(e.Exception is OutOfMemoryException);
            if (!await HandleFatalException(e.Exception))
            {
                ExitProgram();
            }
        }

        

        /// <summary>
        /// Locking Instance keeps two callers from both seeing no live thread and starting two
        /// OnRunning loops.
        /// </summary>
        private void StartMainAppThread()
        {
            lock (Instance)
            {
                if (onRunningThread == null || !onRunningThread.IsAlive)
                {
                    onRunningThread = new Thread(OnRunning);
                    onRunningThread.Start();
                }
            }            
        }

        /// <summary>
        /// Waits up to 5 seconds for OnRunning to end and interrupts it otherwise, while holding the
        /// WindowManager.Windows lock through SafeLock. The caller must set Exited or IsAppDisabled
        /// first, or the loop never ends by itself.
        /// </summary>
        private void StopMainAppThread()
        {
            if (onRunningThread != null)
            {
                WpfHelpers.SafeLock(WindowManager.Windows, () =>
                {
                    // Checked again inside the lock because another caller may have cleared the
                    // thread in the meantime.
                    if (onRunningThread != null)
                    {
                        bool result = false;
                        if (onRunningThread.IsAlive)
                        {
                            result = Utils.WaitUntil(() => !onRunningThread.IsAlive, 5000);

                            if (!result)
                            {
                                onRunningThread.Interrupt();
                            }
                        }

                        onRunningThread = null;
                    }
                }, 5000, true);
            }
        }
        /// <summary>
        /// Relaunches the executable with ARG_CMD_APP_ADMIN through the shell's runas verb, which
        /// asks for elevation, then exits this instance. It returns true once ExitProgram has run.
        /// Declining elevation or any launch error lands in the catch and returns false with this
        /// instance still running.
        /// </summary>
        public bool RunAdminInstanceAndExitProgram()
        {
            try
            {
                Process process = new Process()
                {
                    StartInfo =
                    {
                        FileName = Environment.ProcessPath,
                        Arguments = ARG_CMD_APP_ADMIN,
                        UseShellExecute = true,
                        Verb = "runas"
                    }
                };

                if (!process.Start())
                {
                    ToastManager.ShowError("Failed to start WindowTop as admin");
                }

                ExitProgram();

                return true;
            }
            catch (Exception e)
            {
                ToastManager.ShowFatalError(e, "Start WindowTop as Admin");
            }

            return false;
        }

        /// <summary>
        /// Queues a dialog and hooks its Closed event, so closing it shows whichever dialog is
        /// next.
        /// </summary>
        private void RegisterStartupDialog(SourceChord.FluentWPF.AcrylicWindow dialog)
        {
            dialog.Closed += (object sender, EventArgs args) =>
            {
                // We show next dialog, if exists, once this dialog is closed
                ShowNextStartupDialog();
            };

            startupDialogs.Add(dialog);
        }

        /// <summary>
        /// Shows the head of the queue and removes it; an empty queue ends the chain. Each dialog's
        /// own Closed event fires later, so every close advances the queue by exactly one.
        /// </summary>
        private void ShowNextStartupDialog()
        {
            if(startupDialogs.Count == 0)
            {
                return;
            }

            startupDialogs[0].Show();
            startupDialogs.RemoveAt(0);
        }

        /// <summary>
        /// Registration order fixes display order: run-as-admin, start-with-Windows, settings
        /// wizard, then the Pro suggestion. Only the first is shown here.
        /// </summary>
        private void SetUpStartupDialogs()
        {
            RegisterRunAsAdminDialogIfNeeded();
            RegisterStartupDialogIfNeeded();
            RegisterWizardDialogIfNeeded();
            RegisterSuggestProVerIfNeeded();
            ShowNextStartupDialog();

            void RegisterStartupDialogIfNeeded()
            {
                // Only installed copies are offered start-with-Windows, and only when running
                // elevated or under the UWP manager.
                if (!AppManager.IsInstalled)
                {
                    return;
                }

                if (!AppManager.IsAdministrator && !(AppManager is UwpAppManager))
                {
                    return;
                }

                if (!AppManager.IsStartWithWindows && Settings.Values.General.AskForStartWithWindows)
                {
                    var startWithWindowsDialog = new YesNoDialog()
                    {
                        Message =
                        {
                            Text = Unclassified.TxLib.Tx.T("Would you like WindowTop to start with Windows")
                        }
                    };

                    startWithWindowsDialog.DontShowCheckBox.Visibility = Visibility.Visible;
                    // The don't-show box starts checked, so by default either answer stops the
                    // question from coming back.
                    startWithWindowsDialog.DontShowCheckBox.IsChecked = true;
                    
                    startWithWindowsDialog.OnYesEvent += (object sender, EventArgs args) =>
                    {
                        // IsChecked is nullable. Only an explicit true stops the question; null or
                        // false keeps asking.
                        Settings.Values.General.AskForStartWithWindows = 
                            startWithWindowsDialog.DontShowCheckBox.IsChecked != true;
                        AppManager.ConfigureStartWithWindows(true, Settings.Values.General.IsRunAsAdmin);
                    };
                    startWithWindowsDialog.OnNoEvent += (object sender, EventArgs args) =>
                    {
                        Settings.Values.General.AskForStartWithWindows = 
                            startWithWindowsDialog.DontShowCheckBox.IsChecked != true;
                    };

                    RegisterStartupDialog(startWithWindowsDialog);
                }
            }

            void RegisterWizardDialogIfNeeded()
            {
                if (Settings.Values.General.ShowSettingsWizard)
                {
                    settingsWizardWindow = new SettingsWizardWindow();
                    // Cleared on close so the field never holds a closed window.
                    settingsWizardWindow.Closed += (object sender, EventArgs args) => settingsWizardWindow = null;
                    RegisterStartupDialog(settingsWizardWindow);
                }
            }

            void RegisterSuggestProVerIfNeeded()
            {
                // Suggested only to unactivated users who will not see the trial-expired dialog
                // instead.
                if (!ActivationManager.IsActivated && !Settings.Values.Activation.ShowTrialExpiredDialog)
                {
                    if (Settings.Values.Activation.ShowSuggestProVerDialog)
                    {
                        // Creates the dialog without showing it, so the queue decides when it
                        // appears.
                        OpenSuggestProVerDialog(false);
                        RegisterStartupDialog(suggestProVerDialog);
                    }
                }
            }

            void RegisterRunAsAdminDialogIfNeeded()
            {
                if (AppManager.IsStartAsAdminSupported && Settings.Values.General.IsRunAsAdmin
                    && !AppManager.IsAdministrator && Settings.Values.General.AskForRunAsAdmin)
                {
                    // The callback receives the user's answer and whether to keep asking. Yes
                    // relaunches elevated and records IsRunAsAdmin only if that launch went ahead;
                    // No turns elevated running off.
                    var runAsAdminDialog = YesNoDialog.AskRunAsAdminDialog((isUserChooseYes, showSuggestion) =>
                    {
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

                    RegisterStartupDialog(runAsAdminDialog);
                }
            }
        }

        /// <summary>
        /// Background loop that ticks about every 10 ms until Exited or IsAppDisabled is set, and
        /// each pass runs WindowManager.Process. Exceptions are logged and the loop continues, so
        /// one failed pass does not end the thread.
        /// </summary>
        public void OnRunning()
        {
            while (!Exited && !IsAppDisabled)
            {
                Thread.Sleep(10);
                
                try
                {
                    // We dont want to check activation server state for every aspect that might being changed in trial mode
                    // We want to check only every once in a while
                    if (ActivationManager.IsTrialMode)
                    {
                        if (ActivationManager.IsActivated)
                        {
                            // The null-conditional makes a missing stopwatch skip the check, so at
                            // most one re-check runs per hour of stopwatch time.
                            if (watch_Check30DaysTrial?.Elapsed.Hours >= 1) // 1 hour
                            {
                                log.Info("Checking activation state");
                                // A true result means the trial state changed, and it goes through
                                // HandleActivationState as a change.
                                if (ActivationManager.UpdateTrailMode())
                                {
                                    // Update trial status is sent to activation state change with a message
                                    HandleActivationState(true);
                                }

                                watch_Check30DaysTrial.Restart();
                            }
                        }
                    }

                    WindowManager.Process();
                }
                catch (Exception e)
                {
                    log.Fatal(e);
                }
            }
        }

        /// <summary>
        /// Chooses the UWP or desktop manager from how the process is hosted, and every later
        /// startup step uses this choice.
        /// </summary>
        private static void LoadAppManager(StartupEventArgs startupEventArgs)
        {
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
                // Only the UWP manager gets this subscription. HandleActivationState treats a null
                // OnActivationStateChanged as the other case and runs the hourly trial stopwatch
                // itself.
                ActivationManager.OnActivationStateChanged += (bool isActivationChanged) =>
                    HandleActivationState(isActivationChanged); 
            }
            else
            {
                log.Info("Loading the DesktopActivationManager");
                ActivationManager = new DesktopActivationManager();
            }
        }

        /// <summary>
        /// Reuses the open settings window and switches it to the requested page. A new window
        /// opens on that page and returns before the activation step below.
        /// </summary>
        public void OpenSettingsWindow(string settingsPage = "GettingStartedView")
        {
            if (settingsWindow == null || settingsWindow.IsClosed)
            {
                settingsWindow = new SettingsWindow(settingsPage);
                settingsWindow.Show();
                return;
            }
            else
            {
                settingsWindow.SelectPageItem(settingsPage);
                settingsWindow.Show();
            }

            // Brings an existing but inactive window to the front.
            if (!settingsWindow.IsActive)
            {
                settingsWindow.Activate();
            }
        }

        /// <summary>
        /// Keeps at most one Pro suggestion dialog, and a second request activates the existing
        /// one. With showDialog false it is only created, for the startup queue.
        /// </summary>
        public void OpenSuggestProVerDialog(bool showDialog = true)
        {
            if(suggestProVerDialog == null)
            {
                suggestProVerDialog = new SuggestProVerDialog();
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
        /// Does nothing when no window is open; otherwise it closes the window and drops the
        /// reference, so OpenSettingsWindow creates a fresh one.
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

        /// <summary>
        /// Stops the elements checking thread and unloads the hotkeys
        /// </summary>
        public void DisableProgram()
        {
            // Repeated calls do nothing.
            if (IsAppDisabled)
            {
                log.Info("The program is already disabled");
                return;
            }

            log.Info("Disabling the program");
            // Set before StopMainAppThread so OnRunning's loop condition fails and the thread can
            // end within the wait.
            IsAppDisabled = true;
            StopMainAppThread();
            WindowManager.OnProgramDisabled();
            HotKeyManager.UnloadHotKeys();
        }

        /// <summary>
        /// Starts the elements checking thread and loads the hotkeys
        /// </summary>
        public void EnableProgram()
        {
            if (!IsAppDisabled)
            {
                log.Info("The program is already enabled");
                return;
            }

            log.Info("Enabling the program");
            // Cleared before StartMainAppThread; otherwise the new thread's loop would exit at
            // once.
            IsAppDisabled = false;
            StartMainAppThread();
            WindowManager.OnProgramEnabled();
            HotKeyManager.LoadHotKeys(true);
        }

        /// <summary>
        /// Stops the elements manager thread, clears the windows, hides the tray icon and shuts down
        /// </summary>
        public void ExitProgram()
        {
            log.Info("Exit program event");
            // Set first so OnRunning, the startup activation wait and HandleFatalException all
            // stop before the teardown below.
            Exited = true;

            if (WindowManager.AutoMoveManager?.IsRunning ?? false)
            {
                // The auto-move positioning thread is aborted before the main loop is stopped and
                // the windows are cleared.
                WindowManager.AutoMoveManager.AbortPositioningThread();
            }

            lock (WindowManager.Windows)
            {
                StopMainAppThread();

                WindowManager.ClearAllWindows();
                TrayManager.HideTrayIcon();

                App.Instance.Shutdown();
            }
        }

        /// <summary>
        /// Resolves the system choice from the UI culture's two-letter code. For example, de-AT
        /// gives de and so German, while an unlisted language such as es falls back to English;
        /// explicit choices pass straight through. With save true, the resolved value replaces the
        /// system choice in settings before SetLanguage runs; with save false the setting keeps it.
        /// </summary>
        public void SetDefinedLanguage(bool save = true)
        {
            Settings.GeneralType.LanguageType language = Settings.Values.General.Language;

            if (language == Settings.GeneralType.LanguageType.system)
            {
                switch (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
                {
                    case "zh":
                        language = Settings.GeneralType.LanguageType.Chinese;
                        break;

                    case "de":
                        language = Settings.GeneralType.LanguageType.German;
                        break;

                    case "fr":
                        language = Settings.GeneralType.LanguageType.French;
                        break;

                    case "pt":
                        language = Settings.GeneralType.LanguageType.Portuguese;
                        break;

                    default:
                        language = Settings.GeneralType.LanguageType.English;
                        break;
                }

                if (save)
                {
                    Settings.Values.General.Language = language;
                }
            }

            var definedLanguage = Settings.Values.General.Language;
            SetLanguage(language);
            if (!save)
            {
                Settings.Values.General.Language = definedLanguage;
            }
        }

        /// <summary>
        /// Maps the language to a culture name, such as Portuguese to pt-BR and anything unlisted
        /// to en. It applies that culture to the translation library and the calling thread, stores
        /// the language in settings, and can announce the change in a toast.
        /// </summary>
        public void SetLanguage(Settings.GeneralType.LanguageType language, bool showNotification = false)
        {
            string culture = null;

            switch (language)
            {
                case Settings.GeneralType.LanguageType.Chinese:
                    culture = "zh-cn";
                    break;

                case Settings.GeneralType.LanguageType.German:
                    culture = "de";
                    break;

                case Settings.GeneralType.LanguageType.Portuguese:
                    culture = "pt-BR";
                    break;

                case Settings.GeneralType.LanguageType.French:
                    culture = "fr";
                    break;

                default:
                    culture = "en";
                    break;
            }

            Unclassified.TxLib.Tx.SetCulture(culture);

            var cultureInfo = CultureInfo.GetCultureInfo(culture);
            // Only the calling thread's culture changes; OnStartup calls this on the UI thread.
            Thread.CurrentThread.CurrentCulture = cultureInfo;
            Thread.CurrentThread.CurrentUICulture = cultureInfo;

            Settings.Values.General.Language = language;

            if (showNotification)
            {
                ToastManager.Show(NotificationType.Information, 
                    Unclassified.TxLib.Tx.T("Language changed"), 
                    $"{Unclassified.TxLib.Tx.T("The language changed to")} {language}");
            }
        }

        /// <summary>
        /// Chooses the message for a failed or timed-out activation load, on the UI thread. If free
        /// or trial mode exists, the program continues, with an error when nothing usable is cached
        /// and a warning when the cache says activated or trial. Otherwise only a cached activated
        /// or trial license lets it continue; else an error toast carries ExitProgram as its
        /// action.
        /// </summary>
        private void HandleActivationLoadFailure(string error = null)
        {
            WpfHelpers.EnsureRunInUiThread(() =>
            {
                if (ActivationManager.IsFreeModeAllowed || ActivationManager.IsTrialModeAvailable)
                {
                    if (!ActivationManager.IsLicenseCached || (!ActivationManager.IsActivated && !ActivationManager.IsTrialMode))
                    {
                        ToastManager.ShowError(
                            Unclassified.TxLib.Tx.T("Failed to load activation information_ The program will continue to run with limited functionality"));
                        return;
                    }

                    if (ActivationManager.IsActivated || ActivationManager.IsTrialMode)
                    {
                        ToastManager.ShowWarning(Unclassified.TxLib.Tx.T("Failed to load the activation information_ Assuming that the program is already activated"));
                        return;
                    }
                }
                else
                {
                    if (ActivationManager.IsLicenseCached)
                    {
                        if (ActivationManager.IsActivated || ActivationManager.IsTrialMode)
                        {
                            ToastManager.ShowWarning(
                                Unclassified.TxLib.Tx.T("Failed to load the activation information_ Assuming that the program is already activated"));
                            return;
                        }
                    }

                    // ExitProgram is passed as the toast's action, with a 15-second duration.
                    ToastManager.ShowError(
                        Unclassified.TxLib.Tx.T("Failed to load the activation information_ The program cant run without it"), null,
                        ExitProgram, TimeSpan.FromSeconds(15));
                }
            });
        }

        /// <summary>
        /// Updates the trial stopwatch and tells the user about the license state, on the UI
        /// thread. isActivationStateChanged controls the change toasts and the WindowManager
        /// refresh. activationChangedByUser replaces the automatic notices with a short note about
        /// the new state.
        /// </summary>
        public void HandleActivationState(bool isActivationStateChanged, bool activationChangedByUser = false)
        {
            // Work in UI thread as we need to change our UI
            WpfHelpers.EnsureRunInUiThread(() =>
            {
                if (!ActivationManager.IsActivated)
                {
                    // Without a license the hourly trial re-check has nothing to do, so its clock
                    // stops.
                    if (watch_Check30DaysTrial != null)
                    {
                        if (watch_Check30DaysTrial.IsRunning)
                        {
                            watch_Check30DaysTrial.Stop();
                        }
                    }

                    if (!activationChangedByUser)
                    {
                        // The expired dialog opens only with no trial left, the setting on and no
                        // instance already open. Its Closed handler clears the field, which allows
                        // a later one.
                        if (!ActivationManager.IsTrialModeAvailable && Settings.Values.Activation.ShowTrialExpiredDialog && 
                            (trialExpiredMessage == null))
                        {
                            trialExpiredMessage = new TrialExpiredMessage();

                            trialExpiredMessage.Closed += (object sender, EventArgs args) => trialExpiredMessage = null;

                            trialExpiredMessage.Show();
                        }

                        if (isActivationStateChanged)
                        {
                            // If the design state was changed we notify the user about that
                            ToastManager.Show(NotificationType.Error, 
                                Unclassified.TxLib.Tx.T("WindowTop 30 days trial expired"),
                                Unclassified.TxLib.Tx.T("_30_DAYS_TRIAL_EXPIRED_NOTIFICATION_MESSAGE_"),
                                TimeSpan.FromSeconds(20), "", () => OpenSettingsWindow("LicenseView"));
                        }
                    }
                    else
                    {
                        ToastManager.ShowNotification(Unclassified.TxLib.Tx.T("WindowTop is now deactivated and will no run with limited functionality"),
                            AppName);
                    }
                }
                else if (ActivationManager.IsTrialMode)
                {
                    // Start the trial checker if not trial activation manager
                    if (ActivationManager.OnActivationStateChanged == null)
                    {
                        // The local stopwatch drives the hourly trial re-check. It is created, or
                        // resumed without resetting its elapsed time.
                        if (watch_Check30DaysTrial == null)
                        {
                            watch_Check30DaysTrial = Stopwatch.StartNew();
                        }
                        else if (!watch_Check30DaysTrial.IsRunning)
                        {
                            watch_Check30DaysTrial.Start();
                        }
                    }

                    if (AdsManager.AdsEnabled)
                    {
                        AdsManager.DisableAds();
                        ActivationManager.NotifyAdsEnabled(false);
                    }

                    if (!activationChangedByUser)
                    {
                        if (isActivationStateChanged)
                        {
                            ToastManager.Show(NotificationType.Success, 
                                Unclassified.TxLib.Tx.T("_30 days trial started"),
                                Unclassified.TxLib.Tx.T("_30_DAYS_TRIAL_STARTED_NOTIFICATION_MESSAGE_"),
                                TimeSpan.FromSeconds(15));
                        }
                    }
                    else
                    {
                        // DaysLeft fills the placeholder in the translated text.
                        ToastManager.ShowNotification(string.Format(
                            $"{Unclassified.TxLib.Tx.T("_DEACTIVATED_BUT_RUNNING_AS_TRIAL_MODE_")}", ActivationManager.DaysLeft),
                            AppName, null, null, TimeSpan.FromSeconds(15));
                    }
                }
                else  // We are activated
                {
                    // Full activation ends the local trial re-check when no manager event is
                    // wired.
                    if (ActivationManager.OnActivationStateChanged == null && 
                        watch_Check30DaysTrial != null && watch_Check30DaysTrial.IsRunning)
                    {
                        watch_Check30DaysTrial.Stop();
                    }

                    if (!ActivationManager.IsAdsMode && AdsManager.AdsEnabled)
                    {
                        AdsManager.DisableAds();
                        ActivationManager.NotifyAdsEnabled(false);
                    }

                    if (isActivationStateChanged)
                    {
                        // The success message depends on how activation happened: ads mode, or the
                        // desktop or UWP manager.
                        if (!ActivationManager.IsAdsMode)
                        {
                            if (AppManager is DesktopAppManager)
                            {
                                ToastManager.Show(NotificationType.Success, 
                                    Unclassified.TxLib.Tx.T("WindowTop is activated!"),
                                    Unclassified.TxLib.Tx.T("WindowTop has been successfully activated by the product key"));
                            }
                            else if (AppManager is UwpAppManager)
                            {
                                ToastManager.Show(NotificationType.Success, 
                                    Unclassified.TxLib.Tx.T("WindowTop is activated!"),
                                    Unclassified.TxLib.Tx.T("WindowTop has been successfully activated by Microsoft Store"));
                            }
                        }
                        else
                        {
                            ToastManager.Show(NotificationType.Success, 
                                Unclassified.TxLib.Tx.T("WindowTop full functionality is unlocked!"),
                                Unclassified.TxLib.Tx.T("WindowTop full functionality is unlocked by enabling advertisements"));
                        }
                    }
                }

                if (isActivationStateChanged)
                {
                    // WindowManager is only refreshed when the state actually changed.
                    WindowManager.OnActivationStateChanged();   
                }
            });           
        }

        /// <summary>
        /// Gatekeeper for Pro settings. Activated users, and turning a feature off, are always
        /// allowed. Turning one on without activation is refused, and a warning toast is shown only
        /// if none is already up.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "RedundantIfElseBlock")]
        public bool ConfigureProFeatureAllowed(bool newFeatureState)
        {
            if (ActivationManager.IsActivated)
            {
                return true;
            }
            else
            {
                // Allow enabling if user wants to enable
                if (!newFeatureState)
                {
                    return true;
                }
            }

            if (showingFreeLimitationNote)
            {
                return false;
            }
            
            // The flag is cleared by the callback passed to ShowWarning.
            showingFreeLimitationNote = true;
            ToastManager.ShowWarning(Unclassified.TxLib.Tx.T("The following configuration is not saved and is available only in WindowTop Pro"),
                                     null, () => showingFreeLimitationNote = false);

            return false;
        }
    }
}
