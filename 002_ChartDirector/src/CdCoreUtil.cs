/*
 * Clamps and range-checks values between two ends given in either order, and copies a DrawArea's
 * rendered pixels into a WPF WriteableBitmap, reusing the passed bitmap when size and format
 * match.
 */
using System;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace ChartDirector
{
    internal static class CdCoreUtil
    {
        internal static bool isBound(int a, int b, int c)
        {
            // Example: isBound(10, 5, 0) is true, since c below a makes c the lower end.
            return a > c ? b >= c && b <= a : b >= a && b <= c;
        }

        internal static int bound(int a, int b, int c)
        {
            return a > c ? Math.Max(c, Math.Min(b, a)) : Math.Max(a, Math.Min(b, c));
        }

        internal static WriteableBitmap outWriteableBitmap(this DrawArea d, WriteableBitmap bmp)
        {
            Array img = d.outWPFBMP();
            // An int[] buffer is written as opaque Bgr32; any other array as Bgra32.
            PixelFormat format = img is int[] ? PixelFormats.Bgr32 : PixelFormats.Bgra32;
            int w = d.getWidth();
            int h = d.getHeight();
            if ((bmp == null) || (bmp.PixelWidth != w) || (bmp.PixelHeight != h) || (bmp.Format != format))
            {
                bmp = new WriteableBitmap(w, h, 96, 96, format, null);
            }
            bmp.WritePixels(new System.Windows.Int32Rect(0, 0, w, h), img, w * 4, 0, 0);
            return bmp;
        }
    }
}
