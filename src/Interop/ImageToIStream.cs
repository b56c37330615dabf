/*
 * Saves an image into a new in-memory stream in the requested format and rewinds it to position 0,
 * so a reader gets the whole image from the start. The caller receives the stream and must dispose
 * of it.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

////////////////////////////////////////////////////////////////////////////////
namespace quameVik.CoreCefSharp.Interop
{
    internal static class ImageToIStream
    {
        internal static Stream GetStream(Image image, ImageFormat format)
        {
            var stream = new MemoryStream();
            image.Save(stream, format);
            stream.Position = 0;
            return stream;
        }
    }
}
