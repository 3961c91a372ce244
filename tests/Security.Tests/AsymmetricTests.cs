/*
 * Checks RSA key handling end to end: generating a pair, moving keys through XML and key
 * containers, encrypting strings and bytes, signing, and writing and reading a license file.
 * MakePair deletes its container after export, so each test holds its keys only as XML. Every
 * private KcAsymmetricKey imports into a new container that its using block removes on Dispose.
 * The license test needs two separate pairs, one to encrypt and decrypt and one to sign and
 * verify.
 */
using System;
using System.IO;
using System.Xml;

using RENMETO.Util.License;
using RENMETO.Util.Security;
using Xunit;

namespace RENMETO.Util.Tests
{
    public class AsymmetricTests
    {
        /// <summary>
        /// Makes a 1024-bit pair and gives both halves as XML, as a caller keeps them.
        /// </summary>
        private static void MakePair(out string publicXml, out string privateXml)
        {
            byte[] publicKey;
            string name;
            KcAsymmetricHelper.GenerateKeyPair(1024, out publicKey, out name);
            publicXml = KcAsymmetricHelper.ExportKeyToXml(publicKey);
            privateXml = KcAsymmetricHelper.ExportKeyToXml(name, true);
            KcAsymmetricHelper.DeleteKey(name);
        }

        [Fact]
        public void KeysExportImportAndDelete()
        {
            byte[] publicKey;
            string name;
            KcAsymmetricHelper.GenerateKeyPair(1024, out publicKey, out name);
            Assert.Equal(1024, KcAsymmetricHelper.GetKeySize(publicKey));
            // GetKeySize reads the size from a public blob and from a container name alike.
            Assert.Equal(1024, KcAsymmetricHelper.GetKeySize(name));

            string publicXml = KcAsymmetricHelper.ExportKeyToXml(publicKey);
            string privateXml = KcAsymmetricHelper.ExportKeyToXml(name, true);
            // RSA key XML carries the private exponent in a D element, so its presence tells a
            // private export from a public one.
            Assert.DoesNotContain("<D>", publicXml);
            Assert.Contains("<D>", privateXml);

            byte[] imported;
            string importedName;
            Assert.Equal(1024, KcAsymmetricHelper.ImportKey(publicXml, out imported));
            Assert.Equal(publicKey, imported);
            Assert.Equal(1024, KcAsymmetricHelper.ImportKey(privateXml, out imported, out importedName));
            Assert.Equal(publicKey, imported);
            // Importing the private XML and exporting it again gives it back character for
            // character.
            Assert.Equal(privateXml, KcAsymmetricHelper.ExportKeyToXml(importedName, true));
            KcAsymmetricHelper.DeleteKey(importedName);

            // Once deleted, the container name no longer holds the key.
            KcAsymmetricHelper.DeleteKey(name);
            Assert.NotEqual(privateXml, KcAsymmetricHelper.ExportKeyToXml(name, true));
            // A second DeleteKey on the already deleted name must not throw, or the test fails.
            KcAsymmetricHelper.DeleteKey(name);
        }

        [Fact]
        public void StringsOfAnyLengthAndBytesComeBack()
        {
            string publicXml, privateXml;
            MakePair(out publicXml, out privateXml);
            using (var publicKey = new KcAsymmetricKey(publicXml, false))
            using (var privateKey = new KcAsymmetricKey(privateXml, true))
            {
                // 1024 bits are 128 bytes; OAEP leaves 128 - 42 = 86 bytes, which hold 86 / 2 = 43
                // UTF-16 chars.
                Assert.Equal(43, publicKey.MaxEncryptStringLen);

                string shortText = "licence text";
                Assert.Equal(shortText, shortText.Encrypt(publicKey).Decrypt(privateKey));

                // Three blocks, the last one partly filled.
                string longText = new string('x', 40) + "0123456789abcdefghijklmnopqrstuvwxyz" + new string('y', 30);
                string encrypted = longText.Encrypt(publicKey);
                // The text is 40 + 36 + 30 = 106 chars, split as 43, 43 and 20, so the ciphertext
                // is three blocks of 128 bytes, 384 in all.
                Assert.Equal(3 * publicKey.KeySizeInBytes, Convert.FromBase64String(encrypted).Length);
                Assert.Equal(longText, encrypted.Decrypt(privateKey));

                byte[] data = { 0, 1, 2, 250, 255 };
                Assert.Equal(data, data.Encrypt(publicKey).Decrypt(privateKey));

                // A key imported from public XML has no private container, and decrypting with it
                // throws ArgumentException.
                Assert.Throws<ArgumentException>(() => shortText.Encrypt(publicKey).Decrypt(publicKey));
            }
        }

        [Fact]
        public void SignatureVerifiesOnlyTheSignedText()
        {
            string publicXml, privateXml;
            MakePair(out publicXml, out privateXml);
            using (var publicKey = new KcAsymmetricKey(publicXml, false))
            using (var privateKey = new KcAsymmetricKey(privateXml, true))
            {
                string signature = "signed text".Sign(privateKey);
                Assert.True("signed text".Verify(signature, publicKey));
                // Adding a single char to the text is enough for verification to fail.
                Assert.False("signed text!".Verify(signature, publicKey));
            }
        }

        [Fact]
        public void LicenseFileIsWrittenAndReadBack()
        {
            string encryptPublic, decryptPrivate, signPublic, signPrivate;
            MakePair(out encryptPublic, out decryptPrivate);
            MakePair(out signPublic, out signPrivate);

            // A unique folder keeps runs apart, and the finally block removes it even when an
            // assert fails.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            try
            {
                string path = Path.Combine(folder, "license.xml");
                string text = "<License><Customer>Example Ltd</Customer><Seats>25</Seats><Expires>2030-01-01</Expires></License>";
                File.WriteAllText(path, text);

                // The plain file is replaced in place by XML whose License root element carries
                // the version as an attribute.
                Assert.True(KcEncryptedLicenseFile.EncryptLicenseFile(path, "1.2.3.4", encryptPublic, signPrivate));
                var doc = new XmlDocument();
                doc.Load(path);
                Assert.Equal("License", doc.DocumentElement.Name);
                Assert.Equal("1.2.3.4", doc.DocumentElement.GetAttribute("Version"));

                Assert.Equal(text, KcEncryptedLicenseFile.DecryptLicenseFile(path, signPublic, decryptPrivate));

                KcEncryptedLicenseFile file;
                using (var fs = File.OpenRead(path))
                    file = KcEncryptedLicenseFile.Deserialize(fs);
                // Both A and B are Base64 characters, so the swap changes the ciphertext without
                // breaking its format, and decryption is expected to reject it with
                // ApplicationException.
                file.EncryptedData = (file.EncryptedData[0] == 'A' ? "B" : "A") + file.EncryptedData.Substring(1);
                using (var fs = File.Create(path))
                    KcEncryptedLicenseFile.Serialize(fs, file);
                Assert.Throws<ApplicationException>(() => KcEncryptedLicenseFile.DecryptLicenseFile(path, signPublic, decryptPrivate));

                string missing = Path.Combine(folder, "missing.xml");
                // A missing file gives false when encrypting but throws ArgumentException when
                // decrypting.
                Assert.False(KcEncryptedLicenseFile.EncryptLicenseFile(missing, "1.0", encryptPublic, signPrivate));
                Assert.Throws<ArgumentException>(() => KcEncryptedLicenseFile.DecryptLicenseFile(missing, signPublic, decryptPrivate));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
