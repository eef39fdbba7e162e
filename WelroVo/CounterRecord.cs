/*
 * Moves one four-field record through a BitPlaneCoder in the fixed order Id, Count, Level, Kind.
 * Encode runs that sequence in Read mode, while Decode first writes the Rgn marker and then runs
 * it in Write mode.
 */
using System;

internal class CounterRecord
{
    public UInt16 Count;
    private BitPlaneCoder currentCoder;
    public UInt16 Id;
    public byte Kind;
    public byte Level;

    public void Encode(BitPlaneCoder coder)
    {
        this.EncodeFields(coder, BitPlaneCoder.ProcessingMode.Read);
    }

    public void Decode(BitPlaneCoder coder)
    {
        coder.WriteMarker(ChunkTag.Rgn);
        this.EncodeFields(coder, BitPlaneCoder.ProcessingMode.Write);
    }

    public void EncodeFields(BitPlaneCoder coder, BitPlaneCoder.ProcessingMode mode)
    {
        currentCoder = coder;
        currentCoder.TransferUShort(ref this.Id, mode);
        // Count takes two bytes only when the layout has 257 or more components, and one byte
        // otherwise.
        if (currentCoder.Layout.ComponentCount >= 257)
        {
            currentCoder.TransferUShort(ref this.Count, mode);
        }
        else
        {
            currentCoder.TransferUShortAsByte(ref this.Count, mode);
        }
        currentCoder.TransferByte(ref this.Level, mode);
        currentCoder.TransferByte(ref this.Kind, mode);
    }
}
