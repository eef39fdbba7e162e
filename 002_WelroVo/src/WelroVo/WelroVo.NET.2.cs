using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using WelroVo.Internal;

namespace WelroVo
{
    // Represents a textual annotation or special graphic for a DICOM image
    public partial class DicomLabel
    {                    
        // Collect the values, count and locations of the pixels enclosed by the label
        void CollectRegionPixels(out List<float> PixelValues, out int PixelCount, bool GetPixelValues, bool Scale, out List<PointF> PixelLocations, bool GetPixelLocations, DicomImage Image, ref float PixelArea)
        {
            // Make sure the photometric interpretation for the image pixel type is valid (if PixelValues are required)
            if (GetPixelValues && Image.DataSet.EffectivePhotometricInterpretation != "MONOCHROME1" && Image.DataSet.EffectivePhotometricInterpretation != "MONOCHROME2")
                throw new DicomException(DicomException.DicomError.PhotometricInterpretationInvalid);

            // Set the default return values for our output arguments
            PixelCount = 0;
            // PixelValues is replaced by the converted list at the end; this early list only
            // receives volume samples, so it is also made when only locations are wanted.
            PixelValues = GetPixelValues || GetPixelLocations ? new List<float>() : null;
            List<int> intPixelValues = new List<int>();
            PixelLocations = GetPixelLocations ? new List<PointF>() : null;

            // Lines and formatted labels enclose no pixels
            if (IsLineType() || IsFormatted())
            {
                if (GetPixelValues)
                {
                    // A single zero value is recorded here, but PixelValues stays empty because
                    // only the shared conversion at the end fills it.
                    intPixelValues.Add(0);
                    PixelCount = intPixelValues.Count;
                }

                if (GetPixelLocations)
                    PixelLocations.Add(PointF.Empty);

                return;
            }

            // Initialise the way the pixels will be processed
            int bytesPerPixel = Image.Bytes;
            int imageWidth = Image.Size.Width;

            // Figure out the region and the rectangle that wholly contains the label
            RectangleF boundingBox;
            Region region;
            BuildRegion(out region, out boundingBox, Area, Points);

            // Return if we are only interested in PixelCount
            if (!GetPixelValues && !GetPixelLocations)
            {
                // Without values or locations, the count is the summed area of the region scans,
                // truncated to an int, so partly covered pixels can add fractional area before
                // truncation.
                RectangleF[] scans = region.GetRegionScans(new Matrix());
                float internalPxCount = 0;
                foreach (RectangleF scan in scans)
                    internalPxCount += scan.Width * scan.Height;
                PixelCount = (int)internalPxCount;
                return;
            }

            // The box is widened by one pixel to the right and bottom so truncating fractional
            // edges never drops a partly covered pixel.
            Rectangle internalBox = Rectangle.FromLTRB((int)boundingBox.Left, (int)boundingBox.Top, (int)(boundingBox.Right + 1), (int)(boundingBox.Bottom + 1));

            // Calculate the centre point of the label, in image coordinates
            PointF centrePoint = new PointF(internalBox.Left + internalBox.Width / 2, internalBox.Top + internalBox.Height / 2);

            // Flat images are clipped to the image bounds so the index y * imageWidth + x stays
            // inside the pixel buffer; volumes may extend past the 2D frame.
            if (ScaleMode != Enums.ScaleMode.Image3D)
                internalBox.Intersect(new Rectangle(0, 0, Image.Size.Width, Image.Size.Height));

            // Only region shapes are rotated
            double cosAngle = 1d, sinAngle = 0d;
            if (IsRegionShape())
            {
                cosAngle = Math.Cos(DicomHelpers.DegreesToRadians(Angle));
                sinAngle = Math.Sin(DicomHelpers.DegreesToRadians(Angle));
            }

            Array rawValues;

            if (ScaleMode == Enums.ScaleMode.Image3D)
            {
                DicomImage3D volume = Image as DicomImage3D;
                if (!(Image is DicomImage3D))
                    throw new DicomException(DicomException.DicomError.ImageMismatch3D);

                const float cubeSideSampleCount = 1000f;
                // Sample spacing is the smaller of half the finest voxel and the spacing that puts
                // about 1000 samples in the bounding box; e.g. a 100x100 box gives
                // sqrt(10000/1000) = 3.16, so a minimum voxel of 2 wins with 1.
                float voxelSize = Math.Min((volume.Volume.MinVoxelSize / 2f), (float)Math.Sqrt(boundingBox.Height * boundingBox.Width / cubeSideSampleCount));

                RectangleF maskBounds;
                float[] pixels;
                volume.RenderLabelMask(this, out maskBounds, out pixels, 1.0f / voxelSize);

                // PixelArea reports the area of one sample in image units, so callers can turn a
                // sample count into an area.
                PixelArea = voxelSize * voxelSize;

                // An empty mask returns with no values and a zero count, and PixelArea is still
                // updated.
                if (pixels.Length == 0)
                    return;

                Rectangle main = Rectangle.Truncate(maskBounds);

                // Iterate through the sampled pixels, keeping those within the label
                for (int y = main.Top; y < main.Bottom; y++)
                {
                    for (int x = main.Left; x < main.Right; x++)
                    {
                        // Rectangles fill their whole mask, so only other shapes are tested point
                        // by point, with each sample index scaled by voxelSize back to image
                        // coordinates before the region test.
                        bool include = LabelType == Enums.LabelType.Rectangle || IsPointInRegion(region, new PointF(x * voxelSize, y * voxelSize), centrePoint, cosAngle, sinAngle);
                        if (!include)
                            continue;

                        float value = pixels[(y - main.Top) * main.Width + (x - main.Left)];
                        // NaN marks samples that fell outside the volume; they are neither counted
                        // nor located.
                        if (float.IsNaN(value))
                            continue;

                        PixelValues.Add(value);

                        // Return location if wanted
                        if (GetPixelLocations)
                            PixelLocations.Add(new PointF((float)x, (float)y));

                        PixelCount++;
                    }
                }

                // Volume samples are already floats, but they still pass through the shared
                // conversion below, which sets PixelValues and PixelCount again.
                rawValues = PixelValues.ToArray();
            }
            else
            {
                // The request is built from the normalised box and read back with y * imageWidth +
                // x, which treats the returned array as laid out in full image rows.
                PixelRequest request = new PixelRequest(DicomHelpers.NormalizeRectangle(internalBox, Image.Size), 1f, Enums.RequestType.Synchronous, Image.Frame, 1);

                Func<int, int> readPixel = null;
                switch (bytesPerPixel)
                {
                    case 1:
                        byte[] bytePixels = Image.GetPixelBytes(-1, request);
                        readPixel = index => bytePixels[index];
                        break;
                    case 2:
                        ushort[] wordPixels = Image.GetPixelUShorts(-1, request);
                        readPixel = index => wordPixels[index];
                        break;
                    case 4:
                        uint[] dwordPixels = Image.GetPixelUInts(-1, request);
                        readPixel = index => (int)dwordPixels[index];
                        break;
                }

                // Bit depths other than 1, 2 or 4 bytes leave readPixel null, so no pixels are
                // collected and the result is empty.
                if (readPixel != null)
                {
                    // Iterate through the labels pixels, determining whether each pixel is within the label itself
                    for (int y = internalBox.Top; y < internalBox.Bottom; y++)
                    {
                        for (int x = internalBox.Left; x < internalBox.Right; x++)
                        {
                            if (!IsPointInRegion(region, new PointF((float)x, (float)y), centrePoint, cosAngle, sinAngle))
                                continue;

                            // Only raw integer values are kept here; scaling and unit conversion
                            // happen once, after the loop.
                            intPixelValues.Add(readPixel(y * imageWidth + x));

                            // Return location if wanted
                            if (GetPixelLocations)
                                PixelLocations.Add(new PointF((float)x, (float)y));
                        }
                    }
                }

                rawValues = intPixelValues.ToArray();
            }

            // Convert the raw pixel values (applying the image scale if requested)
            Array converted = Image.ConvertPixelArray(rawValues, Image.Frame, Scale);
            float[] values = new float[converted.GetLength(0)];
            int valueIndex = 0;
            foreach (object value in converted)
                values[valueIndex++] = Convert.ToSingle(value);

            PixelValues = values.ToList();
            // PixelCount always matches the converted values, and PixelLocations holds one entry
            // per value in the same order when locations are requested.
            PixelCount = PixelValues.Count;
        }

