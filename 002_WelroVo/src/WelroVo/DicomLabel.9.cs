/*
 * Turns a label's rectangle or point list into the points that draw it: a two-point line, a copy
 * of the polyline, an arrow with two head points, ruler ticks, or the line where two image planes
 * cross, projected to the screen. It also clips a segment to a rectangle, gets a label's first two
 * points in viewer coordinates, and picks a transform matrix by scale mode. Pens, brushes and the
 * string format go through serializable wrappers, which are filled on serializing and read back on
 * deserializing.
 */
using System;
using System.Runtime.Serialization;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Media.Media3D;
using WelroVo.Enums;
using System.Linq;

namespace WelroVo
{
	#region ---DicomLabel class---
	public partial class DicomLabel
	{
		#region ---Private---
		#region ---Private methods---
		/// <summary>
		/// Returns how many points are usable. points stays null when a ruler has no image or a bad
		/// tick spacing, or when a reference line cannot be formed. A zero-length arrow returns 0
		/// with only the first two entries set.
		/// </summary>
		private int BuildLabelPoints(RectangleF r, out PointF[] points, DicomImage image, Matrix Geom, Matrix Matrix, Size CellSize, PointF[] pts, float Factor = 1.0f)
		{
			float left, top, right, bottom, h;
			double length;
			double scale;
			int numPoints = 0;
			LabelType lt = this.LabelType;

			points = null;
			switch (lt)
			{
				case LabelType.Line:
					points = new PointF[2];
					points[0] = new PointF(r.Left, r.Top);
					points[1] = new PointF(r.Right, r.Bottom);
					numPoints = 2;
					break;
				case LabelType.PolyLine:
					numPoints = pts.Length;
					points = pts.Clone() as PointF[];
					break;
				case LabelType.Arrow:
				{
					points = new PointF[5];
					points[0] = new PointF(r.Right, r.Bottom);
					points[1] = new PointF(r.Left, r.Top);
					left = r.Left;
					top = r.Top;
					right = r.Right;
					bottom = r.Bottom;
					h = 0.5f;
					length = Math.Sqrt((left - right) * (left - right) + (top - bottom) * (top - bottom));
					if (length == 0d)
						break;
					// Head size is at least four pen widths, otherwise a quarter of the shaft
					// capped at 10. For pen width 1: a length of 100 gives max(4, 10) = 10, and a
					// length of 20 gives max(4, 5) = 5, both times Factor.
					scale = Math.Max(Pen.Width * 4d, Math.Min(10d, length / 4d)) * Factor;
					// Each wing steps scale units from the tip at (Left, Top) back along the
					// shaft, turned by +0.5 and then -0.5 radians. points[4] returns to the tip,
					// so the path runs end, tip, wing, wing, tip.
					points[2] = new PointF((float)(r.Left - ((left - right) * Math.Cos(h) - (top - bottom) * Math.Sin(h)) * scale / length), (float)(r.Top - ((top - bottom) * Math.Cos(h) + (left - right) * Math.Sin(h)) * scale / length));
					points[3] = new PointF((float)(r.Left - ((left - right) * Math.Cos(-h) - (top - bottom) * Math.Sin(-h)) * scale / length), (float)(r.Top - ((top - bottom) * Math.Cos(-h) + (left - right) * Math.Sin(-h)) * scale / length));
					points[4] = points[1];
					numPoints = 5;
					break;
				}
				case LabelType.Ruler:
				{
					if (Geom == null || Matrix == null) throw new DicomException(108);
					if (image == null)
						break;
					int count, majorInterval;
					float spacing, stepX, stepY;
					SizeF tickSize;
					PointF origin;
					string units;
					this.CalculateRulerTicks(out count, out spacing, out majorInterval, out tickSize, out stepX, out stepY, Geom, Matrix, image, CellSize, out origin, out units);
					if (spacing == 0f || float.IsNaN(spacing) || float.IsInfinity(spacing))
						break;
					// The loop runs from 0 through |count| inclusive, so it fills |count|+1
					// triples, which is exactly 3|count|+3 entries.
					numPoints = Math.Abs(count) * 3 + 3;
					points = new PointF[numPoints];
					int direction = count > 0 ? 1 : -1;
					for (int k = 0; k <= Math.Abs(count); k++)
					{
						int step = k * direction;
						// Only multiples of majorInterval get full-size ticks. With count -4 and
						// majorInterval 2, steps -2 and -4 give a remainder of 0 and are full,
						// while -1 and -3 are half-size.
						SizeF tick = step % majorInterval != 0 ? new SizeF(tickSize.Width / 2f, tickSize.Height / 2f) : tickSize;
						points[k * 3] = DicomHelpers.Add(origin, new SizeF(step * stepX, step * stepY));
						points[k * 3 + 1] = DicomHelpers.Add(points[k * 3], tick);
						// Repeating the base point lets one polyline draw the tick out and back
						// before moving on to the next base.
						points[k * 3 + 2] = points[k * 3];
					}
					break;
				}
				case LabelType.ReferenceLine:
				{
					if (image == null || RefImage == null)
						break;
					Plane3D? pl1 = image.ImagePlane(image.Frame);
					Plane3D? pl2 = RefImage.ImagePlane(RefImage.Frame);
					if (!pl1.HasValue || !pl2.HasValue)
						break;
					Line3D? pl12 = Plane3D.PlaneIntersection(pl1.Value, pl2.Value);
					if (!pl12.HasValue)
						break;
					Line3D pl = pl12.Value;
					// The crossing line has no ends, so it is stretched 10000 world units each way
					// from its anchor to reach past the image.
					Point3D pt1 = pl.Anchor + (pl.Direction * 10000d);
					Point3D pt2 = pl.Anchor - (pl.Direction * 10000d);
					numPoints = 2;
					points = new PointF[2] { image.WorldToScreen(pt1, CellSize), image.WorldToScreen(pt2, CellSize) };
					break;
				}
				default:
					numPoints = 0;
					points = new PointF[0];
					break;
			}

			return numPoints;
		}
		private bool IsSpecialOrRuler()
		{
			return this.LabelType == LabelType.Ruler || this.LabelType == LabelType.Special;
		}
		public float ScaledAngle(DicomImage img)
		{
			RectangleF angleBox = MatrixExtensions.TransformRectangleF(img.CreateScrollMatrix(true), this.Area, false);
			// Height is negated so an upward diagonal gives a positive angle: width 10 and height
			// -10 give atan2(10, 10), which is 45 degrees.
			return DicomHelpers.RadiansToDegrees(Math.Atan2(-angleBox.Height, angleBox.Width));
		}
		private bool UsesCellScaleMode()
		{
			return this.ScaleMode == ScaleMode.doLabelScaleCell || this.ScaleMode == ScaleMode.doLabelScaleCell1000;
		}
		/// <summary>
		/// Clips the segment by region codes. Both ends inside is accepted. Both ends sharing an
		/// outside flag is rejected, and then both returned points are the first end. Otherwise the
		/// outside end is moved to the boundary and the test repeats. With a rectangle of 0..10,
		/// (-5,5)-(5,5) becomes (0,5)-(5,5).
		/// </summary>
		private Point[] ClipLine(PointF A_0, PointF A_1, RectangleF A_2)
		{
			Point[] points;
			ClipEdge ref1 = 0, ref2 = 0, outside;
			float p1, p2;
			float p3, p4;
			float x = 0f, y = 0f;
			bool accept = false, done = false;
			p1 = A_0.X; p2 = A_0.Y;
			p3 = A_1.X; p4 = A_1.Y;
			SetEdgeFlags(p1, p2, ref ref1, A_2);
			SetEdgeFlags(p3, p4, ref ref2, A_2);

			while (!done)
			{
				if (ref1 == 0 && ref2 == 0)
				{
					accept = true;
					done = true;
				}
				else if ((ref1 & ref2) != 0)
				{
					done = true;
				}
				else
				{
					outside = ref1 != 0 ? ref1 : ref2;
					// A divisor of zero is not reached here: if both ends have the same Y and one
					// is beyond Top or Bottom, so is the other, and the pair has already been
					// rejected.
					if ((outside & ClipEdge.FourthFlag) != 0) { x = p1 + (p3 - p1) * (A_2.Bottom - p2) / (p4 - p2); y = A_2.Bottom; }
					else if ((outside & ClipEdge.ThirdFlag) != 0) { x = p1 + (p3 - p1) * (A_2.Top - p2) / (p4 - p2); y = A_2.Top; }
					else if ((outside & ClipEdge.SecondFlag) != 0) { y = p2 + (p4 - p2) * (A_2.Right - p1) / (p3 - p1); x = A_2.Right; }
					else if ((outside & ClipEdge.FirstFlag) != 0) { y = p2 + (p4 - p2) * (A_2.Left - p1) / (p3 - p1); x = A_2.Left; }

					if (outside == ref1)
					{
						// Intersections keep their fractions while the ends are coded again; they
						// are cut to whole pixels only for the integer Point output.
						p1 = x; p2 = y;
						SetEdgeFlags(p1, p2, ref ref1, A_2);
					}
					else
					{
						p3 = x; p4 = y;
						SetEdgeFlags(p3, p4, ref ref2, A_2);
					}
				}
			}
			points = new Point[2];
			points[0] = new Point((int)p1, (int)p2);
			if (accept)
				points[1] = new Point((int)p3, (int)p4);
			else
				points[1] = points[0];
			return points;
		}
		private void SetEdgeFlags(float p1, float p2, ref ClipEdge r, RectangleF A_0)
		{
			r = 0;
			// The vertical flag is assigned and the horizontal flag is ORed onto it, so a corner
			// region carries two flags.
			if (p2 > A_0.Bottom) r = ClipEdge.FourthFlag;
			else if (p2 < A_0.Top) r = ClipEdge.ThirdFlag;
			if (p1 > A_0.Right) r = r | ClipEdge.SecondFlag;
			else if (p1 < A_0.Left) r = r | ClipEdge.FirstFlag;
		}
		#endregion
		#region ---Event handlers---
		private void HandleImageChanged(object src, DicomImage img) { Update(); }
		#endregion
		#region ---Serialization---
		[OnSerializing] internal void SaveSerializationState(StreamingContext a) { m_Pen_s = new PenSerialization(Pen); m_SelectPen_s = new PenSerialization(SelectPen); m_Brush_s = new BrushSerialization(Brush); m_TextBrush_s = new BrushSerialization(TextBrush); m_StringFormat_s = new StringFormatSerialization(StringFormat); }
		[OnDeserialized] private void RestoreDrawingObjects(StreamingContext a) { Pen = m_Pen_s.Pen; SelectPen = m_SelectPen_s.Pen; Brush = m_Brush_s.Brush; TextBrush = m_TextBrush_s.Brush; StringFormat = m_StringFormat_s.StringFormat; }
		#endregion
		#endregion
		#region ---Internal---
		#region ---Internal methods---
		internal PointF[] GetScreenPoints(DicomImage A_0, DicomViewer A_1)
		{
			PointF[] points;
			SizeF cellLoc;

			// Geom and Matrix are null here, so a ruler label throws DicomException(108). Without
			// an image, the viewer size stands in for the cell size.
			this.BuildLabelPoints(Area, out points, A_0, null, null, A_0 == null ? A_1.Size : A_0.CellSize(A_1), this.Points);
			cellLoc = A_0 == null ? SizeF.Empty : new SizeF((PointF)A_0.CellLocation(A_1));

			// Only the first two points are returned, each moved by the image cell's offset within
			// the viewer.
			return new PointF[2] { points[0] + cellLoc, points[1] + cellLoc };
		}
		#endregion
		#endregion
		#region ---Public methods---
		public Matrix Matrix(DicomViewer viewer, int index)
		{
			Matrix[] matrix;

			if (index >= 0)
			{
				DicomImage image = viewer.Images[index];
				Matrix matrix1 = image.Matrix(viewer);
				Rectangle roi = viewer.b(index, image);
				matrix = image.CreateTransforms(roi, matrix1);
			}
			else
			{
				matrix = viewer.m();
			}
			// The transform array is indexed by ScaleMode's integer value, so the enum's order
			// must match the array's order.
			return matrix[(int)this.ScaleMode];
		}
		/// <summary>
		/// The flag passed on is true when this label is not in that image's Labels collection.
		/// </summary>
		public void Rescale(DicomViewer Viewer, int Index, ScaleMode NewScaleMode) { Rescale(Viewer, Index, !Viewer.Images[Index].Labels.Contains(this), NewScaleMode); }
		#endregion
	}
	#endregion
}
