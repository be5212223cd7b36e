/*
 * Stores uploaded files under a folder and builds 200×200 previews for them, and also offers
 * extension checks, Excel reading and a user-agent test. GetFiles is the main path. It cleans each
 * upload's name and retries names so nothing is overwritten, then branches on the extension.
 * Images are re-encoded at full size and again as a centered square thumbnail. PDFs and Word files
 * have their first page rendered to a JPEG that is then squared, and anything else is copied as
 * is. All resizing goes through ResizeAndCrop into SixLabResizeImage, whose output format follows
 * the target path's extension through GetEncoder. Thumbnails go to a thumbnails subfolder under
 * the stored file's name.
 */
using Aspose.Pdf.Devices;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Tiff;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;

namespace Messenger.Services
{
    public class FileService
    {

        /// <summary>
        /// Builds the 200×200 thumbnail of a stored profile picture under ProfilePics/thumbnails
        /// with the same file name. Any failure, including a missing thumbnails folder or an
        /// unreadable image, is swallowed, so the caller gets no signal either way.
        /// </summary>
        public static void SetThumbnailsForProfilePic(string WebRootPath, string fileName)
        {
            var sourcePath = Path.Combine(WebRootPath, "ProfilePics", fileName);
            var destPath = Path.Combine(WebRootPath, "ProfilePics", "thumbnails", fileName);
            try
            {
                FileService.ResizeAndCrop(200, 200,null, destPath, sourcePath);
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Copies the Width×Height region starting at (X, Y) of the image file at Img into a new
        /// bitmap at 1:1 scale and returns it encoded in the source's own format. For example,
        /// X=10, Y=20, Width=100, Height=50 yields the 100×50 block whose top-left corner is source
        /// pixel (10,20).
        /// </summary>
        public static byte[] Crop(string Img, int Width, int Height, int X, int Y)
        {
                    
            try
            {
                using (System.Drawing.Image OriginalImage = System.Drawing.Image.FromFile(Img))
                {
                    using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(Width, Height))
                    {
                        // Copying the source DPI keeps the cropped image's resolution metadata
                        // equal to the original's.
                        bmp.SetResolution(OriginalImage.HorizontalResolution, OriginalImage.VerticalResolution);
                        using (System.Drawing.Graphics Graphic = System.Drawing.Graphics.FromImage(bmp))
                        {
                            Graphic.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            Graphic.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            Graphic.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                            Graphic.DrawImage(OriginalImage, new System.Drawing.Rectangle(0, 0, Width, Height), X, Y, Width, Height, System.Drawing.GraphicsUnit.Pixel);
                            MemoryStream ms = new MemoryStream();
                            bmp.Save(ms, OriginalImage.RawFormat);
                            return ms.ToArray();
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                throw (Ex);
            }
        }
        /// <summary>
        /// Saves every upload into path and returns the stored names joined with '^', e.g.
        /// "a.png^b.pdf"; a null or empty list returns "". The folder and its thumbnails subfolder
        /// are created first because the image and document branches write previews there. With
        /// hashName each file is stored as a new GUID plus the original extension, so the original
        /// name must contain a dot or Substring(-1) throws.
        /// </summary>
        public static string GetFiles(List<IFormFile> files, string path, bool hashName = false)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            if (!Directory.Exists(Path.Combine(path, "thumbnails")))
            {
                Directory.CreateDirectory(Path.Combine(path, "thumbnails"));
            }
            string pathOfFiles = "";
            if (files != null && files.Count > 0)
            {
                foreach (var file in files)
                {
                    var tempPath = "";
                    var name = hashName ? Guid.NewGuid().ToString() + file.FileName.Substring(file.FileName.LastIndexOf(".")) : file.FileName;
                    // Colons are replaced and everything up to the last backslash or slash is
                    // dropped, so a client-sent name like "C:\x\a.png" becomes "C_\x\a.png" and
                    // then "a.png", which keeps the file directly inside path.
                    name = name.Replace(":", "_");
                    if (name.LastIndexOf("\\") >= 0)
                    {
                        name = name.Substring(name.LastIndexOf("\\") + 1);
                    }

                    if (name.LastIndexOf("/") >= 0)
                    {
                        name = name.Substring(name.LastIndexOf("/") + 1);
                    }
                    tempPath = Path.Combine(path, name);

                    // On a name collision, new candidates are tried until no file exists. When
                    // hashing, each candidate is a fresh GUID name; otherwise it is a random
                    // 1–99998 prefix on the cleaned name, e.g. "a.png" becomes "4721a.png". Each
                    // retry prefixes the cleaned name again, not the last candidate.
                    Random rnd = new Random();
                    while (File.Exists(tempPath))
                    {
                        string newFileName = "";
                        if (hashName)
                        {
                            newFileName = Guid.NewGuid().ToString() + file.FileName.Substring(file.FileName.LastIndexOf("."));
                        }
                        else
                        {
                            newFileName = rnd.Next(1, 99999).ToString() + name;
                        }
                        tempPath = Path.Combine(path, newFileName);
                    }
                    // name is re-derived from the final tempPath so the returned list and the
                    // thumbnail use the name actually written.
                    if (tempPath.LastIndexOf("\\") >= 0)
                    {
                        name = tempPath.Substring(tempPath.LastIndexOf("\\") + 1);
                    }

                    if (tempPath.LastIndexOf("/") >= 0)
                    {
                        name = tempPath.Substring(tempPath.LastIndexOf("/") + 1);
                    }
                    if (FileService.IsImage(name))
                    {
                        // The upload stream is opened twice because the first ResizeAndCrop
                        // consumes it. The first pass, with width 0, only re-encodes the full
                        // image into the format its extension names; the second writes the 200×200
                        // square thumbnail under the same name.
                        using (var fileStream = file.OpenReadStream())
                        {
                            FileService.ResizeAndCrop(0,0, fileStream,tempPath,null);
                        }




                        using (var fileStream = file.OpenReadStream())
                        {
                            // tempPath is reused as the thumbnail target only after the full-size
                            // file has been written.
                            tempPath = Path.Combine(path, "thumbnails", name);
                            FileService.ResizeAndCrop(200, 200, fileStream, tempPath,null);
                        }
                    }
                    else if (FileService.IsPdf(name))
                    {
                        Aspose.Pdf.Document pdfDocument;
                        using (var stream = file.OpenReadStream())
                        {
                            pdfDocument = new Aspose.Pdf.Document(stream);
                            // instantiate JpegDevice object
                            Aspose.Pdf.Devices.JpegDevice jpegDevice = new Aspose.Pdf.Devices.JpegDevice(72);
                            // The first page is rendered at 72 dpi to "<name>.jpg2". CropDocORPDF
                            // then squares it into the same path minus the trailing "2", so
                            // "report.pdf" yields thumbnails/report.jpg with report.jpg2 left
                            // beside it. The PDF itself is then copied unchanged to tempPath.
                            var saveFilePath = Path.Combine(path, "thumbnails", name.Substring(0, name.LastIndexOf('.')) + ".jpg2");
                            FileService.ConvertPDFtoImage(jpegDevice, "jpeg", pdfDocument, saveFilePath);
                            FileService.CropDocORPDF(saveFilePath, saveFilePath.Substring(0, saveFilePath.Length - 1));
                        }
                        using (var fileStream = new FileStream(tempPath, FileMode.Create))
                        {
                            file.CopyTo(fileStream);
                        }

                    }
                    else if (FileService.IsWordDoc(name))
                    {
                        using (var fileStream = file.OpenReadStream())
                        {
                            Aspose.Words.Document wordDocument;
                            wordDocument = new Aspose.Words.Document(fileStream);
                            // The first page is saved as "<name>2.jpg" and squared into
                            // "<name>.jpg" by dropping the last five characters "2.jpg"; e.g.
                            // "memo.docx" gives thumbnails/memo2.jpg and then thumbnails/memo.jpg.
                            var saveFilePath = Path.Combine(path, "thumbnails", name.Substring(0, name.LastIndexOf('.')) + "2.jpg");
                            FileService.ConvertWordtoImage(wordDocument, saveFilePath);
                            FileService.CropDocORPDF(saveFilePath, saveFilePath.Substring(0, saveFilePath.Length - 5) + ".jpg");
                        }
                        using (var fileStream = new FileStream(tempPath, FileMode.Create))
                        {
                            file.CopyTo(fileStream);
                        }

                    }
                    else
                    {
                        using (var fileStream = new FileStream(tempPath, FileMode.Create))
                        {
                            file.CopyTo(fileStream);
                        }
                    }

                    // '^' separates the stored names; the trailing separator is trimmed below.
                    pathOfFiles += name + "^";
                }
                if (pathOfFiles.Length > 0)
                    pathOfFiles = pathOfFiles.Substring(0, pathOfFiles.Length - 1);
            }
            return pathOfFiles;
        }

        /// <summary>
        /// Renders only the first page (Aspose.Pdf numbers pages from 1) through the given device
        /// into savePath, overwriting any existing file.
        /// </summary>
        public static void ConvertPDFtoImage(ImageDevice imageDevice, string ext, Aspose.Pdf.Document pdfDocument,string savePath)
        {
            using (FileStream imageStream = new FileStream(savePath, FileMode.Create))
            {
                imageDevice.Process(pdfDocument.Pages[1], imageStream);

                imageStream.Close();
            }
        }

        /// <summary>
        /// Extracts page index 0 as a one-page document and saves it; the output format follows
        /// savePath's extension, which is .jpg when called from GetFiles.
        /// </summary>
        public static void ConvertWordtoImage(Aspose.Words.Document wordDocument, string savePath)
        {
            wordDocument.ExtractPages(0, 1).Save(savePath);
        }


        /// <summary>
        /// Case-insensitive suffix test against the image extensions GetFiles resizes. ".tif" is
        /// not among them, so such files take the plain-copy branch there. IsPdf and IsWordDoc
        /// below use the same test with their own lists.
        /// </summary>
        private static bool IsImage(string fileName)
        {
            var extentions = new string[] { ".jpg", ".jpeg", ".bmp", ".png", ".gif", ".tiff" };
            fileName = fileName.ToLower();
            if (extentions.Any(r => fileName.EndsWith(r)))
            {
                return true;
            }
            return false;

        }

        private static bool IsPdf(string fileName)
        {
            var extentions = new string[] { ".pdf" };
            fileName = fileName.ToLower();
            if (extentions.Any(r => fileName.EndsWith(r)))
            {
                return true;
            }
            return false;

        }

        private static bool IsWordDoc(string fileName)
        {
            var extentions = new string[] { ".doc", ".docx" };
            fileName = fileName.ToLower();
            if (extentions.Any(r => fileName.EndsWith(r)))
            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// Calls SixLabResizeImage without a logger. streamImg is used when it is not null;
        /// otherwise the image is read from readFilePath.
        /// </summary>
        public static void ResizeAndCrop(int Width, int Height, Stream streamImg, string saveFilePath, string readFilePath = null)
        {
            FileService.SixLabResizeImage(null,streamImg, Width, Height, saveFilePath, readFilePath);
        }

        /// <summary>
        /// Writes the image to saveFilePath, encoded by that path's extension. Width 0 skips
        /// cropping and resizing, so the image is only re-encoded. A 200×200 request first takes
        /// the largest centered square: for 800×600, x = (800−600)/2 = 100, y = 0, and the 600×600
        /// crop is scaled to 200×200. Any other positive size keeps the whole image and stretches
        /// it to that size. Returns "ok", or logs and rethrows.
        /// </summary>
        public static string SixLabResizeImage(ILogger<Controller> logger, Stream fileContents, int Width, int Height, string saveFilePath, string readFilePath = null)
        {
            int x = 0;
            int y = 0;
            int wi = 0;
            int he = 0;
            try
            {
                // The target file is created before the image is loaded, so saveFilePath's folder
                // must already exist.
                using (var fileStream = System.IO.File.Create(saveFilePath))
                {
                    SixLabors.ImageSharp.Image image;
                    if (fileContents != null)
                    {
                        image = SixLabors.ImageSharp.Image.Load(fileContents);
                    }
                    else
                    {
                        image = SixLabors.ImageSharp.Image.Load(readFilePath);
                    }
                    wi = image.Width;
                    he = image.Height;
                    x = 0;
                    y = 0;
                    // A square source keeps x = y = 0 and its full size, so it is only scaled.
                    if (Width == 200 && Height == 200)
                    {
                        if (wi > he)
                        {
                            x = (wi - he) / 2;
                            y = 0;
                            wi = he;
                        }
                        else if (wi < he)
                        {
                            y = (he - wi) / 2;
                            x = 0;

                            he = wi;
                        }
                    }
                    if (Width > 0)
                    {
                        image.Mutate(i => i.Crop(new SixLabors.ImageSharp.Rectangle(x, y, wi, he))
                       .Resize(Width, Height));
                    }


                    image.Save(fileStream, GetEncoder(saveFilePath));
                    image.Dispose();
                if (logger != null)
                     logger.LogInformation("resize save successfully in " + saveFilePath + ". ");
                }
                return "ok";
            }
            catch (Exception ex)
            {

                if (logger != null)
                    logger.LogInformation(ex.ToString());
                throw;
            }

        }
        /// <summary>
        /// Squares and shrinks an already rendered page image into a 200×200 thumbnail. Unlike
        /// SixLabResizeImage, it reports failure through the returned message instead of throwing,
        /// and GetFiles does not read that value.
        /// </summary>
        public static string CropDocORPDF(string readFilePath, string saveFilePath)
        {
            try
            {
                FileService.ResizeAndCrop(200, 200, null, saveFilePath, readFilePath);
                return "ok";
            }
            catch (Exception ex)
            {

                return ex.Message;
            }
        }


        /// <summary>
        /// Chooses the encoder from the text after the last dot, case-insensitively. Unknown
        /// extensions, such as the ".jpg2" page render, fall back to JPEG. A path with no dot makes
        /// Substring(-1) throw.
        /// </summary>
        private static SixLabors.ImageSharp.Formats.IImageEncoder GetEncoder(string saveFilePath)
        {
            string ext = saveFilePath.Substring(saveFilePath.LastIndexOf('.')).ToLower();
            switch (ext)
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
                default:
                    return new JpegEncoder();
            }
        }

        /// <summary>
        /// Each getter builds a new array, so a caller may change what it receives without
        /// affecting later reads.
        /// </summary>
        public static string[] ImgExtention
        {
            get { return new string[] { ".jpg", ".jpeg", ".bmp", ".png", ".gif", ".tiff" }; }
        }

        public static string[] AudioExtention
        {
            get { return new string[] { ".mp3", ".aac", ".amr", ".ogg", ".oga", ".wma", ".wv", ".webm", ".aa",".3gp" , ".wav"}; }

        }

        public static string[] OtherFileExtention
        {
            get {
                return new string[] { ".docx", ".doc", ".mp4", ".webm", ".m4p", ".mkv", ".mpg",".3gp" , ".avi", ".mov", ".mp2", ".ogg", ".3gp", ".qt", ".3gp", ".txt", ".rtf", ".wpd", ".tex", ".odt", ".xls", ".xlsx", ".pdf", ".rar", ".zip", ".7z" };
            }

        }

        /// <summary>
        /// Case-insensitive suffix test against an allow-list of the image and audio extensions
        /// plus document and archive types. Video extensions listed in OtherFileExtention, such as
        /// ".mp4", ".mkv" and ".avi", return false here.
        /// </summary>
        public static bool IsValidFile(string fileName) {
            var extentions = new string[] { ".jpg",
            ".mp3", ".aac", ".amr", ".ogg", ".oga", ".wma", ".wv", ".webm", ".aa", ".3gp", ".wav", ".jpeg", ".bmp", ".png", ".gif", ".tiff", ".docx", ".doc"
                , ".txt", ".rtf", ".wpd", ".tex", ".odt", ".xls", ".xlsx", ".pdf", ".rar", ".zip", ".7z"};
            fileName = fileName.ToLower();
            if (extentions.Any(r => fileName.EndsWith(r)))
            {
                return true;
            }
            return false;

        }

        /// <summary>
        /// Returns the first worksheet as rows of cell text, or an empty list when the workbook has
        /// no sheets. Cells are read from A1 by addresses built with getCellName, for as many rows
        /// and columns as the sheet's Rows() and Columns() report.
        /// </summary>
        public static List<List<string>> ReadExcelData(string filePath)
        {
            List<List<string>> datas = new List<List<string>>();
            using (FileStream fs = System.IO.File.Open(filePath, FileMode.Open))
            {
                using (XLWorkbook workBook = new XLWorkbook(fs))
                {
                    if (workBook.Worksheets.Count > 0)
                    {
                        IXLWorksheet worksheet = workBook.Worksheets.First();
                        for (int i = 0; i < worksheet.Rows().Count(); i++)
                        {
                            List<string> row = new List<string>();
                            for (int j = 0; j < worksheet.Columns().Count(); j++)
                            {
                                row.Add(worksheet.Cell(getCellName(j,i)).Value.ToString());
                            }
                            datas.Add(row);
                        }
                    }
                }
            }
            return datas;
        }

        /// <summary>
        /// Turns the same rows into a DataTable whose column names are the first row's cell texts;
        /// every later row becomes a data row. An empty sheet yields a table with no columns.
        /// </summary>
        public static DataTable ReadExcelData(string filePath,bool dataTable=false)
        {
            List<List<string>> datas = FileService.ReadExcelData(filePath);
            DataTable dt = new DataTable();
            // read column
            bool readingColumns = true;
            foreach (var row in datas)
            {
                string[] arrStr = new string[row.Count];
                int colCount = 0;
                foreach (var col in row)
                {
                    if (readingColumns)
                    {
                        dt.Columns.Add(col);

                    }
                    else
                        arrStr[colCount++] = col;
                }
                if(readingColumns==false)
                 dt.Rows.Add(arrStr);
                readingColumns = false;
            }

            return dt;
        }

        /// <summary>
        /// Converts a zero-based column and row to an A1-style address. Column 0, row 0 gives "A1";
        /// column 27, row 4 gives x1 = 1 and x2 = 1, so "AB5". Addresses never have more than two
        /// letters.
        /// </summary>
        private static string getCellName(int column, int row)
        {
            int x1 = column / 26;
            int x2 = column % 26;
            return (x1 > 0 ? Convert.ToChar(65 + (x1 - 1) ).ToString() : "") + "" + Convert.ToChar(65 + x2).ToString() + "" + (row + 1).ToString();
        }

        /// <summary>
        /// Detects Internet Explorer by its "MSIE" token or the "Trident" engine token; the match
        /// is case-sensitive.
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
