// Stand-in for the maker's Updater.exe: reads [UpdateInfo] UpdateFile and UpdateVersion from
// UpdateInfo.ini beside it and copies <UpdateVersion>/<UpdateFile> over <UpdateFile>, nothing more.
using System;
using System.IO;
using System.Reflection;

namespace Updater
{
    static class Program
    {
        static int Main()
        {
            // The program starts it by a path joined with '\', which Mono keeps in the assembly's location.
            string dir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location.Replace('\\', '/'));
            string file = null, version = null;
            foreach (string line in File.ReadAllLines(Path.Combine(dir, "UpdateInfo.ini")))
            {
                string[] pair = line.Split(new[] { '=' }, 2);
                if (pair.Length < 2) continue;
                if (pair[0].Trim().Equals("UpdateFile", StringComparison.OrdinalIgnoreCase)) file = pair[1].Trim();
                if (pair[0].Trim().Equals("UpdateVersion", StringComparison.OrdinalIgnoreCase)) version = pair[1].Trim();
            }
            if (file == null || version == null)
            {
                Console.Error.WriteLine("UpdateInfo.ini names no UpdateFile and UpdateVersion");
                return 1;
            }
            File.Copy(Path.Combine(dir, version, file), Path.Combine(dir, file), true);
            return 0;
        }
    }
}
