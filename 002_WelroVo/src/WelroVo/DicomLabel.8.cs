/*
 * Writes a label's drawing and layout settings into a DICOM data set as private attributes, and
 * works out ruler tick spacing from the image's pixel calibration. WriteAttributes always writes
 * pen, fill, type and area values, and adds font, text and rotation values only when the label is
 * formatted. CalculateRulerTicks maps the label area to the screen, converts its length to
 * physical units, and snaps the spacing to a 1, 2 or 5 step. ComputeTickSize and GetTickSpacing
 * call it and scale its result to a minor tick, a major tick or the whole ruler. OnExport and
 * OnImport are empty virtual hooks.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Enums = WelroVo.Enums;
using Math = System.Math;

namespace WelroVo
{
    public partial class DicomLabel
    {
        private void WriteAttributes(DicomDataSet dataSet, SizeF size, DicomImage image)
        {
            Matrix matrix;
            float fontSize;
            ushort alignment;
            float cellSize;
            System.Drawing.Size displaySize;
            float scale;

            dataSet.Add(28181, 122, "WelroVo Additional Label Attributes");
            // The size is truncated to whole pixels first; this matrix is only used below to find
            // the display size for cell scaling.
            matrix = image.Matrix((SizeF)System.Drawing.Size.Truncate(size));
            dataSet.Add(DicomKeywordTable.KeywordTag6E157A10, "SS", (ushort)GraphicsExtensions.PenDashStyle(Pen));
            // The dash pattern is only meaningful for a non-solid pen, so it is written only then.
            if (Pen.DashStyle != System.Drawing.Drawing2D.DashStyle.Solid)
                dataSet.Add(DicomKeywordTable.KeywordTag6E157A27, "FL", GraphicsExtensions.PenDashPattern(Pen));
            dataSet.Add(DicomKeywordTable.KeywordTag6E157A11, "SS", (ushort)GraphicsExtensions.PenWidth(Pen));
            dataSet.Add(DicomKeywordTable.KeywordTag6E157A1A, "SL", GraphicsExtensions.PenColor(Pen).ToArgb());
            if (Angle != 0 && LabelType == Enums.LabelType.Text)
                dataSet.Add(DicomKeywordTable.KeywordTag6E157A23, "US", (ushort)Angle);
            if (IsFormatted())
            {
                dataSet.Add(DicomKeywordTable.KeywordTag6E157A00, Font.Name);
                fontSize = Font.Size;
                // In cell mode the font size is relative to a 1000-unit cell; for example, a
                // 500x400 display gives scale min(0.5, 0.4) = 0.4, so a 20-point font is stored as
                // 8.
                if (UsesCellScaleMode() && IsSpecialOrRuler() && ScaleMode == Enums.ScaleMode.doLabelScaleCell1000)
                {
                    cellSize = 1000;
                    displaySize = image.GetRoundedDisplayRect(matrix).Size;
                    scale = Math.Min(displaySize.Width / cellSize, displaySize.Height / cellSize);
                    fontSize *= scale;
                }
                // The stored font size is clamped to at least 1, so a heavily scaled-down font
                // never becomes zero.
                dataSet.Add(DicomKeywordTable.KeywordTag6E157A01, "FL", Math.Max(fontSize, 1));
                dataSet.Add(DicomKeywordTable.KeywordTag6E157A26, "US", (ushort)Font.Style);
                dataSet.Add(DicomKeywordTable.KeywordTag6E157A03, "US", AutoSizeMode == Enums.AutoSizeMode.Auto ? 1 : 0);
                dataSet.Add(DicomKeywordTable.KeywordTag6E157A20, "US", AutoSizeMode);
                dataSet.Add(DicomKeywordTable.KeywordTag6E157A04, "US", ShowTextBox ? 1 : 0);
                dataSet.Add(DicomKeywordTable.KeywordTag6E157A05, "US", ScaleFontSize && ScaleMode != Enums.ScaleMode.doNone ? 1 : 0);
                if (Shadow > 0)
                {
                    dataSet.Add(DicomKeywordTable.KeywordTag6E157A15, "US", Shadow);
                    dataSet.Add(DicomKeywordTable.KeywordTag6E157A16, "SL", ShadowColor.ToArgb());
                }
                // Both enum values are packed into one number as Alignment + 4 * LineAlignment;
                // StringAlignment values run 0 to 2, so Center (1) with Far (2) gives 1 + 8 = 9,
                // and every pair maps to a distinct value.
                alignment = (ushort)((ushort)StringFormat.Alignment + 4 * (ushort)StringFormat.LineAlignment);
                dataSet.Add(DicomKeywordTable.KeywordTag6E157A0F, alignment);
                // Only a solid brush has a single colour to store; for any other brush type no
                // text colour is written.
                if (TextBrush is SolidBrush)
                    dataSet.Add(DicomKeywordTable.KeywordTag6E157A18, "SL", ((SolidBrush)TextBrush).Color.ToArgb());
                dataSet.Add(DicomKeywordTable.KeywordTag6E157A21, "US", RotationMode);
                dataSet.Add(DicomKeywordTable.KeywordTag6E157A22, "US", RotationCentre);
                dataSet.Add(DicomKeywordTable.KeywordTag6E157A24, "FL", PointConverter.PointFToArray(RotationPoint));
            }
            if (Brush is SolidBrush)
                dataSet.Add(DicomKeywordTable.KeywordTag6E157A19, "SL", ((SolidBrush)Brush).Color.ToArgb());
            dataSet.Add(DicomKeywordTable.KeywordTag6E157A06, "US", UsesCellScaleMode() ? 1 : 0);
            // An explicit pixel size is stored only when the label is not scaled; the values are
            // truncated to ushort.
            if (ScaleMode == Enums.ScaleMode.doNone)
            {
                dataSet.Add(DicomKeywordTable.KeywordTag6E157A07, "US", (ushort)size.Width);
                dataSet.Add(DicomKeywordTable.KeywordTag6E157A08, "US", (ushort)size.Height);
            }
            if (LabelType == Enums.LabelType.Special)
                dataSet.Add(DicomKeywordTable.KeywordTag6E157A0E, NonNullText);

            // Rulers are stored under the polyline type.
            dataSet.Add(DicomKeywordTable.KeywordTag6E157A09, "US", (ushort)(LabelType == Enums.LabelType.Ruler ? Enums.LabelType.PolyLine : LabelType));
            dataSet.Add(DicomKeywordTable.KeywordTag6E157A0A, "FL", Area.Left);
            dataSet.Add(DicomKeywordTable.KeywordTag6E157A0B, "FL", Area.Top);
            dataSet.Add(DicomKeywordTable.KeywordTag6E157A0C, "FL", Area.Width);
            dataSet.Add(DicomKeywordTable.KeywordTag6E157A0D, "FL", Area.Height);
            if (LabelType == Enums.LabelType.Arrow)
                dataSet.Add(DicomKeywordTable.KeywordTag6E157A25, "US", (ushort)MinArrowSize);
            // The tag is stored as text through ToString, so only its string form is kept.
            if (Tag != null)
                dataSet.Add(DicomKeywordTable.KeywordTag6E157A14, "LT", Tag.ToString());
            if (CircleWithPerpendicularBiSector)
                dataSet.Add(DicomKeywordTable.KeywordTag6E157A28, "US", 1);
        }

        /// <summary>
        /// The base implementation does nothing; subclasses can override it to add or read their
        /// own attributes.
        /// </summary>
        public virtual void OnExport(DicomDataSet LabelDataSet, bool UsePrivate)
        {
        }

        public virtual void OnImport(DicomDataSet LabelDataSet)
        {
        }

        private void CalculateRulerTicks(out int tickCount, out float tickSpacing, out int ticksPerMajor, out SizeF tickSize, out float stepX, out float stepY, Matrix labelMatrix, Matrix imageMatrix, DicomImage image, Size viewSize, out PointF origin, out string units)
        {
            RectangleF screenArea;
            bool calibrated;
            float spacingX, spacingY;
            float scaleX, scaleY;
            float unitsPerPixelX, unitsPerPixelY;
            bool horizontal;
            float length, screenLength;
            double decade, mantissa;
            float offset;

            // A missing image is rejected with error code 414 before any output is set.
            if (image == null)
                throw new DicomException((DataElementCodec)null, 414);

            // The ruler is measured in screen space, and ticks start from the top-left corner of
            // the transformed area.
            screenArea = MatrixExtensions.TransformRectangleF(labelMatrix, Area, false);
            origin = DicomHelpers.TopLeftF(screenArea);
            tickSpacing = 0;

            // 3D images count as calibrated in millimetres; the image matrix is replaced with
            // identity, so scaleX and scaleY below are both 1.
            if (image is DicomImage3D)
            {
                calibrated = true;
                units = "mm";
                imageMatrix = new Matrix();
                spacingX = spacingY = ((DicomImage3D)image).WorldSizeOfPixel(viewSize);
            }
            else
            {
                // For 2D images calibration comes from the data set's pixel spacing for the
                // current frame; a false result means the ruler cannot be measured.
                calibrated = image.DataSet.TryGetPixelSpacing(out spacingX, out spacingY, out units, RectangleF.Empty, image.Frame);
            }

            // With no calibration every output is zero, so callers draw no ticks and get a spacing
            // of 0.
            if (!calibrated)
            {
                tickCount = 0;
                ticksPerMajor = 0;
                stepY = 0;
                stepX = 0;
                tickSize = SizeF.Empty;
                return;
            }

            // The length of a transformed unit vector gives how many screen pixels one image pixel
            // spans along each axis.
            scaleX = DicomHelpers.Diagonal(MatrixExtensions.AbsoluteTransformSize(imageMatrix, new SizeF((float)1, (float)0)));
            scaleY = DicomHelpers.Diagonal(MatrixExtensions.AbsoluteTransformSize(imageMatrix, new SizeF((float)0, (float)1)));

            // The ruler's direction comes from the larger side of the label area.
            horizontal = Math.Abs(Area.Width) > Math.Abs(Area.Height);
            unitsPerPixelX = spacingX / scaleX;
            unitsPerPixelY = spacingY / scaleY;

            if (horizontal)
            {
                length = screenArea.Width * unitsPerPixelX;
                screenLength = screenArea.Width;
                tickSize = new SizeF(0, screenArea.Height);
            }
            else
            {
                length = screenArea.Height * unitsPerPixelY;
                screenLength = screenArea.Height;
                tickSize = new SizeF(screenArea.Width, 0);
            }

            // This is the physical length covered by RulerSpacing screen pixels; for example, a
            // 400-pixel-wide area at 0.5 mm per pixel is 200 mm long, and a RulerSpacing of 10
            // gives 5 mm.
            tickSpacing = length * RulerSpacing / screenLength;

            // Adding and then removing 10 makes the int cast round down for spacings below 1 as
            // well: 0.3 has log10 -0.52, (int)9.48 = 9, and 9 - 10 = -1 gives a decade of 0.1 and
            // a mantissa of 3.
            decade = Math.Pow(10, (int)(Math.Log10(tickSpacing) + 10) - 10);
            mantissa = tickSpacing / decade;

            // The mantissa is snapped down to 5, 2 or 1, and ticksPerMajor is chosen so that a
            // major tick falls every ten decades; a mantissa of 3 becomes 2, giving ticks every
            // 0.2 and a major tick every 5 ticks, which is every 1.0.
            if (mantissa >= 5)
            {
                mantissa = 5; ticksPerMajor = 2;
            }
            else if (mantissa >= 2)
            {
                mantissa = 2; ticksPerMajor = 5;
            }
            else
            {
                mantissa = 1; ticksPerMajor = 10;
            }
            tickSpacing = (float)(mantissa * decade);
            tickCount = (int)(length / tickSpacing);

            // RoundToLarge trims the count to a whole number of major intervals.
            if (RulerOptions.HasFlag(Enums.RulerOptions.RoundToLarge))
                tickCount = tickCount / ticksPerMajor * ticksPerMajor;

            // The low two bits of RulerOptions set how much of the leftover length shifts the
            // origin: 0 none, 1 half, 2 all; for example, length 23 with spacing 5 and 4 ticks
            // leaves 3, and bit value 1 shifts it by 1.5.
            offset = (length - tickCount * tickSpacing) * (((int)RulerOptions & 3) / 2f);

            if (horizontal)
            {
                // Steps are converted back from physical units into screen pixels along the
                // ruler's direction.
                stepX = tickSpacing / unitsPerPixelX;
                stepY = 0;
                origin = origin + new SizeF(offset / unitsPerPixelX, 0);
            }
            else
            {
                stepY = tickSpacing / unitsPerPixelY;
                stepX = 0;
                origin = origin + new SizeF(0, offset / unitsPerPixelY);
            }
        }

        public float GetTickSpacing(bool MajorTicks, DicomImage Image, DicomViewer Viewer)
        {
            Matrix labelMatrix; Matrix imageMatrix;
            string sUnits;

            labelMatrix = Matrix(Viewer, 0);
            imageMatrix = Image.Matrix(Viewer);

            // Major ticks use the Idle state, which multiplies by ticksPerMajor; otherwise Active
            // returns the plain minor spacing.
            return ComputeTickSize(MajorTicks ? ChildLabelState.Idle : ChildLabelState.Active, Image, labelMatrix, imageMatrix, Viewer.o(), out sUnits);
        }

        internal float ComputeTickSize(ChildLabelState state, DicomImage image, Matrix labelMatrix, Matrix imageMatrix, Size viewSize, out string units)
        {
            float spacing;
            int tickCount; int ticksPerMajor;
            SizeF tickSize; PointF origin;
            float stepX, stepY;

            // Labels that are not rulers, or have no image, return 0 with empty units.
            spacing = 0;
            units = "";

            if (LabelType == Enums.LabelType.Ruler && image != null)
            {
                CalculateRulerTicks(out tickCount, out spacing, out ticksPerMajor, out tickSize, out stepX, out stepY, labelMatrix, imageMatrix, image, viewSize, out origin, out units);
                // Idle gives the major spacing, Done gives the whole ruler length, and any other
                // state keeps the minor spacing; the absolute value is returned.
                switch (state)
                {
                    case ChildLabelState.Idle:
                        spacing *= ticksPerMajor;
                        break;
                    case ChildLabelState.Done:
                        spacing *= tickCount;
                        break;
                }
            }
            return Math.Abs(spacing);
        }
    }
}
