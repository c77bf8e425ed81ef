/*
 * Reads and writes key/value pairs in a Windows INI file through the kernel32 profile-string
 * functions, and can re-encode that file. The constructor stores the path and creates an empty
 * file if none exists. Every ReadValue overload goes through GetString and GetIniFileString, which
 * call GetPrivateProfileString into a fixed buffer; the typed overloads then trim and parse the
 * text, falling back to the caller's default on empty or unparsable values. WriteValue passes
 * straight to WritePrivateProfileString. GetFileEncoding sniffs a byte order mark, and
 * ConvertFileEncoding uses it to copy the file through a temporary file in a new encoding.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;

namespace Serializer
{
    public class INISerializer
    {
        /// <summary>
        /// The Unicode entry points are bound explicitly with ExactSpelling, so strings are
        /// marshalled as UTF-16; the returned count of copied characters is ignored by
        /// GetIniFileString.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileStringW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault,
                                     string lpReturnString, int nSize, string lpFilename);
        [DllImport("KERNEL32.DLL", EntryPoint = "WritePrivateProfileStringW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFilename); 
        
        /// <summary>
        /// Capacity in characters passed as nSize; GetIniFileString allocates exactly this many
        /// characters, so a stored value longer than this comes back truncated.
        /// </summary>
        private int bufferLen = 1024;
        private string fileName;
        public INISerializer(string iniFilename)
        {
            fileName = iniFilename;
            // A null or empty path skips file creation; reads then return defaults because
            // File.Exists is false for such a path.
            if (!String.IsNullOrEmpty(iniFilename))
            {
                if (!File.Exists(iniFilename))
                {
                    // Opening and closing an empty Unicode writer leaves only the UTF-16
                    // little-endian byte order mark, so GetFileEncoding reports Encoding.Unicode
                    // for a freshly created file.
                    TextWriter tw = new StreamWriter(iniFilename, true, Encoding.Unicode);
                    tw.Close();
                }
            }
        }

        /// <summary>
        /// Returns the raw text untrimmed, and an empty string when the key or the file is missing.
        /// </summary>
        public string ReadValue(string section, string key)
        {
            return GetString(section, key, "");
        }

        public string ReadValue(string section, string key, string defaultValue)
        {
            string sResult = GetString(section, key, defaultValue);
            // An empty stored value is treated like a missing one, and unlike the two-argument
            // overload the returned text is trimmed.
            if (String.IsNullOrEmpty(sResult))
            {
                sResult = defaultValue;
            }            
            return sResult.Trim();
        }

        /// <summary>
        /// The default is UInt32 but the result is UInt16: a stored "abc" with default 8080 yields
        /// 8080, a stored "70000" with default 5 yields 5, and a default above 65535 that also
        /// fails to parse leaves result at 0.
        /// </summary>
        public UInt16 ReadValue(string section, string key, UInt32 defaultValue)
        {
            string sResult = GetString(section, key, defaultValue.ToString());
            UInt16 result;
            if (String.IsNullOrEmpty(sResult))
            {
                sResult = defaultValue.ToString();
            }            
            if (!UInt16.TryParse(sResult.Trim(), out result))
            {
                sResult = defaultValue.ToString();
                UInt16.TryParse(sResult.Trim(), out result);
            }
            return result;
        }

        /// <summary>
        /// bool.TryParse accepts only "True" or "False" in any letter case after trimming, so a
        /// stored "1" or "yes" falls back to defaultValue.
        /// </summary>
        public bool ReadValue(string section, string key, bool defaultValue)
        {
            string sResult = GetString(section, key, defaultValue.ToString());
            if (String.IsNullOrEmpty(sResult.Trim()))
            {
                sResult = defaultValue.ToString();
            }
            bool result;
            if (!bool.TryParse(sResult.Trim(), out result))
            {
                result = defaultValue;
            }
            return result;
        }

        /// <summary>
        /// Parsing covers the whole trimmed string, so " 42 " gives 42 while "42px" or a value
        /// beyond the Int32 range gives defaultValue.
        /// </summary>
        public int ReadValue(string section, string key, int defaultValue)
        {
            string sResult = GetString(section, key, defaultValue.ToString());
            if (String.IsNullOrEmpty(sResult.Trim()))
            {
                sResult = defaultValue.ToString();
            }
            int result;
            if (!int.TryParse(sResult.Trim(), out result))
            {
                result = defaultValue;
            }
            return result;
        }

        /// <summary>
        /// The native result is discarded, so a failed write goes unreported; the value is stored
        /// as given, without trimming.
        /// </summary>
        public void WriteValue(string section, string key, string value)
        {
            WritePrivateProfileString(section, key, value, fileName);
        }


        /// <summary>
        /// 获得文本文件的编码类型
        /// </summary>
        /// <param name="FileName">文件名（全路径）</param>
        public static Encoding GetFileEncoding(string FileName)
        {
            // 不直接判断的原因是：StreamReader.CurrentEncoding属性不反映调用 Read() 方法之前的编码值。
            // 因此无法通过fileReader_.CurrentEncoding获取当前文件的编码类型
            Encoding fileEncoding = null;

            FileInfo fileInfo = new FileInfo(FileName);
            FileStream fs = null;
            try
            {
                fs = fileInfo.OpenRead();

                // GetPreamble用来获取指定编码格式的字节顺序标记。
                Encoding[] encodingToDetect = new Encoding[] {
                    Encoding.BigEndianUnicode,  // big endian
                    Encoding.Unicode,           // little endian
                    Encoding.UTF8,
                };
                // Candidates are tried in order, rewinding the stream each time, and the loop
                // stops at the first preamble whose bytes all match; for example FF FE selects
                // Encoding.Unicode.
                for (int i = 0; fileEncoding == null && i < encodingToDetect.Length; i++)
                {
                    fs.Position = 0;
                    byte[] bom = encodingToDetect[i].GetPreamble();
                    bool isBomMatch = true;
                    for (int j = 0; isBomMatch && j < bom.Length; j++)
                    {
                        // ReadByte returns -1 at end of file, which never equals a byte, so a file
                        // shorter than a preamble fails that candidate.
                        isBomMatch = bom[j] == fs.ReadByte();
                    }
                    if (isBomMatch)
                    {
                        fileEncoding = encodingToDetect[i];
                    }
                }
            }
            catch (IOException) { }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }

            // Files with no recognised mark, and files that raised an IOException while being
            // read, take this fallback.
            if (fileEncoding == null)
            {
                fileEncoding = Encoding.Default;    // 系统默认编码
            }

            return fileEncoding;
        }

        /// <summary>
        /// 改变一个文件的编码格式
        /// </summary>
        public void ConvertFileEncoding(Encoding destEncoding)
        {
            string tempFile = null;
            // Detection happens before the copy, so a file without a byte order mark is read with
            // the system default encoding.
            Encoding srcEncoding = GetFileEncoding(fileName);
            try
            {
                tempFile = Path.GetTempFileName();
                using (StreamReader reader = new StreamReader(fileName, srcEncoding, false))
                {
                    using (StreamWriter writer = new StreamWriter(tempFile, false, destEncoding))
                    {
                        int block;
                        char[] buf = new char[128 * 1024];  // 128K
                        // ReadBlock fills the 128K-character buffer until the end is reached and
                        // returns 0 only there, which ends the loop.
                        while ((block = reader.ReadBlock(buf, 0, buf.Length)) > 0)
                        {
                            writer.Write(buf, 0, block);
                        }
                    }
                }
                // File.Move with overwrite replaces the original in one step, so a failed move
                // leaves the original in place.
                File.Move(tempFile, fileName, true);
            }
            finally
            {
                // After a successful move the temporary path no longer exists and File.Delete does
                // nothing; if reading, writing or moving failed, it removes the partial copy.
                if (!String.IsNullOrEmpty(tempFile))
                {
                    File.Delete(tempFile);
                }
            }
        }
        private string GetIniFileString(string iniFile, string category, string key, string defaultValue)
        {
            // The native call writes into this string's memory, and the text ends at the first
            // NUL. If the file is missing the default is returned.
            string sResult = new string(' ', bufferLen);
            if (File.Exists(iniFile))
            {
                // The default is also handed to the native call, which copies it into the buffer
                // when the section or key is absent.
                GetPrivateProfileString(category, key, defaultValue, sResult, bufferLen, iniFile);
            }
            else
            {
                sResult = defaultValue;
            }
            // Taking the text before the first NUL drops the unused spaces the buffer was filled
            // with.
            return sResult.Split('\0')[0];
        }

        /// <summary>
        /// Any exception raised during the read is swallowed here and the caller's default is
        /// returned instead.
        /// </summary>
        private string GetString(string section, string key, string defaultValue)
        {
            try
            {
                return GetIniFileString(fileName, section, key, defaultValue);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Exposes the path given to the constructor unchanged, even when it was null or empty.
        /// </summary>
        public string FileName
        {
            get
            {
                return fileName;
            }
        }
    }
}
