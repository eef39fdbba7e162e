/*
 * Adds pixel-statistics helpers to the DICOM dataset. ComputeOverlayMask finds overlays stored in
 * unused pixel bits, copies each one out into its own packed Overlay Data and returns a mask with
 * those bits cleared. BuildLookupTable builds a histogram of one frame's values and keeps it in
 * changeListeners, which serves as a cache keyed by range and bin width. The GetMinAndMax
 * overloads lead to ComputeMinAndMax. That method uses Modality LUT endpoints, a direct scan of
 * 32-bit pixels, or a histogram trimmed at both ends by the centile.
 */
namespace WelroVo
{
    using WelroVo.Enums;
    using WelroVo.Internal;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>Represents a Dicom dataset which is a collection of Dicom attributes.</summary>
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
    {
        internal DicomAttribute FirstAttribute
        {
            // An empty dataset yields null here instead of throwing.
            get { return Count > 0 ? this[0] : null; }
        }

        internal uint ComputeOverlayMask()
        {
            // All bits set means no pixel bit is taken by an overlay, which is also the result
            // when there is no Pixel Data.
            uint result = uint.MaxValue;
            if (GetAttributeByKeyword(Keyword.PixelData) == null)
                return result;

            // Overlay groups are the even groups 6000 to 601E, sixteen in all.
            for (int group = 0x6000; group <= 0x601E; group += 2)
            {
                // Only groups that declare Overlay Bits Allocated but carry no Overlay Data
                // (60xx,3000) have their overlay inside the pixel bits.
                if (!this[group, 0x0100].Exists || this[group, 0x3000].Exists)
                    continue;

                int columns = this[group, 0x0011].GetFirstUInt16();
                int rows = this[group, 0x0010].GetFirstUInt16();
                int bitsAllocated = this[0x0028, 0x0100].GetFirstUInt16();
                int bitPosition = this[group, 0x0102].GetFirstUInt16();
                if (bitsAllocated == 0 || bitPosition >= bitsAllocated)
                    continue;
                long framePixels = (long)columns * rows;
                // The packed index k must fit in an int; the 15 leaves room for rounding up to
                // whole 16-bit words.
                if (framePixels * FrameCount > int.MaxValue - 15)
                    continue;
                byte[] firstFrame = Pixels.d(1, this, (PixelRequest)null, true).ByteData();
                // Checks that the last pixel's bit lies inside frame 1, e.g. bitPosition 12, 16
                // bits allocated, 4 pixels: (12 + 3*16)/8 = 7, so at least 8 bytes are needed.
                if (framePixels > 0 && (bitPosition + (framePixels - 1) * bitsAllocated) / 8 >= firstFrame.Length)
                    continue;
                // Bit position 12 clears bit 12, giving 0xFFFFEFFF.
                result &= ~(1u << bitPosition);
                int pixelsPerFrame = (int)framePixels;
                // Each ushort holds 16 overlay bits: 10 pixels times 2 frames is 20 bits, so
                // (20+15)/16 = 2 words.
                ushort[] tbl = ImageUtilities.NewUShortArray((pixelsPerFrame * FrameCount + 15) / 16);
                for (int frame = 1; frame <= FrameCount; frame++)
                {
                    byte[] img = frame == 1 ? firstFrame : Pixels.d(frame, this, (PixelRequest)null, true).ByteData();
                    // The bit offset restarts at bitPosition in every frame, while k runs on
                    // across frames, so the frames pack one after another.
                    long itot = bitPosition;
                    for (int k = pixelsPerFrame * (frame - 1); k < pixelsPerFrame * frame; k++)
                    {
                        long byteIndex = itot / 8;
                        if (byteIndex >= img.Length)
                            break;
                        byte v = (byte)((img[byteIndex] >> (int)(itot % 8)) & 1);
                        // Bits are packed low bit first, so k = 17 sets bit 1 of word 1.
                        tbl[k / 16] |= (ushort)(v << (k % 16));
                        itot += bitsAllocated;
                    }
                }
                // Rewrites the group as a standalone 1-bit overlay at position 0 that holds the
                // extracted data.
                Add(group, 0x0100, 1);
                Add(group, 0x0102, 0);
                Add(group, 0x3000, tbl);
            }
            return result;
        }

        #region private methods

        /// <summary>
        /// Counts frame request.Frame's values into bins of width divisor from minValue to
        /// maxValue. Results are cached by (minValue, maxValue, divisor), so a repeated call can
        /// return without decoding.
        /// </summary>
        internal int[] BuildLookupTable(int minValue, int maxValue, int divisor, DicomDataSet dataSet, PixelRequest request)
        {
            int[] win;
            PixelDataDecoder pixels;
            int bytes, bitsStored, highBit; bool signed;
            FrameDecoder decoder;
            PixelImageData imageData;

            BinConfig config = new BinConfig();
            config.Divisor = divisor;
            config.Offset = minValue;
            config.Group = maxValue;

            // A cache hit returns at once, skipping pixel decoding.
            win = changeListeners.Where(config.MatchesKey).Select<ChangeListener, int[]>(SelectorCache.Instance.GetValues).FirstOrDefault();
            if (win != null)
                return win;

            pixels = Pixels;
            // E.g. -1024 to 3071 with divisor 1 gives 4096 bins; with divisor 4, 4095/4+1 = 1024
            // bins.
            config.Element = (config.Group - config.Offset) / config.Divisor + 1;
            config.Bins = ImageUtilities.NewIntArray(config.Element);
            Array.Clear(config.Bins, 0, config.Element);
            bytes = Bytes;
            bitsStored = GetIntValue(Keyword.BitsStored, 8);
            highBit = GetIntValue(Keyword.HighBit, 7);
            signed = PixelRepresentation > 0;

            // The shift is zero for low-aligned unsigned data up to 16 bits and for aligned signed
            // 16-bit data. Signed 12-bit data with HighBit 11 gives RightShift 20.
            if (bitsStored > 16 || highBit != bitsStored - 1 || (signed && bitsStored != 16))
                config.RightShift = 32 - bitsStored;
            else
                config.RightShift = 0;
            // With 12 bits stored and RightShift 20, the mask is 0xFFF shifted left 20, i.e.
            // 0xFFF00000.
            config.Mask = ((1 << bitsStored) - 1) << config.RightShift;
            // E.g. 12 bits stored, HighBit 15: RightShift 20, LeftShift 20+12-15-1 = 16.
            config.LeftShift = config.RightShift + bitsStored - highBit - 1;

            if (request == null)
                request = CreateDefaultPixelRequest(RequestType.Synchronous);

            decoder = new FrameDecoder();
            decoder.Config = config;
            // Only 1- and 2-byte samples are counted; other widths leave every bin zero, and that
            // result is still cached.
            if (bytes == 1)
            {
                imageData = pixels.d(request.Frame, dataSet, request, true);
                decoder.Bytes2 = imageData.ByteData();
                decoder.MaskValue = (1 << (GetIntValue(Keyword.HighBit, 8) + 1)) - 1;
                // Counting runs per element in parallel through the decoder's counting method.
                Parallel.For(0, imageData.ElementCount(), decoder.CountByteBins);
            }
            else if (bytes == 2)
            {
                imageData = pixels.e(request.Frame, dataSet, request, true);
                decoder.Words = imageData.UShortData();
                if (signed)
                {
                    // The plain counters are chosen only when no shift or bin scaling is needed
                    // (and, for unsigned data, the offset is zero); otherwise the shifting
                    // counters are used.
                    if (config.LeftShift != 0 || config.RightShift != 0 || config.Divisor != 1)
                        Parallel.For(0, imageData.ElementCount(), decoder.CountShiftedBins);
                    else
                        Parallel.For(0, imageData.ElementCount(), decoder.CountWordBins);
                }
                else
                {
                    if (config.LeftShift != 0 || config.RightShift != 0 || config.Offset != 0 || config.Divisor != 1)
                        Parallel.For(0, imageData.ElementCount(), decoder.CountUnsignedShiftedBins);
                    else
                        Parallel.For(0, imageData.ElementCount(), decoder.CountMaskedBins);
                }
            }

            // The stored entry holds the same Bins array that is returned, so the caller and the
            // cache share it.
            changeListeners.Add(new ChangeListener
            {
                Offset = config.Offset,
                Tag2 = config.Group,
                Size2 = config.Divisor,
                Samples = config.Bins
            });

            return config.Bins;
        }
        #endregion private methods

        /// <summary>Gets the Max and Min of the stored pixel data, optionally scaled by the dataset Rescale parameters and Modality LUT.</summary>
        /// <param name="Min">The minimum value of the pixel data.</param>
        /// <param name="Max">The maximum value of the pixel data.</param>
        /// <param name="Centile">A value of at least 0 and less than 1 giving the proportion of pixels excluded at each end of the returned range.</param>
        /// <param name="Scale">A value which specifies whether to scale the return values using the Modality LUT, if present, and the Rescale parameters.</param>
        public void GetMinAndMax(out float Min, out float Max, float Centile, bool Scale)
        {
            // One flag controls both the Modality LUT and the Rescale scaling.
            GetMinAndMax(out Min, out Max, Centile, Scale, Scale);
        }

        /// <summary>Gets the Max and Min of the stored pixel data, optionally scaled by the dataset Rescale parameters and Modality LUT.</summary>
        /// <param name="Min">The minimum value of the pixel data.</param>
        /// <param name="Max">The maximum value of the pixel data.</param>
        /// <param name="Centile">A value of at least 0 and less than 1 giving the proportion of pixels excluded at each end of the returned range.</param>
        /// <param name="ScaleLUT">A value which specifies whether to map the return values through the dataset's Modality LUT, if one is present.</param>
        /// <param name="ScaleRescale">A value which specifies whether to scale the return values using the dataset's Rescale parameters.</param>
        public void GetMinAndMax(out float Min, out float Max, float Centile, bool ScaleLUT, bool ScaleRescale)
        {
            // Runs with no explicit pixel request.
            ComputeMinAndMax(out Min, out Max, Centile, ScaleLUT, ScaleRescale, null);
        }

        /// <summary>
        /// Centile is the share of counted pixels trimmed from each end; padding pixels are left
        /// out of the range.
        /// </summary>
        internal void ComputeMinAndMax(out float min, out float max, float centile, bool scaleLut, bool scaleRescale, PixelRequest request)
        {
            LutBuilder run;
            DicomAttribute paddingAttr;
            int bytes;
            bool usePadding; ushort paddingValue;
            DrawType drawMode;
            uint frameLength, storedMask;
            int[] pixelTable;
            int padMin, padMax;
            uint total;
            int threshold, sum;
            int lower, upper;

            // Returns 0 to 255 whenever IsMonochrome1 is false or there is no pixel data, before
            // the centile is checked.
            if (!IsMonochrome1() || Pixels == null)
            {
                min = 0f;
                max = 255f;
                return;
            }
            if (centile < 0f || centile >= 1f)
                throw new DicomException(541);

            run = new LutBuilder();
            drawMode = GetDrawType();
            // When a Modality LUT loads, its mapped endpoints are the whole result, and no rescale
            // or centile is applied.
            if (scaleLut && run.LoadFromDataSet(this, Keyword.ModalityLUTSequence, 1))
            {
                run.MapEndpoints(out min, out max);
                return;
            }

            bytes = Bytes;
            paddingAttr = GetAttributeByKeyword(Keyword.PixelPaddingValue);
            usePadding = false;
            paddingValue = 0;
            if (paddingAttr.ExistsWithValue)
            {
                usePadding = true;
                paddingValue = paddingAttr.GetFirstUInt16();
            }
            frameLength = ExpandedFrameLength;
            // HighBit 11 gives 0xFFF. The long shift allows HighBit 31, where 1L<<32 minus 1 gives
            // 0xFFFFFFFF.
            storedMask = (uint)(1L << (GetIntValue(Keyword.HighBit, 8) + 1)) - 1u;

            // 32-bit data skips the histogram and scans frame 1. If every scanned value is
            // padding, Min and Max keep their starting extremes.
            if (drawMode == DrawType.MONO32)
            {
                min = float.MaxValue;
                max = float.MinValue;
                uint[] image = Pixels.f(1, this, null, true).UIntData();
                int count = image.Length;
                if (PixelRepresentation > 0)
                {
                    if (usePadding)
                    {
                        for (int i = 1; i < count; i++)
                        {
                            int val = (int)(image[i] & storedMask);
                            if (val == paddingValue)
                                continue;
                            if (val < min) min = val;
                            if (val > max) max = val;
                        }
                    }
                    else
                    {
                        for (int i = 1; i < count; i++)
                        {
                            int val = (int)(image[i] & storedMask);
                            if (val < min) min = val;
                            if (val > max) max = val;
                        }
                    }
                }
                else
                {
                    if (usePadding)
                    {
                        for (int i = 1; i < count; i++)
                        {
                            uint val = image[i] & storedMask;
                            if (val == paddingValue)
                                continue;
                            if ((float)val < min) min = val;
                            if ((float)val > max) max = val;
                        }
                    }
                    else
                    {
                        for (int i = 1; i < count; i++)
                        {
                            uint val = image[i] & storedMask;
                            if ((float)val < min) min = val;
                            if ((float)val > max) max = val;
                        }
                    }
                }
                return;
            }

            if (bytes == 2)
            {
                bool signed = PixelRepresentation > 0;
                // For signed data with HighBit 11, storedMask 0xFFF gives -4096/2 = -2048 to
                // 4095/2 = 2047; unsigned data gives 0 to 4095.
                padMin = signed ? (int)(-(long)(storedMask + 1u) / 2L) : 0;
                padMax = (int)(signed ? storedMask / 2u : storedMask);
            }
            else
            {
                padMin = 0;
                padMax = 255;
            }

            // With divisor 1, bin index is value minus padMin.
            pixelTable = ReadPixelValues(padMin, padMax, 1, this, request);
            total = frameLength;
            if (usePadding)
            {
                // Masking wraps an unsigned padding pattern onto its signed bin: 65535 + 2048 =
                // 67583, masked with 0xFFF gives 2047, the bin for -1.
                total -= (uint)pixelTable[(paddingValue - padMin) & (long)storedMask];
                ushort rangeStart, rangeEnd;
                rangeStart = rangeEnd = paddingAttr.GetFirstUInt16();
                DicomAttribute limitAttr = GetAttributeByKeyword(Keyword.PixelPaddingRangeLimit);
                if (limitAttr.ExistsWithValue)
                {
                    rangeEnd = limitAttr.GetFirstUInt16();
                    // A reversed range is swapped so the loop below runs.
                    if (rangeEnd < rangeStart)
                        ImageUtilities.a<ushort>(ref rangeStart, ref rangeEnd);
                }
                for (int v = rangeStart; v <= rangeEnd; v++)
                    pixelTable[(v - padMin) & (long)storedMask] = 0;
            }

            // E.g. centile 0.01 over 262144 pixels gives a threshold of 2621 pixels.
            threshold = (int)(Math.Min(centile, 1f) * total);
            sum = 0;
            lower = padMin;
            // Walks up until the running count exceeds the threshold, then steps back one. With
            // bins 0,0,5 and centile 0, the loop ends at index 3, and the step back gives the
            // first non-empty bin, 2.
            while (sum <= threshold && lower - padMin < pixelTable.Length)
            {
                sum += pixelTable[lower - padMin];
                lower++;
            }
            if (lower > padMin)
                lower--;

            sum = 0;
            upper = padMax;
            // Mirrors the lower walk from the top of the range.
            while (sum <= threshold && upper - padMin >= 0)
            {
                sum += pixelTable[upper - padMin];
                upper--;
            }
            if (upper < padMax)
                upper++;

            if (scaleRescale)
            {
                float slope, intercept;
                // Maps both stored-value bounds through the linear rescale slope and intercept.
                GetRescale(out slope, out intercept, true, 1);
                max = upper * slope + intercept;
                min = lower * slope + intercept;
                return;
            }
            min = lower;
            max = upper;
        }

        internal static bool HasKnownImplementationVersion(DicomDataSet dataSet)
        {
            // Returns false for a null dataset or a missing command set; otherwise compares
            // ImplementationVersionName with one fixed string.
            if (dataSet == null || dataSet.Command == null)
                return false;
            return dataSet.Command[Keyword.ImplementationVersionName].String == "ITLDICOM3R1";
        }
    }
}
