using System;

namespace RENMETO.Util.Security
{
    /// <summary>
    /// Asymmetric key made from an RSA key in XML form.
    /// </summary>
    public class KcAsymmetricKey : IDisposable
    {
        private byte[] publicKey;
        private string privateKeyName = string.Empty;
        private int keySizeInBytes;

        /// <summary>
        /// Imports the key. A private key is put in a new key container, which Dispose removes.
        /// </summary>
        /// <param name="key">RSA key as XML, as ExportKeyToXml gives it.</param>
        /// <param name="isPrivateKey">True if the XML holds the private key.</param>
        public KcAsymmetricKey(string key, bool isPrivateKey)
        {
            int keySize;
            if (isPrivateKey)
                keySize = KcAsymmetricHelper.ImportKey(key, out publicKey, out privateKeyName);
            else
                keySize = KcAsymmetricHelper.ImportKey(key, out publicKey);

            keySizeInBytes = keySize / 8;
        }

        /// <summary>
        /// Public key as CSP blob.
        /// </summary>
        public byte[] PublicKey
        {
            get { return publicKey; }
        }

        /// <summary>
        /// Key container name of the private key; empty for a public key.
        /// </summary>
        public string PrivateKeyName
        {
            get { return privateKeyName; }
        }

        public int KeySizeInBytes
        {
            get { return keySizeInBytes; }
        }

        /// <summary>
        /// The longest string that one RSA block holds: OAEP with SHA-1 takes 42 bytes of a block,
        /// and each char is 2 bytes of UTF-16.
        /// </summary>
        public int MaxEncryptStringLen
        {
            get { return (keySizeInBytes - 42) / 2; }
        }

        public void Dispose()
        {
            if (!string.IsNullOrEmpty(privateKeyName))
            {
                KcAsymmetricHelper.DeleteKey(privateKeyName);
                privateKeyName = string.Empty;
            }
        }
    }
}
