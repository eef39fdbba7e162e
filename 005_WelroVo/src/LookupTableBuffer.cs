/*
 * Holds a lookup table as a flat int array covering input values FirstIndex to LastIndex. It is
 * filled either from a DICOM sequence item's LUT Descriptor and LUT Data attributes or from a
 * LookupTable object. Both loaders first work out the entry range, then have SetRange allocate
 * Values of that length, then copy the entries while scanning for Minimum and Maximum.
 * GetNormalizedValues uses those results, so it needs a successful load first.
 */
using WelroVo;
using WelroVo.Enums;

class LookupTableBuffer
{
    /// <summary>
    /// Entry i holds the table value for input FirstIndex + i; signed 16-bit entries are kept as
    /// their unsigned bit pattern.
    /// </summary>
    public int[] Values;

    public int FirstIndex;

    public int LastIndex;

    public int Minimum;

    public int Maximum;

    /// <summary>
    /// Set from the descriptor's VR or from a first index above 32768; when true, the first index
    /// is reread as a signed short.
    /// </summary>
    public bool HasSignedData;

    public bool IsSignedLut;

    public LookupTableBuffer()
    {
        this.Reset();
    }

    internal int[] GetValues()
    {
        return this.Values;
    }

    /// <summary>
    /// Sets the range and gives Values last - first + 1 entries; with a source array it copies
    /// source[first..last] into positions from 0, so the source is indexed by absolute input value.
    /// </summary>
    private void SetRange(ushort[] source, int first, int last, bool signed)
    {
        this.Reset();
        this.LastIndex = last;
        this.FirstIndex = first;

        if (source == null)
        {
            this.Values = ArrayFactory.b((long)(last - first + 1));
        }
        else
        {
            this.Values = ArrayFactory.b((long)(last - first + 1));
            for (int i = 0; i < last - first + 1; i++)
            {
                this.Values[i] = source[first + i];
            }
        }
    }

    internal void Release()
    {
        if (this.Values != null)
        {
            this.Values = null;
        }

        this.Reset();
    }

    public void Reset()
    {
        this.Values = null;
    }

    /// <summary>
    /// Divides each entry by Maximum, e.g. 2048 over a Maximum of 4095 gives about 0.5; a Maximum
    /// of zero yields infinities or NaN under float division.
    /// </summary>
    public float[] GetNormalizedValues()
    {
        float[] list = new float[this.Values.Length];

        for (int i = 0; i < list.Length; i++)
        {
            list[i] = (float)this.Values[i] / (float)this.Maximum;
        }

        return list;
    }

