/*
 * Builds the drawable outline of a label and edits or measures its geometry. BuildGraphics turns
 * the label's area and points into a GraphicsPath2 whose shape depends on LabelType, using helpers
 * for polygons, arrows and arcs. Adjust, Transform and TransformGeometry update m_Area, m_Points
 * and m_Angle together; Adjust first rescales the label to output mode and restores the earlier
 * mode afterwards. ROIValues and ROIMean sample pixels inside the label only after CheckScaleMode
 * accepts the current scale mode.
 */
using WelroVo.Enums;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Media.Media3D;
using System.Xml.Serialization;


namespace WelroVo
{
    public partial class DicomLabel
    {
        /// <summary>
        /// Ignores all of its arguments and returns a fixed square centred on the origin, spanning
        /// -1,000,000 to +1,000,000 on both axes.
        /// </summary>
        private static RectangleF UnboundedRect(IDrawingSurface surface, DicomImage image, Matrix matrix)
        {
            return new RectangleF(-1000000f, -1000000f, 2000000f, 2000000f);
        }

        /// <summary>
        /// Lifts a 2D point onto the plane as a world point, then projects that point into image
        /// coordinates for the given size.
        /// </summary>
        private PointF ToImagePoint(PointF point, Size size, DicomImage image, Plane3D plane)
        {
            Point3D worldPoint = plane.To3D(point);
            return image.WorldToImage(worldPoint, size, 0);
        }

        /// <summary>
        /// An explicit RotationMode always wins. Default resolves to NoRotate for formatted labels
        /// and to WithImage for all others.
        /// </summary>
        private RotationMode ResolveRotationMode()
        {
            if (RotationMode != RotationMode.Default)
            {
                return RotationMode;
            }
            if (IsFormatted())
            {
                return RotationMode.NoRotate;
            }
            return RotationMode.WithImage;
        }

