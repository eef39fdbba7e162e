/*
 * Wraps most property changes on a DicomLabel in small holder objects, and adds nested helpers
 * that carry the state a delegate needs. Each of these setters builds a closure holding the label
 * and the new value, compares it with the stored field, and hands closure.Apply to UpdateWith only
 * when the value differs. Other nested classes swap the image subscription, forward render calls
 * with captured arguments, or map points between plane, image, world and screen coordinates using
 * the owner's Plane and Angle.
 */
using System;
using System.Drawing;
using System.Media;
using System.Web;
using System.Windows.Media.Media3D;
using System.Drawing.Drawing2D;
using WelroVo.Enums;
using WelroVo.Vectors;
using WelroVo.Delegates;

#pragma warning disable 1591

namespace WelroVo
{
    public partial class DicomLabel
    {
        static DicomLabel()
        {
            // Runs once before first use of the type; Align holds three alignment words, so valid
            // indexes are 0 to 2.
            m_ImportedLabelType = typeof(DicomLabel);
            Align = new string[] { "LEFT", "CENTER", "RIGHT" };
        }

        public RectangleF Area
        {
            get
            {
                return this.m_Area;
            }
            set
            {
                // The closure keeps Owner and Value together so UpdateWith can run the assignment
                // as a parameterless Action.
                AreaClosure closure = new AreaClosure();
                closure.Owner = this;
                closure.Value = value;
                // The NaN check reads the incoming value, so a NaN Left is rejected before it is
                // stored.
                if (float.IsNaN(closure.Value.Left))
                    throw new DicomException(999, "Area Left = NAN");
                // RectangleF equality compares X, Y, Width and Height, so assigning an identical
                // rectangle skips UpdateWith entirely.
                if (this.m_Area != closure.Value)
                {
                    this.UpdateWith(new Action(closure.Apply));
                }
            }
        }

