/*
 * Hashes a string's UTF-8 bytes with MD5 and returns the digest as a hex string.
 */
using System;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage.Streams;

namespace Calvevel.Diagnostics
{
	class MD5Generator
	{
		public static string ComputeMD5(string str)
		{
			// This starts as the input, so if hashing throws, the caller gets the original string
			// back instead of a hash.
			string stringMd5 = str;
			try
			{
				var alg = HashAlgorithmProvider.OpenAlgorithm("MD5");
				IBuffer buff = CryptographicBuffer.ConvertStringToBinary(str, BinaryStringEncoding.Utf8);

				var hashedData = alg.HashData(buff);
				stringMd5 = CryptographicBuffer.EncodeToHexString(hashedData);

			}
			catch (Exception)
			{
			}

			return stringMd5;
		}
	}
}
