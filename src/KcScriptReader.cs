/*
 * Reads an INI-style configuration, either as text lines or as length-prefixed binary records,
 * into a map of section name to key to a list of values. Load clears the map first, then fills it
 * with the text or binary loader that SaveAsBinaryFile selects. On success it remembers the path,
 * and on failure it clears the map again. SaveAsBinaryFile and EncryptBinaryFile must therefore be
 * set before Load. The typed R_ readers and GetKeyValue all look up the first value stored for a
 * trimmed, case-sensitive key.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.IO;
using System.Diagnostics;

namespace RENMETO.Util
{
    /// <summary>
    /// RENMETO optimization config reader
    /// </summary>
    public class KcScriptReader
    {
        /// <summary>
        /// Classifies a line. The numeric values also serve as the 2-byte record tag in the binary
        /// format, where only KeyValue (2) is used.
        /// </summary>
        enum LineType
        {
            Unknown = -1,
            Comment = 0,    // including blank line
            Section = 1,    // [section]
            KeyValue = 2,   // key=value
            Script = 3,
        }

        private string filePath;                            // script file path
        private bool saveAsBinaryFile;                      // use binary format for config file
        private bool encryptBinaryFile;                     // encrypt binary format

        /// <summary>
        /// Maps section name to key to values in file order. A key that is repeated within a
        /// section gets one entry per occurrence.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<string>>> sections;
        private string defaultSectionName;

        public KcScriptReader()
        {
            saveAsBinaryFile = false;
            // Text mode is the default. The inversion flag is on by default but is consulted only
            // when a binary file is loaded.
            encryptBinaryFile = true;
            filePath = string.Empty;
            sections = new Dictionary<string, Dictionary<string, List<string>>>();
        }

        public KcScriptReader(bool binary, bool encrypt)
        {
            saveAsBinaryFile = binary;
            encryptBinaryFile = encrypt;
            filePath = string.Empty;
            sections = new Dictionary<string, Dictionary<string, List<string>>>();
        }

        public string FilePath
        {
            get { return filePath; }
            set { filePath = value; }
        }

        public bool SaveAsBinaryFile
        {
            get { return saveAsBinaryFile; }
            set { saveAsBinaryFile = value; }
        }

        public bool EncryptBinaryFile
        {
            get { return encryptBinaryFile; }
            set { encryptBinaryFile = value; }
        }

        public bool SetFilePath(string scriptFilePath)
        {
            return SetFilePath(scriptFilePath, true);
        }

        public bool SetFilePath(string scriptFilePath, bool bLoad)
        {
            // When loading, filePath changes only if the load succeeds. Without loading, the path
            // is stored as given and nothing is checked.
            if (bLoad)
                return Load(scriptFilePath);
            filePath = scriptFilePath;
            return true;
        }

        /// <summary>
        /// Load file
        /// </summary>
        /// <returns></returns>
        public bool Load()
        {
            return Load(filePath);
        }

        public bool Load(string scriptFilePath)
        {
            RemoveAll();

            string targetFilePath;
            // An empty argument falls back to the stored path, so Load() and Load("") behave
            // alike.
            if (scriptFilePath == null || scriptFilePath == string.Empty)
                targetFilePath = filePath;
            else
                targetFilePath = scriptFilePath;

            if (targetFilePath == null || targetFilePath == string.Empty)
                return false;

            if (!File.Exists(targetFilePath))
                return false;

            bool result;

            if (saveAsBinaryFile)
                result = LoadBinaryFile(targetFilePath);
            else
                result = LoadTextFile(targetFilePath);

            // A partial load is discarded, so the map is either complete or empty after Load.
            if (!result)
                RemoveAll();
            else
                filePath = targetFilePath;
            return result;
        }

        /// <summary>
        /// Open script file using text mode
        /// </summary>
        /// <param name="targetFilePath"></param>
        /// <returns></returns>
        private bool LoadTextFile(string targetFilePath)
        {
            try
            {
                // The ASCII default applies only when no byte order mark is found. A UTF-8 or
                // UTF-16 BOM switches the decoding.
                using (StreamReader sr = new StreamReader(targetFilePath, Encoding.ASCII, true))
                {
                    string line;
                    string lastSectionName = null;
                    while ((line = sr.ReadLine()) != null)
                    {
                        LineType lt = GetLineType(line);
                        switch (lt)
                        {
                            case LineType.Section:
                                int barIdx = 0;
                                // This checks the untrimmed line, while GetLineType trims it
                                // first. An indented header such as "  [A]" is therefore ignored
                                // here, and the keys after it stay in the previous section.
                                if (line[0] == '[')
                                {
                                    if ((barIdx = line.LastIndexOf(']')) >= 1)
                                    {
                                        // "[ Net ]" gives "Net". "[]" gives an empty name and is
                                        // ignored. With "[a]b]" the last bracket counts, which
                                        // gives "a]b".
                                        string sectionName = line.Substring(1, barIdx - 1).Trim();
                                        if (sectionName != string.Empty)
                                        {
                                            lastSectionName = sectionName;
                                            if (!sections.ContainsKey(lastSectionName))
                                                sections.Add(lastSectionName, new Dictionary<string, List<string>>());
                                        }
                                    }
                                }
                                break;
                            case LineType.KeyValue:
                                // A key line before any section throws. The catch below turns this
                                // into a failed Load.
                                if (lastSectionName == null)
                                    throw new ApplicationException("Script file does not have section");

                                int eqIdx = line.IndexOf('=');
                                if (eqIdx >= 1)
                                {
                                    string key = line.Substring(0, eqIdx).Trim();    // ignore space
                                    // A key containing a quote is skipped. A line ending in "=",
                                    // such as "key=", is also dropped, but "key= " passes and
                                    // stores an empty value.
                                    if (key.IndexOf("\"") < 0 && eqIdx < (line.Length - 1))
                                    {
                                        // "Port = 80" stores key "Port" with value "80".
                                        string value = line.Substring(eqIdx + 1).Trim();    // ignore space

                                        Dictionary<string, List<string>> sect = sections[lastSectionName];
                                        if (sect.ContainsKey(key))
                                        {
                                            // With "a=1" then "a=2" the list becomes ["1","2"],
                                            // and GetKeyValue returns "1".
                                            sect[key].Add(value);
                                        }
                                        else
                                        {
                                            List<string> valueList = new List<string>();
                                            valueList.Add(value);

                                            sect.Add(key, valueList);
                                        }
                                    }
                                }
                                break;
                            case LineType.Unknown:
                            case LineType.Comment:
                            case LineType.Script:
                            default:
                                break;
                        }
                    } // while
                }

                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Get line type: blank/comment/key = value...
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        private LineType GetLineType(string line)
        {
            // Classification uses the trimmed line, so leading spaces are allowed before ';', '['
            // or a key.
            string trimmed = line.Trim();
            if (trimmed == string.Empty) // blank
                return LineType.Comment;

            char c = trimmed[0];
            if (c == ';')   // comment
                return LineType.Comment;
            
            // A ']' is required at index 1 or later, so a lone "[" falls through to the key and
            // script checks.
            if (c == '[' && trimmed.LastIndexOf(']') >= 1)
                return LineType.Section;

            int eqIdx = trimmed.IndexOf('=');
            // "=x" has '=' at index 0 and becomes Script. "\"a\"=b" has a quote in its key part
            // and becomes Script too. Both loaders ignore Script lines.
            if (eqIdx >= 1 && trimmed.Substring(0, eqIdx).Trim().IndexOf("\"") < 0)    // it's key=value
                return LineType.KeyValue;

            return LineType.Script;
        }

        /// <summary>
        /// Determine text file encoding
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        private Encoding GetTextFileEncoding(FileStream stream)
        {
            if (stream.Length < 2)
                return Encoding.ASCII;

            int c1, c2, c3;

            c1 = stream.ReadByte();
            c2 = stream.ReadByte();
            c3 = stream.ReadByte();

            if (c1 == 0xff && c2 == 0xfe)
            {
                stream.Seek(2, SeekOrigin.Begin);
                return Encoding.Unicode;
            }

            if (c1 == 0xfe && c2 == 0xff)
            {
                stream.Seek(2, SeekOrigin.Begin);
                return Encoding.BigEndianUnicode;
            }

            if (c3 == -1)
            {
                stream.Seek(0, SeekOrigin.Begin);
                return Encoding.ASCII;
            }

            if (c1 == 0xef && c2 == 0xbb && c3 == 0xbf)
            {
                stream.Seek(3, SeekOrigin.Begin);
                return Encoding.UTF8;
            }

            stream.Seek(0, SeekOrigin.Begin);
            return Encoding.ASCII;
        }

        /// <summary>
        /// Load binary optimization file
        /// </summary>
        /// <param name="targetFilePath"></param>
        /// <returns></returns>
        private bool LoadBinaryFile(string targetFilePath)
        {
            try
            {
                using (FileStream reader = File.OpenRead(targetFilePath))
                {
                    byte[] buff = new byte[4096];

                    // The file starts with a 2-byte header that must read as zero and an 8-byte
                    // header that must equal a fixed constant. Any mismatch throws into the catch,
                    // so Load returns false.
                    if (reader.Read(buff, 0, 2) != 2)
                        throw new ApplicationException("Read header 1 failed.");
                    if (BitConverter.ToUInt16(buff, 0) != 0)
                        throw new ApplicationException("Header 1 verify failed.");

                    if (reader.Read(buff, 0, 8) != 8)
                        throw new ApplicationException("Read head 2 failed.");
                    if (BitConverter.ToUInt64(buff, 0) != 13916036205ul)
                        throw new ApplicationException("Header 2 verify failed.");

                    while (reader.Position < reader.Length)
                    {
                        // Each record is a 4-byte size followed by that many bytes. BitConverter
                        // uses the machine's byte order.
                        if (reader.Read(buff, 0, 4) != 4)
                            throw new ApplicationException("Read size failed.");

                        UInt32 size = BitConverter.ToUInt32(buff, 0);
                        // A zero size means a record with no body, so only the 4 size bytes are
                        // consumed.
                        if (size <= 0)
                            continue;

                        // A size above the 4096-byte buffer makes Read throw, so the whole load
                        // fails.
                        if (reader.Read(buff, 0, (int)size) != (int)size)
                            throw new ApplicationException("Read file content failed.");

                        if (encryptBinaryFile)
                        {
                            // Inversion is done in place on the record bytes before any field is
                            // parsed, so the type tag and strings are read from the restored
                            // bytes.
                            for (int i = 0; i < size; i++)
                                buff[i] = (byte)~buff[i];
                        }

                        // The record body starts with a 2-byte type tag. Section, key and value
                        // then follow at offset 2 as length-prefixed strings.
                        LineType lt = (LineType)BitConverter.ToUInt16(buff, 0);
                        switch (lt)
                        {
                            case LineType.KeyValue:
                                string section, key, value;

                                int offset = ReadString(buff, 2, out section);
                                if (section != string.Empty)
                                {
                                    // ReadString returns 4 plus the byte length, so offsets add
                                    // up. A section "A" of 2 bytes returns 6, and the key starts
                                    // at 2 + 6 = 8.
                                    offset += ReadString(buff, 2 + offset, out key);
                                    ReadString(buff, 2 + offset, out value);

                                    if (key != string.Empty && key.IndexOf("\"") < 0)
                                    {
                                        // Unlike the text loader, binary records create their
                                        // section on first use, since there are no section
                                        // records.
                                        if (!sections.ContainsKey(section))
                                            sections.Add(section, new Dictionary<string, List<string>>());

                                        Dictionary<string, List<string>> sect = sections[section];
                                        if (sect.ContainsKey(key))
                                        {
                                            sect[key].Add(value);
                                        }
                                        else
                                        {
                                            List<string> valueList = new List<string>();
                                            valueList.Add(value);

                                            sect.Add(key, valueList);
                                        }
                                    }
                                }
                                break;
                            case LineType.Unknown:
                            case LineType.Comment:
                            case LineType.Section:
                            case LineType.Script:
                            default:
                                break;
                        }
                    } // while
                }

                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Read a string for binary buffer
        /// </summary>
        /// <param name="buff"></param>
        /// <param name="offset"></param>
        /// <param name="str"></param>
        /// <returns></returns>
        private int ReadString(byte[] buff, int offset, out string str)
        {
            // The prefix counts bytes, not characters: "AB" in UTF-16 is 4 bytes. The decoded
            // string is trimmed. Zero length yields an empty string but still consumes the 4
            // prefix bytes.
            UInt32 size = BitConverter.ToUInt32(buff, offset);
            if (size > 0)
                str = Encoding.Unicode.GetString(buff, offset + 4, (int)size).Trim();
            else
                str = string.Empty;
            return (int)size + 4;
        }

        /// <summary>
        /// Remove info in memory
        /// </summary>
        private void RemoveAll()
        {
            // The inner lists and dictionaries are emptied too, not just the outer map.
            // Dictionaries or lists a caller got from FindKeyValues are the live objects, so they
            // are emptied on the next Load.
            if (sections.Count == 0)
                return;

            foreach (KeyValuePair<string, Dictionary<string, List<string>>> pair in sections)
            {
                foreach (KeyValuePair<string, List<string>> pair2 in pair.Value)
                    pair2.Value.Clear();

                pair.Value.Clear();
            }

            sections.Clear();
        }

        public string DefaultSectionName
        {
            get { return defaultSectionName; }
            set { defaultSectionName = value; }
        }

        /// <summary>
        /// Get the 1st value for keyName in default section
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="keyValue"></param>
        /// <returns></returns>
        public bool GetKeyValue(string keyName, ref string keyValue)
        {
            // A null or blank DefaultSectionName makes this return false.
            return GetKeyValue(keyName, defaultSectionName, ref keyValue);
        }

        /// <summary>
        /// Get the 1st value of keyName in section sectionName
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="sectionName"></param>
        /// <param name="keyValue"></param>
        /// <returns></returns>
        public bool GetKeyValue(string keyName, string sectionName, ref string keyValue)
        {
            // Section and key are trimmed before lookup. On any false return keyValue keeps the
            // caller's value.
            if (sectionName == null || sectionName == string.Empty || sectionName.Trim() == string.Empty
                || keyName == null || keyName == string.Empty || keyName.Trim() == string.Empty)
                return false;

            string targetSectionName = sectionName.Trim();

            if (!sections.ContainsKey(targetSectionName))
                return false;

            Dictionary<string, List<string>> sect = sections[targetSectionName];
            string targetKeyName = keyName.Trim();

            if (!sect.ContainsKey(targetKeyName))
                return false;

            // Only the first stored value is returned. Use FindKeyValues for all of them.
            keyValue = sect[targetKeyName][0];
            return true;
        }

        public bool R_int(string keyName, ref int v, string sectionName)
        {
            string keyValue = string.Empty;
            if (!GetKeyValue(keyName, sectionName, ref keyValue))
                return false;

            int x;
            // TryParse uses the current culture and allows surrounding spaces. On failure v is
            // left unchanged.
            if (!int.TryParse(keyValue, out x))
                return false;
            v = x;
            return true;
        }

        public bool R_int2(string keyName, ref int v1, ref int v2, string sectionName)
        {
            string keyValue = string.Empty;
            if (!GetKeyValue(keyName, sectionName, ref keyValue))
                return false;

            // "10,20" gives v1 = 10 and v2 = 20. Extra parts such as "1,2,3" are ignored. Because
            // int.TryParse allows surrounding spaces, "10, 20" also works.
            string[] vs = keyValue.Split(',');
            if (vs.Length < 2)
                return false;

            int x;
            if (!int.TryParse(vs[0], out x))
                return false;
            // v1 is written before v2 is parsed, so a false return can still leave v1 updated.
            v1 = x;

            if (!int.TryParse(vs[1], out x))
                return false;
            v2 = x;

            return true;
        }

        public bool R_int4(string keyName, ref int v1, ref int v2, ref int v3, ref int v4, string sectionName)
        {
            string keyValue = string.Empty;
            if (!GetKeyValue(keyName, sectionName, ref keyValue))
                return false;

            string[] vs = keyValue.Split(',');
            // Parts are assigned in order, and parsing stops at the first bad one. Every part
            // parsed before it has already been written.
            if (vs.Length < 4)
                return false;

            int x;
            if (!int.TryParse(vs[0], out x))
                return false;
            v1 = x;

            if (!int.TryParse(vs[1], out x))
                return false;
            v2 = x;

            if (!int.TryParse(vs[2], out x))
                return false;
            v3 = x;

            if (!int.TryParse(vs[3], out x))
                return false;
            v4 = x;

            return true;
        }

        public bool R_bool(string keyName, ref bool v, string sectionName)
        {
            string keyValue = string.Empty;
            if (!GetKeyValue(keyName, sectionName, ref keyValue))
                return false;

            bool x;
            // bool.TryParse accepts "true" or "false" in any letter case and rejects "1" or "yes".
            if (!bool.TryParse(keyValue, out x))
                return false;
            v = x;
            return true;
        }

        private bool R_double(string keyName, ref double v, string sectionName)
        {
            string keyValue = string.Empty;
            if (!GetKeyValue(keyName, sectionName, ref keyValue))
                return false;

            double x;
            if (!double.TryParse(keyValue, out x))
                return false;
            v = x;
            return true;
        }

        private bool R_long(string keyName, ref long v, string sectionName)
        {
            string keyValue = string.Empty;
            if (!GetKeyValue(keyName, sectionName, ref keyValue))
                return false;

            long x;
            if (!long.TryParse(keyValue, out x))
                return false;
            v = x;
            return true;
        }

        /// <summary>
        /// Returns a new list of the names, so changing it does not alter the map. It returns true
        /// even when no sections are loaded.
        /// </summary>
        public bool FindSections(out IList<string> sectionNames)
        {
            sectionNames = new List<string>();
            foreach (string key in sections.Keys)
                sectionNames.Add(key);
            return true;
        }

        public bool FindKeyValues(string sectionName, out Dictionary<string, List<string>> result)
        {
            result = null;
            if (sectionName == null || sectionName == string.Empty || sectionName.Trim() == string.Empty)
                return false;

            string targetSectionName = sectionName.Trim();
            if (!sections.ContainsKey(targetSectionName))
                return false;

            // Hands back the stored dictionary itself, not a copy, so changes made through it
            // affect later lookups.
            result = sections[targetSectionName];
            return true;
        }

        public bool FindKeyValues(string sectionName, string keyName, out IList<string> result)
        {
            result = null;
            if (sectionName == null || sectionName == string.Empty || sectionName.Trim() == string.Empty
                || keyName == null || keyName == string.Empty || keyName.Trim() == string.Empty)
                return false;

            string targetKeyName = keyName.Trim();
            string targetSectionName;
            targetSectionName = sectionName.Trim();
            if (!sections.ContainsKey(targetSectionName))
                return false;

            Dictionary<string, List<string>> sect = sections[targetSectionName];
            if (!sect.ContainsKey(targetKeyName))
                return false;

            // The returned list is the stored value list, in file order.
            result = sect[targetKeyName];
            return true;
        }
    }
}
