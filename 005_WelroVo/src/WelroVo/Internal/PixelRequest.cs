/*
 * Describes a pixel request as an area in unit image coordinates plus zoom, frame, component count
 * and request mode, and carries a ManualResetEvent that starts unsignalled. Covers compares two
 * requests, and GetScaledSize and GetRegion turn the unit values into pixels for a data set.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using WelroVo.Enums;

namespace WelroVo.Internal {
	public class PixelRequest {
		internal static RectangleF UnitArea = new RectangleF(0, 0, 1, 1);
		internal ArrayFactory.ErrorRecord Tiles;
		private RectangleF area;
		private float zoom;
		private int components;
		private int frame;
		private RequestType synchronous;
		private readonly ManualResetEvent requestEvent = new ManualResetEvent(false);

		public PixelRequest(RectangleF Area, float Zoom, RequestType Sync, int Frame, int Components) {
			this.Area = Area;
			this.Zoom = Zoom;
			this.Frame = Frame;
			this.Components = Components;
			Synchronous = Sync;
		}

		internal float Zoom {
			get {
				return zoom;
			}
			set {
				zoom = value;
			}
		}

		internal RectangleF Area {
			get {
				return area;
			}
			set {
				// RectangleF.Intersect yields Empty when the value lies wholly outside the unit
				// square.
				area = RectangleF.Intersect(value, UnitArea);
			}
		}

		internal int Components {
			get {
				return components;
			}
			set {
				components = value;
			}
		}
		
		internal int Frame {
			get {
				return frame;
			}
			set {
				frame = value;
			}
		}

		internal RequestType Synchronous {
			get {
				return synchronous;
			}
			set {
				synchronous = value;
			}
		}

		internal ManualResetEvent Event {
			get {
				return requestEvent;
			}
		}
		internal int Level {
			get {
				return ArrayFactory.GetLevel(Zoom);
			}
		}
		
		public override string ToString() {
			return string.Format("{0}/{1}/{2}/{3}/{4}", Area, Zoom, Synchronous, Frame, Components);
		}

		/// <summary>
		/// True only when this area contains the other's, there are at least as many components,
		/// the frame is the same and the zoom is no smaller.
		/// </summary>
		internal bool Covers(PixelRequest other) {
			var area = Area;
			if (!area.Contains(other.Area)) return false;
			if (Components < other.Components) return false;
			if (Frame != other.Frame) return false;
			return Zoom >= other.Zoom;
		}

		internal Size GetScaledSize(DicomDataSet dataSet) {
			var sz = dataSet.Size;
			// Rounded up: 513x513 at zoom 0.5 gives 257x257.
			return Size.Ceiling(new SizeF(sz.Width*Zoom, sz.Height*Zoom));
		}

		internal Rectangle GetRegion(DicomDataSet dataSet) {
			var siz = dataSet.Size;
			var a = Area;
			// Left and top are floored and right and bottom ceiled, so partly covered pixels
			// count: width 100 with area 0.255 to 0.5 gives columns 25 to 50.
			return Rectangle.FromLTRB((int)Math.Floor(siz.Width * a.Left), (int)Math.Floor(siz.Height * a.Top), (int)Math.Ceiling(siz.Width * a.Right), (int)Math.Ceiling(siz.Height * a.Bottom));
		}
		
		internal void ScaleArea(Size imageSize, Size viewSize, Matrix transform) {
			var matrix = MatrixExtensions.GetInverse(transform);
			// Appending a scale by the inverse image size turns pixel coordinates into fractions;
			// the Area setter then clips the result.
			matrix.Scale(1f/imageSize.Width, 1f/imageSize.Height, MatrixOrder.Append);
			var dflt = MatrixExtensions.TransformRectangleF(matrix, new RectangleF(PointF.Empty, viewSize), false);
			Area = dflt;
		}
	}
}
