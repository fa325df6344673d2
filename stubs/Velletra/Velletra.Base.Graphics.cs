// Stand-in for the maker's Velletra.Base.Graphics: images of 4 bytes a pixel.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Velletra.Base.Math;

namespace Velletra.Base.Graphics
{
    public class Image2D
    {
        public Vector2 Resolution;
        public byte[] Pixels;

        public Image2D(int width, int height)
        {
            Resolution = new Vector2 { X = width, Y = height };
            Pixels = new byte[width * height * 4];
        }
    }

    public static class ImageLoader
    {
        // the bitmap's pixels as it holds them: B,G,R,A
        public static Image2D LoadImageFromBitmap(Bitmap bmp)
        {
            var image = new Image2D(bmp.Width, bmp.Height);
            var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            for (int row = 0; row < bmp.Height; row++)
                Marshal.Copy(data.Scan0 + row * data.Stride, image.Pixels, row * bmp.Width * 4, bmp.Width * 4);
            bmp.UnlockBits(data);
            return image;
        }
    }

    public static class ImageManipulator
    {
        public static void FlipRBInline(Image2D image)
        {
            var p = image.Pixels;
            for (int i = 0; i < p.Length; i += 4)
            {
                var red = p[i];
                p[i] = p[i + 2];
                p[i + 2] = red;
            }
        }

        public static Image2D ResizeImage(Image2D image, Int2 size)
        {
            var result = new Image2D(size.x, size.y);
            int w = (int) image.Resolution.X, h = (int) image.Resolution.Y;
            for (int y = 0; y < size.y; y++)
                for (int x = 0; x < size.x; x++)
                    System.Array.Copy(image.Pixels, ((y * h / size.y) * w + x * w / size.x) * 4, result.Pixels, (y * size.x + x) * 4, 4);
            return result;
        }
    }
}
