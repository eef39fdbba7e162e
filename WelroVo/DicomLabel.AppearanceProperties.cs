/*
 * Exposes the DicomLabel's appearance and geometry properties and routes each change through
 * ApplyUpdate. Each property setter fills a small setter object with Owner and Value and passes
 * that object's Apply method as an Action, so the field is written only when ApplyUpdate runs the
 * delegate. Most setters first compare the incoming value with the stored field and skip the
 * update on a match. The nested helper classes hold captured state for delegates: some rebind
 * event subscriptions, some carry render settings into RenderLabel, one maps points into 3D, and
 * one holds coordinate readers.
 */
namespace WelroVo
{
    using WelroVo;
    using WelroVo.Delegates;
    using WelroVo.Enums;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Windows.Media.Media3D;

    public partial class DicomLabel
    {
        /// <summary>
        /// Assigning a font that compares equal to m_Font by != skips ApplyUpdate, so reassigning
        /// the current font causes no update.
        /// </summary>
        public Font Font
        {
            get
            {
                return this.m_Font;
            }
            set
            {
                // The setter is built before the comparison, so it is created even when no update
                // follows.
                FontSetter setter = new FontSetter();
                setter.Owner = this;
                setter.Value = value;
                if (this.m_Font != value)
                {
                    this.ApplyUpdate(new Action(setter.Apply));
                }
            }
        }

        /// <summary>
        /// The fill brush is kept in fillBrush, separate from textBrush, so fill and text colours
        /// change independently.
        /// </summary>
        public Brush Brush
        {
            get
            {
                return this.fillBrush;
            }
            set
            {
                BrushSetter setter = new BrushSetter();
                setter.Owner = this;
                setter.Value = value;
                if (this.fillBrush != value)
                {
                    this.ApplyUpdate(new Action(setter.Apply));
                }
            }
        }

        /// <summary>
        /// Writes go through AltBrushSetter into textBrush and leave the fill brush untouched.
        /// </summary>
        public Brush TextBrush
        {
            get
            {
                return this.textBrush;
            }
            set
            {
                AltBrushSetter setter = new AltBrushSetter();
                setter.Owner = this;
                setter.Value = value;
                if (this.textBrush != value)
                {
                    this.ApplyUpdate(new Action(setter.Apply));
                }
            }
        }

        /// <summary>
        /// Unlike the other setters here, there is no equality check, so assigning the same pen
        /// again still calls ApplyUpdate.
        /// </summary>
        public Pen Pen
        {
            get
            {
                return this.borderPen;
            }
            set
            {
                PenSetter setter = new PenSetter();
                setter.Owner = this;
                setter.Value = value;
                this.ApplyUpdate(new Action(setter.Apply));
            }
        }

        /// <summary>
        /// The selection pen is stored in fillPen, not borderPen, so changing it leaves Pen
        /// unchanged.
        /// </summary>
        public Pen SelectPen
        {
            get
            {
                return this.fillPen;
            }
            set
            {
                AltPenSetter setter = new AltPenSetter();
                setter.Owner = this;
                setter.Value = value;
                if (this.fillPen != value)
                {
                    this.ApplyUpdate(new Action(setter.Apply));
                }
            }
        }

        /// <summary>
        /// Only Left is tested for NaN, so a NaN in Top, Width or Height is not rejected and goes
        /// on to the equality comparison.
        /// </summary>
        public RectangleF Area
        {
            get
            {
                return this.m_Area;
            }
            set
            {
                AreaSetter setter = new AreaSetter();
                setter.Owner = this;
                setter.Value = value;
                // The NaN test looks at the incoming value, so a NaN Left is rejected before it is
                // stored.
                if (float.IsNaN(value.Left))
                {
                    throw new Exception("NAN");
                }
                // Refresh has an empty body, so this call changes no state before the comparison.
                this.Refresh();
                if (this.m_Area != value)
                {
                    this.ApplyUpdate(new Action(setter.Apply));
                }
            }
        }

        /// <summary>
        /// Called by the Area, Points, Left, Top, Width and Height setters before their equality
        /// check, and does nothing.
        /// </summary>
        private void Refresh()
        {
        }

        public PointF[] Points
        {
            get
            {
                return this.m_Points;
            }
            set
            {
                PointsSetter setter = new PointsSetter();
                setter.Owner = this;
                setter.Value = value;
                this.Refresh();
                // Arrays are compared by reference, so a new array holding identical points still
                // triggers an update. Editing the stored array in place does not pass through this
                // setter at all.
                if (this.m_Points != value)
                {
                    this.ApplyUpdate(new Action(setter.Apply));
                }
            }
        }

        public PointF Anchor
        {
            get
            {
                return this.m_Anchor;
            }
            set
            {
                AnchorSetter setter = new AnchorSetter();
                setter.Owner = this;
                setter.Value = value;
                // PointF compares by value, so setting (3,4) when the anchor is already (3,4)
                // skips the update.
                if (this.m_Anchor != value)
                {
                    this.ApplyUpdate(new Action(setter.Apply));
                }
            }
        }

