/*
 * Turns a label's stored geometry into outline vertices, display text, pixel bounds and a 3D
 * placement matrix. GetBounds and Draw each fill a small context and pass one of its methods to
 * LayoutChildren, which accumulates into a rectangle passed by ref. TryGetLayout returns the
 * label's stored bounds, points and angle. For Image3D labels it succeeds only when the image is a
 * DicomImage3D whose first image plane matches the label's plane, and then projects those values
 * unless a registry switch is set.
 */
using System;
using System.Drawing;
using System.Linq;
using WelroVo.Enums;
using Matrix = System.Drawing.Drawing2D.Matrix;
using Point3D = System.Windows.Media.Media3D.Point3D;

namespace WelroVo
{
    public partial class DicomLabel
    {
        private PointF[] ComputeVertices(RectangleF rect)
        {
            PointF[] vertices;
            switch (LabelType)
            {
                case LabelType.Line:
                    vertices = new PointF[2];
                    vertices[0] = rect.Location;
                    vertices[1] = new PointF(rect.Right, rect.Bottom);
                    break;

                case LabelType.Arrow:
                    vertices = CreateArrowPoints(rect, new Matrix());
                    break;

                case LabelType.Polygon:
                    // The polygon is closed by appending a copy of the first point, so n stored
                    // points give n + 1 vertices.
                    vertices = new PointF[Points.Length + 1];
                    Array.Copy(Points, vertices, Points.Length);
                    vertices[Points.Length] = vertices[0];
                    break;

                case LabelType.PolyLine:
                    // No copy is made: the returned array is the Points array itself, so writing
                    // to it changes the label.
                    vertices = Points;
                    break;

                case LabelType.Ellipse:
                    vertices = DicomUtilities.GetEllipsePoints(rect);
                    break;

                case LabelType.Rectangle:
                    vertices = new PointF[5];
                    // Bit 0 of a corner index selects the right edge and bit 1 the bottom edge, so
                    // this order walks top-left, top-right, bottom-right, bottom-left.
                    int[] order = new int[] { 0, 1, 3, 2 };
                    for (int index = 0; index < 4; index++)
                    {
                        int corner = order[index];
                        // (corner & 2) / 2 is 0 or 1; for rect (10, 20, 30, 40), corner 3 gives
                        // (10 + 30, 20 + 40) = (40, 60).
                        vertices[index] = new PointF(rect.X + (rect.Width * (corner & 1)), rect.Y + ((rect.Height * (corner & 2)) / 2f));
                    }
                    // Repeating the first corner closes the outline, giving five vertices for four
                    // corners.
                    vertices[4] = vertices[0];
                    break;

                default:
                    // Any other label type yields a single default point at (0, 0).
                    vertices = new PointF[1];
                    break;
            }
            return vertices;
        }

        /// <summary>
        /// Special labels get orientation text for the current transform, Formatted labels get text
        /// formatted against the image and parent, and every other type returns its text unchanged.
        /// </summary>
        internal string GetDisplayText(DicomImage image, Matrix transform, Size size, DicomLabel parent)
        {
            LabelType type = LabelType;
            if (type == LabelType.Special)
            {
                return image.GetOrientationText(NonNullText, ScaleMode, transform, size);
            }
            if (type == LabelType.Formatted)
            {
                return image.FormatLabelText(NonNullText, transform, size, parent);
            }
            return NonNullText;
        }

        internal Rectangle GetBounds(Matrix[] matrices, Rectangle clip, DicomImage image, RenderSurface surface)
        {
            BoundsContext context = new BoundsContext();
            context.Host = surface;
            context.Bounds = clip;
            context.Image3 = image;
            // Labels placed in 3D image space skip layout and report a fixed 20000-pixel square
            // centred on the origin.
            if (ScaleMode == ScaleMode.Image3D)
            {
                return Rectangle.FromLTRB(-10000, -10000, 10000, 10000);
            }
            RectangleF empty = RectangleF.Empty;
            LayoutChildren(context.Draw, matrices, null, ref empty);
            // LayoutChildren grows the empty rectangle through context.Draw; Ceiling then widens
            // it to whole pixels.
            return Rectangle.Ceiling(empty);
        }

