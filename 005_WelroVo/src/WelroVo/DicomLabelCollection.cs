/*
 * Holds DicomLabel objects and raises LabelsChanged when labels are inserted, removed, replaced or
 * cleared, and when a member label fires its own Invalidate event. InsertItem and SetItem hook
 * each incoming label's Invalidate to OnLabelsChanged, and RemoveItem, SetItem and ClearItems
 * unhook outgoing ones, so only current members forward their changes. List changes, cloning and
 * the drawing helpers lock on the collection instance. ApplyShutters turns shutter labels into
 * presentation-state shutter attributes and renders the other labels, while RenderAll draws the
 * labels that belong to the image's current frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using WelroVo.Delegates;
using WelroVo.Enums;

namespace WelroVo
{
    /// <summary>
    /// The LabelsChanged handler field is marked NonSerialized, so a deserialized collection starts
    /// with no subscribers.
    /// </summary>
    [Serializable]
    public class DicomLabelCollection : Collection<DicomLabel> , ICloneable
    {

        // Events

        [NonSerialized]
        LabelsChangedHandler LabelsChangedEvent;

        internal delegate void LabelsChangedHandler(object sender, DicomLabel Label);

        /// <summary>
        /// Synchronized accessors lock on the instance, the same object the list changes lock on,
        /// so subscribing cannot interleave with them.
        /// </summary>
        internal event LabelsChangedHandler LabelsChanged
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                LabelsChangedEvent = (LabelsChangedHandler)System.Delegate.Combine(LabelsChangedEvent, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                LabelsChangedEvent = (LabelsChangedHandler)System.Delegate.Remove(LabelsChangedEvent, value);
            }
        }

        // Properties

        object m_Tag;

        public object Tag
        {
            get { return m_Tag; }
            set { m_Tag = value; }
        }

        // Constructors

        public DicomLabelCollection()
        {
            m_Tag = null;
        }

        public DicomLabelCollection(IEnumerable<DicomLabel> Items)
        {
            m_Tag = null;
            // Goes through Add(IEnumerable), so each label passes InsertItem, gets hooked and
            // raises one LabelsChanged.
            Add(Items);
        }

        // Public Functions

        /// <summary>
        /// Makes a shallow copy of the collection
        /// </summary>
        /// <returns>The cloned Label Collection</returns>
        public virtual object Clone()
        {
            // The shallow copy holds the same label references, so changing a label through either
            // collection affects both.
            return Clone(false);
        }

        /// <summary>
        /// Adds a collection of DicomLabels to this DicomLabelCollection
        /// </summary>
        /// <param name="Items">The Collection to add</param>
        public void Add(IEnumerable<DicomLabel> Items)
        {
            // base.Add routes through InsertItem; duplicates are allowed, and a label added twice
            // is hooked twice.
            foreach (DicomLabel item in Items)
                base.Add(item);
        }

        /// <summary>
        /// Removes a collection of DicomLabels from this DicomLabelCollection
        /// </summary>
        /// <param name="Items">The Collection to remove</param>
        public void Remove(IEnumerable<DicomLabel> Items)
        {
            // base.Remove drops only the first matching entry through RemoveItem, and labels not
            // in the collection are ignored.
            foreach (DicomLabel item in Items)
                base.Remove(item);
        }

        // Internal Functions

        internal void OnLabelsChanged(object sender, DicomLabel item)
        {
            // The sender argument is ignored, so listeners always see this collection as sender,
            // even when a label's Invalidate triggered the call.
            if (LabelsChangedEvent != null)
                LabelsChangedEvent(this, item);
        }

        // Protected Functions

        protected override void InsertItem(int index, DicomLabel item)
        {
            // The lock covers only the list change, so the hookup and handlers run without holding
            // it.
            lock (this)
                base.InsertItem(index, item);
            item.Invalidate += new LabelChangedHandler(OnLabelsChanged);
            OnLabelsChanged(this, item);
        }

        protected override void RemoveItem(int index)
        {
            DicomLabel item = this[index];
            // Unhooking with a new delegate works because delegates compare equal on target and
            // method.
            item.Invalidate -= new LabelChangedHandler(OnLabelsChanged);
            lock (this)
                base.RemoveItem(index);
            OnLabelsChanged(this, item);
        }

        protected override void ClearItems()
        {
            foreach (DicomLabel item in this)
                item.Invalidate -= new LabelChangedHandler(OnLabelsChanged);
            lock( this )
                base.ClearItems();
            // Clearing raises a single event with a null label instead of one per item, so
            // handlers must accept null.
            OnLabelsChanged(this, null);
        }

        protected override void SetItem(int index, DicomLabel item)
        {
            DicomLabel oldItem = this[index];
            oldItem.Invalidate -= new LabelChangedHandler(OnLabelsChanged);
            lock( this )
                base.SetItem(index, item);
            item.Invalidate += new LabelChangedHandler(OnLabelsChanged);
            // A replacement raises two events: first for the new label, then for the one it
            // displaced.
            OnLabelsChanged(this, item);
            OnLabelsChanged(this, oldItem);
        }

        public virtual object Clone(bool Deep)
        {
            // A deep copy clones each label, while a shallow one shares them. Either way, the new
            // collection has a null Tag and no handlers.
            DicomLabelCollection NewVd = new DicomLabelCollection();
            lock (this)
                foreach (DicomLabel item in this)
                    if (Deep)
                        NewVd.Add(item.Clone());
                    else
                        NewVd.Add(item);
            return NewVd;
        }

        internal void Dump(string tab)
        {
            // Passes each label an indent two spaces deeper than the caller's.
            for (int i = 0; i < Count; i++)
                this[i].NotifyChanged(tab + "  ");
        }

        /// <summary>
        /// Returns true at the first label with a visible pen colour or visible solid brush colour.
        /// With BitmapsOnly, non-bitmap labels are skipped, and an empty collection gives false.
        /// </summary>
        internal bool HasVisibleShapes(bool BitmapsOnly)
        {
            lock (this)
                foreach (DicomLabel Label in this)
                {
                    if (Label.LabelType != LabelType.Bitmap && BitmapsOnly)
                        continue;
                    if (DrawingExtensions.GetPenColor(Label.Pen).IsVisible())
                        return true;
                    // Only brushes whose exact type is SolidBrush are checked, so other brush
                    // kinds never make a label count as visible.
                    if (Label.Brush.GetType() == typeof(SolidBrush))
                        if (((SolidBrush)Label.Brush).Color.IsVisible())
                            return true;
                }
            return false;
        }

        /// <summary>
        /// Labels excluded from the presentation state are skipped. The counter i is passed by ref
        /// through every RenderLabel call, so it carries across all labels.
        /// </summary>
        internal void ApplyShutters(DicomDataSetCollection DICOM3, DicomDataSetCollection FSPS, DicomDataSet PresentationState, bool NoLUT, DicomImage Image, Size OutputSize)
        {
            int i = 0;
            Rectangle NoOffset = new Rectangle(Point.Empty, OutputSize);
            // The matrices are built for a zero-offset rectangle of the output size, and the same
            // set is used for every label.
            Matrix[] ImageMatrix = Image.Matrix(NoOffset, Image.Matrix(OutputSize));
            lock (this)
            {
                List<string> Shapes = new List<string>();
                for (int index = 0; index < Count; index++)
                {
                    DicomLabel Label = this[index];
                    if (Label.IncludeInPresentationState == false)
                        continue;
                    if (!Label.isShutter)
                    {
                        // A throwaway Control supplies a Graphics for the GraphicsContext, and
                        // both are disposed after each label.
                        using (Control c = new Control())
                        using (Graphics g = c.CreateGraphics())
                        {

                            using (GraphicsContext GW = new GraphicsContext(g))
                            {
                                RectangleF layout = new RectangleF();
                                Label.Traverse((L1, L2, M) =>
                                     {
                                         L2.RenderLabel(DICOM3, FSPS, NoLUT, ref i, M, NoOffset, Image, OutputSize, Label, ImageMatrix);
                                         return L2.DrawLabel(GW, M, NoOffset, Image, false, L1);
                                     },
                                     ImageMatrix, null, ref layout);
                            }
                        }
                        continue;
                    }
                    // Shutters are accepted only in doLabelScaleImage mode; any other mode throws
                    // 546 before any attribute is written for this label.
                    if (Label.ScaleMode != ScaleMode.doLabelScaleImage)
                        throw new DicomException(546);
                    string Shape;
                    switch (Label.LabelType)
                    {
                        case LabelType.Rectangle:
                            // Writes the edges of the bounding box, e.g. Left 10, Top 20, width
                            // 100, height 50 gives edges 10, 110, 20 and 70.
                            RectangleF Box = Label.Area.BoundingBox();
                            PresentationState.Add(Keyword.ShutterLeftVerticalEdge, Box.Left);
                            PresentationState.Add(Keyword.ShutterRightVerticalEdge, Box.Right);
                            PresentationState.Add(Keyword.ShutterUpperHorizontalEdge, Box.Top);
                            PresentationState.Add(Keyword.ShutterLowerHorizontalEdge, Box.Bottom);
                            Shape = "RECTANGULAR";
                            break;
                        case LabelType.Ellipse:
                            // Only equal width and height make a circle; anything else throws 547.
                            if (Label.Area.Width != Label.Area.Height)
                                throw new DicomException(547);
                            Point p = Point.Round(Label.Area.Center());
                            // The centre is stored row first (Y, X), rounded to whole pixels. A
                            // 40-wide area gives radius 20.
                            PresentationState.Add(Keyword.CenterOfCircularShutter, new int[] { p.Y, p.X });
                            PresentationState.Add(Keyword.RadiusOfCircularShutter, (int)System.Math.Round(Label.Area.Height / 2));
                            Shape = "CIRCULAR";
                            break;
                        case LabelType.Polygon:
                            long shuttervertices = Label.Points.Length;
                            // Vertices are flattened into row/column pairs, e.g. points
                            // (5,7),(9,3) become [7,5,3,9].
                            int[] shutterdata = new int[shuttervertices * 2];
                            int l = 0;
                            for (; l < shuttervertices; l++)
                            {
                                Point SP = Point.Round(Label.Points[l]);
                                shutterdata[l * 2] = SP.Y;
                                shutterdata[l * 2 + 1] = SP.X;
                            }
                            PresentationState.Add(Keyword.VerticesOfThePolygonalShutter, shutterdata);
                            Shape = "POLYGONAL";
                            break;
                        default:
                            throw new DicomException(548);
                    }
                    // Each shutter kind may appear at most once, so a second label of the same
                    // kind throws 549.
                    if (Shapes.Contains(Shape))
                        throw new DicomException(549, Shape);
                    Shapes.Add(Shape);
                }
                // ShutterShape lists the kinds in collection order and is omitted when no shutter
                // label was found.
                if (Shapes.Count > 0)
                    PresentationState.Add(Keyword.ShutterShape, Shapes.ToArray());
            }
        }

        /// <summary>
        /// Draws labels in collection order, locking each label rather than the collection. A label
        /// with an empty FrameList is drawn on every frame, otherwise only when Image is present
        /// and its Frame is listed. With a null Image only frame-less labels are drawn, and they
        /// get a null label image.
        /// </summary>
        internal void RenderAll(IDrawingSurface G, Matrix[] i, Rectangle r, DicomImage Image)
        {
            for (int index = 0; index < Count; index++)
            {
                DicomLabel Label = this[index];
                lock (Label)
                    if (Label != null)
                        if ((Label.FrameList.Count == 0) || ((Image != null) && (Label.FrameList.Contains(Image.Frame))))
                            Label.DrawDicomImageLabel(G, i, r, Image == null ? null : Image.LabelImage(Label));
            }
        }
    }
}
