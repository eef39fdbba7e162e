/*
 * Extends DicomDataSet with imaging helpers that read and rewrite its attributes in place.
 * BuildVoiLut resamples the items of the VOI LUT sequence into tables indexed by stored pixel
 * value. TryGetPixelSpacing picks a physical pixel size from ultrasound regions or spacing
 * attributes, falling back to one pixel per unit. The two IsPresentationStateFor overloads test
 * whether this data set is a presentation state that references a given image. SetImagePlane
 * writes position, spacing and orientation from three points, and ApplyFrameGeometry moves those
 * same three top-level attributes into one frame's functional groups and trims the per-frame
 * sequence to that frame.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Media.Media3D;
using WelroVo.Enums;
using Rectangle = System.Drawing.Rectangle;

namespace WelroVo
{
    public partial class DicomDataSet : System.Collections.Generic.IEnumerable<DicomAttribute>, System.Collections.IEnumerable, System.IDisposable
    {
        /// <summary>
        /// Replaces VOILUTSequence with copies whose LUT has 2^bits entries, one per stored value,
        /// each looked up in the old table after undoing intercept and slope. Does nothing when the
        /// sequence is absent or its value is not a collection.
        /// </summary>
        private void BuildVoiLut(int bits, float slope, float intercept)
        {
            DicomDataSetCollection sequence = this[Keyword.VOILUTSequence].Value as DicomDataSetCollection;
            if (sequence == null)
                return;

            DicomDataSetCollection newSequence = new DicomDataSetCollection();
            // For example, bits 12 gives 4096 entries.
            int entries = 1 << bits;
            foreach (DicomDataSet item in sequence)
            {
                // A null item ends the loop instead of being skipped, and so does an item missing
                // its descriptor or data. Items already rebuilt are still written back by the Add
                // after the loop, and the remaining items are dropped.
                if (item == null)
                    break;

                DicomDataSet copy = item.Clone(true) as DicomDataSet;
                DicomAttribute descriptor = item[Keyword.LUTDescriptor];
                DicomAttribute data = item[Keyword.LUTData];
                if (!descriptor.Exists || !data.Exists)
                    break;

                ushort[] descriptorValues = (ushort[])descriptor.Value;
                ushort[] newDescriptor = ImageUtilities.NewUShortArray(3L);
                ushort[] lutData = ImageUtilities.NewUShortArray((long)entries);
                ushort[] oldData = (ushort[])data.Value;
                // The descriptor's second value is the first input value the old table maps;
                // subtracting it turns a value into an offset into oldData.
                ushort firstMapped = descriptorValues[1];

                for (int i = 0; i < entries; i++)
                {
                    // With intercept -1024, slope 1 and firstMapped 0, i = 0 gives 1024 + 0.5,
                    // which truncates to offset 1024. The int cast truncates toward zero, so the
                    // added 0.5 rounds only non-negative results.
                    int index = (int)((i - intercept) / slope + 0.5) - firstMapped;
                    // Offsets outside the old table clamp to its first or last entry, so values
                    // beyond its span repeat its end values.
                    if (index < 0)
                        index = 0;
                    if (index >= oldData.Length)
                        index = oldData.Length - 1;
                    lutData[i] = oldData[index];
                }

                // The new descriptor holds the entry count and keeps the old third value; its
                // second value is not set here.
                newDescriptor[0] = (ushort)entries;
                newDescriptor[2] = descriptorValues[2];
                copy.Add(Keyword.LUTDescriptor, newDescriptor);
                copy.Add(Keyword.LUTData, lutData);
                newSequence.Add(copy);
            }
            Add(Keyword.VOILUTSequence, newSequence);
        }

        /// <summary>
        /// Ultrasound regions are tried first, and the first one that contains the region, has
        /// usable units and has a non-zero delta wins. Otherwise the spacing attributes are tried
        /// in a fixed order. Returns false with 1 x 1 "Pixels" when nothing usable is found.
        /// </summary>
        internal bool TryGetPixelSpacing(out float spacingX, out float spacingY, out string units, System.Drawing.RectangleF region, int frame)
        {
            spacingX = 0f;
            spacingY = 0f;
            units = "";

            DicomAttribute regions = GetAttributeByKeyword(Keyword.SequenceOfUltrasoundRegions);
            if (regions.ExistsWithValue)
            {
                foreach (DicomDataSet ultrasoundRegion in regions.ToDataSetCollection())
                {
                    Rectangle bounds = Rectangle.FromLTRB(
                        ultrasoundRegion.GetAttributeByKeyword(Keyword.RegionLocationMinX0).GetFirstInt32(),
                        ultrasoundRegion.GetAttributeByKeyword(Keyword.RegionLocationMinY0).GetFirstInt32(),
                        ultrasoundRegion.GetAttributeByKeyword(Keyword.RegionLocationMaxX1).GetFirstInt32(),
                        ultrasoundRegion.GetAttributeByKeyword(Keyword.RegionLocationMaxY1).GetFirstInt32());
                    bounds = GraphicsHelper.Normalize(bounds);
                    // The measured region is normalized and truncated to integers before the
                    // containment test against the region bounds.
                    if (!bounds.Contains(Rectangle.Truncate(GraphicsHelper.NormalizeF(region))))
                        continue;

                    ushort unitsX = ultrasoundRegion[Keyword.PhysicalUnitsXDirection].GetFirstUInt16();
                    ushort unitsY = ultrasoundRegion[Keyword.PhysicalUnitsYDirection].GetFirstUInt16();
                    // X and Y units must agree unless the region is a line with zero width or
                    // height. For zero width the Y unit is used, otherwise the X unit.
                    if (unitsX != unitsY && region.Width != 0f && region.Height != 0f)
                        continue;

                    ushort unit = unitsX;
                    if (region.Width == 0f)
                        unit = unitsY;
                    // Codes outside 1..12 are skipped, so index 0 of the tables below is never
                    // reached.
                    if (unit < 1 || unit > 12)
                        continue;

                    // Both tables are indexed by the unit code. Only code 3 scales, multiplying
                    // the delta by 10 and reporting "mm", so a delta of 0.02 becomes 0.2.
                    float[] unitFactors = new float[] { 1f, 1f, 1f, 10f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f };
                    string[] unitNames = new string[] { "error", "Percent", "dB", "mm", "seconds", "hertz(seconds-1)", "dB/seconds", "cm/sec", "cm2", "cm2/sec", "cm3", "cm3/sec", "degrees" };
                    spacingX = (float)Math.Abs(ultrasoundRegion.GetAttributeByKeyword(Keyword.PhysicalDeltaX).GetFirstDouble() * unitFactors[unit]);
                    spacingY = (float)Math.Abs(ultrasoundRegion.GetAttributeByKeyword(Keyword.PhysicalDeltaY).GetFirstDouble() * unitFactors[unit]);
                    // Math.Abs makes a negative delta count as positive spacing. A region is
                    // skipped only when both spacings are zero, so a single zero axis still
                    // returns true.
                    if (spacingX == 0f && spacingY == 0f)
                        continue;

                    units = unitNames[unit];
                    return true;
                }
            }

            DicomAttribute pixelSpacing = GetAttributeByKeyword(Keyword.PixelSpacing);
            DicomAttribute imagerSpacing = GetAttributeByKeyword(Keyword.ImagerPixelSpacing);
            DicomAttribute planeSpacing = GetAttributeByKeyword(Keyword.ImagePlanePixelSpacing);
            DicomAttribute calibrationType = GetAttributeByKeyword(Keyword.PixelSpacingCalibrationType);
            // This is the only use of frame: PixelSpacing is read from the frame's
            // PixelMeasuresSequence.
            DicomAttribute frameSpacing = FindAttribute(Keyword.PixelMeasuresSequence, Keyword.PixelSpacing, frame);
            bool isProjectionImage = false;
            // A "." is appended so that a UID equal to the root, as well as any UID under it,
            // counts as a projection image.
            if (calibrationType.ExistsWithValue)
                isProjectionImage = (GetAttributeByKeyword(Keyword.SOPClassUID).ToString() + ".").StartsWith("1.2.840.10008.5.1.4.1.1.1.");

            // For a projection image, PixelSpacing is used only when ImagerPixelSpacing has a
            // value or its text is empty; otherwise the imager, image plane and per-frame spacings
            // are tried in that order, each with its own units label.
            if (pixelSpacing.ExistsWithValue && pixelSpacing.ToString() != "" &&
                (!isProjectionImage || imagerSpacing.ExistsWithValue || imagerSpacing.ToString() == ""))
            {
                // The first value goes to spacingY and the second to spacingX; an empty value
                // counts as 0.
                spacingY = string.IsNullOrEmpty(pixelSpacing.GetValueAt(1)) ? 0f : ImageUtilities.ParseFloat(pixelSpacing.GetValueAt(1));
                spacingX = string.IsNullOrEmpty(pixelSpacing.GetValueAt(2)) ? 0f : ImageUtilities.ParseFloat(pixelSpacing.GetValueAt(2));
                units = "mm";
            }
            else if (imagerSpacing.ExistsWithValue && imagerSpacing.ToString() != "")
            {
                spacingY = string.IsNullOrEmpty(imagerSpacing.GetValueAt(1)) ? 0f : ImageUtilities.ParseFloat(imagerSpacing.GetValueAt(1));
                spacingX = string.IsNullOrEmpty(imagerSpacing.GetValueAt(2)) ? 0f : ImageUtilities.ParseFloat(imagerSpacing.GetValueAt(2));
                units = "mm at Imager";
            }
            else if (planeSpacing.ExistsWithValue && planeSpacing.ToString() != "")
            {
                spacingY = string.IsNullOrEmpty(planeSpacing.GetValueAt(1)) ? 0f : ImageUtilities.ParseFloat(planeSpacing.GetValueAt(1));
                spacingX = string.IsNullOrEmpty(planeSpacing.GetValueAt(2)) ? 0f : ImageUtilities.ParseFloat(planeSpacing.GetValueAt(2));
                units = "mm at Imaging Plane";
            }
            else if (frameSpacing.ExistsWithValue && frameSpacing.ToString() != "")
            {
                spacingY = string.IsNullOrEmpty(frameSpacing.GetValueAt(1)) ? 0f : ImageUtilities.ParseFloat(frameSpacing.GetValueAt(1));
                spacingX = string.IsNullOrEmpty(frameSpacing.GetValueAt(2)) ? 0f : ImageUtilities.ParseFloat(frameSpacing.GetValueAt(2));
                units = "mm";
            }
            else
            {
                spacingX = 1f;
                spacingY = 1f;
                units = "Pixels";
                return false;
            }

            // A zero Y spacing counts as uncalibrated. A zero X spacing copies Y, so "0.5" with an
            // empty second value gives 0.5 x 0.5.
            if (spacingY == 0f)
            {
                spacingX = 1f;
                spacingY = 1f;
                units = "Pixels";
                return false;
            }
            if (spacingX == 0f)
                spacingX = spacingY;
            return true;
        }

        public bool IsPresentationStateFor(DicomImage Image)
        {
            // True only for a grayscale softcopy presentation state whose referenced series
            // sequence leads to a data set found in Image.
            if (SOPClass != DicomUIDs.SOPClasses.GrayscaleSoftcopyPresentationState)
                return false;
            return Image.FindDataSet(GetAttributeByKeyword(Keyword.ReferencedSeriesSequence), false) != null;
        }

        public bool IsPresentationStateFor(DicomImage Image, int Frame)
        {
            // Unlike the overload above, any SOP class under this root is accepted, and the match
            // is made on a sequence item for Frame.
            if (!SOPClass.StartsWith("1.2.840.10008.5.1.4.1.1.11."))
                return false;
            return Image.FindSequenceItem(GetAttributeByKeyword(Keyword.ReferencedSeriesSequence), Frame, false) != null;
        }

        /// <summary>
        /// The points are the first pixel and the ends of its row and column vectors. Lengths are
        /// read before Normalize, which would set them to 1. Origin (0,0,0), rowEnd (0.5,0,0) and
        /// columnEnd (0,0.8,0) give PixelSpacing [0.8, 0.5] and orientation [1,0,0,0,1,0].
        /// </summary>
        internal void SetImagePlane(System.Windows.Media.Media3D.Point3D origin, System.Windows.Media.Media3D.Point3D rowEnd, System.Windows.Media.Media3D.Point3D columnEnd)
        {
            Add(Keyword.ImagePositionPatient, VectorExtensions.ToFloatArray(origin));
            Vector3D rowVector = rowEnd - origin;
            Vector3D columnVector = columnEnd - origin;
            Add(Keyword.PixelSpacing, new double[] { columnVector.Length, rowVector.Length });
            rowVector.Normalize();
            columnVector.Normalize();
            Add(Keyword.ImageOrientationPatient, VectorExtensions.ToFloatArray(rowVector).Concat(VectorExtensions.ToFloatArray(columnVector)));
        }

        /// <summary>
        /// Each attribute moves only when both the frame's group item and the top-level value
        /// exist. The top-level copy is then removed, so the value is held in one place.
        /// </summary>
        internal void ApplyFrameGeometry(int frame)
        {
            DicomDataSet measures = FunctionalGroupDataSet(Keyword.PixelMeasuresSequence, frame);
            if (measures != null && this[Keyword.PixelSpacing].ExistsWithValue)
            {
                measures.Add(Keyword.PixelSpacing, this[Keyword.PixelSpacing].Value);
                Remove(Keyword.PixelSpacing);
            }

            DicomDataSet position = FunctionalGroupDataSet(Keyword.PlanePositionSequence, frame);
            if (position != null && this[Keyword.ImagePositionPatient].ExistsWithValue)
            {
                position.Add(Keyword.ImagePositionPatient, this[Keyword.ImagePositionPatient].Value);
                Remove(Keyword.ImagePositionPatient);
            }

            DicomDataSet orientation = FunctionalGroupDataSet(Keyword.PlaneOrientationSequence, frame);
            if (orientation != null && this[Keyword.ImageOrientationPatient].ExistsWithValue)
            {
                orientation.Add(Keyword.ImageOrientationPatient, this[Keyword.ImageOrientationPatient].Value);
                Remove(Keyword.ImageOrientationPatient);
            }

            if (!this[Keyword.PerFrameFunctionalGroupsSequence].ExistsWithValue)
                return;

            DicomDataSetCollection perFrame = this[Keyword.PerFrameFunctionalGroupsSequence].Value as DicomDataSetCollection;
            // Frame is 1-based: a frame past the end leaves the sequence untouched, and frame 3
            // keeps perFrame[2] as its only item.
            if (perFrame.Count < frame)
                return;

            DicomDataSetCollection single = new DicomDataSetCollection();
            single.Add(perFrame[frame - 1]);
            Add(Keyword.PerFrameFunctionalGroupsSequence, single);
        }
    }
}
