// The start: a short example host for the plug-in, on the host API stand-in in stubs/SMath. It does
// the host's part and no more: a worksheet of blocks, one under another, each with an input box
// under it, the plug-in's Insert and context menus, and saving and opening worksheets.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using SMath.Controls;
using SMath.Manager;

namespace ImageEdit.Example
{
    /// <summary>
    /// The window is a worksheet. The list regions and the sheet's controls grow together in
    /// AddBlock, one BlockView and then one TextBox per block. Open clears both before it fills
    /// them again.
    /// </summary>
    class HostForm : Form
    {
        /// <summary>
        /// This one plug-in instance serves every block. It supplies the Insert items, the context
        /// menus, the tag name used when saving and CreateNew when opening, and it is disposed when
        /// the form closes.
        /// </summary>
        readonly Main plugin = new Main();
        /// <summary>
        /// One session profile serves the whole worksheet. Save and Open set its Store's FileName,
        /// and every evaluation receives that Store.
        /// </summary>
        readonly SessionProfile profile = new SessionProfile();
        /// <summary>
        /// The blocks in sheet order. EvaluateWorksheet and Save walk this list, not the sheet's
        /// controls.
        /// </summary>
        readonly List<RegionBase> regions = new List<RegionBase>();
        /// <summary>
        /// Top-down flow without wrapping keeps the blocks in one scrolling column, each with its
        /// input box below it.
        /// </summary>
        readonly FlowLayoutPanel sheet = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };

        HostForm(string worksheet)
        {
            Text = "ImageEdit example host";
            Size = new Size(640, 720);
            // Initialize runs before GetMenuItems, because the Insert menu below is built from
            // that call.
            plugin.Initialize();

            ToolStripMenuItem file = new ToolStripMenuItem("File");
            file.DropDownItems.Add("Open...", null, delegate
            {
                OpenFileDialog dialog = new OpenFileDialog { Filter = "Worksheets (*.xml)|*.xml" };
                if (dialog.ShowDialog() == DialogResult.OK) { Open(dialog.FileName); }
            });
            file.DropDownItems.Add("Save...", null, delegate
            {
                SaveFileDialog dialog = new SaveFileDialog { Filter = "Worksheets (*.xml)|*.xml" };
                if (dialog.ShowDialog() == DialogResult.OK) { Save(dialog.FileName); }
            });
            file.DropDownItems.Add("Exit", null, delegate { Close(); });
            ToolStripMenuItem insert = new ToolStripMenuItem("Insert");
            foreach (MenuButton button in plugin.GetMenuItems(profile))
            {
                // Each item's handler uses its own button and the shared profile. It adds a block
                // only when the action has set CurrentRegion, so an action that leaves it null
                // adds nothing.
                insert.DropDownItems.Add(button.Text, null, delegate
                {
                    MenuButtonArgs args = new MenuButtonArgs { MenuButton = button, SessionProfile = profile };
                    button.Action(args);
                    if (args.CurrentRegion != null) { AddBlock(args.CurrentRegion); }
                });
            }
            MenuStrip menu = new MenuStrip();
            menu.Items.AddRange(new ToolStripItem[] { file, insert });
            Controls.Add(sheet);
            Controls.Add(menu);
            MainMenuStrip = menu;
            FormClosed += delegate { plugin.Dispose(); };
            // A path given on the command line opens after the menus and the sheet exist.
            if (worksheet != null) { Open(worksheet); }
        }

        void AddBlock(RegionBase region)
        {
            regions.Add(region);
            TextBox input = new TextBox { Width = 400, Text = region.Terms };
            // Enter copies the box's text into the block's Terms and evaluates the whole
            // worksheet. SuppressKeyPress keeps the TextBox from handling the Enter key itself.
            input.KeyDown += (sender, e) =>
            {
                if (e.KeyCode != Keys.Enter) { return; }
                region.Terms = input.Text;
                EvaluateWorksheet();
                e.SuppressKeyPress = true;
            };
            sheet.Controls.Add(new BlockView(this, region));
            sheet.Controls.Add(input);
        }

        void EvaluateWorksheet()
        {
            // Every block is evaluated in list order with the same store. Each view is then
            // resized and repainted.
            foreach (RegionBase region in regions) { region.OnEvaluation(profile.Store); }
            ShowBlocks();
        }

        public void ShowBlocks()
        {
            // ShowBlock sets each view's size from its region. A block resized by an evaluation or
            // a menu action therefore shows at its new size.
            foreach (BlockView view in sheet.Controls.OfType<BlockView>()) { view.ShowBlock(); }
        }

