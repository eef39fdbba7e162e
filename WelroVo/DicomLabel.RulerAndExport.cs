using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Media.Media3D;

using WelroVo.Enums;

namespace WelroVo
{
    /// <summary>
    /// This class implements a DicomLabel, which is used to draw markings on a DICOM image.
    /// </summary>
    public partial class DicomLabel
    {
        #region Methods

        void WriteDicomAttributes(DicomDataSet dataSet, SizeF size, DicomImage image)
        {
            // Private creator for the group; the following 7A elements belong to this block and
            // must come after it.
            dataSet.Add(0x6E15, 0x007A, "WelroVo Additional Label Attributes");
            Matrix imageMatrix = image.Matrix((SizeF)Size.Truncate(size));
            dataSet.Add(0x6E15, 0x7A10, "SS", (ushort)GraphicsExtensions.PenDashStyle(Pen));
            dataSet.Add(0x6E15, 0x7A11, "SS", (ushort)GraphicsExtensions.PenWidth(Pen));
            dataSet.Add(0x6E15, 0x7A1A, "SL", GraphicsExtensions.PenColor(Pen).ToArgb());
            dataSet.Add(0x6E15, 0x7A23, "US", (ushort)Angle);

            if (HasText())
            {
                dataSet.Add(0x6E15, 0x7A00, Font.Name);
                float fontSize = Font.Size;
                // For the 1000-cell scale the font size is stored in display units, using the
                // smaller axis so the text fits both ways.
                if (IsCellScale() && IsRulerOrSpecial() && ScaleMode == ScaleMode.doLabelScaleCell1000)
                {
                    float cellScale = 1000f;
                    Size displaySize = image.GetRoundedDisplayRect(imageMatrix).Size;
                    float scale = Math.Min(displaySize.Width / cellScale, displaySize.Height / cellScale);
                    fontSize *= scale;
                }
                // Never stored below 1.
                dataSet.Add(0x6E15, 0x7A01, "US", Math.Max(fontSize, 1f));
                dataSet.Add(0x6E15, 0x7A03, "US", AutoSizeMode == AutoSizeMode.Auto ? 1 : 0);
                dataSet.Add(0x6E15, 0x7A20, "US", AutoSizeMode);

                dataSet.Add(0x6E15, 0x7A04, "US", ShowTextBox ? 1 : 0);
                dataSet.Add(0x6E15, 0x7A05, "US", ScaleFontSize && ScaleMode != 0 ? 1 : 0);
                // Shadow attributes are written only when a shadow is present.
                if (Shadow > 0)
                {
                    dataSet.Add(0x6E15, 0x7A15, "US", Shadow);
                    dataSet.Add(0x6E15, 0x7A16, "SL", ShadowColor.ToArgb());
                }
                // Packs both alignments into one value: horizontal alignment plus four times the
                // line alignment, e.g. Center (1) with Far (2) gives 9.
                ushort alignment = (ushort)((ushort)StringFormat.Alignment + 4 * (ushort)StringFormat.LineAlignment);
                dataSet.Add(0x6E15, 0x7A0F, alignment);
                if (TextBrush is SolidBrush)
                {
                    dataSet.Add(0x6E15, 0x7A18, "SL", ((SolidBrush)TextBrush).Color.ToArgb());
                }
                dataSet.Add(0x6E15, 0x7A21, "US", RotationMode);
                dataSet.Add(0x6E15, 0x7A22, "US", RotationCentre);
                dataSet.Add(0x6E15, 0x7A24, "FL", PointConverter.PointFToArray(RotationPoint));
            }
            if (Brush is SolidBrush)
            {
                dataSet.Add(0x6E15, 0x7A19, "SL", ((SolidBrush)Brush).Color.ToArgb());
            }
            dataSet.Add(0x6E15, 0x7A06, "US", IsCellScale() ? 1 : 0);
            // The size is stored only for unscaled labels, where positions depend on it.
            if (ScaleMode == 0)
            {
                dataSet.Add(0x6E15, 0x7A07, "US", (ushort)size.Width);
                dataSet.Add(0x6E15, 0x7A08, "US", (ushort)size.Height);
            }
            if (LabelType == LabelType.Special)
            {
                dataSet.Add(0x6E15, 0x7A0E, NonNullText);
            }
            // Rulers and arrows skip the type and area attributes.
            if (LabelType != LabelType.Ruler && LabelType != LabelType.Arrow)
            {
                dataSet.Add(0x6E15, 0x7A09, "US", (ushort)LabelType);
                dataSet.Add(0x6E15, 0x7A0A, "US", (ushort)Area.Left);
                dataSet.Add(0x6E15, 0x7A0B, "US", (ushort)Area.Top);
                dataSet.Add(0x6E15, 0x7A0C, "US", (ushort)Area.Width);
                dataSet.Add(0x6E15, 0x7A0D, "US", (ushort)Area.Height);
            }
            if (Tag != null)
            {
                dataSet.Add(0x6E15, 0x7A14, "LT", Tag.ToString());
            }
        }

