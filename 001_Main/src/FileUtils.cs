using System;
using System.ComponentModel;
using System.IO;
using System.Net;

namespace Main
{
    static class FileUtils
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
    }
}
