/*
 * Holds a lookup table as an optional array of integer samples for the input values
 * Offset..EndIndex, plus a linear map (slope and intercept) and an output window
 * WindowMin..WindowMax. The Load methods fill the table from a plain array, one color channel, a
 * DICOM LUT sequence item or a LookupTable object, and set the window from the bit depth or the
 * data. SetTransform, SetWindow and ResetWindow only fold more linear steps into slope and
 * intercept. BuildLookup bakes those steps into the table with clamping, and CopyFrom chains
 * another buffer after this one. The private SetSamples overloads call Initialize, which resets
 * the window, so callers must set window values after calling them.
 */
#region Using directives

using System;
using System.Drawing;
using WelroVo;
using WelroVo.Enums;

#endregion

internal class LutBuffer
{
    /// <summary>
    /// First input value covered by the table; samples[0] belongs to this input.
    /// </summary>
    private int offset;
    /// <summary>
    /// Last input value covered, so a full table holds endIndex - offset + 1 entries.
    /// </summary>
    private int endIndex;
    private double intercept;
    private double slope;
    /// <summary>
    /// Output clamp range; Initialize sets it to the full int range, which leaves values
    /// effectively unclamped.
    /// </summary>
    private double windowMin;
    private double windowMax;
    private int upperIndex;
    private int lowerIndex;
    /// <summary>
    /// One entry per input value starting at offset; null means only the linear map applies.
    /// </summary>
    private int[] samples;
    private ushort[] unsignedSamples;
    private byte[] byteSamples;
    /// <summary>
    /// Sample positions read by GetEndpoints; UnpackBits points them at the most negative and most
    /// positive decoded value.
    /// </summary>
    private int firstEntry;
    private int lastEntry;

    /// <summary>
    /// Passes the first and last entries through the pending linear map; samples must already be
    /// loaded.
    /// </summary>
    internal void GetEndpoints(out float first, out float last)
    {
        first = (float)(this.samples[this.firstEntry] * this.slope + this.intercept);
        last = (float)(this.samples[this.lastEntry] * this.slope + this.intercept);
    }

    /// <summary>
    /// Copies source[first..last] into a new array that starts at index 0; with a null source the
    /// new buffer is kept as allocated for the caller to fill.
    /// </summary>
    private void SetSamples(ushort[] source, int first, int last, bool isSigned)
    {
        this.Initialize();
        this.upperIndex = last;
        this.lowerIndex = first;
        this.samples = DicomUtilities.AllocateInts(last - first + 1);
        if (source != null)
        {
            for (int n = 0; n < last - first + 1; n++)
            {
                this.samples[n] = source[first + n];
            }
        }
    }

    /// <summary>
    /// Unlike the ushort overload, this one adopts the caller's array without copying, so later
    /// changes to it show up here.
    /// </summary>
    private void SetSamples(int[] source, int first, int last)
    {
        this.Initialize();
        this.upperIndex = last;
        this.lowerIndex = first;
        if (source == null)
        {
            this.samples = DicomUtilities.AllocateInts(last - first + 1);
            return;
        }
        this.samples = source;
    }

    private void LoadColorChannel(Color[] colors, int channel)
    {
        // Initialize resets the bounds, so they are read from the array only after that call.
        this.Initialize();
        this.upperIndex = colors.GetUpperBound(0);
        this.lowerIndex = colors.GetLowerBound(0);
        this.samples = DicomUtilities.AllocateInts(this.upperIndex - this.lowerIndex + 1);
        switch (channel)
        {
            case 0:
                for (int n = 0; n < this.upperIndex - this.lowerIndex + 1; n++)
                {
                    // Multiplying by 257 spreads 8-bit channels over 16 bits: 255 * 257 = 65535
                    // and 0 stays 0.
                    this.samples[n] = (ushort)(colors[this.lowerIndex + n].R * 257);
                }
                return;
            case 1:
                for (int n = 0; n < this.upperIndex - this.lowerIndex + 1; n++)
                {
                    this.samples[n] = (ushort)(colors[this.lowerIndex + n].G * 257);
                }
                return;
            case 2:
                for (int n = 0; n < this.upperIndex - this.lowerIndex + 1; n++)
                {
                    this.samples[n] = (ushort)(colors[this.lowerIndex + n].B * 257);
                }
                return;
            default:
                throw new DicomException(474);
        }
    }

