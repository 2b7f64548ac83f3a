/*
 * Checks that a block whose input names the clipboard's enhanced metafile, followed by a caption
 * after the bar, shows the placeholder while the clipboard holds nothing. Once a metafile is
 * placed on the clipboard, the block draws it together with the caption. The metafile is built on
 * disk from raw records, loaded with GDI+, and handed to the Win32 clipboard through
 * ClipboardFunctions.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace ImageEdit.Tests
{
    public class ClipboardTests : BlockTests
    {
        // An enhanced metafile of 100 x 50 pixels with one red polygon over its whole area:
        // header, brush, selection of the brush, polygon, end.
        static void WriteEmf(string path)
        {
            // BinaryWriter writes each int as four little-endian bytes and each short as two,
            // which is the byte order metafile records use.
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                foreach (int value in new[] { 1, 88, 0, 0, 99, 49, 0, 0, 2646, 1323, 0x464D4520, 0x10000, 188, 5 })
                { w.Write(value); }
                w.Write((short)2);
                w.Write((short)0);
                foreach (int value in new[] { 0, 0, 0, 1024, 768, 270, 203 })
                { w.Write(value); }
                foreach (int value in new[] { 39, 24, 1, 0, 0x0000FF, 0, 37, 12, 1, 86, 44, 0, 0, 99, 49, 4 })
                { w.Write(value); }
                foreach (short value in new short[] { 0, 0, 99, 0, 99, 49, 0, 49 })
                { w.Write(value); }
                foreach (int value in new[] { 14, 20, 0, 16, 20 })
                { w.Write(value); }
            }
        }

        [Fact]
        public void ClipboardMetafileIsShownWithTheCaption()
        {
            ImageRegion region = InsertBlock();
            // Emptying the clipboard first means the first evaluation finds no metafile, so the
            // block must not be in metafile mode and must paint the placeholder.
            ClipboardFunctions.OpenClipboard(IntPtr.Zero);
            ClipboardFunctions.EmptyClipboard();
            ClipboardFunctions.CloseClipboard();
            Evaluate(region, "\"clipboard_EMF|Caption\"");
            Assert.False(region.GetCanvas().isEMF);
            using (Bitmap painted = Paint(region))
            { Assert.Equal(Properties.Resources.init.GetPixel(0, 0).ToArgb(), painted.GetPixel(140, 100).ToArgb()); }

            string emf = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".emf");
            WriteEmf(emf);
            using (Metafile metafile = new Metafile(emf))
            {
                ClipboardFunctions.OpenClipboard(IntPtr.Zero);
                ClipboardFunctions.EmptyClipboard();
                // 14 is the standard Win32 clipboard format number for an enhanced metafile, and
                // the handle comes from the GDI+ Metafile loaded from disk.
                ClipboardFunctions.SetClipboardData(14, metafile.GetHenhmetafile());
                ClipboardFunctions.CloseClipboard();
                // This is the same input as the first evaluation; only the clipboard content
                // differs, so any change in the result comes from the clipboard.
                Evaluate(region, "\"clipboard_EMF|Caption\"");
            }
            // The file is deleted only after the using block has disposed the Metafile.
            File.Delete(emf);

            ImageCanvas canvas = region.GetCanvas();
            Assert.True(canvas.isEMF && canvas.isClipboard);
            // For a clipboard picture, the file at imageFilePath is expected to hold this marker
            // text and not picture bytes.
            Assert.Equal("copy succesfull", File.ReadAllText(canvas.imageFilePath));
            using (Bitmap painted = Paint(region))
            {
                // The point (140, 100) lies within the drawn metafile, which the red polygon fills
                // completely.
                Assert.Equal(Color.Red.ToArgb(), painted.GetPixel(140, 100).ToArgb());
                bool caption = false;
                // The small area at the top left is scanned for any pixel whose red channel is
                // below 100; white background and red picture both have red 255, so only dark
                // caption text can pass.
                for (int x = 4; x < 60; x++)
                    for (int y = 4; y < 20; y++)
                    { caption |= painted.GetPixel(x, y).R < 100; }
                Assert.True(caption);
            }
        }
    }
}
