/*
 * Describes one pixel request: a region held as fractions of the image (clamped to the unit
 * square), plus zoom, frame, component count and a synchronisation mode. Covers decides whether
 * one request's result can serve another. The scaling helpers turn the fractional area and zoom
 * into pixel sizes for a data set. ApplyTransform rebuilds the area from a view size through an
 * inverted matrix.
 */
using System;
using System.Drawing;
using System.Threading;
using WelroVo.Enums;

namespace WelroVo.Internal
{
	public class PixelRequest
	{
		private RectangleF area;

		internal static RectangleF UnitBounds;

		internal DicomHelpers.ExceptionHolder Source;

		private float zoom;

		private int components;

		private int frame;

		private readonly ManualResetEvent requestEvent = new ManualResetEvent(initialState: false);

		private RequestType @synchronized;

		internal float Zoom
		{
			get
			{
				return zoom;
			}
			set
			{
				zoom = value;
			}
		}

		internal RectangleF Area
		{
			get
			{
				return area;
			}
			set
			{
				// Clamps to the unit square, so (0.5,0.5,1,1) is stored as (0.5,0.5,0.5,0.5); a
				// rectangle with no overlap becomes empty.
				area = RectangleF.Intersect(value, UnitBounds);
			}
		}

		internal int Components
		{
			get
			{
				return components;
			}
			set
			{
				components = value;
			}
		}

		internal int Frame
		{
			get
			{
				return frame;
			}
			set
			{
				frame = value;
			}
		}

		internal RequestType Synchronous
		{
			get
			{
				return @synchronized;
			}
			set
			{
				@synchronized = value;
			}
		}

		internal ManualResetEvent Event
		{
			get
			{
				return requestEvent;
			}
		}

		internal int Level => DicomHelpers.ReciprocalLog2(Zoom);

		public PixelRequest(RectangleF Area, float Zoom, RequestType Sync, int Frame, int Components)
		{
			this.Area = Area;
			this.Zoom = Zoom;
			this.Frame = Frame;
			this.Components = Components;
			Synchronous = Sync;
		}

		public override string ToString()
		{
			return $"{Area}/{Zoom}/{Synchronous}/{Frame}/{Components}";
		}

		/// <summary>
		/// True only when this request's area contains the other's, its components and zoom are at
		/// least as large, and the frame matches.
		/// </summary>
		internal bool Covers(PixelRequest A_0)
		{
			RectangleF rectangleF = Area;
			if (!rectangleF.Contains(A_0.Area))
			{
				return false;
			}
			if (Components < A_0.Components)
			{
				return false;
			}
			if (Frame != A_0.Frame)
			{
				return false;
			}
			return Zoom >= A_0.Zoom;
		}

		internal Size GetScaledSize(DicomDataSet A_0)
		{
			// Rounds up, so a 512-wide set at zoom 0.3 gives 153.6, then 154.
			return Size.Ceiling(new SizeF(A_0.Size.Width * Zoom, A_0.Size.Height * Zoom));
		}

		internal Rectangle GetScaledBounds(DicomDataSet A_0)
		{
			// Multiplies the fractional edges by the data set size, then rounds the rectangle
			// outward to whole pixels.
			return Rectangle.Ceiling(RectangleF.FromLTRB(A_0.Size.Width * Area.Left, A_0.Size.Height * Area.Top, A_0.Size.Width * Area.Right, A_0.Size.Height * Area.Bottom));
		}

		internal void ApplyTransform(Size A_0, Size A_1, global::System.Drawing.Drawing2D.Matrix A_2)
		{
			global::System.Drawing.Drawing2D.Matrix matrix = MatrixExtensions.GetInverse(A_2);
			// Appended after the inverse, so points are first mapped back and then divided by A_0
			// to become fractions.
			matrix.Scale(1f / (float)A_0.Width, 1f / (float)A_0.Height, global::System.Drawing.Drawing2D.MatrixOrder.Append);
			RectangleF rectangleF = MatrixExtensions.TransformRectangleF(matrix, new RectangleF(PointF.Empty, A_1), false);
			// Goes through the setter, so the result is clamped to the unit square.
			Area = rectangleF;
		}

		static PixelRequest()
		{
			UnitBounds = new RectangleF(0f, 0f, 1f, 1f);
		}
	}
}
