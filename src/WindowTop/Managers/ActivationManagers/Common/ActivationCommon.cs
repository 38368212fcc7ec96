/*
 * Hashes a BIOS-plus-CPU hardware ID with MD5 and formats the digest in the braced GUID layout, so
 * the same hardware always yields the same string.
 */
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using WindowTop.Helpers;

namespace WindowTop.Managers.ActivationManagers.Common
{
	public static class ActivationCommon
	{
		public static string GetComputerGuid()
		{
			var hwid = Win32Wrapper.GetHardwareID(Win32Wrapper.GetHardwareIdBy.BIOS | Win32Wrapper.GetHardwareIdBy.CPU);
			string hash;
			using (var md5 = MD5.Create())
			{
				byte[] data = md5.ComputeHash(Encoding.ASCII.GetBytes(hwid));
				var sb = new StringBuilder();
				foreach (var t in data)
					sb.Append(t.ToString("X2"));
				hash = sb.ToString();
			}
	        // MD5 gives 16 bytes, which is 32 uppercase hex characters, and these cuts split them
	        // into groups of 8, 4, 4, 4 and 12.
	        var part1 = hash.Substring(0, 8);
	        var part2 = hash.Substring(8, 4);
	        var part3 = hash.Substring(12, 4);
	        var part4 = hash.Substring(16, 4);
	        var part5 = hash.Substring(20, 12);

	        return "{" + part1 + "-" + part2 + "-" + part3 + "-" + part4 + "-" + part5 + "}";
        }
	}
}
