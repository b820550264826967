using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace Main
{
    public static class FileUtils
    {
        /// <summary>
        /// Starts downloading p_url into p_targetFolder under the file name of the URL, and returns
        /// false: p_completed is called when it ends. Returns true, and downloads nothing, when the
        /// file is already there and p_overwrite is false.
        /// </summary>
        public static bool FileDownloadAsync(string p_url, string p_targetFolder, bool p_overwrite, AsyncCompletedEventHandler p_completed)
        {
            Uri uri = new Uri(p_url);
            string target = Path.Combine(p_targetFolder, Path.GetFileName(uri.LocalPath));
            if (!p_overwrite && File.Exists(target))
                return true;

            Directory.CreateDirectory(p_targetFolder);
            WebClient client = new WebClient();
            client.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            client.DownloadFileCompleted += p_completed;
            client.DownloadFileAsync(uri, target);
            return false;
        }

        /// <summary>
        /// Process.Start of p_info, which asks the shell to open its file (UseShellExecute). Mono on
        /// Linux finds the desktop's opener for a URL or a document but never runs it, so there a
        /// file that is no program is handed to xdg-open itself.
        /// </summary>
        public static void ShellStart(ProcessStartInfo p_info)
        {
            if (p_info.UseShellExecute && Environment.OSVersion.Platform == PlatformID.Unix &&
                !p_info.FileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                p_info = new ProcessStartInfo("xdg-open", "\"" + p_info.FileName + "\"") { UseShellExecute = false };
            Process.Start(p_info);
        }
    }
}
