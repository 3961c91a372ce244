/*
 * Checks KcScriptReader on text files and on binary files built byte by byte, covering lookups by
 * section and key, the file order of sections and repeated keys, failed loads and the typed R_
 * readers. Each test instance writes into its own temporary folder, made in the constructor and
 * removed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Xunit;

namespace RENMETO.Util.Tests
{
    public class ScriptReaderTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public ScriptReaderTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private string WriteText(string name, string text)
        {
            string path = Path.Combine(folder, name);
            // UTF8Encoding(true) writes a byte order mark, so the reader must accept one; the ü in
            // the text test checks the decoding.
            File.WriteAllText(path, text, new UTF8Encoding(true));
            return path;
        }

        /// <summary>
        /// A binary record's payload: the UInt16 line type, then each text as a UInt32 byte count
        /// and UTF-16LE, bit-inverted when invert is set.
        /// </summary>
        private static byte[] Record(ushort lineType, bool invert, string section, string key, string value)
        {
            var ms = new MemoryStream();
            var writer = new BinaryWriter(ms);
            writer.Write(lineType);
            foreach (string text in new[] { section, key, value })
            {
                byte[] bytes = Encoding.Unicode.GetBytes(text);
                writer.Write((uint)bytes.Length);
                writer.Write(bytes);
            }
            byte[] payload = ms.ToArray();
            if (invert)
            {
                for (int i = 0; i < payload.Length; i++)
                    payload[i] = (byte)~payload[i];
            }
            return payload;
        }

        /// <summary>
        /// The file is a UInt16 zero, the UInt64 signature, then each record as a UInt32 payload
        /// length and the payload, all little-endian as BinaryWriter writes them.
        /// </summary>
        private string WriteBinary(string name, ulong signature, params byte[][] records)
        {
            string path = Path.Combine(folder, name);
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write((ushort)0);
                writer.Write(signature);
                foreach (byte[] record in records)
                {
                    writer.Write((uint)record.Length);
                    writer.Write(record);
                }
            }
            return path;
        }

        [Fact]
        public void TextFileGivesSectionsAndValuesInFileOrder()
        {
            // Comment lines, blank lines and spaces around keys and values are all dropped: the ;
            // name=comment line adds no value, and " a = 1 " reads as key a with value 1.
            string path = WriteText("text.ini",
                "; settings\r\n\r\n[main]\r\nname = first\r\ncity=Z\u00fcrich\r\n; name=comment\r\nname=second\r\n[other]\r\n a = 1 \r\n");
            var reader = new KcScriptReader();
            Assert.True(reader.SetFilePath(path));
            Assert.Equal(path, reader.FilePath);

            // With DefaultSectionName set, GetKeyValue needs no section argument.
            reader.DefaultSectionName = "main";
            string value = null;
            // When a key repeats, GetKeyValue gives its first value.
            Assert.True(reader.GetKeyValue("name", ref value));
            Assert.Equal("first", value);
            Assert.True(reader.GetKeyValue("city", ref value));
            Assert.Equal("Z\u00fcrich", value);

            IList<string> values;
            Assert.True(reader.FindKeyValues("main", "name", out values));
            Assert.Equal(new[] { "first", "second" }, values);

            IList<string> sections;
            Assert.True(reader.FindSections(out sections));
            Assert.Equal(new[] { "main", "other" }, sections);

            Dictionary<string, List<string>> other;
            Assert.True(reader.FindKeyValues("other", out other));
            Assert.Equal("1", other["a"][0]);
        }

        [Fact]
        public void FailedLoadLeavesReaderEmptyAndLoadReloadsStoredPath()
        {
            string good = WriteText("good.ini", "[s]\r\nk=1\r\n");
            string bad = WriteText("bad.ini", "k=0\r\n[s]\r\nk=1\r\n");
            var reader = new KcScriptReader();
            IList<string> sections;

            // Passing false stores the path without loading, so the reader has no sections until
            // Load.
            Assert.True(reader.SetFilePath(good, false));
            reader.FindSections(out sections);
            Assert.Empty(sections);
            Assert.True(reader.Load());

            // A key before any section header makes the load fail, and the failed load leaves none
            // of the sections from the earlier good load.
            Assert.False(reader.Load(bad));
            reader.FindSections(out sections);
            Assert.Empty(sections);
            Assert.False(reader.Load(Path.Combine(folder, "missing.ini")));

            File.WriteAllText(good, "[s]\r\nk=2\r\n");
            // Load without an argument reads the stored good path again, so the failed loads of
            // other paths did not replace it, and the new contents are read rather than a kept
            // copy.
            Assert.True(reader.Load());
            string value = null;
            Assert.True(reader.GetKeyValue("k", "s", ref value));
            Assert.Equal("2", value);
        }

        [Fact]
        public void BinaryFileIsReadInvertedAndPlain()
        {
            foreach (bool invert in new[] { true, false })
            {
                // The same four records are written inverted and plain under a signature these
                // readers accept, and a reader set to match must read both alike.
                string path = WriteBinary("binary" + invert + ".dat", 13916036205ul,
                    Record(2, invert, "main", "name", "first"),
                    Record(1, invert, "skipped", "x", "y"),
                    Record(2, invert, "main", "name", "second"),
                    Record(2, invert, "other", "size", "10"));
                // The default constructor has the inversion on; the other sets it off.
                KcScriptReader reader = invert ? new KcScriptReader { SaveAsBinaryFile = true } : new KcScriptReader(true, false);
                Assert.True(reader.Load(path));

                string value = null;
                Assert.True(reader.GetKeyValue("name", "main", ref value));
                Assert.Equal("first", value);
                IList<string> values;
                Assert.True(reader.FindKeyValues("main", "name", out values));
                Assert.Equal(new[] { "first", "second" }, values);
                IList<string> sections;
                reader.FindSections(out sections);
                // Only line-type 2 records are kept, so the section of the type 1 record never
                // appears.
                Assert.Equal(new[] { "main", "other" }, sections);
            }

            string wrongHeader = WriteBinary("wrong.dat", 1ul, Record(2, true, "main", "name", "first"));
            // Changing only the signature to 1 makes the load fail.
            Assert.False(new KcScriptReader(true, true).Load(wrongHeader));
        }

        [Fact]
        public void TypedReadsParseOrLeaveTheVariable()
        {
            var reader = new KcScriptReader();
            Assert.True(reader.Load(WriteText("typed.ini",
                "[v]\r\ni= 42\r\npair=3, 4\r\nquad=1,2,3,4,5\r\ntriple=1,2,3\r\nflag=TRUE\r\nbad=x\r\n")));

            int i = 0, a = 0, b = 0, c = 0, d = 0;
            // A space before the number still parses, as does a space after the comma in pair.
            Assert.True(reader.R_int("i", ref i, "v"));
            Assert.Equal(42, i);
            Assert.True(reader.R_int2("pair", ref a, ref b, "v"));
            Assert.Equal(new[] { 3, 4 }, new[] { a, b });
            // Five numbers satisfy R_int4, which takes the first four; three are too few.
            Assert.True(reader.R_int4("quad", ref a, ref b, ref c, ref d, "v"));
            Assert.Equal(new[] { 1, 2, 3, 4 }, new[] { a, b, c, d });
            Assert.False(reader.R_int4("triple", ref a, ref b, ref c, ref d, "v"));

            bool flag = false;
            // Upper-case TRUE reads as true.
            Assert.True(reader.R_bool("flag", ref flag, "v"));
            Assert.True(flag);

            // A value that does not parse gives false and leaves the variable as it was, so i
            // stays 42 and flag stays true rather than being reset.
            Assert.False(reader.R_int("bad", ref i, "v"));
            Assert.Equal(42, i);
            Assert.False(reader.R_bool("bad", ref flag, "v"));
            Assert.True(flag);
        }
    }
}
