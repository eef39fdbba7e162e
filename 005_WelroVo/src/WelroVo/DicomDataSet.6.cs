/*
 * Builds per-value histograms of pixel samples and uses them to find display bounds, and moves
 * overlay bits that are embedded in the pixel data into separate overlay attributes. FindSegment
 * decodes where the stored bits sit inside each sample, counts them into buckets in parallel and
 * caches the counts in pendingAttributes under their range, width and frame. ComputeMinAndMax
 * scans a histogram obtained from MapFrames inward from both ends until a centile of the samples
 * has been passed. Before scanning, it strips out padding values and may map the bounds through
 * the rescale slope and intercept. ComputeEncodedLength returns a bit mask with every embedded
 * overlay's bit position cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
    public partial class DicomDataSet :
        IEnumerable<DicomAttribute>,
        IDisposable
    {
        /// <summary>
        /// Returns a per-value count histogram of the pixel samples over [min, max] in buckets of
        /// width step. Results are cached in pendingAttributes by offset, upper bound, width and
        /// frame, so repeated calls with the same arguments return the same array instance.
        /// </summary>
        internal int[] FindSegment(int min, int max, int step, DicomDataSet dataSet, PixelRequest request)
        {
            int[] result =null;
            PixelDataSource pixels =null;
            int allocatedBitsPerSample =0, bitsStored =0, highBit =0;
            bool pixelRepresentation =false;

            BucketLayout localData = new BucketLayout();
            localData.BucketWidth = step;
            localData.BucketOffset = min;
            localData.Signature = max;

            // A null request becomes a synchronous request, and its Frame is used both in the
            // cache lookup and in the new cache key.
            if (request == null)
                request = CreateFitRequest(RequestType.Synchronous);

            result = pendingAttributes.Where(h => localData.Matches(h) && h.Frame == request.Frame).Select(h => h.Values).FirstOrDefault();
            if (result != null)
                return result;

            pixels = Pixels;
            // The range is inclusive at both ends, so min 0, max 255 and step 1 give (255 - 0) / 1
            // + 1 = 256 buckets.
            localData.BucketLimit = (localData.Signature - localData.BucketOffset) / localData.BucketWidth + 1;
            localData.Counts = BufferAllocator.AllocateInt32(localData.BucketLimit);
            Array.Clear(localData.Counts, 0, localData.BucketLimit);
            allocatedBitsPerSample = Bytes;
            _ = ExpandedFrameLength;
            GetAttribute(Keyword.PixelPaddingValue);
            bitsStored = GetIntOrDefault(Keyword.BitsStored, 8);
            highBit = GetIntOrDefault(Keyword.HighBit, 7);
            pixelRepresentation = PixelRepresentation > 0;

            // When the stored bits do not end at bit bitsStored - 1, or are wider than 16, or are
            // signed but not exactly 16 bits wide, the decode shifts through the top of a 32-bit
            // value. For example, bitsStored 12 with highBit 15 gives ShiftRight 20, Mask 0xFFF <<
            // 20 and ShiftLeft 20 + 12 - 15 - 1 = 16.
            if (bitsStored > 16 || highBit != bitsStored - 1 || (pixelRepresentation && bitsStored != 16))
                localData.ShiftRight = 32 - bitsStored;
            else
                localData.ShiftRight = 0;

            // With no shift, bitsStored 12 and highBit 11 give Mask 0xFFF and ShiftLeft 0.
            localData.Mask = ((1 << bitsStored) - 1) << localData.ShiftRight;
            localData.ShiftLeft = localData.ShiftRight + bitsStored - highBit - 1;

            ParallelState state = new ParallelState();
            state.Layout = localData;

            if (allocatedBitsPerSample == 1)
            {
                PixelSurface surface = pixels.GetByteSurface(request.Frame, dataSet, request, true);
                state.Bytes2 = surface.BytePixels();
                // Addition binds tighter than the shift, so this is (1 << (HighBit + 1)) - 1. A
                // missing HighBit defaults to 8 here, which gives 511.
                state.SampleMask = (1 << GetIntOrDefault(Keyword.HighBit, 8) + 1) - 1;
                Parallel.For(0, surface.PixelCount(), state.CountBytes);
            }
            else if (allocatedBitsPerSample == 2)
            {
                PixelSurface surface = pixels.GetUShortSurface(request.Frame, dataSet, request, true);
                state.Samples = surface.UShortPixels();
                if (pixelRepresentation)
                {
                    // The plain signed counter is used only when no shift or bucket scaling is
                    // needed. Any other layout goes through the shifted counter.
                    if (localData.ShiftLeft == 0 && localData.ShiftRight == 0 && localData.BucketWidth == 1)
                        Parallel.For(0, surface.PixelCount(), state.CountWords);
                    else
                        Parallel.For(0, surface.PixelCount(), state.CountShifted);
                }
                else
                {
                    // The unsigned fast path also needs the buckets to start at zero, so each
                    // sample value can serve directly as its bucket index.
                    if (localData.ShiftLeft == 0 && localData.ShiftRight == 0 && localData.BucketOffset == 0 && localData.BucketWidth == 1)
                        Parallel.For(0, surface.PixelCount(), state.CountUnsigned);
                    else
                        Parallel.For(0, surface.PixelCount(), state.CountMasked);
                }
            }

            // The cache entry is keyed on the same three values that Matches compares against, and
            // on the frame.
            pendingAttributes.Add(new HistogramState
            {
                Key = localData.BucketOffset,
                Signature = localData.Signature,
                Width = localData.BucketWidth,
                Frame = request.Frame,
                Values = localData.Counts
            });
            // If the sample size is neither 1 nor 2 bytes, no counting runs, and the all-zero
            // array is cached and returned.
            return localData.Counts;
        }

        /// <summary>
        /// A single Scale flag controls both the modality LUT and the rescale mapping.
        /// </summary>
        public void GetMinAndMax(out float Min, out float Max, float Centile, bool Scale)
        {
            GetMinAndMax(out Min, out Max, Centile, Scale, Scale);
        }

        public void GetMinAndMax(out float Min, out float Max, float Centile, bool ScaleLUT, bool ScaleRescale)
        {
            ComputeMinAndMax(out Min, out Max, Centile, ScaleLUT, ScaleRescale, null);
        }

        internal void ComputeMinAndMax(out float Min, out float Max, float Centile, bool ScaleLUT, bool ScaleRescale, PixelRequest request)
        {
            // When there are no pixels, the default 8-bit display range is returned.
            if (!HasPixelData() || Pixels == null)
            {
                Min = 0f;
                Max = 255f;
                return;
            }

            // Centile is the fraction cut from each end, so it must lie in [0, 1).
            if (Centile < 0f || Centile >= 1f)
                throw new DicomException(541);

            PixelBuffer buffer = new PixelBuffer();
            DrawType drawType = GetDrawType();

            // If a modality LUT is present and requested, its scaled endpoints are the result and
            // no histogram is built.
            if (ScaleLUT && buffer.TryLoadFromDataSet(this, Keyword.ModalityLUTSequence, 1))
            {
                buffer.GetScaledEndpoints(out Min, out Max);
                return;
            }

            int bytes = Bytes;
            DicomAttribute padding = GetAttribute(Keyword.PixelPaddingValue);
            bool hasPadding = false;
            ushort paddingValue = 0;
            if (padding.ExistsWithValue)
            {
                hasPadding = true;
                paddingValue = padding.FirstUInt16();
            }

            uint frameLength = ExpandedFrameLength;
            // The shift is done on a long, so HighBit 31 still gives uint.MaxValue after the cast.
            // HighBit 11 gives 0xFFF.
            uint mask = (uint)(1L << GetIntOrDefault(Keyword.HighBit, 8) + 1) - 1u;

            // 32-bit samples skip the histogram and take a direct scan of frame 1, ignoring
            // Centile and both scaling flags.
            if (drawType == DrawType.MONO32)
            {
                Min = float.MaxValue;
                Max = float.MinValue;
                uint[] values = Pixels.GetUIntSurface(1, this, null, true).UIntPixels();
                int count = values.Length;

                if (PixelRepresentation > 0)
                {
                    for (int i = 1; i < count; i++)
                    {
                        int value = (int)(values[i] & mask);
                        if (hasPadding && value == paddingValue)
                            continue;
                        if (value < Min)
                            Min = value;
                        if (value > Max)
                            Max = value;
                    }
                }
                else
                {
                    for (int i = 1; i < count; i++)
                    {
                        uint value = values[i] & mask;
                        if (hasPadding && value == paddingValue)
                            continue;
                        if ((float)value < Min)
                            Min = value;
                        if ((float)value > Max)
                            Max = value;
                    }
                }
                return;
            }

            int low;
            int high;
            if (bytes == 2)
            {
                bool signed = PixelRepresentation > 0;
                mask &= ushort.MaxValue;
                // For signed samples the range is centred on zero: mask 0xFFF gives low -2048 and
                // high 2047, and the unsigned range is 0..4095.
                low = signed ? (int)(-(long)(mask + 1u) / 2L) : 0;
                high = signed ? (int)(mask / 2u) : (int)mask;
            }
            else
            {
                low = 0;
                high = 255;
            }

            int[] histogram = MapFrames(low, high, 1, this, request);
            uint total = frameLength;

            if (hasPadding)
            {
                // Masking folds a raw padding value into a bucket index, so padding 0 with low
                // -2048 lands in bucket 2048.
                long paddingIndex = (paddingValue - low) & mask;
                // The padding value is taken out of the total here. The padding range below is
                // taken out of both the total and the histogram.
                if (paddingIndex < histogram.Length)
                {
                    total -= (uint)histogram[paddingIndex];
                    histogram[paddingIndex] = 0;
                }
                ushort paddingStart, paddingEnd;
                paddingStart = paddingEnd = padding.FirstUInt16();
                DicomAttribute rangeLimit = GetAttribute(Keyword.PixelPaddingRangeLimit);
                if (rangeLimit.ExistsWithValue)
                {
                    paddingEnd = rangeLimit.FirstUInt16();
                    if (paddingEnd < paddingStart)
                        BufferAllocator.Swap(ref paddingStart, ref paddingEnd);
                }
                // The range starts again at the padding value itself. That bucket is already zero,
                // so it takes nothing more from total.
                for (int value = paddingStart; value <= paddingEnd; value++)
                {
                    long index = (value - low) & mask;
                    if (index < histogram.Length)
                    {
                        total -= (uint)histogram[index];
                        histogram[index] = 0;
                    }
                }
            }

            // Centile 0.01 with 1000 counted samples gives a threshold of 10 samples to pass at
            // each end.
            int threshold = (int)(Math.Min(Centile, 1f) * (float)total);

            int running = 0;
            int lower = low;
            // The scan goes up from the lowest bucket until more than threshold samples have been
            // summed. The extra step back then leaves lower on the bucket that crossed the
            // threshold.
            while (running <= threshold && lower - low < histogram.Length)
            {
                running += histogram[lower - low];
                lower++;
            }
            if (lower > low)
                lower--;

            running = 0;
            int upper = high;
            // The same scan runs downward from high, and it also finishes on the crossing bucket.
            while (running <= threshold && upper - low >= 0)
            {
                running += histogram[upper - low];
                upper--;
            }
            if (upper < high)
                upper++;

            if (ScaleRescale)
            {
                float slope, intercept;
                // Both bounds are converted with the same slope and intercept, so a negative slope
                // would make Min greater than Max.
                GetRescaleParameters(out slope, out intercept, true, 1);
                Max = upper * slope + intercept;
                Min = lower * slope + intercept;
            }
            else
            {
                Min = lower;
                Max = upper;
            }
        }

        internal DicomAttribute FirstAttribute
        {
            get
            {
                // Returns null instead of throwing when the set holds no attributes.
                if (Count > 0)
                    return this[0];
                return null;
            }
        }

        internal uint ComputeEncodedLength()
        {
            // All bits stay set when there is no pixel data or no overlay is embedded in it.
            uint mask = uint.MaxValue;
            if (GetAttribute(Keyword.PixelData) == null)
                return mask;

            // Walks the 16 even DICOM overlay groups 6000 to 601E. A group is handled only if it
            // has Overlay Bits Allocated (0100) and no Overlay Data (3000) yet.
            for (int group = 0x6000; group <= 0x601E; group += 2)
            {
                if (!this[group, 0x0100].Exists || this[group, 0x3000].Exists)
                    continue;

                int columns = this[group, 0x0011].FirstUInt16();
                int rows = this[group, 0x0010].FirstUInt16();
                int bitsAllocated = this[0x0028, 0x0100].FirstUInt16();
                int bitPosition = this[group, 0x0102].FirstUInt16();
                // Overlay Bit Position 12 clears bit 12 and gives 0xFFFFEFFF.
                mask &= ~(1u << bitPosition);

                // The overlay holds one bit per pixel across all frames, rounded up to whole
                // 16-bit words: 512 × 512 × 1 frame needs 16384 words.
                ushort[] overlay = BufferAllocator.AllocateUInt16((columns * rows * FrameCount + 15) / 16);
                for (int frame = 1; frame <= FrameCount; frame++)
                {
                    byte[] pixelBytes = Pixels.GetByteSurface(frame, this, null, true).BytePixels();
                    // The bit cursor restarts at the overlay's bit position for each frame and
                    // then moves by Bits Allocated per pixel. At 16 bits allocated, pixel n's bit
                    // 12 is byte 2n + 1, bit 4.
                    int bit = bitPosition;
                    for (int index = columns * rows * (frame - 1); index < columns * rows * frame; index++)
                    {
                        if (bit < 0 || bit / 8 >= pixelBytes.Length || index / 16 >= overlay.Length)
                            break;
                        byte value = (byte)(pixelBytes[bit / 8] >> bit % 8 & 1);
                        // Pixel index i becomes bit i % 16 of word i / 16, so frames are packed
                        // back to back without padding.
                        overlay[index / 16] |= (ushort)(value << index % 16);
                        bit += bitsAllocated;
                    }
                }

                // The group now states one bit per sample at position 0 with separate Overlay
                // Data, which also makes later calls skip it.
                Add(group, 0x0100, 1);
                Add(group, 0x0102, 0);
                Add(group, 0x3000, overlay);
            }

            return mask;
        }
    }
}
