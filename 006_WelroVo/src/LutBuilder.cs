/*
 * Builds lookup tables that map input pixel values over an index range (MinIndex..MaxIndex) to
 * outputs bounded by MinValue..MaxValue, and keeps a pending linear transform (slope and
 * intercept) apart from the table until BuildTable bakes it in. Tables can come from a 16-bit
 * array, one palette colour channel, a dataset sequence item's LUT descriptor and data, an
 * existing LookupTable, or ReadPacked's bit extraction. SetLinear, SetRange and Reverse stack
 * further transforms, and CopyFrom chains a second builder after this one. Every loader resets the
 * transform and output range, so the range is set after the table is loaded. SetTable drops the
 * 16-bit and byte views, which GetTable16 and GetBytes rebuild lazily.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Drawing;
using WelroVo;
using WelroVo.Enums;

#endregion

/// <summary>
/// Builds lookup tables that map stored pixel values to output values.
/// </summary>
internal class LutBuilder
{
    #region Fields

    /// <summary>
    /// Lazily built byte view of m_Table, cleared whenever SetTable runs.
    /// </summary>
    private byte[] m_Bytes;
    /// <summary>
    /// Table positions whose entries MapEndpoints reports as the first and last outputs; Reset
    /// leaves them untouched.
    /// </summary>
    private int m_StartIndex;
    private int m_EndIndex;
    /// <summary>
    /// Lazily built 16-bit view of m_Table, cleared whenever SetTable runs.
    /// </summary>
    private ushort[] m_Table16;
    /// <summary>
    /// Entry i holds the output for input m_Offset + i.
    /// </summary>
    private int[] m_Table;
    /// <summary>
    /// Last input covered by m_Table, so the table holds m_LastIndex - m_Offset + 1 entries.
    /// </summary>
    private int m_LastIndex;
    private int m_Offset;
    /// <summary>
    /// Input range the builder maps; Reset leaves it intact, so it survives reloads and sizes the
    /// tables built by BuildTable and CopyFrom.
    /// </summary>
    private int m_MinIndex;
    private int m_MaxIndex;
    /// <summary>
    /// Pending transform output = input * m_Slope + m_Intercept, applied on top of the table, or
    /// alone when there is none.
    /// </summary>
    private double m_Intercept;
    private double m_Slope;
    /// <summary>
    /// Output bounds; Reset sets them to the int limits, and BuildTable clamps results to them.
    /// </summary>
    private double m_MinValue;
    private double m_MaxValue;

    #endregion

    #region Construction

    /// <summary> Constructs a new instance in its reset state. </summary>
    public LutBuilder()
    {
        Reset();
    }

    #endregion

    #region Accessors

    /// <summary> Gets the table entries. </summary>
    internal int[] GetTable()
    {
        return m_Table;
    }

    /// <summary>
    /// Replacing the table invalidates both cached views so they are rebuilt from the new entries
    /// on the next request.
    /// </summary>
    private void SetTable(int[] table)
    {
        m_Table = table;
        m_Table16 = null;
        m_Bytes = null;
    }

    /// <summary> Gets the table entries as unsigned 16-bit values. </summary>
    public ushort[] GetTable16()
    {
        if (m_Table16 != null)
            return m_Table16;

        if (GetTable() == null)
            return null;

        m_Table16 = ImageUtilities.IntsToUShorts(GetTable());
        return m_Table16;
    }

    /// <summary> Gets the table entries as bytes. </summary>
    internal byte[] GetBytes()
    {
        if (m_Bytes != null)
            return m_Bytes;

        if (GetTable() == null)
            return null;

        m_Bytes = ImageUtilities.IntsToBytes(GetTable());
        return m_Bytes;
    }

    public int GetLastIndex()
    {
        return m_LastIndex;
    }

    public void SetLastIndex(int value)
    {
        m_LastIndex = value;
    }

    public int GetOffset()
    {
        return m_Offset;
    }

    public void SetOffset(int value)
    {
        m_Offset = value;
    }

    public int GetMinIndex()
    {
        return m_MinIndex;
    }

    public void SetMinIndex(int value)
    {
        m_MinIndex = value;
    }

    public int GetMaxIndex()
    {
        return m_MaxIndex;
    }

    public void SetMaxIndex(int value)
    {
        m_MaxIndex = value;
    }

    public double GetIntercept()
    {
        return m_Intercept;
    }

    public void SetIntercept(double value)
    {
        m_Intercept = value;
    }

    public double GetSlope()
    {
        return m_Slope;
    }

    public void SetSlope(double value)
    {
        m_Slope = value;
    }

    public double GetMinValue()
    {
        return m_MinValue;
    }

    public void SetMinValue(double value)
    {
        m_MinValue = value;
    }

    public double GetMaxValue()
    {
        return m_MaxValue;
    }

    public void SetMaxValue(double value)
    {
        m_MaxValue = value;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Maps the first and last table entries through the linear transform.
    /// </summary>
    internal void MapEndpoints(out float first, out float last)
    {
        // m_StartIndex and m_EndIndex are table positions, not input values; after ReadPacked with
        // signed pixels they select the most negative and most positive stored values.
        first = (float)(GetTable()[m_StartIndex] * GetSlope() + GetIntercept());
        last = (float)(GetTable()[m_EndIndex] * GetSlope() + GetIntercept());
    }

    /// <summary>
    /// Allocates the table for the given index range, copying from data when supplied.
    /// </summary>
    private void SetData(ushort[] data, int offset, int lastIndex, bool isSigned)
    {
        // Reset clears the transform and output range, so callers set MinValue and MaxValue after
        // this returns.
        Reset();
        SetLastIndex(lastIndex);
        SetOffset(offset);

        SetTable(ImageUtilities.NewIntArray(lastIndex - offset + 1));

        if (data == null)
            return;

        // data is indexed by absolute input value, so entry i takes data[offset + i] and data
        // needs at least lastIndex + 1 elements.
        for (int i = 0; i < lastIndex - offset + 1; i++)
            GetTable()[i] = data[offset + i];
    }

    /// <summary>
    /// Uses the given table for the index range, or allocates a new one.
    /// </summary>
    private void SetData(int[] data, int offset, int lastIndex)
    {
        Reset();
        SetLastIndex(lastIndex);
        SetOffset(offset);

        // A supplied array is adopted by reference, not copied, so later writes through either
        // reference are shared.
        if (data == null)
            SetTable(ImageUtilities.NewIntArray(lastIndex - offset + 1));
        else
            SetTable(data);
    }

    /// <summary>
    /// Fills the table from one colour component (0 = red, 1 = green, 2 = blue).
    /// </summary>
    private void SetColorData(IList<Color> colors, int component)
    {
        Reset();
        SetLastIndex(colors.Count - 1);
        SetOffset(0);
        SetTable(ImageUtilities.NewIntArray(GetLastIndex() - GetOffset() + 1));

        switch (component)
        {
            // Multiplying by 257 widens an 8-bit channel to 16 bits: 255 becomes 65535 and 128
            // becomes 32896.
            case 0:
                for (int i = 0; i < GetLastIndex() - GetOffset() + 1; i++)
                    GetTable()[i] = (ushort)(colors[GetOffset() + i].R * 257);
                return;

            case 1:
                for (int i = 0; i < GetLastIndex() - GetOffset() + 1; i++)
                    GetTable()[i] = (ushort)(colors[GetOffset() + i].G * 257);
                return;

            case 2:
                for (int i = 0; i < GetLastIndex() - GetOffset() + 1; i++)
                    GetTable()[i] = (ushort)(colors[GetOffset() + i].B * 257);
                return;

            default:
                // Any other component throws after the table has already been reset and allocated.
                throw new DicomException(474);
        }
    }

    /// <summary>
    /// Drops the table and resets the builder.
    /// </summary>
    internal void ClearTable()
    {
        if (GetTable() != null)
            SetTable(null);

        // MinIndex and MaxIndex are not touched by Reset, so the input range survives clearing.
        Reset();
    }

    /// <summary>
    /// Resets the transform, value range and table.
    /// </summary>
    public void Reset()
    {
        SetIntercept(0d);
        SetSlope(1d);
        // The int limits mean no real clamping range until a loader narrows it.
        SetMinValue(int.MinValue);
        SetMaxValue(int.MaxValue);
        SetOffset(0);
        SetLastIndex(0);
        SetTable(null);
    }

    /// <summary>
    /// Creates a shallow copy of the current instance.
    /// </summary>
    public virtual object Copy()
    {
        // MemberwiseClone copies fields only, so the copy shares the table and cached arrays, and
        // writing entries through one instance changes the other.
        return MemberwiseClone() as LutBuilder;
    }

    /// <summary>
    /// Reverses the output so that the maximum value maps to the minimum.
    /// </summary>
    public void Reverse()
    {
        // Stacks output = MaxValue - previous output onto the transform and keeps the range
        // 0..MaxValue; with MaxValue 255, an output of 0 becomes 255 and 200 becomes 55.
        SetLinear(GetMaxValue(), -1d, 0d, GetMaxValue());
    }

    /// <summary>
    /// Determines whether the builder performs no mapping at all.
    /// </summary>
    public bool IsIdentity()
    {
        // Any table, whatever its contents, or any slope or intercept other than 1 and 0 counts as
        // a mapping.
        return GetTable() == null && GetSlope() == 1d && GetIntercept() == 0d;
    }

    /// <summary>
    /// Gets the table normalised to the maximum value.
    /// </summary>
    public float[] ToFloatArray()
    {
        // GetTable16 returns null when there is no table, so this needs a loaded table.
        float[] result = new float[GetTable16().Length];

        // Each entry is divided by MaxValue; 2048 with MaxValue 4095 gives about 0.5.
        for (int i = 0; i < result.Length; i++)
            result[i] = (float)(GetTable16()[i] / GetMaxValue());

        return result;
    }

    /// <summary>
    /// Loads the table from unsigned 16-bit data.
    /// </summary>
    public void LoadUshorts(ushort[] data, int startIndex, int lastIndex, int bitsPerEntry)
    {
        // A negative start is raised to 0 because data is indexed from zero.
        int start = Math.Max(0, startIndex);

        SetData(data, start, lastIndex, false);
        SetMinIndex(0);
        SetMaxIndex(lastIndex);
        // The output range is the full unsigned range of the entry width (12 bits gives 0..4095);
        // it is set after SetData because SetData's Reset overwrites it.
        SetMaxValue((1 << bitsPerEntry) - 1);
        SetMinValue(0d);
        m_StartIndex = 0;
        m_EndIndex = lastIndex;
    }

    /// <summary>
    /// Loads the table from one component of a colour palette.
    /// </summary>
    public void LoadColors(IList<Color> colors, int component)
    {
        int minIndex = 0;
        int maxIndex = colors.Count - 1;

        SetColorData(colors, component);
        SetMinIndex(0);
        SetMaxIndex(maxIndex - minIndex);
        // Entries were widened to 16 bits, so the output range is 0..65535.
        SetMaxValue(65535d);
        SetMinValue(0d);
    }

    /// <summary>
    /// Loads the table from the LUT descriptor and data of a sequence item.
    /// </summary>
    /// <returns>True on success, False otherwise.</returns>
    public bool LoadFromDataSet(DicomDataSet dataSet, Keyword keyword, int itemIndex)
    {
        // A missing item, a missing attribute or a short descriptor returns false before any state
        // changes; past that point the table is always replaced.
        DicomDataSet item = dataSet.GetSequenceItem(keyword, itemIndex);

        if (item == null)
            return false;

        DicomAttribute descriptorAttribute = item.GetAttributeByKeyword(Keyword.LUTDescriptor);
        DicomAttribute dataAttribute = item.GetAttributeByKeyword(Keyword.LUTData);

        if (!descriptorAttribute.ExistsWithValue)
            return false;

        if (!dataAttribute.ExistsWithValue)
            return false;

        // The three descriptor words are the entry count, the first mapped input value and the
        // bits per entry.
        ushort[] descriptor = ImageUtilities.BytesToUShorts(descriptorAttribute.ByteArrayData);

        if (descriptor == null || descriptor.Length < 3)
            return false;

        bool signedDescriptor = descriptorAttribute.VR == "SS";
        ushort[] unsignedData = ImageUtilities.BytesToUShorts(dataAttribute.ByteArrayData);
        short[] signedData = ImageUtilities.BytesToShorts(dataAttribute.ByteArrayData);
        bool isSigned = dataAttribute.VR == "SS";
        // A count word of 0 stands for 65536 entries, since 16 bits cannot hold 65536.
        int count = descriptor[0];

        if (count == 0)
            count = 65536;

        // The count is trimmed to the number of 16-bit words present, except when the data has one
        // byte per entry; descriptor 256, 0, 8 with 256 bytes yields only 128 words but keeps the
        // count at 256.
        if (count > unsignedData.Length && !(dataAttribute.DataLength == (descriptor[0] == 0 ? 65536 : descriptor[0]) && descriptor[2] == 8))
            count = unsignedData.Length;

        SetMinIndex((int)descriptor[1]);

        // The first mapped value is read as signed when the descriptor's VR is SS or the word
        // exceeds 32768; 65024 becomes -512.
        if (signedDescriptor | GetMinIndex() > 32768)
            SetMinIndex((short)descriptor[1]);

        // MaxIndex - MinIndex + 1 equals count, so SetData allocates exactly count entries.
        SetMaxIndex(GetMinIndex() + count - 1);
        SetData(null, GetMinIndex(), GetMaxIndex(), isSigned);

        int minValue = int.MaxValue;
        int maxValue = int.MinValue;

        // Byte-per-entry data is copied byte by byte and gets the fixed range 0..255 without
        // scanning.
        if (dataAttribute.DataLength == (descriptor[0] == 0 ? 65536 : descriptor[0]) && descriptor[2] == 8)
        {
            for (int i = 0; i < count; i++)
                GetTable()[i] = dataAttribute.ByteArrayData[i];

            minValue = 0;
            maxValue = 255;
        }
        else if (!isSigned)
        {
            for (int i = 0; i < count; i++)
            {
                GetTable()[i] = unsignedData[i];

                if (unsignedData[i] > maxValue)
                    maxValue = unsignedData[i];

                if (unsignedData[i] < minValue)
                    minValue = unsignedData[i];
            }
        }
        else
        {
            for (int i = 0; i < count; i++)
            {
                // The table keeps the raw 16-bit pattern (-1 is stored as 65535), while MinValue
                // and MaxValue track the signed values.
                GetTable()[i] = (ushort)signedData[i];

                if (signedData[i] > maxValue)
                    maxValue = signedData[i];

                if (signedData[i] < minValue)
                    minValue = signedData[i];
            }
        }

        SetMaxValue(maxValue);
        SetMinValue(minValue);
        // MapEndpoints then reads the first and last loaded entries.
        m_StartIndex = 0;
        m_EndIndex = count - 1;
        return true;
    }

    /// <summary>
    /// Combines a further linear transform with the current one and sets the output range.
    /// </summary>
    internal void SetLinear(double intercept, double slope, double minValue, double maxValue)
    {
        // Composes the new transform after the current one: from slope 2 and intercept 10,
        // applying slope 3 and intercept 5 gives 3 * (2x + 10) + 5, that is slope 6 and intercept
        // 35.
        SetIntercept(GetIntercept() * slope + intercept);
        SetSlope(GetSlope() * slope);
        SetMinValue(minValue);
        SetMaxValue(maxValue);
    }

    /// <summary>
    /// Rescales the current output range onto the given range.
    /// </summary>
    public void SetRange(int minimum, int maximum)
    {
        // The slope is the new width over the current width; range 0..4095 onto 0..255 gives 255 /
        // 4095, with 0 added as intercept.
        SetLinear(0d, (maximum - minimum) / (GetMaxValue() - GetMinValue()), minimum, maximum);
    }

    /// <summary>
    /// Chains the given builder after this one, so that the result maps
    /// this builder's input directly to the source's output.
    /// </summary>
    public void CopyFrom(LutBuilder source)
    {
        if (source.IsIdentity())
            return;

        // The result keeps this builder's input range, with one entry per input value.
        uint count = (uint)(GetMaxIndex() - GetMinIndex() + 1);
        int[] table = ImageUtilities.NewIntArray(count);

        // A pending transform is first baked into a clamped table, so the loops below only do
        // plain lookups.
        if (GetSlope() != 1d || GetIntercept() != 0d)
            BuildTable();

        // This branch is reached only when this builder is an identity, because any other
        // transform produced a table above.
        if (GetTable() == null)
        {
            for (uint i = 0; i < count; i++)
            {
                int index = (int)(i * GetSlope() + GetIntercept()) - source.GetMinIndex();

                // Out-of-range lookups clamp to the source's first or last entry; the source must
                // hold a table.
                if (index < 0)
                    table[i] = source.GetTable()[0];
                else if (index < source.GetTable().Length)
                    table[i] = source.GetTable()[index];
                else
                    table[i] = source.GetTable()[source.GetTable().Length - 1];
            }
        }
        else
        {
            for (uint i = 0; i < count; i++)
            {
                int value = GetTable()[i];

                // Each output of this table becomes an input to the source; with source inputs
                // 0..255, a value of 300 takes the source's last entry and -5 takes its first.
                if (value < source.GetMinIndex())
                    table[i] = source.GetTable()[0];
                else if (value <= source.GetMaxIndex())
                    table[i] = source.GetTable()[value - source.GetMinIndex()];
                else
                    table[i] = source.GetTable()[source.GetMaxIndex() - source.GetMinIndex()];
            }
        }

        // SetData's Reset drops the transform and range, so the source's output range is applied
        // afterwards.
        SetData(table, GetMinIndex(), GetMaxIndex());
        SetSlope(1d);
        SetIntercept(0d);
        SetMaxValue(source.GetMaxValue());
        SetMinValue(source.GetMinValue());
    }

    /// <summary>
    /// Applies the linear transform to the table, or creates a table from it,
    /// clamping the results to the output range.
    /// </summary>
    internal void BuildTable()
    {
        int minIndex = GetMinIndex();
        int count = GetMaxIndex() - GetMinIndex() + 1;
        int[] table = ImageUtilities.NewIntArray(GetMaxIndex() - GetMinIndex() + 1);
        double slope = GetSlope();
        double intercept = GetIntercept();
        // The bounds are the inputs at which the transform reaches MinValue and MaxValue; a
        // negative slope produces them in reverse order, hence the swap.
        double lowBound = (GetMinValue() - intercept) / slope;
        double highBound = (GetMaxValue() - intercept) / slope;

        if (lowBound > highBound)
        {
            double swap = highBound;
            highBound = lowBound;
            lowBound = swap;
        }

        // first rounds the lower bound up and last truncates the upper one; bounds 2.5 and 127
        // give 3 and 127.
        int first = (int)(lowBound + 0.9999);
        int last = (int)highBound;

        if (first < minIndex)
            first = minIndex;

        if (last < minIndex)
            last = minIndex;

        if (first > count)
            first = count;

        if (last > count)
            last = count;

        // Inputs outside the linear span take the limit they head toward: MinValue below it for a
        // rising slope, MaxValue for a falling one.
        int lowFill = (int)(slope > 0d ? GetMinValue() : GetMaxValue());
        int highFill = (int)(slope > 0d ? GetMaxValue() : GetMinValue());

        // Slope 2, intercept 0 and range 0..254 over inputs 0..255 give 2 * i below input 127 and
        // 254 from 127 on; the ushort casts store negative results as their 16-bit pattern.
        if (GetTable() == null)
        {
            for (int i = minIndex; i < first; i++)
                table[i - GetMinIndex()] = (ushort)lowFill;

            for (int i = last; i < count; i++)
                table[i - GetMinIndex()] = (ushort)highFill;

            for (int i = first; i < last; i++)
                table[i - GetMinIndex()] = (ushort)(i * slope + intercept);
        }
        else
        {
            // With an existing table, each entry is transformed and then clamped to
            // MinValue..MaxValue.
            for (int i = GetOffset(); i <= GetLastIndex(); i++)
            {
                double value = GetTable()[i - GetOffset()] * slope + intercept;

                if (value < GetMinValue())
                    value = GetMinValue();

                if (value > GetMaxValue())
                    value = GetMaxValue();

                table[i - GetOffset()] = (int)value;
            }
        }

        // The range is saved first because SetData's Reset overwrites it.
        double maxValue = GetMaxValue();
        double minValue = GetMinValue();

        SetData(table, GetMinIndex(), GetMaxIndex());
        SetSlope(1d);
        SetIntercept(0d);
        SetMaxValue(maxValue);
        SetMinValue(minValue);
    }

    /// <summary>
    /// Builds a table that extracts the stored bits from packed pixel values,
    /// sign-extending them when the pixels are signed.
    /// </summary>
    public void ReadPacked(int minIndex, int maxIndex, int bitsAllocated, bool isSigned, int bitsStored, int highBit)
    {
        ClearTable();
        SetMinIndex(minIndex);
        SetMaxIndex(maxIndex);
        m_StartIndex = 0;
        m_EndIndex = GetMaxIndex();

        // When every allocated bit is stored and unsigned, the input already is the pixel value,
        // so no table is built and the builder stays an identity.
        if (bitsStored == bitsAllocated && !isSigned)
            return;

        SetData(null, GetMinIndex(), GetMaxIndex(), false);

        // The bits are shifted so highBit lands at bit 31, masked to the top bitsStored bits, then
        // shifted down; with bitsStored 12 and highBit 11, 0x1ABC becomes 0xABC00000, then 0xABC.
        int rightShift = 32 - bitsStored;
        int mask = ((1 << bitsStored) - 1) << rightShift;
        int leftShift = 32 - highBit - 1;

        if (!isSigned)
        {
            // The long cast keeps the left shift from overflowing, and the uint cast makes the
            // right shift fill with zeros.
            for (uint index = 0; index <= GetMaxIndex() - GetMinIndex(); index++)
                GetTable()[index] = (int)((uint)((((long)index + GetMinIndex()) << leftShift) & mask) >> rightShift);

            m_StartIndex = 0;
            // With highBit 11 this selects position 4095, the largest stored value.
            m_EndIndex = (1 << (highBit + 1)) - 1;
        }
        else
        {
            // An int right shift is arithmetic, so the top stored bit is copied downward; with
            // bitsStored 12 and highBit 11, input 0x800 becomes -2048.
            for (int value = GetMinIndex(); value <= GetMaxIndex(); value++)
                GetTable()[value] = ((value << leftShift) & mask) >> rightShift;

            // With highBit 11, positions 2048 and 2047 hold -2048 and 2047, the extreme signed
            // values.
            m_StartIndex = 1 << highBit;
            m_EndIndex = (1 << highBit) - 1;
        }
    }

    /// <summary>
    /// Loads the table from an existing lookup table.
    /// </summary>
    /// <returns>True on success.</returns>
    internal bool LoadLookupTable(LookupTable lut)
    {
        // The element type of lut.Data decides signedness, and lut.MinValue gives the first mapped
        // input.
        ushort[] unsignedData = lut.Data as ushort[];
        short[] signedData = lut.Data as short[];
        bool isSigned = lut.Data.GetType() == typeof(short[]);
        int count = lut.Data.GetLength(0);

        SetMinIndex(lut.MinValue);
        SetMaxIndex(GetMinIndex() + count - 1);
        SetData(null, GetMinIndex(), GetMaxIndex(), isSigned);

        int minValue = int.MaxValue;
        int maxValue = int.MinValue;

        if (!isSigned)
        {
            for (int i = 0; i < count; i++)
            {
                GetTable()[i] = unsignedData[i];

                if (unsignedData[i] > maxValue)
                    maxValue = unsignedData[i];

                if (unsignedData[i] < minValue)
                    minValue = unsignedData[i];
            }
        }
        else
        {
            for (int i = 0; i < count; i++)
            {
                // As for dataset data, the raw 16-bit pattern is stored, while the range tracks
                // signed values.
                GetTable()[i] = (ushort)signedData[i];

                if (signedData[i] > maxValue)
                    maxValue = signedData[i];

                if (signedData[i] < minValue)
                    minValue = signedData[i];
            }
        }

        SetMaxValue(maxValue);
        SetMinValue(minValue);
        m_StartIndex = 0;
        m_EndIndex = count - 1;
        return true;
    }

    #endregion
}
