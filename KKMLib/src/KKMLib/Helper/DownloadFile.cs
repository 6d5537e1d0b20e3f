using System;
using System.IO;
using System.Net;

namespace KKMLib.Helper
{
    public static class DownloadFile
    {
        /// <summary>
        /// Скачать файл по адресу в папку Downloads программы (один раз) и вернуть полный путь к нему
        /// </summary>
        public static string DownloadAndGetFullPath(string url)
        {
            var uri = new Uri(url);
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Downloads", Path.GetFileName(uri.LocalPath));
            // A file that already exists is reused and never downloaded again. Its name comes only
            // from the URL path, so two URLs with the same file name share one file.
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using var client = new WebClient();
                client.DownloadFile(uri, path);
            }
            return path;
        }
    }
}
