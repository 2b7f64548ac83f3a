/*
 * Drives the image block through input evaluation, context menu actions, mouse resizing and XML
 * storage. Each result is checked in the canvas fields (file path, OLDwidth, OLDheight, Size and
 * flags) and in painted pixels. Input is either a quoted file name, resolved against the worksheet
 * folder, or a matrix that becomes a PNG in GlobalTools.workingFolder. Before any file exists, the
 * placeholder resource gives the sizes; after that, sizes follow the files that are created,
 * loaded or stored.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using SMath.Controls;
using SMath.Manager;
using Xunit;

namespace ImageEdit.Tests
{
    public class ImageRegionTests : BlockTests
    {
        [Fact]
        public void InsertedBlockPaintsThePlaceholder()
        {
            ImageRegion region = InsertBlock();

            using (Bitmap painted = Paint(region))
            {
                // A point inside the block is compared with the placeholder resource's corner
                // colour, showing the placeholder was painted.
                Assert.Equal(Properties.Resources.init.GetPixel(0, 0).ToArgb(), painted.GetPixel(40, 40).ToArgb());
            }
            // OLDwidth and OLDheight hold the size of the picture last loaded, here the
            // placeholder's.
            Assert.Equal(Properties.Resources.init.Size, new Size(region.GetCanvas().OLDwidth, region.GetCanvas().OLDheight));
            Assert.True(region.GetCanvas().editAble);
        }

        [Fact]
        public void QuotedPathShowsThePictureAndShowsItAgainWhenTheFileChanges()
        {
            ImageRegion region = InsertBlock();
            string relative = WritePicture("a.png", 30, 20, Color.Red);

            Evaluate(region, "\"a.png\"");
            // WritePicture returns the full path, so this equality shows the relative name was
            // resolved against the worksheet folder.
            Assert.Equal(relative, region.GetCanvas().imageFilePath);
            Assert.Equal(30, region.GetCanvas().OLDwidth);
            using (Bitmap painted = Paint(region))
            { Assert.Equal(Color.Red.ToArgb(), painted.GetPixel(40, 40).ToArgb()); }

            // The name stays the same but the content changes, so the second evaluation must read
            // the file again: the width becomes 40 and not the earlier 30.
            WritePicture("a.png", 40, 10, Color.Blue);
            Evaluate(region, "\"a.png\"");
            Assert.Equal(40, region.GetCanvas().OLDwidth);

            string absolute = Path.Combine(worksheetFolder, "sub", "b.png");
            Directory.CreateDirectory(Path.GetDirectoryName(absolute));
            // WritePicture joins its name with the worksheet folder, so this writes exactly the
            // file the absolute path names.
            WritePicture(Path.Combine("sub", "b.png"), 12, 34, Color.Green);
            Evaluate(region, "\"" + absolute + "\"");
            Assert.Equal(absolute, region.GetCanvas().imageFilePath);
            Assert.Equal(34, region.GetCanvas().OLDheight);

            // A file that is no picture, such as one still being written, shows the placeholder.
            File.WriteAllText(Path.Combine(worksheetFolder, "broken.png"), "no picture");
            Evaluate(region, "\"broken.png\"");
            Assert.Equal(Properties.Resources.init.Size, new Size(region.GetCanvas().OLDwidth, region.GetCanvas().OLDheight));
        }

        [Fact]
        public void InputThatNamesNoFileOrIsEmptyLeavesTheBlockAsItWas()
        {
            ImageRegion region = InsertBlock();
            string path = WritePicture("a.png", 30, 20, Color.Red);
            Evaluate(region, "\"a.png\"");

            // Only the broken input is an error, and it is shown in a message box.
            int messages = 0;
            // A message box is modal and would stall the test; this WinForms timer ticks while the
            // modal loop pumps messages, then closes and counts each modal form.
            Timer answer = new Timer { Interval = 300 };
            answer.Tick += delegate
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                { messages++; box.Close(); }
            };
            answer.Start();
            // After every one of these inputs, the path and the 30 pixel width must still be those
            // of a.png.
            foreach (string input in new[] { "\"missing.png\"", "\"no extension\"", "", "[1, 2" })
            {
                Evaluate(region, input);
                Assert.Equal(path, region.GetCanvas().imageFilePath);
                Assert.Equal(30, region.GetCanvas().OLDwidth);
            }
            answer.Stop();
            Assert.Equal(1, messages);
        }

        [Fact]
        public void SvgAndSvgzAreDrawn()
        {
            // A 50 by 40 picture covered completely by one blue rectangle.
            string svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"50\" height=\"40\"><rect width=\"50\" height=\"40\" fill=\"#0000ff\"/></svg>";
            File.WriteAllText(Path.Combine(worksheetFolder, "p.svg"), svg);
            using (GZipStream gz = new GZipStream(File.Create(Path.Combine(worksheetFolder, "p.svgz")), CompressionMode.Compress))
            { gz.Write(Encoding.UTF8.GetBytes(svg), 0, svg.Length); }

            foreach (string name in new[] { "p.svg", "p.svgz" })
            {
                ImageRegion region = InsertBlock();
                Evaluate(region, "\"" + name + "\"");
                Assert.Equal(new Size(50, 40), new Size(region.GetCanvas().OLDwidth, region.GetCanvas().OLDheight));
                // Blue is expected at (60, 60), beyond the stated 50 by 40, so imageEo is a
                // rasterised picture larger than the size that OLDwidth and OLDheight keep.
                Assert.Equal(Color.Blue.ToArgb(), ((Bitmap)region.GetCanvas().imageEo).GetPixel(60, 60).ToArgb());
            }
        }

        // Each input writes a 2x2 PNG: the pixel at column 1, row 0 is opaque, so its colour is the
        // same with or without premultiplied alpha; the pixel at column 0, row 0 shows the alpha.
        [Theory]
        [InlineData("[0, 128; 255, 64]", 128, 128, 128, 255)]
        [InlineData("[[0, 100; 255, 64]]", 100, 100, 100, 255)]
        [InlineData("[[0, 100; 255, 64], [200, 255; 255, 255]]", 100, 100, 100, 200)]
        [InlineData("[[0, 10; 0, 0], [0, 20; 0, 0], [0, 30; 0, 0]]", 10, 20, 30, 255)]
        [InlineData("[[0, 100; 0, 0], [0, 150; 0, 0], [0, 200; 0, 0], [50, 255; 0, 0]]", 100, 150, 200, 50)]
        public void MatrixMakesAPicture(string input, int r, int g, int b, int alpha)
        {
            ImageRegion region = InsertBlock();
            // In row one, a single matrix is grey: column 1, row 0 is 128, giving (128, 128, 128).
            // Two matrices add an alpha layer, as row three shows, where the second matrix's 200
            // at column 0, row 0 becomes the alpha. Three matrices are red, green and blue, giving
            // (10, 20, 30) in row four. Four matrices add alpha as the fourth layer, giving alpha
            // 50 in the last row.
            Evaluate(region, input);

            string path = region.GetCanvas().imageFilePath;
            Assert.Equal(GlobalTools.workingFolder, Path.GetDirectoryName(path));
            Assert.Equal(".png", Path.GetExtension(path));
            Assert.Equal(Color.FromArgb(255, r, g, b).ToArgb(), PixelOf(path, 1, 0).ToArgb());
            Assert.Equal(alpha, PixelOf(path, 0, 0).A);
            // A 2 by 2 matrix gives a picture 2 pixels wide.
            Assert.Equal(2, region.GetCanvas().OLDwidth);
        }

        [Fact]
        public void BlankFileTypeIsCheckedAndDisabledOnceTheFileExists()
        {
            ImageRegion region = InsertBlock();
            // The item's children are the type choices, exactly one of them checked, *.png at
            // first.
            MenuButton blankType = ContextItem(region, "Blank File Type");
            Assert.True(blankType.Children.Single(b => b.Checked).Text == "*.png");
            Click(blankType.Children.Single(b => b.Text == "*.svg"), region);

            // The item is fetched again so the checks see the menu as built after the click.
            blankType = ContextItem(region, "Blank File Type");
            Assert.Equal("*.svg", blankType.Children.Single(b => b.Checked).Text);
            Assert.True(blankType.Enabled);

            // Once createFile has made the file with the chosen extension, the type can no longer
            // change, so the item is disabled.
            region.GetCanvas().createFile();
            Assert.Equal(".svg", Path.GetExtension(region.GetCanvas().imageFilePath));
            Assert.False(ContextItem(region, "Blank File Type").Enabled);
        }

        [Fact]
        public void CreateFileWritesABlankFileOfEachType()
        {
            // Expected leading bytes for each type; an empty string means the file must be written
            // with no bytes at all.
            Dictionary<string, string> starts = new Dictionary<string, string> {
                { "*.png", "\x89PNG" }, { "*.svg", "<svg" }, { "*.psd", "8BPS" }, { "*.pdf", "%PDF" },
                { "*.dxf", "0\nSECTION" }, { "*.dwg", "" }, { "*.skp", "" }, { "*.cdr", "" } };
            foreach (KeyValuePair<string, string> type in starts)
            {
                ImageCanvas canvas = InsertBlock().GetCanvas();
                canvas.select_ext = type.Key;
                canvas.createFile();

                byte[] bytes = File.ReadAllBytes(canvas.imageFilePath);
                Assert.Equal(type.Key.Substring(1), canvas.f_extension);
                // Code page 28591 is ISO-8859-1, which maps each byte to the character of the same
                // value, so the 0x89 byte of the PNG signature compares correctly.
                Assert.Equal(type.Value, Encoding.GetEncoding(28591).GetString(bytes.Take(type.Value.Length).ToArray()));
                // An empty expected start and an empty file must go together, so each type with a
                // known start must get a non-empty file.
                Assert.Equal(type.Value == "", bytes.Length == 0);
            }
        }

        [Fact]
        public void RotationSwapsWidthAndHeight()
        {
            ImageRegion region = InsertBlock();
            WritePicture("a.png", 30, 20, Color.Red);
            Evaluate(region, "\"a.png\"");

            // Turning the 30 by 20 picture by 90° must swap the stored size to 20 by 30.
            Click(ContextItem(region, "Image Rotation").Children.Single(b => b.Text == "90°"), region);

            Assert.Equal(new Size(20, 30), new Size(region.GetCanvas().OLDwidth, region.GetCanvas().OLDheight));
            Assert.Equal("90°", ContextItem(region, "Image Rotation").Children.Single(b => b.Checked).Text);
        }

        [Fact]
        public void BorderIsSwitchedAndRecordedInTheHistory()
        {
            ImageRegion region = InsertBlock();
            Click(ContextItem(region, "Switch border on/off"), region);

            Assert.True(region.GetCanvas().borderOn);
            Assert.Equal(new[] { "Border changed" }, profile.History);
            using (Bitmap painted = Paint(region))
            { Assert.Equal(Color.Black.ToArgb(), painted.GetPixel(4, 40).ToArgb()); }

            Click(ContextItem(region, "Switch border on/off"), region);
            using (Bitmap painted = Paint(region))
            { Assert.NotEqual(Color.Black.ToArgb(), painted.GetPixel(4, 40).ToArgb()); }
        }

        [Fact]
        public void ResetGivesThePicturesOwnSize()
        {
            ImageRegion region = InsertBlock();
            WritePicture("a.png", 30, 20, Color.Red);
            Evaluate(region, "\"a.png\"");

            // Reset gives the canvas the file's 30 by 20, and the block adds 4 pixels on each
            // side, which makes 38 by 28.
            Click(ContextItem(region, "Reset to original size"), region);

            Assert.Equal(new Size(30, 20), region.GetCanvas().Size);
            Assert.Equal(new Size(38, 28), region.Size);
        }

        [Fact]
        public void DraggingTheCornerLoadsThePictureAtTheNewSize()
        {
            ImageRegion region = InsertBlock();
            // A point 2 pixels in from the block's bottom right corner grabs the resize corner.
            Size corner = region.Size - new Size(2, 2);

            region.OnMouseDown(new MouseEventOptions(new PointF(corner.Width, corner.Height)));
            region.OnMouseMove(new MouseEventOptions(new PointF(100, 80)));
            region.OnMouseUp(new MouseEventOptions(new PointF(100, 80)));

            // Releasing at (100, 80) makes the block 100 by 80; less 4 pixels of margin on each
            // side, the canvas becomes 92 by 72, and imageEo is rebuilt at that size too.
            Assert.Equal(new Size(92, 72), region.GetCanvas().Size);
            Assert.Equal(new Size(92, 72), region.GetCanvas().imageEo.Size);
        }

        [Fact]
        public void SavedBlockOpensWithTheSameBytesRotationBorderAndSize()
        {
            ImageRegion region = InsertBlock();
            ImageCanvas canvas = region.GetCanvas();
            canvas.createFile();
            // Random pixels from a fixed seed make a PNG that barely compresses, over 300000
            // bytes, so storage has to carry a large file intact.
            Random random = new Random(1);
            using (Bitmap noise = new Bitmap(300, 300))
            {
                for (int x = 0; x < 300; x++)
                    for (int y = 0; y < 300; y++)
                    { noise.SetPixel(x, y, Color.FromArgb(random.Next())); }
                noise.Save(canvas.imageFilePath, ImageFormat.Png);
            }
            Click(ContextItem(region, "Image Rotation").Children.Single(b => b.Text == "270°"), region);
            Click(ContextItem(region, "Switch border on/off"), region);
            // A block of 208 by 108 less 8 pixels of margin each way gives the 200 by 100 canvas
            // the reopened block must have.
            region.Size = new Size(208, 108);

            ImageCanvas opened = ((ImageRegion)Open(Save(region))).GetCanvas();

            Assert.True(new FileInfo(canvas.imageFilePath).Length > 300000);
            // The reopened block gets a file of its own under a different path, yet with identical
            // bytes.
            Assert.NotEqual(canvas.imageFilePath, opened.imageFilePath);
            Assert.Equal(File.ReadAllBytes(canvas.imageFilePath), File.ReadAllBytes(opened.imageFilePath));
            Assert.Equal("270°", opened.select_rotation);
            Assert.True(opened.borderOn);
            Assert.Equal(new Size(200, 100), opened.Size);
        }

        [Fact]
        public void OldBlockOpensWithItsSize()
        {
            XmlDocument document = new XmlDocument();
            // A stored block with only width and height attributes must open marked isOld, keep
            // its size, and write the width back when saved.
            document.LoadXml("<image width=\"120\" height=\"80\" />");

            ImageRegion region = (ImageRegion)Open(document.DocumentElement);

            Assert.True(region.GetCanvas().isOld);
            Assert.Equal(new Size(120, 80), region.GetCanvas().Size);
            Assert.Equal("120", Save(region).GetAttribute("width"));
        }

        [Fact]
        public void DisposeDeletesTheWorkingFolder()
        {
            InsertBlock().GetCanvas().createFile();

            main.Dispose();

            // After Dispose, no ImageEdit folder may remain under the temp path, even though
            // createFile wrote a blank file before.
            Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), "ImageEdit")));
        }
    }
}
