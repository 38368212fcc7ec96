/*
 * Implements the app-manager contract for the packaged build: start-with-Windows through a named
 * StartupTask, Store update checks and installs, per-user placement of the hook DLL, and Store
 * rating prompts. The startup task, the started-by flag and the version are each looked up on
 * first read and cached in fields. CheckForUpdatesAsync must run before InstallUpdatesAsync,
 * because it fills the updates list that the install reads and the install throws without it. The
 * install starts a hidden PowerShell watcher that relaunches the app once the package changes, and
 * kills that watcher if the install does not complete.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using WindowTop.Helpers;
using System.Diagnostics;
using System.Windows;
using Windows.ApplicationModel;
using Windows.Services.Store;
using Windows.ApplicationModel.Core;
using Windows.ApplicationModel.Store;
using ModernWpf.Controls;
using Windows.Storage;
using Unclassified.TxLib;

namespace WindowTop.Managers.AppManagers;

public class UwpAppManager : IAppManager
{
    private static readonly AppLogger log = new();
    private readonly StartupEventArgs startupEventArgs;
    /// <summary>
    /// Stays null after a failed lookup, so each later call to GetStartupTask tries the lookup
    /// again.
    /// </summary>
    private StartupTask? _startupTask;
    /// <summary>
    /// Nullable so the argument check runs only on first read and is then reused.
    /// </summary>
    private bool? isStartedByUserOrSystem;
    private string? appVersion;
    private readonly string currentUserName;
    /// <summary>
    /// Set by CheckForUpdatesAsync and consumed by InstallUpdatesAsync; null until a Store query
    /// succeeds.
    /// </summary>
    private IReadOnlyList<StorePackageUpdate>? updates;
    /// <summary>
    /// Hidden PowerShell watcher started by InstallUpdatesAsync; it stays alive only when the
    /// update completes.
    /// </summary>
    private Process? startAfterUpdateProcess;

    public bool IsInstalled => true;
    public bool IsStartWithWindows => GetIsStartWithWindows();
    /// <summary>
    /// False here matches SetStartWithWindowsAsAdmin, which throws, so callers must check this flag
    /// first.
    /// </summary>
    public bool IsStartAsAdminSupported => false;
    public bool IsAdministrator => false;
    public bool IsStartedByUserOrSystem => GetIsStartedByUserOrSystem();
    public bool IsStartedBySystem => false;
    public string AppVersion => GetAppVersion();
    /// <summary>
    /// Null before the first successful check; afterwards either the marker "latest" or the current
    /// package version.
    /// </summary>
    public string LastVersion { get; private set; }
    public string TempFolder => ApplicationData.Current.TemporaryFolder.Path;
    public bool SupportSelfUpdate => true;

    public UwpAppManager(StartupEventArgs startupEventArgs)
    {
        this.startupEventArgs = startupEventArgs;
        // The null-forgiving operator assumes the helper returns a name for the current process.
        currentUserName = Win32Wrapper.GetProcessUser(Process.GetCurrentProcess())!;
    }

    private StartupTask? GetStartupTask()
    {
        if (_startupTask != null)
            return _startupTask;

        // Blocks the calling thread on the WinRT async lookup so the getter can stay synchronous.
        _startupTask = StartupTask.GetAsync("WindowTopStartupTask").GetAwaiter().GetResult();

        if (_startupTask == null)
            log.Error("Failed to get StartupTask object");

        return _startupTask;
    }

    private bool GetIsStartWithWindows()
    {
        var task = GetStartupTask();

        if (task == null)
            return false;

        // Both the user-enabled and the policy-enabled states count as on; every other state reads
        // as off.
        return task.State == StartupTaskState.Enabled ||
               task.State == StartupTaskState.EnabledByPolicy;
    }

    private bool GetIsStartedByUserOrSystem()
    {
        // A launch with no command-line arguments counts as started by the user or the system.
        isStartedByUserOrSystem ??= startupEventArgs.Args.Length == 0;

        return isStartedByUserOrSystem.Value;
    }

    private string GetAppVersion()
    {
        return appVersion ??= UwpHelpers.GetCurrentPackageVersion();
    }

    public bool IsAppAlreadyRunning()
    {
        // With multiple instances allowed, the check is skipped and startup always goes on.
        if (Settings.Values.General.AllowMultiInstances)
            return false;

        // The running process is itself in the list, so more than one match means another instance
        // exists.
        return Process.GetProcessesByName(App.AppName).Length > 1;
    }

    public bool ConfigureStartWithWindows(bool enable, bool startAsAdmin)
    {
        var task = GetStartupTask();

        if (task == null)
        {
            log.Error("Failed to ConfigureStartWithWindows() because the StartupTask object is null");
            return false;
        }

        if (enable)
        {
            // The request returns the task's state afterwards, so only an enabled or
            // policy-enabled result reports success.
            var state = task?.RequestEnableAsync().GetAwaiter().GetResult();

            return state == StartupTaskState.Enabled ||
                   state == StartupTaskState.EnabledByPolicy;
        }
        else
        {
            // Disabling is synchronous and reports success without reading the state back.
            task!.Disable();
            return true;
        }
    }

    public bool SetStartWithWindowsAsAdmin(bool enable)
    {
        // This feature is not supported for UWP apps.
        throw new NotImplementedException("This function should not be called in the UWP implementation");
    }

    /// <summary>
    /// Returns true when updates exist, false when there are none, and null when the store context
    /// is missing or the Store query throws.
    /// </summary>
    public async Task<bool?> CheckForUpdatesAsync(Window ownerWindow, bool showError = true)
    {
        try
        {
            var context = UwpStoreContextManager.GetStoreContextForApp(ownerWindow);

            if (context == null)
            {
                log.Error("Failed to check for updates. store context returned as null");

                if (showError)
                    App.ToastManager.ShowError(log.LastLog);

                return null;
            }

            try
            {
                // Get app and optional store package updates.
                updates = await context.GetAppAndOptionalStorePackageUpdatesAsync();
            } 
            catch (Exception ex)
            {
                if (showError)
                    App.ToastManager.ShowFatalError(ex, "Check for updates");

                return null;
            }

            // The check time is recorded only after the query succeeds, in invariant culture so it
            // parses the same way under any locale.
            Settings.Values.General.Updates.LastUpdateCheckTime = DateTime.Now.ToString(CultureInfo.InvariantCulture);

            if (updates.Count > 0)
            {
                // No version number is available from the update list, so a fixed marker stands in
                // for the newer version.
                LastVersion = "latest";
                return true;
            }

            LastVersion = AppVersion;
            return false;  // No updates available
        }
        catch (Exception ex)
        {
            log.Error(ex);
            return false;
        }
    }

    public async Task<bool?> InstallUpdatesAsync(Window ownerWindow, bool silentInstall, bool showError)
    {
        try
        {
            // Calling install before a successful check lands here and falls into the outer catch,
            // which returns null.
            if (updates == null)
                throw new InvalidOperationException("Method called while updates=null");

            var context = UwpStoreContextManager.GetStoreContextForApp(ownerWindow);

            if (context == null)
                return false;

            var package = Windows.ApplicationModel.Package.Current;
            var id = package.Id;

            startAfterUpdateProcess = new Process();
            startAfterUpdateProcess.StartInfo.FileName = "powershell.exe";
            // The script snapshots the package by name, polls every second until a package with
            // that name exists and no longer matches the snapshot, waits four more seconds, then
            // launches the app through explorer's apps folder.
            startAfterUpdateProcess!.StartInfo.Arguments =
                    $"$p1 = Get-AppxPackage -Name '{id.Name}';" +
                     "while (1) {" +
                    $"$p2 = Get-AppxPackage -Name '{id.Name}';" +
                     "if (($p2 -and (-Not ($p2 -like $p1)))) {break;} " +
                     "Start-Sleep -s 1;}; " +
                     "Start-Sleep -s 4;" +
                    $"Start-Process -FilePath explorer.exe -ArgumentList shell:appsFolder\\{id.FamilyName}!App";

            startAfterUpdateProcess.StartInfo.UseShellExecute = false;
            startAfterUpdateProcess.StartInfo.CreateNoWindow = true;

            startAfterUpdateProcess.Start();

            // On dispatcher shutdown the handler kills the watcher only once App.Exited is set.
            App.Instance.Dispatcher.ShutdownStarted += KillStartAfterUpdateProcessHandler;

            // Silent mode requires both the caller's request and the context's permission;
            // otherwise the install shows the Store dialog.
            var useSilentDownload = context.CanSilentlyDownloadStorePackageUpdates && silentInstall;
            var installOperation = useSilentDownload ?
                context.TrySilentDownloadAndInstallStorePackageUpdatesAsync(updates) :
                context.RequestDownloadAndInstallStorePackageUpdatesAsync(updates);

            bool started = true;
            bool isCanceled = false;
            // Acts only on the first progress report: it shows the restart notice unless that
            // report is Canceled, in which case it records the cancellation.
            Windows.Foundation.AsyncOperationProgressHandler<StorePackageUpdateResult, StorePackageUpdateStatus> progressHandler = (info, progressInfo) =>
            {
                if (started)
                {
                    if (progressInfo.PackageUpdateState != StorePackageUpdateState.Canceled)
                        App.ToastManager.ShowNotification(Tx.T("WindowTop is updating and will soon restart"), "WindowTop");
                    else
                        isCanceled = true;

                    started = false;
                }
            };
            installOperation.Progress += progressHandler;

            Exception? exception = null;
            StorePackageUpdateResult? result = null;
            try
            {
                // A thrown install is logged and, in silent mode, retried once without silent
                // mode.
                result = await installOperation.AsTask();
            } 
            catch (Exception ex)
            {
                log.Error(ex);

                if (showError)
                    App.ToastManager.ShowWarning("There was an error in updating WindowTop. Error: " + ex.Message);

                exception = ex;

                // If using silent update, it might fail because permission is missing.
                // continue below and try non-silent update.
                if (useSilentDownload)
                {
                    log.Info("Trying again to update using non silent mode");

                    installOperation = context.RequestDownloadAndInstallStorePackageUpdatesAsync(updates);
                    installOperation.Progress += progressHandler;
                    // Clearing the flag keeps the handler silent during the retry, so a
                    // cancellation there is judged only by the result's overall state.
                    started = false;

                    try
                    {
                        result = await installOperation.AsTask();
                    } 
                    catch (Exception installError)
                    {
                        if (showError)
                            App.ToastManager.ShowWarning("There was an error in updating WindowTop. Error: " + installError.Message);

                        exception = installError;
                    }
                }
            }

            // On completion the watcher is left running so it can relaunch the updated app.
            if (result?.OverallState == StorePackageUpdateState.Completed)
                return true;

            // For every other outcome the shutdown hook is removed and the watcher is killed at
            // once.
            App.Instance.Dispatcher.ShutdownStarted -= KillStartAfterUpdateProcessHandler;

            KillRestartProcess(true);

            // A null result means the last attempt threw, so the stored exception is the only
            // detail logged.
            if (result == null)
            {
                log.Error($"{Tx.T("Failed to update the app")} Exception: {exception}");

                if (showError)
                    App.ToastManager.ShowError(log.LastLog);
                return null;
            }

            // Check packages in result to determine whether install was successful.
            if (isCanceled || result.OverallState == StorePackageUpdateState.Canceled)
                return false;

            string? errorMsg = null;
            // Overall states not listed here leave errorMsg null, so the method goes on to the
            // final return true.
            switch (result.OverallState)
            {
                case StorePackageUpdateState.ErrorLowBattery:
                    errorMsg = Tx.T("The download or installation of the package updates did not succeed because the device does not have enough battery power");
                    break;
                case StorePackageUpdateState.ErrorWiFiRecommended:
                    errorMsg = Tx.T("The download did not succeed because a WiFi connection is recommended to download the package updates");
                    break;
                case StorePackageUpdateState.ErrorWiFiRequired:
                    errorMsg = Tx.T("The download did not succeed because a WiFi connection is required to download the package updates");
                    break;
                case StorePackageUpdateState.OtherError:
                    errorMsg = Tx.T("An unknown error occurred");
                    break;
            }

            if (errorMsg != null)
            {
                log.Error(Tx.T("Failed to update WindowTop_ Reason_") + " " + errorMsg);

                if (showError)
                    App.ToastManager.ShowError(log.LastLog);

                // Null tells the caller the update failed for a known reason that was already
                // logged and shown.
                return null;
            }

            return true;
        }
        catch (Exception ex)
        {
            log.Error(ex);
            return null;
        }
    }

    public void OpenDownloadPage()
    {
        Process.Start(new ProcessStartInfo("ms-windows-store://pdp/?ProductId=YOUR_STORE_PRODUCT_ID") { UseShellExecute = true });
    }

    /// <summary>
    /// With force the watcher is always killed; without it, only after the app has exited. Kill
    /// errors, such as the process having already ended, are ignored.
    /// </summary>
    private void KillRestartProcess(bool force)
    {
        if (App.Exited || force)
        {
            try
            {
                startAfterUpdateProcess!.Kill();
            }
            catch (Exception)
            {
            }
        }
    }

    private void KillStartAfterUpdateProcessHandler(object? sender, EventArgs e)
    {
        KillRestartProcess(false);
    }

    public void ConfigurePathsEnvironments()
    {
        // The per-user copy of the hook DLL lives in a dlls subfolder of the package's local data
        // folder.
        string localFolder = Path.Combine(ApplicationData.Current.LocalFolder.Path, "dlls");

        // The source DLL sits in a ShrinkInteractHook folder one level above the app's base
        // directory.
        var appDllFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "ShrinkInteractHook", "ShrinkInteractHook.dll");
        var userAppDll = Path.Combine(localFolder, "ShrinkInteractHook.dll");

        // Three cases: no folder means create it and copy; folder without the file means copy; a
        // file whose content differs from the source means delete and copy again.
        if (!Directory.Exists(localFolder))
        {
            log.Info("Installing dlls in UWP LocalFolder of the current user");
            Directory.CreateDirectory(localFolder);

            log.Info("Coping the ShrinkInteractHook.dll to " + userAppDll);
            File.Copy(appDllFolder, userAppDll);
        }
        else
        {
            if (!File.Exists(userAppDll))
            {
                log.Info(userAppDll + " Not found, coping this file to " + userAppDll);
                File.Copy(appDllFolder, userAppDll);
            }
            else if (!Utils.FilesAreEqual(userAppDll, appDllFolder))
            {
                log.Info("The dll " + userAppDll + " is not updated. Updating it now");

                try
                {
                    // A failed delete is only logged; the copy below still runs and throws if the
                    // old file remains, since it does not overwrite.
                    File.Delete(userAppDll);
                }
                catch (Exception ex)
                {
                    log.Error("Failed to delete " + userAppDll + ". Exception: " + ex.Message);
                }

                File.Copy(appDllFolder, userAppDll);
            }
        }

        // add localFolder to the path so Windows can see the dlls in the localFolder
        log.Info("Adding dll folder as " + localFolder);
        // Adds the folder to the process DLL search path so later loads can resolve the hook DLL
        // from there.
        Win32Native.AddDllDirectory(localFolder);
    }

    public async Task<bool> RequestRateAppAsync(Window ownerWindow)
    {
        // The Store rating dialog is parented to the given window through its store context.
        var rateAndReviewResult = await UwpStoreContextManager.GetStoreContextForApp(ownerWindow).RequestRateAndReviewAppAsync();

        // Only a Succeeded status counts; any other status returns false.
        return rateAndReviewResult.Status == StoreRateAndReviewStatus.Succeeded;
    }
}
