/*
 * Creates a 32-bit premultiplied-ARGB Bitmap whose pixels live in a managed byte array pinned with
 * a GCHandle, so writing to Bits changes the image without any locking step. Each pixel takes four
 * bytes in the order blue, green, red, alpha, and each row is exactly width times four bytes.
 * Dispose releases the Bitmap before it unpins the array, and the Disposed flag makes any later
 * call do nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;

namespace ImageEdit
{
    public class DirectBitmap : IDisposable
    {
        public Bitmap Bitmap { get; private set; }
        public Byte[] Bits { get; private set; }
        public Int32 Height { get; private set; }
        public Int32 Width { get; private set; }
        public Boolean Disposed { get; private set; }
        protected GCHandle BitsHandle { get; private set; }

        public DirectBitmap(int width, int height)
        {
            Width = width;
            Height = height;
            Bits = new Byte[width * height * 4];
            BitsHandle = GCHandle.Alloc(Bits, GCHandleType.Pinned);
            Bitmap = new Bitmap(width, height, width * 4, System.Drawing.Imaging.PixelFormat.Format32bppPArgb, BitsHandle.AddrOfPinnedObject());
        }

        public void Dispose()
        {
            if (Disposed) return;
            Disposed = true;
            Bitmap.Dispose();
            BitsHandle.Free();
        }
    }
}