        public PointF[] Points
        {
            get
            {
                return this.m_Points;
            }
            set
            {
                PointsClosure closure = new PointsClosure();
                closure.Owner = this;
                closure.Value = value;
                // Arrays compare by reference here: a new array with identical contents still
                // triggers an update, while the same array instance edited in place and assigned
                // again does not.
                if (this.m_Points != closure.Value)
                {
                    this.UpdateWith(new Action(closure.Apply));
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
                AnchorClosure closure = new AnchorClosure();
                closure.Owner = this;
                closure.Value = value;
                // PointF equality compares X and Y, so an unchanged anchor causes no update.
                if (this.m_Anchor != closure.Value)
                {
                    this.UpdateWith(new Action(closure.Apply));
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
                SelectModeClosure closure = new SelectModeClosure();
                closure.Owner = this;
                closure.Value = value;
                // SelectMode is compared as an enum value; reassigning the current mode does
                // nothing.
                if (this.m_SelectMode != closure.Value)
                {
                    this.UpdateWith(new Action(closure.Apply));
                }
            }
        }

        public float Left
        {
            get
            {
                // Left is a view onto m_Area rather than its own field, so it always agrees with
                // Area.
                return this.m_Area.Left;
            }
            set
            {
                AreaXSetter closure = new AreaXSetter();
                closure.Owner = this;
                closure.Value = value;
                // Unlike the Area setter, there is no NaN check; NaN compares unequal to every
                // float, so a NaN value always reaches UpdateWith.
                if (this.m_Area.Left != closure.Value)
                {
                    this.UpdateWith(new Action(closure.Apply));
                }
            }
        }

        public float Top
        {
            get
            {
                // Top, Width and Height follow the same pattern as Left, each reading and
                // replacing one component of m_Area through its own setter closure.
                return this.m_Area.Top;
            }
            set
            {
                AreaYSetter closure = new AreaYSetter();
                closure.Owner = this;
                closure.Value = value;
                if (this.m_Area.Top != closure.Value)
                {
                    this.UpdateWith(new Action(closure.Apply));
                }
            }
        }

        public float Width
        {
            get
            {
                return this.m_Area.Width;
            }
            set
            {
                AreaWidthSetter closure = new AreaWidthSetter();
                closure.Owner = this;
                closure.Value = value;
                // Only the width is compared; for example, Width 40 on an area 40 wide is ignored
                // even if other fields were meant to change.
                if (this.m_Area.Width != closure.Value)
                {
                    this.UpdateWith(new Action(closure.Apply));
                }
            }
        }

        public float Height
        {
            get
            {
                return this.m_Area.Height;
            }
            set
            {
                AreaHeightSetter closure = new AreaHeightSetter();
                closure.Owner = this;
                closure.Value = value;
                if (this.m_Area.Height != closure.Value)
                {
                    this.UpdateWith(new Action(closure.Apply));
                }
            }
        }

        public bool Reversible
        {
            get
            {
                return this.m_reversible;
            }
            set
            {
                ReversibleClosure closure = new ReversibleClosure();
                closure.Owner = this;
                closure.Value = value;
                if (this.m_reversible != closure.Value)
                {
                    this.UpdateWith(new Action(closure.Apply));
                }
            }
        }

        public float ImageOpacity
        {
            get
            {
                return this.m_ImageOpacity;
            }
            set
            {
                ImageOpacityClosure closure = new ImageOpacityClosure();
                closure.Owner = this;
                closure.Value = value;
                // As with Left, a NaN opacity is never equal to the stored value and always
                // triggers an update.
                if (this.m_ImageOpacity != closure.Value)
                {
                    this.UpdateWith(new Action(closure.Apply));
                }
            }
        }

        public bool CircleWithPerpendicularBiSector
        {
            get
            {
                return this.circleWithPerpendicularBiSector;
            }
            set
            {
                // Writes the field directly, bypassing UpdateWith, so changing this flag runs no
                // update pass.
                this.circleWithPerpendicularBiSector = value;
            }
        }

        /// <summary>
        /// Holds a shared Default instance whose methods each return X or Y of a point unchanged;
        /// the static Func fields start null, and only Default is set by the static constructor.
        /// </summary>
        [Serializable]
        sealed class PointAccessors
        {
            public static readonly DicomLabel.PointAccessors Default;

            public static Func<PointF, float> SelectX;

            public static Func<PointF, float> SelectY;

            public static Func<PointF, float> SelectXAlt;

            public static Func<PointF, float> SelectYAlt;

            public static Func<PointF, float> SelectXCopy;

            public static Func<PointF, float> SelectYCopy;

            public static Func<PointF, float> SelectXBack;

            public static Func<PointF, float> SelectYBack;

            static PointAccessors()
            {
                PointAccessors.Default = new DicomLabel.PointAccessors();
            }

            public PointAccessors()
            {
            }

            internal float GetX(PointF point)
            {
                return point.X;
            }

            internal float GetY(PointF point)
            {
                return point.Y;
            }

            internal float GetXAlt(PointF point)
            {
                return point.X;
            }

            internal float GetYAlt(PointF point)
            {
                return point.Y;
            }

            internal float GetXCopy(PointF point)
            {
                return point.X;
            }

            internal float GetYCopy(PointF point)
            {
                return point.Y;
            }

            internal float GetXBack(PointF point)
            {
                return point.X;
            }

            internal float GetYBack(PointF point)
            {
                return point.Y;
            }
        }

        sealed class ImageBinding
        {

            public DicomLabel owner;

            public DicomImage image;

            public ImageBinding()
            {
            }

            /// <summary>
            /// Unsubscribes from the old image before replacing it, so the label stops receiving
            /// PositionChanged from an image it no longer holds; a new delegate removes the old one
            /// because delegate equality compares target and method. A null image leaves the label
            /// unsubscribed.
            /// </summary>
            internal void ApplyImage()
            {
                if (this.owner.refImage != null)
                    this.owner.refImage.PositionChanged -= new PositionChangedHandler(this.owner.HandleImageChanged);
                this.owner.refImage = this.image;
                if (this.owner.refImage != null)
                    this.owner.refImage.PositionChanged += new PositionChangedHandler(this.owner.HandleImageChanged);
            }
        }

        sealed class LayoutRequest
        {

            public IGraphicsContext source;

            public Rectangle bounds;

            public DicomImage image;

            public bool enabled;

            public LayoutRequest()
            {
            }

            /// <summary>
            /// Renders A_1 with the captured context, bounds, image and enabled flag, passing false
            /// where LayoutArgs passes A_1.Visible; A_0 is passed through as the extra label
            /// argument.
            /// </summary>
            internal DrawResult CreateLayout(DicomLabel A_0, DicomLabel A_1, Matrix[] A_2)
            {
                return A_1.Render(this.source, A_2, this.bounds, this.image, false, A_0, this.enabled);
            }
        }

        sealed class LayoutArgs
        {

            public IGraphicsContext source;

            public Rectangle bounds;

            public DicomImage image;

            public bool enabled;

            public LayoutArgs()
            {
            }

            internal DrawResult CreateVisibleLayout(DicomLabel A_0, DicomLabel A_1, Matrix[] A_2)
            {
                // Same call as LayoutRequest.CreateLayout except that the label's own Visible
                // value is forwarded.
                return A_1.Render(this.source, A_2, this.bounds, this.image, A_1.Visible, A_0, this.enabled);
            }
        }

        sealed class LabelMapContext
        {

            public DicomLabel owner;

            public PointF offset;

            public LabelMapContext()
            {
            }

            /// <summary>
            /// Rotates the 2D point about offset by the owner's Angle first, then lifts the rotated
            /// point onto the owner's plane, so the rotation happens in plane coordinates.
            /// </summary>
            internal Point3D To3D(PointF A_0)
            {
                return this.owner.Plane.To3D(DicomHelpers.RotatePoint(A_0, this.offset, this.owner.Angle));
            }
        }

        sealed class LabelTransformContext
        {

            public DicomLabel owner;

            public Size size;

            public DicomImage3D volume;

            public Plane3D plane;

            public LabelTransformContext()
            {
            }

            internal PointF Map(PointF A_0)
            {
                // Captures size, volume and plane so PlaneToImagePoint can be passed around as a
                // one-argument point mapping.
                return this.owner.PlaneToImagePoint(A_0, this.size, this.volume, this.plane);
            }
        }

        sealed class MatrixPointTransformer
        {

            public Matrix matrix;

            public MatrixPointTransformer()
            {
            }

            internal PointF Transform2(PointF A_0)
            {
                // Applies the captured matrix to a single point, letting the matrix be used where
                // a point-to-point function is expected.
                return MatrixExtensions.TransformPoint(this.matrix, A_0);
            }
        }

        sealed class PlaneScreenMapper
        {

            public Rectangle bounds;

            public DicomLabel owner;

            public DicomImage3D volume;

            public PlaneScreenMapper()
            {
            }

            internal PointF ToPlane(PointF A_0)
            {
                // Subtracts the bounds' top-left to get a viewport-relative point before
                // converting; for example, with bounds at (100, 50), screen point (130, 70)
                // becomes (30, 20), goes through world space, and is projected onto the owner's
                // plane.
                return this.owner.Plane.To2D(this.volume.ScreenToWorld(new PointF(A_0.X - this.bounds.Left, A_0.Y - this.bounds.Top), this.bounds.Size).Value);
            }

            internal PointF ToScreen(PointF A_0)
            {
                DicomImage3D dicomImage3Dr = this.volume;
                Plane3D plane = this.owner.Plane;
                // Inverse of ToPlane: the plane point is lifted to 3D, projected with the viewport
                // size, then shifted back by the bounds' top-left, so (30, 20) returns as (130,
                // 70).
                PointF pointF = dicomImage3Dr.WorldToScreen(plane.To3D(A_0), this.bounds.Size);
                return new PointF(pointF.X + this.bounds.Left, pointF.Y + this.bounds.Top);
            }
        }

        sealed class MatrixHolder
        {

            public Matrix matrix;

            public MatrixHolder()
            {
            }

            internal PointF Transform3(PointF A_0)
            {
                // Same transform as MatrixPointTransformer, kept in its own holder so a separate
                // matrix can be captured.
                return MatrixExtensions.TransformPoint(this.matrix, A_0);
            }
        }

        sealed partial class LabelState
        {

            /// <summary>
            /// Pairs a label with a 16-bit value.
            /// </summary>
            public DicomLabel Owner;

            public short Value;

            public LabelState()
            {
            }
        }
    }
}
