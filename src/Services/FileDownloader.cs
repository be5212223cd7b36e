using System;
using System.IO;
using System.Net.Http;

namespace Messenger.Services
{
    public class FileDownloader
    {
        /// <summary>
        /// Downloads the picture at url into folder under a new unique name that keeps the URL's
        /// extension (.jpg when it has none). Returns "fileName;;;fullPath"; failures throw.
        /// </summary>
        public static string SaveProfileImage(string url, string folder)
        {
            var extension = Path.GetExtension(new Uri(url).AbsolutePath);
            if (string.IsNullOrEmpty(extension))
            {
                extension = ".jpg";
            }
            var fileName = Guid.NewGuid().ToString() + extension;
            var filePath = Path.Combine(folder, fileName);
            Directory.CreateDirectory(folder);
            using (var client = new HttpClient())
            {
                File.WriteAllBytes(filePath, client.GetByteArrayAsync(url).GetAwaiter().GetResult());
            }
            return fileName + ";;;" + filePath;
        }
    }
}
