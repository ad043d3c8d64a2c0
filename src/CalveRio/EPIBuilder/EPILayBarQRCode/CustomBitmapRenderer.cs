using System.Drawing;
using System.Drawing.Imaging;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;

namespace CalveRio.EPIBuilder.EPILayBarQRCode
{
    // Same as BitmapRenderer, but supporting the color you pass in
    public class CustomBitmapRenderer : BitmapRenderer
    {
        public bool Fill;
        public Color FillColor;
        public CustomBitmapRenderer()
        {
        }
        /// <summary>
        /// Writes straight into locked pixel memory in BGRA order, so only 32 bpp ARGB bitmaps fit
        /// this byte layout.
        /// </summary>
        public unsafe override Bitmap Render(BitMatrix matrix, BarcodeFormat format, string content, EncodingOptions options)
        {
            int width = matrix.Width;
            int height = matrix.Height;

            // Use 32 bpp Argb for now
            Bitmap result = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData data = result.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, result.PixelFormat);
            int stride = data.Stride;
            byte* pixels = (byte*)data.Scan0.ToPointer();
            for (int r = 0; r < height; r++)
            {
                for (int c = 0; c < width; c++)
                {
                    // Each pixel is 4 bytes and rows are Stride bytes apart, which can be more
                    // than width times 4.
                    int pixelOffset = c * 4 + r * stride;
                    // Dark modules keep zero colour bytes and full alpha, which is opaque black.
                    if (matrix[c, r])
                    {
                        // black ink, full alpha
                        pixels[pixelOffset + 3] = 255;
                    }
                    else if(Fill)
                    {
                        // fill color, full alpha
                        pixels[pixelOffset] = FillColor.B;
                        pixels[pixelOffset + 1] = FillColor.G;
                        pixels[pixelOffset + 2] = FillColor.R;
                        pixels[pixelOffset + 3] = 255;
                    }
                    else
                    {
                        // Otherwise, white paper, 0 alpha (transparent)
                        // The gc already initializes all 4 bytes to transparent black.
                    }
                }
            }
            result.UnlockBits(data);
            return result;
        }
    }
}
