// Stand-in for the installer's Updater.exe. AutoUpdate.StartProcess copies it from beside Main.exe
// into the temp folder and starts it as
//     Updater.exe "<Main.exe's folder>\Uninstall.bat" "<the installer downloaded into the temp folder>"
// and then the program exits. The real one would run the uninstaller and then the installer;
// this one only records what it was asked: it prints each argument, whether that file is there
// and its size, and appends the same lines to Updater.log in the temp folder.
using System;
using System.IO;

namespace Updater
{
    static class Program
    {
        static int Main(string[] args)
        {
            string log = Path.Combine(Path.GetTempPath(), "Updater.log");
            string[] roles = { "uninstaller", "installer" };
            string lines = DateTime.Now.ToString("s") + " Updater asked with " + args.Length + " argument(s)" + Environment.NewLine;
            for (int i = 0; i < args.Length; i++)
            {
                FileInfo file = new FileInfo(args[i]);
                lines += "  " + (i < roles.Length ? roles[i] : "extra") + ": " + args[i]
                    + (file.Exists ? " (" + file.Length + " bytes)" : " (not found)") + Environment.NewLine;
            }
            Console.Write(lines);
            File.AppendAllText(log, lines);
            return args.Length == 2 ? 0 : 1;
        }
    }
}
