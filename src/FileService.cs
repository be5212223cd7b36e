/*
 * Stores uploaded form files under a web root folder, each under a name that does not clash with
 * an existing file, and returns the stored names joined by '^'. GetFiles creates the root and its
 * thumbnails subfolder and strips client paths from the names. It sends images through
 * ResizeAndCrop twice, once at full size and once as a 200 by 200 thumbnail, and copies other
 * files byte for byte. ResizeAndCrop delegates to SixLabResizeImage, which decodes with
 * ImageSharp, can resize, encodes in the format GetEncoder picks, and reports failure as a message
 * that ResizeAndCrop rethrows.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Tiff;
using SixLabors.ImageSharp.Processing;

namespace Messenger
{
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.Extensions.Logging;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    public class FileService
    {
      
        /// <summary>
        /// Returns an empty string when files is null or empty, though the folders are still
        /// created. Example: uploading 'C:\pics\cat.png' and 'notes.txt' while cat.png already
        /// exists yields something like '4821cat.png^notes.txt'.
        /// </summary>
        public static string GetFiles(List<IFormFile> files, string WebRootPath)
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

                    string fileName = formFile.FileName;
                    // Client names may carry a Windows or Unix path, so everything up to the last
                    // backslash and then the last slash is dropped, leaving the bare name.
                    if (fileName.LastIndexOf("\\") >= 0)
                    {
                        fileName = fileName.Substring(fileName.LastIndexOf("\\") + 1);
                    }
                    if (fileName.LastIndexOf("/") >= 0)
                    {
                        fileName = fileName.Substring(fileName.LastIndexOf("/") + 1);
                    }
                    targetPath = Path.Combine(WebRootPath,fileName);
                    Random r = new Random();
                 
                    // Each retry prefixes a fresh random number from 1 to 99998 to the bare name,
                    // not to the previous attempt, so a name never gets more than one prefix.
                    while (System.IO.File.Exists(targetPath))
                    {
                        string newFileName = r.Next(1, 99999).ToString() + fileName;
                        targetPath = Path.Combine(WebRootPath, newFileName);
                    }

                    // Re-reads the possibly prefixed name from the final path, so the thumbnail
                    // and the returned list use the name actually written.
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
                        // The upload is opened twice because decoding consumes the stream; the
                        // first pass re-encodes at the decoded size, the second writes the
                        // thumbnail under the same name in thumbnails.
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
                    // The separator after the last name is cut off below.
                    filenames += fileName + "^";
                
                }
                if (filenames.Length > 0)
                {
                    filenames = filenames.Substring(0, filenames.Length - 1);
                }
            }
            return filenames;
        }

        /// <summary>
        /// Case-insensitive suffix match; '.tif' is not listed, so such files are copied unchanged
        /// instead of re-encoded.
        /// </summary>
        private static bool IsImage(string fileName)
        {
            string[] imgExtention = new string[]
              {
                   ".jpg",  ".jpeg", ".bmp", ".png", ".gif", ".tiff"
              };
            fileName = fileName.ToLower();

            if (imgExtention.Any(r => fileName.EndsWith(r)))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Passes no logger and turns a non-'ok' result into an InvalidDataException, so one
        /// failing image stops the whole GetFiles loop.
        /// </summary>
        public static void ResizeAndCrop(int Width, int Height, Stream streamImg, string saveFilePath)
        {
            string result = SixLabResizeImage(null, streamImg, Width, Height, saveFilePath);
            if (result != "ok")
            {
                throw new InvalidDataException(result);
            }


        }
        /// <summary>
        /// Returns 'ok' on success or the exception message on any failure instead of throwing. The
        /// output file is created before decoding, so an upload that is not an image still leaves
        /// that file on disk.
        /// </summary>
        public static string SixLabResizeImage(ILogger<Controller> logger, Stream fileContents, int Width, int Height, string saveFilePath)
        {
            try
            {

                using (var outputStream = System.IO.File.Create(saveFilePath))
                {
                    //resize image 
                 
                    using (Image image = Image.Load(fileContents))
                    {
                        // Width 0 means keep the decoded size and only re-encode; Height is passed
                        // through as given.
                        if (Width > 0)
                        {
                          
                            image.Mutate(i => i.Resize(Width, Height));
                        }
                        
                        image.Save(outputStream, GetEncoder(saveFilePath));
                        if (logger != null)
                        {
                            logger.LogInformation("resize save successfully in " + saveFilePath + ". ");
                        }
                    }


                }
                return "ok";

            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.LogInformation(ex.ToString());
                }
                return ex.Message;
            }
        }


        private static IImageEncoder GetEncoder(string saveFilePath)
        {
            // Takes the text from the last dot, lowercased, so 'Cat.PNG' gives '.png'; a path
            // without a dot makes Substring throw, which SixLabResizeImage returns as its message.
            var extension = saveFilePath.Substring(saveFilePath.LastIndexOf('.')).ToLower();

            switch (extension)
            {
                case ".jpg":
                case ".jpeg":
                    return new JpegEncoder();
                case ".bmp":
                    return new BmpEncoder();
                case ".png":
                    return new PngEncoder();
                case ".gif":
                    return new GifEncoder();
                case ".tif":
                case ".tiff":
                    return new TiffEncoder();
            }
            // Any other extension falls back to JPEG.
            return new JpegEncoder();
        }

    }
}
