/*
 * Plugs an image region type into the host application and builds the menus that act on it. The
 * context menu handlers work on the region's ImageCanvas, changing its fields such as the chosen
 * extension, rotation, border flag and file path, and then reloading or repainting it as needed.
 * Import and export copy whole files between the canvas's image path and a user-chosen location
 * without converting them. Dispose removes the shared working folder when no other host process by
 * the checked name is left running.
 */
using System;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ImageEdit;
using System.Diagnostics;
using SMath.Controls;
using SMath.Manager;

namespace ImageEdit
{
    /// <summary>
    /// Acts as the plugin entry point: the host gets new ImageRegion instances, menu entries and
    /// the region tag from this class.
    /// </summary>
    public class Main : IPluginCustomRegion, IPlugin, IDisposable
    {

        /// <summary>
        /// Each call builds a separate region bound to the given session profile.
        /// </summary>
        public RegionBase CreateNew(SessionProfile sessionProfile)
        {
            return new ImageRegion(sessionProfile);
        }

        /// <summary>
        /// Stays null until Initialize runs, so the property below returns null before that call.
        /// </summary>
        private DragAndDropFileType[] dragAndDropFileTypes;

        public DragAndDropFileType[] DragAndDropFileTypes
        {
            get { return dragAndDropFileTypes; }
        }