        /// <summary>
        /// Creates attributes for this label to be exported as a pseudo segmentation object
        /// </summary>
        /// <param name="LabelDataSet">The data set to receive the attributes.</param>
        /// <param name="UsePrivate">Whether private attributes may be used.</param>
        public virtual void OnExport(DicomDataSet LabelDataSet, bool UsePrivate)
        {
            //does nothing
        }

        /// <summary>
        /// Restores attributes exported as a pseudo segmentation object
        /// </summary>
        /// <param name="LabelDataSet">The data set holding the exported attributes.</param>
        public virtual void OnImport(DicomDataSet LabelDataSet)

        {
            //nothing at this level
        }


        /// <summary>
        /// private internal method to calculate the tick layout of a ruler label.
        /// Allows for 3D images, whose spacing is always in mm.
        /// </summary>
        /// <param name="nPoints">Number of tick intervals along the ruler.</param>
        /// <param name="majorTick">Distance between ticks in measurement units.</param>
        /// <param name="minorTick">Number of ticks between full length ticks.</param>
        /// <param name="tickSpacing">Size of a full length tick on screen.</param>
        /// <param name="measurementUnits">Horizontal screen step between ticks.</param>
        /// <param name="tickSpacingHeight">Vertical screen step between ticks.</param>
        /// <param name="worldMatrix">Matrix used to place the label area on screen.</param>
        /// <param name="screenMatrix">Matrix used to measure the size of one pixel.</param>
        /// <param name="image">The image being measured.</param>
        /// <param name="size">The display size.</param>
        /// <param name="screenPoints">Screen position of the first tick.</param>
        /// <param name="varText">The measurement units.</param>
        void ComputeRulerLayout(out int nPoints, out float majorTick, out int minorTick, out SizeF tickSpacing, out float measurementUnits, out float tickSpacingHeight, Matrix worldMatrix, Matrix screenMatrix, DicomImage image, Size size, out PointF screenPoints, out string varText)