    internal void ReleaseSamples()
    {
        this.samples = null;
        this.Initialize();
    }

    internal int[] Samples
    {
        get { return this.samples; }
    }

    public ushort[] UnsignedSamples
    {
        // Built from samples on first read and then reused; it is not rebuilt when samples change
        // later.
        get
        {
            if (this.unsignedSamples == null)
            {
                if (this.samples == null)
                {
                    return null;
                }
                this.unsignedSamples = DicomUtilities.ToUShortArray2(this.samples);
            }
            return this.unsignedSamples;
        }
    }

    internal byte[] ByteSamples
    {
        get
        {
            if (this.byteSamples == null)
            {
                if (this.samples == null)
                {
                    return null;
                }
                this.byteSamples = DicomUtilities.ToByteArray2(this.samples);
            }
            return this.byteSamples;
        }
    }

    public int UpperIndex
    {
        get { return this.upperIndex; }
        set { this.upperIndex = value; }
    }

    public int LowerIndex
    {
        get { return this.lowerIndex; }
        set { this.lowerIndex = value; }
    }

    public LutBuffer()
    {
        this.Initialize();
    }

    /// <summary>
    /// Leaves offset, endIndex, firstEntry, lastEntry and the cached ushort and byte arrays
    /// untouched.
    /// </summary>
    public void Initialize()
    {
        this.intercept = 0;
        this.slope = 1;
        this.windowMin = int.MinValue;
        this.windowMax = int.MaxValue;
        this.lowerIndex = 0;
        this.upperIndex = 0;
        this.samples = null;
    }

    /// <summary>
    /// MemberwiseClone is shallow, so the clone shares the samples array until one side replaces
    /// it.
    /// </summary>
    public virtual object Clone()
    {
        return this.MemberwiseClone() as LutBuffer;
    }

    /// <summary>
    /// Composes y' = WindowMax - y, which flips the output inside 0..WindowMax; with WindowMax 255,
    /// slope 1 and intercept 0 it gives slope -1 and intercept 255, so input 10 maps to 245.
    /// </summary>
    public void ResetWindow()
    {
        this.SetTransform(this.WindowMax, -1, 0, this.WindowMax);
    }

    /// <summary>
    /// The window is ignored here, so a buffer with no table and no linear change counts as
    /// identity even when a window is set.
    /// </summary>
    public bool IsIdentity()
    {
        return this.samples == null && this.Slope == 1 && this.Intercept == 0;
    }

    public void LoadSamples(ushort[] source, int first, int last, int bits)
    {
        // Negative starting indices are raised to 0. Example: first -5, last 99 and bits 12 give
        // offset 0, lastEntry 99 and window 0..4095.
        int start = Math.Max(0, first);
        this.SetSamples(source, start, last, false);
        this.offset = start;
        this.endIndex = last;
        this.windowMax = (1 << bits) - 1;
        this.windowMin = 0;
        this.firstEntry = 0;
        this.lastEntry = last - start;
    }

    public void LoadColors(Color[] colors, int channel)
    {
        int lower = colors.GetLowerBound(0);
        int upper = colors.GetUpperBound(0);
        this.LoadColorChannel(colors, channel);
        this.offset = 0;
        this.endIndex = upper - lower;
        // Matches the 257 scaling in LoadColorChannel, so the whole 16-bit output range is
        // covered.
        this.windowMax = 65535;
        this.windowMin = 0;
    }

