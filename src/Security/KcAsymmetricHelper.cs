using System;
using System.Linq;
using System.Text;
using System.Security;
using System.Security.Cryptography;

namespace RENMETO.Util.Security
{
	/// <summary>
	/// Asymmetric encrypt.
	/// </summary>
	public static class KcAsymmetricHelper
	{
		/// <summary>
		/// UTF-16 little-endian uses two bytes per char, so a string of n chars encrypts as 2n
		/// bytes.
		/// </summary>
		public static byte[] ToUnicode(this string source)
		{
			return Encoding.Unicode.GetBytes(source);
		}

		public static string UnicodeToString(this byte[] source)
		{
			return Encoding.Unicode.GetString(source);
		}

		/// <summary>
		/// Decodes Base64 text into bytes and throws FormatException on invalid text.
		/// Base64ToString does the reverse.
		/// </summary>
		public static byte[] ToBase64(this string source)
		{
			return Convert.FromBase64String(source);
		}

		public static string Base64ToString(this byte[] source)
		{
			return Convert.ToBase64String(source);
		}

        /// <summary>
		/// Encrypts the specified string.
		/// </summary>
		/// <remarks>
		/// Use RSA algorithm and OAEP padding for encryption.
		/// </remarks>
		/// <param name="source">The string to encrypt</param>
		/// <param name="key">Asymmetric key object, the methods can use private key or public key .</param>
		/// <returns>Returns additional information by string that encrypted value.</returns>
		public static string Encrypt(this string source, KcAsymmetricKey key)
		{
            // Long strings are split into chunks of MaxEncryptStringLen chars. Each chunk is
            // encrypted on its own, and the RSA outputs are concatenated. For example, with 100
            // chars per chunk and a 1024-bit key, 250 chars give 2 full chunks plus 1 of 50, which
            // is 3 × 128 = 384 bytes.
            int encryptSize = key.MaxEncryptStringLen;
            // An empty string also takes this path and still produces one full RSA block.
            if (source.Length <= encryptSize)  //encrypt small size data.
            {
                return EncryptData(source.ToUnicode(), key.PublicKey).Base64ToString();
            }

            int countOfEncrypt = source.Length / encryptSize;
            int modCount = source.Length % encryptSize;
            int encryptDataSize = 0;
            if (modCount > 0)
                encryptDataSize = (countOfEncrypt + 1) * key.KeySizeInBytes;
            else
                encryptDataSize = countOfEncrypt * key.KeySizeInBytes;

            byte[] encryptData = new byte[encryptDataSize];

            //encrypt large size data.
            for (int i = 0; i < countOfEncrypt; i++)
            {
                byte[] data = EncryptData(source.Substring(encryptSize * i, encryptSize).ToUnicode(), key.PublicKey);
                // RSA output always has the modulus length, so i * data.Length equals i *
                // KeySizeInBytes and the blocks sit back to back.
                Array.Copy(data, 0, encryptData, i * data.Length, data.Length);
            }

            if(modCount > 0)
            {
                byte[] modData = EncryptData(source.Substring(key.MaxEncryptStringLen * countOfEncrypt, modCount).ToUnicode(), key.PublicKey);
                Array.Copy(modData, 0, encryptData, countOfEncrypt * modData.Length, modData.Length);
            }

            return encryptData.Base64ToString();
		}

		/// <summary>
		/// Decrypts the specified string.
		/// </summary>
		/// <remarks>
		/// Use RSA algorithm and OAEP padding for decryption.
		/// </remarks>
		/// <param name="source">The string to decrypt.</param>
		/// <param name="key">Asymmetric key object, the method must use private key.</param>
		/// <returns>Returns decrypted data by string.</returns>
		public static string Decrypt(this string source, KcAsymmetricKey key)
		{
			// Decryption opens the private key by container name, so a key without one cannot
			// decrypt.
			if (string.IsNullOrEmpty(key.PrivateKeyName))
				throw new ArgumentException("private key name can not be null or empty.", "privateKeyContainerName");

            var keySize = key.KeySizeInBytes;
			var buffer = source.ToBase64();
            // One block is decoded directly. Otherwise the buffer is cut into whole blocks, and
            // trailing bytes short of a block are ignored.
            if (buffer.Length == keySize)
            {
                return DecryptData(buffer, key.PrivateKeyName).UnicodeToString();
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                int count = buffer.Length / keySize;
                // One buffer is reused, and every pass overwrites all keySize bytes.
                var dataBuffer = new byte[keySize];
                for (int i = 0; i < count; i++)
                {
                    Array.Copy(buffer, i * keySize, dataBuffer, 0, keySize);
                    // Each chunk holds whole UTF-16 chars from Encrypt, so the decoded pieces can
                    // be appended in order.
                    sb.Append(DecryptData(dataBuffer, key.PrivateKeyName).UnicodeToString());
                }
                
                return sb.ToString();
            }
		}

