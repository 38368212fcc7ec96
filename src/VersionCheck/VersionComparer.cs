/*
 * Decides whether one version string is newer than another by comparing up to three dot-separated
 * integer parts from the left.
 */
using System;

namespace VersionCheck {
	/// <summary>
	/// Useful update-related functions
	/// </summary>
	public class VersionComparer {
		private static readonly Logging.Logger2 Logger = new Logging.Logger2("UI9LU");

		/// <summary>
		/// Returns true if the version string given is in a newer version than the comparison version.
		/// </summary>
		/// <param name="version"></param>
		/// <param name="comparisonResult"></param>
		/// <returns></returns>
		public static bool IsNewerThan(Version version, string comparisonResult) {
			// The given version becomes the baseline, built from Major, Minor and Build only;
			// comparisonResult is the candidate being tested.
			return IsNewerVersionString($"{version.Major}.{version.Minor}.{version.Build}", comparisonResult);
		}

		/// <summary>
		/// Returns true if the version string given is in a newer version than the comparison version.
		/// </summary>
		/// <param name="comparisonString"></param>
		/// <param name="versionString"></param>
		/// <returns></returns>
		public static bool IsNewerVersionString(string comparisonString, string versionString) {
			// Remove annoying prefixes and suffixes
			versionString = versionString.Replace("v", "");
			// Every v is removed, not only a leading one. Only versionString is cleaned, so
			// comparisonString must already be plain digits and dots.
			versionString = versionString.Replace("-beta", "");

			var versionSplit = versionString.Split('.');
			var nowVersionSplit = comparisonString.Split('.');
			// Parts are compared left to right, and the first unequal pair decides. For example,
			// v1.4.2 against 1.3.9 returns true at the second part. Equal versions fall through to
			// false.
			for (int i = 0; i < versionSplit.Length; i++) {
				// Reaching a fourth part means the first three were equal, which counts as not
				// newer.
				if (i + 1 > 3) { // only deal with major.minor.revision
					return false;
				}

				// A non-numeric part in either string gives false instead of an exception.
				if (!int.TryParse(versionSplit[i], out int comparisonPart)) {
					return false;
				}

				var nowStr = i < nowVersionSplit.Length ? nowVersionSplit[i] : "0";
				if (!int.TryParse(nowStr, out int nowPart)) {
					Logger.S50("Failed to parse sub version from " + nowStr + ". Sub version: " + nowStr, false);
					return false;
				}

				if (nowPart != comparisonPart) {
					if (comparisonPart > nowPart) {
						return true;
					} else {
						return false;
					}
				}
			}

			return false;
		}
	}
}
