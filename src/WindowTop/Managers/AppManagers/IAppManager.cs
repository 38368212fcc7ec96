/*
 * Declares the app manager contract: state queries for installation, start with Windows, admin
 * rights, how the process was started, versions and the temp folder, plus calls to detect a
 * running instance, configure start with Windows, check for and install updates, open the
 * download page, set up the library paths and ask the user to rate the app.
 */
namespace WindowTop.Managers.AppManagers
{
    public interface IAppManager
    {
        bool IsInstalled { get; }
        bool IsStartWithWindows { get; }
        bool IsStartAsAdminSupported { get; }
        bool IsAdministrator { get; }
        bool IsStartedByUserOrSystem { get; }
        bool IsStartedBySystem { get; }
        string AppVersion { get; }
        string LastVersion { get; }
        string TempFolder { get; }
        bool SupportSelfUpdate { get; }
        bool IsAppAlreadyRunning();
        bool ConfigureStartWithWindows(bool enable, bool startAsAdmin);
        bool SetStartWithWindowsAsAdmin(bool enable);
        /// <summary>
        /// The nullable result allows a third outcome besides true and false.
        /// </summary>
        System.Threading.Tasks.Task<bool?> CheckForUpdatesAsync(System.Windows.Window ownerWindow, bool showError = true);
        System.Threading.Tasks.Task<bool?> InstallUpdatesAsync(System.Windows.Window ownerWindow, bool silentInstall, bool showError);
        void OpenDownloadPage();
        void ConfigurePathsEnvironments();
        /// <summary>
        /// Unlike the update calls, this returns a plain bool, so there is no null outcome.
        /// </summary>
        System.Threading.Tasks.Task<bool> RequestRateAppAsync(System.Windows.Window ownerWindow = null);
    }
}
