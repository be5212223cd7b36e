/*
 * Saves uploaded files that have an allowed extension under a web root folder, re-encoding images
 * with System.Drawing and writing a thumbnail for each, and returns the stored names joined by
 * '^'. GetFiles cleans each client name, filters it through IsValidFile and finds a free name. It
 * then either calls ResizeAndCrop twice for images or copies the bytes for other files.
 * ResizeAndCrop scales to at most 600 pixels per side while keeping roughly the source aspect
 * ratio, and always writes JPEG data. The extension arrays are rebuilt on every property read, and
 * IsValidFile keeps its own combined copy of them.
 */
namespace Messenger.Services
{
    using Microsoft.AspNetCore.Http;
    using System;
    using System.IO;
    using System.Linq;
    using System.Collections.Generic;
    using System.Drawing;

    using System.Drawing.Imaging;

    public class FileUploader
    {

        public static string GetFiles(List<IFormFile> files, string WebRootPath)
        {
            try
            {
                if (!Directory.Exists(WebRootPath))
                {
                    Directory.CreateDirectory(WebRootPath);
                }

                if (!Directory.Exists(Path.Combine(WebRootPath, "thumbnails")))
                {
                    Directory.CreateDirectory(Path.Combine(WebRootPath, "thumbnails"));
                }

                string filenames = "";
                if (files != null && files.Count > 0)
                {
                    foreach (IFormFile formFile in files)
                    {
                        string targetPath = "";

                        // Colons become underscores, so 'a:b.jpg' turns into 'a_b.jpg', before the
                        // path part up to the last backslash or slash is dropped.
                        string fileName = formFile.FileName.Replace(":", "_");
                        if (fileName.LastIndexOf("\\") >= 0)
                        {
                            fileName = fileName.Substring(fileName.LastIndexOf("\\") + 1);
                        }
                        if (fileName.LastIndexOf("/") >= 0)
                        {
                            fileName = fileName.Substring(fileName.LastIndexOf("/") + 1);
                        }
                        // Files with an extension that is not allowed are skipped silently and do
                        // not appear in the returned list.
                        if (IsValidFile(fileName))
                        {
                            targetPath = Path.Combine(WebRootPath, fileName);
                            Random r = new Random();
                            // Collisions are resolved by putting a random 1 to 99998 prefix on the
                            // bare name until no file exists at that path.
                            while (System.IO.File.Exists(targetPath))
                            {
                                string newFileName = r.Next(1, 99999).ToString() + fileName;
                                targetPath = Path.Combine(WebRootPath, newFileName);
                            }

                            if (targetPath.LastIndexOf("\\") >= 0)
                            {
                                fileName = targetPath.Substring(targetPath.LastIndexOf("\\") + 1);
                            }
                            if (targetPath.LastIndexOf("/") >= 0)
                            {
                                fileName = targetPath.Substring(targetPath.LastIndexOf("/") + 1);
                            }

                            if (IsImage(fileName))
                            {
                                // Each call gets a fresh stream because the bitmap decode reads it
                                // to the end; the first call caps the full image at 600 pixels,
                                // the second writes a thumbnail at most 200 pixels wide.
                                using (var stream = formFile.OpenReadStream())
                                {
                                    ResizeAndCrop(0, 0, stream, targetPath);
                                }
                                using (var stream = formFile.OpenReadStream())
                                {
                                    targetPath = Path.Combine(WebRootPath, "thumbnails", fileName);
                                    ResizeAndCrop(200, 200, stream, targetPath);
                                }
                            }
                            else
                            {
                                using (var stream = new FileStream(targetPath, FileMode.Create))
                                {
                                    formFile.CopyTo(stream);
                                }
                            }
                            filenames += fileName + "^";
                        }
                    }
                    if (filenames.Length > 0)
                    {
                        filenames = filenames.Substring(0, filenames.Length - 1);
                    }
                }
                return filenames;
            }

            catch (Exception)
            {
                // Rethrows unchanged, keeping the original stack trace.
                throw;
            }
        }

