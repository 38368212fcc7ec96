/*
 * Detects whether the process has package identity on a Windows version newer than 7, formats the
 * package version, and finds a tile icon for the app behind a window. GetWindowIcon passes the
 * window handle to FindOwningProcessId, which walks the window's children through
 * ChildWindowSearch until one belongs to another process. That process id goes to
 * pmHb.AppPackageInfo.amHO, and the result goes to LoadScaledIcon. LoadScaledIcon reads
 * DpiScaling.DpiScaler.Dpi, so until DpiScaler.Initialize has run the icon is picked for 96 DPI.
 * Failures along the icon path return null instead of throwing.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Interop;

namespace PackageIcons {
	/// <summary>
	/// Functions related to the Windows integration
	/// </summary>
	public class PackageHelper {
		#region Running inside of UWP

		/// <summary>
		/// GetCurrentPackageFullName returns this code when the process has no package identity;
		/// any other result counts as packaged.
		/// </summary>
		private const int APPMODEL_ERROR_NO_PACKAGE = 15700;

		/// <summary>
		/// Returns the package full name given to the current process
		/// </summary>
		/// <param name="packageFullNameLength"></param>
		/// <param name="packageFullName"></param>
		/// <returns></returns>
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder packageFullName);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool DestroyIcon(IntPtr hIcon);

		/// <summary>
		/// Returns true if the current process is running inside a UWP container
		/// </summary>
		public static bool IsRunningInPackage() {
			// Windows 7 and lower doesn't support UWP
			if (IsWindows7OrEarlier()) {
				return false;
			}
			// The first call passes a zero-length buffer only to learn the needed length into
			// length, so its return value is ignored.
			int length = 0;
			StringBuilder sb = new StringBuilder(0);
			GetCurrentPackageFullName(ref length, sb);
			sb = new StringBuilder(length);
			// The second call passes a buffer of that length. Only the no-package code gives
			// false; any other result, success or error, gives true.
			return GetCurrentPackageFullName(ref length, sb) != APPMODEL_ERROR_NO_PACKAGE;
		}

		/// <summary>
		/// Returns true if the operating system is Windows 7 or lower, which at the time of creation is the oldest OS
		/// WindowTop is targeting.
		/// </summary>
		public static bool IsWindows7OrEarlier() {
			int major = Environment.OSVersion.Version.Major;
			int minor = Environment.OSVersion.Version.Minor;
			// The minor number becomes a decimal fraction. For example, 6 and 1 give 6.1 (true),
			// while 6 and 2 give 6.2 (false).
			double version = major + (minor / 10d);
			///	6.1	Windows 7
			///	6.0	Windows Vista
			///	5.2	Windows Server 2003; Windows Server 2003 R2; Windows Home Server; Windows XP Professional x64 Edition
			///	5.1 Windows XP
			///	5.0 Windows 2000
			return version <= 6.1;
		}

		/// <summary>
		/// Returns a simple package version format
		/// </summary>
		/// <param name="pack"></param>
		/// <returns></returns>
		public static string FormatPackageVersion(Windows.ApplicationModel.Package pack) {
			Windows.ApplicationModel.PackageVersion v = pack.Id.Version;
			return $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}";
		}

		/// <summary>
		/// Returns the current application version
		/// </summary>
		/// <returns></returns>
		public static string GetAppVersion() => FormatPackageVersion(Windows.ApplicationModel.Package.Current);

		/// <summary>
		/// Returns the process id of the first child window that belongs to a different process than the given window
		/// </summary>
		/// <param name="hwnd"></param>
		/// <returns></returns>
		public static int FindOwningProcessId(IntPtr hwnd) {
			ChildWindowSearch search = new ChildWindowSearch {
				FoundProcessId = 0,
			};

			// Fills TargetProcessId for hwnd before the child walk, because VisitChildWindow
			// compares each child against it.
			NativeApi.NativeMethods.mmnD(hwnd, out search.TargetProcessId);
			NativeApi.NativeMethods.qmmN(hwnd, new NativeApi.NativeMethods.EnumChildWindowsProc(search.VisitChildWindow), IntPtr.Zero);

			// Stays 0 when there are no children or every child shares hwnd's process, and
			// GetWindowIcon treats 0 as no result.
			return (int)search.FoundProcessId;
		}

		/// <summary>
		/// Returns the tile's icon based on the Desktop Bridge application
		/// </summary>
		/// <param name="application"></param>
		/// <returns></returns>
		public static System.Drawing.Icon LoadScaledIcon(pmHb.AppPackageInfo application) {
			try {
				if (application == null) {
					return null;
				}

				if (application.Logo == null) {
					// Cheap UWP apps
					return null;
				}

				// Turns DPI into a scale percentage. For example, 144 DPI gives 150 and 120 DPI
				// gives 125.
				int dpi = (int)Math.Round((double)DpiScaling.DpiScaler.Dpi / 96 * 100);
				if (dpi <= 0) {
					return null;
				}

				string extension = System.IO.Path.GetExtension(application.Logo);
				// Strips the extension so the scale qualifier can go between name and extension.
				// For example, Assets\Logo.png is probed as Assets\Logo.scale-150.png.
				string logo = application.Logo.Substring(0, application.Logo.Length - extension.Length);

				// To fix the absurdly weird inconsistent DPi change sizes...
				if (dpi % 50 != 0) {
					// Rounds down to a multiple of 50, so 125 becomes 100 and 175 becomes 150.
					dpi -= dpi % 50;
				}

				string match = null;
				// Try to find a higher-quality icon
				for (int i = dpi; i >= 100; i -= 50) {
					string q = string.Format("{0}.scale-{1}{2}", logo, i, extension);
					string w = System.IO.Path.Combine(application.Path, q);
					if (System.IO.File.Exists(w)) {
						match = w;
						break;
					}
				}
				// If no higher quality icon could be found, resort to smaller icons
				if (match == null) {
					// Then walks up from 100 to 800, so a screen at a low scale may end up with a
					// larger asset.
					for (int i = 100; i <= 800; i += 50) {
						string q = string.Format("{0}.scale-{1}{2}", logo, i, extension);
						string w = System.IO.Path.Combine(application.Path, q);
						if (System.IO.File.Exists(w)) {
							match = w;
							break;
						}
					}
				}
				// No match found
				if (match == null) {
					return null;
				}

				using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(match)) {
					// Any failure to build the bitmap or icon lands in the catch and yields null.
					IntPtr hicon = bitmap.GetHicon();
					try {
						using (System.Drawing.Icon icon = System.Drawing.Icon.FromHandle(hicon)) {
							return (System.Drawing.Icon)icon.Clone();
						}
					} finally {
						DestroyIcon(hicon);
					}
				}
			} catch (Exception) {
			}
			return null;
		}

		/// <summary>
		/// Returns the correct system icon based on the given HWND. This method will produce high quality icons to the best of its ability.
		/// </summary>
		/// <param name="hwnd"></param>
		/// <returns></returns>
		public static System.Drawing.Icon GetWindowIcon(IntPtr hwnd) {
			try {
				int pid = FindOwningProcessId(hwnd);
				// A pid of 0 means FindOwningProcessId found no child owned by another process.
				if (pid <= 0) {
					return null;
				}

				return LoadScaledIcon(pmHb.AppPackageInfo.amHO(pid));
			} catch (Exception) {
			}
			return null;
		}
		#endregion

		/// <summary>
		/// Holds the state of one child-window walk: the parent's process id and the first
		/// differing process id found.
		/// </summary>
		private sealed class ChildWindowSearch {
			public uint TargetProcessId;
			public uint FoundProcessId;

			/// <summary>
			/// Returning true asks for the next child. Returning false stops the walk at the first
			/// child owned by another process, whose id is kept.
			/// </summary>
			internal bool VisitChildWindow(IntPtr childHwnd, IntPtr param) {
				NativeApi.NativeMethods.mmnD(childHwnd, out uint processId);
				if (TargetProcessId == processId) {
					return true;
				}

				FoundProcessId = processId;
				return false;
			}
		}
	}
}
