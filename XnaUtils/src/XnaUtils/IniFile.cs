/*
 * Reads values of an INI file, such as the URL of an Internet shortcut (.url: section
 * [InternetShortcut], key URL). Section and key names match regardless of case; the file is read
 * on each call, and a missing file, section or key gives an empty string.
 */
using System;
using System.IO;

namespace XnaUtils
{
    public class IniFile
    {
        public string path;

        public IniFile(string p_iniPath)
        {
            path = p_iniPath;
        }

        public string IniReadValue(string p_section, string p_key)
        {
            if (!File.Exists(path))
                return "";

            bool inSection = false;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inSection = String.Compare(line.Substring(1, line.Length - 2).Trim(), p_section, true) == 0;
                    continue;
                }

                int eq = line.IndexOf('=');
                if (inSection && eq > 0 && String.Compare(line.Substring(0, eq).Trim(), p_key, true) == 0)
                    return line.Substring(eq + 1).Trim();
            }
            return "";
        }
    }
}
