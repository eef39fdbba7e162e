/*
 * Holds a lookup table as an int array, together with the inclusive input range it covers and the
 * smallest and largest entries loaded. LoadFromDataSet fills it from a sequence item's LUT
 * Descriptor and LUT Data attributes, and LoadFromLookupTable fills it from an in-memory table.
 * Both set FirstIndex, call Allocate to size Values, then copy entries while tracking the minimum
 * and maximum. GetNormalizedValues reads the loaded Values and MaxValue, so it must run after a
 * successful load.
 */
using WelroVo;
using WelroVo.Enums;

internal class LutData
{
    /// <summary>
    /// Entry i applies to input value FirstIndex + i; signed entries are stored as their 16-bit
    /// unsigned pattern, so -1 is held as 65535.
    /// </summary>
    public int[] Values;
    public int FirstIndex;
    /// <summary>
    /// Inclusive, so Values holds LastIndex - FirstIndex + 1 entries.
    /// </summary>
    public int LastIndex;
    /// <summary>
    /// Taken from the entries as read, before any unsigned conversion; fixed at 0 and 255 when
    /// 8-bit data is loaded.
    /// </summary>
    public int MinValue;
    public int MaxValue;
    /// <summary>
    /// Set when the descriptor's VR is "SS" or when its first-mapped value is above 32768.
    /// </summary>
    public bool DescriptorIsSigned;
    public bool DataIsSigned;

    [System.Runtime.CompilerServices.SpecialName]
    internal int[] GetValues() => Values;

    public LutData()
    {
        Reset();
    }

    /// <summary>
    /// Discards any earlier Values, records the inclusive range, and creates an array of last -
    /// first + 1 entries; with a non-null source it copies source[first] onward into it.
    /// </summary>
    private void Allocate(ushort[] source, int first, int last, bool isSigned)
    {
        Reset();
        LastIndex = last;
        FirstIndex = first;

        if (source == null)
        {
            Values = ImageUtilities.NewIntArray(last - first + 1);
            return;
        }

        Values = ImageUtilities.NewIntArray(last - first + 1);
        for (int i = 0; i < last - first + 1; i++)
        {
            Values[i] = source[first + i];
        }
    }

    internal void ReleaseAndReset()
    {
        if (Values != null)
        {
            Values = null;
        }
        Reset();
    }

    public void Reset()
    {
        Values = null;
    }

    /// <summary>
    /// Divides each entry by MaxValue, so with MaxValue 4095 an entry of 2048 becomes about 0.5.
    /// </summary>
    public float[] GetNormalizedValues()
    {
        float[] array = new float[Values.Length];
        for (int num = 0; num < array.Length; num++)
        {
            array[num] = (float)Values[num] / MaxValue;
        }
        return array;
    }

