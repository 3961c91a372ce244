/*
 * Stores a license text file as an XML envelope with a version attribute, an RSA-encrypted payload
 * and a signature. EncryptLicenseFile reads the plain text, encrypts it with the string Encrypt
 * extension, which applies RSA with OAEP padding in chunks using the public key, and signs the
 * resulting base64 ciphertext with a private-key container. It then overwrites the source file
 * with the serialized envelope. DecryptLicenseFile reverses this: it deserializes the envelope,
 * checks the signature against the ciphertext, and only then decrypts with the private key.
 * Serialize and Deserialize use XmlSerializer with root "License", so the public properties define
 * the file format.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Security.Cryptography;

using RENMETO.Util.Security;

namespace RENMETO.Util.License
{
	/// <summary>
	/// Encrypted License file.
	/// </summary>
	[XmlRoot("License")]
    public class KcEncryptedLicenseFile
	{
		/// <summary>
		/// Held as a Version; FileVersion exposes it as the string that appears in the XML
		/// attribute.
		/// </summary>
		private Version version;
		private string encryptedData = string.Empty;
        private string signatureData = string.Empty;

		public KcEncryptedLicenseFile()
		{
            version = new Version(0, 0, 0, 0);
            encryptedData = String.Empty;
            // This is a static, process-wide setting, and only this constructor changes it; every
            // RSACryptoServiceProvider created afterwards without its own flags uses the machine
            // key store.
            System.Security.Cryptography.RSACryptoServiceProvider.UseMachineKeyStore = true;
		}

        public KcEncryptedLicenseFile(String version, String data)
        {
            // new Version(string) throws on null or on text not in major.minor[.build[.revision]]
            // form.
            this.version = new Version(version);
            this.encryptedData = data;
        }

        public KcEncryptedLicenseFile(Version version, String data)
        {
            this.version = version;
            this.encryptedData = data;
        }

		[XmlAttribute("Version")]
		public String FileVersion
		{
			get
			{
				return version.ToString();
			}
			set
			{
                if (String.IsNullOrEmpty(value))
                {
                    version = new Version(0, 0, 0, 0);
                    return;
                }

                version = new Version(value);
			}
		}

		[XmlElement("EncryptedData")]
		public String EncryptedData
		{
			get
			{
				return encryptedData;
			}
			set
			{
				encryptedData = value;
			}
		}

        [XmlElement("SignatureData")]
        public string SignatureData
        {
            get
            {
                return signatureData;
            }
            set
            {
                signatureData = value;
            }
        }

		/// <summary>
		/// Serializes the specified file.
		/// </summary>
		/// <param name="stream">The Stream.</param>
		/// <param name="file">The KcEncryptedLicenseFile to serialize.</param>
		public static void Serialize(System.IO.Stream stream, KcEncryptedLicenseFile file)
		{
			// XmlSerializer writes to the stream but leaves it open; the caller owns and closes
			// it.
			XmlSerializer xs = new XmlSerializer(typeof(KcEncryptedLicenseFile));
			xs.Serialize(stream, file);
		}

       
		/// <summary>
		/// Deserializes the specified file.
		/// </summary>
		/// <param name="stream">Encrypted file stream.</param>
		/// <returns>Returns the License file that deserialized.</returns>
		public static KcEncryptedLicenseFile Deserialize(System.IO.Stream stream)
		{
			XmlSerializer xs = new XmlSerializer(typeof(KcEncryptedLicenseFile));
			// Malformed XML or a root element other than License makes XmlSerializer throw
			// InvalidOperationException.
			return xs.Deserialize(stream) as KcEncryptedLicenseFile;
		}

		/// <summary>
		/// Encrypts the license file.
		/// </summary>
		/// <param name="licenseFilePath">license xml file path.</param>
		/// <param name="fileVersion">license file version.</param>
		/// <param name="encryptPublicKey">Public key for encryption</param>
		/// <param name="signPrivateKey">Private key for sign data.</param>
		/// <returns>Returns true if success, false otherwise.</returns>
		public static bool EncryptLicenseFile(string licenseFilePath, string fileVersion, string encryptPublicKey, string signPrivateKey)
		{
			// Declared outside the try block so the finally block can dispose whichever keys were
			// created before a failure.
			KcAsymmetricKey encryptKey = null;
            KcAsymmetricKey signKey = null;

            try
            {
                // A missing path is turned into an exception, which the catch below converts into
                // a false result.
                if (String.IsNullOrEmpty(licenseFilePath) || !File.Exists(licenseFilePath))
                    throw new ApplicationException("License xml file does not exists.");

                KcEncryptedLicenseFile encryptedFile = null;

			    using (FileStream fs = File.OpenRead(licenseFilePath))
			    {
                    using (var sr = new StreamReader(fs))
                    {
                        // The whole file is read as text, and Encrypt later turns it into UTF-16
                        // bytes before encrypting each chunk.
                        var text = sr.ReadToEnd();

                        encryptKey = new KcAsymmetricKey(encryptPublicKey, false);
                        encryptedFile = new KcEncryptedLicenseFile();
                        // A malformed fileVersion throws here and also ends up as false.
                        encryptedFile.FileVersion = fileVersion;
                        encryptedFile.EncryptedData = text.Encrypt(encryptKey);

                        signKey = new KcAsymmetricKey(signPrivateKey, true);
                        // The signature covers the base64 ciphertext string, not the plain text,
                        // so DecryptLicenseFile can verify the file before it decrypts anything.
                        encryptedFile.SignatureData = encryptedFile.EncryptedData.Sign(signKey);
                    }
                }

                // File.OpenWrite does not truncate, so without this delete a shorter envelope
                // would leave trailing bytes of the old plain-text file.
                File.Delete(licenseFilePath);

                using (FileStream outFs = File.OpenWrite(licenseFilePath))
                {
                    Serialize(outFs, encryptedFile);
                }

                return true;
            }
            catch (Exception)
            {
                // Every failure, including bad keys, a bad version or an I/O error, is reported
                // only as false.
                return false;
            }
            finally
            {
                if (encryptKey != null)
                    encryptKey.Dispose();

                if (signKey != null)
                    signKey.Dispose();
            }
		}

		/// <summary>
		/// Decrypt specified license encrypted file.
		/// </summary>
        /// <param name="licenseFilePath">license xml file path.</param>
        /// <param name="decryptPrivateKey">Private key for decryption.</param>
		/// <param name="signaturePublicKey">Public key for signature.</param>
		/// <returns>Returns decrypted license xml string.</returns>
        public static string DecryptLicenseFile(string licenseFilePath, string signaturePublicKey, string decryptPrivateKey)
		{
            // This check sits outside the try block, and there is no catch, so every exception
            // from this method reaches the caller, unlike EncryptLicenseFile.
            if (!File.Exists(licenseFilePath))
                throw new ArgumentException("License file does not exists.", "path");

            KcAsymmetricKey signKey = null;
            KcAsymmetricKey decryptKey = null;

            try
            {
                using (var fs = File.OpenRead(licenseFilePath))
                {
                    var encryptedFile = Deserialize(fs);
                    signKey = new KcAsymmetricKey(signaturePublicKey, false);

                    // Verification uses the public key before the private key is touched, so a
                    // tampered payload or a file signed with another key stops here.
                    if (!encryptedFile.EncryptedData.Verify(encryptedFile.SignatureData, signKey))
                        throw new ApplicationException("License file signature data verify failed.");

                    decryptKey = new KcAsymmetricKey(decryptPrivateKey, true);
                    // The return happens inside the using and try blocks; both keys are disposed
                    // only after decryption has finished.
                    return encryptedFile.EncryptedData.Decrypt(decryptKey);
                }
            }
            finally
            {
                if (signKey != null)
                    signKey.Dispose();

                if (decryptKey != null)
                    decryptKey.Dispose();
            }
		}
	}
}
