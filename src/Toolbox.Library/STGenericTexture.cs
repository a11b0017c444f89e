/*
 * Writes an RGBA8 image as a PNG through ImageSharp; Export expects Pixels to hold Width × Height
 * × 4 bytes, which LoadPixelData reads.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Toolbox.Library
{
    public class STGenericTexture
    {
        public string Text;
        public int Width;
        public int Height;
        /// <summary>
        /// RGBA8, row by row from the top.
        /// </summary>
        public byte[] Pixels;

        public void Export(string fileName)
        {
            using (var image = Image.LoadPixelData<Rgba32>(Pixels, Width, Height))
                image.SaveAsPng(fileName);
        }
    }
}
