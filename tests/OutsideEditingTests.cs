/*
 * Checks that a block's file can be handed to an outside program and that the program's change
 * comes back into the block. Double click and Open With start the program on a blank file created
 * on demand; Import and Export copy files chosen in a file dialog. A PNG render of a type the
 * block cannot draw is painted and stored with the worksheet. Modal dialogs are answered by
 * WinForms timers that tick while the modal loop runs, and the program used is the one under
 * stubs/bin, put first on PATH or picked in the dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SMath.Controls;
using Xunit;

namespace ImageEdit.Tests
{
    public class OutsideEditingTests : BlockTests
    {
        /// <summary>
        /// (40, 40) lies inside the canvas, past the margin, so a click there hits the picture and
        /// not the resize corner.
        /// </summary>
        static readonly MouseEventOptions inside = new MouseEventOptions(new PointF(40, 40));
        // The outside editor's stand-in, stubs/bin/xdg-open; it gives an SVG a red circle.
        static readonly string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/bin"));

        /// <summary>
        /// One press and release at the same point; the tests send two of these in a row to make a
        /// double click.
        /// </summary>
        static void ClickOn(RegionBase region)
        {
            region.OnMouseDown(inside);
            region.OnMouseUp(inside);
        }

        static void AssertTheEditIsShown(RegionBase region, string path)
        {
            // Polls up to 100 times at 50 ms, about five seconds, until the outside program has
            // written its circle into the file.
            for (int i = 0; i < 100 && !File.ReadAllText(path).Contains("circle"); i++)
            { Thread.Sleep(50); }
            // Waiting out the double-click time keeps the next click from pairing with earlier
            // ones, and DoEvents runs any queued window messages first.
            Thread.Sleep(SystemInformation.DoubleClickTime);
            Application.DoEvents();
            ClickOn(region);
            using (Bitmap painted = Paint(region))
            {
                // (84, 64) must fall inside the red circle, and (20, 20) on white outside it.
                Assert.Equal(Color.Red.ToArgb(), painted.GetPixel(84, 64).ToArgb());
                Assert.Equal(Color.White.ToArgb(), painted.GetPixel(20, 20).ToArgb());
            }
        }

        [Fact]
        public void DoubleClickCreatesTheBlankFileAndOpensItOutside()
        {
            // With stubs/bin first on PATH, the name xdg-open resolves to the program there.
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            ImageRegion region = InsertBlock();
            Click(ContextItem(region, "Blank File Type").Children.Single(b => b.Text == "*.svg"), region);

            // The two clicks form a double click; no file exists yet, so one is created with the
            // *.svg type chosen above.
            ClickOn(region);
            ClickOn(region);

            Assert.Equal(".svg", Path.GetExtension(region.GetCanvas().imageFilePath));
            AssertTheEditIsShown(region, region.GetCanvas().imageFilePath);
        }

        [Fact]
        public void OpenWithCreatesTheBlankFileAndOpensItInTheChosenProgram()
        {
            ImageRegion region = InsertBlock();
            Click(ContextItem(region, "Blank File Type").Children.Single(b => b.Text == "*.svg"), region);

            // The timer is armed before the click because Open With shows its modal dialog and
            // waits within the click.
            AnswerNextDialog(Path.Combine(stubs, "xdg-open"));
            Click(ContextItem(region, "Open With..."), region);

            Assert.Equal(".svg", Path.GetExtension(region.GetCanvas().imageFilePath));
            AssertTheEditIsShown(region, region.GetCanvas().imageFilePath);
        }

        [Fact]
        public void RenderOfAnOutsideTypeIsShownAndSavedWithTheWorksheet()
        {
            ImageRegion region = InsertBlock();
            ImageCanvas canvas = region.GetCanvas();
            canvas.select_ext = "*.psd";
            canvas.createFile();
            using (Bitmap render = new Bitmap(40, 30))
            {
                using (Graphics g = Graphics.FromImage(render))
                { g.Clear(Color.Navy); }
                render.Save(canvas.renderPath, ImageFormat.Png);
            }
            // The render is written after createFile, and the flag is set so the paint below picks
            // up the new render.
            canvas.imageWasChanged = true;

            using (Bitmap painted = Paint(region))
            { Assert.Equal(Color.Navy.ToArgb(), painted.GetPixel(40, 40).ToArgb()); }
            ImageCanvas opened = ((ImageRegion)Open(Save(region))).GetCanvas();

            Assert.Equal(".psd", Path.GetExtension(opened.imageFilePath));
            // The render travels inside the saved XML, so the reopened block's render file has the
            // same bytes and the render's width.
            Assert.True(opened.renderToXml);
            Assert.Equal(File.ReadAllBytes(canvas.renderPath), File.ReadAllBytes(opened.renderPath));
            Assert.Equal(40, opened.OLDwidth);
        }

        static IEnumerable<Control> ControlsOf(Control control)
        {
            // A depth-first walk that yields every nested control, each one before its children.
            return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(ControlsOf(c)));
        }

        // Answers the next file dialog, which Mono shows as a modal form: the file name goes into
        // its editable box and the dialog's accept button is pressed.
        static void AnswerNextDialog(string fileName)
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300 };
            timer.Tick += delegate
            {
                // Ticks until a modal form exists, taking the last one opened as the dialog.
                Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
                if (dialog == null) { return; }
                // Stopping the timer before answering keeps a later tick from acting on another
                // dialog.
                timer.Stop();
                // The file name box is the first combo box with an editable drop-down; its text is
                // set and then the accept button is pressed.
                ControlsOf(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = fileName;
                dialog.AcceptButton.PerformClick();
            };
            timer.Start();
        }

        [Fact]
        public void ImportCopiesTheChosenFileAndExportWritesACopy()
        {
            ImageRegion region = InsertBlock();
            string chosen = WritePicture("chosen.png", 30, 20, Color.Green);

            AnswerNextDialog(chosen);
            Click(ContextItem(region, "Import..."), region);

            ImageCanvas canvas = region.GetCanvas();
            Assert.Equal(".png", canvas.f_extension);
            // Import copies the chosen file byte for byte into the block's own file and keeps its
            // .png extension.
            Assert.Equal(File.ReadAllBytes(chosen), File.ReadAllBytes(canvas.imageFilePath));
            using (Bitmap painted = Paint(region))
            { Assert.Equal(Color.Green.ToArgb(), painted.GetPixel(40, 40).ToArgb()); }

            string exported = Path.Combine(worksheetFolder, "exported.png");
            AnswerNextDialog(exported);
            Click(ContextItem(region, "Export..."), region);
            // Export writes the block's file unchanged, so the copy equals the imported original.
            Assert.Equal(File.ReadAllBytes(chosen), File.ReadAllBytes(exported));
        }
    }
}