        /// <summary>
        /// Reads the canvas of the first selected region once, when the menu is built; handlers
        /// that use ic act on that canvas, while others look up args.CurrentRegion when clicked.
        /// </summary>
        MenuButton[] IPluginCustomRegion.GetContextMenuItems(MenuContext context)
        {
            ImageCanvas ic = ((ImageRegion)context.CurrentRegions[0]).GetCanvas();

            MenuButton b_blank_type = new MenuButton("Blank File Type");
            // Each extension string is also stored as the child button's Data, and the click
            // handler reads it back from there, so the label and the stored value stay the same.
            string[] ichs_blank_ext = { "*.png", "*.svg", "*.psd", "*.pdf", "*.dxf", "*.dwg", "*.skp", "*.cdr" };
            for (int i = 0; i < ichs_blank_ext.Length; i++)
            {
                b_blank_type.AppendChild(ichs_blank_ext[i],
                                             delegate(MenuButtonArgs args)
                                             {
                                                 ((ImageRegion)args.CurrentRegion).GetCanvas().select_ext = (string)args.MenuButton.Data;
                                             });
                b_blank_type.Children[i].Data = ichs_blank_ext[i];
                // Ticks the entry that matches the canvas's current choice; if select_ext matches
                // none of these strings, nothing is ticked.
                if (ic.select_ext == ichs_blank_ext[i])
                { b_blank_type.Children[i].Checked = true; }
            }
            // The blank type can only be picked while no file exists at the image path; once a
            // file is there, the submenu is disabled.
            b_blank_type.Enabled = !File.Exists(ic.imageFilePath);

            MenuButton b_rotation = new MenuButton("Image Rotation");
            // These labels, degree sign included, are the exact values stored in select_rotation
            // and compared on the next menu build.
            string[] ichs_rotation = { "0°", "90°", "180°", "270°" };
            for (int i = 0; i < ichs_rotation.Length; i++)
            {
                b_rotation.AppendChild(ichs_rotation[i],
                                             delegate(MenuButtonArgs args)
                                             {
                                                 ImageCanvas _ic = ((ImageRegion)args.CurrentRegion).GetCanvas();
                                                 _ic.select_rotation = (string)args.MenuButton.Data;
                                                 // Sets the changed flag before reloading, so the new
                                                 // rotation is applied when LoadImage rereads the
                                                 // file at imageFilePath.
                                                 _ic.imageWasChanged = true;
                                                 _ic.imageEo = _ic.LoadImage(_ic.imageFilePath);
                                                 // Invalidate asks the control to repaint with the
                                                 // reloaded image.
                                                 _ic.Invalidate();
                                             });
                b_rotation.Children[i].Data = ichs_rotation[i];
                if (ic.select_rotation == ichs_rotation[i])
                { b_rotation.Children[i].Checked = true; }
            }

            MenuButton b_open_as = new MenuButton("Open With...",
                                             delegate(MenuButtonArgs args)
                                             {
                                                 // Runs createFile before openAsFile, so a file
                                                 // exists at the image path before it is handed to
                                                 // another program.
                                                 ic.createFile();
                                                 ic.openAsFile();
                                             });


            MenuButton b_export = new MenuButton("Export...",
                                             delegate(MenuButtonArgs args)
                                             {
                                                 SaveFileDialog saveFileDialog = new SaveFileDialog();
                                                 string source = ((ImageRegion)args.CurrentRegion).GetCanvas().imageFilePath;

                                                 // The comparison is case sensitive, so a source
                                                 // ending in ".SVG" or ".Png" falls through to the
                                                 // png filter; both .svg and .svgz get the svg
                                                 // filter.
                                                 if (Path.GetExtension(source).Equals(".svg") || Path.GetExtension(source).Equals(".svgz"))
                                                 {
                                                     saveFileDialog.Filter = "svg files (*.svg)|*.svg|All files (*.*)|*.*";
                                                 }
                                                 else if (Path.GetExtension(source).Equals(".psd"))
                                                 {
                                                     saveFileDialog.Filter = "psd files (*.psd)|*.psd|All files (*.*)|*.*";
                                                 }
                                                 else if (Path.GetExtension(source).Equals(".pdf"))
                                                 {
                                                     saveFileDialog.Filter = "pdf files (*.pdf)|*.pdf|All files (*.*)|*.*";
                                                 }
                                                 else if (Path.GetExtension(source).Equals(".dxf"))
                                                 {
                                                     saveFileDialog.Filter = "dxf files (*.dxf)|*.dxf|All files (*.*)|*.*";
                                                 }
                                                 else if (Path.GetExtension(source).Equals(".dwg"))
                                                 {
                                                     saveFileDialog.Filter = "dwg files (*.dwg)|*.dwg|All files (*.*)|*.*";
                                                 }
                                                 else if (Path.GetExtension(source).Equals(".skp"))
                                                 {
                                                     saveFileDialog.Filter = "skp files (*.skp)|*.skp|All files (*.*)|*.*";
                                                 }
                                                 else if (Path.GetExtension(source).Equals(".cdr"))
                                                 {
                                                     saveFileDialog.Filter = "cdr files (*.cdr)|*.cdr|All files (*.*)|*.*";
                                                 }
                                                 else
                                                 {
                                                     saveFileDialog.Filter = "png files (*.png)|*.png|All files (*.*)|*.*";
                                                 }

                                                 // Index 1 selects the first filter pair, the one
                                                 // matching the source type, rather than "All files".
                                                 saveFileDialog.FilterIndex = 1;
                                                 saveFileDialog.RestoreDirectory = true;

                                                 if (saveFileDialog.ShowDialog() == DialogResult.OK)
                                                 {
                                                     try
                                                     {
                                                         // Copies the stored file byte for byte with
                                                         // overwrite on, so the exported file keeps the
                                                         // source format whatever extension the user types.
                                                         File.Copy(source, saveFileDialog.FileName, true);
                                                     }
                                                     catch (Exception x)
                                                     {
                                                         // Any copy failure, such as a missing source or a
                                                         // denied target, is reported in a message box
                                                         // instead of reaching the host.
                                                         MessageBox.Show("Error: Could not save file to disk. Original error: " + x.Message);
                                                     }
                                                 }
                                             });

            MenuButton b_import = new MenuButton("Import...",
                                             delegate(MenuButtonArgs args)
                                             {
                                                 OpenFileDialog openFileDialog1 = new OpenFileDialog();

                                                 openFileDialog1.InitialDirectory = "c:\\";
                                                 // With FilterIndex 1, the dialog opens showing PNG
                                                 // files; the last entry allows any file.
                                                 openFileDialog1.Filter = "PNG files (*.png)|*.png|SVG files (*.svg)|*.svg|SVGZ files (*.svgz)|*.svgz|PSD files (*.psd)|*.psd|PDF files (*.pdf)|*.pdf|DXF files (*.dxf)|*.dxf|DWG files (*.dwg)|*.dwg|SKP files (*.skp)|*.skp|CDR files (*.cdr)|*.cdr|All files (*.*)|*.*";
                                                 openFileDialog1.FilterIndex = 1;
                                                 openFileDialog1.RestoreDirectory = true;

                                                 if (openFileDialog1.ShowDialog() == DialogResult.OK)
                                                 {
                                                     try
                                                     {
                                                         // A name returned by the dialog that no longer
                                                         // exists is skipped silently.
                                                         if (File.Exists(openFileDialog1.FileName))
                                                         {
                                                             // The extension is only taken from the picked file
                                                             // when the canvas has none yet; for example, picking
                                                             // "logo.svg" with an empty f_extension sets it to
                                                             // ".svg".
                                                             if (ic.f_extension == "") { ic.f_extension = Path.GetExtension(openFileDialog1.FileName); }
                                                             // An extensionless path gets f_extension appended to
                                                             // both path and name: "img1" with ".svg" becomes
                                                             // "img1.svg". If the path already has an extension,
                                                             // it is kept even when the picked file's type
                                                             // differs.
                                                             if (Path.GetExtension(ic.imageFilePath) == "")
                                                             {
                                                                 ic.imageFilePath = ic.imageFilePath + ic.f_extension;
                                                                 ic.imageFileName = ic.imageFileName + ic.f_extension;
                                                             }
                                                             // Overwrites the canvas file with the picked file;
                                                             // the changed flag is set, but the canvas is not
                                                             // reloaded or repainted here.
                                                             File.Copy(openFileDialog1.FileName, ((ImageRegion)args.CurrentRegion).GetCanvas().imageFilePath, true);
                                                             ((ImageRegion)args.CurrentRegion).GetCanvas().imageWasChanged = true;
                                                         }
                                                     }
                                                     catch (Exception x)
                                                     {
                                                         MessageBox.Show("Error: Could not read file from disk. Original error: " + x.Message);
                                                     }
                                                 }
                                             });

            MenuButton b_reset_size = new MenuButton("Reset to original size",
                                                            delegate(MenuButtonArgs args)
                                                            {
                                                                ((ImageRegion)args.CurrentRegion).PublicResize();
                                                                // After PublicResize, the flag is set and the image
                                                                // is reloaded from disk, then PrePainter runs before
                                                                // Invalidate so the next repaint uses freshly
                                                                // prepared output.
                                                                ic.imageWasChanged = true;
                                                                ic.imageEo = ic.LoadImage(ic.imageFilePath);
                                                                ic.PrePainter();
                                                                ic.Invalidate();
                                                            });

            MenuButton b_border = new MenuButton("Switch border on/off",
                                      delegate(MenuButtonArgs args)
                                      {
                                          // Toggles the flag on the canvas of the region that was
                                          // clicked.
                                          if (((ImageRegion)args.CurrentRegion).GetCanvas().borderOn == true)
                                          {
                                              ((ImageRegion)args.CurrentRegion).GetCanvas().borderOn = false;
                                          }
                                          else
                                          { ((ImageRegion)args.CurrentRegion).GetCanvas().borderOn = true; }

                                          // Records the toggle as a history step, so the border
                                          // change can be stepped back like other edits.
                                          args.CurrentRegion.CreateHistoryStep("Border changed");
                                      });

            // Array order is the order the entries appear in the context menu.
            return new MenuButton[] {
							b_open_as,
                            b_import,
							b_export,
                            b_blank_type,
                            b_rotation,
                            b_border,
                            b_reset_size
						};

        }

