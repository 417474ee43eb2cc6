// Stand-in for Windows.Security.Cryptography: buffers, AES-CBC-PKCS7 and MD5, handed on to
// System.Security.Cryptography.
using System;
using System.Security.Cryptography;
using System.Text;
using Windows.Storage.Streams;
using Buffer = Windows.Storage.Streams.Buffer;

namespace Windows.Security.Cryptography
{
    public enum BinaryStringEncoding { Utf8 }

    public static class CryptographicBuffer
    {
        internal static byte[] Bytes(IBuffer buffer) => ((Buffer)buffer).Bytes;

        /// <summary>
        /// Always UTF-8: the encoding argument is ignored, where the Windows Runtime method also
        /// offers UTF-16 encodings.
        /// </summary>
        public static IBuffer ConvertStringToBinary(string value, BinaryStringEncoding encoding) => new Buffer(Encoding.UTF8.GetBytes(value));
        public static string ConvertBinaryToString(BinaryStringEncoding encoding, IBuffer buffer) => Encoding.UTF8.GetString(Bytes(buffer));
        public static IBuffer CreateFromByteArray(byte[] value) => new Buffer((byte[])value.Clone());
        public static string EncodeToBase64String(IBuffer buffer) => Convert.ToBase64String(Bytes(buffer));
        public static IBuffer DecodeFromBase64String(string value) => new Buffer(Convert.FromBase64String(value));
        public static string EncodeToHexString(IBuffer buffer) => Convert.ToHexStringLower(Bytes(buffer));
    }
}

namespace Windows.Security.Cryptography.Core
{
    public static class SymmetricAlgorithmNames
    {
        public static string AesCbcPkcs7 => "AES_CBC_PKCS7";
    }

    public sealed class CryptographicKey
    {
        internal CryptographicKey(byte[] material) { Material = material; }
        internal byte[] Material { get; }
    }

    public sealed class SymmetricKeyAlgorithmProvider
    {
        public static SymmetricKeyAlgorithmProvider OpenAlgorithm(string algorithm)
        {
            // Only AES_CBC_PKCS7 opens; the Windows Runtime provider also opens other names, such
            // as AES_ECB_PKCS7.
            if (algorithm != SymmetricAlgorithmNames.AesCbcPkcs7) throw new NotSupportedException(algorithm);
            return new SymmetricKeyAlgorithmProvider();
        }

        public CryptographicKey CreateSymmetricKey(IBuffer keyMaterial) => new CryptographicKey(CryptographicBuffer.Bytes(keyMaterial));
    }

    public static class CryptographicEngine
    {
        static Aes aes(CryptographicKey key)
        {
            var aes = Aes.Create();
            aes.Key = key.Material;
            return aes;
        }

        public static IBuffer Encrypt(CryptographicKey key, IBuffer data, IBuffer iv)
        {
            using var algorithm = aes(key);
            return new Buffer(algorithm.EncryptCbc(CryptographicBuffer.Bytes(data), CryptographicBuffer.Bytes(iv), PaddingMode.PKCS7));
        }

        public static IBuffer Decrypt(CryptographicKey key, IBuffer data, IBuffer iv)
        {
            using var algorithm = aes(key);
            return new Buffer(algorithm.DecryptCbc(CryptographicBuffer.Bytes(data), CryptographicBuffer.Bytes(iv), PaddingMode.PKCS7));
        }
    }

    public sealed class HashAlgorithmProvider
    {
        public static HashAlgorithmProvider OpenAlgorithm(string algorithm)
        {
            // Only MD5 opens; the Windows Runtime provider also takes SHA1, SHA256 and other hash
            // names.
            if (algorithm != "MD5") throw new NotSupportedException(algorithm);
            return new HashAlgorithmProvider();
        }

        public IBuffer HashData(IBuffer data) => new Buffer(MD5.HashData(CryptographicBuffer.Bytes(data)));
    }
}
