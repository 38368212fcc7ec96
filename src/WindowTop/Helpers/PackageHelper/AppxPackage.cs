using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;

namespace WindowTop.Helpers.PackageHelper
{
    /// <summary>
    /// The app package a process runs from: its full name, install folder and the logo named in its
    /// manifest (relative to the install folder).
    /// </summary>
    public class AppxPackage
    {
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        private const int ERROR_SUCCESS = 0;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetPackageFullName(IntPtr hProcess, ref int packageFullNameLength, StringBuilder packageFullName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetPackagePathByFullName(string packageFullName, ref int pathLength, StringBuilder path);

        public string FullName { get; private set; }
        public string Path { get; private set; }
        public string Logo { get; private set; }

        /// <summary>
        /// Returns null when the process cannot be opened or has no package identity.
        /// </summary>
        public static AppxPackage FromProcess(int processId)
        {
            var hProcess = Win32Native.OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
            if (hProcess == IntPtr.Zero)
                return null;

            try
            {
                int length = 0;
                if (GetPackageFullName(hProcess, ref length, null) != ERROR_INSUFFICIENT_BUFFER)
                    return null;

                var fullName = new StringBuilder(length);
                if (GetPackageFullName(hProcess, ref length, fullName) != ERROR_SUCCESS)
                    return null;

                var package = new AppxPackage { FullName = fullName.ToString() };

                length = 0;
                if (GetPackagePathByFullName(package.FullName, ref length, null) != ERROR_INSUFFICIENT_BUFFER)
                    return package;

                var path = new StringBuilder(length);
                if (GetPackagePathByFullName(package.FullName, ref length, path) != ERROR_SUCCESS)
                    return package;

                package.Path = path.ToString();

                var manifest = XDocument.Load(System.IO.Path.Combine(package.Path, "AppxManifest.xml"));
                package.Logo = manifest.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "Properties")
                    ?.Elements().FirstOrDefault(e => e.Name.LocalName == "Logo")?.Value;

                return package;
            }
            finally
            {
                Win32Native.CloseHandle(hProcess);
            }
        }
    }
}
