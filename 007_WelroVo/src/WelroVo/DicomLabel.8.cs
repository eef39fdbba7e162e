using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace WelroVo
{
	public partial class DicomLabel
	{
		/// <summary>
		/// Determines whether the given screen location hits this label.
		/// Line-like labels are tested segment by segment within the viewer's hit margin;
		/// all other labels are tested against their region, with the point moved towards
		/// the region centre by the hit margin.
		/// </summary>
		/// <param name="point">Screen location in absolute pixel coordinates</param>
		/// <param name="image">The source image.</param>
		/// <param name="viewer">The target viewer.</param>
		/// <param name="imageMatrices">The translation matrices.</param>
		/// <param name="annotationBase">The transformed bounds of the annotation.</param>
		/// <param name="viewerPixelSize">The visible drawing area.</param>
		/// <returns></returns>
		internal bool HitTest(PointF point, DicomImage image, DicomViewer viewer, Matrix[] imageMatrices, TransformedBounds annotationBase, Rectangle viewerPixelSize)
		{
			RectangleF labelRect;
			PointF[] labelPoints;
			float angle;
			if (!TryGetLayout(image, viewerPixelSize.Size, out labelRect, out labelPoints, out angle))
			{
				return false;
			}

			bool flag = false;
			int hm = viewer.HitMargin;
			Matrix matrix = MatrixExtensions.CloneMatrix(imageMatrices[(int)GetEffectiveScaleMode()], true);

			// Rulers are linear but are tested against their region below, not segment by segment.
			if (IsLinear() && LabelType != WelroVo.Enums.LabelType.Ruler)
			{
				matrix.RotateAt(angle, GeometryHelper.GetCenter(labelRect));
				Size cellSize = image != null ? image.CellSize(viewer) : viewer.Size;
				PointF[] array;
				int count = BuildGraphicPoints(labelRect, out array, image, null, null, cellSize, labelPoints, 1f);
				GeometryHelper.TransformPoints(matrix, array);

				// The loop stops at the first hit, and only the first count entries of array are
				// treated as graphic points.
				for (int num2 = 0; num2 < count - 1 && !flag; num2++)
				{
					PointF pt1 = array[num2];
					PointF pt2 = array[num2 + 1];
					// Coincident endpoints are skipped because a zero-length segment would make
					// the projection denominator zero.
					if (pt1 == pt2)
					{
						continue;
					}

					// squared distance from the point to its projection on the segment
					float t = ((point.X - pt1.X) * (pt2.X - pt1.X) + (point.Y - pt1.Y) * (pt2.Y - pt1.Y)) / ((pt2.X - pt1.X) * (pt2.X - pt1.X) + (pt2.Y - pt1.Y) * (pt2.Y - pt1.Y));
					// t is the projection parameter along the segment: 0 at pt1 and 1 at pt2. For
					// example, pt1 (0,0), pt2 (10,0) and point (4,3) give t = 0.4, projection
					// (4,0) and a squared distance of 9, which is a hit when hm is 3 or more.
					float projX = pt1.X + t * (pt2.X - pt1.X);
					float projY = pt1.Y + t * (pt2.Y - pt1.Y);
					float distanceToPl = (projX - point.X) * (projX - point.X) + (projY - point.Y) * (projY - point.Y);

					// The distance is measured to the infinite line through the segment, so the
					// box check, widened by hm on every side, limits hits to the segment's extent.
					// Squared values are compared so that no square root is needed.
					flag |= distanceToPl <= hm * hm
						&& point.X > Math.Min(pt1.X, pt2.X) - hm
						&& point.Y > Math.Min(pt1.Y, pt2.Y) - hm
						&& point.X < Math.Max(pt1.X, pt2.X) + hm
						&& point.Y < Math.Max(pt1.Y, pt2.Y) + hm;
				}
				return flag;
			}

			Region region;
			RectangleF rect;
			if (IsTextLabel())
			{
				// Text bounds come already transformed, so the identity matrix and zero angle keep
				// them from being transformed a second time.
				rect = annotationBase.GetTransformedBounds();
				angle = 0f;
				matrix = new Matrix();
				region = new Region(GeometryHelper.Normalize(rect));
			}
			else
			{
				BuildLabelRegion(out region, out rect, labelRect, labelPoints);
			}

			region.Transform(matrix);
			rect = MatrixExtensions.TransformRectangleF(matrix, rect, true);
			PointF center = GeometryHelper.GetCenter(rect);

			// Polylines and polygons are tested without the margin shift.
			if (LabelType != WelroVo.Enums.LabelType.PolyLine && LabelType != WelroVo.Enums.LabelType.Polygon)
			{
				// move the point towards the centre by the hit margin
				if (point.X > center.X)
				{
					// The point moves by at most hm and never past the centre. For example, a
					// centre X of 100, a point X of 102 and an hm of 5 give 100.
					point.X = Math.Max(center.X, point.X - hm);
				}
				if (point.X < center.X)
				{
					point.X = Math.Min(center.X, point.X + hm);
				}
				if (point.Y > center.Y)
				{
					point.Y = Math.Max(center.Y, point.Y - hm);
				}
				if (point.Y < center.Y)
				{
					point.Y = Math.Min(center.Y, point.Y + hm);
				}
			}

			// The label angle is passed as its cosine and sine, in radians.
			return IsPointVisibleInRegion(region, point, center, Math.Cos(GeometryHelper.DegreesToRadians(angle)), Math.Sin(GeometryHelper.DegreesToRadians(angle)));
		}

		/// <summary>
		/// Returns true for text, formatted and special labels.
		/// </summary>
		/// <returns></returns>
		internal bool IsTextLabel()
		{
			if (LabelType == WelroVo.Enums.LabelType.Formatted)
			{
				return true;
			}
			if (LabelType == WelroVo.Enums.LabelType.Text)
			{
				return true;
			}
			return LabelType == WelroVo.Enums.LabelType.Special;
		}

		/// <summary>
		/// Draws a small white cross at each point of the canvas.
		/// </summary>
		/// <param name="surface"></param>
		/// <param name="canvas"></param>
		private void DrawHandles(RenderSurface surface, IGraphicsCanvas canvas)
		{
			Pen pen = Pens.White;
			PointF[] points = canvas.GetPoints();
			for (int i = 0; i < points.Length; i++)
			{
				PointF point = points[i];
				// Each arm reaches 6 units either side of the point, so the cross is 12 units
				// wide.
				surface.DrawLine(pen, point.X - 6f, point.Y, point.X + 6f, point.Y);
				surface.DrawLine(pen, point.X, point.Y - 6f, point.X, point.Y + 6f);
			}
		}

		/// <summary>
		/// Adds a square handle marker, centred on the given position, to the path.
		/// </summary>
		/// <param name="path"></param>
		/// <param name="x"></param>
		/// <param name="y"></param>
		private void AddHandleMarker(GraphicsPath path, float x, float y)
		{
			int size = 3;
			// Two nested squares, 6 and 4 units wide, are added. Under the path's default
			// alternate fill mode, this fills only the one-unit ring between them.
			path.AddRectangle(RectangleF.FromLTRB(x - size, y - size, x + size, y + size));
			path.AddRectangle(RectangleF.FromLTRB(x - size + 1f, y - size + 1f, x + size - 1f, y + size - 1f));
		}

		/// <summary>
		/// Returns true for text labels, ellipses, arcs and rectangles.
		/// </summary>
		/// <returns></returns>
		private bool IsShape()
		{
			if (IsTextLabel())
			{
				return true;
			}
			if (LabelType == WelroVo.Enums.LabelType.Ellipse)
			{
				return true;
			}
			if (LabelType == WelroVo.Enums.LabelType.Arc)
			{
				return true;
			}
			return LabelType == WelroVo.Enums.LabelType.Rectangle;
		}

		/// <summary>
		/// Returns true for polygons and polylines.
		/// </summary>
		/// <returns></returns>
		private bool IsPolyLineOrPolygon()
		{
			if (LabelType != WelroVo.Enums.LabelType.Polygon)
			{
				return LabelType == WelroVo.Enums.LabelType.PolyLine;
			}
			return true;
		}

		/// <summary>
		/// Returns true for polygons and polylines unless the "PolygonBoundingBoxIsArea" registry setting is set.
		/// </summary>
		/// <returns></returns>
		private bool UsesBoundingBoxArea()
		{
			if (IsPolyLineOrPolygon())
			{
				// When the setting is absent the default is 0, so polygons and polylines use the
				// bounding box of their points.
				return DicomGlobal.GetRegWord("PolygonBoundingBoxIsArea", 0) == 0;
			}
			return false;
		}

		/// <summary>
		/// Returns the given rectangle, or the bounding box of the points where the label uses it.
		/// </summary>
		/// <param name="A_0"></param>
		/// <param name="A_1"></param>
		/// <returns></returns>
		private RectangleF GetBounds(RectangleF rect, PointF[] points)
		{
			if (!UsesBoundingBoxArea())
			{
				return rect;
			}
			// An empty or null points array yields an empty rectangle rather than letting Min
			// or Max throw on an empty sequence.
			if (points == null || !points.Any())
			{
				return RectangleF.Empty;
			}
			return RectangleF.FromLTRB(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
		}

		/// <summary>
		/// Returns true for lines, arrows, rulers, polylines, arcs and reference lines.
		/// </summary>
		/// <returns></returns>
		private bool IsLinear()
		{
			if (LabelType == WelroVo.Enums.LabelType.Line)
			{
				return true;
			}
			if (LabelType == WelroVo.Enums.LabelType.Arrow)
			{
				return true;
			}
			if (LabelType == WelroVo.Enums.LabelType.Ruler)
			{
				return true;
			}
			if (LabelType == WelroVo.Enums.LabelType.PolyLine)
			{
				return true;
			}
			if (LabelType == WelroVo.Enums.LabelType.Arc)
			{
				return true;
			}
			return LabelType == WelroVo.Enums.LabelType.ReferenceLine;
		}
	}
}