        /// <summary>
        /// Without a shutter the label is always visible. With a shutter it returns false only when
        /// Area fully contains the given bounds.
        /// </summary>
        private bool IsVisibleIn(Rectangle bounds)
        {
            if (!m_shutter)
            {
                return true;
            }
            RectangleF rectangleF = Area;
            if (!rectangleF.Contains(bounds))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Starts from a copy of area in rct and adds one shape to the surface's path according to
        /// LabelType. Every case ends in Complete, except an empty polyline or polygon, which
        /// returns the path early.
        /// </summary>
        internal GraphicsPath2 BuildGraphics(IDrawingSurface surface, DicomImage image, Matrix imageMatrix, Matrix outputMatrix, Size size, RectangleF area, PointF[] points)
        {
            GraphicsPath2 path = surface.GetPath();
            PointF location = new PointF(area.Left, area.Top);
            SizeF areaSize = new SizeF(area.Width, area.Height);
            RectangleF rct = new RectangleF(location.X, location.Y, areaSize.Width, areaSize.Height);
            ArrayFactory.GetCenter(rct);
            // Linear labels keep their corners as given, because the Line case reads its start and
            // end from rct.Location and its bottom-right corner.
            if (!IsLinear())
            {
                rct = ArrayFactory.Normalize(rct);
            }
            switch (LabelType)
            {
                case LabelType.Ellipse:
                    path.AddEllipse(rct);
                    break;
                case LabelType.Rectangle:
                case LabelType.Image:
                    path.AddRectangle(rct);
                    break;
                case LabelType.Line:
                    path.AddLines(new PointF[] { rct.Location, ArrayFactory.GetBottomRight(rct) }, false);
                    break;
                case LabelType.PolyLine:
                case LabelType.Polygon:
                    // A polyline or polygon with no points returns the empty path without calling
                    // Complete.
                    if (points == null || points.Length == 0)
                    {
                        return path;
                    }
                    DrawLabelShape(path, points);
                    break;
                case LabelType.Bitmap:
                    {
                        // The inverse of the image matrix combined with the output matrix is used
                        // only to find the size of one image pixel in output space.
                        Matrix matrix = MatrixExtensions.CloneMatrix(imageMatrix, true);
                        matrix.Invert();
                        matrix.Multiply(outputMatrix);
                        // Reads the Points property, not the points argument, and adds one
                        // transformed unit-pixel rectangle at each stored point.
                        PointF[] labelPoints = Points;
                        for (int i = 0; i < labelPoints.Length; i++)
                        {
                            PointF pixelLocation = labelPoints[i];
                            SizeF pixelSize = MatrixExtensions.TransformSize(matrix, new SizeF(1f, 1f));
                            path.AddRectangle(new RectangleF(pixelLocation, pixelSize));
                        }
                        break;
                    }
                case LabelType.Arrow:
                    {
                        PointF[] arrowPoints = CreateArrowPoints(rct, imageMatrix);
                        // CreateArrowPoints returns an empty array for a zero-length arrow, so
                        // nothing is added in that case.
                        if (arrowPoints.Length > 1)
                        {
                            path.AddLines(arrowPoints, false);
                        }
                        break;
                    }
                case LabelType.Arc:
                    if (points != null && points.Length >= 2)
                    {
                        PointF center = ArrayFactory.GetCenter(rct);
                        // Both angles are measured from the rectangle's centre. Example: start at
                        // +π/2 and end at 0 gives (0 − π/2 + 10π) mod 2π = 3π/2, a 270° sweep.
                        // Adding 10π keeps the difference positive before the modulo, so the sweep
                        // lies in [0, 2π).
                        float startAngle = (float)Math.Atan2((double)(points[0].Y - center.Y), (double)(points[0].X - center.X));
                        float sweepAngle = (float)Math.Atan2((double)(points[1].Y - center.Y), (double)(points[1].X - center.X));
                        sweepAngle = (float)(((double)sweepAngle - (double)startAngle + 31.415926535897931) % 6.2831853071795862);
                        // AddArc is handed the values computed above, converted to degrees, as its
                        // start and sweep angles.
                        path.AddArc(rct, ArrayFactory.ToDegrees(startAngle), ArrayFactory.ToDegrees(sweepAngle));
                    }
                    break;
                case LabelType.Ruler:
                case LabelType.ReferenceLine:
                    {
                        PointF[] rulerPoints;
                        // BuildGeometry is given the stored Points and a scale of 1. A null result
                        // adds nothing.
                        BuildGeometry(rct, out rulerPoints, image, imageMatrix, outputMatrix, size, Points, 1f);
                        if (rulerPoints != null)
                        {
                            path.AddLines(rulerPoints, false);
                        }
                        break;
                    }
            }
            path.Complete();
            return path;
        }

        /// <summary>
        /// Polygons are closed by the path call itself, so a repeated closing point is dropped.
        /// Array.Resize swaps in a new array for the local parameter only, which leaves the
        /// caller's array untouched.
        /// </summary>
        private void DrawLabelShape(GraphicsPath2 path, PointF[] points)
        {
            if (LabelType == LabelType.Polygon && points.Length > 1 && points[0] == points[Points.Length - 1])
            {
                Array.Resize(ref points, points.Length - 1);
            }
            // Without interpolation the points are joined by straight segments. Otherwise a curve
            // with tension 0.25 is drawn, closed for polygons and open for every other type.
            if (!isInterpolated)
            {
                path.AddLines(points, LabelType == LabelType.Polygon);
                return;
            }
            switch (LabelType)
            {
                default:
                    path.AddCurve(points, 0.25f);
                    break;
                case LabelType.Polygon:
                    path.AddClosedCurve(points, 0.25f);
                    break;
            }
        }

        /// <summary>
        /// Treats (Left, Top) as the tip and (Right, Bottom) as the tail. Points are ordered tail,
        /// base midpoint, barb, tip, barb, base midpoint, so a single open polyline draws the shaft
        /// and a closed head.
        /// </summary>
        private PointF[] CreateArrowPoints(RectangleF rectangle, Matrix matrix)
        {
            PointF[] array = new PointF[6];
            array[0] = new PointF(rectangle.Right, rectangle.Bottom);
            float left = rectangle.Left;
            float top = rectangle.Top;
            float right = rectangle.Right;
            float bottom = rectangle.Bottom;
            // Each barb is rotated ±0.5 radians (about 28.6°) off the shaft and lies arrowSize
            // back from the tip.
            float headAngle = 0.5f;
            float length = (float)Math.Sqrt((double)((left - right) * (left - right) + (top - bottom) * (top - bottom)));
            if (length == 0.0)
            {
                return new PointF[0];
            }
            float arrowSize = (float)GetArrowSize(rectangle, matrix);
            array[1] = new PointF(left - (left - right) * arrowSize / length, top - (top - bottom) * arrowSize / length);
            // Example: tip (0,0), tail (100,0), arrowSize 20. The direction is (-100,0) and the
            // length is 100, so the barbs fall at about (17.55, 9.59) and (17.55, -9.59), with the
            // base midpoint at (17.55, 0).
            float x = (float)(rectangle.Left - ((left - right) * Math.Cos((double)headAngle) - (top - bottom) * Math.Sin((double)headAngle)) * arrowSize / length);
            float y = (float)(rectangle.Top - ((top - bottom) * Math.Cos((double)headAngle) + (left - right) * Math.Sin((double)headAngle)) * arrowSize / length);
            array[2] = new PointF(x, y);
            array[3] = new PointF(left, top);
            x = (float)(rectangle.Left - ((left - right) * Math.Cos((double)(-headAngle)) - (top - bottom) * Math.Sin((double)(-headAngle))) * arrowSize / length);
            y = (float)(rectangle.Top - ((top - bottom) * Math.Cos((double)(-headAngle)) + (left - right) * Math.Sin((double)(-headAngle))) * arrowSize / length);
            array[4] = new PointF(x, y);
            // Overwrites the first value of array[1] with the midpoint between the two barbs, so
            // the shaft meets the head at its base.
            array[1] = new PointF((array[2].X + array[4].X) / 2f, (array[2].Y + array[4].Y) / 2f);
            array[5] = array[1];
            return array;
        }

        /// <summary>
        /// A quarter of the arrow length, capped at MinArrowSize but never smaller than four pen
        /// widths. Example: pen width 1, MinArrowSize 20 and length 100 give max(4, min(20, 25)) =
        /// 20.
        /// </summary>
        private double GetArrowSize(RectangleF rectangle, Matrix matrix)
        {
            float left = rectangle.Left;
            float top = rectangle.Top;
            float right = rectangle.Right;
            float bottom = rectangle.Bottom;
            double val = Math.Sqrt((double)((left - right) * (left - right) + (top - bottom) * (top - bottom)));
            return Math.Max(DrawingExtensions.GetPenWidth(Pen) * 4d, Math.Min((double)MinArrowSize, val / 4.0));
        }

        public void AddPoint(float X, float Y)
        {
            AddPoint(new PointF(X, Y));
        }

        /// <summary>
        /// Each call copies every stored point into a new array one element longer. A null Points
        /// starts from an empty array.
        /// </summary>
        public void AddPoint(PointF point)
        {
            if (Points == null)
            {
                Points = new PointF[0];
            }
            PointF[] array = new PointF[Points.Length + 1];
            Points.CopyTo(array, 0);
            array[array.Length - 1] = point;
            Points = array;
        }

        /// <summary>
        /// Takes the angle in degrees and converts it to radians first. SineOfAngle does the same.
        /// </summary>
        private static float CosineOfAngle(float angle)
        {
            return (float)Math.Cos((double)ArrayFactory.ToRadians((double)angle));
        }

        private static float SineOfAngle(float angle)
        {
            return (float)Math.Sin((double)ArrayFactory.ToRadians((double)angle));
        }

        /// <summary>
        /// Moves the label, or resizes it from the handle named by Where, by Offset. The work is
        /// done after rescaling to doLabelScaleOutput, and the scale mode saved beforehand is
        /// restored at the end.
        /// </summary>
        public void Adjust(ContentAlignment Where, SizeF Offset, DicomViewer Viewer, int Index)
        {
            ScaleMode scaleMode = ScaleMode;
            Rescale(Viewer, Index, ScaleMode.doLabelScaleOutput);
            Matrix matrix = new Matrix();
            RectangleF rectangle;
            if (UsesPolygonArea())
            {
                rectangle = GetBounds(Area, Points);
            }
            else
            {
                rectangle = Area;
            }

            // A centre drag is a pure translation, applied both to m_Area and, through the matrix,
            // to the points.
            if (Where == ContentAlignment.MiddleCenter)
            {
                matrix.Translate(Offset.Width, Offset.Height);
                m_Area.Offset(Offset.Width, Offset.Height);
            }
            else
            {
                // Mapping each alignment factor f through 2f − 1 gives −1, 0 or +1. A factor of 1
                // grows that side by the offset, 0.5 leaves it unchanged and 0 shrinks it.
                SizeF sizeF = ArrayFactory.GetAlignmentFactors(Where);
                // The offset is turned into the label's own rotated frame: its polar angle,
                // measured from the X axis, is combined with the label angle so width and height
                // grow along the label's axes.
                float angle = ArrayFactory.ToDegrees(Math.Atan2((double)Offset.Height, (double)Offset.Width)) - Angle;
                float deltaWidth = ArrayFactory.GetLength(Offset) * CosineOfAngle(angle);
                float deltaHeight = ArrayFactory.GetLength(Offset) * SineOfAngle(angle);
                RectangleF value = rectangle;
                value.Width += deltaWidth * (2f * sizeF.Width - 1f);
                value.Height += deltaHeight * (2f * sizeF.Height - 1f);
                // Shifts 1 left by 10 minus the bit index. An index of 0 (TopLeft) gives 1024,
                // which is BottomRight, the corner opposite the dragged one.
                ContentAlignment where = (ContentAlignment)(1 << 10 - ArrayFactory.GetBitIndex((int)Where));
                // The opposite corner is found in both rectangles after rotating each about its
                // own centre, and the new rectangle is shifted so that this corner stays where it
                // was on screen.
                PointF location = ArrayFactory.RotatePoint(ArrayFactory.GetAlignmentPoint(rectangle, where), ArrayFactory.GetCenter(rectangle), -Angle);
                PointF location2 = ArrayFactory.RotatePoint(ArrayFactory.GetAlignmentPoint(value, where), ArrayFactory.GetCenter(value), -Angle);
                value.Offset(PointF.Subtract(location, new SizeF(location2)));
                // A width or height below 0.01 in magnitude, including a small negative one, is
                // replaced by +0.01.
                if (Math.Abs(value.Width) < 0.01)
                {
                    value.Width = 0.01f;
                }
                if (Math.Abs(value.Height) < 0.01)
                {
                    value.Height = 0.01f;
                }
                // Builds the matrix that maps the old rectangle onto the new one via its
                // upper-left, upper-right and lower-left corners, so the points stretch along with
                // the area.
                matrix = new Matrix(rectangle, new PointF[]
                {
                    value.Location,
                    new PointF(value.X + value.Width, value.Y),
                    new PointF(value.X, value.Y + value.Height)
                });
                Area = value;
            }
            if (m_Points != null)
            {
                matrix.TransformPoints(this.m_Points);
            }
            Rescale(Viewer, Index, scaleMode);
        }

        /// <summary>
        /// Wraps the matrix as a per-point function, transforming one single-element array for each
        /// point.
        /// </summary>
        public void Transform(Matrix Matrix)
        {
            TransformGeometry(delegate (PointF point)
            {
                PointF[] array = new PointF[]
                {
                    point
                };
                Matrix.TransformPoints(array);
                return array[0];
            });
        }

        /// <summary>
        /// Without a valid scale the rectangle itself is transformed. Otherwise its transformed
        /// bounding box is used, and the transform's rotation is taken from the angle unless the
        /// label is formatted with a resolved mode other than WithImage.
        /// </summary>
        internal void TransformGeometry(Func<PointF, PointF> transform, out RectangleF area, out PointF[] points, out float angle)
        {
            angle = Angle;
            if (!HasValidScale())
            {
                area = ArrayFactory.TransformRectangle(Area, transform);
            }
            else
            {
                area = ArrayFactory.TransformBoundingBox(Area, transform);
                if (!IsFormatted() || ResolveRotationMode() == RotationMode.WithImage)
                {
                    angle = angle - ArrayFactory.GetRotation(transform);
                }
            }
            if (Points == null)
            {
                points = null;
                return;
            }
            // Points are mapped into a new array, and points stays null when there are no stored
            // points.
            PointF[] array = new PointF[Points.Count()];
            for (int i = 0; i < Points.Count(); i++)
            {
                array[i] = transform(Points[i]);
            }
            points = array;
        }

        internal void TransformGeometry(Func<PointF, PointF> transform)
        {
            // Writes the results straight into m_Area, m_Points and m_Angle through the out
            // parameters.
            TransformGeometry(transform, out m_Area, out m_Points, out m_Angle);
        }

        public float[] ROIValues(DicomImage Image, bool Scale)
        {
            int count;
            List<PointF> list;
            CheckScaleMode();
            float scale = 1f;
            List<float> values;
            SampleRegionPixels(out values, out count, true, Scale, out list, false, Image, ref scale);
            return values.ToArray();
        }

        private void CheckScaleMode()
        {
            // Any scale mode other than doLabelScaleImage or Image3D raises DicomException code
            // 479 before sampling starts.
            if (m_ScaleMode != ScaleMode.doLabelScaleImage && m_ScaleMode != ScaleMode.Image3D)
            {
                throw new DicomException(null, 479);
            }
        }

        public double ROIMean(DicomImage Image, bool Scale)
        {
            this.CheckScaleMode();
            float scale = 1f;
            // Linear and formatted labels have no region to sample, so they report 0. A null or
            // empty sample also gives 0.
            if (this.IsLinear() || this.IsFormatted())
            {
                return 0.0;
            }
            List<PointF> list;
            List<float> values;
            int count;
            this.SampleRegionPixels(out values, out count, true, Scale, out list, false, Image, ref scale);
            if (values != null && values.Count > 0)
            {
                return values.Average();
            }
            return 0.0;
        }
    }
}
