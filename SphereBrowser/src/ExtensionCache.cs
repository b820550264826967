using System;
using System.Collections.Generic;
using System.IO;

namespace SphereBrowser
{
    /// <summary>
    /// Decides by the extension whether a file is one of the user's files (documents, pictures,
    /// media...) that get a sphere, or a program or system file that is left out.
    /// </summary>
    static class ExtensionCache
    {
        static Dictionary<string, bool> m_isUserFile = new Dictionary<string, bool>();
        static char[] dot = new char[] { '.' };

        static ExtensionCache()
        {
            string[] systemExtensions = { "exe", "dll", "sys", "drv", "ocx", "cpl", "scr", "com", "msi", "msp", "msu",
                                          "cab", "inf", "cat", "mui", "nls", "pnf", "tlb", "olb", "manifest", "ini", "dat",
                                          "tmp", "pdb", "obj", "lib", "so", "o", "a", "pyc", "class" };
            foreach (string ext in systemExtensions)
                m_isUserFile.Add(ext, false);
        }

        public static bool IsUserFile(string p_fileName)
        {
            string ext;
            try
            {
                ext = Path.GetExtension(p_fileName).ToLower().TrimStart(dot);
            }
            catch (Exception)
            {
                return false;
            }

            bool isUserFile;
            if (m_isUserFile.TryGetValue(ext, out isUserFile))
                return isUserFile;
            return true;
        }
    }
}