		/// <summary>
		/// Encrypts the specified bytes.
		/// </summary>
		/// <remarks>
		/// Use RSA algorithm and OAEP padding for encryption.
		/// </remarks>
		/// <param name="source">The bytes to encrypt.</param>
		/// <param name="key">Asymmetric key object, the methods can use private key or public key .</param>
		/// <returns>Returns encrypted data.</returns>
		public static byte[] Encrypt(this byte[] source, KcAsymmetricKey key)
		{
            return EncryptData(source, key.PublicKey);
		}

		/// <summary>
		/// Decrypts the specified bytes.
		/// </summary>
		/// <remarks>
		/// Use RSA algorithm and OAEP padding for decryption.
		/// </remarks>
		/// <param name="source">The bytes to decrypt.</param>
		/// <param name="key">Asymmetric key object, the method must use private key.</param>
		/// <returns>Returns decrypted data.</returns>
		public static byte[] Decrypt(this byte[] source, KcAsymmetricKey key)
		{
            return DecryptData(source, key.PrivateKeyName);
		}

		/// <summary>
		/// Signatures the specified string.
		/// </summary>
		/// <param name="source">The string to sign.</param>
		/// <param name="key">Asymmetric key object, the methods can use private key or public key.</param>
		/// <returns>Returns the signature by string.</returns>
		public static string Sign(this string source, KcAsymmetricKey key)
		{
            return (SignData(source.ToUnicode(), key.PrivateKeyName)).Base64ToString();
		}

		/// <summary>
		/// Determines whether the signature matches the source.
		/// </summary>
		/// <param name="source">The source data.</param>
		/// <param name="signature">The signature.</param>
		/// <param name="key">Asymmetric key object, the methods can use private key or public key .</param>
		/// <returns>Returns true if the signature matches the source, false otherwise.</returns>
		public static bool Verify(this string source, string signature, KcAsymmetricKey key)
		{
            return VerifyData(source.ToUnicode(), signature.ToBase64(), key.PublicKey);
		}

		/// <summary>
		/// Signatures the specified bytes.
		/// </summary>
		/// <param name="source">The bytes to sign.</param>
		/// <param name="key">Asymmetric key object, the methods can use private key or public key.</param>
		/// <returns>Returns signed data.</returns>
		public static byte[] Sign(this byte[] source, KcAsymmetricKey key)
		{
            return SignData(source, key.PrivateKeyName);
		}

		/// <summary>
		/// Determines whether the signature matches the source.
		/// </summary>
		/// <param name="source">The source data.</param>
		/// <param name="signature">The signature.</param>
		/// <param name="key">Asymmetric key object, the methods can use private key or public key .</param>
		/// <returns>Returns true if the signature matches the source, false otherwise.</returns>
		public static bool Verify(this byte[] source, byte[] signature, KcAsymmetricKey key)
		{
            return VerifyData(source, signature, key.PublicKey);
        }

        #region key and data methods

        /// <summary>
        /// Uses a temporary provider with no container name and loads only the public blob. Clear
        /// releases it.
        /// </summary>
        public static byte[] EncryptData(byte[] dataToEncrypt, byte[] publicKey)
        {
            CspParameters cspParams = new CspParameters();
            cspParams.Flags = CspProviderFlags.UseMachineKeyStore;

            RSACryptoServiceProvider rsaProvider1 = null;
            try
            {
                //rsaProvider1 is used to encrypt data.
                rsaProvider1 = new RSACryptoServiceProvider(cspParams);
                rsaProvider1.ImportCspBlob(publicKey);
                // true selects OAEP padding with SHA-1, which allows at most keyBytes − 42 bytes
                // per call. A 1024-bit key allows 86 bytes, which is 43 UTF-16 chars.
                return rsaProvider1.Encrypt(dataToEncrypt, true);
            }
            finally
            {
                if (rsaProvider1 != null)
                    rsaProvider1.Clear();
            }
        }

