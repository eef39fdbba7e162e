/*
 * Maps integer inputs to output values in one of two ways: through a stored int table covering
 * StartValue..EndValue, or through a linear stage (Scale, Offset) whose output is held to
 * MinValue..MaxValue. Loaders fill the table from a DICOM LUT sequence item, a LookupTable, a
 * sample array, one colour channel, or a bit-extraction table built by PackBits. SetWindow, Invert
 * and SetRange stack further linear stages onto the current one. FillLookupTable bakes the linear
 * stage into a table, and CopyFrom composes another mapper after this one; both leave Scale at 1
 * and Offset at 0. Every path that replaces Values first runs Reset, which also drops the lazily
 * built ushort and byte copies, so those caches never outlive the table they came from.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using WelroVo;
using WelroVo.Enums;

internal class LookupMapper
{
    private byte[] pixelBytes;
    /// <summary>
    /// Indexes into Values whose scaled entries ReadScaledPair returns; loaders and PackBits set
    /// them, and Reset leaves them alone.
    /// </summary>
    private int firstEntry;
    private int lastEntry;
    private ushort[] unsignedPixels;
    /// <summary>
    /// Table entries; index 0 holds the output for StartValue in every loader here.
    /// </summary>
    private int[] values;
    private int highIndex;
    private int lowIndex;
    private int startValue;
    private int endValue;
    private double offset;
    private double scale;
    private double minValue;
    private double maxValue;

    public LookupMapper()
    {
        Reset();
    }

    /// <summary>
    /// The setter is private, so the table is only replaced inside this class, after a Reset has
    /// cleared the caches.
    /// </summary>
    internal int[] Values
    {
        get { return values; }
        private set { values = value; }
    }

    /// <summary>
    /// Built once from Values and kept until the next Reset.
    /// </summary>
    public ushort[] UnsignedPixels
    {
        get
        {
            if (unsignedPixels != null)
            {
                return unsignedPixels;
            }
            if (Values == null)
            {
                return null;
            }
            unsignedPixels = DicomUtilities.IntsToUShorts(Values);
            return unsignedPixels;
        }
    }

    internal byte[] PixelBytes
    {
        get
        {
            if (pixelBytes != null)
            {
                return pixelBytes;
            }
            if (Values == null)
            {
                return null;
            }
            pixelBytes = DicomUtilities.IntsToBytes(Values);
            return pixelBytes;
        }
    }

    public int HighIndex
    {
        get { return highIndex; }
        set { highIndex = value; }
    }

    public int LowIndex
    {
        get { return lowIndex; }
        set { lowIndex = value; }
    }

    public int StartValue
    {
        get { return startValue; }
        set { startValue = value; }
    }

    public int EndValue
    {
        get { return endValue; }
        set { endValue = value; }
    }

    public double Offset
    {
        get { return offset; }
        set { offset = value; }
    }

    public double Scale
    {
        get { return scale; }
        set { scale = value; }
    }

    public double MinValue
    {
        get { return minValue; }
        set { minValue = value; }
    }

    public double MaxValue
    {
        get { return maxValue; }
        set { maxValue = value; }
    }

    internal void ReadScaledPair(out float first, out float last)
    {
        first = (float)(Values[firstEntry] * Scale + Offset);
        last = (float)(Values[lastEntry] * Scale + Offset);
    }

    /// <summary>
    /// Reset runs first, so any earlier linear stage and range are discarded. The table gets high -
    /// low + 1 entries, and entry i copies source[low + i]; with a null source the entries stay at
    /// their initial values.
    /// </summary>
    private void InitializeValues(ushort[] source, int low, int high, bool signedData)
    {
        Reset();
        HighIndex = high;
        LowIndex = low;
        Values = DicomUtilities.CreateIntArray((long)(high - low + 1));
        if (source == null)
        {
            return;
        }
        for (int i = 0; i < high - low + 1; i++)
        {
            Values[i] = source[low + i];
        }
    }

    /// <summary>
    /// Adopts the caller's array by reference rather than copying it, so later writes to that array
    /// show through this mapper.
    /// </summary>
    private void SetValues(int[] source, int low, int high)
    {
        Reset();
        HighIndex = high;
        LowIndex = low;
        if (source == null)
        {
            Values = DicomUtilities.CreateIntArray((long)(high - low + 1));
            return;
        }
        Values = source;
    }

    /// <summary>
    /// Multiplying by 257 spreads 0..255 onto 0..65535, because 255 * 257 = 65535. Channel 0 is
    /// red, 1 green and 2 blue; any other channel throws.
    /// </summary>
    private void FillColorChannel(IList<Color> colors, int channel)
    {
        Reset();
        HighIndex = colors.Count - 1;
        LowIndex = 0;
        Values = DicomUtilities.CreateIntArray((long)(HighIndex - LowIndex + 1));
        switch (channel)
        {
            case 0:
                for (int i = 0; i < HighIndex - LowIndex + 1; i++)
                {
                    Values[i] = (ushort)(colors[LowIndex + i].R * 257);
                }
                return;
            case 1:
                for (int i = 0; i < HighIndex - LowIndex + 1; i++)
                {
                    Values[i] = (ushort)(colors[LowIndex + i].G * 257);
                }
                return;
            case 2:
                for (int i = 0; i < HighIndex - LowIndex + 1; i++)
                {
                    Values[i] = (ushort)(colors[LowIndex + i].B * 257);
                }
                return;
        }
        throw new DicomException(474);
    }

    internal void ClearValues()
    {
        if (Values != null)
        {
            Values = null;
        }
        Reset();
    }

    /// <summary>
    /// StartValue, EndValue, firstEntry and lastEntry are not touched here, so callers that need
    /// them must set them themselves.
    /// </summary>
    public void Reset()
    {
        Offset = 0.0;
        Scale = 1.0;
        MinValue = -2.147483648E+09;
        MaxValue = 2.147483647E+09;
        LowIndex = 0;
        HighIndex = 0;
        Values = null;
        unsignedPixels = null;
        pixelBytes = null;
    }

    /// <summary>
    /// MemberwiseClone is shallow, so the clone shares this Values array until one of them replaces
    /// it.
    /// </summary>
    public virtual object Clone()
    {
        return MemberwiseClone() as LookupMapper;
    }

    /// <summary>
    /// Negates the whole linear stage and adds MaxValue. From identity with MaxValue 4095, input 0
    /// gives 4095 and input 4095 gives 0. The range becomes 0..MaxValue.
    /// </summary>
    public void Invert()
    {
        SetWindow(MaxValue, -1.0, 0.0, MaxValue);
    }

    /// <summary>
    /// True only when there is no table and the linear stage is y = x.
    /// </summary>
    public bool IsIdentity()
    {
        if (Values != null)
        {
            return false;
        }
        if (Scale == 1.0)
        {
            return Offset == 0.0;
        }
        return false;
    }

    public float[] ToNormalizedFloats()
    {
        float[] result = new float[UnsignedPixels.Length];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = (float)(UnsignedPixels[i] / MaxValue);
        }
        return result;
    }

    public void LoadSamples(ushort[] samples, int low, int high, int bits)
    {
        int first = Math.Max(0, low);
        InitializeValues(samples, first, high, false);
        StartValue = 0;
        EndValue = high;
        // The range comes from the bit depth; for example, bits = 12 gives MaxValue 4095.
        MaxValue = (double)((1 << bits) - 1);
        MinValue = 0.0;
        firstEntry = 0;
        // Counted from the clamped start, so this is the index of the last copied sample.
        lastEntry = high - first;
    }

    public void LoadColors(IList<Color> colors, int channel)
    {
        int first = 0;
        int last = colors.Count - 1;
        FillColorChannel(colors, channel);
        StartValue = 0;
        EndValue = last - first;
        MaxValue = 65535.0;
        MinValue = 0.0;
    }

    /// <summary>
    /// Returns false when the item, either attribute's value, or three descriptor words are
    /// missing. The descriptor words are the entry count (0 means 65536), the first mapped input,
    /// and the bit depth.
    /// </summary>
    public bool LoadFromDataSet(DicomDataSet dataSet, Keyword sequence, int index)
    {
        DicomDataSet item = dataSet.GetSequenceItem(sequence, index);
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
        ushort[] descriptorValues = DicomUtilities.CopyBytesToUShorts(descriptor.ByteArrayData);
        if (descriptorValues == null || descriptorValues.Length < 3)
        {
            return false;
        }
        bool signedDescriptor = descriptor.VR == "SS";
        ushort[] unsignedData = DicomUtilities.CopyBytesToUShorts(data.ByteArrayData);
        short[] signedData = DicomUtilities.CopyBytesToShorts(data.ByteArrayData);
        bool signedValues = data.VR == "SS";
        int count = descriptorValues[0];
        if (count == 0)
        {
            count = 65536;
        }
        // Shrinks the count to the number of 16-bit words actually present. The exception is 8-bit
        // data stored one byte per entry, where the byte length equals the count.
        if (count > unsignedData.Length && !(data.DataLength == count && descriptorValues[2] == 8))
        {
            count = unsignedData.Length;
        }
        StartValue = (int)descriptorValues[1];
        // Reads the first input as signed when the VR says so or the raw word exceeds 32768; for
        // example, 65535 becomes -1.
        if (signedDescriptor | StartValue > 32768)
        {
            StartValue = (int)(short)descriptorValues[1];
        }
        EndValue = StartValue + count - 1;
        InitializeValues(null, StartValue, EndValue, signedValues);
        int min = int.MaxValue;
        int max = int.MinValue;
        // Takes the byte-per-entry case and copies raw bytes, giving a fixed 0..255 range.
        if (data.DataLength == (descriptorValues[0] == 0 ? 65536 : descriptorValues[0]) && descriptorValues[2] == 8)
        {
            for (int i = 0; i < count; i++)
            {
                Values[i] = data.ByteArrayData[i];
            }
            min = 0;
            max = 255;
        }
        else if (signedValues)
        {
            for (int i = 0; i < count; i++)
            {
                // Signed entries are stored as their 16-bit unsigned pattern, while min and max
                // follow the signed values.
                Values[i] = (ushort)signedData[i];
                if (signedData[i] > max)
                {
                    max = signedData[i];
                }
                if (signedData[i] < min)
                {
                    min = signedData[i];
                }
            }
        }
        else
        {
            for (int i = 0; i < count; i++)
            {
                Values[i] = unsignedData[i];
                if (unsignedData[i] > max)
                {
                    max = unsignedData[i];
                }
                if (unsignedData[i] < min)
                {
                    min = unsignedData[i];
                }
            }
        }
        // The output range is the observed data range, not the range implied by the bit depth.
        MaxValue = (double)max;
        MinValue = (double)min;
        firstEntry = 0;
        lastEntry = count - 1;
        return true;
    }

    /// <summary>
    /// Composes a new stage after the current one: the new output is factor * (Scale * x + Offset)
    /// + offsetDelta. The clamp range is replaced, not combined.
    /// </summary>
    internal void SetWindow(double offsetDelta, double factor, double min, double max)
    {
        Offset = Offset * factor + offsetDelta;
        Scale = Scale * factor;
        MinValue = min;
        MaxValue = max;
    }

    public void SetRange(int min, int max)
    {
        // Rescales the output span onto min..max. For example, 0..4095 to 0..255 gives a factor of
        // 255/4095. An offset is added so that MinValue maps onto min.
        double factor = (max - min) / (MaxValue - MinValue);
        SetWindow(min - MinValue * factor, factor, (double)min, (double)max);
    }

    public void CopyFrom(LookupMapper source)
    {
        if (source.IsIdentity())
        {
            return;
        }
        if (source.Values == null)
        {
            source = (LookupMapper)source.Clone();
            source.FillLookupTable();
        }
        // Measured before any FillLookupTable call; that call does not change StartValue or
        // EndValue.
        uint count = (uint)(EndValue - StartValue + 1);
        int[] mapped = DicomUtilities.CreateIntArray((long)count);
        // Bakes this mapper's own linear stage into Values, so the branch below only needs table
        // lookups.
        if (Scale != 1.0 || Offset != 0.0)
        {
            FillLookupTable();
        }
        // Reached only when this mapper is the identity: Scale is 1 and Offset is 0, so position
        // is simply the input minus source.StartValue.
        if (Values == null)
        {
            for (uint i = 0u; i < count; i++)
            {
                int position = (int)((StartValue + i) * Scale + Offset) - source.StartValue;
                // Inputs below or above the source's table take its first or last entry.
                if (position < 0)
                {
                    mapped[(int)i] = source.Values[0];
                }
                else if (position < source.Values.Length)
                {
                    mapped[(int)i] = source.Values[position];
                }
                else
                {
                    mapped[(int)i] = source.Values[source.Values.Length - 1];
                }
            }
        }
        else
        {
            for (uint i = 0u; i < count; i++)
            {
                int value = Values[(int)i];
                if (value < source.StartValue)
                {
                    mapped[(int)i] = source.Values[0];
                }
                else if (value <= source.EndValue)
                {
                    mapped[(int)i] = source.Values[value - source.StartValue];
                }
                else
                {
                    mapped[(int)i] = source.Values[source.EndValue - source.StartValue];
                }
            }
        }
        // SetValues calls Reset, so the source range is written back afterwards.
        SetValues(mapped, StartValue, EndValue);
        Scale = 1.0;
        Offset = 0.0;
        MaxValue = source.MaxValue;
        MinValue = source.MinValue;
    }

    /// <summary>
    /// Replaces the linear stage with an equivalent table over StartValue..EndValue. count is an
    /// exclusive bound, EndValue + 1.
    /// </summary>
    internal void FillLookupTable()
    {
        int first = StartValue;
        int count = EndValue + 1;
        int[] table = DicomUtilities.CreateIntArray((long)(EndValue - StartValue + 1));
        double factor = Scale;
        double shift = Offset;
        // Inverts y = x * Scale + Offset to find the inputs whose outputs fall inside
        // MinValue..MaxValue. With a negative Scale the bounds come out reversed, hence the swap.
        double lower = (MinValue - shift) / factor;
        double upper = (MaxValue - shift) / factor;
        if (lower > upper)
        {
            double swap = upper;
            upper = lower;
            lower = swap;
        }
        // Adding 0.9999 rounds the lower bound up for non-negative values, so the ramp starts at
        // the first input that lands inside the range.
        int rampStart = (int)(lower + 0.9999);
        int rampEnd = (int)upper;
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
        // With a negative Scale, low inputs produce the high end of the range, so the flat outputs
        // swap.
        int lowOutput = (int)(Scale > 0.0 ? MinValue : MaxValue);
        int highOutput = (int)(Scale > 0.0 ? MaxValue : MinValue);
        // Example: Start 0, End 255, Scale 2, Offset 0, range 0..255. Then lower is 0 and upper is
        // 127.5, so rampStart is 0 and rampEnd is 127. Entries 0..126 hold 2i, and 127..255 hold
        // 255.
        if (Values == null)
        {
            for (int i = first; i < rampStart; i++)
            {
                table[i - StartValue] = (ushort)lowOutput;
            }
            for (int i = rampEnd; i < count; i++)
            {
                table[i - StartValue] = (ushort)highOutput;
            }
            for (int i = rampStart; i < rampEnd; i++)
            {
                table[i - StartValue] = (ushort)(i * factor + shift);
            }
        }
        else
        {
            // With an existing table, each stored entry is pushed through the linear stage,
            // clamped, and truncated to int.
            for (int i = LowIndex; i <= HighIndex; i++)
            {
                double mappedValue = Values[i - LowIndex] * factor + shift;
                if (mappedValue < MinValue)
                {
                    mappedValue = MinValue;
                }
                if (mappedValue > MaxValue)
                {
                    mappedValue = MaxValue;
                }
                table[i - LowIndex] = (int)mappedValue;
            }
        }
        // Saved because SetValues resets the range.
        double max = MaxValue;
        double min = MinValue;
        SetValues(table, StartValue, EndValue);
        Scale = 1.0;
        Offset = 0.0;
        MaxValue = max;
        MinValue = min;
    }

    /// <summary>
    /// Builds a table that keeps bits highBit-bitsStored+1 through highBit of each input and
    /// right-aligns them. When all allocated bits are stored and unsigned, no table is built, and
    /// the cleared mapper stays the identity.
    /// </summary>
    public void PackBits(int start, int end, int bitsAllocated, bool signedValues, int bitsStored, int highBit)
    {
        ClearValues();
        StartValue = start;
        EndValue = end;
        firstEntry = 0;
        lastEntry = EndValue;
        if (bitsStored == bitsAllocated && !signedValues)
        {
            return;
        }
        InitializeValues(null, StartValue, EndValue, false);
        // Example: bitsStored 12 and highBit 11 give maskShift 20, mask 0xFFF00000 and valueShift
        // 20. Each input is shifted so highBit lands on bit 31; the mask removes lower bits, and
        // the final right shift removes higher bits.
        int maskShift = 32 - bitsStored;
        int mask = (1 << bitsStored) - 1 << maskShift;
        int valueShift = 32 - highBit - 1;
        if (signedValues)
        {
            for (int value = StartValue; value <= EndValue; value++)
            {
                // The int right shift is arithmetic, so the top kept bit sign-extends: input 0x800
                // gives -2048.
                Values[value - StartValue] = (value << valueShift & mask) >> maskShift;
            }
            // These indexes are where the most negative and most positive outputs sit when
            // StartValue is 0; for highBit 11 they are 2048 and 2047.
            firstEntry = 1 << highBit;
            lastEntry = (1 << highBit) - 1;
            return;
        }
        for (uint index = 0u; (long)index <= EndValue - StartValue; index++)
        {
            // The long and uint casts make the right shift logical, so 0x800 gives 2048. Input
            // 0x1800 also gives 2048, because bit 12 is dropped.
            long shifted = ((long)index + StartValue) << valueShift & mask;
            Values[(int)index] = (int)((uint)shifted >> maskShift);
        }
        firstEntry = 0;
        // Shift binds more loosely than +, so this is 2^(highBit + 1) - 1; highBit 11 gives 4095.
        lastEntry = (1 << highBit + 1) - 1;
    }

    /// <summary>
    /// Works like LoadFromDataSet, but reads the entries from a LookupTable. Its Data is either
    /// ushort[] or short[], and its MinValue becomes StartValue.
    /// </summary>
    internal bool LoadLookupTable(LookupTable table)
    {
        ushort[] unsignedData = (object)table.Data as ushort[];
        short[] signedData = (object)table.Data as short[];
        bool signedValues = table.Data.GetType() == typeof(short[]);
        int count = table.Data.GetLength(0);
        StartValue = table.MinValue;
        EndValue = StartValue + count - 1;
        InitializeValues(null, StartValue, EndValue, signedValues);
        int min = int.MaxValue;
        int max = int.MinValue;
        if (signedValues)
        {
            for (int i = 0; i < count; i++)
            {
                Values[i] = (ushort)signedData[i];
                if (signedData[i] > max)
                {
                    max = signedData[i];
                }
                if (signedData[i] < min)
                {
                    min = signedData[i];
                }
            }
        }
        else
        {
            for (int i = 0; i < count; i++)
            {
                Values[i] = unsignedData[i];
                if (unsignedData[i] > max)
                {
                    max = unsignedData[i];
                }
                if (unsignedData[i] < min)
                {
                    min = unsignedData[i];
                }
            }
        }
        MaxValue = (double)max;
        MinValue = (double)min;
        firstEntry = 0;
        lastEntry = count - 1;
        return true;
    }
}