    /// <summary>
    /// Returns false without touching Values when the item, either attribute, a three-value
    /// descriptor, or data of the expected array type is missing.
    /// </summary>
    public bool LoadPixelData(DicomDataSet dataSet, Keyword sequence, int index)
    {
        DicomAttribute descriptorAttribute;
        DicomAttribute dataAttribute;

        DicomDataSet item = dataSet.GetSequenceItem(sequence, index);

        if (item == null)
        {
            return false;
        }

        descriptorAttribute = item.GetAttribute(Keyword.LUTDescriptor);

        dataAttribute = item.GetAttribute(Keyword.LUTData);

        if (!descriptorAttribute.ExistsWithValue || !dataAttribute.ExistsWithValue)
        {
            return false;
        }

        ushort[] descriptor = descriptorAttribute.Value as ushort[];

        if (descriptor == null || descriptor.Length < 3)
        {
            return false;
        }

        this.HasSignedData = descriptorAttribute.VR == "SS";

        ushort[] array = dataAttribute.Value as ushort[];

        short[] signedArray = dataAttribute.Value as short[];

        this.IsSignedLut = dataAttribute.VR == "SS";

        int num = descriptor[0];

        // A first descriptor value of 0 stands for 65536 entries, which 16 bits cannot hold.
        if (num == 0)
        {
            num = 65536;
        }

        // Data counts as one byte per entry only when its byte length equals the entry count and
        // the third descriptor value, the bits per entry, is 8.
        bool isByteData = dataAttribute.ByteLength == num && descriptor[2] == 8;

        byte[] byteArray = isByteData ? dataAttribute.ByteArrayData : null;

        int available;

        if (isByteData)
        {
            if (byteArray == null)
            {
                return false;
            }

            available = byteArray.Length;
        }
        else if (this.IsSignedLut)
        {
            if (signedArray == null)
            {
                return false;
            }

            available = signedArray.Length;
        }
        else
        {
            if (array == null)
            {
                return false;
            }

            available = array.Length;
        }

        // Clamps the count to what the data holds, so a descriptor claiming 4096 entries over 1024
        // values loads 1024.
        if (num > available)
        {
            num = available;
        }

        this.FirstIndex = descriptor[1];

        // A first index above 32768 is taken as a negative short's bit pattern, e.g. 64512 is
        // reread as -1024.
        this.HasSignedData |= this.FirstIndex > 32768;

        if (this.HasSignedData)
        {
            this.FirstIndex = (short)descriptor[1];
        }

        // E.g. FirstIndex -1024 with 4096 entries gives LastIndex 3071.
        this.LastIndex = this.FirstIndex + num - 1;

        this.SetRange(null, this.FirstIndex, this.LastIndex, this.IsSignedLut);

        int min = int.MaxValue;

        int max = int.MinValue;

        if (isByteData)
        {
            for (int i = 0; i < num; i++)
            {
                this.Values[i] = byteArray[i];
            }

            // Byte data takes the full 8-bit range as its bounds instead of scanning.
            min = 0;
            max = 255;
        }
        else if (this.IsSignedLut)
        {
            for (int j = 0; j < num; j++)
            {
                // Stores the 16-bit pattern, so -1 becomes 65535, while min and max track the
                // signed values.
                this.Values[j] = (ushort)signedArray[j];

                if (signedArray[j] > max)
                {
                    max = signedArray[j];
                }

                if (signedArray[j] < min)
                {
                    min = signedArray[j];
                }
            }
        }
        else
        {
            for (int j = 0; j < num; j++)
            {
                this.Values[j] = array[j];

                if (array[j] > max)
                {
                    max = array[j];
                }

                if (array[j] < min)
                {
                    min = array[j];
                }
            }
        }

        this.Maximum = max;
        this.Minimum = min;
        return true;
    }

    internal bool LoadLookupTable(LookupTable table)
    {
        bool signed = table.SignedInput;
        ushort[] uintArray = table.Data as ushort[];
        short[] sintArray = table.Data as short[];
        int length;

        if (uintArray == null && sintArray == null)
        {
            throw new DicomException(569);
        }

        // The runtime type of Data decides signedness, overriding SignedInput, so a short[] is
        // always read through sintArray.
        signed = table.Data.GetType() == typeof(short[]);

        length = table.Data.GetLength(0);

        this.FirstIndex = table.MinValue;
        this.LastIndex = this.FirstIndex + length - 1;
        this.SetRange(null, this.FirstIndex, this.LastIndex, signed);

        int min = int.MaxValue;
        int max = int.MinValue;

        for (int i = 0; i < length; i++)
        {
            if (signed)
            {
                this.Values[i] = (ushort)sintArray[i];

                if (sintArray[i] > max)
                {
                    max = sintArray[i];
                }

                if (sintArray[i] < min)
                {
                    min = sintArray[i];
                }

                continue;
            }

            this.Values[i] = uintArray[i];

            if (uintArray[i] > max)
            {
                max = uintArray[i];
            }

            if (uintArray[i] < min)
            {
                min = uintArray[i];
            }
        }

        this.Maximum = max;
        this.Minimum = min;
        // The scanned minimum is kept, and LastIndex below counts from MinValue.
        this.Minimum = min;
        this.LastIndex = this.FirstIndex + length - 1;
        return true;
    }

}