        // The plug-in's context menu for a block, with its submenus and their checked and disabled items.
        public void ShowContextMenu(BlockView view, RegionBase region, Point location)
        {
            MenuContext context = new MenuContext();
            // The context holds only the right-clicked block.
            context.CurrentRegions.Add(region);
            ContextMenuStrip strip = new ContextMenuStrip();
            foreach (MenuButton button in ((IPluginCustomRegion)plugin).GetContextMenuItems(context))
            { strip.Items.Add(MenuItem(button, region)); }
            strip.Show(view, location);
        }

        ToolStripMenuItem MenuItem(MenuButton button, RegionBase region)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(button.Text) { Checked = button.Checked, Enabled = button.Enabled };
            // Submenus are built recursively. A button without an Action gets no Click handler, so
            // it only opens its children.
            foreach (MenuButton child in button.Children) { item.DropDownItems.Add(MenuItem(child, region)); }
            if (button.Action != null)
            {
                item.Click += delegate
                {
                    button.Action(new MenuButtonArgs { CurrentRegion = region, MenuButton = button, SessionProfile = profile });
                    // After any action, every block is refreshed, because the action may have
                    // changed a block's size or content.
                    ShowBlocks();
                };
            }
            return item;
        }

        // A worksheet is one XML file: each block is an element named by the plug-in's tag.
        void Save(string path)
        {
            // The store holds the full path of the worksheet while the blocks write themselves.
            profile.Store.FileName = Path.GetFullPath(path);
            using (XmlWriter writer = XmlWriter.Create(path, new XmlWriterSettings { Indent = true }))
            {
                writer.WriteStartElement("worksheet");
                foreach (RegionBase region in regions)
                {
                    // The block's element has just been started, so attributes set through
                    // StorageProperties in ToXml land on it, ahead of any child elements.
                    writer.WriteStartElement(plugin.TagName);
                    region.ToXml(new StorageWriter(writer), new FileParsingContext());
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }

        void Open(string path)
        {
            XmlDocument document = new XmlDocument();
            // Load runs before anything is cleared, so a file that fails to load leaves the
            // current worksheet as it is.
            document.Load(path);
            profile.Store.FileName = Path.GetFullPath(path);
            regions.Clear();
            sheet.Controls.Clear();
            // Only direct children of the root that carry the plug-in's tag become blocks. Any
            // other elements are skipped.
            foreach (XmlElement element in document.DocumentElement.ChildNodes.OfType<XmlElement>().Where(e => e.Name == plugin.TagName))
            {
                RegionBase region = plugin.CreateNew(profile);
                region.FromXml(new StorageReader(element), new FileParsingContext());
                AddBlock(region);
            }
            // The worksheet is evaluated once, after all its blocks exist.
            EvaluateWorksheet();
        }

        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new HostForm(args.Length > 0 ? args[0] : null));
        }
    }

    // Paints a block and passes the mouse to it: clicks, double-clicks and drags of its corner.
    // A right-click shows the block's context menu.
    class BlockView : Control
    {
        readonly HostForm host;
        readonly RegionBase region;

        public BlockView(HostForm host, RegionBase region)
        {
            this.host = host;
            this.region = region;
            DoubleBuffered = true;
            // When a region calls Invalidate, this view resizes and repaints itself.
            region.Invalidated += delegate { ShowBlock(); };
            ShowBlock();
        }

        public void ShowBlock()
        {
            Size = region.Size;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            region.Paint(e.Graphics);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // A right-click opens the context menu. Any other button goes to the region, which
            // starts sizing when the press lands on its corner.
            if (e.Button == MouseButtons.Right) { host.ShowContextMenu(this, region, e.Location); }
            else { region.OnMouseDown(new MouseEventOptions(e.Location)); }
            host.ShowBlocks();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            MouseEventOptions options = new MouseEventOptions(e.Location);
            // The cursor follows the region's corner test on every move, even without a button
            // held. For a 168×128 block, the corner test is true where X ≥ 160 and Y ≥ 120.
            Cursor = region.GetCursorType(options) == CursorType.SizeNWSE ? Cursors.SizeNWSE : Cursors.Default;
            if (e.Button == MouseButtons.Left)
            {
                // With the left button held, the region resizes only when the press began on the
                // corner. The view then takes the new size at once.
                region.OnMouseMove(options);
                ShowBlock();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Releasing the left button ends sizing. All blocks are then refreshed.
            if (e.Button == MouseButtons.Left) { region.OnMouseUp(new MouseEventOptions(e.Location)); }
            host.ShowBlocks();
        }
    }
}