        public SelectMode SelectMode
        {
            get
            {
                return this.m_SelectMode;
            }
            set
            {
                SelectModeSetter setter = new SelectModeSetter();
                setter.Owner = this;
                setter.Value = value;
                if (this.m_SelectMode != value)
                {
                    this.ApplyUpdate(new Action(setter.Apply));
                }
            }
        }

        /// <summary>
        /// Reads and compares m_Area.Left, which for a RectangleF equals its X. The write itself is
        /// done by AreaXSetter when ApplyUpdate runs it.
        /// </summary>
        public float Left
        {
            get
            {
                return this.m_Area.Left;
            }
            set
            {
                AreaXSetter setter = new AreaXSetter();
                setter.Owner = this;
                setter.Value = value;
                this.Refresh();
                if (this.m_Area.Left != value)
                {
                    this.ApplyUpdate(new Action(setter.Apply));
                }
            }
        }

        /// <summary>
        /// Compared against m_Area.Top, which equals the rectangle's Y.
        /// </summary>
        public float Top
        {
            get
            {
                return this.m_Area.Top;
            }
            set
            {
                AreaYSetter setter = new AreaYSetter();
                setter.Owner = this;
                setter.Value = value;
                this.Refresh();
                if (this.m_Area.Top != value)
                {
                    this.ApplyUpdate(new Action(setter.Apply));
                }
            }
        }

        /// <summary>
        /// Width is compared as a float. Setting 10 when the width is already 10 skips ApplyUpdate,
        /// while 10.0001 triggers it.
        /// </summary>
        public float Width
        {
            get
            {
                return this.m_Area.Width;
            }
            set
            {
                AreaWidthSetter setter = new AreaWidthSetter();
                setter.Owner = this;
                setter.Value = value;
                this.Refresh();
                if (this.m_Area.Width != value)
                {
                    this.ApplyUpdate(new Action(setter.Apply));
                }
            }
        }

        /// <summary>
        /// Mirrors Width for the vertical extent and goes through AreaHeightSetter.
        /// </summary>
        public float Height
        {
            get
            {
                return this.m_Area.Height;
            }
            set
            {
                AreaHeightSetter setter = new AreaHeightSetter();
                setter.Owner = this;
                setter.Value = value;
                this.Refresh();
                if (this.m_Area.Height != value)
                {
                    this.ApplyUpdate(new Action(setter.Apply));
                }
            }
        }

        /// <summary>
        /// Backed by m_reversible and written through ReversibleSetter only when the flag actually
        /// changes.
        /// </summary>
        public bool Reversible
        {
            get
            {
                return this.m_reversible;
            }
            set
            {
                ReversibleSetter setter = new ReversibleSetter();
                setter.Owner = this;
                setter.Value = value;
                if (this.m_reversible != value)
                {
                    this.ApplyUpdate(new Action(setter.Apply));
                }
            }
        }

        /// <summary>
        /// Runs once before DicomLabel is first used. It sets the shared label type and a Random
        /// shared by all labels, starts an empty shared font list, and fills Align with three
        /// entries at indexes 0 to 2.
        /// </summary>
        static DicomLabel()
        {
            DicomLabel.m_ImportedLabelType = typeof(DicomLabel);
            DicomLabel.rand = new System.Random();
            DicomLabel.m_Fonts = new List<Font>();
            DicomLabel.Align = new string[] { "LEFT", "CENTER", "RIGHT" };
        }

        /// <summary>
        /// Swaps the owner's child collection. The handler is removed from the old collection first
        /// so it stops calling OnChildLabelChanged. Labels must not be null, because the += on the
        /// new collection would then throw a NullReferenceException.
        /// </summary>
        private sealed class ChildLabelsBinder
        {
            public DicomLabelCollection Labels;
            public DicomLabel Owner;

            internal void UpdateChildLabels()
            {
                if (this.Owner.m_ChildLabels != null)
                {
                    this.Owner.m_ChildLabels.LabelsChanged -= new DicomLabelCollection.LabelsChangedHandler(this.Owner.OnChildLabelChanged);
                }
                this.Owner.m_ChildLabels = this.Labels;
                this.Owner.m_ChildLabels.LabelsChanged += new DicomLabelCollection.LabelsChangedHandler(this.Owner.OnChildLabelChanged);
            }
        }

        /// <summary>
        /// Each of these holders carries one value and an Owner, and its Apply method writes that
        /// value into one field of the owner, so the write can be handed around as an Action.
        /// </summary>
        private sealed class AlignmentSetter
        {
            public ContentAlignment alignment;
            public DicomLabel Owner;

            internal void ApplyAlignment()
            {
                this.Owner.m_ChildAlignment = this.alignment;
            }
        }

