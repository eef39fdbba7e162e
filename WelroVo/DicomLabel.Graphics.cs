/*
 * Turns a label's shape into drawing commands on a render target, and moves or reshapes the
 * label's geometry. BuildGraphic is the main path: it takes the label's area and points, chooses a
 * drawing by LabelType, and draws through helpers such as ApplySmoothing and ComputeArrowPoints.
 * Adjust, Transform and TransformPoints change Area, Points and Angle, either by anchoring the
 * opposite side while resizing or by mapping every point through a function. AddPoint grows the
 * point list one point at a time. ROIValues and ROIMean sample pixels under the label, and both
 * first require a scale mode that ValidateScaleMode accepts.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using WelroVo.Enums;
using System.Windows.Media.Media3D;

namespace WelroVo
{
    /// <summary>
    /// DicomLabel
    /// </summary>
    public partial class DicomLabel 
    {
		/// <summary>
		/// Ignores all its arguments and returns a fixed square 2,000,000 units wide centred on the
		/// origin.
		/// </summary>
		private static RectangleF InfiniteBounds(IGraphicsContext context, DicomImage image, Matrix transform)
		{
			return new RectangleF(-1000000.0F, -1000000.0F, 2000000.0F, 2000000.0F);
		}

		/// <summary>
		/// Lifts the 2D point onto the given plane in 3D, then maps that world point back to image
		/// coordinates for the given size.
		/// </summary>
		private PointF ToImagePoint(PointF point, Size size, DicomImage image, Plane3D plane)
		{
			Point3D point3D = plane.To3D(point);
			return image.WorldToImage(point3D, size, 0);
		}

        /// <summary>
        /// A Default mode resolves to NoRotate when the label has text and to WithImage otherwise.
        /// Any other mode is returned unchanged.
        /// </summary>
        private RotationMode ResolveRotationMode()
        {
          if (RotationMode == WelroVo.Enums.RotationMode.Default)
                if (this.HasText())
                    return WelroVo.Enums.RotationMode.NoRotate;
                else
                    return WelroVo.Enums.RotationMode.WithImage;
                else
                    return RotationMode;
        }

        /// <summary>
        /// Returns false only when m_shutter is set and Area fully contains bounds. With the
        /// shutter flag off, every bounds counts as clipped.
        /// </summary>
        private bool IsClipped(Rectangle bounds)
		{
			if (m_shutter)
			{
				RectangleF area = Area;
				if (area.Contains(bounds))
				{
					return false;
				}
			}
			return true;
		}

        /// <summary>
        /// Draws into a new target and returns it. The area is copied first, so normalizing or
        /// drawing never changes the caller's rectangle.
        /// </summary>
        internal IRenderTarget BuildGraphic(IGraphicsContext context, DicomImage image, Matrix transform, Matrix displayTransform, Size size, RectangleF area, PointF[] points)
        {
            IRenderTarget target = context.CreateTarget();
            RectangleF bounds = new RectangleF(area.Left, area.Top, area.Width, area.Height);
            // When IsLinear is true, normalizing is skipped, so a negative width or height
            // survives. Location and bottom-right then keep their start-to-end order, as the Line
            // and Arrow cases read them.
            if (!this.IsLinear())
            {
                bounds = DicomHelpers.Normalize(bounds);
            }
            switch (LabelType)
            {
                case LabelType.Ellipse:
                    // An ellipse only narrows the target's clip to bounds; nothing is filled or
                    // stroked here.
                    target.IntersectClip(bounds);
                    break;
                case LabelType.Image:
                case LabelType.Rectangle:
                    target.FillRectangle(bounds);
                    break;
                case LabelType.Line:
                    target.DrawClosedCurve(new PointF[]
                    {
                bounds.Location,
                DicomHelpers.BottomRightF(bounds)
                    }, false);
                    break;
                case LabelType.PolyLine:
                case LabelType.Polygon:
                    // An empty point list returns the target as created, before the Reset call at
                    // the end.
                    if (points == null || points.Length == 0)
                    {
                        return target;
                    }
                    this.ApplySmoothing(target, points);
                    break;
                case LabelType.ReferenceLine:
                case LabelType.Ruler:
                    {
                        PointF[] outline;
                        // Reads the label's own Points rather than the points argument. A null
                        // outline draws nothing.
                        this.BuildOutlinePoints(bounds, out outline, image, transform, displayTransform, size, Points, 1f);
                        if (outline != null)
                        {
                            target.DrawClosedCurve(outline, false);
                        }
                        break;
                    }
                case LabelType.Arrow:
                    {
                        PointF[] arrowPoints = this.ComputeArrowPoints(bounds, transform);
                        // ComputeArrowPoints returns an empty array for a zero-length arrow, so
                        // that case draws nothing.
                        if (arrowPoints.Length > 1)
                        {
                            target.DrawClosedCurve(arrowPoints, false);
                        }
                        break;
                    }
                case LabelType.Bitmap:
                    {
                        // The inverse of transform, followed by displayTransform, gives the size
                        // that one unit square takes on the target. Each stored point then becomes
                        // a filled rectangle of that size at its location.
                        Matrix matrix2 = MatrixExtensions.CopyMatrix(transform, true);
                        matrix2.Invert();
                        matrix2.Multiply(displayTransform);
                        PointF[] pixels = Points;
                        for (int j = 0; j < pixels.Length; j++)
                        {
                            PointF location = pixels[j];
                            SizeF pixelSize = MatrixExtensions.TransformSize(matrix2, new SizeF(1f, 1f));
                            target.FillRectangle(new RectangleF(location, pixelSize));
                        }
                        break;
                    }
                default:
                    break;
                case LabelType.Arc:
                    {
                        if (points == null || points.Length < 2)
                        {
                            break;
                        }
                        PointF center = DicomHelpers.GetCenter(bounds);
                        // Both angles are in radians, measured from the centre of bounds to each
                        // of the two points.
                        float startAngle = (float)Math.Atan2((double)(points[0].Y - center.Y), (double)(points[0].X - center.X));
                        float sweep = (float)Math.Atan2((double)(points[1].Y - center.Y), (double)(points[1].X - center.X));
                        // Adding 10π before the modulo keeps the result non-negative, because a
                        // difference of two Atan2 values lies in (-2π, 2π). Example: start π/2 and
                        // end 0 give -1.571 + 31.416 = 29.845, and 29.845 % 6.283 = 4.712, which
                        // is 3π/2.
                        sweep = (float)((sweep - startAngle + 31.415926535897931) % 6.2831853071795862);
                        target.DrawEllipse(bounds, startAngle, sweep);
                        break;
                    }
            }
            target.Reset();
            return target;
        }

		/// <summary>
		/// Array.Resize only reassigns the local parameter, so the caller's array keeps its length.
		/// For a non-interpolated label, the curve is closed only for Polygon.
		/// </summary>
		private void ApplySmoothing(IRenderTarget target, PointF[] points)
		{
			// The first point is compared against the last point of the points argument. A
			// duplicated closing point is dropped because the polygon is closed by the drawing call
			// anyway.
			if (LabelType == LabelType.Polygon && points.Length > 1 && points[0] == points[points.Length - 1])
			{
				Array.Resize(ref points, points.Length - 1);
			}
			if (isInterpolated)
			{
				if (LabelType == LabelType.Polygon)
				{
					target.DrawPolygon(points, 0.25f);
					return;
				}
				target.DrawLines(points, 0.25f);
				return;
			}
			target.DrawClosedCurve(points, LabelType == LabelType.Polygon);
		}

		/// <summary>
		/// The tip is (Left, Top) and the tail is (Right, Bottom). Barbs are headSize long and 0.5
		/// radian on either side of the shaft. The path runs tail, head base, barb, tip, other
		/// barb, head base, and is drawn open. Example: tip (0,0), tail (100,0) and headSize 20
		/// give barbs (17.55, ±9.59) and base (17.55, 0).
		/// </summary>
		private PointF[] ComputeArrowPoints(RectangleF area, Matrix transform)
		{
			PointF[] array = new PointF[6];
			array[0] = new PointF(area.Right, area.Bottom);
			float x1 = area.Left;
			float y1 = area.Top;
			float x2 = area.Right;
			float y2 = area.Bottom;
			float headAngle = 0.5F;
			float length = (float)Math.Sqrt((double)((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2)));
			if (length == 0.0)
			{
				return new PointF[0];
			}
			float headSize = (float)this.GetArrowSize(area, transform);
			array[1] = new PointF(x1 - (x1 - x2) * headSize / length, y1 - (y1 - y2) * headSize / length);
			float x = (float)((double)area.Left - ((double)(x1 - x2) * Math.Cos((double)headAngle) - (double)(y1 - y2) * Math.Sin((double)headAngle)) * headSize / length);
			float y = (float)((double)area.Top - ((double)(y1 - y2) * Math.Cos((double)headAngle) + (double)(x1 - x2) * Math.Sin((double)headAngle)) * headSize / length);
			array[2] = new PointF(x, y);
			array[3] = new PointF(x1, y1);
			x = (float)((double)area.Left - ((double)(x1 - x2) * Math.Cos((double)(-headAngle)) - (double)(y1 - y2) * Math.Sin((double)(-headAngle))) * headSize / length);
			y = (float)((double)area.Top - ((double)(y1 - y2) * Math.Cos((double)(-headAngle)) + (double)(x1 - x2) * Math.Sin((double)(-headAngle))) * headSize / length);
			array[4] = new PointF(x, y);
			// The head base is overwritten with the midpoint between the two barbs, and array[5]
			// repeats it so the path returns to the shaft.
			array[1] = new PointF((array[2].X + array[4].X) / 2f, (array[2].Y + array[4].Y) / 2f);
			array[5] = array[1];
			return array;
		}

		/// <summary>
		/// Caps the head at the smaller of MinArrowSize and a quarter of the diagonal, but never
		/// lets it fall below four pen widths. Example: pen width 2 and diagonal 20 give max(8, at
		/// most 5) = 8.
		/// </summary>
		private double GetArrowSize(RectangleF area, Matrix transform)
		{
			float left = area.Left;
			float top = area.Top;
			float right = area.Right;
			float bottom = area.Bottom;
			double val = Math.Sqrt((double)((left - right) * (left - right) + (top - bottom) * (top - bottom)));
			return Math.Max(GraphicsExtensions.PenWidth(Pen) * 4.0, Math.Min(MinArrowSize, val / 4.0));
		}

        public void AddPoint(float X, float Y)
        {
            AddPoint(new PointF(X, Y));
        }

		/// <summary>
		/// A null list is treated as empty. Each call allocates a new array one longer and
		/// reassigns Points, so an array a caller already holds is not updated.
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

		private static float CosineOfDegrees(float degrees)
		{
			return (float)Math.Cos((double)DicomHelpers.DegreesToRadians((double)degrees));
		}

		private static float SineOfDegrees(float degrees)
		{
			return (float)Math.Sin((double)DicomHelpers.DegreesToRadians((double)degrees));
		}

        /// <summary>
        /// Temporarily rescales the label to doLabelScaleOutput, reshapes it, then restores the
        /// saved scale mode. MiddleCenter only translates the label; any other alignment resizes it
        /// while the opposite point stays fixed.
        /// </summary>
        public void Adjust(ContentAlignment Where, SizeF Offset, DicomViewer Viewer, int Index)
        {
            ScaleMode scaleMode = ScaleMode;
            Rescale(Viewer, Index, ScaleMode.doLabelScaleOutput);
            Matrix matrix = new Matrix();
            RectangleF rectangleF;
            if (this.UsesPolygonArea())
            {
                rectangleF = GetBoundingBox(Area, Points);
            }
            else
            {
                rectangleF = Area;
            }
            if (Where != ContentAlignment.MiddleCenter)
            {
                SizeF sizeF = DicomHelpers.GetAlignmentFactors(Where);
                // Projects the offset onto the label's rotated axes: direction is the offset's
                // angle minus Angle, so delta runs along the width and delta2 along the height.
                float direction = DicomHelpers.RadiansToDegrees(Math.Atan2((double)Offset.Height, (double)Offset.Width)) - Angle;
                float delta = DicomHelpers.Diagonal(Offset) * CosineOfDegrees(direction);
                float delta2 = DicomHelpers.Diagonal(Offset) * SineOfDegrees(direction);
                RectangleF area = rectangleF;
                // An alignment factor of 1 adds delta, 0.5 adds nothing and 0 subtracts it.
                area.Width += delta * (2f * sizeF.Width - 1f);
                area.Height += delta2 * (2f * sizeF.Height - 1f);
                // Gives the opposite alignment, because ContentAlignment values are powers of two
                // from 1 to 1024. Example: TopLeft (1) gives 1 << 10 = 1024, BottomRight;
                // MiddleLeft (16) gives 1 << 6 = 64, MiddleRight.
                ContentAlignment contentAlignment = (ContentAlignment)(1 << 10 - DicomHelpers.Log2Int((int)Where));
                // The opposite point is rotated by -Angle about each rectangle's centre. The new
                // area is then shifted so that its point lands where the old one was.
                PointF anchorBefore = DicomHelpers.RotatePoint(DicomHelpers.GetAlignedPoint(rectangleF, contentAlignment), DicomHelpers.GetCenter(rectangleF), -Angle);
                PointF anchorAfter = DicomHelpers.RotatePoint(DicomHelpers.GetAlignedPoint(area, contentAlignment), DicomHelpers.GetCenter(area), -Angle);
                area.Offset(PointF.Subtract(anchorBefore, new SizeF(anchorAfter)));
                // Any size within 0.01 of zero becomes +0.01, which keeps the
                // rectangle-to-parallelogram matrix from collapsing.
                if (Math.Abs(area.Width) < 0.01)
                {
                    area.Width = 0.01f;
                }
                if (Math.Abs(area.Height) < 0.01)
                {
                    area.Height = 0.01f;
                }
                matrix = new Matrix(rectangleF, new PointF[]
                {
                    area.Location,
                    new PointF(area.X + area.Width, area.Y),
                    new PointF(area.X, area.Y + area.Height)
                });
                Area = area;
            }
            else
            {
                matrix.Translate(Offset.Width, Offset.Height);
                m_Area.Offset(Offset.Width, Offset.Height);
            }
            if (m_Points != null)
            {
                // The same matrix that moved the area is applied to the stored points in place, so
                // the points follow the area.
                matrix.TransformPoints(m_Points);
            }
            Rescale(Viewer, Index, scaleMode);
        }

        public void Transform(Matrix Matrix)
        {
            MatrixMapper mapper = new MatrixMapper
            {
                Transform3 = Matrix
            };
            // The matrix is applied through MatrixMapper.ApplyMatrix as the point map.
            TransformPoints(mapper.ApplyMatrix);
        }

        /// <summary>
        /// Each output is assigned only after the value it is derived from has been read. The
        /// points array is built in full before it is assigned. This matters because
        /// TransformPoints passes the fields themselves as the outputs.
        /// </summary>
        internal void TransformFields(Func<PointF, PointF> map, out RectangleF area, out PointF[] points, out float angle)
        {
            angle = Angle;

            if (this.IsRescaleNeeded())
            {
                area = DicomHelpers.TransformCorners(Area, map);
                // The measured rotation of the map is subtracted from the angle, except for a text
                // label whose resolved mode is not WithImage.
                if (!this.HasText() || this.ResolveRotationMode() == RotationMode.WithImage)
                {
                    angle -= DicomHelpers.MeasureRotationAngle(map);
                }
            }
            else
            {
                // Without a rescale, TransformOrientedBounds is used for the area instead of
                // mapping its corners, and the angle is left unchanged.
                area = DicomHelpers.TransformOrientedBounds(Area, map);
            }

            if (Points != null)
            {
                PointF[] array = new PointF[Points.Count()];
                for (int i = 0; i < Points.Count(); i++)
                {
                    array[i] = map(Points[i]);
                }
                points = array;
            }
            else
            {
                points = null;
            }
        }

        internal void TransformPoints(Func<PointF, PointF> map)
        {
            // Writes the results straight into m_Area, m_Points and m_Angle.
            TransformFields(map, out m_Area, out m_Points, out m_Angle);
        }

        public float[] ROIValues(DicomImage Image, bool Scale)
        {
            this.ValidateScaleMode();
            int count;
            List<float> values;
            List<PointF> positions;
            float scaleFactor = 1f;
            this.SampleRegionPixels(out values, out count, true, Scale, out positions, false, Image, ref scaleFactor);
            return values.ToArray();
        }

        /// <summary>
        /// Accepts only doLabelScaleImage and Image3D. Any other mode throws DicomException with
        /// code 479.
        /// </summary>
        private void ValidateScaleMode()
        {
            if (m_ScaleMode != ScaleMode.doLabelScaleImage && m_ScaleMode != ScaleMode.Image3D)
            {
                throw new DicomException(null, 479);
            }
        }

        /// <summary>
        /// The scale mode is checked first, so a wrong mode throws even for a label that would
        /// return 0. Linear labels, text labels and samples that are null or empty return 0.
        /// </summary>
        public double ROIMean(DicomImage Image, bool Scale)
        {
            this.ValidateScaleMode();
            float scaleFactor = 1f;
            if (this.IsLinear())
            {
                return 0.0;
            }
            if (this.HasText())
            {
                return 0.0;
            }
            int count;
            List<PointF> positions;
            List<float> values = null;
            this.SampleRegionPixels(out values, out count, true, Scale, out positions, false, Image, ref scaleFactor);
            if (values == null)
            {
                return 0.0;
            }
            if (values.Count <= 0)
            {
                return 0.0;
            }
            // A plain arithmetic mean of the sampled values, each weighted equally.
            return values.Average();
        }
    }
}
