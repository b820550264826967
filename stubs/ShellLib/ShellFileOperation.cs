// Stands in for ShellLib's ShellFileOperation (the SHFileOperation wrapper): deleting a file to the
// Recycle Bin becomes moving it into the freedesktop.org trash of the user
// ($XDG_DATA_HOME/Trash, by default ~/.local/share/Trash), with its .trashinfo record.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace ShellLib
{
    public class ShellFileOperation
    {
        // Throws when the file cannot be moved into the trash.
        public static void DeleteFileToRecycleBin(string p_path)
        {
            string fullPath = Path.GetFullPath(p_path);
            if (!File.Exists(fullPath))
                throw new FileNotFoundException("No such file", fullPath);

            string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (String.IsNullOrEmpty(dataHome))
                dataHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Path.Combine(".local", "share"));
            string filesDir = Path.Combine(dataHome, Path.Combine("Trash", "files"));
            string infoDir = Path.Combine(dataHome, Path.Combine("Trash", "info"));
            Directory.CreateDirectory(filesDir);
            Directory.CreateDirectory(infoDir);

            // A name that is taken neither in files/ nor in info/; the .trashinfo is written before the move
            string name = Path.GetFileName(fullPath);
            string trashName = name;
            for (int i = 2; File.Exists(Path.Combine(filesDir, trashName)) || Directory.Exists(Path.Combine(filesDir, trashName)) ||
                            File.Exists(Path.Combine(infoDir, trashName + ".trashinfo")); i++)
                trashName = Path.GetFileNameWithoutExtension(name) + "." + i + Path.GetExtension(name);

            string infoText = "[Trash Info]\nPath=" + EscapePath(fullPath) +
                "\nDeletionDate=" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "\n";
            byte[] bytes = Encoding.UTF8.GetBytes(infoText);
            using (FileStream info = new FileStream(Path.Combine(infoDir, trashName + ".trashinfo"), FileMode.CreateNew, FileAccess.Write))
                info.Write(bytes, 0, bytes.Length);

            try
            {
                File.Move(fullPath, Path.Combine(filesDir, trashName));
            }
            catch
            {
                File.Delete(Path.Combine(infoDir, trashName + ".trashinfo"));
                throw;
            }
        }

        // The Path key holds the absolute path with its characters escaped as in a URL, the slashes kept
        static string EscapePath(string p_path)
        {
            string[] parts = p_path.Split('/');
            for (int i = 0; i < parts.Length; i++)
                parts[i] = Uri.EscapeDataString(parts[i]);
            return String.Join("/", parts);
        }
    }
}
