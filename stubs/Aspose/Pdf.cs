// Stand-in for the Aspose.PDF / Aspose.Words renderers (not the real products): writes a blank placeholder JPEG
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Aspose
{
    /// <summary>
    /// Writes the placeholder that stands for a rendered first page: a small white JPEG.
    /// </summary>
    internal static class Placeholder
    {
        public static void WriteJpeg(Stream output)
        {
            using var image = new Image<Rgb24>(200, 283, Color.White);
            image.SaveAsJpeg(output);
        }
    }
}

namespace Aspose.Pdf
{
    /// <summary>
    /// A PDF document; the stream is not read.
    /// </summary>
    public class Document
    {
        public Document(Stream stream)
        {
        }

        public PageCollection Pages { get; } = new PageCollection();
    }

    /// <summary>
    /// Pages by 1-based number, as in Aspose.PDF.
    /// </summary>
    public class PageCollection
    {
        public Page this[int number] => new Page();
    }

    public class Page
    {
    }
}

namespace Aspose.Pdf.Devices
{
    public abstract class ImageDevice
    {
        /// <summary>
        /// Writes the placeholder JPEG for the page into the stream.
        /// </summary>
        public void Process(Page page, Stream output)
        {
            Placeholder.WriteJpeg(output);
        }
    }

    public class JpegDevice : ImageDevice
    {
        public JpegDevice(int resolution)
        {
        }
    }
}
