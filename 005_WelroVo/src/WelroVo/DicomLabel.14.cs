/*
 * These are nested helpers of DicomLabel. Two classes map a point through a GDI+ Matrix, and
 * LabelScaleState converts points between screen pixels and the label's own 2D plane by going
 * through 3D world space, reaching the plane and pixel size through a LabelBounds. Most of the
 * other classes hold an Owner label plus one value, and their Apply writes that value into the
 * matching member of Owner. Both fields must be assigned before Apply or the map methods run,
 * since none of them checks for null. Two small enums close the file.
 */
namespace WelroVo
{
    using WelroVo.Enums;
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Windows.Media.Media3D;

    public partial class DicomLabel
    {
        /// <summary>
        /// Maps a point through Transform3 with MatrixExtensions.TransformPoint; Transform3 must be
        /// set before MapPoint is called.
        /// </summary>
        private sealed class PointTransform
        {
            public Matrix Transform3;

            internal PointF MapPoint(PointF point)
            {
                return MatrixExtensions.TransformPoint(this.Transform3, point);
            }
        }

        /// <summary>
        /// Converts points between screen coordinates and the 2D coordinates of Bounds.Owner's
        /// plane, using Image2 and the pixel size of Bounds.Bounds for both directions so the two
        /// conversions stay consistent.
        /// </summary>
        private sealed class LabelScaleState
        {
            public DicomImage3D Image2;

            public LabelBounds Bounds;

            internal PointF ScreenToPlane(PointF point)
            {
                Plane3D plane = this.Bounds.Owner.Plane;
                // ScreenToWorld returns a nullable point; if it yields null, the .Value on the
                // next line throws InvalidOperationException, so only screen points that map into
                // world space can be converted.
                Point3D? point3D = this.Image2.ScreenToWorld(point, this.Bounds.Bounds.Size);
                return plane.To2D(point3D.Value);
            }

            /// <summary>
            /// Runs ScreenToPlane's path in reverse: To3D lifts the plane point into world space,
            /// and WorldToScreen projects it with the same size.
            /// </summary>
            internal PointF PlaneToScreen(PointF point)
            {
                DicomImage3D dicomImage3D = this.Image2;
                Plane3D plane = this.Bounds.Owner.Plane;
                return dicomImage3D.WorldToScreen(plane.To3D(point), this.Bounds.Bounds.Size);
            }
        }

        /// <summary>
        /// Carries a pixel rectangle together with its label, so LabelScaleState reaches both the
        /// size (Bounds) and the plane (Owner) through a single reference.
        /// </summary>
        private sealed class LabelBounds
        {
            public Rectangle Bounds;

            public DicomLabel Owner;
        }

        /// <summary>
        /// Same mapping as PointTransform, but through Transform2.
        /// </summary>
        private sealed class MatrixMapper
        {
            public Matrix Transform2;

            internal PointF MapPoint(PointF point)
            {
                return MatrixExtensions.TransformPoint(this.Transform2, point);
            }
        }

        /// <summary>
        /// Apply copies ShadowOffset straight into Owner.m_Shadow with no range check, so any short
        /// value, including negatives, is stored as given.
        /// </summary>
        private sealed class ShadowOffsetSetter
        {
            public short ShadowOffset;

            public DicomLabel Owner;

            internal void Apply()
            {
                this.Owner.m_Shadow = this.ShadowOffset;
            }
        }

        private sealed class ShadowColorSetter
        {
            public Color ShadowColor2;

            public DicomLabel Owner;

            internal void Apply()
            {
                this.Owner.m_ShadowColor = this.ShadowColor2;
            }
        }

        /// <summary>
        /// Unlike its neighbours, Apply assigns the TextFormat property rather than a field, so
        /// whatever that property's setter does also runs.
        /// </summary>
        private sealed class BackgroundFormatSetter
        {
            public StringFormat Format;

            public DicomLabel Owner;

            internal void Apply()
            {
                this.Owner.TextFormat = this.Format;
            }
        }

        private sealed class AnchorScaleModeSetter
        {
            public ScaleMode AnchorScaleMode2;

            public DicomLabel Owner;

            internal void Apply()
            {
                this.Owner.m_AnchorScaleMode = this.AnchorScaleMode2;
            }
        }

        private sealed class AngleSetter
        {
            public float Angle2;

            public DicomLabel Owner;

            internal void Apply()
            {
                this.Owner.m_Angle = this.Angle2;
            }
        }

        private sealed class LabelTypeSetter
        {
            public LabelType LabelKind;

            public DicomLabel Owner;

            internal void Apply()
            {
                this.Owner.m_LabelType = this.LabelKind;
            }
        }

        private sealed class ScaleModeSetter
        {
            public ScaleMode ScaleMode2;

            public DicomLabel Owner;

            internal void Apply()
            {
                this.Owner.m_ScaleMode = this.ScaleMode2;
            }
        }

        private sealed class MarginSetter
        {
            public int Margin2;

            public DicomLabel Owner;

            internal void Apply()
            {
                this.Owner.m_Margin = this.Margin2;
            }
        }

        private sealed class ScaleFontSizeSetter
        {
            public bool ScaleFontSize2;

            public DicomLabel Owner;

            internal void Apply()
            {
                this.Owner.m_ScaleFontSize = this.ScaleFontSize2;
            }
        }

        private sealed class ShowAnchorSetter
        {
            public bool ShowAnchor2;

            public DicomLabel Owner;

            internal void Apply()
            {
                this.Owner.m_ShowAnchor = this.ShowAnchor2;
            }
        }

        private sealed class ShowTextBoxSetter
        {
            public bool ShowTextBox2;

