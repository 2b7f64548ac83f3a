using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Svg;

namespace ImageEdit
{
    public class ImageCanvas : Control
    {
        #region fields

        public string imageFilePath;
        public string imageFileName;
        public string f_extension = "";
        public string select_ext = "*.png";
        public string select_rotation = "0°";
        public bool imageWasChanged;
        public Image imageEo;
        public Metafile metafileEo;
        public bool isEMF;
        public bool isClipboard;
        public string[] drawString;
        public bool borderOn;
        public bool editAble = true;
        public bool isOld;
        public bool renderToXml;
        public string renderPath;
        public Int32 width = 160;
        public Int32 height = 120;
        public Int32 OLDwidth;
        public Int32 OLDheight;
        public string option;
        public string currentDir;
        public string fileInfo;

        static readonly string[] rasterExtensions = { ".png", ".bmp", ".gif", ".jpg", ".jpeg", ".tif", ".tiff" };

        #endregion

        #region constructor

        public ImageCanvas()
        {
            // The block's file is named at random in the working folder, as FromXml names it. It
            // gets its extension when it is created or imported.
            imageFileName = System.IO.Path.GetRandomFileName();
            imageFileName = imageFileName.Substring(0, imageFileName.Length - 7);
            imageFilePath = Path.Combine(GlobalTools.workingFolder, imageFileName);
            renderPath = Path.ChangeExtension(imageFilePath, ".png");
            this.Size = new Size(width, height);
        }
        #endregion

        #region load image

        /// <summary>
        /// Returns the picture to show at the size of the canvas: the metafile when isEMF, else the
        /// file drawn, rotated by select_rotation. Types that are neither raster nor svg are shown
        /// through their render, when there is one; without a picture, the placeholder is shown.
        /// OLDwidth and OLDheight take the size of the picture itself.
        /// </summary>
        public Image LoadImage(string path)
        {
            imageWasChanged = false;
            renderToXml = false;
            if (isEMF)
            {
                return metafileEo;
            }

            Bitmap picture;
            string extension = Path.GetExtension(path).ToLowerInvariant();
            try
            {
                if (File.Exists(path) && rasterExtensions.Contains(extension))
                {
                    picture = readBitmap(path);
                }
                else if (File.Exists(path) && (extension == ".svg" || extension == ".svgz"))
                {
                    using (Stream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (Stream svgStream = extension == ".svgz" ? new GZipStream(fs, CompressionMode.Decompress) : fs)
                    {
                        picture = SvgDocument.Open<SvgDocument>(svgStream).Draw();
                    }
                }
                else if (File.Exists(renderPath))
                {
                    // The render is saved with the worksheet.
                    picture = readBitmap(renderPath);
                    renderToXml = true;
                }
                else
                {
                    picture = new Bitmap(Properties.Resources.init);
                }
            }
            catch (Exception)
            {
                // A file that cannot be drawn, such as one that an outside program is still
                // writing, shows the placeholder.
                picture = new Bitmap(Properties.Resources.init);
            }

            switch (select_rotation)
            {
                case "90°":
                    picture.RotateFlip(RotateFlipType.Rotate90FlipNone);
                    break;
                case "180°":
                    picture.RotateFlip(RotateFlipType.Rotate180FlipNone);
                    break;
                case "270°":
                    picture.RotateFlip(RotateFlipType.Rotate270FlipNone);
                    break;
            }
            OLDwidth = picture.Width;
            OLDheight = picture.Height;

            using (picture)
            {
                return new Bitmap(picture, Math.Max(1, this.Width), Math.Max(1, this.Height));
            }
        }

        // The file is read through a stream and copied, so it is not held open and an outside
        // program can overwrite it.
        static Bitmap readBitmap(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (Image image = Image.FromStream(fs))
            {
                return new Bitmap(image);
            }
        }
        #endregion

        #region paint

        /// <summary>
        /// Loads the picture again when it was changed, when the canvas has another size now, or
        /// when a metafile has come from the clipboard.
        /// </summary>
        public void PrePainter()
        {
            if (imageWasChanged || imageEo == null || (isEMF ? imageEo != metafileEo : imageEo.Size != this.Size))
            {
                imageEo = LoadImage(imageFilePath);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            PrePainter();
            e.Graphics.DrawImage(imageEo, new Rectangle(Point.Empty, this.Size));
            if (borderOn)
            {
                e.Graphics.DrawRectangle(Pens.Black, 0, 0, this.Width - 1, this.Height - 1);
            }
            // The parts of the input after the clipboard_EMF marker, one line each.
            if (isEMF && drawString != null)
            {
                float y = 2;
                foreach (string part in drawString.SkipWhile(p => !p.Contains("clipboard_EMF")).Skip(1))
                {
                    e.Graphics.DrawString(part, this.Font, Brushes.Black, 2, y);
                    y += this.Font.Height;
                }
            }
            base.OnPaint(e);
        }
        #endregion

        #region outside editing

        /// <summary>
        /// When the block has no file yet, writes a blank file of the type chosen in select_ext.
        /// </summary>
        public void createFile()
        {
            if (!File.Exists(imageFilePath))
            {
                if (Path.GetExtension(imageFilePath) == "")
                {
                    f_extension = select_ext.TrimStart('*');
                    imageFilePath = imageFilePath + f_extension;
                    imageFileName = imageFileName + f_extension;
                }
                File.WriteAllBytes(imageFilePath, new StaticBlankFiles().blankFile(Path.GetExtension(imageFilePath), width, height));
                imageWasChanged = true;
            }
        }

        /// <summary>
        /// Opens the block's file in the program that the desktop associates with its type.
        /// </summary>
        public void openFile()
        {
            // Under Mono on Linux Process.Start cannot open a document: there the association is
            // xdg-open.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                Process.Start("xdg-open", "\"" + imageFilePath + "\"");
            }
            else
            {
                Process.Start(imageFilePath);
            }
        }

        /// <summary>
        /// Lets the user choose a program and opens the block's file in it.
        /// </summary>
        public void openAsFile()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "All files (*.*)|*.*";
            openFileDialog.RestoreDirectory = true;

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                Process.Start(openFileDialog.FileName, "\"" + imageFilePath + "\"");
            }
        }
        #endregion
    }
}