    public bool LoadFromDataSet(DicomDataSet dataSet, Keyword sequence, int index)
    {
        DicomDataSet item = dataSet.GetSequenceItem(sequence, index);
        if (item == null)
        {
            return false;
        }
        DicomAttribute descriptor = item.LookupAttribute(Keyword.LUTDescriptor);
        DicomAttribute data = item.LookupAttribute(Keyword.LUTData);
        if (!descriptor.ExistsWithValue || !data.ExistsWithValue)
        {
            return false;
        }

        // The descriptor holds the entry count, the first mapped input value and the bit depth, in
        // that order.
        ushort[] descriptorValues = DicomUtilities.ToUShortArray(descriptor.RawData2);
        if (descriptorValues == null || descriptorValues.Length < 3)
        {
            return false;
        }
        bool signedDescriptor = descriptor.VR == "SS";
        ushort[] unsignedData = DicomUtilities.ToUShortArray(data.RawData2);
        short[] signedData = DicomUtilities.ToShortArray(data.RawData2);
        bool isSigned = data.VR == "SS";
        int count = descriptorValues[0];
        // A stored count of 0 stands for 65536 entries, which does not fit in 16 bits.
        if (count == 0)
        {
            count = 65536;
        }
        // The count is trimmed to the words actually present, except when the data length equals
        // the count at 8 bits. In that case each entry is one byte and the word array is half as
        // long. Example: 256 entries, ValueLength 256, 8 bits.
        if (count > unsignedData.Length && !(data.ValueLength == (descriptorValues[0] == 0 ? 65536 : descriptorValues[0]) && descriptorValues[2] == 8))
        {
            count = unsignedData.Length;
        }
        if (count <= 0)
        {
            return false;
        }
        this.offset = descriptorValues[1];
        // The first mapped value is reread as signed when the VR says so or when it exceeds 32768;
        // 65535 then becomes -1, while 32768 itself stays positive.
        if (signedDescriptor || this.offset > 32768)
        {
            this.offset = (short)descriptorValues[1];
        }
        this.endIndex = this.offset + count - 1;
        this.SetSamples(null, this.Offset, this.EndIndex, isSigned);

        int min = int.MaxValue;
        int max = int.MinValue;
        // Byte-per-entry data is read straight from the raw bytes, and the window is fixed at
        // 0..255 instead of being scanned.
        if (data.ValueLength == (descriptorValues[0] == 0 ? 65536 : descriptorValues[0]) && descriptorValues[2] == 8)
        {
            for (int n = 0; n < count; n++)
            {
                this.samples[n] = data.RawData2[n];
            }
            min = 0;
            max = 255;
        }
        else if (isSigned)
        {
            for (int n = 0; n < count; n++)
            {
                // The sample keeps the 16-bit unsigned form of the value (-1 is stored as 65535),
                // but min and max track the signed values.
                this.samples[n] = (ushort)signedData[n];
                if (signedData[n] > max)
                {
                    max = signedData[n];
                }
                if (signedData[n] < min)
                {
                    min = signedData[n];
                }
            }
        }
        else
        {
            for (int n = 0; n < count; n++)
            {
                this.samples[n] = unsignedData[n];
                if (unsignedData[n] > max)
                {
                    max = unsignedData[n];
                }
                if (unsignedData[n] < min)
                {
                    min = unsignedData[n];
                }
            }
        }

        // Set after SetSamples, whose Initialize call would otherwise overwrite these values.
        this.windowMax = max;
        this.windowMin = min;
        this.firstEntry = 0;
        this.lastEntry = count - 1;
        return true;
    }

    /// <summary>
    /// Applies a new step after the current map: new(x) = factor * old(x) + addend, so the
    /// intercept is scaled before the addend is added. The window is replaced, not combined.
    /// </summary>
    internal void SetTransform(double addend, double factor, double min, double max)
    {
        this.intercept = this.intercept * factor + addend;
        this.slope *= factor;
        this.windowMin = min;
        this.windowMax = max;
    }

    public void SetWindow(int minValue, int maxValue)
    {
        // The division is done in double because the window bounds are doubles. Example: window
        // 0..4095 and SetWindow(0, 255) multiply the slope by 255/4095, about 0.0623, with no
        // shift.
        this.SetTransform(0, (maxValue - minValue) / (this.WindowMax - this.WindowMin), minValue, maxValue);
    }

