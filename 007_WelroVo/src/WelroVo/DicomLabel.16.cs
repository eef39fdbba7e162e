/*
 * Holds small helper classes nested in DicomLabel. Some map points between coordinate spaces: they
 * capture a label, image, plane or matrix and apply it to one point per call. Most of the rest are
 * single-purpose setter states: once Owner and the value field are filled, Apply writes that value
 * into one private field of the owning label. PenSetterState is the one setter with extra logic.
 * Two enums close the file: a three-state LengthUnits and a bit-flag RegionFlags.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo.Enums;


namespace WelroVo
{
    public partial class DicomLabel
    {
        private sealed partial class PointAccessors
        {
            /// <summary>
            /// ReadX and ReadY return the point's own coordinates unchanged and use no instance
            /// state, so any PointAccessors instance gives the same result.
            /// </summary>
            internal float ReadX(PointF point)
            {
                return point.X;
            }

            internal float ReadY(PointF point)
            {
                return point.Y;
            }

            /// <summary>
            /// Returns the same values as ReadX and ReadY; for point (3, 7), ReadXAlt gives 3 and
            /// ReadYAlt gives 7.
            /// </summary>
            internal float ReadXAlt(PointF point)
            {
                return point.X;
            }

            internal float ReadYAlt(PointF point)
            {
                return point.Y;
            }

            /// <summary>
            /// A third pair with the same behaviour: each returns the matching coordinate of its
            /// argument untouched.
            /// </summary>
            internal float ReadX2(PointF point)
            {
                return point.X;
            }

            internal float ReadY2(PointF point)
            {
                return point.Y;
            }
        }

        /// <summary>
        /// All four fields must be assigned before ConvertPoint is called. ConvertPoint passes them
        /// to Owner.ProjectToImage, so a null Owner throws a NullReferenceException.
        /// </summary>
        private sealed class LayoutContext
        {
            public DicomLabel Owner;
            public Size ImageSize;
            public DicomImage3D Image;
            public Plane3D Plane;

            internal PointF ConvertPoint(PointF point)
            {
                return Owner.ProjectToImage(point, ImageSize, Image, Plane);
            }
        }

        /// <summary>
        /// Transform runs the point through the captured Matrix using
        /// MatrixExtensions.TransformPoint. The Matrix field must be set before the first call.
        /// </summary>
        private sealed class MatrixPointMapper
        {
            public Matrix Matrix;

            internal PointF Transform(PointF point)
            {
                return MatrixExtensions.TransformPoint(Matrix, point);
            }
        }

        /// <summary>
        /// ScreenToPlane and PlaneToScreen convert in opposite directions through world space. Both
        /// read Owner.Plane on every call, so a change to the label's plane after this object is
        /// built affects later conversions.
        /// </summary>
        private sealed class ScaleClosure
        {
            public DicomLabel Owner;
            public Rectangle ScreenBounds;
            public DicomImage3D Image;

            internal PointF ScreenToPlane(PointF point)
            {
                Plane3D plane = Owner.Plane;
                // Only ScreenBounds.Size reaches the image conversion, so the rectangle's X and Y
                // position has no effect on the result.
                var world = Image.ScreenToWorld(point, ScreenBounds.Size);
                // The world point returned for the screen point is flattened onto the plane by
                // To2D.
                return plane.To2D(world.Value);
            }

            internal PointF PlaneToScreen(PointF point)
            {
                Plane3D plane = Owner.Plane;
                // The 2D point is lifted into 3D with plane.To3D, then projected to screen using
                // only the bounds' size.
                return Image.WorldToScreen(plane.To3D(point), ScreenBounds.Size);
            }
        }

        /// <summary>
        /// Has the same behaviour as MatrixPointMapper: one captured Matrix is applied to each
        /// point passed to Transform.
        /// </summary>
        private sealed class MatrixClosure
        {
            public Matrix Matrix;

            internal PointF Transform(PointF point)
            {
                return MatrixExtensions.TransformPoint(Matrix, point);
            }
        }

        /// <summary>
        /// Apply copies the captured offset into m_Shadow. Owner must be set first, or Apply throws
        /// a NullReferenceException.
        /// </summary>
        private sealed class ShadowSetContext
        {
            public DicomLabel Owner;
            public short ShadowOffset;

            internal void Apply()
            {
                Owner.m_Shadow = ShadowOffset;
            }
        }

        private sealed class ShadowColorSetContext
        {
            public DicomLabel Owner;
            public Color ShadowColor;

            internal void Apply()
            {
                Owner.m_ShadowColor = ShadowColor;
            }
        }

        private sealed class StringFormatSetContext
        {
            public DicomLabel Owner;
            public StringFormat Format;

            internal void Apply()
            {
                // The StringFormat reference itself is stored, so the label and whoever built this
                // object share one instance.
                Owner.formatCache = Format;
            }
        }

        private sealed class AnchorScaleModeSetContext
        {
            public DicomLabel Owner;
            public ScaleMode AnchorScaleMode;

            internal void Apply()
            {
                Owner.m_AnchorScaleMode = AnchorScaleMode;
            }
        }

        private sealed class AngleSetContext
        {
            public DicomLabel Owner;
            public float Angle;

            internal void Apply()
            {
                // Writes the captured angle directly, with no range check or wrapping; a value
                // such as 450 is stored as 450.
                Owner.m_Angle = Angle;
            }
        }

        private sealed class LabelTypeSetContext
        {
            public DicomLabel Owner;
            public LabelType Kind;

            internal void Apply()
            {
                Owner.m_LabelType = Kind;
            }
        }

        private sealed class ScaleModeSetContext
        {
            public DicomLabel Owner;
            public ScaleMode ScaleMode;

            internal void Apply()
            {
                Owner.m_ScaleMode = ScaleMode;
            }
        }

        private sealed class MarginSetContext
        {
            public DicomLabel Owner;
            public int Margin;

            internal void Apply()
            {
                Owner.m_Margin = Margin;
            }
        }

        private sealed class ScaleFontSizeSetContext
        {
            public DicomLabel Owner;
            public bool ScaleFontEnabled;

            internal void Apply()
            {
                Owner.m_ScaleFontSize = ScaleFontEnabled;
            }
        }

        private sealed class ShowAnchorSetContext
        {
            public DicomLabel Owner;
            public bool AnchorEnabled;

            internal void Apply()
            {
                Owner.m_ShowAnchor = AnchorEnabled;
            }
        }

        private sealed class ShowTextBoxSetContext
        {
            public DicomLabel Owner;
            public bool TextBoxEnabled;

            internal void Apply()
            {
                Owner.m_ShowTextBox = TextBoxEnabled;
            }
        }

        private sealed class TextSetContext
        {
            public DicomLabel Owner;
            public string Text;

            internal void Apply()
            {
                // A null Text is stored as null; nothing here replaces it with an empty string.
                Owner.m_Text = Text;
            }
        }

        private sealed class RulerOptionsSetContext
        {
            public DicomLabel Owner;
            public RulerOptions RulerOptions;

            internal void Apply()
            {
                Owner.m_RulerOptions = RulerOptions;
            }
        }

        private sealed class VisibleSetContext
        {
            public DicomLabel Owner;
            public bool Visible;

            internal void Apply()
            {
                Owner.m_Visible = Visible;
            }
        }

        private sealed class FontSetContext
        {
            public DicomLabel Owner;
            public Font Font;

            internal void Apply()
            {
                Owner.m_Font = Font;
            }
        }

        private sealed class BrushSetContext
        {
            public DicomLabel Owner;
            public Brush Brush;

            internal void Apply()
            {
                // Replaces the background brush reference; the brush that was there before is
                // neither disposed nor kept.
                Owner.backgroundBrush = Brush;
            }
        }

        private sealed class TextBrushSetContext
        {
            public DicomLabel Owner;
            public Brush SecondaryBrush;

            internal void Apply()
            {
                // Despite the class name, this writes backgroundBrush2, the second background
                // brush field.
                Owner.backgroundBrush2 = SecondaryBrush;
            }
        }

        private sealed class PenSetterState
        {
            public DicomLabel Owner;
            public Pen AnchorPen;

            internal void Apply()
            {
                // Casting both sides to object forces a reference comparison, so any overloaded
                // equality is bypassed and an identical instance skips the write. A null AnchorPen
                // becomes Pens.Transparent. If defaultPen is already null and AnchorPen is null,
                // the references match and the method returns, leaving defaultPen null.
                if ((object)Owner.defaultPen == (object)AnchorPen)
                    return;
                Owner.defaultPen = AnchorPen ?? Pens.Transparent;
            }
        }

        private sealed class SelectPenSetterState
        {
            public DicomLabel Owner;
            public Pen OutlinePen;

            internal void Apply()
            {
                // Unlike PenSetterState, this does no identity check and no null substitution, so
                // a null OutlinePen is stored as null.
                Owner.outlinePen = OutlinePen;
            }
        }

        private sealed class AreaSetterState
        {
            public DicomLabel Owner;
            public RectangleF Area;

            internal void Apply()
            {
                // The whole rectangle is replaced. The Left, Top, Width and Height setters below
                // change only one component each.
                Owner.m_Area = Area;
            }
        }

        private sealed class PointsSetterState
        {
            public DicomLabel Owner;
            public PointF[] Points;

            internal void Apply()
            {
                // Only the array reference is stored. Later writes to the caller's array elements
                // show up in the label's m_Points.
                Owner.m_Points = Points;
            }
        }

        private sealed class AnchorSetterState
        {
            public DicomLabel Owner;
            public PointF Anchor;

            internal void Apply()
            {
                Owner.m_Anchor = Anchor;
            }
        }

        private sealed class SelectModeSetterState
        {
            public DicomLabel Owner;
            public SelectMode SelectMode;

            internal void Apply()
            {
                Owner.m_SelectMode = SelectMode;
            }
        }

        private sealed class LeftSetterState
        {
            public DicomLabel Owner;
            public float AreaX;

            internal void Apply()
            {
                // m_Area is a RectangleF field, so assigning through Owner.m_Area.X changes the
                // label's stored struct in place; Y, Width and Height stay as they were.
                Owner.m_Area.X = AreaX;
            }
        }

        private sealed class TopSetterState
        {
            public DicomLabel Owner;
            public float AreaY;

            internal void Apply()
            {
                Owner.m_Area.Y = AreaY;
            }
        }

        private sealed class WidthSetterState
        {
            public DicomLabel Owner;
            public float AreaWidth;

            internal void Apply()
            {
                // The width is stored as given, with no check for a negative value; a width of -5
                // is kept as -5.
                Owner.m_Area.Width = AreaWidth;
            }
        }

        private sealed class HeightSetterState
        {
            public DicomLabel Owner;
            public float AreaHeight;

            internal void Apply()
            {
                Owner.m_Area.Height = AreaHeight;
            }
        }

        private sealed class ReversibleSetterState
        {
            public DicomLabel Owner;
            public bool Reversible;

            internal void Apply()
            {
                Owner.m_reversible = Reversible;
            }
        }

        private sealed class ImageOpacitySetterState
        {
            public DicomLabel Owner;
            public float ImageOpacity;

            internal void Apply()
            {
                // The opacity is stored without clamping, so values outside any expected range
                // reach m_ImageOpacity unchanged.
                Owner.m_ImageOpacity = ImageOpacity;
            }
        }

        /// <summary>
        /// With no explicit values, Idle, Active and Done take 0, 1 and 2.
        /// </summary>
        internal enum LengthUnits
        {
            Idle,
            Active,
            Done
        }

        /// <summary>
        /// Each member has its own bit, so members combine with bitwise OR. For example, Bordered |
        /// Dashed is 0x5, and testing it with HasFlag(Filled) gives false.
        /// </summary>
        [Flags]
        private enum RegionFlags
        {
            Bordered = 0x1,
            Filled = 0x2,
            Dashed = 0x4,
            Shadowed = 0x8
        }
    }
}