        private sealed class ImageSetter
        {
            public Image image;
            public DicomLabel Owner;

            internal void ApplyImage()
            {
                this.Owner.m_Image = this.image;
            }
        }

        private sealed class FontIndexSetter
        {
            public int fontIndex;
            public DicomLabel Owner;

            internal void ApplyFontIndex()
            {
                this.Owner.m_FontIndex = this.fontIndex;
            }
        }

        private sealed class ShutterSetter
        {
            public bool shutter;
            public DicomLabel Owner;

            internal void ApplyShutter()
            {
                this.Owner.m_shutter = this.shutter;
            }
        }

        private sealed class InterpolatedSetter
        {
            public bool interpolated;
            public DicomLabel Owner;

            internal void ApplyInterpolated()
            {
                this.Owner.m_interpolated = this.interpolated;
            }
        }

        /// <summary>
        /// Moves the PositionChanged subscription from the old refImage to the new one. Either side
        /// may be null: a null old image skips detaching, and a null new image leaves the label
        /// unsubscribed.
        /// </summary>
        private sealed class PositionBinder
        {
            public DicomImage image;
            public DicomLabel Owner;

            internal void UpdatePositionHandler()
            {
                if (this.Owner.refImage != null)
                {
                    this.Owner.refImage.PositionChanged -= new PositionChangedHandler(this.Owner.HandleImageChanged);
                }
                this.Owner.refImage = this.image;
                if (this.Owner.refImage != null)
                {
                    this.Owner.refImage.PositionChanged += new PositionChangedHandler(this.Owner.HandleImageChanged);
                }
            }
        }

        /// <summary>
        /// Renders a label with the captured settings, bounds and image, always passing false as
        /// RenderLabel's fifth argument.
        /// </summary>
        private sealed class BoundsContext
        {
            public IGraphicsContext settings;
            public Rectangle bounds;
            public DicomImage image;

            internal global::TransformedBounds Render(DicomLabel parent, DicomLabel label, Matrix[] transforms)
            {
                return label.RenderLabel(this.settings, transforms, this.bounds, this.image, false, parent);
            }
        }

        /// <summary>
        /// Same as BoundsContext except that the fifth argument is the label's own Visible value,
        /// so the result follows each label's visibility.
        /// </summary>
        private sealed class LayoutContext
        {
            public IGraphicsContext settings;
            public Rectangle bounds;
            public DicomImage image;

            internal global::TransformedBounds RenderVisible(DicomLabel parent, DicomLabel label, Matrix[] transforms)
            {
                return label.RenderLabel(this.settings, transforms, this.bounds, this.image, label.Visible, parent);
            }
        }

        /// <summary>
        /// Rotates the point about the captured anchor by the owner's Angle, then maps the rotated
        /// 2D point into 3D with the owner's Plane. The plane and angle are read at call time, not
        /// when the anchor is stored.
        /// </summary>
        private sealed class Point3DConverter
        {
            public PointF anchor;
            public DicomLabel Owner;

            internal Point3D ToPoint3D(PointF point)
            {
                Plane3D plane = this.Owner.Plane;
                return plane.To3D(DicomHelpers.RotatePoint(point, this.anchor, this.Owner.Angle));
            }
        }

        /// <summary>
        /// Instance is created once in the static constructor. Its four pairs of Read methods each
        /// return only a point's X or Y. The static Func fields are not assigned here and stay null
        /// until set elsewhere.
        /// </summary>
        [Serializable]
        private sealed class DelegateCache
        {
            public static readonly DelegateCache Instance;
            public static Func<PointF, float> GetX;
            public static Func<PointF, float> GetY;
            public static Func<PointF, float> GetX2;
            public static Func<PointF, float> GetY2;
            public static Func<PointF, float> GetX3;
            public static Func<PointF, float> GetY3;
            public static Func<PointF, float> GetX4;
            public static Func<PointF, float> GetY4;

            static DelegateCache()
            {
                Instance = new DelegateCache();
            }

            internal float ReadX(PointF point)
            {
                return point.X;
            }

            internal float ReadY(PointF point)
            {
                return point.Y;
            }

            internal float ReadX2(PointF point)
            {
                return point.X;
            }

            internal float ReadY2(PointF point)
            {
                return point.Y;
            }

            internal float ReadX3(PointF point)
            {
                return point.X;
            }

            internal float ReadY3(PointF point)
            {
                return point.Y;
            }

            internal float ReadX4(PointF point)
            {
                return point.X;
            }

            internal float ReadY4(PointF point)
            {
                return point.Y;
            }
        }

        /// <summary>
        /// Pairs a size with its owning label.
        /// </summary>
        private sealed class LabelContext
        {
            public Size size;
            public DicomLabel Owner;
        }

        private sealed partial class LabelState
        {
            public DicomImage3D Image3;
            public Plane3D Plane2;
            public LabelContext Context;
        }
    }
}