        {
            if (image == null)
                throw new DicomException(null, 414);

            RectangleF screenArea = MatrixExtensions.TransformRectangleF(worldMatrix, this.Area, false);
            screenPoints = DicomHelpers.TopLeftF(screenArea);
            majorTick = 0f;

            float measX, measY;
            bool worldCoords;
            if (image is DicomImage3D)
            {
                worldCoords = true;
                varText = "mm";
                // 3D spacing is already given for the display size, so an identity matrix keeps px
                // and py at 1.
                screenMatrix = new Matrix();
                measX = measY = ((DicomImage3D)image).WorldSizeOfPixel(size);
            }
            else
            {
                worldCoords = image.DataSet.TryGetPixelSpacing(out measX, out measY, out varText, new Rectangle(0, 0, 0, 0), image.Frame);
            }

            // Without a known spacing every output is zero, which callers treat as no ruler.
            if (!worldCoords)
            {
                nPoints = 0;
                minorTick = 0;
                tickSpacingHeight = 0f;
                measurementUnits = 0f;
                tickSpacing = SizeF.Empty;
                return;
            }

            // what size is one pixel in x and y?
            float px = DicomHelpers.Diagonal(MatrixExtensions.AbsoluteTransformSize(screenMatrix, new SizeF(1, 0)));
            float py = DicomHelpers.Diagonal(MatrixExtensions.AbsoluteTransformSize(screenMatrix, new SizeF(0, 1)));

            // The longer side of the area decides the ruler direction; ticks are laid out along it
            // and drawn across the other side.
            Boolean horiz = Math.Abs(this.Area.Width) > Math.Abs(this.Area.Height);

            // Measured units per screen unit along each axis; the ratio of physical pixel spacing
            // to the on-screen size of one image pixel.
            float xpixspacing = (measX / px);
            float ypixspacing = (measY / py);

            float length;
            float screenLength;
            if (horiz)
            {
                length = screenArea.Width * xpixspacing;
                screenLength = screenArea.Width;
                tickSpacing = new SizeF(0f, screenArea.Height);
            }
            else
            {
                length = screenArea.Height * ypixspacing;
                screenLength = screenArea.Height;
                tickSpacing = new SizeF(screenArea.Width, 0f);
            }
            // Interval in measured units that covers RulerSpacing screen units, e.g. 200 mm across
            // 400 screen units with RulerSpacing 20 gives 10 mm.
            majorTick = length * this.RulerSpacing / screenLength;

            // the interval could have any value !
            // need to scale it up to a multiple of 1,2,5 and some factor of 10

            double l10 = Math.Log10(majorTick) + 10;
            // Floor of the decade, e.g. majorTick 0.37 gives l10 9.568, (int) 9, so lovl10 = 10^-1
            // = 0.1 and remainder 3.7; the +10 keeps the cast truncating toward the lower decade
            // for values below 1.
            double lovl10 = Math.Pow(10, (int)l10 - 10);
            double remainder = majorTick / lovl10;

            // Rounds the interval down to 1, 2 or 5 times the decade; minorTick is then chosen so
            // that minorTick * remainder = 10, i.e. a full length tick falls on every whole decade
            // (3.7 becomes 2 with a full tick every 5 intervals).
            if (remainder >= 5)
            {
                remainder = 5;
                minorTick = 2;
            }
            else if (remainder >= 2)
            {
                remainder = 2;
                minorTick = 5;
            }
            else
            {
                remainder = 1;
                minorTick = 10;

            }

            majorTick = (float)(lovl10 * remainder);
            nPoints = (int)(length / majorTick);
            if (EnumHelper.HasAllFlags(RulerOptions, RulerOptions.RoundToLarge))
            {
                nPoints = nPoints / minorTick * minorTick;
            }

            // The low two bits of RulerOptions place the leftover length: 0 puts it all at the far
            // end, 1 splits it evenly, 2 puts it all before the first tick. E.g. length 47,
            // interval 5, 9 intervals: leftover 2, offset 0, 1 or 2 units.
            float offset = (length - nPoints * majorTick) * (((int)this.RulerOptions & 3) / 2f);

            if (horiz)
            {
                measurementUnits = majorTick / xpixspacing;
                tickSpacingHeight = 0f;
                screenPoints += new SizeF(offset / xpixspacing, 0f);
            }
            else
            {
                tickSpacingHeight = majorTick / ypixspacing;
                measurementUnits = 0f;
                screenPoints += new SizeF(0f, offset / ypixspacing);
            }
        }


        /// <summary>
        /// Returns the spacing between the tick marks on the ruler in a selected DicomImage coordinate system.
        /// </summary>
        /// <param name="MajorTicks">True to return the major tick spacing rather than the minor one.</param>
        /// <param name="Image">The image to be measured in.</param>
        /// <param name="Viewer">The viewer that contains the image.</param>
        /// <returns>The distance between the ruler ticks.</returns>
        public float GetTickSpacing(bool MajorTicks, DicomImage Image, DicomViewer Viewer)
        {
            // Tick spacing is only supported for 2D images here.
            if (Image is DicomImage3D)
            {
                throw new DicomException(545);
            }
            Matrix labelMatrix = Matrix(Viewer, 0);
            Matrix imageMatrix = Image.Matrix(Viewer);
            string units;
            // MeasureScaledLength maps true to the full tick spacing and false to the single
            // interval between ticks.
            return MeasureScaledLength(MajorTicks ? ExecutionStep.Start : ExecutionStep.Middle, Image, labelMatrix, imageMatrix, default(Size), out units);
        }