        /// <summary>
        /// The private key is read from the persisted machine container of this name. If the
        /// container does not exist, the provider creates a new key, and decryption then fails.
        /// </summary>
        public static byte[] DecryptData(byte[] dataToDecrypt, string privateKeyContainerName)
        {
            CspParameters cspParams = new CspParameters();
            cspParams.Flags = CspProviderFlags.UseMachineKeyStore;
            cspParams.KeyContainerName = privateKeyContainerName;

            RSACryptoServiceProvider rsaProvider1 = null;
            try
            {
                //rsaProvider1 is used to decrypt data.
                rsaProvider1 = new RSACryptoServiceProvider(cspParams);
                return rsaProvider1.Decrypt(dataToDecrypt, true);
            }
            finally
            {
                if (rsaProvider1 != null)
                    rsaProvider1.Clear();
            }
        }

        public static byte[] SignData(byte[] dataToSign, string privateKeyContainerName)
        {
            CspParameters cspParams = new CspParameters();
            cspParams.Flags = CspProviderFlags.UseMachineKeyStore;
            cspParams.KeyContainerName = privateKeyContainerName;

            RSACryptoServiceProvider rsaProvider1 = null;
            try
            {
                //rsaProvider1 is used to sign data.
                rsaProvider1 = new RSACryptoServiceProvider(cspParams);

                // PKCS#1 v1.5 signature over a SHA-1 hash. VerifyData must use the same hash.
                return rsaProvider1.SignData(dataToSign, new SHA1CryptoServiceProvider());
            }
            finally
            {
                if (rsaProvider1 != null)
                    rsaProvider1.Clear();
            }
        }

        public static bool VerifyData(byte[] dataToVerify, byte[] signature, byte[] publicKey)
        {
            CspParameters cspParams = new CspParameters();
            cspParams.Flags = CspProviderFlags.UseMachineKeyStore;

            RSACryptoServiceProvider rsaProvider1 = null;
            try
            {
                //rsaProvider1 is used to verify signature.
                rsaProvider1 = new RSACryptoServiceProvider(cspParams);
                rsaProvider1.ImportCspBlob(publicKey);

                return rsaProvider1.VerifyData(dataToVerify, new SHA1CryptoServiceProvider(), signature);
            }
            finally
            {
                if (rsaProvider1 != null)
                    rsaProvider1.Clear();
            }
        }

        /// <summary>
        /// Turning off persistence and then calling Clear removes the named container from the
        /// machine store. A container that did not exist is created and then removed.
        /// </summary>
        public static void DeleteKey(string privateKeyContainerName)
        {
            var cspp = new CspParameters();
            cspp.Flags = CspProviderFlags.UseMachineKeyStore;
            cspp.KeyContainerName = privateKeyContainerName;

            var rsa = new RSACryptoServiceProvider(cspp);
            rsa.PersistKeyInCsp = false;
            rsa.Clear();
        }

        public static int ImportKey(string publicKeyXmlString, out byte[] publicKey)
        {
            CspParameters cspParams = new CspParameters();
            cspParams.Flags = CspProviderFlags.UseMachineKeyStore;

            RSACryptoServiceProvider rsaProvider1 = null;
            try
            {
                rsaProvider1 = new RSACryptoServiceProvider(cspParams);
                rsaProvider1.FromXmlString(publicKeyXmlString);
                // false exports only the public part, so no private material leaves this method.
                publicKey = rsaProvider1.ExportCspBlob(false);
                // The size is in bits, not bytes.
                return rsaProvider1.KeySize;
            }
            finally
            {
                if (rsaProvider1 != null)
                    rsaProvider1.Clear();
            }
        }

