/*
 * Holds the appearance, geometry and event state of a label drawn over DICOM images, and draws a
 * label with its children by calling a caller-supplied render function through a matrix array that
 * is indexed by scale mode. Each child is aligned to the rectangle its parent returns. GDI+ pens,
 * brushes and string formats are not serialized directly. They are copied into serialization
 * wrapper fields just before serializing and rebuilt from those wrappers after deserializing.
 * Changes are reported through two events, LabelChanged and the internal Invalidate, which
 * RaiseChangeEvents fires in that order.
 */
using System.Runtime.Serialization;
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo.Delegates;
using WelroVo.Enums;
using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace WelroVo
{
    /// <summary>
    /// A type or derived type of this type is attached to a
    /// DicomViewer and then attached to the DicomImage display.
    /// </summary>
    [Serializable()]
    public partial class DicomLabel
    {
        #region "Private local variables"
        /// <summary>
        /// Used only when this label is a child: RenderLabel passes it to
        /// DicomUtilities.AlignMatrices to place the child relative to the area its parent drew.
        /// </summary>
        private ContentAlignment m_ChildAlignment = ContentAlignment.TopLeft;
        private Object tag = null;
        /// <summary>
        /// Static, so one value is shared by every label; it is written only through
        /// ImportedLabelType.
        /// </summary>
        private static Type m_ImportedLabelType;
        private DicomLabelCollection m_ChildLabels;
        private static Random rand;
        private short m_Shadow;
        private Color m_ShadowColor;
        private Font m_Font;
        private SelectMode m_SelectMode;
        private bool m_RotateAlignmentWithImage;
        private const float CrossSize = 6f;
        private bool m_RotateTextWithImage;
        private bool m_ScaleFontSize;
        private bool m_ShowAnchor;
        private bool m_AutoSize;
        private PointF m_Anchor;
        private ScaleMode m_AnchorSCaleMode;
        private float m_Angle;
        private bool m_reversible;
        private bool m_ShowTextBox;
        private PointF[] m_Points;
        private bool m_shutter;
        private bool m_interpolated;
        private bool m_ScalePenWidth;
        /// <summary>
        /// Static list shared by all labels and handed out as is by the Fonts property; it stays
        /// null until something assigns it.
        /// </summary>
        private static List<System.Drawing.Font> m_Fonts;
        private bool m_Visible;
        private RectangleF m_Area;
        private LabelType m_LabelType;
        private string m_Text;
        private Image m_Image;
        private ScaleMode m_ScaleMode;
        private int m_Margin;
        private int m_FontIndex = -1;
        /// <summary>
        /// Created with each instance and exposed get-only, so callers edit this list in place.
        /// </summary>
        private List<int> m_FrameList = new List<int>();
        private bool m_IncludeInPresentationState = true;
        // This is used to determine the size of the arrows.
        private int m_MinArrowSize = 10;
        /// <summary>
        /// Evaluated once per instance, when field initializers run, using 20 as the fallback value
        /// for the "RulerSpacing" setting.
        /// </summary>
        private int m_RulerSpacing = DicomGlobal.GetRegWord("RulerSpacing", 20);
        /// <summary>
        /// GDI+ objects are marked NonSerialized; the matching *_s wrapper fields carry their state
        /// through SaveDrawingObjects and RestoreDrawingObjects.
        /// </summary>
        [NonSerialized()]
        private System.Drawing.Pen borderPen;
        private PenSerialization m_Pen_s;
        [NonSerialized()]
        private Pen selectionPen;
        private PenSerialization m_SelectPen_s;
        [NonSerialized()]
        private Brush textFill;
        private BrushSerialization m_Brush_s;
        [NonSerialized()]
        private Brush fillBrush;
        private BrushSerialization m_TextBrush_s;
        [NonSerialized()]
        private StringFormat nearStringFormat;
        private StringFormatSerialization m_StringFormat_s;
        /// <summary>
        /// ShadowV and ShadowH pair index by index, so position i is the offset (ShadowH[i],
        /// ShadowV[i]); the eight pairs are the eight neighbours around a point, for example index
        /// 0 is (-1,-1) and index 3 is (1,0).
        /// </summary>
        private int[] ShadowV = new int[] {
          -1,
          -1,
          -1,
          0,
          1,
          1,
          1,
          0
        };
        private int[] ShadowH = new int[] {
          -1,
          0,
          1,
          1,
          1,
          0,
          -1,
          -1
        };
        private List<Point3D> m_Points3D = new List<Point3D>();
        /// <summary>
        /// Backing delegates for the two events; being NonSerialized, subscribers are not written
        /// out with the label.
        /// </summary>
        [NonSerialized()]
        private LabelChangedHandler invalidateDelegate;
        [NonSerialized()]
        private LabelChangedHandler labelChangedDelegate;
        private static string[] Align = new string[] {
          "Near",
          "Center",
          "Far"
        };
        /// <summary>
        /// NonSerialized and not rebuilt by RestoreDrawingObjects, so it is null after
        /// deserialization.
        /// </summary>
        [NonSerialized()]
        private DicomImage parentImage;
        #endregion

        #region "public functions"
        /// <summary>
        /// Sets most defaults through the properties rather than the fields. Text is 12-point from
        /// the font cache, the border pen is white, the text fill is transparent, the fill brush is
        /// white and the selection pen is red.
        /// </summary>
        public DicomLabel() : base()
        {
            StringFormat = new StringFormat();
            m_AnchorSCaleMode = ScaleMode.doLabelScaleOutput;
            m_Anchor = new PointF(0, 0);
            Angle = 0;
            AutoSize = false;
            ScaleMode = ScaleMode.doLabelScaleOutput;
            LabelType = LabelType.Text;
            // The Rectangle converts implicitly to the RectangleF field.
            m_Area = new Rectangle(0, 0, 0, 0);
            Margin = 2;
            RotateTextWithImage = false;
            ScaleFontSize = true;
            SelectMode = SelectMode.doSelectNone;
            ShowAnchor = false;
            ShowTextBox = false;
            Text = "";
            Visible = true;
            m_Font = DicomUtilities.GetCachedFont(12);
            borderPen = new Pen(Color.White);
            textFill = new SolidBrush(Color.Transparent);
            fillBrush = new SolidBrush(Color.White);
            selectionPen = new Pen(Color.Red);
            m_Shadow = 0;
            m_ShadowColor = Color.Black;
            nearStringFormat = new StringFormat();
            nearStringFormat.Alignment = StringAlignment.Near;
            nearStringFormat.LineAlignment = StringAlignment.Near;
            // Going through the setter, not the field, subscribes OnChildLabelsChanged to the new
            // collection.
            ChildLabels = new DicomLabelCollection();
        }

        /// <summary>
        /// Draws only when Visible or when force is set, and force is passed down to every child. A
        /// hidden parent therefore skips its whole subtree unless forced. The area returned by
        /// render becomes the frame that each child aligns to.
        /// </summary>
        internal void RenderLabel(Func<DicomLabel, Matrix[], RectangleF> render, Matrix[] matrices, bool force = false)
        {
            if (Visible | force)
            {
                // Indexing by the ScaleMode cast to int means the array must hold one matrix for
                // each ScaleMode value.
                Matrix matrix = matrices[(int)ScaleMode];
                RectangleF area = render(this, matrices);
                // Locks on the collection object while iterating; this excludes only other code
                // that locks the same object.
                lock (ChildLabels)
                {
                    foreach (DicomLabel child in ChildLabels)
                    {
                        Matrix[] childMatrices = DicomUtilities.AlignMatrices(matrix, matrices, area, child.ChildAlignment);
                        child.RenderLabel(render, childMatrices, force);
                    }
                }
            }
        }

        /// <summary>
        /// Starts from a shallow MemberwiseClone, then replaces the point array, font, pens,
        /// brushes and string format with copies so the clone can change them independently. Other
        /// reference fields, such as ChildLabels, FrameList, m_Points3D, Image and Tag, remain
        /// shared with the original.
        /// </summary>
        public virtual DicomLabel Clone()
        {
            DicomLabel Label = (this.MemberwiseClone() as DicomLabel);
            if (m_Points != null) {
                Label.m_Points = (PointF[])m_Points.Clone();
            }
            if (m_Font != null) {
                Label.m_Font = (Font)(m_Font.Clone());
            }
            if (selectionPen != null) {
                Label.selectionPen = (Pen)(selectionPen.Clone());
            }
            if (fillBrush != null) {
                Label.fillBrush = (Brush)(fillBrush.Clone());
            }
            if (textFill != null) {
                Label.textFill = (Brush)(textFill.Clone());
            }
            if (nearStringFormat != null) {
                Label.nearStringFormat = (StringFormat)(nearStringFormat.Clone());
            }
            if (borderPen != null) {
                Label.borderPen = (Pen)(borderPen.Clone());
            }
            return Label;
        }

        /// <summary>
        /// Set a reference to a custom object.
        /// </summary>
        /// <returns>The object to reference</returns>
        public object Tag
        {
            get { return tag; }
            set { tag = value; }
        }

        /// <summary>
        /// Allows the import of a label type from another system, such as
        /// Philips, baked into DICOM images.
        /// </summary>
        /// <returns>The import label type</returns>
        /// <remarks>This must be a type that inherits DicomLabel</remarks>
        public static Type ImportedLabelType
        {
            get { return m_ImportedLabelType; }
            // Types that do not derive from DicomLabel are silently ignored, and that includes
            // DicomLabel itself because IsSubclassOf is false for the same type. A null value
            // throws at IsSubclassOf.
            set
            {
                Type type = null;
                type = value;
                if (type.IsSubclassOf(typeof(DicomLabel)))
                {
                    m_ImportedLabelType = value;
                }
            }
        }

        public DicomLabelCollection ChildLabels
        {
            // Replaces a missing collection, or one whose AsList() returns null, with an empty
            // collection. A collection created here is not subscribed to LabelsChanged; only the
            // setter subscribes.
            get
            {
                if (m_ChildLabels == null) {
                    m_ChildLabels = new DicomLabelCollection();
                } else if (m_ChildLabels.AsList() == null) {
                    m_ChildLabels = new DicomLabelCollection();
                }
                return m_ChildLabels;
            }
            set
            {
                // Update is called both before and after the swap. The old collection is
                // unsubscribed first so its changes no longer reach this label.
                Update();
                if (m_ChildLabels != null) {
                    m_ChildLabels.LabelsChanged -= OnChildLabelsChanged;
                }
                m_ChildLabels = value;
                m_ChildLabels.LabelsChanged += OnChildLabelsChanged;
                Update();
            }
        }
        /// <summary>
        /// Forwards any change in the child collection to this label's Update, whatever label or
        /// area is reported.
        /// </summary>
        private void OnChildLabelsChanged(object Sender, DicomLabel Label, RectangleF Area)
        {
            Update();
        }
        public ContentAlignment ChildAlignment
        {
            get { return m_ChildAlignment; }
            // As with ChildLabels, Update is called both before and after the alignment changes.
            set
            {
                Update();
                m_ChildAlignment = value;
                Update();
            }
        }

        /// <summary>
        /// Runs after deserialization and rebuilds each drawing object from its wrapper, assigning
        /// through the properties rather than the fields.
        /// </summary>
        [OnDeserialized()]
        private void RestoreDrawingObjects(StreamingContext SC)
        {
            this.Pen = this.m_Pen_s.Pen;
            this.SelectPen = this.m_SelectPen_s.Pen;
            this.Brush = this.m_Brush_s.Brush;
            this.TextBrush = this.m_TextBrush_s.Brush;
            this.StringFormat = this.m_StringFormat_s.StringFormat;
        }
        /// <summary>
        /// Runs before serialization and snapshots the current drawing objects into wrappers. These
        /// wrappers are what RestoreDrawingObjects later reads.
        /// </summary>
        [OnSerializing()]
        internal void SaveDrawingObjects(StreamingContext SC)
        {
            this.m_Pen_s = new PenSerialization(this.Pen);
            this.m_SelectPen_s = new PenSerialization(this.SelectPen);
            this.m_Brush_s = new BrushSerialization(this.Brush);
            this.m_TextBrush_s = new BrushSerialization(this.TextBrush);
            this.m_StringFormat_s = new StringFormatSerialization(this.StringFormat);
        }

        /// <summary>
        /// Scale the width of drawing pens for this label.
        /// </summary>
        /// <returns>Status of ScalePenWidth</returns>
        public bool ScalePenWidth
        {
            get { return m_ScalePenWidth; }
            set { m_ScalePenWidth = value; }
        }
        /// <summary>
        /// Include this label in the presentation state
        /// </summary>
        /// <returns>True if the presentation state is to be created.
        /// Default is true</returns>
        public bool IncludeInPresentationState
        {
            get { return m_IncludeInPresentationState; }
            set
            {
                if (m_IncludeInPresentationState != value)
                {
                    m_IncludeInPresentationState = value;
                }
            }
        }

        /// <summary>
        /// Return the matrix adjustment for this label
        /// </summary>
        public Matrix Matrix(DicomViewer viewer, int index)
        {
            // A non-negative index builds the matrices of that image from its view rectangle in
            // the viewer. A negative index uses the viewer-wide image matrices. Either way, the
            // matrix for this label's ScaleMode is returned.
            Matrix[] Matrices;

            if (index >= 0)
            {
                DicomImage image = viewer.Images[index];
                Matrix m = image.Matrix(viewer);
                Rectangle n = viewer.View(index, image);
                Matrices = image.Matrices(n, m, n.Location);
            }
            else
            {
                Matrices = viewer.ImageMatrices();
            }
            return Matrices[(int)ScaleMode];
        }

        /// <summary>
        /// Runs Draw on the label's Area, using the image cell size or the whole viewer size when
        /// Image is null. It then shifts the first two resulting points by the cell location, so
        /// points (10,5) in a cell at (100,200) become (110,205). Only two points are returned.
        /// </summary>
        public PointF[] DisplayedPoints(DicomImage Image, DicomViewer Viewer)
        {
            PointF[] Pts;

            this.Draw(Area, out Pts, Image, null, null, true, Image == null ? Viewer.Size : Image.CellSize(Viewer), 1);

            PointF Loc = Image == null ? PointF.Empty : Image.CellLocation(Viewer);

            SizeF LocF = new SizeF(Loc);

            return new PointF[] {
            Pts[0] + LocF,
            Pts[1] + LocF
        };
        }

        public Image Image
        {
            get { return m_Image; }
            set
            {
                // Compares references, so assigning the same image instance again does not call
                // Update.
                if ((object)m_Image != (object)value)
                {
                    m_Image = value;
                    Update();
                }
            }
        }

        internal event WelroVo.Delegates.LabelChangedHandler Invalidate
        {
            // Lock-free subscribe: builds the combined delegate and swaps it in with
            // CompareExchange, retrying if another thread changed the field between the read and
            // the swap.
            add
            {
                LabelChangedHandler handler = invalidateDelegate;
                LabelChangedHandler handler2;
                do
                {
                    handler2 = handler;
                    LabelChangedHandler handler3 = (LabelChangedHandler)Delegate.Combine(handler2, value);
                    handler = System.Threading.Interlocked.CompareExchange<LabelChangedHandler>(ref invalidateDelegate, handler3, handler2);
                }
                while ((object)handler != (object)handler2);
            }
            // Same retry loop as add, but uses Delegate.Remove.
            remove
            {
                LabelChangedHandler handler = invalidateDelegate;
                LabelChangedHandler handler2;
                do
                {
                    handler2 = handler;
                    LabelChangedHandler handler3 = (LabelChangedHandler)Delegate.Remove(handler2, value);
                    handler = System.Threading.Interlocked.CompareExchange<LabelChangedHandler>(ref invalidateDelegate, handler3, handler2);
                }
                while ((object)handler != (object)handler2);
            }
        }
        public event WelroVo.Delegates.LabelChangedHandler LabelChanged
        {
            // Same compare-exchange retry pattern as Invalidate, applied to the public
            // LabelChanged delegate.
            add
            {
                LabelChangedHandler handler = labelChangedDelegate;
                LabelChangedHandler handler2;
                do
                {
                    handler2 = handler;
                    LabelChangedHandler handler3 = (LabelChangedHandler)Delegate.Combine(handler2, value);
                    handler = System.Threading.Interlocked.CompareExchange<LabelChangedHandler>(ref labelChangedDelegate, handler3, handler2);
                }
                while ((object)handler != (object)handler2);
            }
            remove
            {
                LabelChangedHandler handler = labelChangedDelegate;
                LabelChangedHandler handler2;
                do
                {
                    handler2 = handler;
                    LabelChangedHandler handler3 = (LabelChangedHandler)Delegate.Remove(handler2, value);
                    handler = System.Threading.Interlocked.CompareExchange<LabelChangedHandler>(ref labelChangedDelegate, handler3, handler2);
                }
                while ((object)handler != (object)handler2);
            }
        }

        /// <summary>
        /// If we move the label, update the viewer
        /// </summary>
        internal void RaiseChangeEvents(RectangleF Area)
        {
            // Each delegate is copied to a local before the null check, so a concurrent
            // unsubscribe cannot null it between the check and the call. LabelChanged fires before
            // Invalidate, and both receive this label as sender and as label.
            LabelChangedHandler handler = this.labelChangedDelegate;
            if (handler != null)
                handler(this, this, Area);
            handler = this.invalidateDelegate;
            if (handler != null)
                handler(this, this, Area);
        }

        /// <summary>
        /// Static Label fonts.
        /// </summary>
        public static List<System.Drawing.Font> Fonts
        {
            get { return m_Fonts; }
            set { m_Fonts = value; }
        }

        public List<int> FrameList
        {
            get { return m_FrameList; }
        }
        #endregion
    }

}
