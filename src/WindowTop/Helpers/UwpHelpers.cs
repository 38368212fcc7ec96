/*
 * Helpers for apps packaged with a Windows app identity. The code detects whether the current
 * process has a package, formats package versions, and finds the process behind a host window by
 * walking its child windows. It also loads the package logo at the asset scale closest to the
 * current DPI and returns it as an Icon. The icon lookup swallows every exception and returns null
 * instead, so callers only need a null check.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Windows.ApplicationModel;
using WindowTop.Helpers.PackageHelper;
using System.Drawing;
using System.Drawing.Imaging;
using WindowTop.Managers;

namespace WindowTop.Helpers
{
    public class UwpHelpers
    {
        /// <summary>
        /// The Win32 error code that GetCurrentPackageFullName returns when the process has no
        /// package identity.
        /// </summary>
        private const long APPMODEL_ERROR_NO_PACKAGE = 15700;
    
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetCurrentPackageFullName(
            ref int packageFullNameLength,
            StringBuilder packageFullName);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Windows 7 and earlier lack this kernel32 export, so they are answered without calling
        /// it. The first call, with length 0, only reports the required buffer length. The second
        /// call fills a buffer of that size, and its result code alone decides the answer.
        /// </summary>
        public static bool IsRunningAsUwp()
        {
            if (IsWindows7OrLower())
                return false;

            int length = 0;
            StringBuilder sb = new StringBuilder(0);
            GetCurrentPackageFullName(ref length, sb);

            sb = new StringBuilder(length);
            var result = GetCurrentPackageFullName(ref length, sb);

            return result != APPMODEL_ERROR_NO_PACKAGE;
        }

        /// <summary>
        /// Builds major + minor/10, so Windows 7 (6.1) gives 6.1 and counts as Windows 7 or lower,
        /// while 6.2 gives 6.2 and does not.
        /// </summary>
        public static bool IsWindows7OrLower()
        {
            var versionMajor = Environment.OSVersion.Version.Major;
            var versionMinor = Environment.OSVersion.Version.Minor;
            var version = versionMajor + (double)versionMinor / 10;
            return version <= 6.1;
        }

        public static string GetPackageVersion(Package package)
        {
            var version = package.Id.Version;
            return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
        }

        /// <summary>
        /// Package.Current needs package identity, so this belongs after IsRunningAsUwp has
        /// returned true.
        /// </summary>
        public static string GetCurrentPackageVersion()
        {
            return GetPackageVersion(Package.Current);
        }

        /// <summary>
        /// Returns the process of the first child window owned by a different process than the
        /// top-level window. Returning false from the callback stops the enumeration at that child.
        /// If every child belongs to the same process, or there are no children, the result is 0.
        /// </summary>
        public static int GetActualUwpProcessFromWindow(IntPtr hwnd)
        {
            Win32Native.GetWindowThreadProcessId(hwnd, out var mainProcess);

            var foundedProcess = (uint)0;
            Win32Native.EnumChildWindows(hwnd, (childHwnd, param) =>
            {
                Win32Native.GetWindowThreadProcessId(childHwnd, out var childProcess);
                if (mainProcess == childProcess)
                    // The parent process, not his child
                    return true;

                foundedProcess = childProcess;
                return false;
            }, IntPtr.Zero);

            return (int)foundedProcess;
        }

        public static Icon GetIconFromUwpApp(AppxPackage package)
        {
            try
            {
                if (package == null)
                    return null;

                if (package.Logo == null)
                    return null;

                // https://github.com/ShareX/ShareX/blob/695261fc75e3dcb5419d48ec3c098da8472f6577/ShareX/ShareX/HelpersLib/WindowsAPI/UWPWindow.cs#L101-L146
                var dpiScale = (int)Math.Round(WpfHelpers.Dpi / 96d * 100);
                if (dpiScale <= 0)
                    return null;

                if (dpiScale % 50 != 0)
                    dpiScale -= dpiScale % 50;

                var extension = Path.GetExtension(package.Logo);
                // Strips the extension so the scale qualifier can be inserted. For example,
                // "Assets\Logo.png" becomes "Assets\Logo.scale-150.png".
                var logoPath = package.Logo.Substring(0, package.Logo.Length - extension.Length);

                string bestMatchPath = null;
                string bestAlmostMatchPath = null;

                // First pass: try the computed scale, then smaller ones in steps of 50, down to
                // 100.
                while (dpiScale >= 100)
                {
                    var tryPath = $"{logoPath}.scale-{dpiScale}{extension}";

                    var absolutePath = Path.Combine(package.Path, tryPath);
                    if (File.Exists(absolutePath))
                    {
                        bestMatchPath = absolutePath;
                        break;
                    }

                    dpiScale -= 50;
                }

                // Second pass, used only when no file exists at or below the target: scan upward
                // from 100 to 800 and take the smallest scale that exists.
                if (bestMatchPath == null)
                {
                    dpiScale = 100;

                    while (dpiScale <= 800)
                    {
                        var tryPath = $"{logoPath}.scale-{dpiScale}{extension}";

                        var absolutePath = Path.Combine(package.Path, tryPath);
                        if (File.Exists(absolutePath))
                        {
                            bestAlmostMatchPath = absolutePath;
                            break;
                        }

                        dpiScale += 50;
                    }
                }

                var logoAbsolutePath = bestMatchPath ?? bestAlmostMatchPath;
                if (logoAbsolutePath == null)
                    return null;

                using (var originalIcon = new Bitmap(logoAbsolutePath))
                {
                    // GetHicon creates an unmanaged icon handle. The clone is returned so the
                    // result stays usable after DestroyIcon releases that handle in the finally
                    // block.
                    var hIcon = originalIcon.GetHicon();
                    try
                    {
                        using (var icon = Icon.FromHandle(hIcon))
                            return (Icon)icon.Clone();
                    }
                    finally
                    {
                        DestroyIcon(hIcon);
                    }
                }
            }
            catch (Exception)
            {
                
            }

            return null;
        }

        /// <summary>
        /// Returns null when no child window belongs to a different process. Any failure to read
        /// the package is swallowed and also gives null.
        /// </summary>
        public static Icon GetIconFromUwpApp(IntPtr hwnd)
        {
            try
            {
                var actualProcessId = GetActualUwpProcessFromWindow(hwnd);
                if (actualProcessId <= 0)
                    return null;

                var package = AppxPackage.FromProcess(actualProcessId);
                return GetIconFromUwpApp(package);
            }
            catch (Exception)
            {

            }

            return null;
        }
    }
}
