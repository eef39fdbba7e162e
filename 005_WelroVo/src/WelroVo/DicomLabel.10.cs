/*
 * Writes a label's drawing and text attributes into a dataset, and builds the point lists used to
 * draw line, polyline, arrow, ruler and reference-line labels. Ruler work runs through
 * ComputeRulerLayout, which BuildGeometry uses to place ticks and MeasureTick uses to report
 * spacings; GetTickSpacing is the public entry to MeasureTick. ComputeRulerLayout maps the label
 * area to screen space, takes physical pixel spacing from the image, and rounds the tick interval
 * to 1, 2 or 5 times a power of ten. Reference lines come from intersecting the planes of the
 * image and RefImage.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using WelroVo.Enums;
using System.Windows.Media.Media3D;

namespace WelroVo
{
    public partial class DicomLabel
    {
        /// <summary>
        /// Every element goes under group 28181; text, scaling and area elements are written only
        /// when the label type or mode makes them relevant.
        /// </summary>
        private void WriteAttributes(DicomDataSet dataSet, SizeF displaySize, DicomImage image)
        {
            dataSet.Add(28181, 122, "WelroVo Additional Label Attributes");
            // This matrix, built from the truncated display size, is only read to measure image
            // bounds in the cell-scale font branch below.
            Matrix matrix = image.Matrix((SizeF)Size.Truncate(displaySize));
            dataSet.Add(28181, 31248, "SS", (ushort)DrawingExtensions.GetDashStyle(Pen));
            dataSet.Add(28181, 31249, "SS", (ushort)DrawingExtensions.GetPenWidth(Pen));
            dataSet.Add(28181, 31258, "SL", DrawingExtensions.GetPenColor(Pen).ToArgb());
            dataSet.Add(28181, 31267, "US", (ushort)Angle);

            if (IsFormatted())
            {
                dataSet.Add(28181, 31232, Font.Name);
                float fontSize = Font.Size;
                // In the per-mille cell mode the font size is relative to a 1000-unit cell, so it
                // is scaled by the smaller bounds ratio; bounds 500x800 give min(0.5, 0.8) = 0.5,
                // turning size 20 into 10.
                if (IsCellScaleMode() && ShowsText() && ScaleMode == ScaleMode.doLabelScaleCell1000)
                {
                    const float cellUnits = 1000f;
                    Size bounds = image.GetRoundedBounds(matrix).Size;
                    float factor = Math.Min(bounds.Width / cellUnits, bounds.Height / cellUnits);
                    fontSize *= factor;
                }
                // Clamped to at least 1 so a heavily scaled-down font never stores zero.
                dataSet.Add(28181, 31233, "US", Math.Max(fontSize, 1f));
                dataSet.Add(28181, 31235, "US", AutoSizeMode == AutoSizeMode.Auto ? 1 : 0);
                dataSet.Add(28181, 31264, "US", AutoSizeMode);
                dataSet.Add(28181, 31236, "US", ShowTextBox ? 1 : 0);
                dataSet.Add(28181, 31237, "US", (!ScaleFontSize || ScaleMode == ScaleMode.Image) ? 0 : 1);
                if (Shadow > 0)
                {
                    dataSet.Add(28181, 31253, "US", Shadow);
                    dataSet.Add(28181, 31254, "SL", ShadowColor.ToArgb());
                }
                // StringAlignment values run 0 to 2, so horizontal alignment sits in the low part
                // and line alignment is multiplied by 4; Center horizontally with Far vertically
                // gives 1 + 4*2 = 9.
                ushort alignment = (ushort)((ushort)StringFormat.Alignment + 4 * (ushort)StringFormat.LineAlignment);
                dataSet.Add(28181, 31247, alignment);
                // Only a solid brush has a single colour to store; other brush kinds write no text
                // colour.
                if (TextBrush is SolidBrush)
                {
                    dataSet.Add(28181, 31256, "SL", (TextBrush as SolidBrush).Color.ToArgb());
                }
                dataSet.Add(28181, 31265, "US", RotationMode);
                dataSet.Add(28181, 31266, "US", RotationCentre);
            }

            if (Brush is SolidBrush)
            {
                dataSet.Add(28181, 31257, "SL", (Brush as SolidBrush).Color.ToArgb());
            }
            dataSet.Add(28181, 31238, "US", IsCellScaleMode() ? 1 : 0);
            // The display size is stored only in Image scale mode, cast to ushort.
            if (ScaleMode == ScaleMode.Image)
            {
                dataSet.Add(28181, 31239, "US", (ushort)displaySize.Width);
                dataSet.Add(28181, 31240, "US", (ushort)displaySize.Height);
            }
            if (LabelType == LabelType.Special)
            {
                dataSet.Add(28181, 31246, NonNullText);
            }
            // Rulers and arrows do not write their type and area elements here.
            if (LabelType != LabelType.Ruler && LabelType != LabelType.Arrow)
            {
                dataSet.Add(28181, 31241, "US", (ushort)LabelType);
                dataSet.Add(28181, 31242, "US", (ushort)Area.Left);
                dataSet.Add(28181, 31243, "US", (ushort)Area.Top);
                dataSet.Add(28181, 31244, "US", (ushort)Area.Width);
                dataSet.Add(28181, 31245, "US", (ushort)Area.Height);
            }
            if (Tag != null)
            {
                dataSet.Add(28181, 31252, "LT", Tag.ToString());
            }
        }

        /// <summary>
        /// Called when exporting the label info into a DS.
        /// </summary>
        /// <param name="LabelDataSet">The DS.</param>
        /// <param name="UsePrivate">When true, the use of private attributes for additional informations is allowed.</param>
        public virtual void OnExport(DicomDataSet LabelDataSet, bool UsePrivate)
        {
        }

        /// <summary>
        /// Called when the label is imported from a DS. This is called before the label is added to a DicomAnnotation.
        /// </summary>
        public virtual void OnImport(DicomDataSet LabelDataSet)
        {
        }

        /// <summary>
        /// Produces the ruler's tick layout: tick count, physical tick spacing, minor ticks per
        /// major, tick length as a screen size, per-tick screen step and first tick position. A
        /// null image throws 414. If the image has no usable pixel spacing, it returns a tick
        /// spacing of 0 with zero counts, which callers treat as "nothing to draw".
        /// </summary>
        private void ComputeRulerLayout(out int tickCount, out float tickSpacing, out int minorPerMajor, out SizeF tickSize, out float stepX, out float stepY, Matrix viewerMatrix, Matrix imageMatrix, DicomImage image, Size displaySize, out PointF start, out string unit)
        {
            float spacingX, spacingY;
            bool scaled;
            if (image == null)
            {
                throw new DicomException((DicomErrorSource)null, 414);
            }
            RectangleF screenArea = MatrixExtensions.TransformRectangleF(viewerMatrix, Area, false);
            start = ArrayFactory.GetLocation(screenArea);
            tickSpacing = 0;

            // For 3D images the image matrix is replaced by an identity matrix, so the axis scales
            // below are 1 and the per-pixel size comes straight from Scaling(displaySize), always
            // in millimetres.
            if (image is DicomImage3D)
            {
                scaled = true;
                unit = "mm";
                imageMatrix = new Matrix();
                spacingX = spacingY = (image as DicomImage3D).Scaling(displaySize);
            }
            else
            {
                scaled = image.DataSet.TryGetPixelSpacing(out spacingX, out spacingY, out unit, default(RectangleF), image.Frame);
            }

            if (!scaled)
            {
                tickCount = minorPerMajor = 0;
                stepY = stepX = 0;
                tickSize = SizeF.Empty;
                return;
            }

            // Lengths of the transformed unit vectors give screen pixels per image pixel on each
            // axis; dividing pixel spacing by them yields physical units per screen pixel.
            float scaleX = ArrayFactory.Length(MatrixExtensions.GetAbsoluteSize(imageMatrix, new SizeF(1f, 0f)));
            float scaleY = ArrayFactory.Length(MatrixExtensions.GetAbsoluteSize(imageMatrix, new SizeF(0f, 1f)));
            // The ruler runs along the larger extent of Area; equal extents count as vertical.
            bool horizontal = Math.Abs(Area.Width) > Math.Abs(Area.Height);
            float unitsPerPixelX = spacingX / scaleX;
            float unitsPerPixelY = spacingY / scaleY;
            float length, pixels;
            if (horizontal)
            {
                length = screenArea.Width * unitsPerPixelX;
                pixels = screenArea.Width;
                tickSize = new SizeF(0, screenArea.Height);
            }
            else
            {
                length = screenArea.Height * unitsPerPixelY;
                pixels = screenArea.Height;
                tickSize = new SizeF(screenArea.Width, 0);
            }
            // Physical length covered by RulerSpacing screen pixels; 100 mm across 200 px with
            // RulerSpacing 15 gives 7.5 mm.
            tickSpacing = length * RulerSpacing / pixels;
            // Power of ten at or below tickSpacing; adding and removing 10 makes the int cast
            // round down for small logarithms. 7.5 gives int(10.875) - 10 = 0, so 1; 0.03 gives
            // int(8.48) - 10 = -2, so 0.01 and mantissa 3.
            double magnitude = Math.Pow(10, (int)(Math.Log10(tickSpacing) + 10) - 10);
            double mantissa = tickSpacing / magnitude;
            // The mantissa snaps down to 5, 2 or 1, and minorPerMajor is chosen so a major tick
            // always spans 10 times the magnitude; 7.5 mm becomes 5 mm ticks with a major every 2,
            // that is every 10 mm.
            if (mantissa >= 5)
            {
                mantissa = 5;
                minorPerMajor = 2;
            }
            else if (mantissa >= 2)
            {
                mantissa = 2;
                minorPerMajor = 5;
            }
            else
            {
                mantissa = 1;
                minorPerMajor = 10;
            }
            tickSpacing = (float)(mantissa * magnitude);
            // Truncated count of whole ticks; 100 mm at 5 mm gives 20. A negative area extent
            // gives a negative length and count.
            tickCount = (int)(length / tickSpacing);
            if (RulerOptions.HasFlag(RulerOptions.RoundToLarge))
            {
                // RoundToLarge cuts the count down to a multiple of minorPerMajor so the ruler
                // ends on a major tick; 23 with 2 per major becomes 22.
                tickCount = tickCount / minorPerMajor * minorPerMajor;
            }
            // The low two bits of RulerOptions divided by 2 give the share of the leftover length
            // used to shift the first tick; 103 mm with 20 ticks of 5 mm leaves 3 mm, and bits 1
            // shift by 1.5 mm.
            float offset = (length - tickCount * tickSpacing) * (((int)RulerOptions & 3) / 2f);
            if (horizontal)
            {
                // Converts the physical spacing back to screen pixels; 5 mm at 0.5 mm per pixel is
                // a 10 px step.
                stepX = tickSpacing / unitsPerPixelX;
                stepY = 0;
                start = start + new SizeF(offset / unitsPerPixelX, 0);
            }
            else
            {
                stepY = tickSpacing / unitsPerPixelY;
                stepX = 0;
                start = start + new SizeF(0, offset / unitsPerPixelY);
            }
        }

        /// <summary>
        /// Calculate the physical distance of major or minor ticks.
        /// </summary>
        /// <param name="MajorTicks"></param>
        public float GetTickSpacing(bool MajorTicks, DicomImage Image, DicomViewer Viewer)
        {
            // 3D images are rejected with 545 before any matrix is built; the default display size
            // passed below is only read on the 3D path.
            if (Image is DicomImage3D)
            {
                throw new DicomException(545);
            }
            Matrix viewerMatrix = Matrix(Viewer, 0);
            Matrix imageMatrix = Image.Matrix(Viewer);
            string unit;
            return MeasureTick(MajorTicks ? LabelStateKind.Major : LabelStateKind.Minor, Image, viewerMatrix, imageMatrix, default(Size), out unit);
        }

        /// <summary>
        /// Internal method which is used to calculate the spatial dimensions of the label for dimensioning
        /// </summary>
        internal float MeasureTick(LabelStateKind kind, DicomImage image, Matrix viewerMatrix, Matrix imageMatrix, Size displaySize, out string unit)
        {
            // Labels that are not rulers, or a null image, return 0 with an empty unit.
            float spacing = 0;
            unit = "";
            if (LabelType == LabelType.Ruler && image != null)
            {
                int tickCount, minorPerMajor;
                SizeF tickSize;
                float stepX, stepY;
                PointF start;
                image.DisplaySize(imageMatrix);
                ComputeRulerLayout(out tickCount, out spacing, out minorPerMajor, out tickSize, out stepX, out stepY, viewerMatrix, imageMatrix, image, displaySize, out start, out unit);
                // Minor returns the raw tick spacing, Major multiplies by minorPerMajor and Scaled
                // by tickCount; 5 mm ticks with 2 per major give 10 mm, and 20 ticks give 100 mm.
                // The absolute value hides negative counts.
                switch (kind)
                {
                    case LabelStateKind.Major:
                        spacing *= minorPerMajor;
                        break;
                    case LabelStateKind.Minor:
                        break;
                    case LabelStateKind.Scaled:
                        spacing *= tickCount;
                        break;
                }
            }
            return Math.Abs(spacing);
        }

        /// <summary>
        /// Returns the number of usable points and fills points for the current label type; callers
        /// should rely on the count, since some early exits leave points null or only partly
        /// filled. Polyline points are cloned, so the caller's array is not shared.
        /// </summary>
        private int BuildGeometry(RectangleF area, out PointF[] points, DicomImage image, Matrix viewerMatrix, Matrix imageMatrix, Size displaySize, PointF[] polyPoints, float arrowScale = 1)
        {
            int count = 0;
            points = null;
            LabelType type = LabelType;
            switch (type)
            {
                case LabelType.Line:
                    points = new PointF[2];
                    points[0] = ArrayFactory.GetLocation(area);
                    points[1] = new PointF(area.Right, area.Bottom);
                    count = 2;
                    break;
                case LabelType.PolyLine:
                    count = polyPoints.Length;
                    points = polyPoints.Clone() as PointF[];
                    break;
                case LabelType.Arrow:
                    {
                        // Order is shaft end, tip, one head wing, the other wing, tip again. A
                        // zero-length arrow leaves the count at 0.
                        points = new PointF[5];
                        points[0] = new PointF(area.Right, area.Bottom);
                        points[1] = ArrayFactory.GetLocation(area);
                        float x1 = area.Left, y1 = area.Top;
                        float x2 = area.Right, y2 = area.Bottom;
                        float angle = 0.5f;
                        double length = Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));
                        if (length == 0)
                        {
                            break;
                        }
                        // Head length is at least four pen widths, otherwise a quarter of the
                        // shaft capped at 10, then multiplied by arrowScale; pen 1 with shaft 100
                        // gives 10, shaft 20 gives 5.
                        double headLength = Math.Max(Pen.Width * 4d, Math.Min(10d, length / 4d)) * arrowScale;
                        // The end-to-tip vector is rotated by plus and minus 0.5 radians, scaled
                        // to headLength and subtracted from the tip, placing each wing behind it.
                        float x = (float)(area.Left - ((x1 - x2) * Math.Cos(angle) - (y1 - y2) * Math.Sin(angle)) * headLength / length);
                        float y = (float)(area.Top - ((y1 - y2) * Math.Cos(angle) + (x1 - x2) * Math.Sin(angle)) * headLength / length);
                        points[2] = new PointF(x, y);
                        x = (float)(area.Left - ((x1 - x2) * Math.Cos(-angle) - (y1 - y2) * Math.Sin(-angle)) * headLength / length);
                        y = (float)(area.Top - ((y1 - y2) * Math.Cos(-angle) + (x1 - x2) * Math.Sin(-angle)) * headLength / length);
                        points[3] = new PointF(x, y);
                        points[4] = points[1];
                        count = 5;
                        break;
                    }
                case LabelType.Ruler:
                    {
                        // Null matrices throw 108 even before the null-image check.
                        if (viewerMatrix == null || imageMatrix == null)
                        {
                            throw new DicomException(108);
                        }
                        count = 0;
                        if (image == null)
                        {
                            break;
                        }
                        int tickCount, minorPerMajor;
                        float spacing, stepX, stepY;
                        SizeF tickSize;
                        PointF start;
                        string unit;
                        ComputeRulerLayout(out tickCount, out spacing, out minorPerMajor, out tickSize, out stepX, out stepY, viewerMatrix, imageMatrix, image, displaySize, out start, out unit);
                        // No pixel calibration gives spacing 0, so the ruler yields count 0 and a
                        // null points array.
                        if (spacing == 0 || float.IsNaN(spacing) || float.IsInfinity(spacing))
                        {
                            break;
                        }
                        // Each tick uses three points (base, tick end, back to base) so one
                        // polyline traces both spine and ticks; ticks 0 through |tickCount|
                        // inclusive need |tickCount|*3+3 points, 63 for 20 ticks.
                        count = Math.Abs(tickCount) * 3 + 3;
                        points = new PointF[count];
                        // A negative tick count walks backwards: step carries the sign into the
                        // stepX/stepY offsets.
                        int direction = tickCount > 0 ? 1 : -1;
                        for (int i = 0; i <= Math.Abs(tickCount); i++)
                        {
                            int step = i * direction;
                            // Indices divisible by minorPerMajor, including 0, get full-length
                            // major ticks; the rest are half length.
                            SizeF size = step % minorPerMajor != 0 ? new SizeF(tickSize.Width / 2f, tickSize.Height / 2f) : tickSize;
                            points[i * 3] = ArrayFactory.Offset(start, new SizeF(step * stepX, step * stepY));
                            points[i * 3 + 1] = ArrayFactory.Offset(points[i * 3], size);
                            points[i * 3 + 2] = points[i * 3];
                        }
                        break;
                    }
                case LabelType.ReferenceLine:
                    {
                        if (image == null || RefImage == null)
                        {
                            break;
                        }
                        Plane3D? imagePlane = image.ImagePlane(image.Frame);
                        Plane3D? refPlane = RefImage.ImagePlane(RefImage.Frame);
                        if (!imagePlane.HasValue || !refPlane.HasValue)
                        {
                            break;
                        }
                        Line3D? intersection = Plane3D.PlaneIntersection(imagePlane.Value, refPlane.Value);
                        if (!intersection.HasValue)
                        {
                            break;
                        }
                        // The intersection line is extended far in both directions from its anchor
                        // so the projected segment crosses the whole view.
                        Point3D end1 = intersection.Value.Anchor + intersection.Value.Direction * 10000d;
                        Point3D end2 = intersection.Value.Anchor - intersection.Value.Direction * 10000d;
                        count = 2;
                        points = new PointF[] { image.WorldToScreen(end1, displaySize), image.WorldToScreen(end2, displaySize) };
                        break;
                    }
                default:
                    count = 0;
                    points = new PointF[0];
                    break;
            }
            return count;
        }

        /// <summary>
        /// Only rulers and Special labels show text.
        /// </summary>
        private bool ShowsText()
        {
            if (LabelType != LabelType.Ruler)
            {
                return LabelType == LabelType.Special;
            }
            return true;
        }

        /// <summary>
        /// Gets the angle(s) of this label after the currently set zoom factor is considered.
        /// </summary>
        /// <param name="img">Reference image for which to calculate the rotation.</param>
        public float ScaledAngle(DicomImage img)
        {
            // Angle of the area diagonal after the scroll matrix; Height is negated because screen
            // y grows downward, so width 10 and height -10 give atan2(10, 10) = 45 degrees.
            var scaledArea = MatrixExtensions.TransformRectangleF(img.CreateScrollMatrix(true), Area, false);
            return ArrayFactory.ToDegrees(Math.Atan2(-scaledArea.Height, scaledArea.Width));
        }
    }
}