        /// <summary>
        /// A zero Width or Height stands for the source dimension; each is then capped at 600.
        /// </summary>
        public static void ResizeAndCrop(int Width, int Height, System.IO.Stream streamImg, string saveFilePath)
        {
            using Bitmap imgPhoto = new Bitmap(streamImg);

            Width = Width==0? imgPhoto.Width:Width;
            Width = Width> 600 ? 600 : Width;

            Height = Height == 0 ? imgPhoto.Height : Height;
            Height = Height > 600 ? 600 : Height;
            // When the width and height scale factors differ by more than 0.1, height is
            // recomputed from the width factor to keep the aspect ratio. Example: a 1200x800 photo
            // with 0,0 starts as 600x600 with factors 2.0 and 1.33, so height becomes 800/2 = 400
            // and the output is 600x400; a 1000x500 image as a 200,200 thumbnail becomes 200x100.
            if (Math.Abs(imgPhoto.Width * 1.0 / Width - imgPhoto.Height * 1.0 / Height) > 0.1)
            {
                double f = imgPhoto.Width * 1.0 / Width;
                double h = imgPhoto.Height * 1.0 / f;

                Height = (int)h;
            }
            using (var image = new Bitmap(Width, Height))
            {
                // A horizontal resolution above 72 DPI is lowered to 72 in both directions;
                // otherwise the source values are copied.
                if (imgPhoto.HorizontalResolution > 72.0f)
                {
                    image.SetResolution(72.0f, 72.0f);
                }
                else
                {
                    image.SetResolution(imgPhoto.HorizontalResolution, imgPhoto.VerticalResolution);
                }
                using (var gr = Graphics.FromImage(image))
                {
                    gr.DrawImage(imgPhoto, 0, 0, Width, Height);
                    // Always writes JPEG data, whatever extension saveFilePath has, so a '.png'
                    // name holds JPEG bytes.
                    image.Save(saveFilePath, ImageFormat.Jpeg);
                }
            }

        }

        /// <summary>
        /// Each get builds a new array, so a caller changing the result does not affect later
        /// reads.
        /// </summary>
        public static string[] ImgExtention
        {
            get
            {
                return new string[]
                {
            ".jpg",  ".jpeg", ".bmp", ".png", ".gif", ".tiff"
                };
            }
        }

        public static string[] AudioExtention
        {
            get
            {
                return new string[]
                {
                    ".mp3",  ".aac"
            ,".amr"
            ,".ogg"
            ,".oga"
            ,".wma"
            ,".wv"
            ,".webm"
            ,".aa"
             ,".3gp"
             ,".wav"
                };
            }
        }

        public static string[] OtherFileExtention
        {
            get
            {
                return new string[]
                {
                   ".docx",".doc",".txt",".rtf",".wpd",".tex",".odt",".xls", ".xlsx",".pdf",".rar",".zip",".7z"
                };
            }
        }
        /// <summary>
        /// Case-insensitive suffix test against ImgExtention, used by GetFiles to choose between
        /// re-encoding and a raw copy.
        /// </summary>
        public static bool IsImage(string fileName)
        {

            fileName = fileName.ToLower();

            if (ImgExtention.Any(r => fileName.EndsWith(r)))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// The list joins the image, audio and other extensions; matching is a case-insensitive
        /// suffix test, so 'Report.PDF' passes and 'archive.tar' does not.
        /// </summary>
        public static bool IsValidFile(string fileName)
        {
            string[] validExtention = new string[]
            {
                ".jpg",  ".mp3",  ".aac",".amr",".ogg",".oga",".wma",
                ".wv",".webm",".aa",".3gp",".wav"
            , ".jpeg", ".bmp", ".png", ".gif", ".tiff"
                    , ".docx", ".doc", ".txt", ".rtf", ".wpd", ".tex", ".odt",
                ".xls", ".xlsx", ".pdf" ,".rar",".zip",".7z"
            };


            fileName = fileName.ToLower();

            if (validExtention.Any(r => fileName.EndsWith(r)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Case-sensitive search for the 'MSIE' or 'Trident' tokens in a user agent string; a null
        /// argument throws NullReferenceException.
        /// </summary>
        public static bool IsInternetExplorer(string userAgent)
        {
            if (userAgent.Contains("MSIE") || userAgent.Contains("Trident"))
            {
                return true;
            }
            return false;
        }
    }
}