    /// <summary>
    /// Makes this buffer map each of its inputs through itself and then through source, storing the
    /// combined table.
    /// </summary>
    public void CopyFrom(LutBuffer source)
    {
        if (source.IsIdentity())
        {
            return;
        }
        // A source that has only a linear map is baked on a clone, so the caller's buffer keeps
        // its own state.
        if (source.samples == null)
        {
            source = (LutBuffer)source.Clone();
            source.BuildLookup();
        }
        uint count = (uint)(this.endIndex - this.offset + 1);
        int[] result = DicomUtilities.AllocateInts(count);
        // After BuildLookup this.samples is filled, so the first loop runs only when this buffer
        // had no table and no linear change.
        if (this.slope != 1 || this.intercept != 0)
        {
            this.BuildLookup();
        }
        if (this.samples == null)
        {
            for (uint n = 0; n < count; n++)
            {
                // With slope 1 and intercept 0 this is the input value minus source.Offset;
                // results outside the source table take its first or last entry.
                int index = (int)((n + this.offset) * this.Slope + this.Intercept) - source.Offset;
                if (index < 0)
                {
                    result[n] = source.samples[0];
                }
                else if (index < source.samples.Length)
                {
                    result[n] = source.samples[index];
                }
                else
                {
                    result[n] = source.samples[source.samples.Length - 1];
                }
            }
        }
        else
        {
            for (uint n = 0; n < count; n++)
            {
                int value = this.samples[n];
                // Each of this buffer's outputs is used as an input to source. Example: source
                // covering -1024..3071 maps 0 to source.samples[1024] and -2000 to
                // source.samples[0].
                if (value < source.Offset)
                {
                    result[n] = source.samples[0];
                }
                else if (value <= source.EndIndex)
                {
                    result[n] = source.samples[value - source.Offset];
                }
                else
                {
                    result[n] = source.samples[source.EndIndex - source.Offset];
                }
            }
        }
        this.SetSamples(result, this.offset, this.endIndex);
        this.slope = 1;
        this.intercept = 0;
        // The outputs now come from source, so its window describes them.
        this.windowMax = source.WindowMax;
        this.windowMin = source.WindowMin;
    }

    /// <summary>
    /// Turns the linear map and window clamp into an explicit table over offset..endIndex, then
    /// resets slope and intercept to identity.
    /// </summary>
    internal void BuildLookup()
    {
        int lowBound = this.offset;
        int highBound = this.endIndex + 1;
        int[] result = DicomUtilities.AllocateInts(this.endIndex - this.offset + 1);
        double currentSlope = this.slope;
        double currentIntercept = this.intercept;
        // These are the inputs at which the mapped value reaches windowMin and windowMax; a
        // negative slope reverses them, hence the swap.
        double windowStart = (this.windowMin - currentIntercept) / currentSlope;
        double windowEnd = (this.windowMax - currentIntercept) / currentSlope;
        if (windowStart > windowEnd)
        {
            double swap = windowEnd;
            windowEnd = windowStart;
            windowStart = swap;
        }
        // Adding 0.9999 before truncation rounds positive starts up, so the first computed input
        // maps inside the window.
        int first = (int)(windowStart + 0.9999);
        int last = (int)windowEnd;
        if (first < lowBound)
        {
            first = lowBound;
        }
        if (last < lowBound)
        {
            last = lowBound;
        }
        if (first > highBound)
        {
            first = highBound;
        }
        if (last > highBound)
        {
            last = highBound;
        }
        // Below-window inputs get windowMin when the slope rises and windowMax when it falls;
        // above-window inputs get the opposite.
        int belowValue = (int)(this.slope > 0 ? this.windowMin : this.windowMax);
        int aboveValue = (int)(this.slope > 0 ? this.windowMax : this.windowMin);

        if (this.samples == null)
        {
            for (int n = lowBound; n < first; n++)
            {
                result[n - this.offset] = (ushort)belowValue;
            }
            // This loop includes `last` itself, so the linear loop stops one entry short of it.
            // Example: offset 0, endIndex 4095, slope 0.0625 and window 0..255 give inputs 0..4079
            // as n * 0.0625 and 4080..4095 as 255.
            for (int n = last; n < highBound; n++)
            {
                result[n - this.offset] = (ushort)aboveValue;
            }
            for (int n = first; n < last; n++)
            {
                // The ushort cast wraps negative results into 0..65535.
                result[n - this.offset] = (ushort)(n * currentSlope + currentIntercept);
            }
        }
        else
        {
            // An existing table is transformed entry by entry and clamped to the window instead of
            // being split into ranges.
            for (int n = this.LowerIndex; n <= this.UpperIndex; n++)
            {
                double value = this.samples[n - this.LowerIndex] * currentSlope + currentIntercept;
                if (value < this.windowMin)
                {
                    value = this.windowMin;
                }
                if (value > this.windowMax)
                {
                    value = this.windowMax;
                }
                result[n - this.LowerIndex] = (int)value;
            }
        }

        // Saved because SetSamples calls Initialize, which resets the window.
        double savedMax = this.WindowMax;
        double savedMin = this.WindowMin;
        this.SetSamples(result, this.offset, this.endIndex);
        this.slope = 1;
        this.intercept = 0;
        this.WindowMax = savedMax;
        this.WindowMin = savedMin;
    }

