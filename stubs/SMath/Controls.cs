// A stand-in for the host program's plug-in API, SMath.Controls: the worksheet blocks that the host
// paints, sizes, evaluates, stores and passes the mouse to.
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using SMath.Manager;
using SMath.Math;

namespace SMath.Controls
{
    public enum CursorType
    {
        Scrollbar,
        SizeNWSE
    }

    public class MouseEventOptions
    {
        /// <summary>
        /// The mouse position in the block's own coordinates.
        /// </summary>
        public PointF Location;

        public MouseEventOptions(PointF location)
        {
            Location = location;
        }
    }

    /// <summary>
    /// A block of the worksheet. Terms is its input, as the user typed it.
    /// </summary>
    public abstract class RegionBase
    {
        const int cornerSize = 8;
        bool sizing;

        public readonly SessionProfile SessionProfile;
        public string Terms = "";

        /// <summary>
        /// Raised by Invalidate: the host paints the block again.
        /// </summary>
        public event EventHandler Invalidated;

        protected RegionBase(SessionProfile sessionProfile)
        {
            SessionProfile = sessionProfile;
        }

        public abstract RegionBase Clone();

        public virtual Size Size { get; set; }

        public virtual void Paint(Graphics graphics)
        {
        }

        public void Invalidate()
        {
            if (Invalidated != null) { Invalidated(this, EventArgs.Empty); }
        }

        /// <summary>
        /// Evaluates the block now with the worksheet's store. The stand-in holds no list of the
        /// worksheet's other blocks, so wholeWorksheet is left to the host.
        /// </summary>
        public void RequestEvaluation(bool wholeWorksheet)
        {
            OnEvaluation(SessionProfile.Store);
        }

        public void CreateHistoryStep(string name)
        {
            SessionProfile.History.Add(name);
        }

        /// <summary>
        /// SizeNWSE on the resize corner at the bottom right, Scrollbar everywhere else.
        /// </summary>
        public CursorType GetCursorType(MouseEventOptions e)
        {
            if (e.Location.X >= Size.Width - cornerSize && e.Location.Y >= Size.Height - cornerSize)
            { return CursorType.SizeNWSE; }
            return CursorType.Scrollbar;
        }

        public virtual void OnMouseDown(MouseEventOptions e)
        {
            sizing = GetCursorType(e) != CursorType.Scrollbar;
        }

        /// <summary>
        /// After a mouse down on the resize corner, the block follows the mouse.
        /// </summary>
        public void OnMouseMove(MouseEventOptions e)
        {
            if (sizing)
            {
                Size = new Size(System.Math.Max(2 * cornerSize, (int)e.Location.X), System.Math.Max(2 * cornerSize, (int)e.Location.Y));
                OnSizeChanged(e);
            }
        }

        public virtual void OnMouseUp(MouseEventOptions e)
        {
            sizing = false;
        }

        protected virtual void OnSizeChanged(MouseEventOptions e)
        {
        }

        public virtual void OnEvaluation(Store store)
        {
        }

        public virtual void ToXml(StorageWriter storage, FileParsingContext parsingContext)
        {
            storage.GetXmlWriter().WriteElementString("input", Terms);
        }

        public virtual void FromXml(StorageReader storage, FileParsingContext parsingContext)
        {
            XmlReader reader = storage.GetXmlReader();
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "input")
                {
                    Terms = reader.ReadElementContentAsString();
                    break;
                }
            }
        }
    }

    /// <summary>
    /// A block that shows a control, its canvas, with a margin of 4 px on each side.
    /// </summary>
    public abstract class RegionHolder<T> : RegionBase where T : Control, new()
    {
        const int margin = 4;
        Bitmap canvasPicture;

        protected T canv = new T();

        /// <summary>
        /// Enabled by a first click; it switches itself off after the double-click time.
        /// </summary>
        protected Timer dblclick = new Timer();

        protected RegionHolder(SessionProfile sessionProfile)
            : base(sessionProfile)
        {
            dblclick.Interval = SystemInformation.DoubleClickTime;
            dblclick.Tick += delegate { dblclick.Enabled = false; };
        }

        protected RegionHolder(RegionHolder<T> region)
            : this(region.SessionProfile)
        {
            Terms = region.Terms;
            Size = region.Size;
        }

        public T GetCanvas()
        {
            return canv;
        }

        public override Size Size
        {
            get { return canv.Size + new Size(2 * margin, 2 * margin); }
            set { canv.Size = value - new Size(2 * margin, 2 * margin); }
        }

        /// <summary>
        /// Draws the canvas into the picture that Paint shows.
        /// </summary>
        public void PrePainter()
        {
            if (canvasPicture != null) { canvasPicture.Dispose(); }
            canvasPicture = new Bitmap(System.Math.Max(1, canv.Width), System.Math.Max(1, canv.Height));
            canv.DrawToBitmap(canvasPicture, new Rectangle(Point.Empty, canv.Size));
        }

        public override void Paint(Graphics graphics)
        {
            PrePainter();
            graphics.DrawImage(canvasPicture, margin, margin);
        }
    }
}
