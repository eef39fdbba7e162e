/*
 * Loads a lookup table into an integer buffer, either from the LUT Descriptor and LUT Data of one
 * item in a DICOM sequence or from a LookupTable object. Both loaders set FirstIndex and LastIndex
 * and size the buffer through Allocate. They then copy the entries and record the smallest and
 * largest entry in MinimumValue and MaximumValue. GetNormalizedValues reads that buffer
 * afterwards, so a load must succeed before it is called.
 */
using WelroVo;
using WelroVo.Enums;

internal class PixelDataLoader
{
    /// <summary>
    /// Entry i holds the table output for input value FirstIndex + i; signed entries are kept as
    /// their 16-bit unsigned bit pattern.
    /// </summary>
    public int[] PixelBuffer;
    public int FirstIndex;
    /// <summary>
    /// Inclusive end of the input range: FirstIndex + count - 1, so FirstIndex -1 with 4096 entries
    /// gives 4094.
    /// </summary>
    public int LastIndex;
    public int MinimumValue;
    public int MaximumValue;
    public bool IsSignedDescriptor;
    public bool IsSignedData;

    public PixelDataLoader()
    {
        Clear();
    }

    internal int[] GetPixelBuffer()
    {
        return PixelBuffer;
    }

    /// <summary>
    /// Sizes the buffer to the inclusive range, e.g. first 10 and last 19 give 10 entries, and
    /// copies data[firstIndex..lastIndex] when data is given; both loaders pass null and fill the
    /// buffer themselves.
    /// </summary>
    private void Allocate(ushort[] data, int firstIndex, int lastIndex, bool signed)
    {
        Clear();
        LastIndex = lastIndex;
        FirstIndex = firstIndex;
        if (data == null)
        {
            PixelBuffer = DicomUtilities.CreateIntArray(lastIndex - firstIndex + 1);
            return;
        }
        PixelBuffer = DicomUtilities.CreateIntArray(lastIndex - firstIndex + 1);
        for (int index = 0; index < lastIndex - firstIndex + 1; index++)
        {
            PixelBuffer[index] = data[firstIndex + index];
        }
    }

    internal void Release()
    {
        if (PixelBuffer != null)
            PixelBuffer = null;
        Clear();
    }

    /// <summary>
    /// Drops only the buffer; the index and range fields keep their last values.
    /// </summary>
    public void Clear()
    {
        PixelBuffer = null;
    }

    /// <summary>
    /// Divides each entry by MaximumValue, e.g. 128 with a maximum of 255 gives about 0.502.
    /// </summary>
    public float[] GetNormalizedValues()
    {
        float[] array = new float[PixelBuffer.Length];
        for (int index = 0; index < array.Length; index++)
        {
            array[index] = (float)PixelBuffer[index] / (float)MaximumValue;
        }
        return array;
    }

