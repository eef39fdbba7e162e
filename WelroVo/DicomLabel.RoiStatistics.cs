/*
 * Collects the pixels inside a closed label (region of interest) on a DICOM image, and derives
 * point lists, a standard deviation or a thresholded bitmap label from them. SampleRegionPixels
 * drives every public method: BuildRegion turns the label's shape into a GDI+ Region, and
 * ContainsRotatedPoint tests each candidate pixel against it, undoing the label's rotation. On 2D
 * images the raw pixels are read in a single request and turned into values by the image. In
 * Image3D scale mode, a subsampled mask rendered by the 3D image is used instead. Labels that are
 * linear or hold text are rejected or short-circuited before any sampling.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
    public partial class DicomLabel
    {
        public PointF[] ROIPoints(DicomImage Image)
        {
            this.ValidateScaleMode();
            // The area is needed only for the ref parameter; the point list does not use the
            // per-sample area it returns.
            float area = 1f;
            if (this.IsLinear() || this.HasText())
            {
                return null;
            }

            // With returnROIPoints true the point list is always allocated, so ToArray cannot meet
            // a null list.
            this.SampleRegionPixels(out _, out _, returnROIValues: false, scale: false, out List<PointF> roipoints, returnROIPoints: true, Image, ref area);
            return roipoints.ToArray();
        }

        public double ROIStandardDeviation(DicomImage Image, bool Scale)
        {
            this.ValidateScaleMode();
            if (this.IsLinear() || this.HasText())
            {
                return 0.0;
            }

            float area = 1f;
            // In Image3D mode the values are taken from the subsampled mask, so the count is the
            // number of samples rather than image pixels.
            this.SampleRegionPixels(out List<float> roivalues, out int pixelCount, returnROIValues: true, Scale, out _, returnROIPoints: false, Image, ref area);
            double sum = 0.0;
            double sqsum = 0.0;
            double result;
            // Sample standard deviation needs at least two values. A single value, or none, gives
            // 0.
            if (pixelCount <= 1)
            {
                result = 0.0;
            }
            else
            {
                for (int j = 0; j < pixelCount; j++)
                {
                    sum += roivalues[j];
                    sqsum += roivalues[j] * roivalues[j];
                }

                // Uses the one-pass form (Σx² − (Σx)²/n)/(n−1). For example, values 2, 4 and 6
                // give sum 12 and sqsum 56. Then (56 − 144/3)/2 = 4, so the result is 2.
                double var = (sqsum - sum * sum / pixelCount) / (pixelCount - 1.0);
                // Rounding in the one-pass formula can leave a tiny negative variance when all
                // values are equal. It is clamped to 0 so Sqrt never yields NaN.
                result = (!(var < 0.0)) ? Math.Sqrt(var) : 0.0;
            }

            return result;
        }

        private bool ContainsRotatedPoint(Region roi, PointF Pixel, PointF Origin, double CosTheta, double SinTheta)
        {
            float x;
            float y;
            // The unrotated case skips the arithmetic, so pixels are tested exactly, with no
            // floating-point drift.
            if (CosTheta == 1.0 && SinTheta == 0.0)
            {
                x = Pixel.X;
                y = Pixel.Y;
            }
            else
            {
                // Rotates the pixel about Origin by the negative of the label angle, which maps it
                // back into the label's unrotated frame where the Region was built. With 90°, cos
                // 0 and sin 1, a pixel one unit right of Origin maps to one unit above it.
                x = (float)((Pixel.X - Origin.X) * CosTheta + (Pixel.Y - Origin.Y) * SinTheta + Origin.X);
                y = (float)(-(Pixel.X - Origin.X) * SinTheta + (Pixel.Y - Origin.Y) * CosTheta + Origin.Y);
            }

            return roi.IsVisible(x, y);
        }

        private void BuildRegion(out Region Roi, out RectangleF roiArea, RectangleF area, PointF[] Points)
        {
            Roi = new Region();
            // The bounding box is computed from area and Points before the shape-specific region
            // is built, and it is normalized after the switch.
            roiArea = this.GetBoundingBox(area, Points);
            switch (this.LabelType)
            {
                case LabelType.Text:
                case LabelType.Rectangle:
                case LabelType.Special:
                case LabelType.Image:
                case LabelType.Formatted:
                    // Rectangular types normalize the area first, so a rectangle drawn with
                    // negative width or height still covers its pixels.
                    Roi = new Region(DicomHelpers.Normalize(area));
                    break;
                case LabelType.Ellipse:
                    {
                        GraphicsPath ellipsePath = new GraphicsPath();
                        ellipsePath.AddEllipse(area);
                        Roi = new Region(ellipsePath);
                        break;
                    }
                case LabelType.Polygon:
                    {
                        GraphicsPath path = new GraphicsPath();
                        // The polygon is closed explicitly, so the last point joins the first even
                        // if the caller did not repeat it.
                        path.AddLines(Points);
                        path.CloseFigure();
                        Roi = new Region(path);
                        break;
                    }
                case LabelType.Bitmap:
                    {
                        // A bitmap region is the union of one-pixel squares, one at each point.
                        // With no points the region is empty.
                        if (Points.Length == 0) { Roi.MakeEmpty(); break; }
                        Roi = new Region(new RectangleF(Points[0].X, Points[0].Y, 1f, 1f));
                        for (int i = 1; i < Points.Length; i++)
                        {
                            Region pixelRegion = new Region(new RectangleF(Points[i].X, Points[i].Y, 1f, 1f));
                            Roi.Union(pixelRegion);
                        }

                        break;
                    }
            }

            roiArea = DicomHelpers.Normalize(roiArea);
        }

        private void SampleRegionPixels(
            out List<float> roivalues, out int pixelCount, bool returnROIValues, bool scale, out List<PointF> roipoints, bool returnROIPoints, DicomImage Image, ref float area)
        {
            // Values can only be read from monochrome images, so any other photometric
            // interpretation throws. This check runs before the linear/text test, so it applies
            // even to labels that will sample nothing.
            if (returnROIValues &&
                Image.DataSet.EffectivePhotometricInterpretation != "MONOCHROME1" &&
                Image.DataSet.EffectivePhotometricInterpretation != "MONOCHROME2")
            {
                throw new DicomException(null, 412);
            }

            pixelCount = 0;
            roivalues = returnROIValues ? new List<float>() : null;
            List<int> rawValues = new List<int>();
            roipoints = returnROIPoints ? new List<PointF>() : null;

            // A linear or text label encloses no area. It yields a single zero raw value (count 1)
            // and a single empty point without reading pixels.
            if (this.IsLinear() || this.HasText())
            {
                if (returnROIValues)
                {
                    rawValues.Add(0);
                    pixelCount = rawValues.Count();
                }

                if (returnROIPoints)
                {
                    roipoints.Add(PointF.Empty);
                }

                return;
            }

            int bytes = Image.Bytes;
            int PW = Image.Size.Width;
            this.BuildRegion(out Region roi, out RectangleF roiA, this.Area, this.Points);
            // When neither values nor points are wanted, only the region's area is needed. It is
            // summed from the region scan rectangles and truncated to an int.
            if (!returnROIValues && !returnROIPoints)
            {
                RectangleF[] regionScans = roi.GetRegionScans(new Matrix());
                float scannedArea = 0f;
                for (int i = 0; i < regionScans.Length; i++)
                {
                    RectangleF rect = regionScans[i];
                    scannedArea += rect.Width * rect.Height;
                }

                pixelCount = (int)scannedArea;
                return;
            }

            // Left and top are truncated, and right and bottom are extended by one before
            // truncation. So the pixel holding each fractional edge is included: left 2.7 and
            // right 5.2 give columns 2 through 5.
            Rectangle bounds = Rectangle.FromLTRB((int)roiA.Left, (int)roiA.Top, (int)(roiA.Right + 1f), (int)(roiA.Bottom + 1f));
            // The rotation centre is taken from the unclipped box with integer halving. Bounds
            // from 10 to 15 give a centre x of 12. It is fixed before clipping, so clipping does
            // not shift the pivot.
            PointF centre = new PointF(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
            if (this.ScaleMode != ScaleMode.Image3D)
            {
                // Clipping to the image keeps the y * PW + x indexes below inside the frame's
                // pixel buffer.
                bounds.Intersect(new Rectangle(0, 0, Image.Size.Width, Image.Size.Height));
            }

            double cosTheta = 1.0;
            double sinTheta = 0.0;
            if (this.IsEnclosed())
            {
                cosTheta = Math.Cos(DicomHelpers.DegreesToRadians(this.Angle));
                sinTheta = Math.Sin(DicomHelpers.DegreesToRadians(this.Angle));
            }

            if (this.ScaleMode != ScaleMode.Image3D)
            {
                PixelRequest req = new PixelRequest(DicomHelpers.NormalizeRectangle(bounds, Image.Size), 1f, RequestType.Synchronous, Image.Frame, 1);
                if (bytes == 1)
                {
                    byte[] bytePixels = Image.GetPixelBytes(-1, req);
                    for (int y = bounds.Top; y < bounds.Bottom; y++)
                    {
                        for (int x = bounds.Left; x < bounds.Right; x++)
                        {
                            if (this.ContainsRotatedPoint(roi, new PointF(x, y), centre, cosTheta, sinTheta))
                            {
                                if (returnROIValues)
                                {
                                    // Buffers are indexed with full-image coordinates and the
                                    // image width as the row stride.
                                    rawValues.Add(bytePixels[y * PW + x]);
                                }

                                if (returnROIPoints)
                                {
                                    roipoints.Add(new PointF(x, y));
                                }
                            }
                        }
                    }
                }
                else if (bytes == 2)
                {
                    ushort[] ushortPixels = Image.GetPixelUShorts(-1, req);
                    for (int y = bounds.Top; y < bounds.Bottom; y++)
                    {
                        for (int x = bounds.Left; x < bounds.Right; x++)
                        {
                            if (this.ContainsRotatedPoint(roi, new PointF(x, y), centre, cosTheta, sinTheta))
                            {
                                if (returnROIValues)
                                {
                                    rawValues.Add(ushortPixels[y * PW + x]);
                                }

                                if (returnROIPoints)
                                {
                                    roipoints.Add(new PointF(x, y));
                                }
                            }
                        }
                    }
                }
                else if (bytes == 4)
                {
                    uint[] uintPixels = Image.GetPixelUInts(-1, req);
                    for (int y = bounds.Top; y < bounds.Bottom; y++)
                    {
                        for (int x = bounds.Left; x < bounds.Right; x++)
                        {
                            if (this.ContainsRotatedPoint(roi, new PointF(x, y), centre, cosTheta, sinTheta))
                            {
                                if (returnROIValues)
                                {
                                    rawValues.Add((int)uintPixels[y * PW + x]);
                                }

                                if (returnROIPoints)
                                {
                                    roipoints.Add(new PointF(x, y));
                                }
                            }
                        }
                    }
                }

                if (returnROIValues)
                {
                    // The raw integers are converted to values in one batch for the current frame.
                    // The scale flag is passed through, and the count then comes from the
                    // converted list.
                    roivalues = Image.PixelsToValuesOLD(rawValues.ToArray(), Image.Frame, scale).ToList();
                    pixelCount = roivalues.Count();
                }

                return;
            }

            // Image3D mode needs a 3D image; any other image type throws.
            if (!(Image is DicomImage3D dicomImage3D))
            {
                throw new DicomException(null, 717);
            }

            float pixelXY = 1000f;
            // The sample step is the smaller of half the smallest voxel size and sqrt(ROI area /
            // 1000), so the ROI gets at least about 1000 samples. A 100×100 box gives sqrt(10) ≈
            // 3.16, and a minimum voxel of 1 makes the step 0.5.
            float res = Math.Min(dicomImage3D.Volume.MinVoxelSize / 2f, (float)Math.Sqrt(roiA.Height * roiA.Width / pixelXY));
            dicomImage3D.RenderLabelMask(this, out RectangleF subSampledRect, out float[] subSampledRoi, 1f / res);
            // Each sample stands for res² of area, and this is handed back to the caller through
            // the ref parameter.
            area = res * res;
            if (subSampledRoi.Length == 0)
            {
                return;
            }

            Rectangle rectf = Rectangle.Truncate(subSampledRect);
            // The mask is indexed relative to its own rectangle, so the stride becomes the mask
            // width, not the image width.
            PW = rectf.Width;
            for (int y = rectf.Top; y < rectf.Bottom; y++)
            {
                for (int x = rectf.Left; x < rectf.Right; x++)
                {
                    // Rectangles skip the containment test; every other shape is tested at x * res
                    // and y * res, which converts sample-grid coordinates back into label
                    // coordinates.
                    if (this.LabelType != LabelType.Rectangle &&
                        !this.ContainsRotatedPoint(roi, new PointF(x * res, y * res), centre, cosTheta, sinTheta))
                    {
                        continue;
                    }

                    float val = subSampledRoi[(y - rectf.Top) * PW + (x - rectf.Left)];
                    // NaN samples in the mask are skipped and not counted.
                    if (float.IsNaN(val))
                    {
                        continue;
                    }

                    if (returnROIValues)
                    {
                        roivalues.Add(val);
                    }
                    if (returnROIPoints)
                    {
                        // Points here are in sample-grid coordinates, not image pixels.
                        roipoints.Add(new PointF(x, y));
                    }

                    pixelCount++;
                }
            }
        }

        public DicomLabel Threshold(float Min, float Max, DicomImage Image, bool Scale)
        {
            if (this.IsLinear() || this.HasText())
            {
                throw new DicomException(null, 417);
            }

            // The clone keeps the source label's other settings, but it becomes a Bitmap label.
            // BuildRegion will then treat its points as one-pixel squares.
            DicomLabel thresholdLabel = this.Clone();
            thresholdLabel.LabelType = LabelType.Bitmap;
            float area = 1f;
            // The value and point lists are filled together in every sampling loop, so index i
            // refers to the same pixel in both.
            this.SampleRegionPixels(out List<float> roivalues, out int nopixels, returnROIValues: true, Scale, out List<PointF> roipoints, returnROIPoints: true, Image, ref area);

            PointF[] points = new PointF[nopixels];
            int j = 0;
            int i;
            for (i = 0; i < nopixels; i++)
            {
                // The while with unconditional breaks acts as a single test: a point is kept when
                // Min ≤ value ≤ Max, both inclusive. A NaN value fails both comparisons and is
                // dropped.
                while (roivalues[i] >= Min)
                {
                    if (!(roivalues[i] <= Max))
                    {
                        break;
                    }
                    points[j++] = roipoints[i];
                    break;
                }
            }

            // The scratch array was sized for the worst case of every pixel passing, so only the
            // first j kept points are copied into the new label.
            thresholdLabel.Points = new PointF[j];
            Array.Copy(points, thresholdLabel.Points, j);
            return thresholdLabel;
        }
    }
}
