/*
 * Encrypts text to Base64 with AES in CBC mode with PKCS7 padding, and Decrypt reverses it. Both
 * methods derive the key from a string in the same way, so a value decrypts only with the key
 * string that encrypted it.
 */
using System.Text;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage.Streams;

namespace Calvevel.Diagnostics
{
	class Crypt
	{
		public static string Encrypt(string value, string key = "ENCRYPTION_KEY")
		{
			// Fits the key to 16 characters by cutting longer keys and padding shorter ones with
			// '0', so "abc" becomes "abc" followed by thirteen zeros; it yields a 16-byte AES-128
			// key only when the text is ASCII.
			if (key.Length > 16)
			{
				key = key.Substring(0, 16);
			}
			else while (key.Length < 16)
				{
					key += "0";
				}
			var cl = SymmetricKeyAlgorithmProvider.OpenAlgorithm(SymmetricAlgorithmNames.AesCbcPkcs7);
			IBuffer buf = CryptographicBuffer.ConvertStringToBinary(key, BinaryStringEncoding.Utf8);
			CryptographicKey cryptKey = cl.CreateSymmetricKey(buf);
			IBuffer iv = buf;
			var input = Encoding.UTF8.GetBytes(value);
			return CryptographicBuffer.EncodeToBase64String(CryptographicEngine.Encrypt(cryptKey, CryptographicBuffer.CreateFromByteArray(input), iv));
		}

		public static string Decrypt(string value, string key = "ENCRYPTION_KEY")
		{
			if (key.Length > 16)
			{
				key = key.Substring(0, 16);
			}
			else while (key.Length < 16)
				{
					key += "0";
				}
			// Reverses Encrypt step by step: decode the Base64, decrypt it, then read the bytes as
			// UTF-8 text.
			IBuffer input = CryptographicBuffer.DecodeFromBase64String(value);
			var cl = SymmetricKeyAlgorithmProvider.OpenAlgorithm(SymmetricAlgorithmNames.AesCbcPkcs7);
			IBuffer buf = CryptographicBuffer.ConvertStringToBinary(key, BinaryStringEncoding.Utf8);
			CryptographicKey cryptKey = cl.CreateSymmetricKey(buf);
			IBuffer iv = buf;
			IBuffer res = CryptographicEngine.Decrypt(cryptKey, input, iv);
			return CryptographicBuffer.ConvertBinaryToString(BinaryStringEncoding.Utf8, res);
		}
	}
}
