// A small replacement for SimplePsd's CPSD, written from the PSD file format: it decodes
// 8-bit RGB and grayscale images, raw or RLE (PackBits) compressed, into a bitmap.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace SimplePsd
{
    public class CPSD
    {
        private int width, height, compression = -1;
        private Bitmap bitmap;

        public int GetWidth() { return width; }
        public int GetHeight() { return height; }
        public int GetCompression() { return compression; }
        public IntPtr GetHBitmap() { return bitmap.GetHbitmap(); }

        // 0, or -1 cannot open, -2 file header, -3 colour mode data, -4 image resources,
        // -5 layer and mask information, -6 image data.
        public int Load(string path)
        {
            byte[] data;
            try { data = File.ReadAllBytes(path); }
            catch (Exception) { return -1; }

            if (data.Length < 26 || data[0] != '8' || data[1] != 'B' || data[2] != 'P' || data[3] != 'S' || Read(data, 4, 2) != 1)
                return -2;
            int channels = (int)Read(data, 12, 2), depth = (int)Read(data, 22, 2), mode = (int)Read(data, 24, 2);
            height = (int)Read(data, 14, 4);
            width = (int)Read(data, 18, 4);
            int planes = mode == 3 ? 3 : 1;
            // Only 8-bit grayscale (mode 1) and RGB (mode 3) pass here; any other depth or colour
            // mode, such as indexed or CMYK, which SimplePsd itself reads, is reported as a header
            // error, -2.
            if (depth != 8 || (mode != 1 && mode != 3) || channels < planes || width <= 0 || height <= 0)
                return -2;

            long pos = 26;
            for (int section = -3; section >= -5; section--)
            {
                if (pos + 4 > data.Length) return section;
                pos += 4 + Read(data, (int)pos, 4);
                if (pos > data.Length) return section;
            }

            byte[][] plane = new byte[planes][];
            try
            {
                compression = (int)Read(data, (int)pos, 2);
                int at = (int)pos + 2, counts = at;
                if (compression == 1) at += channels * height * 2;
                else if (compression != 0) return -6;
                for (int p = 0; p < planes; p++)
                {
                    plane[p] = new byte[width * height];
                    for (int row = 0; row < height; row++)
                    {
                        if (compression == 0)
                        {
                            Array.Copy(data, at, plane[p], row * width, width);
                            at += width;
                        }
                        else
                        {
                            int length = (int)Read(data, counts + (p * height + row) * 2, 2);
                            Unpack(data, at, length, plane[p], row * width);
                            at += length;
                        }
                    }
                }
            }
            catch (Exception) { return -6; }

            bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            byte[] bgr = new byte[bits.Stride * height];
            for (int row = 0; row < height; row++)
                for (int column = 0; column < width; column++)
                    for (int c = 0; c < 3; c++)
                        bgr[row * bits.Stride + column * 3 + c] = plane[planes == 3 ? 2 - c : 0][row * width + column];
            Marshal.Copy(bgr, 0, bits.Scan0, bgr.Length);
            bitmap.UnlockBits(bits);
            return 0;
        }

        private static long Read(byte[] data, int at, int count)
        {
            if (at + count > data.Length) throw new EndOfStreamException();
            long value = 0;
            for (int i = 0; i < count; i++) value = (value << 8) | data[at + i];
            return value;
        }

        // PackBits: n in 0..127 copies n+1 bytes, -127..-1 repeats the next byte 1-n times.
        private static void Unpack(byte[] data, int at, int length, byte[] output, int to)
        {
            int end = at + length;
            while (at < end)
            {
                int n = (sbyte)data[at++];
                if (n >= 0)
                {
                    Array.Copy(data, at, output, to, n + 1);
                    at += n + 1;
                    to += n + 1;
                }
                else if (n > -128)
                {
                    for (int i = 0; i < 1 - n; i++) output[to++] = data[at];
                    at++;
                }
            }
        }
    }
}
