/*
 * Recolors an image file. The source pixels are copied as 24-bit BGR into a byte array. Each pixel
 * then gets a hue rotation matrix, a blend toward luma for saturation, a red/blue temperature
 * scale and a brightness factor, and is clamped to 0..255. The buffer is copied into a new bitmap,
 * which is saved as PNG. Apply returns true when it finishes, and load or save failures surface as
 * exceptions.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace VELVETO
{
    public static class Tint
    {
        // hue in degrees; sat, temp and light are factors. Reads src, writes
        // a new PNG to dst.
        public static bool Apply(string src, string dst,
                                  double hueDeg, double sat, double temp, double light)
        {
            using (Bitmap bmp = new Bitmap(src))
            {
                Rectangle r = new Rectangle(0, 0, bmp.Width, bmp.Height);
                Bitmap outBmp = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Format24bppRgb);
                BitmapData bdIn  = bmp.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                BitmapData bdOut = outBmp.LockBits(r, ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                // Stride includes padding up to a multiple of four bytes, so len covers the
                // padding too; for example, width 3 has 9 pixel bytes but a stride of 12.
                int stride = Math.Abs(bdIn.Stride);
                int len = stride * bmp.Height;
                byte[] srcB = new byte[len];
                Marshal.Copy(bdIn.Scan0, srcB, 0, len);

                // At hueDeg 0, h is 1 and s is 0, so M is close to the identity; for example, the
                // first row becomes 1, 0, 0.
                double h = Math.Cos(hueDeg * Math.PI / 180.0);
                double s = Math.Sin(hueDeg * Math.PI / 180.0);
                double[,] M = new double[3, 3] {
                    { .299+.701*h+.168*s, .587-.587*h+.330*s, .114-.114*h-.497*s },
                    { .299-.299*h-.328*s, .587+.413*h+.035*s, .114-.114*h+.292*s },
                    { .299-.300*h+1.25*s, .587-.588*h-1.05*s, .114+.886*h-.203*s },
                };
                // At temp 0, red and blue are unchanged; temp 1 gives kR 1.18 and kB 0.82, and
                // negative values do the reverse.
                double kR = 1.0 + 0.18 * temp, kB = 1.0 - 0.18 * temp;

                for (int y = 0; y < bmp.Height; y++)
                {
                    int row = y * bdIn.Stride;
                    for (int x = 0; x < bmp.Width; x++)
                    {
                        // Three bytes per pixel in blue, green, red order; the padding at the end
                        // of each row is never visited.
                        int i = row + x * 3;          // BGR in memory (24bpp)
                        double bb = srcB[i], gg = srcB[i + 1], rr = srcB[i + 2];
                        // hue shift
                        double R = M[0, 0] * rr + M[0, 1] * gg + M[0, 2] * bb;
                        double G = M[1, 0] * rr + M[1, 1] * gg + M[1, 2] * bb;
                        double B = M[2, 0] * rr + M[2, 1] * gg + M[2, 2] * bb;
                        // saturation
                        double lum = 0.299 * R + 0.587 * G + 0.114 * B;
                        R = lum + (R - lum) * sat;
                        G = lum + (G - lum) * sat;
                        B = lum + (B - lum) * sat;
                        // temperature and brightness
                        R *= kR * light;
                        G *= light;
                        B *= kB * light;
                        // Each pixel is read before it is overwritten in place; clamping first
                        // saves an overshoot such as 300 as 255 and -20 as 0.
                        srcB[i + 2] = (byte)Math.Max(0.0, Math.Min(255.0, R));
                        srcB[i + 1] = (byte)Math.Max(0.0, Math.Min(255.0, G));
                        srcB[i]     = (byte)Math.Max(0.0, Math.Min(255.0, B));
                    }
                }
                // Both bitmaps were locked with the same size and format, so the strides match and
                // the whole buffer, padding included, copies in one call.
                Marshal.Copy(srcB, 0, bdOut.Scan0, len);
                bmp.UnlockBits(bdIn);
                outBmp.UnlockBits(bdOut);
                try
                {
                    // A missing destination folder is created; a bare file name has no directory
                    // part and is saved relative to the working directory.
                    string dstDir = System.IO.Path.GetDirectoryName(dst);
                    if (!string.IsNullOrEmpty(dstDir))
                        System.IO.Directory.CreateDirectory(dstDir);
                    outBmp.Save(dst, ImageFormat.Png);
                }
                finally { outBmp.Dispose(); }
            }
            return true;
        }
    }
}
