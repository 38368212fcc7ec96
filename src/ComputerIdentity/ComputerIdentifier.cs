/*
 * Derives a machine identifier by MD5-hashing the hardware hash string from WindowUtilities and
 * formatting the digest like a braced GUID. It also passes the purchase URL to Process.Start.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using WindowHelpers;

namespace ComputerIdentity
{
	public static class ComputerIdentifier
	{
		/// <summary>
		/// The 16-byte digest becomes 32 uppercase hex characters split 8-4-4-4-12 inside braces, a
		/// 38-character string. The same hardware hash always yields the same id, and
		/// LicenseActivator compares that id with the stored one.
		/// </summary>
		public static string CreateComputerId()
		{
			var requestStr = WindowUtilities.ComputeHardwareHash(WindowUtilities.HardwareIdSource.v4Id);
			using (MD5 md5 = MD5.Create())
			{
				byte[] inputBytes = Encoding.ASCII.GetBytes(requestStr);
				byte[] hash = md5.ComputeHash(inputBytes);
				var sb = new StringBuilder();
				foreach (var t in hash)
				{
					sb.Append(t.ToString("X2"));
				}
				var hashStr = sb.ToString();
				var requestStr1 = "{" + hashStr.Substring(0, 8) + "-" + hashStr.Substring(8, 4) + "-" +
				  hashStr.Substring(12, 4) + "-" + hashStr.Substring(16, 4) + "-" +
				  hashStr.Substring(20, 12) + "}";
				return requestStr1;
			}

		}
		public static void OpenPurchasePage()
        {
			Process.Start("https://license.example/purchase/");
		}
	}

}
