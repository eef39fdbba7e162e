/*
 * Measures a label's shape in physical units (length or perimeter, enclosed area and distance
 * units) by scaling its pixel geometry with the spacing from GetSpacing, and exposes its display
 * and measurement settings as properties. The public ROIArea and ROIDistanceUnits overloads either
 * take an image directly, passing a null viewer and index 0, or look the image up in the viewer by
 * index. Both then hand off to private helpers. Every property setter compares the new value with
 * its backing field and calls ApplyChange with an assigning lambda only when the value differs.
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
		/// Returns a length for line-like shapes and a perimeter for closed ones. Area's extents
		/// are scaled by pixel spacing, and taking the absolute value keeps them positive whatever
		/// sign Area's width and height carry.
		/// </summary>
		private float MeasureLength(DicomImage image, DicomViewer viewer, int index)
		{
			SizeF spacing = this.GetSpacing(image, viewer, index);
			float width = Math.Abs(spacing.Width * Area.Width);
			float height = Math.Abs(spacing.Height * Area.Height);
			switch (LabelType)
			{
				case LabelType.Ellipse:
				{
					// A zero-width ellipse collapses to a segment traced out and back, so its
					// perimeter is twice the other extent.
					if (width == 0f)
					{
						return height * 2f;
					}
					if (height == 0f)
					{
						return width * 2f;
					}
					// Width and height are full axes. The loop sums the series 1 + r² + r⁴ + …
					// with r = (w−h)/(w+h)/2 and stops once a term falls to 1e-8 or below.
					// Example: w=4, h=2 gives r=1/6, a sum of about 1.0286 and a result of
					// π·6/2·1.0286 ≈ 9.69. For a circle r=0, so the sum is 1 and the result is π
					// times the diameter.
					float ratio = (width - height) / (width + height) / 2f;
					float sum = 1f;
					float term = 1f;
					while (term > 1e-08)
					{
						term *= ratio * ratio;
						sum += term;
					}
					return (float)(Math.PI * (width + height) / 2d * sum);
				}
				case LabelType.Rectangle:
				{
					// Perimeter of the Area rectangle in physical units.
					return (width + height) * 2f;
				}
				case LabelType.Line:
				case LabelType.Arrow:
				{
					// Length of Area's diagonal, which is the distance between its two corners.
					return (float)Math.Sqrt((double)(width * width + height * height));
				}
				case LabelType.PolyLine:
				case LabelType.Polygon:
				{
					// Sums the segment lengths, scaling each axis difference by its own spacing. A
					// polyline starts from Points[0] and its first edge ends at index 1. A polygon
					// starts from the last point, so the closing edge is counted: for three points
					// the edges are 2→0, 0→1 and 1→2. An empty Points array throws on the first
					// index.
					float spacingX = spacing.Width;
					float spacingY = spacing.Height;
					long count = Points.Length;
					float length = 0f;
					int start;
					PointF previous;
					if (LabelType != LabelType.Polygon)
					{
						start = 1;
						previous = Points[0];
					}
					else
					{
						start = 0;
						previous = Points[count - 1];
					}
					for (int i = start; i < count; i++)
					{
						PointF point = Points[i];
						length += (float)Math.Sqrt((double)((point.X - previous.X) * (point.X - previous.X) * spacingX * spacingX + (point.Y - previous.Y) * (point.Y - previous.Y) * spacingY * spacingY));
						previous = point;
					}
					return length;
				}
				case LabelType.Ruler:
				{
					// Builds the image's viewer transform and picks one of GetMatrices' results by
					// the effective scale mode. MeasureTick supplies the length, and its text
					// output is discarded here.
					int imageIndex = viewer.Images.IndexOf(image);
					Matrix matrix = image.Matrix(viewer);
					Rectangle rectangle = viewer.GetImageRectangle(imageIndex, image);
					Matrix scaleMatrix = image.GetMatrices(rectangle, matrix)[(int)this.GetEffectiveScaleMode()];
					string text;
					return this.MeasureTick(LabelStateKind.Pending, image, scaleMatrix, matrix, rectangle.Size, out text);
				}
				default:
				{
					// Other label types, such as Text, have no measurable length.
					return 0f;
				}
			}
		}
		
		public float ROIArea(DicomViewer Viewer, int Index)
		{
			return this.ComputeArea(Viewer.Images[Index], Viewer, Index);
		}

		public float ROIArea(DicomImage Image)
		{
			return this.ComputeArea(Image, null, 0);
		}

		/// <summary>
		/// Spacing is read before a null image is replaced by the viewer's image at index.
		/// pixelArea is the physical area of a single pixel.
		/// </summary>
		private float ComputeArea(DicomImage image, DicomViewer viewer, int index)
		{
			SizeF spacing = this.GetSpacing(image, viewer, index);
			if (image == null)
			{
				image = viewer.Images[index];
			}
			float pixelArea = spacing.Width * spacing.Height;
			switch (LabelType)
			{
				case LabelType.Text:
				case LabelType.Line:
				case LabelType.PolyLine:
				case LabelType.Arrow:
				{
					return 0f;
				}
				case LabelType.Ellipse:
				{
					// Area's extents are full axes, so the ellipse area is π·w·h/4. Example: 10×20
					// pixels at 0.5 spacing gives 0.25·200·π/4 ≈ 39.27.
					return Math.Abs((float)Math.PI * pixelArea * Area.Width * Area.Height / 4f);
				}
				case LabelType.Rectangle:
				{
					return Math.Abs(pixelArea * Area.Width * Area.Height);
				}
				default:
				{
					// Other shapes count the pixels that SampleRegionPixels collects and multiply
					// the count by pixelArea. pixelArea is passed by ref, so that call may adjust
					// it before the product is taken.
					List<float> values;
					int count;
					List<PointF> points;
					this.SampleRegionPixels(out values, out count, false, false, out points, false, image, ref pixelArea);
					return count * pixelArea;
				}
			}
		}

		public string ROIDistanceUnits(DicomImage Image)
		{
			return this.GetDistanceUnits(Image, null, 0);
		}

		public string ROIDistanceUnits(DicomViewer Viewer, int Index)
		{
			return this.GetDistanceUnits(Viewer.Images[Index], Viewer, Index);
		}

		private string GetDistanceUnits(DicomImage image, DicomViewer viewer, int index)
		{
			// Image3D reports millimetres without consulting the data set's calibration.
			if (ScaleMode == ScaleMode.Image3D)
			{
				return "mm";
			}
			Rectangle on = this.GetAreaInViewer(viewer, index);
			if (image == null)
			{
				image = viewer.Images[index];
			}
			float spacingX;
			float spacingY;
			string units;
			// Calibration is looked up for the label's area in the viewer and the image's current
			// frame. Only the units string is used, and the spacing outputs are discarded.
			image.DataSet.DICMDataSetGetCalibration(out spacingX, out spacingY, out units, on, image.Frame);
			return units;
		}

		public short Shadow
		{
			get
			{
				return this.m_Shadow;
			}
			set
			{
				// Assigning the value already stored skips ApplyChange entirely. The same check
				// guards every setter below.
				short num = value;
				if (this.m_Shadow != num)
				{
					DicomLabel dicomLabel = this;
					this.ApplyChange(() => dicomLabel.m_Shadow = num = value);
				}
			}
		}

		public Color ShadowColor
		{
			get
			{
				return this.m_ShadowColor;
			}
			set
			{
				Color empty = value;
				if (this.m_ShadowColor != empty)
				{
					DicomLabel dicomLabel = this;
					this.ApplyChange(() => dicomLabel.m_ShadowColor = empty = value);
				}
			}
		}

		public StringFormat StringFormat
		{
			get
			{
				return this.TextFormat;
			}
			set
			{
				StringFormat stringFormat = value;
				if (this.TextFormat != stringFormat)
				{
					DicomLabel dicomLabel = this;
					this.ApplyChange(() => dicomLabel.TextFormat = stringFormat = value);
				}
			}
		}

		public ScaleMode AnchorScaleMode
		{
			get
			{
				return this.m_AnchorScaleMode;
			}
			set
			{
				ScaleMode anchorScaleMode = value;
				if (this.m_AnchorScaleMode != anchorScaleMode)
				{
					DicomLabel dicomLabel = this;
					this.ApplyChange(() => dicomLabel.m_AnchorScaleMode = anchorScaleMode = value);
				}
			}
		}

		public float Angle
		{
			get
			{
				return this.m_Angle;
			}
			set
			{
				float single = value;
				if (this.m_Angle != single)
				{
					DicomLabel dicomLabel = this;
					this.ApplyChange(() => dicomLabel.m_Angle = single = value);
				}
			}
		}

		public LabelType LabelType
		{
			get
			{
				return this.m_LabelType;
			}
			set
			{
				LabelType labelType = value;
				if (this.m_LabelType != labelType)
				{
					DicomLabel dicomLabel = this;
					this.ApplyChange(() => dicomLabel.m_LabelType = labelType = value);
				}
			}
		}

		public ScaleMode ScaleMode
		{
			get
			{
				return this.m_ScaleMode;
			}
			set
			{
				ScaleMode scaleMode = value;
				if (this.m_ScaleMode != scaleMode)
				{
					// Image3D can't be assigned through this property. The setter throws a
					// DicomException and leaves the field unchanged.
					if (scaleMode == ScaleMode.Image3D)
					{
						throw new DicomException((DicomErrorSource)null, 718);
					}
					DicomLabel dicomLabel = this;
					this.ApplyChange(() => dicomLabel.m_ScaleMode = scaleMode = value);
				}
			}
		}
		
		public int Margin
		{
			get
			{
				return this.m_Margin;
			}
			set
			{
				int num = value;
				if (this.m_Margin != num)
				{
					DicomLabel dicomLabel = this;
					this.ApplyChange(() => dicomLabel.m_Margin = num = value);
				}
			}
		}
		
		public bool ScaleFontSize
		{
			get
			{
				return this.m_ScaleFontSize;
			}
			set
			{
				bool flag = value;
				if (this.m_ScaleFontSize != flag)
				{
					DicomLabel dicomLabel = this;
					this.ApplyChange(() => dicomLabel.m_ScaleFontSize = flag = value);
				}
			}
		}
		
		public bool ShowAnchor
		{
			get
			{
				return this.m_ShowAnchor;
			}
			set
			{
				bool shadow = value;
				// Same equality guard as the other setters, written as a separate flag.
				bool flag = this.m_ShowAnchor == shadow;
				if (!flag)
				{
					DicomLabel dicomLabel = this;
					this.ApplyChange(() => dicomLabel.m_ShowAnchor = shadow = value);
				}
			}
		}
		
		public bool ShowTextBox
		{
			get
			{
				return this.m_ShowTextBox;
			}
			set
			{
				bool shadow = value;
				if (this.m_ShowTextBox != shadow)
				{
					DicomLabel dicomLabel = this;
					this.ApplyChange(() => dicomLabel.m_ShowTextBox = shadow = value);
				}
			}
		}
		
		public string Text
		{
			get
			{
				return this.m_Text;
			}
			set
			{
				string str = value;
				if (this.m_Text != str)
				{
					DicomLabel dicomLabel = this;
					this.ApplyChange(() => dicomLabel.m_Text = str = value);
				}
			}
		}

		internal string NonNullText
		{
			get
			{
				// Substitutes an empty string when Text is null.
				return this.Text ?? string.Empty;
			}
		}
		
		public RulerOptions RulerOptions
		{
			get
			{
				return this.m_RulerOptions;
			}
			set
			{
				RulerOptions rulerOptions = value;
				// Compared with !=, so for a reference type a different instance counts as a
				// change even when its contents match.
				if (this.m_RulerOptions != rulerOptions)
				{
					DicomLabel dicomLabel = this;
					this.ApplyChange(() => dicomLabel.m_RulerOptions = rulerOptions = value);
				}
			}
		}

		public bool Visible
		{
			get
			{
				return this.m_Visible;
			}
			set
			{
				bool flag = value;
				// Changing visibility goes through ApplyChange like every other setting.
				if (this.m_Visible != flag)
				{
					DicomLabel dicomLabel = this;
					this.ApplyChange(() => dicomLabel.m_Visible = flag = value);
				}
			}
		}
	}
}
