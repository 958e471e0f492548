// Stand-in for the worksheet host: finds a plug-in's strings, which ship inside the plug-in.
using System;
using System.IO;
using System.Linq;

namespace SMath.Manager
{
    public static class Translator
    {
        /// <summary>
        /// Looks the key up in the embedded resource "Strings.txt" (lines of key=value) of every
        /// loaded assembly; a key that no assembly holds is returned as it is.
        /// </summary>
        public static string GetString(string key)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            {
                using Stream stream = assembly.GetManifestResourceStream("Strings.txt");
                if (stream == null) continue;
                string line = new StreamReader(stream).ReadToEnd().Split('\n')
                    .FirstOrDefault(l => l.StartsWith(key + "="));
                if (line != null) return line.Substring(key.Length + 1).TrimEnd('\r');
            }
            return key;
        }
    }
}
