/*
 * Keeps a lookup table that maps inputs FirstIndex..LastIndex to outputs, plus a pending linear
 * map (Scale, Intercept) and an output range (MinValue..MaxValue). Loaders fill the table from
 * 16-bit data, one channel of a color list, a LUT item in a DICOM data set, a LookupTable, or a
 * bit-field unpacking pattern. They go through CopyRange or AssignRange, which call Initialize
 * first, so each loader sets the range again afterwards. SetMapping, SetRange and ResetScale only
 * compose the linear map; BuildPixelLookup bakes it into the table, and CopyFrom chains this
 * window through another's table. The int table feeds lazily cached ushort and byte views, which
 * are dropped whenever the table is replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using WelroVo;
using WelroVo.Enums;

internal class PixelWindow
{
    /// <summary>
    /// Cached byte form of the table, built on first read and set to null by the Pixels setter so
    /// it never outlives its table.
    /// </summary>
    private byte[] bytePixels;
    /// <summary>
    /// Positions in the table read by ReadEndpoints; for signed data UnpackBitFields points them at
    /// the most negative and most positive entries.
    /// </summary>
    private int lowEndpointIndex;
    private int highEndpointIndex;
    private ushort[] shortPixels;
    private int[] pixels;
    /// <summary>
    /// Cursor and SampleIndex are the last and first input covered by the stored table; entry 0
    /// belongs to SampleIndex, as BuildPixelLookup reads it.
    /// </summary>
    private int cursor;
    private int sampleIndex;
    private int firstIndex;
    private int lastIndex;
    /// <summary>
    /// Intercept and Scale form a pending map, output = input * Scale + Intercept, applied in
    /// ReadEndpoints and baked in by BuildPixelLookup.
    /// </summary>
    private double intercept;
    private double scale;
    private double minValue;
    private double maxValue;

    public PixelWindow()
    {
        Initialize();
    }

    internal int[] Pixels
    {
        get
        {
            return pixels;
        }

        private set
        {
            // Replacing the table drops both cached views so they are rebuilt from the new values.
            pixels = value;
            shortPixels = null;
            bytePixels = null;
        }
    }

    public ushort[] ShortPixels
    {
        get
        {
            if (shortPixels != null)
            {
                return shortPixels;
            }

            // Converted once and cached until Pixels is replaced; with no table an empty array is
            // returned and nothing is cached.
            if (Pixels != null)
            {
                shortPixels = DicomHelpers.IntsToUShorts(Pixels);
                return shortPixels;
            }

            return new ushort[0];
        }
    }

    internal byte[] BytePixels
    {
        get
        {
            if (bytePixels != null)
            {
                return bytePixels;
            }

            if (Pixels != null)
            {
                bytePixels = DicomHelpers.IntsToBytes(Pixels);
                return bytePixels;
            }

            return new byte[0];
        }
    }

    public int Cursor
    {
        get
        {
            return cursor;
        }

        set
        {
            cursor = value;
        }
    }

    public int SampleIndex
    {
        get
        {
            return sampleIndex;
        }

        set
        {
            sampleIndex = value;
        }
    }

    public int FirstIndex
    {
        get
        {
            return firstIndex;
        }

        set
        {
            firstIndex = value;
        }
    }

    public int LastIndex
    {
        get
        {
            return lastIndex;
        }

        set
        {
            lastIndex = value;
        }
    }

    public double Intercept
    {
        get
        {
            return intercept;
        }

        set
        {
            intercept = value;
        }
    }

    public double Scale
    {
        get
        {
            return scale;
        }

        set
        {
            scale = value;
        }
    }

    public double MinValue
    {
        get
        {
            return minValue;
        }

        set
        {
            minValue = value;
        }
    }

    public double MaxValue
    {
        get
        {
            return maxValue;
        }

        set
        {
            maxValue = value;
        }
    }

    internal void ReadEndpoints(out float low, out float high)
    {
        // Applies the pending map to the two endpoint entries, e.g. Scale 2 and Intercept 10 turn
        // an entry of 100 into 210; Pixels must be set.
        low = (float)(Pixels[lowEndpointIndex] * Scale + Intercept);
        high = (float)(Pixels[highEndpointIndex] * Scale + Intercept);
    }

    private void CopyRange(ushort[] values, int start, int end)
    {
        // Initialize resets the map, range and table, so callers set MinValue and MaxValue after
        // this call.
        Initialize();
        Cursor = end;
        SampleIndex = start;

        if (values != null)
        {
            // Copies values[start] through values[end] into a new table, e.g. start 2 and end 5
            // give four entries.
            Pixels = DicomHelpers.CreateIntArray(end - start + 1);

            for (int i = 0; i < end - start + 1; i++)
            {
                Pixels[i] = values[start + i];
            }

        }
        else
        {
            Pixels = DicomHelpers.CreateIntArray(end - start + 1);
        }
    }

    private void AssignRange(int[] values, int start, int end)
    {
        Initialize();
        Cursor = end;
        SampleIndex = start;

        if (values != null)
        {
            // The array is kept as given, not copied, so later writes by the caller show through.
            Pixels = values;
        }
        else
        {
            Pixels = DicomHelpers.CreateIntArray(end - start + 1);
        }
    }

    private void FillColorChannel(IList<Color> colors, int channel)
    {
        Initialize();
        Cursor = colors.Count - 1;
        SampleIndex = 0;
        Pixels = DicomHelpers.CreateIntArray(Cursor - SampleIndex + 1);

        switch (channel)
        {
            case 0:
                for (int i = 0; i < Cursor - SampleIndex + 1; i++)
                {
                    Color color = colors[SampleIndex + i];
                    // Multiplying by 257 spreads 8-bit channel values over 0..65535, e.g. 255
                    // becomes 65535 and 128 becomes 32896.
                    Pixels[i] = (ushort)(color.R * 257);
                }

                break;

            case 1:
                for (int i = 0; i < Cursor - SampleIndex + 1; i++)
                {
                    Color color = colors[SampleIndex + i];
                    Pixels[i] = (ushort)(color.G * 257);
                }

                break;

            case 2:
                for (int i = 0; i < Cursor - SampleIndex + 1; i++)
                {
                    Color color = colors[SampleIndex + i];
                    Pixels[i] = (ushort)(color.B * 257);
                }

                break;

            // Only channels 0, 1 and 2 (red, green, blue) are accepted.
            default:
                throw new DicomException(474);
        }
    }

    internal void ClearPixels()
    {
        // Either way the table ends up null and the map and range are reset.
        if (Pixels == null)
        {
            Initialize();
            return;
        }

        Pixels = null;
        Initialize();
    }

    public void Initialize()
    {
        // Identity map and the full int range; FirstIndex, LastIndex and the endpoint indexes are
        // left as they are.
        Intercept = 0.0;
        Scale = 1.0;
        MinValue = -2147483648.0;
        MaxValue = 2147483647.0;
        SampleIndex = 0;
        Cursor = 0;
        Pixels = null;
    }

    public virtual object Clone()
    {
        // MemberwiseClone is shallow, so the clone shares the table and cached arrays with this
        // instance.
        return MemberwiseClone() as PixelWindow;
    }

    public void ResetScale()
    {
        // Composes v -> (MaxValue + MinValue) - v after the current map, flipping output within
        // the range: with range 0..255 and identity map, 10 becomes 245.
        SetMapping(MaxValue + MinValue, -1.0, MinValue, MaxValue);
    }

    public bool IsPassThrough()
    {
        // No table and an identity map means applying this window changes nothing, which is why
        // CopyFrom skips such a window.
        if (Pixels != null)
        {
            return false;
        }

        return Scale == 1.0 && Intercept == 0.0;
    }

    public float[] GetNormalizedValues()
    {
        float[] values = new float[ShortPixels.Length];

        for (int i = 0; i < values.Length; i++)
        {
            // Divides each 16-bit entry by MaxValue, e.g. 32768 over 65535 gives about 0.5; with
            // no table the result is empty.
            values[i] = (float)(ShortPixels[i] / MaxValue);
        }

        return values;
    }

    public void LoadShortData(ushort[] values, int start, int end, int bits)
    {
        int i = Math.Max(0, start);
        CopyRange(values, i, end);
        FirstIndex = 0;
        LastIndex = end;
        // Output range is 0 to 2^bits - 1, e.g. bits 12 gives 4095.
        MaxValue = (1 << bits) - 1;
        MinValue = 0.0;
        lowEndpointIndex = 0;
        highEndpointIndex = end;
    }

    public void LoadColorChannel(IList<Color> colors, int channel)
    {
        int i = 0;
        int last = colors.Count - 1;
        FillColorChannel(colors, channel);
        FirstIndex = 0;
        LastIndex = last - i;
        // 65535 matches the 257 scaling done by FillColorChannel.
        MaxValue = 65535.0;
        MinValue = 0.0;
    }

    public bool TryLoadFromDataSet(DicomDataSet dataSet, Keyword sequence, int itemIndex)
    {
        // Returns false, leaving the window unchanged, when the item, either attribute's value, or
        // three descriptor values are missing.
        DicomDataSet item = dataSet.GetSequenceItem(sequence, itemIndex);

        if (item == null)
        {
            return false;
        }

        DicomAttribute descriptor = item.GetAttributeByKeyword(Keyword.LUTDescriptor);
        DicomAttribute data = item.GetAttributeByKeyword(Keyword.LUTData);

        if (!descriptor.ExistsWithValue || !data.ExistsWithValue)
        {
            return false;
        }

        ushort[] descriptorValues = DicomHelpers.BytesToUShortCopy(descriptor.ByteArrayData);

        if (descriptorValues.Length < 3)
        {
            return false;
        }

        bool descriptorSigned = descriptor.VR == "SS";
        ushort[] unsignedData = DicomHelpers.BytesToUShortCopy(data.ByteArrayData);
        short[] signedData = DicomHelpers.BytesToShortCopy(data.ByteArrayData);
        bool dataSigned = data.VR == "SS";
        // Descriptor value 0 is the entry count, value 1 the first mapped input, value 2 the bits
        // per entry; a count of 0 stands for 65536 entries.
        int count = descriptorValues[0];

        if (count == 0)
        {
            count = 65536;
        }

        // With 8 bits per entry and a data length equal to the count, each byte is its own entry;
        // otherwise entries are 16-bit words and the count is cut to the words present.
        bool packedBytes = data.DataLength == count && descriptorValues[2] == 8;

        if (!packedBytes && count > unsignedData.Length)
        {
            count = unsignedData.Length;
        }

        FirstIndex = descriptorValues[1];

        // The first input is read as signed when the descriptor VR is SS or it exceeds 32768, e.g.
        // 65535 becomes -1; first -1024 with 4096 entries then gives LastIndex 3071.
        if (descriptorSigned || FirstIndex > 32768)
        {
            FirstIndex = (short)descriptorValues[1];
        }

        LastIndex = FirstIndex + count - 1;
        // AssignRange resets the window and allocates count entries, so it must come before the
        // fill loops and the range set at the end.
        AssignRange(null, FirstIndex, LastIndex);

        int minimum = int.MaxValue;
        int maximum = int.MinValue;

        if (packedBytes)
        {
            for (int j = 0; j < count && j < data.ByteArrayData.Length; j++)
            {
                Pixels[j] = data.ByteArrayData[j];
            }

            // Packed bytes take a fixed 0..255 output range instead of a scanned one.
            minimum = 0;
            maximum = 255;
        }
        else if (dataSigned)
        {
            for (int j = 0; j < count; j++)
            {
                // Signed entries are stored as their ushort bit pattern, e.g. -1 as 65535, while
                // minimum and maximum track the signed values.
                Pixels[j] = (ushort)signedData[j];

                if (signedData[j] > maximum)
                {
                    maximum = signedData[j];
                }

                if (signedData[j] < minimum)
                {
                    minimum = signedData[j];
                }
            }
        }
        else
        {
            for (int j = 0; j < count; j++)
            {
                Pixels[j] = unsignedData[j];

                if (unsignedData[j] > maximum)
                {
                    maximum = unsignedData[j];
                }

                if (unsignedData[j] < minimum)
                {
                    minimum = unsignedData[j];
                }
            }
        }

        MaxValue = maximum;
        MinValue = minimum;
        lowEndpointIndex = 0;
        highEndpointIndex = count - 1;
        return true;
    }

    internal void SetMapping(double offset, double factor, double minimum, double maximum)
    {
        // Composes factor * current + offset onto the map: Scale 2, Intercept 5 with factor 3 and
        // offset 1 gives Scale 6, Intercept 16; the output range is replaced, not combined.
        Intercept = (Intercept * factor) + offset;
        Scale = Scale * factor;
        MinValue = minimum;
        MaxValue = maximum;
    }

    public void SetRange(int low, int high)
    {
        // Picks factor and offset so MinValue maps to low and MaxValue to high, e.g. range 0..4095
        // onto 0..255 gives factor 255/4095 and offset 0.
        double factor = (high - low) / (MaxValue - MinValue);
        SetMapping(low - MinValue * factor, factor, low, high);
    }

    public void CopyFrom(PixelWindow other)
    {
        if (other.IsPassThrough())
        {
            return;
        }

        uint count = (uint)(LastIndex - FirstIndex + 1);
        int[] values = DicomHelpers.CreateIntArray(count);

        // A pending linear map is baked into the table first, so the lookup below only sees table
        // values.
        if (Scale != 1.0 || Intercept != 0.0)
        {
            BuildPixelLookup();
        }

        // No table and identity map: each input indexes the other table directly, offset by its
        // FirstIndex and clamped to its first or last entry.
        if (Pixels == null)
        {
            for (uint index = 0; index < count; index++)
            {
                int sourceIndex = (int)((index + FirstIndex) * Scale + Intercept) - other.FirstIndex;

                if (sourceIndex < 0)
                {
                    values[index] = other.Pixels[0];
                }
                else if (sourceIndex < other.Pixels.Length)
                {
                    values[index] = other.Pixels[sourceIndex];
                }
                else
                {
                    values[index] = other.Pixels[other.Pixels.Length - 1];
                }
            }
        }
        else
        {
            for (uint index = 0; index < count; index++)
            {
                // Each entry of this table is an input to the other table, clamped to its ends;
                // with other.FirstIndex -1024 a value of -1000 reads other.Pixels[24].
                int value = Pixels[index];

                if (value < other.FirstIndex)
                {
                    values[index] = other.Pixels[0];
                }
                else if (value <= other.LastIndex)
                {
                    values[index] = other.Pixels[value - other.FirstIndex];
                }
                else
                {
                    values[index] = other.Pixels[other.LastIndex - other.FirstIndex];
                }
            }
        }

        // The chained table replaces this one with an identity map and the other window's output
        // range.
        AssignRange(values, FirstIndex, LastIndex);
        Scale = 1.0;
        Intercept = 0.0;
        MaxValue = other.MaxValue;
        MinValue = other.MinValue;
    }

    internal void BuildPixelLookup()
    {
        int first = FirstIndex;
        int count = LastIndex - FirstIndex + 1;
        int[] values = DicomHelpers.CreateIntArray(LastIndex - FirstIndex + 1);
        double factor = Scale;
        double offset = Intercept;
        // Inverts the map at MinValue and MaxValue to find inputs whose output stays in range; a
        // negative Scale reverses the bounds, hence the swap.
        double lowerBound = (MinValue - offset) / factor;
        double upperBound = (MaxValue - offset) / factor;

        if (lowerBound > upperBound)
        {
            double swap = upperBound;
            upperBound = lowerBound;
            lowerBound = swap;
        }

        // Adding 0.9999 rounds the lower bound up and the cast truncates the upper bound, then
        // both are clamped to first and count.
        int rampStart = (int)(lowerBound + 0.9999);
        int rampEnd = (int)upperBound;

        if (rampStart < first)
        {
            rampStart = first;
        }

        if (rampEnd < first)
        {
            rampEnd = first;
        }

        if (rampStart > count)
        {
            rampStart = count;
        }

        if (rampEnd > count)
        {
            rampEnd = count;
        }

        // Inputs below the ramp get the low end of the range for a rising map and the high end for
        // a falling one; above the ramp the opposite.
        int belowValue = (int)(Scale > 0.0 ? MinValue : MaxValue);
        int aboveValue = (int)(Scale > 0.0 ? MaxValue : MinValue);

        // E.g. Scale 2, Intercept 0, range 0..255 and inputs 0..299 give 2 * i for inputs 0..126
        // and 255 from 127 on; the ramp loop runs last and overwrites any overlap.
        if (Pixels == null)
        {
            for (int i = first; i < rampStart; i++)
            {
                values[i - FirstIndex] = (ushort)belowValue;
            }

            for (int i = rampEnd; i < count; i++)
            {
                values[i - FirstIndex] = (ushort)aboveValue;
            }

            for (int i = rampStart; i < rampEnd; i++)
            {
                values[i - FirstIndex] = (ushort)(i * factor + offset);
            }
        }
        else
        {
            // With a table, each stored entry is mapped, clamped to MinValue..MaxValue and
            // truncated to int.
            for (int i = SampleIndex; i <= Cursor; i++)
            {
                double value = Pixels[i - SampleIndex] * factor + offset;

                if (value < MinValue)
                {
                    value = MinValue;
                }

                if (value > MaxValue)
                {
                    value = MaxValue;
                }

                values[i - SampleIndex] = (int)value;
            }
        }

        // AssignRange calls Initialize, which resets the range, so it is saved here and restored
        // after.
        double maximum = MaxValue;
        double minimum = MinValue;
        AssignRange(values, FirstIndex, LastIndex);
        Scale = 1.0;
        Intercept = 0.0;
        MaxValue = maximum;
        MinValue = minimum;
    }

    public void UnpackBitFields(int first, int last, int bitsAllocated, bool isSigned, int bitsStored, int highBit)
    {
        ClearPixels();
        FirstIndex = first;
        LastIndex = last;
        lowEndpointIndex = 0;
        highEndpointIndex = LastIndex;

        // Unsigned data using all allocated bits needs no table, so the window stays pass-through.
        if (bitsStored == bitsAllocated && !isSigned)
        {
            return;
        }

        AssignRange(null, FirstIndex, LastIndex);
        // Each input is shifted so highBit lands on bit 31, masked to its top bitsStored bits, and
        // shifted down by 32 - bitsStored.
        int valueShift = 32 - bitsStored;
        int mask = ((1 << bitsStored) - 1) << valueShift;
        int fieldShift = 32 - highBit - 1;

        if (isSigned)
        {
            // The int shift extends the sign: with bitsStored 12 and highBit 11, input 2048
            // becomes -2048 and 2047 stays 2047.
            for (int i = FirstIndex; i <= LastIndex; i++)
            {
                Pixels[i - FirstIndex] = ((i << fieldShift) & mask) >> valueShift;
            }

            lowEndpointIndex = 1 << highBit;
            highEndpointIndex = (1 << highBit) - 1;
            return;
        }

        for (uint index = 0; index <= LastIndex - FirstIndex; index++)
        {
            // Casting to uint makes the shift zero-filling, e.g. bitsStored 8 and highBit 7 keep
            // only the low 8 bits of each input.
            Pixels[(int)index] = (int)((uint)(((index + FirstIndex) << fieldShift) & mask) >> valueShift);
        }

        lowEndpointIndex = 0;
        // The upper endpoint is the largest value highBit + 1 bits hold, e.g. 4095 for highBit 11.
        highEndpointIndex = (1 << (highBit + 1)) - 1;
    }

    internal bool LoadLookupTable(LookupTable table)
    {
        // Signedness comes from the exact array type; the cast that does not match is null and is
        // not read.
        ushort[] unsignedData = table.Data as ushort[];
        short[] signedData = table.Data as short[];
        bool isSigned = table.Data.GetType() == typeof(short[]);
        int count = table.Data.GetLength(0);
        FirstIndex = table.MinValue;
        LastIndex = FirstIndex + count - 1;
        // CopyRange with null only resets the window and allocates one entry per element of the
        // data array.
        CopyRange(null, FirstIndex, LastIndex);
        int minimum = int.MaxValue;
        int maximum = int.MinValue;

        if (isSigned)
        {
            for (int i = 0; i < count; i++)
            {
                Pixels[i] = (ushort)signedData[i];

                if (signedData[i] > maximum)
                {
                    maximum = signedData[i];
                }

                if (signedData[i] < minimum)
                {
                    minimum = signedData[i];
                }
            }
        }
        else
        {
            for (int i = 0; i < count; i++)
            {
                Pixels[i] = unsignedData[i];

                if (unsignedData[i] > maximum)
                {
                    maximum = unsignedData[i];
                }

                if (unsignedData[i] < minimum)
                {
                    minimum = unsignedData[i];
                }
            }
        }

        MaxValue = maximum;
        MinValue = minimum;
        lowEndpointIndex = 0;
        highEndpointIndex = count - 1;
        return true;
    }
}
