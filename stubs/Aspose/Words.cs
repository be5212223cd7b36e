// Stand-in for the Aspose.PDF / Aspose.Words renderers (not the real products): writes a blank placeholder JPEG
namespace Aspose.Words
{
    /// <summary>
    /// A Word document; the stream is not read.
    /// </summary>
    public class Document
    {
        public Document(Stream stream)
        {
        }

        /// <summary>
        /// Returns a document standing for the extracted pages.
        /// </summary>
        public Document ExtractPages(int index, int count)
        {
            return this;
        }

        /// <summary>
        /// Writes the placeholder JPEG to the path, whatever its extension.
        /// </summary>
        public void Save(string fileName)
        {
            using var output = File.Create(fileName);
            Placeholder.WriteJpeg(output);
        }
    }
}
