using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Media.Media3D;
using System.Runtime.Serialization;

namespace WelroVo {
	public partial class DicomLabel {
		/// <summary>
		/// Builds the outline points for the label's type and returns how many were made; 0 means
		/// nothing to draw. On the early zero returns for Ruler and ReferenceLine, points stays
		/// null, while the default case gives an empty array.
		/// </summary>
		int BuildGraphicPoints(RectangleF area, out PointF[] points, DicomImage image, Matrix transform, Matrix displayTransform, Size size, PointF[] sourcePoints, float scale = 1) {
			points = null;
			Enums.LabelType st = this.LabelType;
			switch(st) {
				case Enums.LabelType.Line: {
					points = new PointF[2];
					points[0] = DicomUtilities.GetLocationF(area);
					points[1] = new PointF(area.Right, area.Bottom);
					return 2;
				}
				case Enums.LabelType.PolyLine: {
					// The copy keeps later edits to the returned array from changing sourcePoints.
					points = sourcePoints.Clone() as PointF[];
					return sourcePoints.Length;
				}
				case Enums.LabelType.Arrow: {
					// Layout is end, tip, first barb, tip-side barb pair closed back at the tip,
					// so a single polyline draws shaft and head.
					points = new PointF[5];
					points[0] = new PointF(area.Right, area.Bottom);
					points[1] = DicomUtilities.GetLocationF(area);

					float ax1 = area.Left;
					float ay1 = area.Top;
					float bx1 = area.Right;
					float by1 = area.Bottom;
					// Half-angle of the head in radians, about 28.6 degrees either side of the
					// shaft.
					double angle = 0.5;
					double distance = Math.Sqrt((ax1 - bx1)*(ax1 - bx1) + (ay1 - by1)*(ay1 - by1));
					if (distance == 0)
						return 0;
					// Head length is the larger of four pen widths and min(10, shaft/4), then
					// scaled; for pen width 1 and a 100-long shaft: max(4, min(10, 25)) = 10, and
					// for a 20-long shaft: max(4, 5) = 5.
					double arrow_length = Math.Max(this.Pen.Width*4, Math.Min(10, distance/4))*scale;
					// Rotates the bottom-right-to-tip direction by +angle, normalises it by
					// distance and steps back from the tip by the head length; the next barb uses
					// -angle.
					float cix = (float)(area.Left - ((ax1 - bx1)*Math.Cos(angle) - (ay1 - by1)*Math.Sin(angle))*arrow_length/distance);
					float ciy = (float)(area.Top - ((ay1 - by1)*Math.Cos(angle) + (ax1 - bx1)*Math.Sin(angle))*arrow_length/distance);
					points[2] = new PointF(cix, ciy);

					cix = (float)(area.Left - ((ax1 - bx1)*Math.Cos(-angle) - (ay1 - by1)*Math.Sin(-angle))*arrow_length/distance);
					ciy = (float)(area.Top - ((ay1 - by1)*Math.Cos(-angle) + (ax1 - bx1)*Math.Sin(-angle))*arrow_length/distance);
					points[3] = new PointF(cix, ciy);
					points[4] = points[1];
					return 5;
				}
				case Enums.LabelType.Ruler: {
					if (transform == null || displayTransform == null)
						throw new DicomException(108);
					if (image == null)
						return 0;
					int tickCount;
					float spacing;
					int majorInterval;
					SizeF tickSize;
					float stepX;
					float stepY;
					PointF origin;
					string text;
					this.ComputeRulerTicks(out tickCount, out spacing, out majorInterval, out tickSize, out stepX, out stepY, transform, displayTransform, image, size, out origin, out text);
					// A zero or non-finite spacing leaves no usable tick step, so nothing is
					// drawn.
					if (spacing == 0 || float.IsNaN(spacing) || float.IsInfinity(spacing))
						return 0;
					// Each tick i = 0..|tickCount| takes three points (base, tip, back to base),
					// so the polyline runs along the axis with spikes; tickCount = -4 gives 15
					// points, stepping 0, -1, ... -4.
					int count = Math.Abs(tickCount)*3 + 3;
					points = new PointF[count];
					int direction = tickCount > 0 ? 1 : -1;
					for (int i = 0; i <= Math.Abs(tickCount); i++) {
						int step = i*direction;
						SizeF tick = tickSize;
						// Ticks off a major interval are drawn at half size.
						if (step%majorInterval != 0)
							tick = new SizeF(tickSize.Width/2, tickSize.Height/2);
						points[i*3] = DicomUtilities.Add(origin, new SizeF(step*stepX, step*stepY));
						points[i*3 + 1] = DicomUtilities.Add(points[i*3], tick);
						points[i*3 + 2] = points[i*3];
					}
					return count;
				}
				case Enums.LabelType.ReferenceLine: {
					if (image == null || RefImage == null)
						return 0;
					// The reference line is where this image's plane meets the reference image's
					// plane; it is stretched 10000 units each way from its anchor and projected to
					// screen.
					Plane3D? ip_a = image.ImagePlane(image.Frame);
					Plane3D? ip_b = RefImage.ImagePlane(RefImage.Frame);
					if (!ip_a.HasValue || !ip_b.HasValue)
						return 0;
					Line3D? int_line = Plane3D.PlaneIntersection(ip_a.Value, ip_b.Value);
					if (!int_line.HasValue)
						return 0;
					Point3D start = int_line.Value.Anchor + int_line.Value.Direction*10000d;
					Point3D end = int_line.Value.Anchor - int_line.Value.Direction*10000d;
					points = new PointF[] { image.WorldToScreen(start, size), image.WorldToScreen(end, size) };
					return 2;
				}
				default: {
					points = new PointF[0];
					return 0;
				}
			}
		}