        /// <summary>
        /// Break the DicomLabel into a single threshold selected ROI.
        /// </summary>
        /// <param name="Min">The minimum threshold value.</param>
        /// <param name="Max">The maximum threshold value.</param>
        /// <param name="Image">The image from which to select pixels.</param>
        /// <param name="Scale">True to apply the image scale (unit conversion) to pixels.</param>
        /// <returns>A new DicomLabel containing the pixels within the thresholds.</returns>
        public DicomLabel Threshold(float Min, float Max, DicomImage Image, bool Scale)
        {
            // Only labels that enclose pixels can be thresholded
            if (IsLineType() || IsFormatted())
                throw new DicomException(DicomException.DicomError.LabelTypeNotSupportedFunction);

            // Clone
            DicomLabel thresholded = this.Clone();
            // The result is a pixel-mask label whose points are the locations that passed the
            // threshold.
            thresholded.LabelType = Enums.LabelType.Bitmap;

            // Layout
            List<float> PixelValues;
            int PixelCount;
            List<PointF> PixelLocations;
            float pxArea = 1f;
            this.CollectRegionPixels(out PixelValues, out PixelCount, true, Scale, out PixelLocations, true, Image, ref pxArea);

            // Create new points array
            PointF[] newPoints = new PointF[PixelCount];

            // Initialise
            int newPixelCount = 0;
            
            for (int i = 0; i < PixelCount; i++)
            {
                // Both limits are inclusive; if Min is greater than Max no pixel passes and the
                // label has no points.
                if (PixelValues[i] >= Min && PixelValues[i] <= Max)
                    newPoints[newPixelCount++] = PixelLocations[i];
            }

            // Finish
            thresholded.Points = new PointF[newPixelCount];
            // Only the filled part of newPoints is copied, so the result holds exactly the kept
            // locations.
            Array.Copy(newPoints, thresholded.Points, newPixelCount);
            
            return thresholded;
        }
        
