/*
 * Wraps the platform's default symmetric algorithm for key generation and whole-buffer encryption
 * and decryption in memory. Encrypt and Decrypt each create a new algorithm instance, build a
 * transform from the caller's key and IV, and push the data through a CryptoStream over a
 * MemoryStream. The key and IV must fit that same default algorithm, as the pair from GenerateKey
 * does. A string overload of GenerateKey returns the pair as text through KcHexHelper.
 * GenerateRandomNumber stands apart and draws two bytes from the cryptographic random generator.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Security;
using System.Security.Cryptography;

namespace RENMETO.Util.Security
{
    public class KcSymmetricHelper
    {
        public static System.Security.Cryptography.SymmetricAlgorithm CreateEncryptAlgorithm()
        {
            // Returns a new instance on each call, with the class defaults of CBC mode and PKCS7
            // padding, so ciphertext fills whole blocks: with a 16-byte block, 10 bytes encrypt to
            // 16 and 16 bytes to 32.
            return System.Security.Cryptography.SymmetricAlgorithm.Create();
        }

        public static Int32 GenerateRandomNumber()
        {
            using (var provider = new RNGCryptoServiceProvider())
            {
                var byteArray = new byte[2];
                provider.GetBytes(byteArray);

                // Combines the two bytes big-endian into a value from 0 to 65535; bytes 0x01 and
                // 0x02 give 258.
                return (byteArray[0] << 8) | byteArray[1];
            }
        }

        public static byte[] Encrypt(byte[] iv, byte[] key, byte[] encryptData)
        {
            SymmetricAlgorithm algInterface = null;
            ICryptoTransform transform = null;
            try
            {
                algInterface = CreateEncryptAlgorithm();
                // CreateEncryptor throws CryptographicException if the key or IV length does not
                // suit the algorithm.
                transform = algInterface.CreateEncryptor(key, iv);
                return Transform(encryptData, transform);
            }
            finally
            {
                // Runs even when creating the transform or encrypting fails.
                if (algInterface != null)
                    algInterface.Clear();

                if (transform != null)
                    transform.Dispose();
            }
        }

        public static byte[] Decrypt(byte[] iv, byte[] key, byte[] decryptData)
        {
            SymmetricAlgorithm algInterface = null;
            ICryptoTransform transform = null;
            try
            {
                algInterface = CreateEncryptAlgorithm();
                transform = algInterface.CreateDecryptor(key, iv);
                // A wrong key or truncated input can fail during FlushFinalBlock with a padding
                // CryptographicException.
                return Transform(decryptData, transform);
            }
            finally
            {
                if (algInterface != null)
                    algInterface.Clear();

                if (transform != null)
                    transform.Dispose();
            }
        }

        private static byte[] Transform(byte[] buff, ICryptoTransform transform)
        {
            byte[] buffer = null;
            using (MemoryStream stream = new MemoryStream())
            {
                using (CryptoStream cStream = new CryptoStream(stream, transform, CryptoStreamMode.Write))
                {
                    cStream.Write(buff, 0, buff.Length);
                    // Writes the final padded block; the array must be read after this call, or
                    // the last block would be missing.
                    cStream.FlushFinalBlock();
                    buffer = stream.ToArray();
                }
            }

            return buffer;
        }

        public static void GenerateKey(out byte[] iv, out byte[] key)
        {
            SymmetricAlgorithm algInterface = null;
            try
            {
                algInterface = CreateEncryptAlgorithm();
                algInterface.GenerateIV();
                // Both generated values take the algorithm's default sizes, which matches what
                // CreateEncryptor and CreateDecryptor expect.
                algInterface.GenerateKey();

                iv = algInterface.IV;
                key = algInterface.Key;
            }
            finally
            {
                if (algInterface != null)
                    algInterface.Clear();
            }
        }

        public static void GenerateKey(out string iv, out string key)
        {
            byte[] ivBytes;
            byte[] keyBytes;
            GenerateKey(out ivBytes, out keyBytes);
            // An empty or missing key or IV yields two empty strings instead of hex text.
            if (ivBytes == null || ivBytes.Length == 0 || keyBytes == null || keyBytes.Length == 0)
            {
                iv = string.Empty;
                key = string.Empty;
            }
            else
            {
                // Each byte array is converted to text by KcHexHelper.ToString, which decides the
                // format.
                iv = KcHexHelper.ToString(ivBytes);
                key = KcHexHelper.ToString(keyBytes);
            }
        }
    }
}
