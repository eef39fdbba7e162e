/*
 * Carries an ASCII text block through a BitPlaneCoder: Decode writes the Com marker before the
 * fields, Encode reads them, and the string constructor sets every field so the block can be
 * written.
 */
using System;
using System.IO;
using System.Text;

internal class NamedBlock
{
    private byte[] text;
    private UInt16 length;
    private UInt16 registration;

    public NamedBlock()
    {
    }

    public NamedBlock(string value)
    {
        this.text = Encoding.ASCII.GetBytes(value);
        this.registration = 1;
        // Length covers the two-byte length and registration fields plus the text, so "hello"
        // gives 9.
        this.length = ((UInt16)(this.text.Length + 4));
    }

    public void Encode(BitPlaneCoder coder)
    {
        this.CodeFields(coder, BitPlaneCoder.ProcessingMode.Read);
    }

    public void Decode(BitPlaneCoder coder)
    {
        coder.WriteMarker(ChunkTag.Com);
        this.CodeFields(coder, BitPlaneCoder.ProcessingMode.Write);
    }

    public void CodeFields(BitPlaneCoder coder, BitPlaneCoder.ProcessingMode mode)
    {
        coder.TransferUShort(ref this.length, mode);
        // Below 4 the text size would be negative; in Read mode this checks the value just read.
        if (this.length < 4)
        {
            throw new InvalidDataException("Comment segment length is smaller than its header.");
        }
        coder.TransferUShort(ref this.registration, mode);
        coder.TransferBytes(ref this.text, this.length - 4, mode);
    }
}
