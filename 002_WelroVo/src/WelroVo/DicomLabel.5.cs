/*
 * Builds label geometry for rendering and handles interactive editing of DicomLabel instances.
 * CreateShape picks a geometry by LabelType and records it in a graphics target from the context,
 * using ComputeArrowPoints, ComputeArrowHeadLength and ApplyPointsToShape for arrows and point
 * lists. AddPoint, Adjust and Transform change the shared Area/m_Area rectangle and the
 * Points/m_Points array. Adjust switches the scale mode to doLabelScaleOutput before editing and
 * restores the caller's mode afterwards.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Media.Media3D;
using WelroVo.Enums;

namespace WelroVo
{
	/// <summary>
	/// The DicomLabel class defines how labels are drawn over DICOM images.
	/// </summary>
	public partial class DicomLabel
	{
        private Enums.RotationMode GetEffectiveRotationMode()
        {
            // An explicit RotationMode wins; formatted labels stay upright; all others turn with
            // the image.
            if (RotationMode != Enums.RotationMode.Default) {
                return RotationMode;
            }
            if (IsFormatted()) {
                return Enums.RotationMode.NoRotate;
            }
            return Enums.RotationMode.WithImage;
        }

        private void DrawArrowHead(IGraphicsContext context, Pen pen, PointF tip, float directionX, float directionY, float length)
		{
			// The two barbs are the direction rotated by about ±135 degrees. For direction (1, 0)
			// and length 1 the offsets are (-1, 1) and (-1, -1), so both point back from the tip.
			float xOffset = length * (-directionY - directionX);
			float yOffset = length * (directionX - directionY);
			context.DrawLineSegment(pen, tip, new PointF(tip.X + xOffset, tip.Y + yOffset));
			context.DrawLineSegment(pen, tip, new PointF(tip.X - yOffset, tip.Y + xOffset));
		}

        #region render

        private bool IsLabelVisible(Rectangle clip, RectangleF bounds)
        {
            // With the registry word at 0, m_shutter labels are tested by overlap of their
            // normalized bounds with the clip. Otherwise they are hidden only when Area fully
            // covers the clip.
            if (DicomGlobal.GetRegWord("PolygonBoundingBoxIsArea", 0) == 0)
            {
                if (!m_shutter) { return true; }
                return DicomHelpers.Normalize(bounds).IntersectsWith(clip);
            }
            if (!m_shutter) { return true; }
            return !Area.Contains(clip);
        }

        internal IGraphicsTarget CreateShape(IGraphicsContext context, DicomImage image, Matrix imageMatrix, Matrix displayMatrix, Size viewSize, RectangleF bounds, PointF[] points)
		{
            IGraphicsTarget aArrowBrush = context.CreateTarget();
            PointF fBasePoint = new PointF(bounds.Left, bounds.Top);
            SizeF size = new SizeF(bounds.Width, bounds.Height);
            RectangleF fBasicArea = new RectangleF(fBasePoint.X, fBasePoint.Y, size.Width, size.Height);
            // Line-type labels keep their signed width and height so that Location and BottomRight
            // stay the start and end points. Other shapes are normalized to positive size.
            if (!IsLineType())
            {
                fBasicArea = DicomHelpers.Normalize(fBasicArea);
            }

            switch (LabelType)
            {
            case LabelType.PolyLine:
            case LabelType.Polygon:
                if (points == null || points.Length == 0)
                {
                    // Returned without Flush when there is nothing to draw.
                    return aArrowBrush;
                }
                ApplyPointsToShape(aArrowBrush, points);
                break;
            case LabelType.ReferenceLine:
            case LabelType.Ruler:
                PointF[] aArrows;
                // Uses the stored Points property, not the points argument, with a scale of 1.
                BuildLabelPoints(fBasicArea, out aArrows, image, imageMatrix, displayMatrix, viewSize, Points, 1f);
                if (aArrows != null)
                {
                    aArrowBrush.StrokeCurve(aArrows, false);
                }
                break;
            case LabelType.Line:
                aArrowBrush.StrokeCurve(new PointF[]{fBasicArea.Location, DicomHelpers.BottomRightF(fBasicArea)}, false);
                break;
            case LabelType.Bitmap:
                // Maps from image space back through the inverted image matrix and then into
                // display space. This gives the on-screen size of one image pixel.
                Matrix aConverted = MatrixExtensions.CopyMatrix(imageMatrix, true);
                if (aConverted.IsInvertible)
                {
                    aConverted.Invert();
                }
                aConverted.Multiply(displayMatrix);
                PointF[] pixels = Points;
                for (int i = 0; i < pixels.Length; i++)
                {
                    PointF p = pixels[i];
                    SizeF pixelSize = MatrixExtensions.TransformSize(aConverted, new SizeF(1f, 1f));
                    // Adds one pixel-sized clip rectangle for each stored point.
                    aArrowBrush.SetClip(new RectangleF(p, pixelSize));
                }
                break;
            case LabelType.Ellipse:
                if (CircleWithPerpendicularBiSector && points != null && points.Length >= 3)
                {
                    PointF fCentre;
                    float radius;
                    // Fits a circle through the first three points and fills its bounding square.
                    // A non-positive radius draws nothing.
                    DicomHelpers.FindCircumcenter(points[0], points[1], points[2], out fCentre, out radius);
                    if (radius > 0f)
                    {
                        aArrowBrush.FillRect(new RectangleF(fCentre.X - radius, fCentre.Y - radius, 2 * radius, 2 * radius));
                    }
                }
                else
                {
                    aArrowBrush.FillRect(fBasicArea);
                }
                break;
            case LabelType.Rectangle:
            case LabelType.Image:
                aArrowBrush.SetClip(fBasicArea);
                break;
            case LabelType.Arc: {
                    if (points == null || points.Length < 2)
                    {
                        break;
                    }
                    PointF rotCenter = DicomHelpers.GetCenter(fBasicArea);
                    float rotStart = (float)Math.Atan2(points[0].Y - rotCenter.Y, points[0].X - rotCenter.X);
                    float rotEnd = (float)Math.Atan2(points[1].Y - rotCenter.Y, points[1].X - rotCenter.X);
                    // Turns the end angle into a sweep in [0, 2π). Adding 10π keeps the operand
                    // positive before the modulo. For start 3π/4 and end -3π/4: -1.5π + 10π =
                    // 8.5π, which mod 2π gives 0.5π.
                    rotEnd = (float)((rotEnd - rotStart + 10 * Math.PI) % (2 * Math.PI));
                    aArrowBrush.DrawRoundedRect(fBasicArea, rotStart, rotEnd);
                    break;
                }
            case LabelType.Arrow:
                PointF[] arrowPoints = ComputeArrowPoints(fBasicArea);
                if (arrowPoints.Length > 1)
                {
                    aArrowBrush.StrokeCurve(arrowPoints, false);
                }
                break;
            }

            aArrowBrush.Flush();
            return aArrowBrush;
        }

        private void ApplyPointsToShape(IGraphicsTarget target, PointF[] points)
        {
            // Drops a closing point that repeats the first one. Array.Resize swaps in a new local
            // array, so the caller's array is left unchanged.
            if (LabelType == LabelType.Polygon && points.Length > 1 && points[0] == points[Points.Length - 1])
            {
                Array.Resize(ref points, points.Length - 1);
            }
            // Interpolated shapes pass a 0.25 tension to the target. Otherwise the curve is closed
            // only for polygons.
            if (IsInterpolated) {
                if (LabelType == LabelType.Polygon) {
                    target.StrokePolyline(points, 0.25f);
                }
                else {
                    target.FillPolygon(points, 0.25f);
                }
            }
            else {
                target.StrokeCurve(points, LabelType == LabelType.Polygon);
            }
        }


        private PointF[] ComputeArrowPoints(RectangleF bounds)
		{
			const double baseAngle = 0.5;

			PointF[] source = new PointF[6];
			// The tail is at (Right, Bottom) and the tip at (Left, Top). The path runs tail, barb
			// midpoint, barb, tip, other barb, midpoint.
			source[0] = new PointF(bounds.Right, bounds.Bottom);
			// decide on the arrows bounds
			
			float x1 = bounds.Left;
			float y1 = bounds.Top;
			float x2 = bounds.Right;
			float y2 = bounds.Bottom;
			double angleRadian = baseAngle;

			float lineLen = (float)Math.Sqrt((x1 - x2) * (x1 - x2) +  (y1 - y2) * (y1 - y2));

            // A zero-length arrow yields no points, and CreateShape then skips stroking.
            if (lineLen == 0.0) {
                return new PointF[0];
            }

			float arrowLen = (float)ComputeArrowHeadLength(bounds);

			source[1] = new PointF( x1 - (x1 - x2) * (float)arrowLen / (float)lineLen,y1 - (y1 - y2) * (float)arrowLen / (float)lineLen);
			// Rotates the tail-to-tip vector by ±0.5 radian, scales it to arrowLen and steps back
			// from the tip. For bounds (0,0)-(100,0) with arrowLen 10, the barbs fall at about
			// (8.78, ±4.79).
			float xOffset = (float)(bounds.Left - ((x1 - x2 )* Math.Cos(angleRadian) - (y1 - y2) * Math.Sin(angleRadian)) * arrowLen / lineLen);
			float yOffset = (float)(bounds.Top - ((y1 - y2) * Math.Cos(angleRadian) + (x1 - x2) * Math.Sin(angleRadian)) * arrowLen / lineLen);
			source[2] = new PointF(xOffset, yOffset);
			source[3] = new PointF(x1,y1);

			xOffset = (float)(bounds.Left - ((x1 - x2 )* Math.Cos(-angleRadian) - (y1 - y2) * Math.Sin(-angleRadian)) * arrowLen/lineLen);
			yOffset =  (float)(bounds.Top - ((y1 - y2) * Math.Cos(-angleRadian) + (x1 - x2) * Math.Sin(-angleRadian)) * arrowLen/lineLen);
			source[4] = new PointF(xOffset, yOffset);
			// Replaces the on-shaft point with the midpoint of the barbs, here (8.78, 0).
			source[1] = new PointF((source[2].X + source[4].X)/2, (source[2].Y + source[4].Y)/2);
			source[5] = source[1];

			return source;
		}

		private double ComputeArrowHeadLength(RectangleF bounds)
		{
			float x1 = bounds.Left;
			float y1 = bounds.Top;
			float x2 = bounds.Right;
			float y2 = bounds.Bottom;
			double lineLen = Math.Sqrt((x1 - x2)*(x1 - x2) + (y1 - y2)*(y1 - y2));
			// At least four pen widths, otherwise the smaller of MinArrowSize and a quarter of the
			// diagonal. With pen 2 and MinArrowSize 20: diagonal 100 gives 20, and diagonal 40
			// gives 10.
			return Math.Max(GraphicsExtensions.PenWidth(Pen)*4d, Math.Min(MinArrowSize,lineLen/4d));
		}

		#endregion

		#region modify

		/// <summary>
		/// Add a point to a polygon or polyline label
		/// </summary>		
		public void AddPoint(float X, float Y)
		{
			AddPoint(new PointF(X, Y));
		}

		/// <summary>
		/// Add a point to a polygon or polyline label
		/// </summary>		
		public void AddPoint(PointF point)
		{
			// A null point list counts as empty. Each call copies the whole array into one a slot
			// longer.
			if (Points == null)
			{
				Points = new PointF[0];
			}
			PointF[] newPoints = new PointF[Points.Length+1];
			Points.CopyTo(newPoints, 0);
			newPoints[newPoints.Length-1] = point;
			Points = newPoints;
		}
		#endregion

		#region private classes

		private static float CosDegrees(float degrees) { return  (float) Math.Cos(DicomHelpers.DegreesToRadians(degrees)); }

		private static float SinDegrees(float degrees) { return (float) Math.Sin(DicomHelpers.DegreesToRadians(degrees));  }

		private static RectangleF GetInfiniteBounds()
		{
			// Spans -1,000,000 to 1,000,000 on both axes.
			return new RectangleF(-1000000,-1000000, 2000000, 2000000);
		}


        private PointF PlaneToImagePoint(PointF point, Size size, DicomImage image, Plane3D plane)
        {
            // Lifts the plane point to a 3D world position, then projects it into image
            // coordinates for the given size.
            Point3D fPos3D = plane.To3D(point);
            return image.WorldToImage(fPos3D, size, 0);
        }

        #endregion

        public TextRenderingHint TextLabelRendering
        {
            get
            {
                return textRenderingHint;
            }

            set
            {
                textRenderingHint = value;
            }
        }

		/// <summary>
		/// Adust the label's size or position
		/// </summary>
		/// <param name="Where">Indicates which edge or corner of the label should be adjusted</param>
		/// <param name="Offset">The amount by which the edge or corner should be adjusted</param>
		/// <param name="Viewer">The viewer that contains the image on which the label sits</param>
		/// <param name="Index">The index of the image on which the label sits</param>
		/// <remarks>
        /// Used for interactively resizing and moving labels. For example, the user drags
        /// the bottom right corner of a rectangle to resize it.
		/// </remarks>
		public void Adjust(ContentAlignment Where, SizeF Offset, DicomViewer Viewer, int Index)
		{
			Enums.ScaleMode scale = ScaleMode;
			// Edits are made in output scale. The caller's mode is saved and restored at the end.
			Rescale(Viewer, Index, Enums.ScaleMode.doLabelScaleOutput);

			Matrix matrix = new Matrix();

			// When the bounding box is the area, edits start from the combined bounds of Area and
			// Points.
			RectangleF world = IsBoundingBoxArea() ? GetBounds(Area, Points) : Area;

			if (Where == ContentAlignment.MiddleCenter)
			{
				// A move translates both the area and, through the matrix, the points.
				matrix.Translate(Offset.Width, Offset.Height);
				m_Area.Offset(Offset.Width, Offset.Height);
			}
			else
			{
				SizeF c1 = DicomHelpers.GetAlignmentFactors(Where);
				// Expresses the drag offset as a vector of the same length relative to the label's
				// rotation. With Angle 0 this gives xOffset = -Offset.Width and yOffset =
				// Offset.Height.
				float angle = 90f - Angle + DicomHelpers.RadiansToDegrees(Math.Atan2(Offset.Width, Offset.Height));
				float xOffset = (DicomHelpers.Diagonal(Offset) * CosDegrees(angle));
				float yOffset = (DicomHelpers.Diagonal(Offset) * SinDegrees(angle));
				RectangleF area = world;
				// A factor of 0.5 (2·0.5−1 = 0) leaves that axis unchanged. Factors 0 and 1 grow
				// it in opposite directions.
				area.Width += xOffset * (2 * c1.Width - 1);
				area.Height += yOffset * (2 * c1.Height - 1);
				// If Log2Int returns the bit position, this picks the opposite anchor from the
				// ContentAlignment bit values: TopLeft (1) becomes BottomRight (1024), and
				// MiddleLeft (16) becomes MiddleRight (64).
				ContentAlignment contentAlignment = (ContentAlignment) (1 << (10 - DicomHelpers.Log2Int((int) Where)));
				PointF point3 = DicomHelpers.RotatePoint(DicomHelpers.GetAlignedPoint(world, contentAlignment), DicomHelpers.GetCenter(world), -Angle);
				PointF point4 = DicomHelpers.RotatePoint(DicomHelpers.GetAlignedPoint(area, contentAlignment), DicomHelpers.GetCenter(area), -Angle);
				// Shifts the new area so the opposite anchor, rotated about each rectangle's own
				// centre, stays fixed on screen.
				area.Offset(PointF.Subtract(point3, new SizeF(point4)));

				// Keeps the size from collapsing so the rectangle-to-parallelogram matrix stays
				// invertible. Tiny negative sizes also become +0.01.
				if (Math.Abs(area.Width) < 0.01)
				{
					area.Width = 0.01f;
				}
				if (Math.Abs(area.Height) < 0.01)
				{
					area.Height = 0.01f;
				}

				// The GDI+ constructor maps the old rectangle onto the new one through its
				// upper-left, upper-right and lower-left corners.
				matrix = new Matrix(world, new PointF[]{
															  area.Location, new PointF(area.X + area.Width, area.Y), 
															  new PointF(area.X, area.Y + area.Height)});
				Area = area;
			}

			if (m_Points != null)
			{
				// Applies the same move or resize to the stored points in place.
				matrix.TransformPoints(m_Points);
			}
			Rescale(Viewer, Index, scale);
		}
		/// <summary>
		/// Transforms the label bounds. Used for rotating labels 
		/// </summary>
		/// <remarks>
		/// This method is used when labels are rotated
		/// </remarks>
		/// <param name="Matrix">The transform</param>
		public void Transform(Matrix Matrix)
		{
            MatrixPointTransformer transformer = new MatrixPointTransformer();
            transformer.matrix = Matrix;
            // ApplyTransform receives Transform2 from a transformer that holds the given matrix.
            ApplyTransform(new Func<PointF, PointF>(transformer.Transform2));
        }
	}
}
