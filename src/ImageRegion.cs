/*
 * Runs a worksheet region that shows an image held by its ImageCanvas, whose path, name, loaded
 * image, size and flags are the state the methods share. Evaluation turns the region's expression
 * into an image source: a quoted file path, a clipboard metafile, or a matrix drawn into a file in
 * the working folder. Saving embeds the image file, and optionally a render file, as base64 inside
 * an imagefile element, and loading writes those bytes back to temporary files. Methods set
 * imageFilePath and imageWasChanged before calling canv.LoadImage, and the mouse and size handlers
 * hold the reload back until a drag ends.
 */
using System;
using System.Linq;
using System.Drawing;
using System.IO;
using System.Xml;
using SMath.Controls;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using System.Windows.Forms;
using System.Threading;
using System.Drawing.Imaging;

namespace ImageEdit
{
    class ImageRegion : RegionHolder<ImageCanvas>
    {
        #region file choose

        /// <summary>
        /// Sets the canvas path and name only when the chosen file exists. The image is not loaded
        /// here; later LoadImage calls read canv.imageFilePath.
        /// </summary>
        public void openFile()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.InitialDirectory="c:\\";
            openFileDialog.Filter = "PNG files (*.png)|*.png|SVG files (*.svg)|*.svg|SVGZ files (*.svgz)|*.svgz|All files (*.*)|*.*";
            openFileDialog.FilterIndex = 1;
            openFileDialog.RestoreDirectory = true;

            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    if (File.Exists(openFileDialog.FileName))
                    {
                        canv.imageFilePath = openFileDialog.FileName;
                        canv.imageFileName = Path.GetFileName(openFileDialog.FileName);
                    }

                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error: Could not read file from disk. Original error: " + ex.Message);
                }
            }
        }

        #endregion
        #region contructor

        /// <summary>
        /// Set by OnMouseDown when the cursor is not over the scrollbar and cleared by OnMouseUp.
        /// While it is true, OnSizeChanged skips reloading, so the image is reloaded once, at the
        /// end of the drag.
        /// </summary>
        bool IsResizing;

        public ImageRegion(SessionProfile sessionProfile)
            : base(sessionProfile)
        {

        }
        #endregion

        #region clone

        /// <summary>
        /// Copy constructor used by Clone; all state is copied by the base class.
        /// </summary>
        public ImageRegion(ImageRegion region)
            : base(region)
        {

        }

        public override RegionBase Clone()
        {
            return new ImageRegion(this);
        }
        #endregion

        #region event mouse

        /// <summary>
        /// Has three branches. Outside the scrollbar cursor a resize begins. On a first click
        /// inside the canvas, dblclick.Enabled is switched on and the image is reloaded. On a later
        /// click, an editable canvas requests evaluation and then creates and opens a file.
        /// </summary>
        public override void OnMouseDown(MouseEventOptions e)
        {
            if (this.GetCursorType(e) != CursorType.Scrollbar)
            {
                // resize
                IsResizing = true;
            }
            else if (!dblclick.Enabled)
            {
                // The rectangle starts at (1,1), so a click on row 0 or column 0 falls outside it.
                Rectangle rect = new Rectangle(new Point(1, 1), canv.Size);
                if (rect.Contains((int)e.Location.X, (int)e.Location.Y))
                {
                    dblclick.Enabled = true;
                    this.canv.imageWasChanged = true;
                    this.canv.imageEo = canv.LoadImage(canv.imageFilePath);
                }
            }
            else
            {
                if (canv.editAble)
                {
                    
                    this.RequestEvaluation(false);
                    // OnEvaluation sets editAble, so the flag is read again after the evaluation
                    // request.
                    if (canv.editAble)
                    {
                        this.canv.createFile();
                        this.canv.openFile();
                        this.canv.imageWasChanged = true;
                    }
                }
            }

            Invalidate();
            base.OnMouseDown(e);
        }

        /// <summary>
        /// When a resize drag ends, the image is reloaded from its file at the new canvas size; any
        /// other release only marks the image as changed.
        /// </summary>
        public override void OnMouseUp(MouseEventOptions e)
        {
            if (IsResizing)
            {
                IsResizing = false;
                this.canv.imageWasChanged = true;
                this.canv.imageEo = canv.LoadImage(canv.imageFilePath);
            }
            else
            {
                this.canv.imageWasChanged = true;
            }
            Invalidate();
            base.OnMouseUp(e);
        }
        #endregion

        #region save XML

        /// <summary>
        /// The new format writes one imagefile element; the old format, chosen when canv.isOld is
        /// set by FromXml, stores only width and height properties. In both cases base.ToXml runs
        /// last.
        /// </summary>
        public override void ToXml(StorageWriter storage, FileParsingContext parsingContext)
        {


            if (!canv.isOld)
            {
                Byte[] bImage;
                Int32 imageLenght;
                // Read Original image as byte[]

                if (File.Exists(canv.imageFilePath))
                {
                    FileInfo fInfo = new FileInfo(canv.imageFilePath);
                    using (FileStream fs = new FileStream(canv.imageFilePath, FileMode.Open, FileAccess.Read))
                    {
                        BinaryReader f = new BinaryReader(fs);
                        // Reads the whole file in one call, using the length from FileInfo.
                        bImage = f.ReadBytes((int)fInfo.Length);
                        imageLenght = bImage.Length;
                    }

                }
                else
                {
                    MessageBox.Show("Cannot find file:\n\r" + canv.imageFilePath + "\n\rNo picture saved.");
                    // A one-byte buffer paired with a length of 0 gives WriteBase64 a non-null
                    // array from which it writes nothing.
                    bImage = new Byte[1];
                    imageLenght = 0;
                }


                // Read render image as byte[]
                Int32 dataRenderImageLenght = 0;
                Byte[] bRenderImage;
                // Render bytes are embedded only when renderToXml is set and the render file
                // exists; otherwise dataRenderImageLenght stays 0 and no render data is written.
                if (this.canv.renderToXml && File.Exists(this.canv.renderPath))
                {
                    FileInfo fInfo = new FileInfo(this.canv.renderPath);
                    using (FileStream fs = new FileStream(this.canv.renderPath, FileMode.Open, FileAccess.Read))
                    {
                        BinaryReader f = new BinaryReader(fs);
                        bRenderImage = f.ReadBytes((int)fInfo.Length);
                        dataRenderImageLenght = bRenderImage.Length;
                    }
                }
                else
                {
                    bRenderImage = new Byte[1];
                }

                // write with XMLWriter
                XmlWriter writer = storage.GetXmlWriter();
                writer.WriteStartElement("imagefile");
                writer.WriteAttributeString("filename", canv.imageFileName);
                // The attribute names "lenght" and "OLDwidht" are read back with the same spelling
                // in FromXml, so both sides must change together.
                writer.WriteAttributeString("lenght", System.Convert.ToString(imageLenght));
                writer.WriteAttributeString("width", canv.Size.Width.ToString());
                writer.WriteAttributeString("height", canv.Size.Height.ToString());
                writer.WriteAttributeString("option", this.OptionWriter());
                writer.WriteAttributeString("dataRenderXmlLength", System.Convert.ToString(dataRenderImageLenght));
                writer.WriteAttributeString("renderExt", Path.GetExtension(canv.renderPath));
                writer.WriteAttributeString("OLDwidht", System.Convert.ToString(canv.OLDwidth));
                writer.WriteAttributeString("OLDheight", System.Convert.ToString(canv.OLDheight));
                writer.WriteAttributeString("select_rotation", canv.select_rotation);
                // The two base64 blocks go back to back into the same element content. For a
                // 1000-byte image and a 300-byte render, FromXml decodes 1300 bytes, taking bytes
                // 0 to 999 as the image and 1000 to 1299 as the render.
                writer.WriteBase64(bImage, 0, imageLenght);
                writer.WriteBase64(bRenderImage, 0, dataRenderImageLenght);

                writer.WriteEndElement();
            }
            else
            {
                // SMath 1.0 (old version)
                storage.Properties.SetInt32("width", canv.Size.Width);
                storage.Properties.SetInt32("height", canv.Size.Height);
            }


            // finish
            base.ToXml(storage, parsingContext);
        }

        /// <summary>
        /// Returns "border=true;" or "border=false;". OptionInterpreter reads the text before the
        /// first ';'.
        /// </summary>
        public string OptionWriter()
        {
            string OptionString = "";
            if (canv.borderOn)
            {
                OptionString = "border=true;";
            }
            else
            {
                OptionString = "border=false;";
            }

            return OptionString;
        }

        #endregion

        #region load XML

        /// <summary>
        /// A "width" property marks the old format. Otherwise the reader is moved to the imagefile
        /// element, its attributes are read, and the embedded bytes are written to files in the
        /// working folder. Both paths then set the size, reload the image and request evaluation.
        /// </summary>
        public override void FromXml(StorageReader storage, FileParsingContext parsingContext)
        {
            // read from XML
            this.canv.imageWasChanged = true;
            if (!storage.Properties.ContainsKey("width"))
            {
                XmlReader reader = storage.GetXmlReader();
                Byte[] localData = new Byte[1];
                Int32 encodedLength = 0;
                Int32 renderLength = 0;
                Int32 renderPNGLenght = 0;

                // read as new version

                while ("imagefile" != reader.Name)
                {
                    reader.Read();
                }


                // Path.GetRandomFileName returns an 8.3 name of 12 characters. Cutting the last 7
                // leaves the first 5 characters with no dot, and the original file's extension is
                // then appended.
                canv.imageFileName = System.IO.Path.GetRandomFileName();
                canv.imageFileName = canv.imageFileName.Substring(0, canv.imageFileName.Length - 7);
                canv.imageFileName = canv.imageFileName + System.IO.Path.GetExtension(reader.GetAttribute("filename"));

                // Convert.ToInt32 turns a missing attribute (null) into 0. ToXml writes no
                // imageXmlLength attribute, so files it produces give renderPNGLenght 0.
                encodedLength = System.Convert.ToInt32(reader.GetAttribute("lenght"));	// int32  : lenght encoded
                canv.width = System.Convert.ToInt32(reader.GetAttribute("width"));		// int32  : width
                canv.height = System.Convert.ToInt32(reader.GetAttribute("height"));		// int32  : height
                canv.option = reader.GetAttribute("option");					// string : option
                renderPNGLenght = System.Convert.ToInt32(reader.GetAttribute("imageXmlLength"));
                renderLength = System.Convert.ToInt32(reader.GetAttribute("dataRenderXmlLength"));
                // The render file shares the new random base name and takes the saved renderExt
                // extension.
                canv.renderPath = GlobalTools.workingFolder + "\\" + System.IO.Path.GetFileNameWithoutExtension(canv.imageFileName) + System.IO.Path.GetExtension(reader.GetAttribute("renderExt"));
                canv.OLDheight = System.Convert.ToInt32(reader.GetAttribute("OLDheight"));
                canv.OLDwidth = System.Convert.ToInt32(reader.GetAttribute("OLDwidht"));
                canv.select_rotation = reader.GetAttribute("select_rotation");
                // Option Interpreter
                OptionInterpreter(canv.option);

                if (encodedLength > 0)
                {
                    // One buffer holds every embedded block. The read repeats while the reader is
                    // still on the imagefile element.
                    localData = new Byte[encodedLength + renderLength + renderPNGLenght];
                    do
                    {
                        reader.ReadElementContentAsBase64(localData, 0, encodedLength + renderLength + renderPNGLenght);
                    }
                    while (reader.Name == "imagefile");

                    // Save image file temporary
                    canv.imageFilePath = System.IO.Path.Combine(GlobalTools.workingFolder, canv.imageFileName) + canv.f_extension;
                    using (BinaryWriter binWriter = new BinaryWriter(File.Open(canv.imageFilePath, FileMode.OpenOrCreate)))
                    {
                        // Only the first encodedLength bytes belong to the image file.
                        binWriter.Write(localData, 0, encodedLength);
                    }
                }

                if (renderLength > 0)
                {
                    // Save render image file temporary
                    using (BinaryWriter binWriter = new BinaryWriter(File.Open(canv.renderPath, FileMode.OpenOrCreate)))
                    {
                        // The render bytes start right after the image bytes, at offset
                        // encodedLength.
                        binWriter.Write(localData, encodedLength, renderLength);
                    }
                }

                if (renderPNGLenght > 0)
                {
                    //Save PNG render file temporary
                    canv.renderPath = GlobalTools.workingFolder + "\\" + System.IO.Path.GetFileNameWithoutExtension(canv.imageFilePath) + ".png";
                    using (BinaryWriter binWriter = new BinaryWriter(File.Open(canv.renderPath, FileMode.OpenOrCreate)))
                    {
                        binWriter.Write(localData, encodedLength, renderPNGLenght);
                    }
                }
            }
            else
            {
                // isOld makes the next ToXml write only the width and height properties.
                canv.isOld = true;
                // OLD READ SYSTEM 	
                canv.width = storage.Properties.GetInt32("width");
                canv.height = storage.Properties.GetInt32("height");

            }
            // Applies to both formats, so the canvas takes the stored size before the image is
            // loaded.
            canv.Size = new Size(canv.width, canv.height);
            // Create Image
            canv.imageWasChanged = true;
            this.canv.imageEo = canv.LoadImage(canv.imageFilePath);
            base.FromXml(storage, parsingContext);
            // Repaint
            this.Invalidate();
            // Evaluation runs again after loading, so an expression-driven image is rebuilt from
            // the current worksheet.
            this.RequestEvaluation(false);
        }

        /// <summary>
        /// Splits the string on ';' into a single-slot array, so the loop stops after the first
        /// segment. For "border=true;", slot 0 becomes "border=true" and borderOn is set to true.
        /// An empty string leaves i at 0 and changes nothing. A string with no ';' leaves slot 0
        /// empty, so borderOn stays unchanged.
        /// </summary>
        public void OptionInterpreter(string optionString)
        {
            string[] optionsContent = { "" };
            Int32 index = 0;
            Int32 i = 0;
            Int32 posStart = 0;
            Int32 posEnd = 0;
            #region Splitter
            // length string
            Int32 length = optionString.Length;

            // loop all string
            while (i < length && index < optionsContent.Length)
            {
                // if find ';'
                if (optionString[i] == ';')
                {
                    posEnd = i;

                    // add to array
                    optionsContent[index] = optionString.Substring(posStart, posEnd - posStart);
                    index++;

                    // next block
                    posStart = i + 1;
                }
                i++;
            }
            #endregion

            // if string not empty
            if (i > 0)
            {
                // Interpreter
                if (optionsContent[0] == "border=true")
                {
                    // Only the first option can set the border flag; any other text leaves it
                    // unchanged.
                    canv.borderOn = true;
                }
                else if (optionsContent[0] == "border=false")
                {
                    canv.borderOn = false;
                }
            }
        }
        #endregion

        /// <summary>
        /// Scales a colour channel by alpha/255 and adds 0.5 before the byte cast truncates.
        /// Component 200 with alpha 255 stays 200; component 200 with alpha 128 gives 100.39 + 0.5,
        /// which truncates to 100.
        /// </summary>
        static byte PremultiplyAlpha(byte component, byte alpha)
        {
            return (byte)((float)component * alpha / 255 + 0.5f);
        }

        #region calculation

        /// <summary>
        /// Evaluates the region's terms and branches on the result type. A TDouble result is read
        /// as a path or clipboard marker, a TMatrix result is drawn into a file, and any other
        /// result makes the canvas editable. Errors are shown in a message box. Afterwards the
        /// image is reloaded only if imageWasChanged is set, and base.OnEvaluation always runs.
        /// </summary>
        public override void OnEvaluation(Store store)
        {

            canv.isClipboard = false;
            //get new directory if file is saved
            try
            {
                // The empty catch keeps evaluation going when store.FileName has no usable
                // directory.
                canv.currentDir = System.IO.Path.GetDirectoryName(store.FileName) + "\\";
            }
            catch { }
            try
            {
                Entry added = Entry.Create(this.Terms);
                added = Computation.Preprocessing(added, store);
                var expression = Expression.Calculate(added, store).obj;

                #region from path
                if (expression is TDouble)
                {
                    canv.editAble = false;
                    // Takes the text of the preprocessed entry rather than the numeric value,
                    // strips its surrounding quotes and decodes it.
                    var text = TermsConverter.DecodeText(added.ToString().Trim(new[] { '\"' }));

                    if (text.Contains("clipboard_EMF"))
                    {


                        // The marker text is split on '|' into drawString.
                        canv.drawString = text.Replace("\"", "").Split('|');

                        // The clipboard is read on a single-threaded-apartment thread, and Join
                        // blocks evaluation until that thread ends, so the canvas fields it sets
                        // are in place before the refresh below.
                        Thread metafileTh = new Thread(() =>
                        {

                            if (ClipboardFunctions.OpenClipboard(IntPtr.Zero))
                            {
                                short isMetafile = ClipboardFunctions.IsClipboardFormatAvailable(14);

                                if (isMetafile != 0)
                                {
                                    IntPtr ptr = ClipboardFunctions.GetClipboardData(14);
                                    // The handle is wrapped without taking ownership (false) and
                                    // then cloned, so the canvas keeps its own Metafile.
                                    canv.metafileEo = (Metafile)((new Metafile(ptr, false)).Clone());
                                    canv.isEMF = true;
                                    canv.isClipboard = true;
                                    canv.f_extension = ".txt";
                                    canv.imageFileName = System.IO.Path.GetFileNameWithoutExtension(canv.imageFileName) + canv.f_extension;
                                    canv.imageFilePath = Path.Combine(GlobalTools.workingFolder, canv.imageFileName);
                                    // Writes a small text file so that imageFilePath names an
                                    // existing file for the later LoadImage call.
                                    File.WriteAllText(canv.imageFilePath, "copy succesfull");
                                }
                                ClipboardFunctions.CloseClipboard();
                            }

                        });

                        metafileTh.SetApartmentState(System.Threading.ApartmentState.STA);
                        metafileTh.Start();
                        metafileTh.Join();
                    }
                    else
                        if (!String.IsNullOrEmpty(Path.GetExtension(text)))
                        {
                            string fullPath;
                            if (string.IsNullOrEmpty(Path.GetDirectoryName(text)))
                            {
                                fullPath = Path.Combine(Path.GetDirectoryName(store.FileName), text);
                            }
                            else
                            {
                                fullPath = Path.GetFullPath(text);
                            }

                            string directoryName = Path.GetDirectoryName(fullPath);
                            string fileName = Path.GetFileName(fullPath);
                            //get extension

                            if (canv.f_extension == "") { canv.f_extension = Path.GetExtension(fullPath); }


                            if (Directory.Exists(directoryName))
                            {
                                // When the file is missing, imageFilePath keeps its earlier value
                                // and the FileInfo below describes that file.
                                if (File.Exists(fullPath))
                                {
                                    this.canv.imageFilePath = fullPath;

                                    this.canv.imageFileName = fileName;
                                }

                                FileInfo filePathInformation = new FileInfo(this.canv.imageFilePath);

                                // The signature combines name, creation time, last write time and
                                // length. The image is marked changed only when this signature
                                // differs, so re-evaluating an unmodified file causes no reload.
                                if (canv.fileInfo != (filePathInformation.Name + " | " + filePathInformation.CreationTimeUtc.ToString() + " | " + filePathInformation.LastWriteTimeUtc.ToString() + " | " + filePathInformation.Length.ToString()))
                                {
                                    canv.fileInfo = filePathInformation.Name + " | " + filePathInformation.CreationTimeUtc.ToString() + " | " + filePathInformation.LastWriteTimeUtc.ToString() + " | " + filePathInformation.Length.ToString();
                                    this.canv.imageWasChanged = true;
                                }

                                filePathInformation = null;
                            }
                        }
                }
                #endregion
                #region from variable

                else if (expression is TMatrix)
                {
                    canv.editAble = false;
                    // Builds a new random 5-character base name in the working folder for each
                    // evaluation. renderPath keeps its current extension.
                    canv.imageFileName = System.IO.Path.GetRandomFileName();
                    canv.imageFileName = canv.imageFileName.Substring(0, canv.imageFileName.Length - 7);
                    this.canv.imageFilePath = Path.Combine(GlobalTools.workingFolder, canv.imageFileName);
                    this.canv.renderPath = System.IO.Path.ChangeExtension(canv.imageFilePath, Path.GetExtension(canv.renderPath));
                    //set PNG for manual change
                    canv.f_extension = ".png";

                   
                    // The shortened random name never contains a dot, so ".png" is always appended
                    // here.
                    if (Path.GetExtension(this.canv.imageFilePath) == "")
                    {
                        this.canv.imageFilePath = this.canv.imageFilePath + canv.f_extension;
                        this.canv.imageFileName = canv.imageFileName + canv.f_extension;
                    }
                    // check matrix
                    TMatrix testDim = (TMatrix)expression;


                    // A first element that is itself a matrix marks a row of channel matrices. One
                    // column gives gray, two give gray plus opacity, three give R, G and B, and
                    // four give R, G, B and A. The first channel matrix sets the size: its columns
                    // are the width and its rows are the height.
                    if (testDim[0, 0].obj is TMatrix)
                    {

                        TMatrix r = (TMatrix)testDim[0, 0].obj;
                        Int32 width = r.unit.GetLength(1);
                        Int32 height = r.unit.GetLength(0);

                        Int32 numPerPixel = 4;
                        Int32 widthPerRow = width * numPerPixel;
                        using (DirectBitmap dBitmap = new DirectBitmap(width, height))
                        {
                            if (testDim.unit.GetLength(1) == 1)
                            {
                                for (Int32 i = 0; i < height; i++)
                                {
                                    Int32 rowStart = i * widthPerRow;
                                    for (Int32 j = 0; j < width; j++)
                                    {
                                        // The double is cast to byte, so any fraction is dropped.
                                        byte theColor = (byte)(r.unit[i, j].obj.ToDouble());
                                        byte G = theColor;
                                        byte B = theColor;
                                        byte A = 255;

                                        Int32 pixelStart = rowStart + (j * numPerPixel);
                                        // Bytes are stored blue, green, red, alpha, matching the
                                        // DirectBitmap layout. With alpha 255, premultiplying
                                        // leaves each value unchanged.
                                        dBitmap.Bits[pixelStart] = PremultiplyAlpha(B, A);
                                        dBitmap.Bits[pixelStart + 1] = PremultiplyAlpha(G, A);
                                        dBitmap.Bits[pixelStart + 2] = PremultiplyAlpha(theColor, A);
                                        dBitmap.Bits[pixelStart + 3] = A;
                                    }
                                }
                            }
                            else if (testDim.unit.GetLength(1) == 2)
                            {
                                TMatrix opacityPix = (TMatrix)testDim[0, 1].obj;

                                
                                for (Int32 i = 0; i < height; i++)
                                {
                                    Int32 rowStart = i * widthPerRow;
                                    for (Int32 j = 0; j < width; j++)
                                    {
                                        byte theColor = (byte)(r.unit[i, j].obj.ToDouble());
                                        byte G = theColor;
                                        byte B = theColor;
                                        // Gray 200 with opacity 128 is stored as 100 in each
                                        // colour byte and 128 in the alpha byte.
                                        byte A = (byte)(opacityPix.unit[i, j].obj.ToDouble());

                                        Int32 pixelStart = rowStart + (j * numPerPixel);
                                        dBitmap.Bits[pixelStart] = PremultiplyAlpha(B, A);
                                        dBitmap.Bits[pixelStart + 1] = PremultiplyAlpha(G, A);
                                        dBitmap.Bits[pixelStart + 2] = PremultiplyAlpha(theColor, A);
                                        dBitmap.Bits[pixelStart + 3] = A;
                                    }
                                }
                            }
                            else if (testDim.unit.GetLength(1) == 3)
                            {
                                // The second and third matrices are indexed with the first
                                // matrix's size, so all channels are read over the same rows and
                                // columns.
                                TMatrix G = (TMatrix)testDim[0, 1].obj;
                                TMatrix B = (TMatrix)testDim[0, 2].obj;
                                
                                for (Int32 i = 0; i < height; i++)
                                {
                                    Int32 rowStart = i * widthPerRow;
                                    for (Int32 j = 0; j < width; j++)
                                    {
                                        byte R_Pixel = (byte)(r.unit[i, j].obj.ToDouble());
                                        byte G_Pixel = (byte)(G.unit[i, j].obj.ToDouble());
                                        byte B_Pixel = (byte)(B.unit[i, j].obj.ToDouble());
                                        byte A = 255;

                                        Int32 pixelStart = rowStart + (j * numPerPixel);
                                        dBitmap.Bits[pixelStart] = PremultiplyAlpha(B_Pixel, A);
                                        dBitmap.Bits[pixelStart + 1] = PremultiplyAlpha(G_Pixel, A);
                                        dBitmap.Bits[pixelStart + 2] = PremultiplyAlpha(R_Pixel, A);
                                        dBitmap.Bits[pixelStart + 3] = A;
                                    }
                                }
                            }
                            else if (testDim.unit.GetLength(1) == 4)
                            {
                                TMatrix G = (TMatrix)testDim[0, 1].obj;
                                TMatrix B = (TMatrix)testDim[0, 2].obj;
                                TMatrix A = (TMatrix)testDim[0, 3].obj;
                                
                                for (Int32 i = 0; i < height; i++)
                                {
                                    Int32 rowStart = i * widthPerRow;
                                    for (Int32 j = 0; j < width; j++)
                                    {
                                        byte R_Pixel = (byte)(r.unit[i, j].obj.ToDouble());
                                        byte G_Pixel = (byte)(G.unit[i, j].obj.ToDouble());
                                        byte B_Pixel = (byte)(B.unit[i, j].obj.ToDouble());
                                        byte A_Pixel = (byte)(A.unit[i, j].obj.ToDouble());

                                        Int32 pixelStart = rowStart + (j * numPerPixel);
                                        dBitmap.Bits[pixelStart] = PremultiplyAlpha(B_Pixel, A_Pixel);
                                        dBitmap.Bits[pixelStart + 1] = PremultiplyAlpha(G_Pixel, A_Pixel);
                                        dBitmap.Bits[pixelStart + 2] = PremultiplyAlpha(R_Pixel, A_Pixel);
                                        dBitmap.Bits[pixelStart + 3] = A_Pixel;
                                    }
                                }
                            }
                            // Writes the pixels as PNG to the path built above, inside the using
                            // block, so the Bitmap is saved before its pinned array is freed.
                            using (FileStream fs = new FileStream(canv.imageFilePath, FileMode.OpenOrCreate))
                            {
                                dBitmap.Bitmap.Save(fs, ImageFormat.Png);
                            }
                        }

                    }
                    else
                    {
                        // A plain matrix becomes a 24-bit gray image, with rows as height and
                        // columns as width.
                        Int32 height = testDim.unit.GetLength(0);
                        Int32 width = testDim.unit.GetLength(1);

                        //Dispose image before re-writing
                        if(this.canv.imageEo != null)
                            this.canv.imageEo.Dispose();

                        this.canv.imageEo = new Bitmap(width, height, PixelFormat.Format24bppRgb);
                        Bitmap bitmap = (Bitmap)this.canv.imageEo;
                        Rectangle rect = new Rectangle(0, 0, width, height);

                        BitmapData bitmapData = bitmap.LockBits(rect, ImageLockMode.ReadWrite, bitmap.PixelFormat);
                        IntPtr ptr = bitmapData.Scan0;
                        // The buffer covers whole strides, including any row padding. With 24 bits
                        // per pixel, a width of 5 needs 15 bytes per row, and the stride pads this
                        // to 16.
                        int numBytes = Math.Abs(bitmapData.Stride) * bitmap.Height;
                        byte[] pixelColor = new byte[numBytes];

                        System.Runtime.InteropServices.Marshal.Copy(ptr, pixelColor, 0, numBytes);


                        // The pixel size of 24 bits divides to 3 bytes, so pixel j of row i starts
                        // at Stride * i + 3 * j.
                        int widthBytes = Image.GetPixelFormatSize(bitmapData.PixelFormat) / 8;

                        for (Int32 i = 0; i < height; i++)
                        {
                            Int32 rowStart = bitmapData.Stride * i;

                            for (Int32 j = 0; j < width; j++)
                            {

                                byte theColor = (byte)(testDim.unit[i, j].obj.ToDouble());

                                Int32 addr = rowStart + j * widthBytes;
                                // The same value goes into all three colour bytes, giving gray.
                                pixelColor[addr++] = theColor;
                                pixelColor[addr++] = theColor;
                                pixelColor[addr] = theColor;
                            }
                        }
                        // The buffer is copied back before UnlockBits, so the edits reach the
                        // bitmap before it is saved.
                        System.Runtime.InteropServices.Marshal.Copy(pixelColor, 0, ptr, numBytes);

                        bitmap.UnlockBits(bitmapData);
                        

                        this.canv.imageEo.Save(canv.imageFilePath);
                    }



                    // Forces the refresh step below to reload the file that was just written.
                    this.canv.imageWasChanged = true;
                }
                else
                {
                    // A result that is neither a TDouble nor a TMatrix makes the canvas editable,
                    // which enables the create-and-open branch in OnMouseDown.
                    this.canv.editAble = true;
                    this.Invalidate();
                }
                #endregion
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: Could not evaluate the image. Original error: " + ex.Message);
            }
            //refresh image
            if (this.canv.imageWasChanged == true)
            {
                //Open the image
                this.canv.imageEo = canv.LoadImage(canv.imageFilePath);
                // Repaints after the reload so the new image is shown.
                this.Invalidate();


            }
            base.OnEvaluation(store);
        }
        #endregion

        /// <summary>
        /// Restores the canvas to OLDwidth and OLDheight. The region is made 8 pixels larger than
        /// the canvas in each direction, and the image is reloaded before PrePainter and the
        /// repaint.
        /// </summary>
        public void PublicResize()
        {
            // force rezise for command PublicResize
            canv.width = canv.OLDwidth;
            canv.height = canv.OLDheight;
            canv.Size = new Size(canv.width, canv.height);
            this.Size = new Size(canv.width + 8, canv.height + 8);
            canv.imageWasChanged = true;
            this.canv.imageEo = canv.LoadImage(canv.imageFilePath);
            this.PrePainter();
            Invalidate();
        }

        /// <summary>
        /// Reloads the image on every size change except during a mouse drag; a drag's reload
        /// happens in OnMouseUp.
        /// </summary>
        protected override void OnSizeChanged(MouseEventOptions e)
        {
            if (!IsResizing)
            {

                this.canv.imageWasChanged = true;
                this.canv.imageEo = canv.LoadImage(canv.imageFilePath);

            }
            Invalidate();

            base.OnSizeChanged(e);
        }
    }
}
