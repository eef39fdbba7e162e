/*
 * Writes a label's drawing attributes into a DICOM dataset, and works out tick layout for ruler
 * labels. WriteAttributes adds pen settings first, then text settings for text labels, then fill,
 * scaling, type and area, adding some elements only when the label type or settings need them.
 * ComputeRulerTicks finds physical pixel spacing, snaps the tick step to a 1, 2 or 5 multiple of a
 * power of ten, and returns tick count, display-space steps and a shifted origin.
 * CalculateTickSpacing wraps it for ruler labels, and GetTickSpacing exposes it for 2D images
 * shown in a viewer.
 */
using WelroVo.Enums;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace WelroVo
{
	/// <summary>
	/// Represents a graphical label overlay to be applied to an image 
	/// possibly containing text, a drawn Image, an arrow, and a ruler.
	/// </summary>
	public partial class DicomLabel
	{
		private void WriteAttributes(DicomDataSet dataSet, SizeF displaySize, DicomImage image)
		{
			float fontSize = 0f;

			dataSet.Add(0x6E15, 0x007A, "WelroVo Additional Label Attributes");

			// The matrix from the truncated display size is used only to find the display cell
			// size for cell-scaled fonts.
			Matrix matrix = image.Matrix(Size.Truncate(displaySize));

			dataSet.Add(DicomTagKeyword.PenStyle, "SS", (ushort)ColorConverter.GetPenStyle(Pen));

			if (Pen.DashStyle != DashStyle.Solid)
			{
				// A dash length is written only when the pen is not solid.
				dataSet.Add(DicomTagKeyword.PenDashLength, "FL", ColorConverter.GetDashLength(Pen));
			}

			dataSet.Add(DicomTagKeyword.LineWidth, "SS", (ushort)ColorConverter.GetPenWidth(Pen));
			dataSet.Add(DicomTagKeyword.PenColor, "SL", ColorConverter.GetPenColor(Pen).ToArgb());

			// The angle is written only for plain Text labels, is truncated to ushort, and is left
			// out when zero.
			if (Angle != 0f && LabelType == LabelType.Text)
			{
				dataSet.Add(DicomTagKeyword.TextAngle, "US", (ushort)Angle);
			}

			if (IsTextLabel())
			{
				dataSet.Add(DicomTagKeyword.FontName, Font.Name);
				fontSize = Font.Size;

				// For 1000-unit cell scaling, the font shrinks or grows with the smaller cell
				// dimension; a 500x800 cell gives min(0.5, 0.8) = 0.5, so a 20-point font is
				// written as 10.
				if (IsCellScaled() && IsRulerOrSpecial() && ScaleMode == ScaleMode.doLabelScaleCell1000)
				{
					float cellUnits = 1000f;
					Size cellSize = image.GetDisplayRectangle(matrix).Size;
					float cellScale = Math.Min(cellSize.Width / cellUnits, cellSize.Height / cellUnits);

					fontSize *= cellScale;
				}

				// The stored size is never below 1, even after scaling down.
				dataSet.Add(DicomTagKeyword.FontSize, "FL", Math.Max(fontSize, 1f));
				dataSet.Add(DicomTagKeyword.FontStyle2, "US", (ushort)Font.Style);

				dataSet.Add(DicomTagKeyword.AutoSize, "US", (AutoSizeMode == AutoSizeMode.Auto ? 1 : 0));
				dataSet.Add(DicomTagKeyword.AutoSizeMode2, "US", AutoSizeMode);

				dataSet.Add(DicomTagKeyword.ShowTextBox, "US", (ShowTextBox ? 1 : 0));

				// The flag is written as 1 only when font scaling is requested and a scale mode is
				// active.
				dataSet.Add(DicomTagKeyword.ScaleFontSize, "US", (ScaleFontSize && ScaleMode != ScaleMode.None) ? 1 : 0);

				if (Shadow > 0)
				{
					dataSet.Add(DicomTagKeyword.ShadowOffset, "US", Shadow);
					dataSet.Add(DicomTagKeyword.ShadowColor2, "SL", ShadowColor.ToArgb());
				}

				// Packs horizontal alignment in the low two bits and line alignment above it; with
				// StringAlignment Near=0, Center=1, Far=2, centered horizontally and far
				// vertically gives 1 + 4*2 = 9.
				ushort alignment = (ushort)((ushort)StringFormat.Alignment + 4 * (ushort)StringFormat.LineAlignment);
				dataSet.Add(DicomTagKeyword.TextAlignment, alignment);

				// Colours are stored only for SolidBrush; other brush types write no colour
				// element.
				if (TextBrush is SolidBrush)
				{
					dataSet.Add(DicomTagKeyword.TextColor, "SL", (TextBrush as SolidBrush).Color.ToArgb());
				}

				dataSet.Add(DicomTagKeyword.RotationMode2, "US", RotationMode);
				dataSet.Add(DicomTagKeyword.RotationCentre2, "US", RotationCentre);
				dataSet.Add(DicomTagKeyword.RotationPoint, "FL", GeometryExtensions.ToFloatArray(RotationPoint));
			}

			if (Brush is SolidBrush)
			{
				dataSet.Add(DicomTagKeyword.FillColor, "SL", (Brush as SolidBrush).Color.ToArgb());
			}

			dataSet.Add(DicomTagKeyword.ShowBox, "US", (IsCellScaled() ? 1 : 0));

			// Display size is written only for unscaled labels, truncated to ushort.
			if (ScaleMode == ScaleMode.None)
			{
				dataSet.Add(DicomTagKeyword.DisplayWidth, "US", (ushort)displaySize.Width);
				dataSet.Add(DicomTagKeyword.DisplayHeight, "US", (ushort)displaySize.Height);
			}

			if (LabelType == LabelType.Special)
			{
				dataSet.Add(DicomTagKeyword.Text2, NonNullText);
			}

			// Ruler labels are stored with the PolyLine type value.
			dataSet.Add(DicomTagKeyword.LabelType2, "US", (ushort)(LabelType == LabelType.Ruler ? LabelType.PolyLine : LabelType));

			dataSet.Add(DicomTagKeyword.AreaLeft, "FL", Area.Left);
			dataSet.Add(DicomTagKeyword.AreaTop, "FL", Area.Top);
			dataSet.Add(DicomTagKeyword.AreaWidth, "FL", Area.Width);
			dataSet.Add(DicomTagKeyword.AreaHeight, "FL", Area.Height);

			if (LabelType == LabelType.Arrow)
			{
				dataSet.Add(DicomTagKeyword.MinArrowSize, "US", (ushort)MinArrowSize);
			}

			if (Tag != null)
			{
				dataSet.Add(DicomTagKeyword.Tag2, "LT", Tag.ToString());
			}
		}

		/// <summary>
		/// A virtual method to construct an export dataset to allow the insertion of image specific or other information.
		/// </summary>
		/// <param name="LabelDataSet">A dataset to which insert additional fields.</param>
		/// <param name="UsePrivate">Indicates whether private attributes are to be used to export the information.</param>
		public virtual void OnExport(DicomDataSet LabelDataSet, Boolean UsePrivate)
		{
		}

		/// <summary>
		/// A virtual method to import additional fields from the export dataset.
		/// </summary>
		/// <param name="LabelDataSet">A dataset from which to fetch additional fields.</param>
		public virtual void OnImport(DicomDataSet LabelDataSet)
		{
		}

		/// <summary>
		/// Every out value is set on each path; when no pixel spacing is found, counts, steps and
		/// tick size are zero and origin is the unshifted area corner.
		/// </summary>
		private void ComputeRulerTicks(out Int32 tickCount, out Single tickSpacing, out Int32 ticksPerMajor, out SizeF tickSize, out Single stepX, out Single stepY, Matrix labelMatrix, Matrix imageMatrix, DicomImage image, Size displaySize, out PointF origin, out string units)
		{
			float spacingX;
			float spacingY;
			bool hasSpacing;

			if (image == null)
			{
				throw new DicomException((DicomDataCodec)null, 414);
			}

			RectangleF bounds = MatrixExtensions.TransformRectangleF(labelMatrix, Area, false);
			origin = DicomUtilities.GetLocationF(bounds);

			tickSpacing = 0f;

			// 3D images use an identity image matrix and the same world length per pixel on both
			// axes, always in millimetres.
			if (image is DicomImage3D)
			{
				hasSpacing = true;
				units = "mm";
				imageMatrix = new Matrix();
				spacingX = spacingY = (image as DicomImage3D).GetWorldLengthPerPixel(displaySize);
			}
			else
			{
				hasSpacing = image.DataSet.TryGetPhysicalPixelSpacing(out spacingX, out spacingY, out units, new RectangleF(), image.Frame);
			}

			if (!hasSpacing)
			{
				tickCount = ticksPerMajor = 0;
				stepY = stepX = 0;

				tickSize = SizeF.Empty;

				return;
			}

			// The display length of one image pixel along each axis; spacing divided by it gives
			// physical units per display unit.
			float pixelWidth = DicomUtilities.GetDiagonal(MatrixExtensions.TransformAbsoluteSize(imageMatrix, new SizeF(1f, 0f)));
			float pixelHeight = DicomUtilities.GetDiagonal(MatrixExtensions.TransformAbsoluteSize(imageMatrix, new SizeF(0f, 1f)));

			// The ruler runs along the longer side of Area; ticks are drawn across the shorter
			// side.
			bool horizontal = Math.Abs(Area.Width) > Math.Abs(Area.Height);
			float scaleX = spacingX / pixelWidth;
			float scaleY = spacingY / pixelHeight;
			float length, extent;

			if (horizontal)
			{
				length = bounds.Width * scaleX;
				extent = bounds.Width;

				tickSize = new SizeF(0f, bounds.Height);
			}
			else
			{
				length = bounds.Height * scaleY;
				extent = bounds.Height;

				tickSize = new SizeF(bounds.Width, 0f);
			}

			// Physical length covered by RulerSpacing display units; 120 mm over 300 display units
			// with RulerSpacing 10 gives 4 mm.
			tickSpacing = length * RulerSpacing / extent;

			// Largest power of ten not above the spacing; adding and removing 10 makes the int
			// cast round down for values from 1e-10 up. For example, 0.04 gives log10 -1.398, then
			// 8.602, then 8, then 10^-2 = 0.01.
			Double magnitude = Math.Pow(10, (int)(Math.Log10(tickSpacing) + 10) - 10);

			Double mantissa = tickSpacing / magnitude;

			// Snaps the mantissa down to 5, 2 or 1 so that a major tick falls every ten powers of
			// the magnitude; 4 mm becomes 2 mm with 5 ticks per major, and 120 mm then holds 60
			// ticks.
			if (mantissa >= 5)
			{
				mantissa = 5;
				ticksPerMajor = 2;
			}
			else if (mantissa >= 2)
			{
				mantissa = 2;
				ticksPerMajor = 5;
			}
			else
			{
				mantissa = 1;
				ticksPerMajor = 10;
			}

			tickSpacing = (Single)(mantissa * magnitude);
			tickCount = (Int32)(length / tickSpacing);

			if ((RulerOptions & RulerOptions.RoundToLarge) != 0)
			{
				// Rounds down to whole major intervals, so 63 ticks with 5 per major become 60.
				tickCount = tickCount / ticksPerMajor * ticksPerMajor;
			}

			// The low two bits of RulerOptions place the unused length: 0 at the end, 1 split
			// evenly, 2 at the start; 6 mm left over with value 1 shifts the origin 3 mm.
			float offset = (length - tickCount * tickSpacing) * (((Int32)RulerOptions & 3) / 2f);

			if (horizontal)
			{
				// Converts the physical step and offset back to display units along the ruler axis
				// only.
				stepX = tickSpacing / scaleX;
				stepY = 0;
				origin += new SizeF(offset / scaleX, 0);
			}
			else
			{
				stepY = tickSpacing / scaleY;
				stepX = 0;
				origin += new SizeF(0, offset / scaleY);
			}
		}

		/// <summary>
		/// Determines the (maximum and minimum) tick spacings for a ruler-style DicomLabel.
		/// </summary>
		/// <param name="MajorTicks">Whether to wish the major ticks <c>true</c> or the minor ticks <c>false</c></param>
		/// <param name="Image">An associated image</param>
		/// <param name="Viewer">An associated viewer</param>
		/// <returns>The physical distance between ticks corresponding to the units specified in the Ruler.</returns>
		/// <exception cref="WelroVo.DicomException">Thrown if the image is a 3D image.</exception>
		/// <seealso cref="WelroVo.DicomLabel.LabelType"/>
		/// <seealso cref="WelroVo.Enums.LabelType"/>
		public Single GetTickSpacing(bool MajorTicks, DicomImage Image, DicomViewer Viewer)
		{
			Matrix labelMatrix, imageMatrix;
			string units;

			// Only 2D images are accepted here; 3D images throw error 545.
			if (Image is DicomImage3D)
			{
				throw new DicomException(545);
			}

			labelMatrix = Matrix(Viewer, 0);
			imageMatrix = Image.Matrix(Viewer);

			// Major ticks map to Horizontal, which multiplies by ticks per major; minor ticks map
			// to Vertical, which keeps the raw step.
			return CalculateTickSpacing(MajorTicks ? LengthUnits.Horizontal : LengthUnits.Vertical, Image, labelMatrix, imageMatrix, new Size(), out units);
		}

		internal Single CalculateTickSpacing(LengthUnits lengthUnits, DicomImage image, Matrix labelMatrix, Matrix imageMatrix, Size displaySize, out string units)
		{
			int tickCount = 0, ticksPerMajor = 0;
			float tickSpacing = 0f;
			SizeF tickSize;
			float stepX, stepY;
			PointF origin;

			units = "";

			if (LabelType == LabelType.Ruler && image != null)
			{
				image.DisplaySize(imageMatrix);

				ComputeRulerTicks(out tickCount, out tickSpacing, out ticksPerMajor, out tickSize, out stepX, out stepY, labelMatrix, imageMatrix, image, displaySize, out origin, out units);

				// Diagonal returns the whole ticked length, tick count times step; any other value
				// returns the minor step.
				switch (lengthUnits)
				{
					case LengthUnits.Horizontal:
						tickSpacing *= ticksPerMajor;

						break;
					case LengthUnits.Diagonal:
						tickSpacing *= tickCount;

						break;
				}
			}

			// Non-ruler labels or a null image return 0 with empty units.
			return Math.Abs(tickSpacing);
		}
	}
}
