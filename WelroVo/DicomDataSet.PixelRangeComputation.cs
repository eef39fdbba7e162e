/*
 * Gives DicomDataSet three kinds of helper. The first picks a display range for monochrome pixel
 * data: it uses the modality LUT endpoints if asked and present, takes a plain min/max over 32-bit
 * pixels, or otherwise cuts a quantile from each end of a histogram that leaves out padding
 * values, with optional rescale. The second copies overlay bits stored inside the pixel samples
 * into separate overlay planes and returns a mask of the bits still holding pixel data. The last
 * two test identifiers in the command set.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using System.Web.Services;
using System.Linq;
using System.Web;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
   /// <summary>
   /// Represents a DICOM data set.
   /// </summary>
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
    {
        /// <summary>
        /// Returns through low and high; with applyRescale they are given in rescaled units rather
        /// than as stored values.
        /// </summary>
        internal void ComputePixelRange(out float low, out float high, float quantile, bool useModalityLut, bool applyRescale, PixelRequest requestedPixels) {
            // Data that is not monochrome, or has no pixels, gets the fixed range 0 to 255.
            if (!IsMonochrome() || Pixels == null) {
                low = 0f;
                high = 255f;
                return;
            }

            // The quantile must lie in [0, 1); a value of 0.01 trims 1% of pixels from each end.
            if (quantile < 0f || quantile >= 1f)
                throw new DicomException(541);

            var window = new PixelWindow();
            var drawType = DetermineDrawType();

            // A modality LUT, when asked for and loaded, supplies the range directly and no pixels
            // are read.
            if (useModalityLut && window.TryLoadFromDataSet(this, Keyword.ModalityLUTSequence, 1)) {
                window.ReadEndpoints(out low, out high);
                return;
            }

            var bytes = Bytes;
            DicomAttribute padAttr = GetAttributeByKeyword(Keyword.PixelPaddingValue);
            var hasPadding = false;
            var padding = (ushort)0;
            if (padAttr.ExistsWithValue) {
                hasPadding = true;
                padding = padAttr.ReadUInt16();
            }

            uint count = ExpandedFrameLength;
            // Mask for the bits up to HighBit; with HighBit 11 it is (1 << 12) - 1 = 4095, and the
            // default of 8 gives 511.
            uint countUsed = (uint)(1L << (GetIntOrDefault(Keyword.HighBit, 8) + 1)) - 1u;

            // For 32-bit samples this is an exact min/max scan: the quantile and rescale are not
            // used, and if every scanned sample is padding, low and high stay at float.MaxValue
            // and float.MinValue.
            if (drawType == DrawType.MONO32) {
                low = float.MaxValue;
                high = float.MinValue;
                uint[] longarray = Pixels.DecodeUshort(1, this, null, true).UInts;
                var longLen = longarray.Length;

                if (PixelRepresentation > 0) {
                    if (hasPadding) {
                        for (var i = 1; i < longLen; i++) {
                            var pixel = (int)(longarray[i] & countUsed);
                            if (pixel == padding)
                                continue;
                            if (pixel < low)
                                low = pixel;
                            if (pixel > high)
                                high = pixel;
                        }
                    }
                    else {
                        for (var i = 1; i < longLen; i++) {
                            var pixel = (int)(longarray[i] & countUsed);
                            if (pixel < low)
                                low = pixel;
                            if (pixel > high)
                                high = pixel;
                        }
                    }
                }
                else {
                    if (hasPadding) {
                        for (var i = 1; i < longLen; i++) {
                            uint pixel = longarray[i] & countUsed;
                            if (pixel == padding)
                                continue;
                            if (pixel < low)
                                low = pixel;
                            if (pixel > high)
                                high = pixel;
                        }
                    }
                    else {
                        for (var i = 1; i < longLen; i++) {
                            uint pixel = longarray[i] & countUsed;
                            if (pixel < low)
                                low = pixel;
                            if (pixel > high)
                                high = pixel;
                        }
                    }
                }
                return;
            }

            int minValue;
            int maxValue;
            // Two-byte samples span the masked range: with countUsed 4095, signed data gives -2048
            // to 2047 and unsigned gives 0 to 4095. All other sizes use 0 to 255.
            if (bytes == 2) {
                var signed = PixelRepresentation > 0;
                minValue = signed ? (int)(-(countUsed + 1u) / 2L) : 0;
                maxValue = signed ? (int)(countUsed / 2u) : (int)countUsed;
            }
            else {
                minValue = 0;
                maxValue = 255;
            }

            int[] histogram = ReadPixels(minValue, maxValue, 1, this, requestedPixels);
            uint pixelCount = count;

            if (hasPadding) {
                // The index is masked so that padding below minValue wraps: padding 0 with
                // minValue -2048 lands at bin 2048.
                pixelCount -= (uint)histogram[(padding - minValue) & countUsed];
                ushort rangeStart, rangeEnd;
                rangeStart = rangeEnd = padAttr.ReadUInt16();
                DicomAttribute rangeLimit = GetAttributeByKeyword(Keyword.PixelPaddingRangeLimit);
                if (rangeLimit.ExistsWithValue) {
                    rangeEnd = rangeLimit.ReadUInt16();
                    if (rangeEnd < rangeStart)
                        DicomHelpers.Swap(ref rangeStart, ref rangeEnd);
                }
                // Every bin from the padding value to the range limit is cleared so the quantile
                // scans do not count padded pixels.
                for (int value = rangeStart; value <= rangeEnd; value++)
                    histogram[(value - minValue) & countUsed] = 0;
            }

            // Number of pixels to skip at each end, for example 0.01 × 1,000,000 = 10,000.
            var maxLimit = (int)(Math.Min(quantile, 1f) * pixelCount);
            var limitTotal = 0;
            var lowIndex = minValue;
            // Bins are added from the bottom until the total exceeds maxLimit. With bins 5000 and
            // 6000 and a limit of 10000, the loop stops with lowIndex at 2 and the step below
            // moves it back to 1, the bin where the limit was crossed.
            while (limitTotal <= maxLimit && lowIndex - minValue < histogram.Length) {
                limitTotal += histogram[lowIndex - minValue];
                lowIndex++;
            }
            if (lowIndex > minValue)
                lowIndex--;

            limitTotal = 0;
            var highIndex = maxValue;
            // The same walk runs downward from maxValue, and the step after it moves highIndex
            // back up to the bin where the limit was crossed.
            while (limitTotal <= maxLimit && highIndex - minValue >= 0) {
                limitTotal += histogram[highIndex - minValue];
                highIndex--;
            }
            if (highIndex < maxValue)
                highIndex++;

            // Bin indices become output values through slope and intercept; slope 1 and intercept
            // -1024 map 1000 to -24.
            if (applyRescale) {
                float slope, intercept;
                GetRescaleSlopeAndIntercept(out slope, out intercept, true, 1);
                high = highIndex * slope + intercept;
                low = lowIndex * slope + intercept;
                return;
            }

            low = lowIndex;
            high = highIndex;
        }

        /// <summary>
        /// Gives the first attribute, or null when the set is empty.
        /// </summary>
        internal DicomAttribute FirstAttribute {
		    get {
		        if (Count > 0)
		            return this[0];
		        else
		            return null;
		    }
		}

        // Moves overlay bits held in the pixel data into separate overlay planes
        internal uint ExpandPixelData() {
            // Starts with all bits set; each overlay plane taken from the pixels clears its own
            // bit position.
            var usedBits = uint.MaxValue;

            if (GetAttributeByKeyword(Keyword.PixelData) == null)
                return usedBits;

            // Visits the 16 even overlay groups. A group is used only if it has Overlay Bits
            // Allocated and does not yet have its own Overlay Data.
            for (var attr = 0x6000; attr <= 0x601E; attr += 2) {
                if (!this[attr, 0x0100].Exists)
                    continue;
                if (this[attr, 0x3000].Exists)
                    continue;

                int columns = this[attr, 0x0011].ReadUInt16();
                int rows = this[attr, 0x0010].ReadUInt16();
                int bitsAllocated = this[0x0028, 0x0100].ReadUInt16();
                int bitPosition = this[attr, 0x0102].ReadUInt16();
                // Skips a group whose bit position falls outside the pixel's allocated bits.
                if (bitsAllocated <= 0 || bitPosition >= bitsAllocated)
                    continue;

                long pixelsPerFrame = (long)columns * rows;
                ushort[] destination = null;
                var fits = true;

                for (var frame = 1; frame <= FrameCount; frame++) {
                    byte[] buffer = Pixels.DecodeMixedWidth(frame, this, null, true).Bytes;
                    // If the last pixel's bit would lie past the decoded buffer, the group is
                    // skipped and no attributes are changed.
                    if (pixelsPerFrame > 0 && (pixelsPerFrame - 1) * bitsAllocated + bitPosition >= (long)buffer.Length * 8) {
                        fits = false;
                        break;
                    }
                    if (destination == null)
                        destination = DicomHelpers.CreateUShortArray((pixelsPerFrame * FrameCount + 15) / 16);
                    // Pixel n's overlay bit is at bit offset n × bitsAllocated + bitPosition. With
                    // 16 and 12 that is byte 2n+1, bit 4, counting from the low bit.
                    long bufferPos = bitPosition;
                    for (long destinationPos = pixelsPerFrame * (frame - 1); destinationPos < pixelsPerFrame * frame; destinationPos++) {
                        var octet = (byte)(buffer[bufferPos / 8] >> (int)(bufferPos % 8) & 1);
                        destination[destinationPos / 16] |= (ushort)(octet << (int)(destinationPos % 16));
                        bufferPos += bitsAllocated;
                    }
                }

                if (!fits)
                    continue;
                // With no frames the loop never runs, so an empty plane is made here.
                if (destination == null)
                    destination = DicomHelpers.CreateUShortArray((pixelsPerFrame * FrameCount + 15) / 16);
                usedBits &= ~(1u << bitPosition);

                // The plane is now stored separately, so the group is rewritten as a one-bit
                // overlay starting at bit 0.
                Add(attr, 0x100, 1);
                Add(attr, 0x102, 0);
                Add(attr, 0x3000, destination);
            }

            return usedBits;
        }

        /// <summary>
        /// True only when the command set's implementation version name is exactly that string; a
        /// null data set or command gives false.
        /// </summary>
        internal static bool HasLegacyImplementationVersion(DicomDataSet dataSet) {
            if (dataSet == null)
                return false;
            if (dataSet.Command == null)
                return false;
            return dataSet.Command[Keyword.ImplementationVersionName].String == "ITLDICOM3R1";
        }

        internal static bool IsMatchingImplementationClass(DicomDataSet dataSet) {
            if (dataSet == null)
                return false;
            if (dataSet.Command == null)
                return false;
            // Matches the implementation class UID prefix, an optional 1 followed by two digits,
            // and then a dot; a null data set or command gives false.
            return Regex.IsMatch(dataSet.Command[Keyword.ImplementationClassUID].String, @"^1\.2\.826\.0\.1\.3680043\.1\.1\.4\.2\.1?[0-9]{2}\.");
        }
	}
}
