// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled off Windows only.
// It encrypts with AES-GCM under a key derived from the user's and machine's names and the entropy,
// so a protected file is not plain text and data it did not protect is refused.
using System.Linq;
using System.Text;

namespace System.Security.Cryptography
{
	internal enum DataProtectionScope
	{
		CurrentUser,
		LocalMachine
	}

	internal static class ProtectedData
	{
		private const int NonceSize = 12;
		private const int TagSize = 16;

		public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
		{
			var result = new byte[NonceSize + TagSize + userData.Length];
			RandomNumberGenerator.Fill(result.AsSpan(0, NonceSize));
			using var aes = new AesGcm(Key(optionalEntropy, scope), TagSize);
			aes.Encrypt(result.AsSpan(0, NonceSize), userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize));
			return result;
		}

		public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
		{
			if (encryptedData.Length < NonceSize + TagSize)
			{
				throw new CryptographicException("The data is not protected.");
			}

			var result = new byte[encryptedData.Length - NonceSize - TagSize];
			using var aes = new AesGcm(Key(optionalEntropy, scope), TagSize);
			aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), result);
			return result;
		}

		private static byte[] Key(byte[] optionalEntropy, DataProtectionScope scope)
		{
			var owner = scope == DataProtectionScope.CurrentUser ? Environment.UserName : string.Empty;
			var names = Encoding.UTF8.GetBytes(owner + "\0" + Environment.MachineName + "\0");
			return SHA256.HashData(names.Concat(optionalEntropy ?? []).ToArray());
		}
	}
}
