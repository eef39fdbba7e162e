/*
 * Samples the image pixels that lie under a region-of-interest label, and builds thresholding,
 * min/max statistics, distance units and pointer hit testing on top of that sampling.
 * GetPixelValues is the shared sampler: it clips the label's hit-region bounds to the image,
 * requests those pixels synchronously, and keeps the value and/or coordinate of every pixel
 * accepted by IsPointInRotatedRegion, with optional rescale. Threshold, ROIMin and ROIMax call it
 * after rejecting line-like and text labels. HitTest works in screen space instead, through the
 * transform matrix chosen by ScaleMode.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
    public partial class DicomLabel
    {
        /// <summary>
        /// Fills values and locations in parallel, and count is the number of slots actually used.
        /// Both arrays are sized for the whole clipped bounding rectangle, so entries at index
        /// count and above stay at their default values.
        /// </summary>
        private void GetPixelValues(out double[] values, out int count, bool wantValues, bool applyRescale, out PointF[] locations, bool wantLocations, DicomImage image)
        {
            // The monochrome check only applies when values are requested, so a call that wants
            // only locations works on any photometric interpretation.
            if (wantValues &&
                image.DataSet.EffectivePhotometricInterpretation != "MONOCHROME1" &&
                image.DataSet.EffectivePhotometricInterpretation != "MONOCHROME2")
            {
                throw new DicomException((DicomCodec)null, 412);
            }

            count = 0;

            // Line-like and text labels get one-element arrays, but count stays 0, so no sample is
            // really produced.
            if (IsLinearShape() || IsAnnotated())
            {
                if (wantValues)
                {
                    values = new double[1];
                }
                else
                {
                    values = null;
                }

                if (wantLocations)
                {
                    locations = new PointF[1];
                }
                else
                {
                    locations = null;
                }

                return;
            }

            int bytes = image.Bytes;
            int width = image.Size.Width;
            Region region;
            RectangleF regionBounds;
            CreateHitRegion(out region, out regionBounds);
            // Adding 1 before truncating keeps the pixel that holds a fractional right or bottom
            // edge: a region spanning x 10.4 to 20.7 gives Left 10 and Right 21, so columns 10 to
            // 20 are scanned.
            Rectangle bounds = Rectangle.FromLTRB((int)regionBounds.Left, (int)regionBounds.Top, (int)(regionBounds.Right + 1), (int)(regionBounds.Bottom + 1));

            // The rotation pivot is taken before clipping, so it is the centre of the whole label,
            // not of its visible part. Integer division applies here: a width of 11 adds 5.
            PointF centre = new PointF(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);

            // Clipping to the image keeps y * width + x inside the pixel buffer. A label wholly
            // outside the image leaves empty bounds, zero-length arrays and count 0.
            bounds.Intersect(new Rectangle(0, 0, image.Size.Width, image.Size.Height));

            if (wantValues)
            {
                values = new double[bounds.Width * bounds.Height];
            }
            else
            {
                values = null;
            }

            if (wantLocations)
            {
                locations = new PointF[bounds.Width * bounds.Height];
            }
            else
            {
                locations = null;
            }

            double cos = 1;
            double sin = 0;

            // Only bounded shapes are rotated. Every other shape keeps cos 1 and sin 0, which is
            // no rotation.
            if (IsBoundedShape())
            {
                cos = Math.Cos(DicomUtilities.DegreesToRadians(Angle));
                sin = Math.Sin(DicomUtilities.DegreesToRadians(Angle));
            }

            PixelRequest request = new PixelRequest(DicomUtilities.ToNormalizedRectangle(bounds, image.Size), 1.0f, RequestType.Synchronous, image.Frame, 1);

            // Images with a sample size other than 1 or 2 bytes are not sampled, so count stays 0.
            if (bytes == 1)
            {
                byte[] pixels = image.GetPixelBytes(-1, request);

                for (int y = bounds.Top; y < bounds.Bottom; y++)
                {
                    for (int x = bounds.Left; x < bounds.Right; x++)
                    {
                        if (!IsPointInRotatedRegion(region, new PointF(x, y), centre, cos, sin))
                        {
                            continue;
                        }

                        if (wantValues)
                        {
                            // Pixels are indexed by absolute image coordinates, using the full
                            // image width as the row stride.
                            values[count] = pixels[y * width + x];
                        }

                        if (wantLocations)
                        {
                            locations[count] = new PointF(x, y);
                        }

                        count++;
                    }
                }
            }
            else if (bytes == 2)
            {
                int pixelRepresentation = image.PixelRepresentation;

                ushort[] pixels = image.GetPixelWords(-1, null, request);

                for (int y = bounds.Top; y < bounds.Bottom; y++)
                {
                    for (int x = bounds.Left; x < bounds.Right; x++)
                    {
                        if (!IsPointInRotatedRegion(region, new PointF(x, y), centre, cos, sin))
                        {
                            continue;
                        }

                        if (wantValues)
                        {
                            // A nonzero pixel representation marks signed data, so the word is
                            // reinterpreted as a short: 0xFFFF becomes -1 instead of 65535.
                            if (pixelRepresentation != 0)
                            {
                                values[count] = (short)pixels[y * width + x];
                            }
                            else
                            {
                                values[count] = pixels[y * width + x];
                            }
                        }

                        if (wantLocations)
                        {
                            locations[count] = new PointF(x, y);
                        }

                        count++;
                    }
                }
            }

            // The rescale is applied only to the first count entries and is skipped when it is the
            // identity. For example, slope 1 and intercept -1024 turn a stored 1000 into -24.
            if (wantValues && applyRescale)
            {
                float slope;
                float intercept;

                image.DataSet.GetRescale(out slope, out intercept, false, image.Frame);

                if (intercept != 0 || slope != 1)
                {
                    for (int i = 0; i < count; i++)
                    {
                        values[i] = values[i] * slope + intercept;
                    }
                }
            }
        }

        /// <summary>
        /// A method for obtaining distance measurement units from the ruler labels in the overlay.
        /// </summary>
        /// <param name="Image">The image containing the ruler</param>
        /// <returns>The label's distance units</returns>
        public string ROIDistanceUnits(DicomImage Image)
        {
            // No viewer is passed, so the cell bounds are looked up with a null viewer.
            return GetDistanceUnits(Image, null, 0);
        }

        /// <summary>
        /// A method for obtaining distance measurement units from the ruler labels in the overlay.
        /// </summary>
        /// <param name="Viewer">The viewer containing the image with the given label</param>
        /// <param name="Index">The index of the image containing the ruler</param>
        /// <returns>The label's distance units</returns>
        public string ROIDistanceUnits(DicomViewer Viewer, int Index)
        {
            return GetDistanceUnits(Viewer.Images[Index], Viewer, Index);
        }

        /// <summary>
        /// Only the units string from GetPixelSpacing is returned; the spacing values themselves
        /// are discarded. If image is null, it is taken from the viewer at index.
        /// </summary>
        private string GetDistanceUnits(DicomImage image, DicomViewer viewer, int index)
        {
            Rectangle cellBounds = GetCellBounds(viewer, index);

            if (image == null)
            {
                image = viewer.Images[index];
            }

            float spacingX;
            float spacingY;
            string units;

            image.DataSet.GetPixelSpacing(out spacingX, out spacingY, out units, cellBounds, image.Frame);

            return units;
        }

        /// <summary>
        /// This method thresholds the ROI and returns a bitmap label containing the points within the threshold range.
        /// </summary>
        /// <param name="Min">The minimum value in the threshold range.</param>
        /// <param name="Max">The maximum value in the threshold range.</param>
        /// <param name="Image">The image containing the data for the threshold</param>
        /// <param name="Scale">Whether or not to apply scaling</param>
        /// <returns>The threshold label.</returns>
        public DicomLabel Threshold(double Min, double Max, DicomImage Image, bool Scale)
        {
            // Line-like and text labels have no pixel area to threshold, so they are rejected with
            // error 417.
            if (IsLinearShape() || IsAnnotated())
            {
                throw new DicomException((DicomCodec)null, 417);
            }

            double[] values;
            int count;
            PointF[] locations;

            // Both values and locations are requested, so index i in each array refers to the same
            // pixel.
            GetPixelValues(out values, out count, true, Scale, out locations, true, Image);

            PointF[] selected = new PointF[count];

            // The clone keeps the label's other settings. It is then turned into a bitmap label
            // whose Points are the pixel coordinates that passed the test.
            DicomLabel result = Clone();

            int selectedCount = 0;

            for (int i = 0; i < count; i++)
            {
                // Both ends of the range are inclusive: Min 0 and Max 100 keep pixels equal to 0
                // and to 100.
                if (values[i] >= Min && values[i] <= Max)
                {
                    selected[selectedCount++] = locations[i];
                }
            }

            result.LabelType = LabelType.Bitmap;

            result.Points = new PointF[selectedCount];

            Array.Copy(selected, result.Points, selectedCount);

            return result;
        }

        /// <summary>
        /// Returns the minimum value within the ROI.
        /// </summary>
        /// <param name="Image">The image from which to calculate.</param>
        /// <param name="Scale">Whether or not to apply scaling.</param>
        /// <returns>The ROI minimum.</returns>
        public double ROIMin(DicomImage Image, bool Scale)
        {
            ValidateScaleMode();

            if (IsLinearShape() || IsAnnotated())
            {
                return 0;
            }

            double[] values;
            int count;
            PointF[] locations;

            GetPixelValues(out values, out count, true, Scale, out locations, false, Image);

            // An empty array means the clipped bounds had no area, and the result is then 0.
            if (values.Length == 0)
            {
                return 0;
            }

            double minimum = values[0];

            // The loop starts at 1 because values[0] seeds the running result, and it stops at
            // count rather than at the array length.
            for (int i = 1; i < count; i++)
            {
                minimum = Math.Min(minimum, values[i]);
            }

            return minimum;
        }

        /// <summary>
        /// Returns the maximum value within the ROI.
        /// </summary>
        /// <param name="Image">The image from which to calculate.</param>
        /// <param name="Scale">Whether or not to apply scaling.</param>
        /// <returns>The ROI maximum.</returns>
        public double ROIMax(DicomImage Image, bool Scale)
        {
            ValidateScaleMode();

            if (IsLinearShape() || IsAnnotated())
            {
                return 0;
            }

            double[] values;
            int count;
            PointF[] locations;

            GetPixelValues(out values, out count, true, Scale, out locations, false, Image);

            if (values.Length == 0)
            {
                return 0;
            }

            double maximum = values[0];

            for (int i = 1; i < count; i++)
            {
                maximum = Math.Max(maximum, values[i]);
            }

            return maximum;
        }

        internal bool HitTest(PointF point, DicomImage image, DicomViewer viewer, Matrix[] matrices, RectangleF cellArea)
        {
            bool hit = false;
            int margin = viewer.HitMargin;

            float angle = Angle;

            // The matrix for the current ScaleMode maps label coordinates into screen space, where
            // point and HitMargin are measured.
            Matrix matrix = matrices[(int)ScaleMode];

            // Lines and polylines are tested by their distance to each outline segment. Rulers
            // fall through to the region test below.
            if (IsLinearShape() && LabelType != LabelType.Ruler)
            {
                PointF[] points;

                int count = GetOutlinePoints(Area, out points, image, null, null, true, image == null ? viewer.Size : image.CellSize(viewer), 1);

                matrix.TransformPoints(points);

                for (int i = 0; i < count - 1 && !hit; i++)
                {
                    PointF start = points[i];

                    PointF end = points[i + 1];

                    // A zero-length segment would make the projection divide by zero, so it is
                    // skipped.
                    if (start == end)
                    {
                        continue;
                    }

                    // This is the projection parameter of the point onto the segment: 0 at start
                    // and 1 at end. For a segment from (0,0) to (10,0) and the point (5,3), it
                    // gives 0.5.
                    float position = ((point.X - start.X) * (end.X - start.X) + (point.Y - start.Y) * (end.Y - start.Y))
                        / ((end.X - start.X) * (end.X - start.X) + (end.Y - start.Y) * (end.Y - start.Y));

                    float nearestX = start.X + position * (end.X - start.X);

                    float nearestY = start.Y + position * (end.Y - start.Y);

                    float distanceSquared = (nearestX - point.X) * (nearestX - point.X) + (nearestY - point.Y) * (nearestY - point.Y);

                    // A small overshoot past either end is allowed. Continuing the example, the
                    // nearest point is (5,0), the squared distance is 9, and with a margin of 3
                    // the point is a hit.
                    hit |= position > -0.1f && position < 1.1f && distanceSquared <= margin * margin;
                }

                return hit;
            }

            Region region;

            RectangleF bounds;

            // Text-like labels are hit-tested against the whole cell area, unrotated, with an
            // identity matrix.
            if (IsAnnotated())
            {
                bounds = cellArea;

                angle = 0;

                matrix = new Matrix();

                region = new Region(DicomUtilities.Normalize(bounds));
            }
            else
            {
                CreateHitRegion(out region, out bounds);
            }

            region.Transform(matrix);

            bounds = MatrixExtensions.TransformRectangleF(matrix, bounds);

            PointF centre = DicomUtilities.Center(bounds);

            // For shapes other than polylines and polygons, the point is pulled toward the centre
            // by up to margin on each axis but never past it. With centre x 100, point x 108 and
            // margin 5, the point moves to x 103, so clicks just outside an edge still count.
            if (LabelType != LabelType.PolyLine &&
                LabelType != LabelType.Polygon)
            {
                if (point.X > centre.X)
                {
                    point.X = Math.Max(centre.X, point.X - margin);
                }
                else if (point.X < centre.X)
                {
                    point.X = Math.Min(centre.X, point.X + margin);
                }

                if (point.Y > centre.Y)
                {
                    point.Y = Math.Max(centre.Y, point.Y - margin);
                }
                else if (point.Y < centre.Y)
                {
                    point.Y = Math.Min(centre.Y, point.Y + margin);
                }
            }

            hit = IsPointInRotatedRegion(region, point, centre, Math.Cos(DicomUtilities.DegreesToRadians(angle)), Math.Sin(DicomUtilities.DegreesToRadians(angle)));

            return hit;
        }

        /// <summary>
        /// Formatted, Text and Special labels are the text-like kinds: they have no pixel area and
        /// use the cell area for hit testing.
        /// </summary>
        internal bool IsAnnotated()
        {
            return LabelType == LabelType.Formatted ||
                LabelType == LabelType.Text ||
                LabelType == LabelType.Special;
        }
    }
}
