/*
 * Draws the overlay of a DICOM image frame: shutter masks taken from the applied presentation
 * state, labels built from the presentation state, and the image's own labels. All three are drawn
 * through one shared set of coordinate transforms while a GDI lock is held. RenderFrame builds the
 * transforms and a fresh set of shutter labels on every call, then draws the collections in a
 * fixed order. ReferenceLine projects another image that shares this frame of reference onto this
 * image's plane, giving a line, polygon or text label. ComputeFilterWeights fills interpolation
 * kernel taps, and IsUnsharpActive reports whether the unsharp settings have any effect.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Media.Media3D;
using WelroVo.Enums;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Draws only when hasShutter is set; otherwise the call does nothing.
        /// </summary>
        private void RenderImage(ViewState view, IGraphicsContext context, Matrix transform)
        {
            if (hasShutter)
            {
                RenderFrame(context, view.GetBounds(), transform, view.GetBorderWidth(), view.GetIsHighlighted());
            }
        }

        /// <summary>
        /// Returns four matrices that RenderFrame hands unchanged to every DrawLabelOnFrame call: a
        /// translation to the bounds origin, a copy of the caller's transform, a map from unit
        /// coordinates to the bounds, and a map from 0..1000 coordinates to the bounds. For bounds
        /// 200x100 at (10,20), point (0.5,0.5) under the third and point (500,500) under the fourth
        /// both land at (110,70).
        /// </summary>
        internal Matrix[] CreateTransforms(Rectangle bounds, Matrix transform)
        {
            return new Matrix[4]
            {
                new Matrix(1f, 0f, 0f, 1f, bounds.X, bounds.Y),
                transform.Clone(),
                new Matrix(bounds.Width, 0f, 0f, bounds.Height, bounds.X, bounds.Y),
                new Matrix(bounds.Width / 1000f, 0f, 0f, bounds.Height / 1000f, bounds.X, bounds.Y)
            };
        }

        /// <summary>
        /// Reads a value by index and shifts it by half the numeric value of the anchor. The
        /// indexes used by CreateLabels start at 1.
        /// </summary>
        private static float GetCoordinate(DicomAttribute attribute, int index, EdgeAnchor anchor)
        {
            return attribute.GetInt(index) - (float)anchor / 2f;
        }

        /// <summary>
        /// Shutter labels get a transparent pen, so only the brush fill shows. The label is added
        /// to the collection before it is returned, so the caller only sets its shape and area.
        /// </summary>
        private DicomLabel AddShutterLabel(DicomLabelCollection labels, Brush brush)
        {
            DicomLabel label = new DicomLabel
            {
                Brush = brush,
                Pen = Pens.Transparent,
                isShutter = true,
                ScaleMode = ScaleMode.doLabelScaleImage
            };
            labels.Add(label);
            return label;
        }

        /// <summary>
        /// Add a reference line to the overlay which corresponds to the intersection between this image and the specified Image.
        /// </summary>
        /// <param name="Image">The image to which the line reference is drawn.</param>
        /// <param name="Intersection">if set to <c>true</c> the lines are plotted as segments intersecting with the patient plane. Otherwise the corners of Image are projected onto this plane.  </param>
        /// <returns>Returns the DicomLabel overlay depending on whether the images share a common plane or not, and the plotting mode.  </returns>
        /// <exception cref="DicomException">449 (Frame of reference does not contain the image)
        /// 450 (Image is not a slice)</exception>
        public DicomLabel ReferenceLine(DicomImage Image, bool Intersection)
        {
            // Images with different frame of reference UIDs have no shared patient space, so error
            // 449 is raised before any geometry is read.
            if (DataSet[Keyword.FrameOfReferenceUID].String != Image[Keyword.FrameOfReferenceUID].String)
            {
                throw new DicomException(null, 449);
            }
            ImageGeometry geometry = GetPosInfo(Size.Empty, Frame);
            ImageGeometry other = Image.GetPosInfo(Size.Empty, Image.Frame);
            // Both images need usable position information, otherwise error 450 is raised.
            if (!geometry.IsEnabled || !other.IsEnabled)
            {
                throw new DicomException(null, 450);
            }
            double otherWidth = other.Dimensions.Width;
            double otherHeight = other.Dimensions.Height;
            Vector3D normal = geometry.CrossProduct();
            // Together with normal, this defines the plane of this image: a point p lies on it
            // when normal·p + planeOffset is zero.
            double planeOffset = -Vector3D.DotProduct(normal, (Vector3D)geometry.Origin);
            PointF[] points = new PointF[4];
            DicomLabel label = new DicomLabel
            {
                ScaleMode = ScaleMode.doLabelScaleImage
            };
            if (Intersection)
            {
                Vector3D offset = other.Origin - geometry.Origin;
                Vector3D[] ends = new Vector3D[2];
                // These dot products measure how steeply each axis of the other image crosses this
                // plane.
                double firstDot = Vector3D.DotProduct(normal, other.FirstVector);
                double secondDot = Vector3D.DotProduct(normal, other.SecondVector);
                // If both axes are nearly perpendicular to the normal, the planes are parallel and
                // have no intersection line, so a text label at the origin is returned instead.
                if (Math.Abs(firstDot) < 0.01 && Math.Abs(secondDot) < 0.01)
                {
                    label.LabelType = LabelType.Text;
                    label.Text = "Images are parallel";
                    label.Left = 0f;
                    label.Top = 0f;
                    return label;
                }
                double factor;
                Vector3D start;
                // The solve divides by the dot product of the chosen axis, so the axis with the
                // larger magnitude is used to avoid dividing by a value near zero.
                if (Math.Abs(firstDot) > Math.Abs(secondDot))
                {
                    // factor solves normal·(offset + axis·t) = 0, so ends[0] is the point where
                    // the edge starting at the other image's origin crosses this plane. The point
                    // is relative to this image's origin.
                    factor = -Vector3D.DotProduct(normal, offset) / Vector3D.DotProduct(normal, other.FirstVector);
                    ends[0] = other.FirstVector * factor + offset;
                    // start moves to the opposite edge of the other image, and ends[1] is where
                    // that edge crosses the plane.
                    start = offset + other.SecondVector * otherHeight;
                    factor = -Vector3D.DotProduct(normal, start) / Vector3D.DotProduct(normal, other.FirstVector);
                    ends[1] = other.FirstVector * factor + start;
                }
                else
                {
                    factor = -Vector3D.DotProduct(normal, offset) / Vector3D.DotProduct(normal, other.SecondVector);
                    ends[0] = other.SecondVector * factor + offset;
                    start = offset + other.FirstVector * otherWidth;
                    factor = -Vector3D.DotProduct(normal, start) / Vector3D.DotProduct(normal, other.SecondVector);
                    ends[1] = other.SecondVector * factor + start;
                }
                for (int i = 0; i < 2; i++)
                {
                    // The crossing points are projected onto this image's own axes, then divided
                    // by Scale and Offset to give the label coordinates.
                    double x = Vector3D.DotProduct(ends[i], geometry.FirstVector);
                    double y = Vector3D.DotProduct(ends[i], geometry.SecondVector);
                    points[i] = new PointF((float)(x / geometry.Scale), (float)(y / geometry.Offset));
                }
                label.LabelType = LabelType.Line;
                // The two endpoints are stored as an LTRB area, so the width or height can come
                // out negative when the line runs up or to the left.
                label.Area = RectangleF.FromLTRB(points[0].X, points[0].Y, points[1].X, points[1].Y);
                return label;
            }
            for (int corner = 0; corner < 4; corner++)
            {
                // corner % 2 selects the far end of the first axis and corner / 2 the far end of
                // the second axis, so corners 0 to 3 are the origin, +width, +height, and
                // +width+height.
                Vector3D cornerPosition = (Vector3D)(other.Origin + other.FirstVector * (corner % 2) * otherWidth + other.SecondVector * (corner / 2) * otherHeight);
                double distance = planeOffset + Vector3D.DotProduct(normal, cornerPosition);
                // Subtracting normal times the plane distance removes the out-of-plane part. This
                // is an orthogonal projection when normal has unit length.
                Vector3D projected = (Vector3D)(cornerPosition - normal * distance - geometry.Origin);
                double x = Vector3D.DotProduct(projected, geometry.FirstVector);
                double y = Vector3D.DotProduct(projected, geometry.SecondVector);
                // Coordinates are truncated to whole numbers, so corners that nearly coincide
                // compare as equal in the check below.
                points[corner] = new Point((int)(x / geometry.Scale), (int)(y / geometry.Offset));
            }
            // When two adjacent corners project to the same point, the other image is seen
            // edge-on, and a single line from corner 0 to corner 3 is drawn instead.
            if (points[0] == points[1] || points[0] == points[2])
            {
                label.LabelType = LabelType.Line;
                label.Left = (short)points[0].X;
                label.Top = (short)points[0].Y;
                label.Width = (short)(points[3].X - points[0].X);
                label.Height = (short)(points[3].Y - points[0].Y);
                return label;
            }
            label.LabelType = LabelType.Polygon;
            for (int i = 0; i < 4; i++)
            {
                // Adds the corners in the order 0, 1, 3, 2. This runs around the perimeter,
                // (0,0)→(w,0)→(w,h)→(0,h), rather than crossing the diagonal and drawing a
                // bow-tie.
                int index = i < 2 ? i : 5 - i;
                label.AddPoint(new PointF(points[index].X, points[index].Y));
            }
            return label;
        }

        /// <summary>
        /// Builds a new collection of shutter labels on every call. The collection stays empty if
        /// shutters are hidden or no shutter shape is present.
        /// </summary>
        private DicomLabelCollection CreateLabels(int frame)
        {
            DicomLabelCollection labels = new DicomLabelCollection();
            if (!ShowShutter)
            {
                return labels;
            }
            // Only the shutter features of the frame's presentation state are applied. Every
            // shutter attribute below is read from that result.
            DicomDataSet state = ApplyPresentationState(GetPresentationStateFor(frame), PresentationStateFeatures.Shutters);
            string[] shapeValues = state.GetAttributeByKeyword(Keyword.ShutterShape).Value as string[];
            if (shapeValues == null)
            {
                return labels;
            }
            List<string> shapes = new List<string>(shapeValues);
            if (shapes.Count == 0)
            {
                return labels;
            }
            // The high byte of the 16-bit presentation value becomes the grey level, for example
            // 0x8000 gives 128 and 0xFFFF gives 255. A missing value gives black.
            byte grey = (byte)(state.GetIntOrDefault(Keyword.ShutterPresentationValue, 0) >> 8);
            Brush brush = new SolidBrush(Color.FromArgb(255, grey, grey, grey));
            // The shape values can be combined, and each shape present with complete attributes
            // adds its own label.
            if (shapes.Contains("CIRCULAR"))
            {
                DicomAttribute center = state.GetAttributeByKeyword(Keyword.CenterOfCircularShutter);
                DicomAttribute radius = state.GetAttributeByKeyword(Keyword.RadiusOfCircularShutter);
                if (center.ExistsWithValue && radius.ExistsWithValue)
                {
                    DicomLabel label = AddShutterLabel(labels, brush);
                    label.LabelType = LabelType.Ellipse;
                    // The vertical half-size is the radius divided by this factor. With radius 50
                    // and a factor of 2, the ellipse area is 100 wide and 50 high, centred on the
                    // shutter centre.
                    float aspect = ComputeScaledSize(true, false, frame);
                    SizeF sizeF = new SizeF(radius.GetInt(1), radius.GetInt(1) / aspect);
                    // The centre is stored row first, so value 2 gives x and value 1 gives y.
                    // Subtracting the half-size gives the top-left corner.
                    PointF point = new PointF(GetCoordinate(center, 2, EdgeAnchor.Normal), GetCoordinate(center, 1, EdgeAnchor.Normal)) - sizeF;
                    label.Area = new RectangleF(point, sizeF + sizeF);
                }
            }
            if (shapes.Contains("RECTANGULAR"))
            {
                DicomAttribute left = state.GetAttributeByKeyword(Keyword.ShutterLeftVerticalEdge);
                DicomAttribute right = state.GetAttributeByKeyword(Keyword.ShutterRightVerticalEdge);
                DicomAttribute upper = state.GetAttributeByKeyword(Keyword.ShutterUpperHorizontalEdge);
                DicomAttribute lower = state.GetAttributeByKeyword(Keyword.ShutterLowerHorizontalEdge);
                if (left.ExistsWithValue && right.ExistsWithValue && upper.ExistsWithValue && lower.ExistsWithValue)
                {
                    // Left and upper edges use the High anchor and right and lower edges use the
                    // Low anchor, so the opposite sides are shifted by different amounts.
                    RectangleF rectangleF = RectangleF.FromLTRB(GetCoordinate(left, 1, EdgeAnchor.High), GetCoordinate(upper, 1, EdgeAnchor.High), GetCoordinate(right, 1, EdgeAnchor.Low), GetCoordinate(lower, 1, EdgeAnchor.Low));
                    DicomLabel label = AddShutterLabel(labels, brush);
                    label.Area = rectangleF;
                    label.LabelType = LabelType.Rectangle;
                }
            }
            if (shapes.Contains("POLYGONAL"))
            {
                DicomAttribute vertices = state.GetAttributeByKeyword(Keyword.VerticesOfThePolygonalShutter);
                if (vertices.ExistsWithValue)
                {
                    // Vertices are stored as row, column pairs. An odd trailing value is dropped
                    // by the integer division.
                    int count = vertices.GetValueCount() / 2;
                    DicomLabel label = AddShutterLabel(labels, brush);
                    label.Points = new PointF[count];
                    label.LabelType = LabelType.Polygon;
                    for (int i = 0; i < count; i++)
                    {
                        // Pair i occupies values 2i+1 (row, the y coordinate) and 2i+2 (column,
                        // the x coordinate).
                        label.Points[i] = new PointF(GetCoordinate(vertices, i * 2 + 2, EdgeAnchor.Normal), GetCoordinate(vertices, i * 2 + 1, EdgeAnchor.Normal));
                    }
                }
            }
            return labels;
        }

        private void RenderFrame(IGraphicsContext context, Rectangle bounds, Matrix transform, int frame, bool highlighted)
        {
            // A frame of -1 means the image's current frame.
            if (frame == -1)
            {
                frame = Frame;
            }
            Matrix[] transforms = CreateTransforms(bounds, transform);
            // Holding the shared GDI lock prevents drawing on other threads that lock the same
            // object from interleaving with this one.
            lock (DicomHelpers.GdiSyncRoot)
            {
                // Shutters are drawn first, then presentation-state labels, then the image's own
                // labels, so later collections paint over earlier ones.
                CreateLabels(frame).DrawLabelOnFrame(context, transforms, bounds, this, frame, highlighted);
                BuildLabels(PresentationStateFeaturesUsed).DrawLabelOnFrame(context, transforms, bounds, this, frame, highlighted);
                Labels.DrawLabelOnFrame(context, transforms, bounds, this, frame, highlighted);
            }
        }

        /// <summary>
        /// Fills the interpolation taps starting at weights[offset] for a sample that lies fraction
        /// of the way past a pixel. Modes not listed here leave the array unchanged.
        /// </summary>
        private void ComputeFilterWeights(double fraction, float[] weights, int offset, int count, FilterMode mode, float sharpness)
        {
            switch (mode)
            {
                case FilterMode.BSpline:
                    // At fraction 0 the taps are 1/6, 2/3, 1/6, 0, which smooths the image rather
                    // than passing the sample through. The first tap is computed as 1 minus the
                    // others so the four always sum to exactly 1.
                    weights[offset + 3] = (float)(DicomHelpers.Cube(fraction) / 6.0);
                    weights[offset + 2] = (float)(DicomHelpers.Cube(fraction + 1.0) / 6.0 - DicomHelpers.Cube(fraction) * 2.0 / 3.0);
                    weights[offset + 1] = (float)(DicomHelpers.Cube(fraction - 1.0) * 2.0 / 3.0 + DicomHelpers.Cube(2.0 - fraction) / 6.0);
                    weights[offset] = 1f - weights[offset + 3] - weights[offset + 2] - weights[offset + 1];
                    break;
                case FilterMode.CubicSpline:
                    {
                        double cube = fraction * fraction * fraction;
                        double square = fraction * fraction;
                        // Sharpness sets the kernel's negative lobes. At fraction 0 the taps are
                        // 0, 1, 0, 0. At fraction 0.5 with sharpness -0.5 they are -0.0625,
                        // 0.5625, 0.5625, -0.0625.
                        weights[offset + 3] = (float)((double)(0f - sharpness) * cube + (double)sharpness * square);
                        weights[offset + 2] = (float)((double)(0f - sharpness - 2f) * cube + (double)(2f * sharpness + 3f) * square - (double)sharpness * fraction);
                        weights[offset + 1] = (float)((double)(sharpness + 2f) * cube - (double)(sharpness + 3f) * square + 1.0);
                        weights[offset] = 1f - weights[offset + 3] - weights[offset + 2] - weights[offset + 1];
                        break;
                    }
                case FilterMode.BSpline2:
                    {
                        // These formulas equal the CubicSpline case with sharpness fixed at -0.5,
                        // written in ascending tap order.
                        float value = (float)fraction;
                        float square = value * value;
                        float cube = square * value;
                        weights[offset] = (0f - cube + 2f * square - value) / 2f;
                        weights[offset + 1] = (3f * cube - 5f * square + 2f) / 2f;
                        weights[offset + 2] = (0f - 3f * cube + 4f * square + value) / 2f;
                        weights[offset + 3] = (cube - square) / 2f;
                        break;
                    }
                case FilterMode.MovingAverage:
                    {
                        // Uses count taps, and the divisor count - 1 requires count of at least 2.
                        // The fraction is split between the end taps. For count 3 and fraction
                        // 0.25, the taps are 0.375, 0.5, 0.125.
                        weights[offset] = (1f - (float)fraction) / (count - 1);
                        float remaining = 1f - weights[offset];
                        for (int i = 1; i < count - 1; i++)
                        {
                            float weight = 1f / (count - 1);
                            weights[offset + i] = weight;
                            remaining -= weight;
                        }
                        weights[offset + count - 1] = remaining;
                        break;
                    }
                case FilterMode.BiLinear:
                    // Two taps interpolate linearly: fraction 0.25 gives 0.75 and 0.25.
                    weights[offset + 1] = (float)fraction;
                    weights[offset] = (float)(1.0 - fraction);
                    break;
            }
        }

        internal bool IsUnsharpActive()
        {
            // Unsharp masking takes effect only when the enhancement is nonzero and the length is
            // positive.
            if (UnsharpEnhancement == 0f)
            {
                return false;
            }
            return UnsharpLength > 0;
        }
    }
}
