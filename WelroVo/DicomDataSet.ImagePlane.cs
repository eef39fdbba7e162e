/*
 * Works out pixel spacing for a data set, checks whether a presentation state refers to an image,
 * writes plane geometry from three points, and copies one frame's functional group values to the
 * top level. TryGetPixelSpacing first tries ultrasound regions that contain the measured region.
 * It then falls back through a fixed order of spacing attributes and finally to 1×1 pixels.
 * SetImagePlane and CopyFrameGroups write their results into this data set through Add.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Media.Media3D;
using WelroVo.Enums;

namespace WelroVo
{
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IEnumerable, IDisposable
    {
        /// <summary>
        /// Returns true with a physical spacing and a unit name, or false with 1, 1 and "Pixels". A
        /// region with zero width or height stands for a measurement along a single axis, which
        /// changes which unit is accepted.
        /// </summary>
        internal bool TryGetPixelSpacing(out float spacingX, out float spacingY, out string units, RectangleF region, int frame)
        {
            // Gives the outputs defaults so that every return path leaves them assigned.
            spacingX = 0f;
            spacingY = 0f;
            units = "";

            DicomAttribute ultrasoundRegions = GetAttributeByKeyword(Keyword.SequenceOfUltrasoundRegions);
            if (ultrasoundRegions.ExistsWithValue)
            {
                using (IEnumerator<DicomDataSet> enumerator = ultrasoundRegions.ToDataSetCollection().GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        DicomDataSet current = enumerator.Current;
                        Rectangle location = Rectangle.FromLTRB(
                            current.GetAttributeByKeyword(Keyword.RegionLocationMinX0).GetInt32(),
                            current.GetAttributeByKeyword(Keyword.RegionLocationMinY0).GetInt32(),
                            current.GetAttributeByKeyword(Keyword.RegionLocationMaxX1).GetInt32(),
                            current.GetAttributeByKeyword(Keyword.RegionLocationMaxY1).GetInt32());
                        location = DicomHelpers.Normalize(location);

                        // The region is truncated to whole pixels. Only an ultrasound region that
                        // fully contains it is used, and the first such region with a nonzero
                        // delta wins.
                        if (!location.Contains(Rectangle.Truncate(DicomHelpers.Normalize(region))))
                            continue;

                        ushort unitsX = current[Keyword.PhysicalUnitsXDirection].ReadUInt16();
                        ushort unitsY = current[Keyword.PhysicalUnitsYDirection].ReadUInt16();

                        // If the X and Y units differ, a region that extends in both directions
                        // cannot be given one unit, so it is skipped. A zero-width or zero-height
                        // region only needs the unit of its own axis.
                        if (unitsX != unitsY && region.Width != 0f && region.Height != 0f)
                            continue;

                        ushort unit = unitsX;
                        // For example, a vertical line with width 0 takes its unit from the Y
                        // direction.
                        if (region.Width == 0f)
                            unit = unitsY;

                        // Unit codes outside 1..12 are skipped, so index 0 of both tables is never
                        // read.
                        if (unit < 1 || unit > 12)
                            continue;

                        // The scale factors line up by index with unitNames. Only code 3 scales
                        // the delta: a delta of 0.05 with code 3 gives 0.5 reported as "mm".
                        float[] factors = new float[13]
                        {
                            1f,
                            1f,
                            1f,
                            10f,
                            1f,
                            1f,
                            1f,
                            1f,
                            1f,
                            1f,
                            1f,
                            1f,
                            1f
                        };
                        string[] unitNames = new string[13]
                        {
                            "error",
                            "Percent",
                            "dB",
                            "mm",
                            "seconds",
                            "hertz(seconds-1)",
                            "dB/seconds",
                            "cm/sec",
                            "cm2",
                            "cm2/sec",
                            "cm3",
                            "cm3/sec",
                            "degrees"
                        };

                        // Both axes use the factor of the single chosen unit. Math.Abs makes
                        // negative deltas come out positive.
                        spacingX = (float)Math.Abs(current.GetAttributeByKeyword(Keyword.PhysicalDeltaX).GetDouble() * factors[unit]);
                        spacingY = (float)Math.Abs(current.GetAttributeByKeyword(Keyword.PhysicalDeltaY).GetDouble() * factors[unit]);

                        // A region whose two deltas are both zero is passed over, and the loop
                        // tries the next region.
                        if (spacingX != 0f || spacingY != 0f)
                        {
                            units = unitNames[unit];
                            return true;
                        }
                    }
                }
            }

            DicomAttribute pixelSpacing = GetAttributeByKeyword(Keyword.PixelSpacing);
            DicomAttribute imagerPixelSpacing = GetAttributeByKeyword(Keyword.ImagerPixelSpacing);
            DicomAttribute imagePlanePixelSpacing = GetAttributeByKeyword(Keyword.ImagePlanePixelSpacing);
            DicomAttribute calibrationType = GetAttributeByKeyword(Keyword.PixelSpacingCalibrationType);
            // Per-frame pixel spacing from the PixelMeasuresSequence for the given frame. It is
            // only used when none of the top-level spacing attributes has a value.
            DicomAttribute frameSpacing = FindAttribute(Keyword.PixelMeasuresSequence, Keyword.PixelSpacing, frame);

            bool projectionImage = false;
            // Appending "." lets an exact UID match as well as its sub-UIDs. For example,
            // "1.2.840.10008.5.1.4.1.1.1" and "1.2.840.10008.5.1.4.1.1.1.1" both match, but
            // "1.2.840.10008.5.1.4.1.1.12" does not.
            if (calibrationType.ExistsWithValue)
                projectionImage = (GetAttributeByKeyword(Keyword.SOPClassUID).ToString() + ".").StartsWith("1.2.840.10008.5.1.4.1.1.1.", StringComparison.Ordinal);

            bool usePixelSpacing = pixelSpacing.ExistsWithValue && pixelSpacing.ToString() != "";
            if (usePixelSpacing && projectionImage && !imagerPixelSpacing.ExistsWithValue && imagerPixelSpacing.ToString() != "")
                usePixelSpacing = false;

            // The order of the branches sets the precedence, and the units string records which
            // source was used.
            if (usePixelSpacing)
            {
                // The first value goes to spacingY and the second to spacingX. With values "0.5"
                // and "0.25", spacingY is 0.5 and spacingX is 0.25. An empty value becomes 0.
                spacingY = string.IsNullOrEmpty(pixelSpacing.GetValueAt(1)) ? 0f : DicomHelpers.ParseFloatInvariant(pixelSpacing.GetValueAt(1));
                spacingX = string.IsNullOrEmpty(pixelSpacing.GetValueAt(2)) ? 0f : DicomHelpers.ParseFloatInvariant(pixelSpacing.GetValueAt(2));
                units = "mm";
            }
            else if (imagerPixelSpacing.ExistsWithValue && imagerPixelSpacing.ToString() != "")
            {
                spacingY = string.IsNullOrEmpty(imagerPixelSpacing.GetValueAt(1)) ? 0f : DicomHelpers.ParseFloatInvariant(imagerPixelSpacing.GetValueAt(1));
                spacingX = string.IsNullOrEmpty(imagerPixelSpacing.GetValueAt(2)) ? 0f : DicomHelpers.ParseFloatInvariant(imagerPixelSpacing.GetValueAt(2));
                units = "mm at Imager";
            }
            else if (imagePlanePixelSpacing.ExistsWithValue && imagePlanePixelSpacing.ToString() != "")
            {
                spacingY = string.IsNullOrEmpty(imagePlanePixelSpacing.GetValueAt(1)) ? 0f : DicomHelpers.ParseFloatInvariant(imagePlanePixelSpacing.GetValueAt(1));
                spacingX = string.IsNullOrEmpty(imagePlanePixelSpacing.GetValueAt(2)) ? 0f : DicomHelpers.ParseFloatInvariant(imagePlanePixelSpacing.GetValueAt(2));
                units = "mm at Imaging Plane";
            }
            else if (frameSpacing.ExistsWithValue && frameSpacing.ToString() != "")
            {
                spacingY = string.IsNullOrEmpty(frameSpacing.GetValueAt(1)) ? 0f : DicomHelpers.ParseFloatInvariant(frameSpacing.GetValueAt(1));
                spacingX = string.IsNullOrEmpty(frameSpacing.GetValueAt(2)) ? 0f : DicomHelpers.ParseFloatInvariant(frameSpacing.GetValueAt(2));
                units = "mm";
            }
            else
            {
                spacingX = 1f;
                spacingY = 1f;
                units = "Pixels";
                return false;
            }

            // A missing or zero first value is treated as no calibration and falls back to pixels.
            if (spacingY == 0f)
            {
                spacingX = 1f;
                spacingY = 1f;
                units = "Pixels";
                return false;
            }

            // A single value means square pixels. For example, only "0.3" gives 0.3 on both axes.
            if (spacingX == 0f)
                spacingX = spacingY;

            return true;
        }

        /// <summary>
        /// Requires an exact Grayscale Softcopy Presentation State SOP class, then asks the image
        /// whether the referenced series sequence points at it.
        /// </summary>
        public bool IsPresentationStateFor(DicomImage Image)
        {
            if (SOPClass != (string)DicomUIDs.SOPClasses.GrayscaleSoftcopyPresentationState)
                return false;

            return Image.FindReferencedFrame(GetAttributeByKeyword(Keyword.ReferencedSeriesSequence), false) != null;
        }

        /// <summary>
        /// Unlike the other overload, this one accepts any SOP class UID under the given prefix and
        /// checks one specific frame number.
        /// </summary>
        public bool IsPresentationStateFor(DicomImage Image, int Frame)
        {
            if (!SOPClass.StartsWith("1.2.840.10008.5.1.4.1.1.11."))
                return false;

            return Image.FindReferencedFrameByNumber(GetAttributeByKeyword(Keyword.ReferencedSeriesSequence), Frame, false) != null;
        }

        /// <summary>
        /// topLeft becomes the image position. The distances to rowPoint and columnPoint become the
        /// spacing, and their directions become the orientation.
        /// </summary>
        internal void SetImagePlane(Point3D topLeft, Point3D rowPoint, Point3D columnPoint)
        {
            Add(Keyword.ImagePositionPatient, PointConverter.Point3DToArray(topLeft));

            Vector3D rowVector = rowPoint - topLeft;
            Vector3D columnVector = columnPoint - topLeft;

            // The column length is written first and the row length second. For example, topLeft
            // (0,0,0), rowPoint (0.5,0,0) and columnPoint (0,0.8,0) give PixelSpacing [0.8, 0.5].
            Add(Keyword.PixelSpacing, new double[] { columnVector.Length, rowVector.Length });

            // The lengths have to be read before normalizing, because normalizing reduces both
            // vectors to unit length. Continuing the example, the orientation becomes 1,0,0,0,1,0.
            rowVector.Normalize();
            columnVector.Normalize();

            // Row direction cosines come first, then column direction cosines, giving six values.
            Add(Keyword.ImageOrientationPatient, PointConverter.Vector3DToArray(rowVector).Concat(PointConverter.Vector3DToArray(columnVector)));
        }

        /// <summary>
        /// frame is 1-based, as the frame - 1 index below shows. Each functional group found for
        /// the frame has its values copied into top-level attributes.
        /// </summary>
        internal void CopyFrameGroups(int frame)
        {
            DicomDataSet frameContent = FunctionalGroupDataSet(Keyword.FrameContentSequence, frame);
            if (frameContent != null)
            {
                Add(Keyword.FrameAcquisitionDateTime, frameContent[Keyword.FrameAcquisitionDateTime]);
                Add(Keyword.FrameReferenceDateTime, frameContent[Keyword.FrameReferenceDateTime]);
                Add(Keyword.FrameAcquisitionDuration, frameContent[Keyword.FrameAcquisitionDuration]);
            }

            DicomDataSet pixelMeasures = FunctionalGroupDataSet(Keyword.PixelMeasuresSequence, frame);
            if (pixelMeasures != null)
                Add(Keyword.PixelSpacing, pixelMeasures[Keyword.PixelSpacing]);

            DicomDataSet planePosition = FunctionalGroupDataSet(Keyword.PlanePositionSequence, frame);
            if (planePosition != null)
                Add(Keyword.ImagePositionPatient, planePosition[Keyword.ImagePositionPatient]);

            DicomDataSet voiLut = FunctionalGroupDataSet(Keyword.FrameVOILUTSequence, frame);
            if (voiLut != null)
            {
                Add(Keyword.WindowCenter, voiLut[Keyword.WindowCenter]);
                Add(Keyword.WindowWidth, voiLut[Keyword.WindowWidth]);
            }

            DicomDataSet planeOrientation = FunctionalGroupDataSet(Keyword.PlaneOrientationSequence, frame);
            if (planeOrientation != null)
                Add(Keyword.ImageOrientationPatient, planeOrientation[Keyword.ImageOrientationPatient]);

            // Without a per-frame sequence, the top-level copies above are kept and nothing more
            // is done.
            if (!this[Keyword.PerFrameFunctionalGroupsSequence].ExistsWithValue)
                return;

            DicomDataSetCollection perFrameGroups = this[Keyword.PerFrameFunctionalGroupsSequence].Value as DicomDataSetCollection;
            // A frame number beyond the item count leaves the sequence as it is.
            if (perFrameGroups.Count < frame)
                return;

            // The per-frame sequence is replaced by a one-item sequence holding only this frame's
            // item.
            DicomDataSetCollection frameGroups = new DicomDataSetCollection();
            frameGroups.Add(perFrameGroups[frame - 1]);
            Add(Keyword.PerFrameFunctionalGroupsSequence, frameGroups);
        }
    }
}
