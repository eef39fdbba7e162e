/*
 * Works out display value ranges and moves overlay bit planes for a DICOM data set's pixel data.
 * GetPixelValueRange finds a clipped minimum and maximum for monochrome images in one of three
 * ways: from a modality LUT, from a direct scan of 32-bit values, or from a per-value histogram
 * with padding values removed. It can then pass that range through the rescale slope and
 * intercept. ConvertFramesToNative copies overlay planes held in single bits of the pixel data
 * into separate packed overlay attributes and returns a mask of the pixel bits left. Two static
 * checks compare command-set implementation identifiers against fixed values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IEnumerable, IDisposable
    {
        /// <summary>
        /// clipFraction is the share of counted pixels that may be cut from each end of the range.
        /// request is passed only to the histogram read.
        /// </summary>
        internal void GetPixelValueRange(out float minValue, out float maxValue, float clipFraction, bool useModalityLut, bool applyRescale, PixelRequest request)
        {
            // Non-monochrome data, or data with no pixels, gets a fixed 8-bit range instead of a
            // computed one.
            if (!IsMonochrome() || Pixels == null)
            {
                minValue = 0f;
                maxValue = 255f;
                return;
            }

            // A fraction of 1 or more would clip everything, so only values in [0, 1) are
            // accepted.
            if (clipFraction < 0f || clipFraction >= 1f)
            {
                throw new DicomException(541);
            }

            LookupMapper lookup = new LookupMapper();
            DrawType drawType = GetDrawType();
            // When a modality LUT sequence loads, its scaled pair is the result, and the histogram
            // and rescale steps are skipped.
            if (useModalityLut && lookup.LoadFromDataSet(this, Keyword.ModalityLUTSequence, 1))
            {
                lookup.ReadScaledPair(out minValue, out maxValue);
                return;
            }

            int bytes = Bytes;
            DicomAttribute paddingAttribute = GetAttributeByKeyword(Keyword.PixelPaddingValue);
            bool hasPadding = false;
            ushort padding = 0;
            if (paddingAttribute.ExistsWithValue)
            {
                hasPadding = true;
                padding = paddingAttribute.GetFirstUInt16();
            }

            uint frameLength = ExpandedFrameLength;
            // Keeps the bits up to and including HighBit, which defaults to 8 when absent. For
            // example, HighBit 11 gives (1 << 12) - 1 = 4095.
            uint mask = (uint)(1L << (GetAttributeValueOr(Keyword.HighBit, 8) + 1)) - 1u;

            if (drawType == DrawType.MONO32)
            {
                // Starts the extremes inverted so the first kept value sets both. If no value is
                // kept, they stay at float.MaxValue and float.MinValue.
                minValue = float.MaxValue;
                maxValue = float.MinValue;
                uint[] values = Pixels.f(1, this, (PixelRequest)null, true).z();
                int length = values.Length;
                if (PixelRepresentation > 0)
                {
                    for (int i = 1; i < length; i++)
                    {
                        // Signed data compares the masked value as int and unsigned data as uint.
                        // In both cases, values equal to the padding value are skipped.
                        int value = (int)(values[i] & mask);
                        if (hasPadding && value == padding)
                        {
                            continue;
                        }

                        if (value < minValue)
                        {
                            minValue = value;
                        }

                        if (value > maxValue)
                        {
                            maxValue = value;
                        }
                    }
                }
                else
                {
                    for (int i = 1; i < length; i++)
                    {
                        uint value = values[i] & mask;
                        if (hasPadding && value == padding)
                        {
                            continue;
                        }

                        if ((float)value < minValue)
                        {
                            minValue = value;
                        }

                        if ((float)value > maxValue)
                        {
                            maxValue = value;
                        }
                    }
                }

                return;
            }

            int low;
            int high;
            // Sets the histogram span from the mask. With mask 4095, signed data spans -2048..2047
            // and unsigned data spans 0..4095. Other sample sizes use 0..255.
            if (bytes == 2)
            {
                bool signed = PixelRepresentation > 0;
                low = signed ? (int)(-(long)(mask + 1u) / 2L) : 0;
                high = (int)(signed ? mask / 2u : mask);
            }
            else
            {
                low = 0;
                high = 255;
            }

            // The result is indexed by value minus low, and each entry is counted toward total, so
            // it is read as a count per value.
            int[] histogram = ReadPixels(low, high, 1, this, request);
            uint total = frameLength;
            if (hasPadding)
            {
                // Only the single padding value's count is taken off the total. The loop below
                // then zeroes the whole padding range, swapped first if the limit is below the
                // value.
                total -= (uint)histogram[(padding - low) & mask];
                ushort paddingLow = paddingAttribute.GetFirstUInt16();
                ushort paddingHigh = paddingLow;
                DicomAttribute rangeLimit = GetAttributeByKeyword(Keyword.PixelPaddingRangeLimit);
                if (rangeLimit.ExistsWithValue)
                {
                    paddingHigh = rangeLimit.GetFirstUInt16();
                    if (paddingHigh < paddingLow)
                    {
                        DicomUtilities.Swap(ref paddingLow, ref paddingHigh);
                    }
                }

                for (int value = paddingLow; value <= paddingHigh; value++)
                {
                    histogram[(value - low) & mask] = 0;
                }
            }

            // For example, clipFraction 0.01 with total 10000 gives threshold 100.
            int threshold = (int)(Math.Min(clipFraction, 1f) * (float)total);

            int count = 0;
            int lowIndex = low;
            // Adds bins upward until the running count passes the threshold. The step back leaves
            // lowIndex on the bin that crossed it. With threshold 0, this is the lowest non-empty
            // value.
            while (count <= threshold && lowIndex - low < histogram.Length)
            {
                count += histogram[lowIndex - low];
                lowIndex++;
            }

            if (lowIndex > low)
            {
                lowIndex--;
            }

            count = 0;
            int highIndex = high;
            // Applies the same scan downward from high, so highIndex ends on the topmost bin whose
            // count from the top passes the threshold.
            while (count <= threshold && highIndex - low >= 0)
            {
                count += histogram[highIndex - low];
                highIndex--;
            }

            if (highIndex < high)
            {
                highIndex++;
            }

            // For example, slope 1 and intercept -1024 turn 0..4095 into -1024..3071.
            if (applyRescale)
            {
                float slope;
                float intercept;
                GetRescaleSlopeAndIntercept(out slope, out intercept, true, 1);
                maxValue = highIndex * slope + intercept;
                minValue = lowIndex * slope + intercept;
                return;
            }

            minValue = lowIndex;
            maxValue = highIndex;
        }

        /// <summary>
        /// Returns null for an empty set instead of indexing element 0.
        /// </summary>
        internal DicomAttribute FirstAttribute
        {
            get
            {
                if (Count <= 0)
                {
                    return null;
                }

                return this[0];
            }
        }

        /// <summary>
        /// Starts from a mask with all 32 bits set. It is returned unchanged when there is no
        /// PixelData attribute.
        /// </summary>
        internal uint ConvertFramesToNative()
        {
            uint pixelMask = uint.MaxValue;
            if (GetAttributeByKeyword(Keyword.PixelData) == null)
            {
                return pixelMask;
            }

            // Walks the even overlay groups 6000 to 601E. It skips groups without Overlay Bits
            // Allocated and groups that already have Overlay Data, so only overlays embedded in
            // pixel bits are converted.
            for (int group = 0x6000; group <= 0x601E; group += 2)
            {
                if (!this[group, 0x0100].Exists || this[group, 0x3000].Exists)
                {
                    continue;
                }

                int columns = this[group, 0x0011].GetFirstUInt16();
                int rows = this[group, 0x0010].GetFirstUInt16();
                int bitsAllocated = this[0x0028, 0x0100].GetFirstUInt16();
                int bitPosition = this[group, 0x0102].GetFirstUInt16();
                // Clears the overlay's bit in the returned mask. For example, bit position 12
                // gives 0xFFFFEFFF.
                pixelMask &= ~(1u << bitPosition);
                long frameSize = (long)columns * rows;
                // Holds one bit per pixel across all frames, rounded up to 16-bit words. For
                // example, 512 by 512 with one frame needs 16384 words.
                ushort[] overlay = DicomUtilities.CreateUShortArray((frameSize * FrameCount + 15) / 16);

                for (int frame = 1; frame <= FrameCount; frame++)
                {
                    byte[] frameBytes = Pixels.d(frame, this, (PixelRequest)null, true).x();
                    // Starts at the overlay bit of pixel 0 and steps by Bits Allocated per pixel.
                    // With 16 bits and position 12, pixel 0's bit is bit 4 of byte 1.
                    long source = bitPosition;
                    long target = frameSize * (frame - 1);
                    long end = frameSize * frame;
                    while (target < end && source / 8 < frameBytes.Length)
                    {
                        byte bit = (byte)(frameBytes[source / 8] >> (int)(source % 8) & 1);
                        // Packs the bit lowest-first into 16-bit words at the pixel's index across
                        // all frames. The copy stops at the frame end or when the frame bytes run
                        // out.
                        overlay[target / 16] |= (ushort)(bit << (int)(target % 16));
                        source += bitsAllocated;
                        target++;
                    }
                }

                // Records the overlay as its own one-bit plane starting at bit 0, next to the
                // packed data.
                Add(group, 0x0100, (object)1);
                Add(group, 0x0102, (object)0);
                Add(group, 0x3000, (object)overlay);
            }

            return pixelMask;
        }

        internal static bool IsLegacyImplementation(DicomDataSet dataSet)
        {
            if (dataSet == null || dataSet.Command == null)
            {
                return false;
            }

            // Compares the implementation version name exactly. A missing data set or command set
            // counts as no match.
            return dataSet.Command[Keyword.ImplementationVersionName].String == "ITLDICOM3R1";
        }

        internal static bool IsVendorImplementation(DicomDataSet dataSet)
        {
            if (dataSet == null || dataSet.Command == null)
            {
                return false;
            }

            // Matches the class UID against a fixed root, an optional 1, two digits and a dot.
            return Regex.IsMatch(dataSet.Command[Keyword.ImplementationClassUID].String, "^1\\.2\\.826\\.0\\.1\\.3680043\\.1\\.1\\.4\\.2\\.1?[0-9]{2}\\.");
        }
    }
}
