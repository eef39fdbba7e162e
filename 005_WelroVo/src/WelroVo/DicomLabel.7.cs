/*
 * Hit-tests a label against a point, classifies label types into shape families, and returns the
 * lowest or highest sampled pixel value inside a region of interest. HitTest lays the label out
 * for the image, then uses the matrix for the label's effective scale mode. Linear shapes other
 * than rulers are tested by their distance to each segment. Every other shape is tested for
 * containment in a region. ROIMin and ROIMax share one pixel-sampling call and differ only in the
 * final aggregate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using WelroVo.Enums;

namespace WelroVo
{
	/// <summary>
	/// A 2D Label or ROI (Region Of Interest).
	/// </summary>
	public partial class DicomLabel
	{
		#region METHODS

		internal bool HitTest(PointF point, DicomImage image, DicomViewer viewer,
			System.Drawing.Drawing2D.Matrix[] matrices, TransformedRect layout, Rectangle area)
		{
			RectangleF bounds;
			PointF[] geometry;
			float angle;
			// Without a layout for this image and area there is nothing to hit, so the test fails.
			if (!TryGetLayout(image, area.Size, out bounds, out geometry, out angle))
			{
				return false;
			}
			bool result = false;
			int margin = viewer.HitMargin;
			System.Drawing.Drawing2D.Matrix transform =
				MatrixExtensions.CloneMatrix(matrices[(int)EffectiveScaleMode()], true);
			// Rulers are linear but deliberately fall through to the region test below.
			if (IsLinear() && LabelType != WelroVo.Enums.LabelType.Ruler)
			{
				transform.RotateAt(angle, PointRotator.Center(bounds));
				Size cellSize = image != null ? image.CellSize(viewer) : viewer.Size;
				PointF[] points;
				int count = BuildGeometry(bounds, out points, image, null, null, cellSize,
					geometry, 1f);
				PointRotator.TransformPoints(transform, points);
				// Stops at the first segment that hits. Zero-length segments are skipped because
				// their squared length would make the projection divide by zero.
				for (int i = 0; i < count - 1 && !result; i++)
				{
					PointF start = points[i];
					PointF end = points[i + 1];
					if (start == end)
					{
						continue;
					}
					float dx = end.X - start.X;
					float dy = end.Y - start.Y;
					// Projects the point onto the infinite line through the segment. For the
					// segment (0,0)-(10,0) and the point (5,3), t is 0.5, the nearest point is
					// (5,0) and the squared distance is 9. With a margin of 4, 9 <= 16 and the box
					// check passes, so it is a hit.
					float t = ((point.X - start.X) * dx + (point.Y - start.Y) * dy) /
						(dx * dx + dy * dy);
					float nearestX = start.X + t * dx;
					float nearestY = start.Y + t * dy;
					float distance = (nearestX - point.X) * (nearestX - point.X) +
						(nearestY - point.Y) * (nearestY - point.Y);
					// t is not clamped to the segment. The bounding box widened by the margin
					// keeps hits from extending far beyond the endpoints.
					result = distance <= margin * margin &&
						point.X > Math.Min(start.X, end.X) - margin &&
						point.Y > Math.Min(start.Y, end.Y) - margin &&
						point.X < Math.Max(start.X, end.X) + margin &&
						point.Y < Math.Max(start.Y, end.Y) + margin;
				}
				return result;
			}

			Region region;
			RectangleF regionBounds = bounds;
			// Text-like labels are tested against their laid-out text rectangle with no rotation
			// and an identity transform.
			if (IsFormatted())
			{
				regionBounds = layout.GetLayoutRect();
				angle = 0f;
				transform = new System.Drawing.Drawing2D.Matrix();
				region = new Region(PointRotator.CreatePath(regionBounds));
			}
			else
			{
				BuildRegion(out region, out regionBounds, bounds, geometry);
			}
			region.Transform(transform);
			regionBounds = MatrixExtensions.TransformRectangleF(transform, regionBounds, true);
			PointF centre = PointRotator.Center(regionBounds);
			if (LabelType != WelroVo.Enums.LabelType.PolyLine &&
				LabelType != WelroVo.Enums.LabelType.Polygon)
			{
				// Moves the point up to the margin toward the centre on each axis, never past it,
				// so clicks just outside the edge still count. With the centre at (50,50), the
				// point (60,40) and a margin of 4, the point becomes (56,44).
				if (point.X > centre.X)
				{
					point.X = Math.Max(centre.X, point.X - margin);
				}
				if (point.X < centre.X)
				{
					point.X = Math.Min(centre.X, point.X + margin);
				}
				if (point.Y > centre.Y)
				{
					point.Y = Math.Max(centre.Y, point.Y - margin);
				}
				if (point.Y < centre.Y)
				{
					point.Y = Math.Min(centre.Y, point.Y + margin);
				}
			}
			// The rotation angle is passed as its cosine and sine.
			result = IsPointInRegion(region, point, centre,
				Math.Cos(PointRotator.ToRadians(angle)), Math.Sin(PointRotator.ToRadians(angle)));
			return result;
		}

		private void DrawHandles(LabelState A_0, GraphicsPath2 A_1)
		{
			System.Drawing.Pen pen = System.Drawing.Pens.White;
			System.Drawing.PointF[] points = A_1.GetPoints();
			for (int i = 0; i < points.Length; i++)
			{
				System.Drawing.PointF point = points[i];
				// Draws a white cross 12 units wide at each path point.
				A_0.DrawLine(pen, point.X - 6f, point.Y, point.X + 6f, point.Y);
				A_0.DrawLine(pen, point.X, point.Y - 6f, point.X, point.Y + 6f);
			}
		}

		private void AddPointMarker(System.Drawing.Drawing2D.GraphicsPath A_0, float A_1,
			float A_2)
		{
			int num = 3;
			// Two nested squares, 6 and 4 units wide, centred on the point.
			A_0.AddRectangle(System.Drawing.RectangleF.FromLTRB(A_1 - num, A_2 - num, A_1 +
				num, A_2 + num));
			A_0.AddRectangle(System.Drawing.RectangleF.FromLTRB(A_1 - num + 1f, A_2 - num +
				1f, A_1 + num - 1f, A_2 + num - 1f));
		}

		private bool IsBoxShape()
		{
			return LabelType == WelroVo.Enums.LabelType.Ellipse || IsFormatted() ||
				LabelType == WelroVo.Enums.LabelType.Rectangle || LabelType ==
				WelroVo.Enums.LabelType.Arc;
		}

		private bool IsPolyShape()
		{
			return LabelType == WelroVo.Enums.LabelType.Polygon || LabelType ==
				WelroVo.Enums.LabelType.PolyLine;
		}

		private bool UsesPolygonArea()
		{
			// Polygons and polylines use the extent of their points as the area unless the
			// registry word is set to non-zero.
			return IsPolyShape() && DicomGlobal.GetRegWord("PolygonBoundingBoxIsArea", 0) == 0;
		}

		private RectangleF GetBounds(RectangleF A_0, PointF[] A_1)
		{
			// An empty or null point list gives RectangleF.Empty.
			return !UsesPolygonArea() ? A_0 : A_1 != null && A_1.Any() ?
				RectangleF.FromLTRB(A_1.Min(p => p.X), A_1.Min(p => p.Y),
					A_1.Max(p => p.X), A_1.Max(p => p.Y)) : RectangleF.Empty;
		}

		private bool IsLinear()
		{
			return LabelType == WelroVo.Enums.LabelType.Line ||
				LabelType == WelroVo.Enums.LabelType.ReferenceLine ||
				LabelType == WelroVo.Enums.LabelType.Arrow ||
				LabelType == WelroVo.Enums.LabelType.Ruler ||
				LabelType == WelroVo.Enums.LabelType.PolyLine ||
				LabelType == WelroVo.Enums.LabelType.Arc;
		}

		public double ROIMin(DicomImage Image, bool Scale)
		{
			List<float> list;
			int i;
			List<PointF> list2;
			CheckScaleMode();
			float num = 1f;
			// Linear and text labels have no area, so 0 is returned. Zero is also returned when no
			// pixels are sampled, which cannot be told apart from a real zero value.
			if (IsLinear() || IsFormatted())
			{
				return 0.0;
			}
			SampleRegionPixels(out list, out i, true, Scale, out list2, false, Image, ref num);
			if (list.Count == 0)
			{
				return 0.0;
			}
			return list.Min();
		}

		public double ROIMax(DicomImage Image, bool Scale)
		{
			List<float> list;
			int i;
			List<PointF> list2;
			CheckScaleMode();
			float num = 1f;
			if (IsLinear() || IsFormatted())
			{
				return 0.0;
			}
			SampleRegionPixels(out list, out i, true, Scale, out list2, false, Image, ref num);
			if (list.Count == 0)
			{
				return 0.0;
			}
			return list.Max();
		}

		internal bool IsFormatted()
		{
			return LabelType == WelroVo.Enums.LabelType.Text ||
				LabelType == WelroVo.Enums.LabelType.Formatted ||
				LabelType == WelroVo.Enums.LabelType.Special;
		}
		#endregion //METHODS
	}
}
