/*
 * Shared base for the block tests. xUnit builds a new instance for each test, so every test gets a
 * fresh Main, a fresh session profile and its own temporary worksheet folder, and Dispose removes
 * that folder afterwards. The helpers follow the host's path: insert a block through the menu,
 * pick context menu items by text, set input and evaluate, paint into a bitmap, write plain
 * coloured PNG files, and save a block to XML and open it again so stored state can be compared.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using SMath.Controls;
using SMath.Manager;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImageEdit.Tests
{
    // The blocks are driven as the host drives them: made by the Insert menu item of Main, changed
    // through its context menu, evaluated, painted and stored.
    public abstract class BlockTests : IDisposable
    {
        protected readonly Main main = new Main();
        protected readonly SessionProfile profile = new SessionProfile();
        /// <summary>
        /// A random folder name for each instance keeps pictures written by one test apart from
        /// those of another.
        /// </summary>
        protected readonly string worksheetFolder = Path.Combine(Path.GetTempPath(), "ImageEditTests", Path.GetRandomFileName());

        public BlockTests()
        {
            main.Initialize();
            Directory.CreateDirectory(worksheetFolder);
            // Putting the worksheet's store file in the folder is what the tests rely on when
            // quoted relative names such as "a.png" are expected to resolve to files written
            // there.
            profile.Store.FileName = Path.Combine(worksheetFolder, "sheet.xml");
        }

        public void Dispose()
        {
            // The recursive delete removes every picture, render and copy the test left in the
            // folder.
            Directory.Delete(worksheetFolder, true);
        }

        internal ImageRegion InsertBlock()
        {
            // The menu action returns the block it made through CurrentRegion on this same args
            // object, so the args must be kept to read it back.
            MenuButtonArgs args = new MenuButtonArgs { SessionProfile = profile };
            main.GetMenuItems(profile).Single(b => b.Text == "Image").Action(args);
            return (ImageRegion)args.CurrentRegion;
        }

        internal MenuButton ContextItem(RegionBase region, string text)
        {
            MenuContext context = new MenuContext();
            context.CurrentRegions.Add(region);
            // The cast reaches the context menu through the plugin interface; Single fails the
            // test if no item or more than one item carries the text.
            return ((IPluginCustomRegion)main).GetContextMenuItems(context).Single(b => b.Text == text);
        }

        internal static void Click(MenuButton button, RegionBase region)
        {
            // Actions read the block from CurrentRegion and the pressed item from MenuButton, so
            // both are filled.
            button.Action(new MenuButtonArgs { CurrentRegion = region, MenuButton = button });
        }

        internal static void Evaluate(RegionBase region, string input)
        {
            // Terms must hold the new input before evaluation is requested, or the evaluation sees
            // the earlier input.
            region.Terms = input;
            region.RequestEvaluation(false);
        }

        internal static Bitmap Paint(RegionBase region)
        {
            // The bitmap has the block's current Size, so pixel coordinates in the tests are block
            // coordinates, margin included.
            Bitmap bitmap = new Bitmap(region.Size.Width, region.Size.Height);
            using (Graphics g = Graphics.FromImage(bitmap))
            { region.Paint(g); }
            return bitmap;
        }

        internal string WritePicture(string name, int width, int height, Color color)
        {
            string path = Path.Combine(worksheetFolder, name);
            using (Bitmap bitmap = new Bitmap(width, height))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                { g.Clear(color); }
                // The file is always saved as PNG, whatever extension the name has, so the tests
                // know its exact bytes.
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        internal static Color PixelOf(string path, int x, int y)
        {
            // GDI+ keeps a file opened by Bitmap locked, so the bitmap is disposed right after one
            // pixel is read and later steps can overwrite or delete the file.
            using (Bitmap bitmap = new Bitmap(path))
            { return bitmap.GetPixel(x, y); }
        }

        internal XmlElement Save(RegionBase region)
        {
            XmlDocument document = new XmlDocument();
            StringBuilder xml = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(xml))
            {
                // The block writes only its own content, so an element named after main.TagName
                // wraps it to give XmlDocument a single root element.
                writer.WriteStartElement(main.TagName);
                region.ToXml(new StorageWriter(writer), new FileParsingContext());
                writer.WriteEndElement();
            }
            // The writer is disposed before this line, which flushes all output into the
            // StringBuilder before it is parsed.
            document.LoadXml(xml.ToString());
            return document.DocumentElement;
        }

        internal RegionBase Open(XmlElement element)
        {
            // CreateNew gives an empty block, and FromXml then fills it from the stored element.
            RegionBase region = main.CreateNew(profile);
            region.FromXml(new StorageReader(element), new FileParsingContext());
            return region;
        }
    }
}
