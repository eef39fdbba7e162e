/*
 * Splits an orientation string into tokens, reports pixel spacing for an area and frame, and
 * builds a printable image. It fits a zoomed area into a transform, then passes it to the
 * matrix-based PrinterImage overload. The shorter PrinterImage overloads supply a frame of -1 and
 * a planar configuration of 1.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo.Enums;

namespace WelroVo
{
	public partial class DicomImage : IDisposable
	{
		internal List<string> ParseTokens(string A_0)
		{
			List<string> result = new List<string>();
			// For QUADRUPED orientation, the string is consumed greedily by the first matching
			// entry of ValueTokens, and single-character tokens are doubled, so "A" becomes "AA".
			// For any other type, each character is its own token.
			if (DataSet[Keyword.AnatomicalOrientationType].ExistsWithValue && DataSet[Keyword.AnatomicalOrientationType].String == "QUADRUPED")
			{
				bool matched = true;
				// The loop stops once no token matches, so unmatched trailing text is dropped
				// rather than looping forever.
				while (A_0 != "" && matched)
				{
					matched = false;
					foreach (string token in ValueTokens)
					{
						if (A_0.StartsWith(token))
						{
							string text = ((token.Length == 1) ? (token + token) : token);
							result.Add(text);
							A_0 = A_0.Substring(token.Length);
							matched = true;
							break;
						}
					}
				}
			}
			else
			{
				foreach (char char_ in A_0)
				{
					result.Add(new string(char_, 1));
				}
			}
			return result;
		}

		public SizeF Spacing()
		{
			return Spacing(default(Rectangle));
		}

		public SizeF Spacing(Rectangle Area)
		{
			float DisplayAspectRatio = default(float);
			float PixelAspectRatio;
			string PixelSpacingType;
			// The first two out values become Width and Height whatever TryGetPixelSpacing
			// returns. The spacing type is discarded.
			DataSet.TryGetPixelSpacing(out DisplayAspectRatio, out PixelAspectRatio, out PixelSpacingType, Area, Frame);
			return new SizeF(DisplayAspectRatio, PixelAspectRatio);
		}

		public virtual SizeF SpacingInViewer(Rectangle Area, DicomViewer Viewer)
		{
			return Spacing(Area);
		}

		internal int Bytes => DataSet.Bytes;

		internal int PixelRepresentation => DataSet.PixelRepresentation;

		public DicomImage PrinterImage(int Bits, int Planes, bool ShowAnnotations, float Zoom, Rectangle Area, bool SquarePixels)
		{
			return PrinterImage(Bits, Planes, ShowAnnotations, Zoom, Area, SquarePixels, -1);
		}

		public DicomImage PrinterImage(int Bits, int Planes, bool ShowAnnotations, float Zoom, Rectangle Area, bool SquarePixels, int Frame)
		{
			return PrinterImage(Bits, Planes, ShowAnnotations, Zoom, Area, SquarePixels, Frame, 1);
		}

		public DicomImage PrinterImage(int Bits, int Planes, bool ShowAnnotations, float Zoom, Rectangle Area, bool SquarePixels, int Frame, int PlanarConfig)
		{
			Rectangle rectangle = default(Rectangle);
			Matrix matrix = default(Matrix);
			// Showing annotations forces square pixels.
			SquarePixels |= ShowAnnotations;
			Area = BufferAllocator.b(Area);
			// An area whose right or bottom edge is zero falls back to the full display size.
			if (Area.Right == 0 || Area.Bottom == 0)
			{
				Area.Size = DisplaySize(CreateScrollMatrix(SquarePixels));
			}
			if (Zoom == 0.0)
			{
				Zoom = 1f;
			}
			// For example, a 200x100 area at Zoom 1.5 gives a 300x150 output rectangle at the
			// origin.
			rectangle = new Rectangle(0, 0, (int)((float)Area.Width * Zoom), (int)((float)Area.Height * Zoom));
			matrix = this.CoreMatrix(rectangle.Size, SquarePixels, StretchModes.NoStretch, Zoom, null, PointF.Empty, true);
			// Prepending the translation moves the area's top-left corner to the origin before the
			// core transform applies.
			matrix.Translate((float)(-Area.Left), (float)(-Area.Top), MatrixOrder.Prepend);
			return PrinterImage(Bits, Planes, ShowAnnotations, matrix, rectangle, Frame, PlanarConfig);
		}
	}
}
