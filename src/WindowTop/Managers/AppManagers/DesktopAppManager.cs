/*
 * Holds the app's installation and startup state behind the app manager interface: the boolean
 * and text members each forward to a lazily cached probe (installed or portable, admin, launch
 * arguments, registry, version, temp folder). ConfigureStartWithWindows combines a per-user Run
 * registry value with an elevated scheduled logon task to turn start-with-Windows on or off, then writes the
 * outcome to settings. CheckForUpdatesAsync reads an RSS feed, compares the first eligible title
 * with the entry assembly version, and leaves any newer version in LastVersion. The remaining
 * public members open external pages or add the lib folder to the PATH.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.XPath;

using Microsoft.Win32;

using Notifications.Wpf;

using Unclassified.TxLib;

using Windows.System;

using WindowTop.Helpers;

using wpf = System.Windows;

namespace WindowTop.Managers.AppManagers
{
	/// <summary>
	/// Each interface member reads one probe, so callers receive install, admin or launch state
	/// through IsInstalled, IsAdministrator, IsStartedBySystem and the other members.
	/// </summary>
	public class DesktopAppManager : IAppManager
	{
		/// <summary>
		/// The create and delete schtasks commands both pass this name to /tn, so they must match
		/// exactly or deleting will miss the task that was created.
		/// </summary>
		private const string TaskNameStartupAdmin = "Run WindowTop as Admin on startup";
		/// <summary>
		/// Opened under HKEY_CURRENT_USER, so the startup entry applies only to the current user.
		/// </summary>
		private const string RunKeyPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";

		private static readonly AppLogger Log = new AppLogger();

		private string message;
		/// <summary>
		/// These nullable caches stay null until first read and are then fixed for the process
		/// lifetime; only ConfigureStartWithWindows overwrites startWithWindows afterwards.
		/// </summary>
		private bool? isInstalled;
		private bool? startWithWindows;
		private bool? isAdmin;
		private bool? isStartedNormally;
		private bool? isRunBySchTasks;
		private string tempFolder;
		private string versionText;
		private readonly string processOwner;
		private readonly wpf::StartupEventArgs startupArgs;

		public bool IsInstalled
		{
			get { return GetIsInstalled(); }
		}

		public bool IsStartWithWindows
		{
			get { return GetStartWithWindows(); }
		}

		public bool IsStartAsAdminSupported
		{
			get { return true; }
		}

		public bool IsAdministrator
		{
			get { return GetIsAdmin(); }
		}

		public bool IsStartedByUserOrSystem
		{
			get { return GetIsStartedNormally(); }
		}

		public bool IsStartedBySystem
		{
			get { return GetIsRunBySchTasks(); }
		}

		public string AppVersion
		{
			get { return GetVersionText(); }
		}

		public string LastVersion
		{
			get { return message; }
		}

		private void SetMessage(string value)
		{
			message = value;
		}

		public string TempFolder
		{
			get { return GetTempFolder(); }
		}

		public bool SupportSelfUpdate
		{
			get { return false; }
		}

		public DesktopAppManager( wpf::StartupEventArgs args )
		{
			startupArgs=args;
			// Computed once at construction and not read elsewhere in this class.
			processOwner=Win32Wrapper.GetProcessUser( Process.GetCurrentProcess() );
		}

		private bool GetIsInstalled()
		{
			if (!isInstalled.HasValue)
			{
				var programFilesFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
				// This is an ordinal, case-sensitive substring test on the base directory, so any
				// folder under the Program Files path counts as installed.
				if (AppDomain.CurrentDomain.BaseDirectory.Contains(programFilesFolder))
				{
					isInstalled = true;
				}
				else
				{
					string installDir = GetWindowTopInstallDir();
					// Falls back to the installer's recorded location; a null result, such as a
					// missing key or a read error, means portable mode.
					isInstalled = installDir != null && AppDomain.CurrentDomain.BaseDirectory.Contains(installDir);
				}
			}
			return isInstalled.Value;
		}

		private string GetTempFolder()
		{
			if (tempFolder != null)
			{
				return tempFolder;
			}
			// An installed copy keeps temp data under the roaming AppData folder in a subfolder
			// named by App.AppName, while a portable copy keeps it next to the executable.
			if (IsInstalled)
			{
				tempFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), App.AppName, "temp");
			}
			else
			{
				tempFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "temp");
			}
			return tempFolder;
		}

		private bool GetStartWithWindows()
		{
			if (!startWithWindows.HasValue)
			{
				// Portable copies always report false. Installed admin processes report true when
				// launched by the scheduled task and otherwise trust the saved setting. Non-admin
				// processes read the Run registry value directly.
				if (IsInstalled)
				{
					if (IsAdministrator)
					{
						if (IsStartedBySystem)
						{
							startWithWindows = true;
						}
						else
						{
							startWithWindows = Settings.Values.General.StartWithWindows;
						}
					}
					else
					{
						startWithWindows = GetIsStartWithWindows();
					}
				}
				else
				{
					startWithWindows = false;
				}
			}
			return startWithWindows.Value;
		}

		private bool GetIsAdmin()
		{
			if (!isAdmin.HasValue)
			{
				isAdmin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
			}
			return isAdmin.Value;
		}

		private bool GetIsStartedNormally()
		{
			if (!isStartedNormally.HasValue)
			{
				// True with no arguments and also when the first argument is the scheduled-task
				// marker, so any other first argument counts as a non-normal start.
				isStartedNormally = startupArgs.Args.Length == 0 || startupArgs.Args[0] == "runby_schtasks";
			}
			return isStartedNormally.Value;
		}

		private bool GetIsRunBySchTasks()
		{
			if (!isRunBySchTasks.HasValue)
			{
				isRunBySchTasks = startupArgs.Args.Length != 0 && startupArgs.Args[0] == "runby_schtasks";
			}

			return isRunBySchTasks.Value;
		}

		public bool IsAppAlreadyRunning()
		{
			// When multiple instances are allowed this always reports false. Otherwise it is true
			// when more than one process has the name App.AppName.
			if (Settings.Values.General.AllowMultiInstances)
			{
				return false;
			}
			return Process.GetProcessesByName(App.AppName).Length > 1;
		}

		public bool SetStartWithWindowsAsAdmin(bool runAsAdmin)
		{
			// schtasks runs only if the process is admin, an admin task is requested, or one was
			// saved earlier. This keeps deletion from prompting for elevation when no task could
			// exist.
			if (IsAdministrator || runAsAdmin || Settings.Values.General.IsRunAsAdmin)
			{
				if (runAsAdmin)
				{
					if (!RunSchTasks(
						$"/create /sc onlogon /tn \"{TaskNameStartupAdmin}\" /tr \"\\\"{Application.ExecutablePath}\\\" runby_schtasks \" /rl highest /f", 
						Tx.T("Set WindowTop to start with Windows")))
					{
						return false;
					}
				}
				else if(!RunSchTasks(
					$"/delete /tn \"{TaskNameStartupAdmin}\" /f",
					Tx.T("Unset WindowTop to start with Windows")
					))
				{
					return false;
				}
			}
			Settings.Values.General.IsRunAsAdmin = runAsAdmin;
			return true;
		}

		private static bool GetIsStartWithWindows()
		{
			try
			{
				RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false);
				if (key == null)
				{
					throw new Exception("Failed in OpenSubKey for \"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run\"");
				}
				// The value's presence alone means enabled; its contents are not checked.
				return key.GetValue(App.AppName) != null;
			}
			catch (Exception ex)
			{
				App.ToastManager.ShowError("Failed to enable/disable the option to start the program with windows. Error: " + ex.Message);
				return false;
			}
		}

		private static bool SetStartWithWindowsInRegistry(bool enable)
		{
			try
			{
				RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
				if (key == null)
				{
					throw new Exception("Failed in OpenSubKey for \"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run\"");
				}
				if (enable)
				{
					// The value holds the executable path, so moving the executable leaves a stale
					// entry until this runs again.
					key.SetValue(App.AppName, Application.ExecutablePath);
				}
				else if (key.GetValueNames().Contains(App.AppName))
				{
					key.DeleteValue(App.AppName);
				}
				return true;
			}
			catch (Exception ex)
			{
				App.ToastManager.ShowError("Failed to enable/disable the option to start the program with windows. Error: " + ex.Message);
				return false;
			}
		}

		private static void DeleteStartupShortcut()
		{
			string shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), App.AppName + ".lnk");
			if (File.Exists(shortcutPath))
			{
				File.Delete(shortcutPath);
			}
		}

		public bool ConfigureStartWithWindows(bool enable, bool runAsAdmin)
		{
			if (!IsInstalled)
			{
				App.ToastManager.Show(NotificationType.Error, Tx.T("Not allowed in portable mode"), Tx.T("WindowTop must be installed to make it start with Windows"));
				return false;
			}
			// Any startup-folder shortcut is removed first so that only the registry value or the
			// scheduled task starts the app.
			DeleteStartupShortcut();
			if (enable)
			{
				if (!SetStartWithWindowsAsAdmin(runAsAdmin))
				{
					return false;
				}
				// The two mechanisms are exclusive: with runAsAdmin the task is created and the
				// Run value is removed; without it the Run value is set and the task is deleted if
				// one could exist.
				if (!SetStartWithWindowsInRegistry(!runAsAdmin))
				{
					return false;
				}
			}
			else if (!SetStartWithWindowsAsAdmin(false) || !SetStartWithWindowsInRegistry(false))
			{
				return false;
			}
			// Cache and settings change only after every step succeeded; a failure part way
			// returns false with the earlier steps already applied.
			startWithWindows = enable;
			Settings.Values.General.StartWithWindows = enable;
			Settings.Values.General.IsRunAsAdmin = runAsAdmin;
			return true;
		}

		public async Task<bool?> CheckForUpdatesAsync( wpf::Window window,  bool showError )
		{
			string latestVersion = null;
			var currentVersion = Assembly.GetEntryAssembly()?.GetName().Version;
			if (currentVersion == null)
			{
				throw new Exception("Failed to get version number");
			}

			var webRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(Settings.Values.General.Updates.FeedUrl);
			webRequest.AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate;
			try
			{
				using (var response = await webRequest.GetResponseAsync())
				using (var stream = response.GetResponseStream())
				{
					var titles = XDocument.Load(stream).XPathSelectElements("/rss/channel/item/title");
					// Only the first title that passes the beta filter is compared, because the
					// loop breaks after it whether or not it is newer.
					foreach (var title in titles)
					{
						if (!Settings.Values.General.Updates.IncludeBetaVersions && title.Value.Contains("-beta"))
						{
							continue;
						}
						if (VersionHelpers.IsNewVersion(currentVersion, title.Value))
						{
							latestVersion = title.Value;
						}
						break;
					}
				}
			}
			catch (Exception ex)
			{
				if (showError)
				{
					App.ToastManager.ShowFatalError(ex, "Check for updates");
				}
				return null;
			}

			// Recorded only after a successful fetch; failures return null before reaching this
			// line.
			Settings.Values.General.Updates.LastUpdateCheckTime = DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture);

			SetMessage(latestVersion);
			// Returns true when a newer version was found, with its title available from
			// LastVersion; false when none was found; null when the check failed.
			return LastVersion != null;
		}

		public async Task<bool?> InstallUpdatesAsync( wpf::Window window,  bool hasManualUpdate,  bool showError )
		{
			throw new Exception("InstallUpdatesAsync not implemented for DesktopAppManager");
		}

		public void OpenDownloadPage()
		{
			Process.Start(new ProcessStartInfo("https://github.com/ExamplePublisher/WindowTop/releases") { UseShellExecute = true });
		}

		public void ConfigurePathsEnvironments()
		{
			Utils.AddEnvironmentPaths( new string[]{ Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "lib" ) } );
		}

		public async Task<bool> RequestRateAppAsync( wpf::Window window )
		{
			return await Launcher.LaunchUriAsync(new Uri("ms-windows-store://review/?ProductId=YOUR_PRODUCT_ID"));
		}

		private static string GetWindowTopInstallDir()
		{
			string result = null;
			try
			{
				// Reads the 32-bit registry view of the installer's uninstall entry; every
				// exception is swallowed and yields null.
				using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{CE6D6727-0A03-46C0-8C23-C997906F0A1E}_is1"))
				{
					object installLocation = key?.GetValue("InstallLocation");
					if (installLocation != null)
					{
						result = installLocation as string;
					}
				}
			}
			catch (Exception)
			{
			}
			return result;
		}

		private string GetVersionText()
		{
			if (versionText == null)
			{
				var version = Assembly.GetEntryAssembly()?.GetName().Version;
				if (version == null)
				{
					Log.Error("Failed to get app version. Returning v0.0.0", false);
					versionText = "v0.0.0";
				}
				else
				{
					versionText = $"v{version.Major}.{version.Minor}.{version.Build}";
				}
			}
			return versionText;
		}

		private bool RunSchTasks(string args, string taskName)
		{
			var proc = new Process
			{
				StartInfo = new ProcessStartInfo
				{
					WindowStyle = ProcessWindowStyle.Hidden,
					FileName = "schtasks",
					Arguments = args,
					UseShellExecute = true,
					Verb = "runas",
				}
			};
			try
			{
				if (!proc.Start())
				{
					App.ToastManager.ShowError("Operation \"" + taskName + "\" Failed");
					return false;
				}
			}
			catch (Exception ex)
			{
				App.ToastManager.ShowFatalError(ex, taskName);
				return false;
			}
			// Success means only that schtasks was launched; the method does not wait for it to
			// exit or read its exit code.
			return true;
		}
	}
}
