/*
 * Builds a printable copy of the image. The shorter overloads set Frame and PlanarConfig to 1 and
 * pass on to the full overload. The full overload normalizes the requested area and fills in a
 * zero size from the display size. It then scales the area by the zoom and sends a matrix carrying
 * the area offset to the overload that takes a matrix and display rectangle.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo.Enums;
using SBRectangle = System.Drawing.Rectangle;

namespace WelroVo
{
	public partial class DicomImage : IDisposable
	{
		internal int Bytes
		{
			get
			{
				return this.DataSet.Bytes;
			}
		}

		internal int PixelRepresentation
		{
			get
			{
				return this.DataSet.PixelRepresentation;
			}
		}

		/// <summary>
		/// This is a simpler version of the PrinterImage function which has more arguments.
		/// </summary>
		public DicomImage PrinterImage(int Bits, int Planes, bool ShowAnnotations, float Zoom, SBRectangle Area, bool SquarePixels)
		{
			return this.PrinterImage(Bits, Planes, ShowAnnotations, Zoom, Area, SquarePixels, 1);
		}

		public DicomImage PrinterImage(int Bits, int Planes, bool ShowAnnotations, float Zoom, SBRectangle Area, bool SquarePixels, int Frame)
		{
			return this.PrinterImage(Bits, Planes, ShowAnnotations, Zoom, Area, SquarePixels, Frame, 1);
		}

		public DicomImage PrinterImage(int Bits, int Planes, bool ShowAnnotations, float Zoom, SBRectangle Area,
bool SquarePixels, int Frame, int PlanarConfig)
		{
			// ShowAnnotations set to true always passes SquarePixels on as true.
			SquarePixels |= ShowAnnotations;
			Area = DicomHelpers.Normalize(Area);

			// An area with a zero right or bottom edge takes the display size, but keeps its
			// normalized position.
			if (Area.Right == 0 || Area.Bottom == 0)
				Area.Size = DisplaySize(CreateScrollMatrix(SquarePixels));

			// A zoom of 0 is treated as 1. For example, a 200x100 area at Zoom 1.5 gives a 300x150
			// display area.
			if (Zoom == 0)
				Zoom = 1f;

			var display_area = new SBRectangle(0, 0, (int)(Area.Width * Zoom), (int)(Area.Height * Zoom));
			Matrix matrix = CoreMatrix(display_area.Size, SquarePixels, StretchModes.NoStretch, Zoom, null, PointF.Empty, true, true);
			// Prepend makes the negative area offset apply to points before the core transform.
			matrix.Translate(-Area.Left, -Area.Top, MatrixOrder.Prepend);

			// Outside DirectX capture the matrix is rebuilt and the area offset translation is applied again.
			if (CaptureMode() != ViewerMode.DirectX)
			{
				matrix = CoreMatrix(display_area.Size, SquarePixels, StretchModes.NoStretch, Zoom, null, PointF.Empty, true, true);
				matrix.Translate(-Area.Left, -Area.Top, MatrixOrder.Prepend);
			}

			return this.PrinterImage(Bits, Planes, ShowAnnotations, matrix, display_area, Frame, PlanarConfig);
		}
	}
}
