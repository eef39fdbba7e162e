/*
 * Works out the display range of a monochrome data set's pixels and moves bits stored inside pixel
 * words into separate packed arrays. The public GetMinAndMax overloads feed ComputeMinAndMax. It
 * returns a fixed 0 to 255 range when there is nothing to measure and uses modality LUT endpoints
 * when asked to. For 32-bit data it scans masked values for an exact minimum and maximum.
 * Otherwise it builds a histogram of stored values, drops padding, trims the Centile fraction from
 * both ends and can apply rescale slope and intercept. GetPackedBitMask checks a range of even
 * groups and returns a mask with each moved bit cleared.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace WelroVo
{
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IEnumerable, IDisposable
    {
        public void GetMinAndMax(out Single Min, out Single Max, Single Centile, Boolean Scale)
        {
            // The single Scale flag drives both the LUT choice and the rescale choice.
            GetMinAndMax(out Min, out Max, Centile, Scale, Scale);
        }
        public void GetMinAndMax(out Single Min, out Single Max, Single Centile, Boolean ScaleLUT, Boolean ScaleRescale)
        {
            // The public path passes no request object through to the histogram count.
            ComputeMinAndMax(out Min, out Max, Centile, ScaleLUT, ScaleRescale, null);
        }
        internal void ComputeMinAndMax(out Single Min, out Single Max, Single Centile, Boolean ScaleLUT, Boolean ScaleRescale, Internal.PixelRequest Request)
        {
            // This check runs before Centile is validated, so an out-of-range Centile is accepted
            // here.
            if (!IsMonochrome() || Pixels == null)
            {
                Min = 0f;
                Max = 255f;
                return;
            }
            // Centile must lie in [0, 1); for example 0.01 trims about 1% of the counted pixels
            // from each end.
            if (Centile < 0 || Centile >= 1)
                throw new DicomException(541);

            LutBuffer Lut = new LutBuffer();
            DrawType Type = GetDrawType();
            // When the LUT loads, its endpoints are returned as they are, and padding, Centile and
            // rescale are all ignored.
            if (ScaleLUT && Lut.LoadFromDataSet(this, Enums.Keyword.ModalityLUTSequence, 1))
            {
                Lut.GetEndpoints(out Min, out Max);
                return;
            }

            Int32 ByteCount = Bytes;
            DicomAttribute PaddingValue = LookupAttribute(Enums.Keyword.PixelPaddingValue);
            Boolean Padded = false;
            UInt16 Padding = 0;
            if (PaddingValue.ExistsWithValue)
            {
                Padded = true;
                Padding = PaddingValue.GetUInt16Value();
            }
            UInt32 Totals = ExpandedFrameLength;
            // The addition binds before the shift, so HighBit 11 gives (1 << 12) - 1 = 0xFFF, and
            // a missing HighBit defaults to 8, giving 0x1FF.
            UInt32 Mask = (UInt32)(1L << GetIntValue(Enums.Keyword.HighBit, 8) + 1) - 1u;

            // This branch returns the exact extremes of the masked values and ignores Centile and
            // ScaleRescale; if every value is skipped as padding, Min stays Single.MaxValue and
            // Max stays Single.MinValue.
            if (Type == DrawType.MONO32)
            {
                Min = Single.MaxValue;
                Max = Single.MinValue;
                UInt32[] Pixels32 = Pixels.f(1, this, null).af();
                Int32 Length = Pixels32.Length;
                if (PixelRepresentation > 0)
                {
                    for (Int32 N = 1; N < Length; N++)
                    {
                        Int32 Value = (Int32)(Pixels32[N] & Mask);
                        if (Padded && Value == Padding)
                            continue;
                        if (Value < Min)
                            Min = Value;
                        if (Value > Max)
                            Max = Value;
                    }
                }
                else
                {
                    for (Int32 N = 1; N < Length; N++)
                    {
                        UInt32 Value = Pixels32[N] & Mask;
                        if (Padded && Value == Padding)
                            continue;
                        if (Value < Min)
                            Min = Value;
                        if (Value > Max)
                            Max = Value;
                    }
                }
                return;
            }

            Int32 Low;
            Int32 High;
            // With a 12-bit mask, signed data gives Low = -4096 / 2 = -2048 and High = 4095 / 2 =
            // 2047, while unsigned data gives 0 to 4095; one-byte data always uses 0 to 255.
            if (ByteCount == 2)
            {
                Boolean Signed = PixelRepresentation > 0;
                Low = Signed ? (Int32)(-(Int64)(Mask + 1u) / 2L) : 0;
                High = (Int32)(Signed ? Mask / 2u : Mask);
            }
            else
            {
                Low = 0;
                High = 255;
            }

            // Histogram bins are indexed by value minus Low.
            Int32[] Histogram = CountPixelValues(Low, High, 1, this, Request);
            UInt32 Total = Totals;
            if (Padded)
            {
                // Masking folds a signed padding value read as unsigned into its bin: padding
                // -2048 reads as 0xF800 = 63488, 63488 + 2048 = 65536, and 65536 & 0xFFF = 0,
                // which is the bin for -2048.
                Total -= (UInt32)Histogram[(Padding - Low) & Mask];
                UInt16 PadLow;
                UInt16 PadHigh;
                PadLow = PadHigh = PaddingValue.GetUInt16Value();
                DicomAttribute RangeLimit = LookupAttribute(Enums.Keyword.PixelPaddingRangeLimit);
                if (RangeLimit.ExistsWithValue)
                {
                    PadHigh = RangeLimit.GetUInt16Value();
                    if (PadHigh < PadLow)
                        DicomUtilities.Swap(ref PadLow, ref PadHigh);
                }
                for (Int32 Value = PadLow; Value <= PadHigh; Value++)
                    Histogram[(Value - Low) & Mask] = 0;
            }

            // For example, Centile 0.05 with 10000 counted pixels gives Limit 500.
            Int32 Limit = (Int32)(Math.Min(Centile, 1f) * Total);
            Int32 Sum = 0;
            Int32 Lower = Low;
            // Bins are added upward until the running sum exceeds Limit; with counts 300 and 300,
            // the sum reaches 600 and Lower ends at Low + 2, so the step back leaves Low + 1, the
            // bin where the sum first passed Limit.
            while (Sum <= Limit && Lower - Low < Histogram.Length)
            {
                Sum += Histogram[Lower - Low];
                Lower++;
            }
            if (Lower > Low)
                Lower--;

            Sum = 0;
            Int32 Upper = High;
            // This mirrors the upward walk, working down from High.
            while (Sum <= Limit && Upper - Low >= 0)
            {
                Sum += Histogram[Upper - Low];
                Upper--;
            }
            if (Upper < High)
                Upper++;

            if (ScaleRescale)
            {
                Single Slope;
                Single Intercept;
                GetRescaleValues(out Slope, out Intercept, true, 1);
                // Slope and intercept are applied to the trimmed stored-value bounds.
                Max = (Single)(Upper * Slope + Intercept);
                Min = (Single)(Lower * Slope + Intercept);
                return;
            }
            Min = Lower;
            Max = Upper;
        }
        /// <summary>
        /// Returns the attribute at index 0, or null when the set is empty.
        /// </summary>
        internal DicomAttribute FirstAttribute
        {
            get
            {
                if (Count > 0)
                    return this[0];
                return null;
            }
        }
        internal uint GetPackedBitMask()
        {
            // Every bit starts set; without PixelData the mask comes back unchanged.
            UInt32 Mask = uint.MaxValue;
            if (LookupAttribute(Enums.Keyword.PixelData) == null)
                return Mask;

            // Steps through the 16 even values from 24576 to 24606.
            for (Int32 I = 24576; I <= 24606; I += 2)
            {
                // A group is skipped if element 256 is missing or element 12288 already exists, so
                // a repeat call leaves a processed group alone.
                if (!this[I, 256].Exists || this[I, 12288].Exists)
                    continue;

                Int32 Width = this[I, 17].GetUInt16Value();
                Int32 Height = this[I, 16].GetUInt16Value();
                Int32 BitsAllocated = this[40, 256].GetUInt16Value();
                Int32 Bit = this[I, 258].GetUInt16Value();
                // Bit must lie within BitsAllocated and below 32 so the mask shift stays valid.
                if (BitsAllocated <= 0 || Bit >= BitsAllocated || Bit >= 32)
                    continue;
                Int64 FramePixels = (Int64)Width * Height;
                // For 512 x 512 pixels with 16 bits allocated and Bit 12, LastBit is 262143 * 16 +
                // 12 = 4194300, so byte 524287 must exist in each frame.
                Int64 LastBit = FramePixels > 0 ? (FramePixels - 1) * BitsAllocated + Bit : -1;
                UInt16[] Fixeds = null;
                Boolean Fits = true;

                for (Int32 Frame = 1; Frame <= FrameCount; Frame++)
                {
                    Byte[] Data = Pixels.d(Frame, this, null).ad();
                    // If any frame is too short, the whole group is skipped and nothing is added
                    // for it.
                    if (LastBit >= 0 && (Data == null || LastBit / 8 >= Data.Length))
                    {
                        Fits = false;
                        break;
                    }
                    if (Fixeds == null)
                        Fixeds = DicomUtilities.AllocateUShorts((FramePixels * FrameCount + 15) / 16);
                    Int64 Index = Bit;
                    for (Int64 N = FramePixels * (Frame - 1); N < FramePixels * Frame; N++)
                    {
                        // Reads bit Index counting from the low bit of each byte, then sets bit N
                        // % 16 of word N / 16.
                        Byte Shift1 = (Byte)(Data[Index / 8] >> (Int32)(Index % 8) & 1);
                        Fixeds[N / 16] |= (UInt16)(Shift1 << (Int32)(N % 16));
                        Index += BitsAllocated;
                    }
                }
                if (!Fits)
                    continue;
                if (Fixeds == null)
                    Fixeds = DicomUtilities.AllocateUShorts((FramePixels * FrameCount + 15) / 16);
                // Clearing the bit tells the caller that this bit is no longer part of the pixel
                // value.
                Mask &= ~((UInt32)1 << Bit);

                // Writes 1 and 0 into elements 256 and 258 and stores the packed words in element
                // 12288, which makes the check above skip this group on a later call.
                Add(I, 256, 1);
                Add(I, 258, 0);
                Add(I, 12288, Fixeds);
            }
            return Mask;
        }
    }
}