		bool IsRulerOrSpecial() {
			return (this.LabelType == Enums.LabelType.Ruler ||
				this.LabelType == Enums.LabelType.Special);
		}

		/// <summary>
		/// Screen y grows downward, so Height is negated: a transformed area of width 10 and height
		/// -10 gives atan2(10, 10) = 45 degrees.
		/// </summary>
		public float ScaledAngle(DicomImage img) {
			RectangleF r = global::MatrixExtensions.TransformRectangleF(img.CreateScrollMatrix(true), Area, false);
			return (float)(DicomUtilities.ToDegrees(Math.Atan2(-r.Height, r.Width)));
		}

		bool IsCellScaled() {
			return (this.ScaleMode == Enums.ScaleMode.doLabelScaleCell ||
				this.ScaleMode == Enums.ScaleMode.doLabelScaleCell1000);
		}

		/// <summary>
		/// Outcode line clipping: accept when both ends are inside, reject when both share an
		/// outside side, else move one outside end to the edge it crosses and retest. A rejected
		/// segment returns its first point twice; coordinates are truncated to int.
		/// </summary>
		Point[] ClipSegmentPoints(PointF start, PointF end, RectangleF clip) {
			float x1 = start.X;
			float y1 = start.Y;
			float x2 = end.X;
			float y2 = end.Y;
			RegionFlags st = (RegionFlags)0;
			RegionFlags et = (RegionFlags)0;
			RegionFlags ft = (RegionFlags)0;
			float fx = 0;
			float fy = 0;
			bool visible = false;
			bool done = false;
			Point[] pt = null;
			this.SetRegionFlags(x1, y1, ref st, clip);
			this.SetRegionFlags(x2, y2, ref et, clip);
			while (!done) {
				if (st == 0 && et == 0) {
					visible = true;
					done = true;
					continue;
				}
				if (((int)st & (int)et) != 0) {
					done = true; // no part of line is visible
					continue;
				}
				if (st == 0)
					ft = et;
				else
					ft = st;
				// The chosen end has this bit and the other does not, so the two y (or x) values
				// differ and the division is never by zero.
				if (((int)ft & (int)RegionFlags.Bottom) > 0) {
					fx = x1 + (x2 - x1)*(clip.Bottom - y1)/(y2 - y1);
					fy = clip.Bottom;
				}
				else if (((int)ft & (int)RegionFlags.Top) > 0) {
					fx = x1 + (x2 - x1)*(clip.Top - y1)/(y2 - y1);
					fy = clip.Top;
				}
				else if (((int)ft & (int)RegionFlags.Right) > 0) {
					fy = y1 + (y2 - y1)*(clip.Right - x1)/(x2 - x1);
					fx = clip.Right;
				}
				else if (((int)ft & (int)RegionFlags.Left) > 0) {
					fy = y1 + (y2 - y1)*(clip.Left - x1)/(x2 - x1);
					fx = clip.Left;
				}
				// When both ends are outside, the start is moved first.
				if (ft == st) {
					// The point keeps its fractional position so it lands on the edge; the loop then
					// clips any end still outside.
					x1 = fx;
					y1 = fy;
					this.SetRegionFlags(x1, y1, ref st, clip);
				}
				else {
					x2 = fx;
					y2 = fy;
					this.SetRegionFlags(x2, y2, ref et, clip);
				}
			}
			pt = new Point[2];
			pt[0] = new Point((int)x1, (int)y1);
			if (visible)
				pt[1] = new Point((int)x2, (int)y2);
			else
				pt[1] = pt[0];
			return pt;
		}