        internal float MeasureScaledLength(ExecutionStep step, DicomImage image, Matrix worldMatrix, Matrix screenMatrix, Size size, out string units)
        {
            float length = 0f;
            units = "";
            if (LabelType == LabelType.Ruler && image != null)
            {
                image.DisplaySize(screenMatrix);
                int tickCount;
                int minorTicks;
                SizeF tickSize;
                float stepX;
                float stepY;
                PointF start;
                this.ComputeRulerLayout(out tickCount, out length, out minorTicks, out tickSize, out stepX, out stepY, worldMatrix, screenMatrix, image, size, out start, out units);
                switch (step)
                {
                    // Start asks for the spacing of full length ticks, End for the full ruler
                    // length; any other step returns the single interval.
                    case ExecutionStep.Start:
                        length *= minorTicks;
                        break;
                    case ExecutionStep.End:
                        length *= tickCount;
                        break;
                }
            }
            return Math.Abs(length);
        }

        /// <summary>
        /// Computes the boundary coordinates of a graphical image
        /// </summary>
        /// <param name="area">The label area.</param>
        /// <param name="boundsCoords">The computed points.</param>
        /// <param name="image">The image the label is drawn on.</param>
        /// <param name="worldMatrix">Matrix used to place the label area on screen.</param>
        /// <param name="screenMatrix">Matrix used to measure the size of one pixel.</param>
        /// <param name="size">The display size.</param>
        /// <param name="screenPoints">The points of a polyline label.</param>
        /// <param name="scale">Scale applied to the arrow head.</param>
        /// <returns>The number of points computed.</returns>
        int BuildOutlinePoints(RectangleF area, out PointF[] boundsCoords, DicomImage image, Matrix worldMatrix, Matrix screenMatrix, Size size, PointF[] screenPoints, float scale = 1.0f)

        {
            int nResult = 0;
            boundsCoords = null;
            LabelType labelType = LabelType;
            switch (labelType)
            {
                case LabelType.Line:
                    boundsCoords = new PointF[2];
                    boundsCoords[0] = DicomHelpers.TopLeftF(area);
                    boundsCoords[1] = new PointF(area.Right, area.Bottom);
                    nResult = 2;
                    break;
                case LabelType.PolyLine:
                    nResult = screenPoints.Length;
                    // Copied so the caller can change the result without touching the label's own
                    // points.
                    boundsCoords = (PointF[])screenPoints.Clone();
                    break;
                case LabelType.Arrow:
                    {
                        boundsCoords = new PointF[5];
                        boundsCoords[0] = new PointF(area.Right, area.Bottom);
                        boundsCoords[1] = DicomHelpers.TopLeftF(area);
                        float cx = area.Left;
                        float cy = area.Top;
                        float px = area.Right;
                        float py = area.Bottom;
                        float xdiff2 = 0.5f;
                        double len = Math.Sqrt((cx - px) * (cx - px) + (cy - py) * (cy - py));
                        // A zero-length arrow leaves the head points at their defaults to avoid
                        // dividing by zero.
                        if (len == 0)
                        {
                            break;
                        }

                        // Head length is at least four pen widths, otherwise a quarter of the
                        // shaft capped at 10, then scaled.
                        double th = Math.Max(Pen.Width * 4d, Math.Min(10d, len / 4d)) * scale;
                        // Rotates the shaft vector by +0.5 rad and then by -0.5 rad, giving the
                        // two barbs about 29 degrees either side of the shaft at the tip.
                        double xdiff = (cx - px) * Math.Cos(xdiff2) - (cy - py) * Math.Sin(xdiff2);
                        double ydiff = (cy - py) * Math.Cos(xdiff2) + (cx - px) * Math.Sin(xdiff2);

                        // unit vector, multiply by desired length
                        xdiff *= th / len;
                        ydiff *= th / len;

                        boundsCoords[2] = new PointF((float)(cx - xdiff), (float)(cy - ydiff));

                        xdiff = (cx - px) * Math.Cos(-xdiff2) - (cy - py) * Math.Sin(-xdiff2);
                        ydiff = (cy - py) * Math.Cos(-xdiff2) + (cx - px) * Math.Sin(-xdiff2);

                        xdiff *= th / len;
                        ydiff *= th / len;


                        boundsCoords[3] = new PointF((float)(cx - xdiff), (float)(cy - ydiff));
                        // Ends back at the tip so the outline closes the head.
                        boundsCoords[4] = boundsCoords[1];
                        nResult = 5;
                        break;
                    }
                case LabelType.Ruler:
                    {
                        if (worldMatrix == null || screenMatrix == null)
                        {
                            throw new DicomException(108);
                        }
                        if (image == null)
                        {
                            break;
                        }
                        int tickCount;
                        int minorTicks;
                        float interval;
                        SizeF tickSize;
                        float stepX;
                        float stepY;
                        PointF start;
                        string units;
                        this.ComputeRulerLayout(out tickCount, out interval, out minorTicks, out tickSize, out stepX, out stepY, worldMatrix, screenMatrix, image, size, out start, out units);
                        // A zero-length ruler makes ComputeRulerLayout produce log of zero, so the
                        // interval can be NaN or infinite; no points are built in that case.
                        if (interval == 0 || float.IsNaN(interval) || float.IsInfinity(interval))
                        {
                            break;
                        }
                        // Each tick uses three points, base, tip and back to base, so one polyline
                        // draws them all; a count of n intervals has n + 1 ticks, hence 3n + 3.
                        nResult = Math.Abs(tickCount) * 3 + 3;
                        boundsCoords = new PointF[nResult];

                        // A negative count, from an area with negative width or height, walks the
                        // ticks backwards from the start point.
                        int direction = tickCount > 0 ? 1 : -1;
                        for (int i = 0; i <= Math.Abs(tickCount); i++)
                        {
                            int position = i * direction;
                            // Only every minorTicks-th tick is full length; the others are drawn
                            // at half size.
                            SizeF tick = position % minorTicks != 0 ? new SizeF(tickSize.Width / 2f, tickSize.Height / 2f) : tickSize;
                            boundsCoords[i * 3] = DicomHelpers.Add(start, new SizeF(position * stepX, position * stepY));
                            boundsCoords[i * 3 + 1] = DicomHelpers.Add(boundsCoords[i * 3], tick);
                            boundsCoords[i * 3 + 2] = boundsCoords[i * 3];
                        }
                        break;
                    }
                case LabelType.ReferenceLine:
                    // A method of its own: Mono cannot compile a body that uses Point3D
                    // (PresentationCore), and the other label types must not need it.
                    nResult = BuildReferenceLinePoints(image, size, ref boundsCoords);
                    break;
                default:
                    nResult = 0;
                    boundsCoords = new PointF[0];
                    break;
            }
            return nResult;
        }

