/*
 * Transfers a list of fixed-size entries through a BitPlaneCoder: Decode writes the Poc marker
 * before the fields, and Encode reads them. The entry count comes from Length, and each entry's
 * six values sit at the same index across six parallel arrays.
 */
using System;
using System.IO.Compression;

internal class TileDataCodec
{
    public UInt16[] Tiles;
    public UInt16[] Attributes;
    private BitPlaneCoder currentCoder;
    public UInt16 Length;
    public UInt16[] Offsets;
    public Byte[] Bytes;
    public Byte[] Extras;
    public Byte[] Marks;

    public void Encode(BitPlaneCoder coder)
    {
        this.EncodeFields(coder, BitPlaneCoder.ProcessingMode.Read);
    }

    public void Decode(BitPlaneCoder coder)
    {
        coder.WriteMarker(ChunkTag.Poc);
        this.EncodeFields(coder, BitPlaneCoder.ProcessingMode.Write);
    }

    public void EncodeFields(BitPlaneCoder coder, BitPlaneCoder.ProcessingMode mode)
    {
        currentCoder = coder;
        currentCoder.TransferUShort(ref this.Length, mode);
        // Entries are 7 bytes (1+1+2+1+1+1) below 257 components and 9 bytes (1+2+2+1+2+1)
        // otherwise, after the 2-byte length; Length 16 with few components gives 14/7 = 2
        // entries, and a Length of 0 or 1 truncates to 0.
        int count = (this.Length - 2) / ((coder.Layout.ComponentCount < 257) ? 7 : 9);
        // Only reading allocates the arrays; in Write mode they must already hold at least count
        // entries.
        if (mode == BitPlaneCoder.ProcessingMode.Read)
        {
            this.Marks = DicomHelpers.CreateByteArray(count);
            this.Attributes = DicomHelpers.CreateUShortArray(count);
            this.Offsets = DicomHelpers.CreateUShortArray(count);
            this.Extras = DicomHelpers.CreateByteArray(count);
            this.Tiles = DicomHelpers.CreateUShortArray(count);
            this.Bytes = DicomHelpers.CreateByteArray(count);
        }
        // The order within each entry is Marks, Tiles, Offsets, Extras, Attributes, Bytes.
        for (int entry = 0; entry < count; entry++)
        {
            currentCoder.TransferByte(ref this.Marks[entry], mode);
            if (coder.Layout.ComponentCount >= 257)
            {
                currentCoder.TransferUShort(ref this.Tiles[entry], mode);
            }
            else
            {
                currentCoder.TransferUShortAsByte(ref this.Tiles[entry], mode);
            }
            currentCoder.TransferUShort(ref this.Offsets[entry], mode);
            currentCoder.TransferByte(ref this.Extras[entry], mode);
            if (coder.Layout.ComponentCount >= 257)
            {
                currentCoder.TransferUShort(ref this.Attributes[entry], mode);
            }
            else
            {
                currentCoder.TransferUShortAsByte(ref this.Attributes[entry], mode);
            }
            currentCoder.TransferByte(ref this.Bytes[entry], mode);
        }
    }
}
