// Stand-in for the host's Utility helpers used by the queue plug-in: text to hexadecimal, an
// assembly's descriptive attributes, and a named shared memory map (MMF) the host writes data into.
using System;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Text;

namespace Utility
{
    public static class GenericExtensionMethods
    {
        /// <summary>Each character as two hexadecimal digits: "AB1" gives "414231".</summary>
        public static string StringToHex(string text)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in text)
                sb.Append(((int)c).ToString("X2"));
            return sb.ToString();
        }
    }

    public class AssemblyInfoHelper
    {
        private readonly Assembly assembly;

        public AssemblyInfoHelper(Type type)
        {
            assembly = type.Assembly;
        }

        public string Title => assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;
        public string Description => assembly.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description;
        public string Company => assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
        public string AssemblyVersion => assembly.GetName().Version.ToString();
    }

    public class MMF : IDisposable
    {
        private readonly MemoryMappedFile map;
        private readonly int size;

        public MMF(string name, int size)
        {
            this.size = size;
            map = MemoryMappedFile.CreateOrOpen(name, size);
        }

        /// <summary>The text in the map, up to its first NUL.</summary>
        public string LeggiFileMappatoInMemoria()
        {
            byte[] bytes = new byte[size];
            using (MemoryMappedViewStream view = map.CreateViewStream())
                view.Read(bytes, 0, size);
            string text = Encoding.UTF8.GetString(bytes);
            int end = text.IndexOf('\0');
            return end < 0 ? text : text.Substring(0, end);
        }

        public void Dispose()
        {
            map.Dispose();
        }
    }
}