        /// <summary>
        /// Returned by TagName; it is the tag name this plugin reports to the host.
        /// </summary>
        private string tagName = "image";
        public string TagName
        {
            get { return tagName; }
        }

        public MenuButton[] GetMenuItems(SessionProfile sessionProfile)
        {

            // Popup behavior is set on the single "Image" entry; clicking it puts a fresh
            // ImageRegion into args.CurrentRegion for the host to insert.
            var imageMenuItem = new MenuButton("Image", delegate(MenuButtonArgs args)
            {
                args.CurrentRegion = new ImageRegion(sessionProfile);
            });
            imageMenuItem.Behavior = MenuButtonBehavior.Popup;

            return new MenuButton[] {
                imageMenuItem
            };
        }




        public string[] SupportedClipboardFormats
        {
            // Returns a new empty array on each read, so no clipboard formats are offered.
            get { return new string[0]; }
        }

        // Provided by interface IPlugin.
        public Type RegionType
        {
            // Tells the host which region class this plugin creates, the same type CreateNew
            // returns.
            get { return typeof(ImageRegion); }
        }



        void InsertImageEditRegionHolder(MenuButtonArgs args)
        {
            // Same as the "Image" menu action, but takes the session profile from the menu
            // arguments rather than a captured one.
            args.CurrentRegion = new ImageRegion(args.SessionProfile);
        }



        public void Initialize()
        {
            // An empty array means no file types are accepted by drag and drop, and the property
            // no longer returns null.
            dragAndDropFileTypes = new DragAndDropFileType[0];
        }

        public void Dispose()
        {
            // A count of one or less means this is the last host process by that name, or none is
            // found, so no other instance should still need the working folder.
            if (Process.GetProcessesByName("SMathStudio_Desktop").Length <= 1)
            {
                try {
                    // Deletes the folder recursively; any error, such as the folder being missing
                    // or a file being locked, is swallowed so disposal always finishes.
                    Directory.Delete(GlobalTools.workingFolder, true);
                }
                catch { }

            }

        }



    }
}
