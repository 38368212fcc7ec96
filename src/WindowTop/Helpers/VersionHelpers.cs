/*
 * Decides whether a release tag names a newer version than the running one by comparing up to
 * three numeric parts, from major to build, in order. The first part that differs decides the
 * result, and equal versions are not newer.
 */
using System;
using NLog;

namespace WindowTop.Helpers
{
    public class VersionHelpers
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Revision is dropped, so only major.minor.build are compared.
        /// </summary>
        public static bool IsNewVersion(Version currentVer, string testVer)
        {
            return IsNewVersion($"{currentVer.Major}.{currentVer.Minor}.{currentVer.Build}", testVer);
        }

        public static bool IsNewVersion(string currentVer, string testVer)
        {
            // Removes every "v" character and the "-beta" suffix. For example, "v1.3.0-beta"
            // becomes "1.3.0".
            testVer = testVer.Replace("v", "");
            testVer = testVer.Replace("-beta", "");

            var numbers = testVer.Split('.');
            var currentNumbers = currentVer.Split('.');
            for (var i = 0; i < numbers.Length; i++)
            {
                // A fourth part is reached only when the first three were equal, and it never
                // counts as newer.
                if (i + 1 > 3) return false;
                if (!int.TryParse(numbers[i], out var num))
                    return false; //Failed Parsing

                // Parts missing from the current version count as zero. For example, current "1.2"
                // against test "1.2.1" compares 1 with 0, so the result is true.
                var subVersion = i < currentNumbers.Length ? currentNumbers[i] : "0"; //Take Only Sub versions
                if (!int.TryParse(subVersion, out var currentSubVersion))
                {
                    log.Error("Failed to parse sub version from " + subVersion + ". Sub version: " + subVersion);
                    return false;
                }

                if (currentSubVersion == num) continue;

                // testVer is newer than currentVer
                if (num > currentSubVersion)
                    return true;

                return false;
            }

            return false;
        }
    }
}