        // Read the minimum value enclosed by the ROI from Image
        public double ROIMin(DicomImage Image, bool Scale)
        {
            ValidateScaleMode();

            List<float> PixelValues;
            int PixelCount;
            List<PointF> PixelLocations;

            float pxArea = 1f;

            // Shapes that enclose no pixels report 0 rather than failing.
            if (IsLineType() || IsFormatted())
                return 0;

            this.CollectRegionPixels(out PixelValues, out PixelCount, true, Scale, out PixelLocations, false, Image, ref pxArea);
            
            // An empty region reports 0, so 0 does not distinguish an empty region from one whose
            // lowest value is 0.
            if (PixelValues.Count == 0)
                return 0;

            // Return
            return PixelValues.Min();
        }

        // Read the maximum value enclosed by the ROI from Image
        public double ROIMax(DicomImage Image, bool Scale)
        {
            ValidateScaleMode();

            List<float> PixelValues;
            int PixelCount;
            List<PointF> PixelLocations;

            float pxArea = 1f;

            if (IsLineType() || IsFormatted())
                return 0;

            this.CollectRegionPixels(out PixelValues, out PixelCount, true, Scale, out PixelLocations, false, Image, ref pxArea);

            // As with ROIMin, an empty region gives 0 instead of an exception from Max().
            if (PixelValues.Count == 0)
                return 0;

            // Return
            return PixelValues.Max();
        }
    }

}