    /// <summary>
    /// Builds a table that decodes every raw value from minValue to maxValue into its stored bits.
    /// When all allocated bits are stored and unsigned, no table is built and samples stays null.
    /// </summary>
    public void UnpackBits(int minValue, int maxValue, int bitsAllocated, bool isSigned, int bitsStored, int highBit)
    {
        this.ReleaseSamples();
        this.offset = minValue;
        this.endIndex = maxValue;
        this.firstEntry = 0;
        this.lastEntry = this.endIndex;
        if (bitsStored == bitsAllocated && !isSigned)
        {
            return;
        }

        this.SetSamples(null, this.offset, this.endIndex, false);
        // The shift moves highBit to bit 31, the mask keeps the top bitsStored bits, and the right
        // shift brings them back down.
        int maskShift = 32 - bitsStored;
        int mask = ((1 << bitsStored) - 1) << maskShift;
        int valueShift = 32 - highBit - 1;
        if (isSigned)
        {
            for (int value = this.offset; value <= this.endIndex; value++)
            {
                // The int right shift copies the sign bit. Example: 12 bits stored, highBit 11,
                // raw 4095: shift 20, mask keeps the top 12 bits, and the result is -1.
                this.samples[value - this.offset] = ((value << valueShift) & mask) >> maskShift;
            }
            // With the table starting at raw value 0, entry 2^highBit holds the most negative
            // value and entry 2^highBit - 1 the most positive (2048 and 2047 for highBit 11).
            this.firstEntry = 1 << highBit;
            this.lastEntry = (1 << highBit) - 1;
            return;
        }

        for (uint n = 0; n <= this.endIndex - this.offset; n++)
        {
            // The unsigned shift fills with zeros. Example: 12 bits stored and highBit 15 turn raw
            // 65520 into 4095.
            this.samples[n] = (int)((uint)(((n + this.Offset) << valueShift) & mask) >> maskShift);
        }
        this.firstEntry = 0;
        this.lastEntry = (1 << (highBit + 1)) - 1;
    }

    public int Offset
    {
        get { return this.offset; }
        set { this.offset = value; }
    }

    public int EndIndex
    {
        get { return this.endIndex; }
        set { this.endIndex = value; }
    }

    public double Intercept
    {
        get { return this.intercept; }
        set { this.intercept = value; }
    }

    public double Slope
    {
        get { return this.slope; }
        set { this.slope = value; }
    }

    public double WindowMin
    {
        get { return this.windowMin; }
        set { this.windowMin = value; }
    }

    public double WindowMax
    {
        get { return this.windowMax; }
        set { this.windowMax = value; }
    }

    /// <summary>
    /// Mirrors the word path of LoadFromDataSet, using table.Data as the entries and MinValue as
    /// the first input.
    /// </summary>
    internal bool LoadFromLookupTable(LookupTable table)
    {
        ushort[] unsignedData = table.Data as ushort[];
        short[] signedData = table.Data as short[];
        // Signedness comes from the exact array type; Data is expected to be either ushort[] or
        // short[].
        bool isSigned = table.Data.GetType() == typeof(short[]);
        int count = table.Data.GetLength(0);
        this.offset = table.MinValue;
        this.endIndex = this.offset + count - 1;
        this.SetSamples(null, this.Offset, this.EndIndex, isSigned);
        int min = int.MaxValue;
        int max = int.MinValue;

        if (isSigned)
        {
            for (int n = 0; n < count; n++)
            {
                this.samples[n] = (ushort)signedData[n];
                if (signedData[n] > max)
                {
                    max = signedData[n];
                }
                if (signedData[n] < min)
                {
                    min = signedData[n];
                }
            }
        }
        else
        {
            for (int n = 0; n < count; n++)
            {
                this.samples[n] = unsignedData[n];
                if (unsignedData[n] > max)
                {
                    max = unsignedData[n];
                }
                if (unsignedData[n] < min)
                {
                    min = unsignedData[n];
                }
            }
        }

        this.windowMax = max;
        this.windowMin = min;
        this.firstEntry = 0;
        this.lastEntry = count - 1;
        return true;
    }
}
