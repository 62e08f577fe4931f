// Stand-in for PCLCrypto (WinRT-style crypto API): the members UserHandler calls, computed with System.Security.Cryptography.
using System.Security.Cryptography;
using System.Text;

namespace PCLCrypto
{
    public enum MacAlgorithm { HmacSha256 }
    public enum HashAlgorithm { Md5 }

    public static class WinRTCrypto
    {
        public static readonly CryptographicBufferApi CryptographicBuffer = new CryptographicBufferApi();
        public static readonly MacAlgorithmProviderFactory MacAlgorithmProvider = new MacAlgorithmProviderFactory();
        public static readonly HashAlgorithmProviderFactory HashAlgorithmProvider = new HashAlgorithmProviderFactory();
    }

    public class CryptographicBufferApi
    {
        public byte[] ConvertStringToBinary(string value, Encoding encoding) => encoding.GetBytes(value);
    }

    public class MacAlgorithmProviderFactory
    {
        /// <summary>
        /// The argument is ignored: every provider returned here computes HMAC-SHA256, and
        /// HashAlgorithmProviderFactory likewise always gives MD5. PCLCrypto opens the algorithm
        /// that is asked for.
        /// </summary>
        public MacAlgorithmProvider OpenAlgorithm(MacAlgorithm algorithm) => new MacAlgorithmProvider();
    }

    public class MacAlgorithmProvider
    {
        public CryptographicHash CreateHash(byte[] keyMaterial) => new CryptographicHash(new HMACSHA256(keyMaterial));
    }

    public class HashAlgorithmProviderFactory
    {
        public HashAlgorithmProvider OpenAlgorithm(HashAlgorithm algorithm) => new HashAlgorithmProvider();
    }

    public class HashAlgorithmProvider
    {
        public byte[] HashData(byte[] data) => MD5.HashData(data);
    }

    /// <summary>An incremental hash: Append data, then GetValueAndReset.</summary>
    public class CryptographicHash
    {
        readonly System.Security.Cryptography.HashAlgorithm hash;
        public CryptographicHash(System.Security.Cryptography.HashAlgorithm hash) { this.hash = hash; }
        public void Append(byte[] data) => hash.TransformBlock(data, 0, data.Length, null, 0);
        public byte[] GetValueAndReset()
        {
            hash.TransformFinalBlock(new byte[0], 0, 0);
            var value = hash.Hash;
            hash.Initialize();
            return value;
        }
    }
}
