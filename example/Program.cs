/*
 * Runs one library operation per command-line verb and returns 0 on success, 1 otherwise. Each
 * verb needs an exact argument count, except script, which takes two or more; anything unmatched
 * prints the usage text. Keys writes the two XML files that the license verbs then take by path.
 */
using System;
using System.Collections.Generic;
using System.IO;

using RENMETO.Util;
using RENMETO.Util.License;
using RENMETO.Util.MCE;
using RENMETO.Util.Security;

namespace Example
{
    /// <summary>
    /// Calls the library as a caller would: one verb for each thing it does.
    /// </summary>
    public static class Program
    {
        private const string Usage = "usage: Example script FILE [binary] | keys NAME"
            + " | license-encrypt FILE VERSION ENCRYPT_PUBLIC_XML SIGN_PRIVATE_XML"
            + " | license-decrypt FILE SIGN_PUBLIC_XML DECRYPT_PRIVATE_XML"
            + " | mce FOLDER PORT MESSAGE | pipe NAME MESSAGE";

        public static int Main(string[] args)
        {
            // With no arguments the verb is empty, so it matches no branch and ends at the usage
            // text.
            string verb = args.Length > 0 ? args[0] : string.Empty;
            // Arguments after the third are ignored, and only the exact word binary selects the
            // binary format.
            if (verb == "script" && args.Length >= 2)
                return Script(args[1], args.Length > 2 && args[2] == "binary");

            if (verb == "keys" && args.Length == 2)
            {
                byte[] publicKey;
                string privateKeyName;
                KcAsymmetricHelper.GenerateKeyPair(1024, out publicKey, out privateKeyName);
                File.WriteAllText(args[1] + ".public.xml", KcAsymmetricHelper.ExportKeyToXml(publicKey));
                File.WriteAllText(args[1] + ".private.xml", KcAsymmetricHelper.ExportKeyToXml(privateKeyName, true));
                // Deleting the container after export leaves the private key only in the written
                // XML file.
                KcAsymmetricHelper.DeleteKey(privateKeyName);
                return 0;
            }

            if (verb == "license-encrypt" && args.Length == 5)
            {
                // The last two arguments are paths, and their file contents, not the paths, go to
                // the library.
                bool done = KcEncryptedLicenseFile.EncryptLicenseFile(args[1], args[2], File.ReadAllText(args[3]), File.ReadAllText(args[4]));
                Console.WriteLine(done ? "encrypted" : "not encrypted");
                return done ? 0 : 1;
            }

            if (verb == "license-decrypt" && args.Length == 4)
            {
                // Prints the decrypted text; a failure shows as an exception, not as an exit code
                // of 1.
                Console.WriteLine(KcEncryptedLicenseFile.DecryptLicenseFile(args[1], File.ReadAllText(args[2]), File.ReadAllText(args[3])));
                return 0;
            }

            string response;
            if (verb == "mce" && args.Length == 4)
            {
                // A port that is not a number makes int.Parse throw instead of printing usage; the
                // wait for an answer is five seconds.
                bool answered = new Client(args[1], int.Parse(args[2])).SendMessage(args[3], out response, TimeSpan.FromSeconds(5));
                Console.WriteLine(answered ? response : "no answer");
                return answered ? 0 : 1;
            }

            if (verb == "pipe" && args.Length == 3)
            {
                bool answered = new KcNamedPipeClient(args[1]).SendMessage(args[2], out response);
                Console.WriteLine(answered ? response : "no reply");
                return answered ? 0 : 1;
            }

            Console.Error.WriteLine(Usage);
            return 1;
        }

        private static int Script(string path, bool binary)
        {
            // The second argument true keeps the bit inversion that the tests pair with inverted
            // binary files.
            var reader = new KcScriptReader(binary, true);
            if (!reader.Load(path))
            {
                Console.Error.WriteLine("could not load " + path);
                return 1;
            }

            IList<string> sections;
            reader.FindSections(out sections);
            foreach (string section in sections)
            {
                Console.WriteLine("[" + section + "]");
                Dictionary<string, List<string>> values;
                reader.FindKeyValues(section, out values);
                foreach (KeyValuePair<string, List<string>> pair in values)
                {
                    foreach (string value in pair.Value)
                        Console.WriteLine(pair.Key + "=" + value);
                }
            }
            return 0;
        }
    }
}
