/*
 * Unrelated static helpers: polling a condition with a timeout, extending the process PATH,
 * comparing two files byte by byte, encoding a bitmap as Base64 JPEG, copying a directory tree,
 * and detecting Windows 11 through the registry build number. The only shared state is the logger
 * and the cached Windows 11 result.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using NLog;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;

namespace WindowTop.Helpers
{
    public static class Utils
    {
        private static readonly AppLogger log = new AppLogger();

        /// <summary>
        /// Polls every 50 ms. The loop stops with timeSpent within timeout only when condition
        /// returned true. Once timeSpent passes timeout, the result is false without checking the
        /// condition again. With the default 5000 ms, the condition is checked at most 101 times.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, int timeout = 5000)
        {
            var timeSpent = 0;
            while (!condition() && timeSpent <= timeout)
            {
                Thread.Sleep(50);
                timeSpent += 50;
            }

            return timeSpent <= timeout;
        }

        /// <summary>
        /// Appends after the existing PATH and changes only the current process's environment.
        /// Example: PATH "C:\a" plus ["D:\b"] gives "C:\a;D:\b" on Windows. A missing PATH leaves a
        /// leading separator.
        /// </summary>
        public static void AddEnvironmentPaths(IEnumerable<string> paths)
        {
            var path = string.Join(Path.PathSeparator.ToString(),
                new[] { Environment.GetEnvironmentVariable("PATH") ?? string.Empty }.Concat(paths));

            Environment.SetEnvironmentVariable("PATH", path);
        }

        /// <summary>
        /// FileInfo.Length throws FileNotFoundException when either file is missing. Files of
        /// different length are unequal without being read. The same full path, compared
        /// case-insensitively, counts as equal without being read.
        /// </summary>
        public static bool FilesAreEqual(string firstPath, string secondPath)
        {
            var first = new FileInfo(firstPath);
            var second = new FileInfo(secondPath);

            //Quick checks
            if (first.Length != second.Length)
                return false;

            if (string.Equals(first.FullName, second.FullName, StringComparison.OrdinalIgnoreCase))
                return true;

            //Byte to byte check
            var iterations = (int)Math.Ceiling((double)first.Length / 8);
            using (var fs = first.OpenRead())
            using (var ss = second.OpenRead())
            {
                var firstBytes = new byte[8];
                var secondBytes = new byte[8];
                for (var i = 0; i < iterations; i++)
                {
                    fs.Read(firstBytes, 0, 8);
                    ss.Read(secondBytes, 0, 8);

                    if (BitConverter.ToInt64(firstBytes, 0) != BitConverter.ToInt64(secondBytes, 0))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Saves a copy of the source bitmap, not the source itself. GetBuffer is limited to
        /// stream.Length so the unused capacity at the end of the buffer is not encoded.
        /// </summary>
        public static string BitmapToBase64(this Bitmap bitmap)
        {
            using (var stream = new MemoryStream())
            using (var bmp = new Bitmap(bitmap))
            {
                bmp.Save(stream, ImageFormat.Jpeg);

                var base64 = Convert.ToBase64String(stream.GetBuffer(), 0, (int)stream.Length); //Get Base64
                return base64;
            }
        }

        /// <summary>
        /// Copy a directory from point A to B 
        /// </summary>
        /// <param name="sourceDirName">Source Directory</param>
        /// <param name="destDirName">Destination Directory</param>
        /// <param name="copySubDirs">Also copy sub directories</param>
        public static bool DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs = true)
        {
            var dir = new DirectoryInfo(sourceDirName);
            if (!dir.Exists)
                return false;

            // Subdirectories are listed before the destination is created, so a destination placed
            // directly inside the source is not copied into itself at this level.
            var dirs = dir.GetDirectories();            
            // If the destination directory doesn't exist, create it. 
            Directory.CreateDirectory(destDirName);

            // Get the files in the directory and copy them to the new location.
            var files = dir.GetFiles();
            foreach (var file in files)
            {
                var temppath = Path.Combine(destDirName, file.Name);
                // Overwrite is false, so an existing file with the same name makes CopyTo throw an
                // IOException that this method does not catch.
                file.CopyTo(temppath, false);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (!copySubDirs) return true;
            foreach (var subdir in dirs)
            {
                var temppath = Path.Combine(destDirName, subdir.Name);
                // The recursive result is ignored; a missing subdirectory would only make that
                // call return false.
                DirectoryCopy(subdir.FullName, temppath, copySubDirs);
            }
            return true;
        }

        /// <summary>
        /// Caches the first answer for the process lifetime; null means the registry has not been
        /// read yet.
        /// </summary>
        private static bool? _isWindows11OrLater;
        public static bool IsWindows11OrLater()
        {
            if (_isWindows11OrLater is not null)
                return _isWindows11OrLater is true;

            try
            {
                var currentBuildOs = int.Parse((string)Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion")
                    .GetValue("CurrentBuild"));
                _isWindows11OrLater = currentBuildOs >= 22000;
            }
            catch (Exception exception)
            {
                log.Error(exception);
                // Any failure to read or parse the build number is treated as Windows 11, and that
                // answer is cached too.
                _isWindows11OrLater = true;
            }

            return _isWindows11OrLater is true;
        }
    }
}