		/// <summary>
		/// Bottom and Top are exclusive, as are Right and Left; a point exactly on an edge counts
		/// as inside.
		/// </summary>
		void SetRegionFlags(float x, float y, ref RegionFlags flags, RectangleF clip) {
			flags = 0;
			if (y > clip.Bottom)
				flags |= RegionFlags.Bottom;
			else if (y < clip.Top)
				flags |= RegionFlags.Top;
			if (x > clip.Right)
				flags |= RegionFlags.Right;
			else if (x < clip.Left)
				flags |= RegionFlags.Left;
		}

		/// <summary>
		/// Directions 0 to 7 step clockwise on screen from up-left (y grows downward); any other
		/// value gives (0, 0).
		/// </summary>
		void GetDirectionOffsets(int direction, out int dx, out int dy) {
			dx = dy = 0;
			switch (direction) {
				case 0: {
					dx = -1;
					dy = -1;
					return;
				}
				case 1: {
					dx = 0;
					dy = -1;
					return;
				}
				case 2: {
					dx = 1;
					dy = -1;
					return;
				}
				case 3: {
					dx = 1;
					dy = 0;
					return;
				}
				case 4: {
					dx = 1;
					dy = 1;
					return;
				}
				case 5: {
					dx = 0;
					dy = 1;
					return;
				}
				case 6: {
					dx = -1;
					dy = 1;
					return;
				}
				case 7: {
					dx = -1;
					dy = 0;
					return;
				}
				default: {
					return;
				}
			}
		}

		/// <summary>
		/// Any image change rebuilds the label, whichever image is passed.
		/// </summary>
		void OnImageChanged(object sender, DicomImage image) {
			Update();
		}

		[OnSerializing]
		internal void BeforeSerialize(StreamingContext context) {
			penSerialized = new PenSerialization(Pen);
			m_SelectPen_s = new PenSerialization(SelectPen);
			m_Brush_s = new BrushSerialization(Brush);
			m_TextBrush_s = new BrushSerialization(TextBrush);
			m_StringFormat_s = new StringFormatSerialization(StringFormat);
		}

		[OnDeserialized]
		void RestoreGraphics(StreamingContext context) {
			Pen = penSerialized.Pen;
			SelectPen = m_SelectPen_s.Pen;
			Brush = m_Brush_s.Brush;
			TextBrush = m_TextBrush_s.Brush;
			StringFormat = m_StringFormat_s.StringFormat;
		}

		/// <summary>
		/// The ScaleMode value indexes the transform array, so its numeric order must match the
		/// order of the transforms returned; a negative index takes the viewer-level set instead of
		/// one image's.
		/// </summary>
		public Matrix Matrix(DicomViewer viewer, int index) {
			Matrix[] mx = null;
			if (index >= 0) {
				DicomImage img = viewer.Images[index];
				Matrix mm = img.Matrix(viewer);
				Rectangle rcVis = viewer.b(index, img);
				mx = img.CreateTransforms(rcVis, mm);
			}
			else {
				mx = viewer.m();
			}
			return mx[(int)this.ScaleMode];
		}
	}
}
