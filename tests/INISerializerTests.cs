/*
 * These xUnit tests check INISerializer against a temporary file: creating a missing file,
 * replacing values and reading them back, trimming, typed parsing with fallbacks, byte-order-mark
 * detection, encoding conversion and the cap on value length. Each test builds its own serializer
 * on the path field, and Dispose deletes the file afterwards.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Serializer.Tests
{
    public class INISerializerTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own GUID-named file
        /// and no test shares state with another.
        /// </summary>
        private string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");

        public void Dispose()
        {
            File.Delete(path);
        }

        [Fact]
        public void ConstructorCreatesMissingFileAsUnicodeAndLeavesExistingOne()
        {
            INISerializer ini = new INISerializer(path);
            Assert.Equal(path, ini.FileName);
            // A missing file is created holding only the UTF-16 little-endian mark FF FE, and a
            // second constructor call must leave existing text untouched.
            Assert.Equal(new byte[] { 0xFF, 0xFE }, File.ReadAllBytes(path));
            File.WriteAllText(path, "[s]\nkey=value\n");
            new INISerializer(path);
            Assert.Equal("[s]\nkey=value\n", File.ReadAllText(path));
        }

        [Fact]
        public void WrittenValuesReadBackAndReplace()
        {
            INISerializer ini = new INISerializer(path);
            ini.WriteValue("one", "key", "first");
            ini.WriteValue("two", "key", "second");
            ini.WriteValue("one", "key", "again");
            Assert.Equal("again", ini.ReadValue("one", "key"));
            Assert.Equal("second", ini.ReadValue("two", "key"));
            // A missing key reads as the empty string when no default is given, and as the default
            // when one is.
            Assert.Equal("", ini.ReadValue("one", "missing"));
            Assert.Equal("default", ini.ReadValue("one", "missing", "default"));
        }

        [Fact]
        public void TextReadTrimsOnlyWithDefault()
        {
            INISerializer ini = new INISerializer(path);
            ini.WriteValue("s", "padded", "  text  ");
            ini.WriteValue("s", "empty", "");
            Assert.Equal("  text  ", ini.ReadValue("s", "padded"));
            Assert.Equal("text", ini.ReadValue("s", "padded", "default"));
            // An empty stored value counts as missing, so the default is returned.
            Assert.Equal("default", ini.ReadValue("s", "empty", "default"));
        }

        [Fact]
        public void TypedReadsParseOrFallBack()
        {
            INISerializer ini = new INISerializer(path);
            ini.WriteValue("s", "number", " 42 ");
            ini.WriteValue("s", "flag", "TRUE");
            ini.WriteValue("s", "yes", "yes");
            ini.WriteValue("s", "big", "70000");
            ini.WriteValue("s", "x", "x");
            ini.WriteValue("s", "blank", "   ");
            // The surrounding spaces don't stop parsing, and both the UInt16 and the int overload
            // give 42.
            Assert.Equal((UInt16)42, ini.ReadValue("s", "number", 7u));
            Assert.Equal(42, ini.ReadValue("s", "number", 7));
            Assert.True(ini.ReadValue("s", "flag", false));
            // TRUE shows that parsing ignores case, while yes is no bool literal, so the default
            // true comes back.
            Assert.True(ini.ReadValue("s", "yes", true));
            // 70000 is above the UInt16 maximum of 65535, so the default 7 is returned.
            Assert.Equal((UInt16)7, ini.ReadValue("s", "big", 7u));
            Assert.Equal(7, ini.ReadValue("s", "x", 7));
            Assert.Equal(7, ini.ReadValue("s", "blank", 7));
            // For a missing key the UInt16 read gives zero, not the 70000 default.
            Assert.Equal((UInt16)0, ini.ReadValue("s", "missing", 70000u));
        }

        [Fact]
        public void GetFileEncodingTellsByteOrderMarks()
        {
            File.WriteAllBytes(path, new byte[] { 0xFE, 0xFF, 0, 0x61 });
            Assert.Equal(Encoding.BigEndianUnicode, INISerializer.GetFileEncoding(path));
            File.WriteAllBytes(path, new byte[] { 0xFF, 0xFE, 0x61, 0 });
            Assert.Equal(Encoding.Unicode, INISerializer.GetFileEncoding(path));
            File.WriteAllBytes(path, new byte[] { 0xEF, 0xBB, 0xBF, 0x61 });
            Assert.Equal(Encoding.UTF8, INISerializer.GetFileEncoding(path));
            File.WriteAllBytes(path, new byte[] { 0x61 });
            // A file with no recognised mark is reported as Encoding.Default.
            Assert.Equal(Encoding.Default, INISerializer.GetFileEncoding(path));
        }

        [Fact]
        public void ConvertFileEncodingKeepsValues()
        {
            INISerializer ini = new INISerializer(path);
            ini.WriteValue("s", "name", "Gr\u00fc\u00dfe");
            ini.ConvertFileEncoding(Encoding.UTF8);
            Assert.Equal(Encoding.UTF8, INISerializer.GetFileEncoding(path));
            // After the file is rewritten as UTF-8, the non-ASCII value still reads back and later
            // writes still work.
            Assert.Equal("Gr\u00fc\u00dfe", ini.ReadValue("s", "name"));
            ini.WriteValue("s", "more", "x");
            Assert.Equal("x", ini.ReadValue("s", "more"));
        }

        [Fact]
        public void LongValueIsCutTo1023Characters()
        {
            INISerializer ini = new INISerializer(path);
            ini.WriteValue("s", "long", new string('a', 2000));
            // A 2000-character value reads back as its first 1023 characters.
            Assert.Equal(new string('a', 1023), ini.ReadValue("s", "long"));
        }
    }
}