        private int BuildReferenceLinePoints(DicomImage image, Size size, ref PointF[] boundsCoords)
        {
            if (image == null || RefImage == null)
            {
                return 0;
            }
            Plane3D? imagePlane = image.ImagePlane(image.Frame);
            Plane3D? refPlane = RefImage.ImagePlane(RefImage.Frame);
            if (!imagePlane.HasValue || !refPlane.HasValue)
            {
                return 0;
            }
            // Parallel planes have no intersection, so no line is built.
            Line3D? intersection = Plane3D.PlaneIntersection(imagePlane.Value, refPlane.Value);
            if (!intersection.HasValue)
            {
                return 0;
            }
            Line3D line = intersection.Value;
            // Pushes both ends 10000 units along the intersection line so the line
            // reaches across any displayed image.
            Point3D lineStart = line.Anchor + line.Direction * 10000d;
            Point3D lineEnd = line.Anchor - line.Direction * 10000d;
            boundsCoords = new PointF[] { image.WorldToScreen(lineStart, size), image.WorldToScreen(lineEnd, size) };
            return 2;
        }

        bool IsRulerOrSpecial()
        {
            if (LabelType != LabelType.Ruler && LabelType != LabelType.Special)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Gets the angle of the label area as displayed in the given image, in degrees.
        /// </summary>
        /// <param name="img">The image the label is displayed on.</param>
        /// <returns>The displayed angle in degrees.</returns>
        public float ScaledAngle(DicomImage img)
        {
            RectangleF displayedArea = MatrixExtensions.TransformRectangleF(img.CreateScrollMatrix(true), this.Area, false);
            return DicomHelpers.RadiansToDegrees(Math.Atan2(-displayedArea.Height, displayedArea.Width));
        }

        #endregion
    }
}