    public bool LoadFromDataSet(DicomDataSet dataSet, Keyword sequence, int itemIndex)
    {
        DicomDataSet item = dataSet.GetSequenceItem(sequence, itemIndex);
        if (item == null)
            return false;

        DicomAttribute descriptorAttribute = item.GetAttributeByKeyword(Keyword.LUTDescriptor);
        DicomAttribute dataAttribute = item.GetAttributeByKeyword(Keyword.LUTData);
        if (!descriptorAttribute.ExistsWithValue)
            return false;
        if (!dataAttribute.ExistsWithValue)
            return false;

        // Per the DICOM LUT Descriptor the three values are entry count, first mapped input value
        // and bits per entry; fewer than three rejects the item.
        ushort[] descriptor = descriptorAttribute.Value as ushort[];
        if (descriptor == null || descriptor.Length < 3)
            return false;
        IsSignedDescriptor = descriptorAttribute.VR == "SS";
        ushort[] unsignedData = dataAttribute.Value as ushort[];
        short[] signedData = dataAttribute.Value as short[];
        IsSignedData = dataAttribute.VR == "SS";
        if (IsSignedData ? signedData == null : unsignedData == null)
            return false;
        int dataLength = IsSignedData ? signedData.Length : unsignedData.Length;

        // A count of 0 stands for 65536 entries. If the data holds fewer values, the count is cut
        // to the data length, e.g. 4096 declared with 2048 values gives 2048. The packed 8-bit
        // case below is exempt because it reads the byte array instead.
        int count = descriptor[0];
        if (count == 0)
            count = 65536;
        if (count > dataLength && !(dataAttribute.DataLength == count && descriptor[2] == 8))
            count = dataLength;

        // The first mapped value is read as signed when the descriptor VR is SS or the raw value
        // exceeds 32768, so 65535 becomes -1; 32768 itself stays positive.
        FirstIndex = descriptor[1];
        IsSignedDescriptor |= FirstIndex > 32768;
        if (IsSignedDescriptor)
            FirstIndex = (short)descriptor[1];

        LastIndex = FirstIndex + count - 1;
        Allocate(null, FirstIndex, LastIndex, IsSignedData);

        int minimum = int.MaxValue;
        int maximum = int.MinValue;

        // 8-bit table whose data length equals the declared count: each byte is one entry, and the
        // range is fixed at 0..255 rather than measured.
        if (dataAttribute.DataLength == (descriptor[0] == 0 ? 65536 : descriptor[0]) && descriptor[2] == 8)
        {
            for (int index = 0; index < count; index++)
            {
                PixelBuffer[index] = dataAttribute.ByteArrayData[index];
            }
            minimum = 0;
            maximum = 255;
        }
        else if (IsSignedData)
        {
            for (int index = 0; index < count; index++)
            {
                // The ushort cast keeps the bit pattern, so -1 is stored as 65535, while minimum
                // and maximum track the signed values.
                PixelBuffer[index] = (ushort)signedData[index];
                if (signedData[index] > maximum)
                    maximum = signedData[index];
                if (signedData[index] < minimum)
                    minimum = signedData[index];
            }
        }
        else
        {
            for (int index = 0; index < count; index++)
            {
                PixelBuffer[index] = unsignedData[index];
                if (unsignedData[index] > maximum)
                    maximum = unsignedData[index];
                if (unsignedData[index] < minimum)
                    minimum = unsignedData[index];
            }
        }

        MaximumValue = maximum;
        MinimumValue = minimum;
        return true;
    }

    internal bool LoadFromLookupTable(LookupTable lookupTable)
    {
        // The table data must be a ushort or short array; any other element type throws.
        ushort[] unsignedData = (object)lookupTable.Data as ushort[];
        short[] signedData = (object)lookupTable.Data as short[];
        if (unsignedData == null && signedData == null)
            throw new DicomException(569);

        bool isSigned = lookupTable.Data.GetType() == typeof(short[]);
        int count = lookupTable.Data.GetLength(0);
        // The table's MinValue becomes the first input index, and the array length sets the range.
        FirstIndex = lookupTable.MinValue;
        LastIndex = FirstIndex + count - 1;
        Allocate(null, FirstIndex, LastIndex, isSigned);

        int minimum = int.MaxValue;
        int maximum = int.MinValue;

        // Same copy and range scan as the sequence loader; once the type check passes this path
        // always returns true.
        if (isSigned)
        {
            for (int index = 0; index < count; index++)
            {
                PixelBuffer[index] = (ushort)signedData[index];
                if (signedData[index] > maximum)
                    maximum = signedData[index];
                if (signedData[index] < minimum)
                    minimum = signedData[index];
            }
        }
        else
        {
            for (int index = 0; index < count; index++)
            {
                PixelBuffer[index] = unsignedData[index];
                if (unsignedData[index] > maximum)
                    maximum = unsignedData[index];
                if (unsignedData[index] < minimum)
                    minimum = unsignedData[index];
            }
        }

        MaximumValue = maximum;
        MinimumValue = minimum;
        return true;
    }
}
