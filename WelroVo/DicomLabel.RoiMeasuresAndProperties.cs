/*
 * Computes a label's region-of-interest measures (length or perimeter, area, and distance units)
 * and exposes its display properties. The measures scale the label's Area or Points by the pixel
 * spacing from GetSpacingInViewer and pick a formula by LabelType. Shapes with no closed formula
 * fall back to SampleRegionPixels, and rulers hand off to MeasureScaledLength using the viewer
 * cell's transform. Each property setter ignores an unchanged value and routes any real change
 * through ApplyUpdate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo.Enums;

namespace WelroVo
{
	public partial class DicomLabel
	{
		/// <summary>
		/// Returns a line's length or a closed shape's perimeter in spacing units, and 0 for text,
		/// bitmap and unlisted types.
		/// </summary>
		private float MeasureLength(DicomImage image, DicomViewer viewer, int index)
		{
			SizeF spacing = GetSpacingInViewer(image, viewer, index);
			// Area's extents can be negative when a shape is drawn leftward or upward, so Abs
			// keeps the lengths positive.
			float width = Math.Abs(spacing.Width * Area.Width);
			float height = Math.Abs(spacing.Height * Area.Height);
			switch (LabelType)
			{
				case LabelType.Text:
				case LabelType.Bitmap:
				{
					return 0;
				}
				case LabelType.Line:
				case LabelType.Arrow:
				{
					// The diagonal of the scaled area: a width of 3 and a height of 4 give 5.
					return (float)Math.Sqrt(width * width + height * height);
				}
				case LabelType.Rectangle:
				{
					return (width + height) * 2;
				}
				case LabelType.Ellipse:
				{
					// A flat ellipse is a segment traced out and back, so its perimeter is twice
					// the remaining extent.
					if (width == 0)
					{
						return height * 2;
					}
					if (height == 0)
					{
						return width * 2;
					}
					// With both extents positive, ratio is below 0.5 in size, so each term shrinks
					// by at least a factor of 4 and the loop ends. For example, width 4 and height
					// 2 give ratio 1/6 and a sum of about 36/35, so the result is about π·3·1.0286
					// ≈ 9.69.
					float ratio = (width - height) / (width + height) / 2;
					float sum = 1;
					float term = 1;
					while (term > 1E-08)
					{
						term *= ratio * ratio;
						sum += term;
					}
					return (float)(Math.PI * (width + height) / 2 * sum);
				}
				case LabelType.PolyLine:
				case LabelType.Polygon:
				{
					long pointsLength = Points.Length;
					float length = 0;
					int start;
					PointF previous;
					// A polygon starts from its last point so that the closing edge back to the
					// first point is counted, while a polyline starts at its first point.
					if (LabelType != LabelType.Polygon)
					{
						start = 1;
						previous = Points[0];
					}
					else
					{
						start = 0;
						previous = Points[pointsLength - 1];
					}
					for (int i = start; i < pointsLength; i++)
					{
						PointF current = Points[i];
						// Each axis delta is scaled by its own spacing before Pythagoras, so
						// non-square pixels measure correctly.
						length += (float)Math.Sqrt((current.X - previous.X) * (current.X - previous.X) * spacing.Width * spacing.Width + (current.Y - previous.Y) * (current.Y - previous.Y) * spacing.Height * spacing.Height);
						previous = current;
					}
					return length;
				}
				case LabelType.Ruler:
				{
					// A ruler needs the viewer's cell rectangle and transforms, so it cannot be
					// measured without a viewer.
					if (viewer == null)
					{
						throw new DicomException(null, 479);
					}
					int imageIndex = viewer.Images.IndexOf(image);
					Matrix matrix = image.Matrix(viewer);
					Rectangle bounds = viewer.GetCellRectangle(imageIndex, image);
					// Selects the transform indexed by the effective scale mode out of those built
					// for this cell.
					Matrix transform = image.CreateTransforms(bounds, matrix)[(int)GetEffectiveScaleMode()];
					string units;
					return MeasureScaledLength(ExecutionStep.End, image, transform, matrix, bounds.Size, out units);
				}
				default:
				{
					return 0;
				}
			}
		}

		public float ROIArea(DicomViewer Viewer, int Index)
		{
			return CalculateArea(Viewer.Images[Index], Viewer, Index);
		}

		public float ROIArea(DicomImage Image)
		{
			return CalculateArea(Image, null, 0);
		}

		/// <summary>
		/// Spacing is read before the null-image fallback, and the fallback serves callers that
		/// pass only a viewer and index.
		/// </summary>
		private float CalculateArea(DicomImage image, DicomViewer viewer, int index)
		{
			SizeF sizeF = GetSpacingInViewer(image, viewer, index);
			if (image == null)
			{
				image = viewer.Images[index];
			}
			float pixelArea = sizeF.Width * sizeF.Height;
			switch (LabelType)
			{
				case LabelType.Text:
				case LabelType.Line:
				case LabelType.PolyLine:
				case LabelType.Arrow:
				{
					return 0;
				}
				case LabelType.Rectangle:
				{
					return Math.Abs(pixelArea * Area.Width * Area.Height);
				}
				case LabelType.Ellipse:
				{
					// Area holds the ellipse's full diameters, so the area is π·w·h/4.
					return Math.Abs(3.1415927f * pixelArea * Area.Width * Area.Height / 4f);
				}
				default:
				{
					List<float> values;
					int pixelCount;
					List<PointF> pixels;
					// pixelArea is passed by ref, so the value multiplied here is whatever
					// SampleRegionPixels leaves in it.
					SampleRegionPixels(out values, out pixelCount, false, false, out pixels, false, image, ref pixelArea);
					return pixelCount * pixelArea;
				}
			}
		}

		public string ROIDistanceUnits(DicomViewer Viewer, int Index)
		{
			return ResolveDistanceUnits(Viewer.Images[Index], Viewer, Index);
		}

		public string ROIDistanceUnits(DicomImage Image)
		{
			return ResolveDistanceUnits(Image, null, 0);
		}

		private string ResolveDistanceUnits(DicomImage image, DicomViewer viewer, int index)
		{
			string str;
			float pixelSpacingX;
			float pixelSpacingY;
			// 3D scaling reports millimetres without consulting the dataset.
			if (ScaleMode == ScaleMode.Image3D)
			{
				return "mm";
			}
			Rectangle bounds = GetCellBounds(viewer, index);
			if (image == null)
			{
				image = viewer.Images[index];
			}
			// The units come from the out string that reads the dataset's pixel spacing for the
			// current frame and cell bounds.
			image.DataSet.TryGetPixelSpacing(out pixelSpacingX, out pixelSpacingY, out str, bounds, image.Frame);
			return str;
		}

		public short Shadow
		{
			get
			{
				return m_Shadow;
			}
			set
			{
				if (m_Shadow != value)
				{
					// As with every setter here, equal values skip ApplyUpdate, so only real
					// changes trigger an update.
					ApplyUpdate(() => m_Shadow = value);
				}
			}
		}

		public Color ShadowColor
		{
			get
			{
				return m_ShadowColor;
			}
			set
			{
				if (m_ShadowColor != value)
				{
					ApplyUpdate(() => m_ShadowColor = value);
				}
			}
		}

		public StringFormat StringFormat
		{
			get
			{
				return textFormat;
			}
			set
			{
				if (textFormat != value)
				{
					ApplyUpdate(() => textFormat = value);
				}
			}
		}

		public ScaleMode AnchorScaleMode
		{
			get
			{
				return m_AnchorScaleMode;
			}
			set
			{
				if (m_AnchorScaleMode != value)
				{
					ApplyUpdate(() => m_AnchorScaleMode = value);
				}
			}
		}

		public float Angle
		{
			get
			{
				return m_Angle;
			}
			set
			{
				if (m_Angle != value)
				{
					ApplyUpdate(() => m_Angle = value);
				}
			}
		}

		public LabelType LabelType
		{
			get
			{
				return m_LabelType;
			}
			set
			{
				if (m_LabelType != value)
				{
					ApplyUpdate(() => m_LabelType = value);
				}
			}
		}

		public ScaleMode ScaleMode
		{
			get
			{
				return m_ScaleMode;
			}
			set
			{
				if (m_ScaleMode == value)
				{
					return;
				}
				// Image3D cannot be assigned through this setter, and attempting it throws.
				if (value == ScaleMode.Image3D)
				{
					throw new DicomException(null, 718);
				}
				ApplyUpdate(() => m_ScaleMode = value);
			}
		}

		public int Margin
		{
			get
			{
				return m_Margin;
			}
			set
			{
				if (m_Margin != value)
				{
					ApplyUpdate(() => m_Margin = value);
				}
			}
		}

		public bool ScaleFontSize
		{
			get
			{
				return m_ScaleFontSize;
			}
			set
			{
				if (m_ScaleFontSize != value)
				{
					ApplyUpdate(() => m_ScaleFontSize = value);
				}
			}
		}

		public bool ShowAnchor
		{
			get
			{
				return m_ShowAnchor;
			}
			set
			{
				if (m_ShowAnchor != value)
				{
					ApplyUpdate(() => m_ShowAnchor = value);
				}
			}
		}

		public bool ShowTextBox
		{
			get
			{
				return m_ShowTextBox;
			}
			set
			{
				if (m_ShowTextBox != value)
				{
					ApplyUpdate(() => m_ShowTextBox = value);
				}
			}
		}

		public string Text
		{
			get
			{
				return m_Text;
			}
			set
			{
				if (m_Text != value)
				{
					ApplyUpdate(() => m_Text = value);
				}
			}
		}

		public RulerOptions RulerOptions
		{
			get
			{
				return m_RulerOptions;
			}
			set
			{
				if (m_RulerOptions != value)
				{
					ApplyUpdate(() => m_RulerOptions = value);
				}
			}
		}

		/// <summary>
		/// Gives callers an empty string instead of null.
		/// </summary>
		internal string NonNullText
		{
			get
			{
				return Text ?? "";
			}
		}

		public bool Visible
		{
			get
			{
				return m_Visible;
			}
			set
			{
				if (m_Visible != value)
				{
					ApplyUpdate(() => m_Visible = value);
				}
			}
		}
	}
}