        /// <summary>
        /// Loads the private XML into a new GUID-named container. PersistKeyInCsp keeps the key
        /// after Clear, so the caller owns privateKeyName and must call DeleteKey to remove it.
        /// </summary>
        public static int ImportKey(string privateKeyXmlString, out byte[] publicKey, out string privateKeyName)
        {
            RSACryptoServiceProvider rsaProvider1 = null;
            try
            {
                CspParameters cspParams = new CspParameters();
                cspParams.Flags = CspProviderFlags.UseMachineKeyStore;
                cspParams.KeyContainerName = Guid.NewGuid().ToString();

                rsaProvider1 = new RSACryptoServiceProvider(cspParams);
                rsaProvider1.FromXmlString(privateKeyXmlString);
                rsaProvider1.PersistKeyInCsp = true;

                publicKey = rsaProvider1.ExportCspBlob(false);
                privateKeyName = cspParams.KeyContainerName;
                return rsaProvider1.KeySize;
            }
            finally
            {
                if (rsaProvider1 != null)
                    rsaProvider1.Clear();
            }
        }

        public static int GetKeySize(byte[] publicKey)
        {
            CspParameters cspParams = new CspParameters();
            cspParams.Flags = CspProviderFlags.UseMachineKeyStore;

            RSACryptoServiceProvider rsaProvider1 = null;
            try
            {
                rsaProvider1 = new RSACryptoServiceProvider(cspParams);
                rsaProvider1.ImportCspBlob(publicKey);
                return rsaProvider1.KeySize;
            }
            finally
            {
                if (rsaProvider1 != null)
                    rsaProvider1.Clear();
            }
        }

        public static int GetKeySize(string privateKeyName)
        {
            RSACryptoServiceProvider rsaProvider1 = null;
            try
            {
                rsaProvider1 = new RSACryptoServiceProvider(new CspParameters { Flags = CspProviderFlags.UseMachineKeyStore, KeyContainerName = privateKeyName });
                return rsaProvider1.KeySize;
            }
            finally
            {
                if (rsaProvider1 != null)
                    rsaProvider1.Clear();
            }
        }

        public static string ExportKeyToXml(byte[] publicKey)
        {
            CspParameters cspParams = new CspParameters();
            cspParams.Flags = CspProviderFlags.UseMachineKeyStore;

            RSACryptoServiceProvider rsaProvider1 = null;
            try
            {
                rsaProvider1 = new RSACryptoServiceProvider(cspParams);
                rsaProvider1.ImportCspBlob(publicKey);
                return rsaProvider1.ToXmlString(false);
            }
            finally
            {
                if (rsaProvider1 != null)
                    rsaProvider1.Clear();
            }
        }

        /// <summary>
        /// When bNeedPrivateKey is true, the XML also holds the private parameters.
        /// </summary>
        public static string ExportKeyToXml(string privateKeyName, bool bNeedPrivateKey)
        {
            RSACryptoServiceProvider rsaProvider1 = null;
            try
            {
                rsaProvider1 = new RSACryptoServiceProvider(new CspParameters { Flags = CspProviderFlags.UseMachineKeyStore, KeyContainerName = privateKeyName });
                return rsaProvider1.ToXmlString(bNeedPrivateKey);
            }
            finally
            {
                if (rsaProvider1 != null)
                    rsaProvider1.Clear();
            }
        }

        /// <summary>
        /// keysize is in bits. The named container persists after Clear, and the returned name is
        /// required later to sign or decrypt.
        /// </summary>
        public static void GenerateKeyPair(int keysize, out byte[] publicKey, out string privateKeyContainerName)
        {
            privateKeyContainerName = Guid.NewGuid().ToString();

            CspParameters cspParams = new CspParameters();
            cspParams.Flags = CspProviderFlags.UseMachineKeyStore;
            cspParams.KeyContainerName = privateKeyContainerName;

            RSACryptoServiceProvider rsaProvider1 = null;
            try
            {
                rsaProvider1 = new RSACryptoServiceProvider(keysize, cspParams);
                publicKey = rsaProvider1.ExportCspBlob(false);
            }
            finally
            {
                if (rsaProvider1 != null)
                    rsaProvider1.Clear();
            }
        }

        #endregion
    }
}