        internal void Draw(RenderSurface surface, Matrix[] matrices, Rectangle clip, DicomImage image)
        {
            DrawContext context = new DrawContext();
            context.Host = surface;
            context.Bounds = clip;
            context.Image4 = image;
            // Drawing is skipped only when an image is given and rejects this label; a null image
            // still draws.
            if (context.Image4 != null && !context.Image4.IsLabelValid(this))
            {
                return;
            }
            RectangleF empty = new RectangleF();
            LayoutChildren(context.DrawVisible, matrices, null, ref empty);
        }

        internal ScaleMode GetEffectiveScaleMode()
        {
            // Reference lines and Image3D labels both report doLabelScaleOutput instead of their
            // own scale mode.
            if (LabelType == LabelType.ReferenceLine || ScaleMode == ScaleMode.Image3D)
            {
                return ScaleMode.doLabelScaleOutput;
            }
            return ScaleMode;
        }

        internal SharpDX.Matrix ComputeTransform(out RectangleF bounds, float scale)
        {
            PointConverter converter = new PointConverter();
            converter.Owner = this;
            RectangleF labelBounds = GetBounds(Area, Points);
            PointF[] corners = DicomUtilities.ToCorners(labelBounds);
            // The centre of the label bounds becomes the point mapped onto the plane as the frame
            // origin.
            converter.Offset = DicomUtilities.GetCenter(labelBounds);

            Array.ConvertAll<PointF, Point3D>(corners, converter.ToPoint3D);

            Plane3D plane = Plane;

            SharpDX.Vector3 origin = VectorConverter.FromPoint(plane.To3D(converter.Offset));

            SharpDX.Vector3 normal = VectorConverter.FromVector(Plane.Normal);

            plane = Plane;

            // The frame is built from the plane origin, normal and vertical axis at the given
            // scale, then combined with a Z rotation of minus Angle, converted from degrees to
            // radians.
            SharpDX.Matrix result = MatrixExtensions.CreateFrameMatrix(origin, normal, VectorConverter.FromVector(plane.Vertical2D()), scale) * SharpDX.Matrix.RotationZ(-DicomUtilities.DegreesToRadians(Angle));

            // Bounds are the corners' extent times scale; corners spanning x 0 to 10 at scale 2
            // give x 0 to 20.
            bounds = RectangleF.FromLTRB(corners.Min(p => p.X) * scale, corners.Min(p => p.Y) * scale, corners.Max(p => p.X) * scale, corners.Max(p => p.Y) * scale);

            return result;
        }

        internal bool TryGetLayout(DicomImage image, Size size, out RectangleF bounds, out PointF[] points, out float angle)
        {
            LayoutContext context = new LayoutContext();
            context.Owner = this;
            context.ViewSize = size;
            bounds = GetBounds(Area, Points);
            angle = Angle;
            points = Points;

            if (ScaleMode != ScaleMode.Image3D)
            {
                return true;
            }

            context.Image = image as DicomImage3D;
            if (context.Image == null)
            {
                return false;
            }

            Plane3D? imagePlane = context.Image.ImagePlane(0);
            if (!imagePlane.HasValue)
            {
                return false;
            }

            context.ImagePlane = imagePlane.Value;
            if (!context.ImagePlane.IsSamePlane(Plane))
            {
                return false;
            }

            // A nonzero CustomLabelTransformationFor3D value keeps the stored 2D values
            // unprojected.
            if (DicomGlobal.GetRegWord("CustomLabelTransformationFor3D", 0) != 0)
            {
                return true;
            }

            // Projection through the image plane replaces the outputs set above.
            ApplyTransformOut(context.Project, out bounds, out points, out angle);
            return true;
        }
    }
}
