/*
 * Writes three Window settings into the INI file named by the first command-line argument and
 * reads them back through the plain, defaulted and typed overloads. It then prints the file's
 * encoding before and after converting it to UTF-8.
 */
using System;
using System.Text;
using Serializer;

namespace Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            INISerializer ini = new INISerializer(args[0]);
            ini.WriteValue("Window", "Title", "  Example  ");
            ini.WriteValue("Window", "Width", "640");
            ini.WriteValue("Window", "Visible", "true");
            // Only the overload with a default trims, so the second bracket prints Example without
            // the padding spaces.
            Console.WriteLine("Title: [" + ini.ReadValue("Window", "Title") + "], trimmed: [" + ini.ReadValue("Window", "Title", "none") + "]");
            Console.WriteLine("Width: " + ini.ReadValue("Window", "Width", 0u) + " (UInt16), " + ini.ReadValue("Window", "Width", 0) + " (int)");
            Console.WriteLine("Visible: " + ini.ReadValue("Window", "Visible", false));
            Console.WriteLine("Encoding: " + INISerializer.GetFileEncoding(ini.FileName).WebName);
            ini.ConvertFileEncoding(Encoding.UTF8);
            Console.WriteLine("Encoding: " + INISerializer.GetFileEncoding(ini.FileName).WebName);
            Console.WriteLine("Title after conversion: " + ini.ReadValue("Window", "Title", "none"));
        }
    }
}
