// Stand-in for the Shipwreck.Phash.Bitmaps library (not served by the package registry): turning
// System.Drawing images into bitmaps of a given format and into luminance images for hashing.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Shipwreck.Phash.Bitmaps
{
    public static class BitmapExtensions
    {
        /// <summary>A new copy of the image in the format; formats GDI+ cannot draw into give 32bppArgb.</summary>
        public static Bitmap ToBitmap(this Image image, PixelFormat format)
        {
            switch (format)
            {
                case PixelFormat.Format16bppRgb555:
                case PixelFormat.Format16bppRgb565:
                case PixelFormat.Format24bppRgb:
                case PixelFormat.Format32bppRgb:
                case PixelFormat.Format32bppArgb:
                case PixelFormat.Format32bppPArgb:
                case PixelFormat.Format48bppRgb:
                case PixelFormat.Format64bppArgb:
                case PixelFormat.Format64bppPArgb:
                    break;
                default:
                    format = PixelFormat.Format32bppArgb;
                    break;
            }

            Bitmap bitmap = new Bitmap(image.Width, image.Height, format);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height));
            }
            return bitmap;
        }

        /// <summary>Y = 0.299 R + 0.587 G + 0.114 B for every pixel.</summary>
        public static IByteImage ToLuminanceImage(this Bitmap bitmap)
        {
            int width = bitmap.Width;
            int height = bitmap.Height;
            ByteImage result = new ByteImage(width, height);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                byte[] row = new byte[width * 4];
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    for (int x = 0; x < width; x++)
                    {
                        // Memory order of 32bppArgb is B, G, R, A.
                        int i = x * 4;
                        result[x, y] = (byte)(0.299 * row[i + 2] + 0.587 * row[i + 1] + 0.114 * row[i] + 0.5);
                    }
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return result;
        }
    }
}