    /// <summary>
    /// Returns false if the sequence item, either attribute, a descriptor with three values, or
    /// ushort or short data is missing.
    /// </summary>
    public bool LoadFromDataSet(DicomDataSet dataSet, Keyword keyword, int index)
    {
        DicomDataSet uS_or_SSData = dataSet.GetSequenceItem(keyword, index);

        if (uS_or_SSData is null)
        {
            return false;
        }

        DicomAttribute lutDescriptor = uS_or_SSData.GetAttributeByKeyword(Keyword.LUTDescriptor);
        DicomAttribute lutData = uS_or_SSData.GetAttributeByKeyword(Keyword.LUTData);

        if (!lutDescriptor.ExistsWithValue || !lutData.ExistsWithValue)
        {
            return false;
        }

        ushort[] descriptor = lutDescriptor.Value as ushort[];
        if (descriptor == null || descriptor.Length < 3)
        {
            return false;
        }
        DescriptorIsSigned = lutDescriptor.VR == "SS";

        ushort[] unsignedData = lutData.Value as ushort[];
        short[] signedData = lutData.Value as short[];
        DataIsSigned = lutData.VR == "SS";

        int dataLength;
        if (unsignedData != null)
        {
            dataLength = unsignedData.Length;
        }
        else if (signedData != null)
        {
            dataLength = signedData.Length;
        }
        else
        {
            return false;
        }

        // Zero entries in the descriptor means 65536, and the count is clamped to the data
        // actually present, so a descriptor of 4096 with 4000 values loads 4000 entries.
        int count = descriptor[0];
        if (count == 0)
        {
            count = 65536;
        }
        if (count > dataLength)
        {
            count = dataLength;
        }

        // A value above 32768 is read as a signed 16-bit number, so 65535 becomes -1 and, with
        // 4096 entries, gives the range -1 to 4094.
        FirstIndex = descriptor[1];
        DescriptorIsSigned |= FirstIndex > 32768;
        if (DescriptorIsSigned)
        {
            FirstIndex = (short)descriptor[1];
        }
        LastIndex = FirstIndex + count - 1;
        // Allocate resets Values and reassigns both indices, so the loops below fill a fresh,
        // zeroed array of count entries.
        Allocate(null, FirstIndex, LastIndex, DataIsSigned);

        int min = int.MaxValue;
        int max = int.MinValue;

        // When DataLength equals the descriptor's entry count (0 read as 65536) and descriptor[2]
        // is 8, entries are taken one per byte and the range is set to 0–255 without scanning.
        if (lutData.DataLength == (descriptor[0] == 0 ? 65536 : descriptor[0]) && descriptor[2] == 8)
        {
            byte[] bytes = lutData.ByteArrayData;
            int byteCount = bytes == null ? 0 : System.Math.Min(count, bytes.Length);
            for (int i = 0; i < byteCount; i++)
            {
                Values[i] = bytes[i];
            }
            min = 0;
            max = 255;
        }
        else if (DataIsSigned)
        {
            if (signedData == null)
            {
                return false;
            }
            for (int i = 0; i < count; i++)
            {
                // The ushort cast keeps the bit pattern, while min and max follow the signed
                // values.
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
            if (unsignedData == null)
            {
                return false;
            }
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

        MaxValue = max;
        MinValue = min;

        return true;
    }

    /// <summary>
    /// Throws DicomException(569) when the data is neither ushort[] nor short[]; otherwise always
    /// returns true.
    /// </summary>
    internal bool LoadFromLookupTable(LookupTable table)
    {
        ushort[] array = table.Data as ushort[];
        short[] array2 = table.Data as short[];

        if (array == null && array2 == null)
        {
            throw new DicomException(569);
        }

        bool isSigned = table.Data.GetType() == typeof(short[]);
        int num = table.Data.GetLength(0);
        // For example, a MinValue of -1024 with 4096 entries maps inputs -1024 through 3071.
        FirstIndex = table.MinValue;
        LastIndex = FirstIndex + num - 1;
        Allocate(null, FirstIndex, LastIndex, isSigned);
        int num3 = int.MaxValue;
        int num4 = int.MinValue;

        if (isSigned)
        {
            for (int num5 = 0; num5 < num; num5++)
            {
                Values[num5] = (ushort)array2[num5];
                if (array2[num5] > num4)
                {
                    num4 = array2[num5];
                }
                if (array2[num5] < num3)
                {
                    num3 = array2[num5];
                }
            }
        }
        else
        {
            for (int num5 = 0; num5 < num; num5++)
            {
                Values[num5] = array[num5];
                if (array[num5] > num4)
                {
                    num4 = array[num5];
                }
                if (array[num5] < num3)
                {
                    num3 = array[num5];
                }
            }
        }

        MaxValue = num4;
        MinValue = num3;
        // MinValue keeps the smallest entry seen and LastIndex stays relative to FirstIndex, so
        // after this load the range starts at table.MinValue.
        MinValue = num3;
        LastIndex = FirstIndex + num - 1;
        return true;
    }
}
