using System.IO;
using System.Security.Cryptography;

namespace WireSock.Core.Native
{
	/// <summary>
	/// Reads and writes files protected with DPAPI for the current user.
	/// </summary>
	public static class EncryptedFile
	{
		public static byte[] ReadAllBytes(string path)
		{
			return ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
		}

		public static void WriteAllBytes(string path, byte[] bytes)
		{
			File.WriteAllBytes(path, ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
		}
	}
}