            public DicomLabel Owner;

            internal void Apply()
            {
                this.Owner.m_ShowTextBox = this.ShowTextBox2;
            }
        }

        private sealed class TextSetter
        {
            public string Text2;

            public DicomLabel Owner;

            internal void Apply()
            {
                this.Owner.m_Text = this.Text2;
            }
        }

        private sealed class RulerOptionsSetter
        {
            public RulerOptions RulerOptions2;

            public DicomLabel Owner;

            internal void Apply()
            {
                this.Owner.m_RulerOptions = this.RulerOptions2;
            }
        }

        private sealed class VisibleSetter
        {
            public bool Visible2;

            public DicomLabel Owner;

            internal void Apply()
            {
                this.Owner.m_Visible = this.Visible2;
            }
        }

        private sealed class FontSetState
        {
            public Font Font2;

            public DicomLabel Owner;

            internal void Apply()
            {
                this.Owner.m_Font = this.Font2;
            }
        }

        private sealed class BrushSetState
        {
            public Brush FillBrush;

            public DicomLabel Owner;

            internal void Apply()
            {
                this.Owner.fillBrush = this.FillBrush;
            }
        }

        /// <summary>
        /// Apply stores BackBrush in the owner's textBrush field.
        /// </summary>
        private sealed class BackBrushSetter
        {
            public Brush BackBrush;

            public DicomLabel Owner;

            internal void Apply()
            {
                this.Owner.textBrush = this.BackBrush;
            }
        }

        /// <summary>
        /// Apply replaces Owner.pen only when OutlinePen is a different instance. A null OutlinePen
        /// becomes Pens.Transparent; for example, Pens.Red with a null OutlinePen ends as
        /// Pens.Transparent. If Owner.pen is already null and OutlinePen is null, the references
        /// are equal and pen stays null.
        /// </summary>
        private sealed class OutlinePenSetter
        {
            public Pen OutlinePen;

            public DicomLabel Owner;

            internal void Apply()
            {
                // Casting both sides to object forces a reference comparison, bypassing any ==
                // overload.
                if ((object)this.Owner.pen != (object)this.OutlinePen)
                {
                    if (this.OutlinePen != null)
                    {
                        this.Owner.pen = this.OutlinePen;
                    }
                    else
                    {
                        this.Owner.pen = Pens.Transparent;
                    }
                }
            }
        }

        private sealed class HighlightPenSetter
        {
            public Pen HighlightPen;

            public DicomLabel Owner;

            internal void Apply()
            {
                this.Owner.selectPen = this.HighlightPen;
            }
        }

        /// <summary>
        /// RectangleF is a struct, so the whole value is copied into m_Area and later changes to
        /// Area2 do not reach the owner.
        /// </summary>
        private sealed class AreaSetState
        {
            public RectangleF Area2;

            public DicomLabel Owner;

            internal void Apply()
            {
                this.Owner.m_Area = this.Area2;
            }
        }

        /// <summary>
        /// Only the array reference is stored, so the owner and whoever filled Points2 share one
        /// array, and element changes made by either side are seen by the other.
        /// </summary>
        private sealed class PointsSetState
        {
            public PointF[] Points2;

            public DicomLabel Owner;

            internal void Apply()
            {
                this.Owner.m_Points = this.Points2;
            }
        }

        private sealed class AnchorSetState
        {
            public PointF Anchor2;

            public DicomLabel Owner;

            internal void Apply()
            {
                this.Owner.m_Anchor = this.Anchor2;
            }
        }

        private sealed class SelectModeSetState
        {
            public SelectMode SelectMode2;

            public DicomLabel Owner;

            internal void Apply()
            {
                this.Owner.m_SelectMode = this.SelectMode2;
            }
        }

        /// <summary>
        /// This and the next three setters change one component of m_Area in place, which works
        /// because m_Area is a field rather than a property. For example, (10, 20, 30, 40) with
        /// AreaX = 5 becomes (5, 20, 30, 40), and the other components are untouched.
        /// </summary>
        private sealed class AreaXSetter
        {
            public float AreaX;

            public DicomLabel Owner;

            internal void Apply()
            {
                this.Owner.m_Area.X = this.AreaX;
            }
        }

        private sealed class AreaYSetter
        {
            public float AreaY;

            public DicomLabel Owner;

            internal void Apply()
            {
                this.Owner.m_Area.Y = this.AreaY;
            }
        }

        private sealed class AreaWidthSetter
        {
            public float AreaWidth;

            public DicomLabel Owner;

            internal void Apply()
            {
                this.Owner.m_Area.Width = this.AreaWidth;
            }
        }

        private sealed class AreaHeightSetter
        {
            public float AreaHeight;

            public DicomLabel Owner;

            internal void Apply()
            {
                this.Owner.m_Area.Height = this.AreaHeight;
            }
        }

        private sealed class ReversibleSetState
        {
            public bool Reversible2;

            public DicomLabel Owner;

            internal void Apply()
            {
                this.Owner.m_reversible = this.Reversible2;
            }
        }

        /// <summary>
        /// Idle is 0, so default(LabelStateKind) and an unassigned field of this type read as Idle.
        /// </summary>
        internal enum LabelStateKind
        {
            Idle = 0,
            Active = 1,
            Pending = 2
        }

        /// <summary>
        /// The values are distinct powers of two, so they combine with bitwise OR without overlap;
        /// for example, Primary | Tertiary is 5. There is no zero member, so an empty combination
        /// has no name.
        /// </summary>
        [Flags]
        private enum LabelOptionFlags
        {
            Primary = 1,
            Secondary = 2,
            Tertiary = 4,
            Quaternary = 8
        }
    }
}
