/// <summary>
/// Encodes a sequence of binary decisions as bytes on Output using arithmetic coding. Each bit
/// narrows a 16-bit interval against the g value of the ka context the caller passes in, and the
/// code register collects the offset. Renormalize then doubles both registers until the interval's
/// top bit is set again, passing finished bytes to ByteOut. The constructor calls Reset; Flush must
/// follow the last bit, because ByteOut always holds one byte back until the next byte is known.
/// </summary>
internal class RangeEncoder
{
    /// <summary>
    /// Interval width; after every renormalization it lies in 32768..65535, so bit 15 is set.
    /// </summary>
    private uint interval;
    /// <summary>
    /// Low end of the coded range; a value of 134217728 or more means a carry into buffer, and
    /// ByteOut trims the rest to 19 or 20 bits.
    /// </summary>
    private uint code;
    private byte buffer;
    /// <summary>
    /// Shifts left before the next ByteOut: 8 after a normal byte, 7 after a 255 byte.
    /// </summary>
    private ushort counter;
    private bool firstByte;
    public System.IO.Stream Output;

    //-----------------------------------------------------------------------

    public RangeEncoder(System.IO.Stream output)
    {
        this.Output = output;
        this.Reset();
    }

    //-----------------------------------------------------------------------

    public void Reset()
    {
        interval = 32768;
        code = 0;

        // Reset does not clear buffer, so a freshly constructed encoder (buffer 0) waits 12 shifts
        // for its first ByteOut, and 13 if the held byte is 255.
        this.counter = (this.buffer != 255) ? (ushort)12 : (ushort)13;

        // The first ByteOut only loads buffer, so the empty starting buffer is never written.
        this.firstByte = true;
    }

    //-----------------------------------------------------------------------

    public void EncodeBit(ka context, bool bit)
    {
        uint qe = context.g;
        bool mps = context.f;

        // Example: interval 32768 and g 1000 leave 31768; a matching bit then adds 1000 to code,
        // and one shift restores 63536.
        interval -= qe;

        // A mismatching bit gets the smaller part: with 20000 left and g 25000, interval stays
        // 20000 and code moves up by 25000. Renormalize always follows.
        if (bit != mps)
        {
            if (interval >= qe)
                interval = qe;
            else
                code += qe;

            context.f ^= context.b();
            context.c();
            this.Renormalize();
            return;
        }

        // A matching bit that leaves interval at or above 32768 needs no shift and only raises
        // code by g.
        if (interval > 32767)
        {
            code += qe;
            return;
        }

        if (interval >= qe)
            code += qe;
        else
            interval = qe;

        context.d();
        this.Renormalize();
    }

    //-----------------------------------------------------------------------

    public void EncodeWithModel(ka context, bool bit)
    {
        // Same arithmetic as EncodeBit with the matching case first; testing bit 15 here equals
        // the > 32767 test there.
        if (bit == context.f)
        {
            interval -= context.g;

            if ((interval & 0x8000) != 0)
            {
                code += context.g;
                return;
            }

            if (interval >= context.g)
                code += context.g;
            else
                interval = context.g;

            context.d();
            this.Renormalize();
            return;
        }

        interval -= context.g;

        if (interval >= context.g)
            interval = context.g;
        else
            code += context.g;

        if (context.b())
            context.f = !context.f;

        context.c();
        this.Renormalize();
    }

    //-----------------------------------------------------------------------

    private void Renormalize()
    {
        // Shifts at least once and stops when interval regains bit 15, so 8192 takes two shifts.
        do
        {
            interval <<= 1;
            code <<= 1;
            counter--;

            if (counter == 0)
                this.ByteOut();
        }
        while (interval < 32768);
    }

    //-----------------------------------------------------------------------

    private void ByteOut()
    {
        // After a 255 byte no carry is added; the next byte takes only 7 bits instead.
        bool stuffed = buffer == 255;

        // A carry that turns buffer into 255 clears the carry bit from code and forces the 7-bit
        // form next.
        if (!stuffed && code >= 134217728)
        {
            buffer++;

            if (buffer == 255)
            {
                stuffed = true;
                code &= 134217727;
            }
        }

        if (firstByte)
            firstByte = false;
        else
            this.Output.WriteByte(buffer);

        if (stuffed)
        {
            buffer = (byte)(code >> 20);
            code &= 0xFFFFF;
            counter = 7;
        }
        else
        {
            buffer = (byte)(code >> 19);
            code &= 0x7FFFF;
            counter = 8;
        }
    }

    //-----------------------------------------------------------------------

    public void Flush()
    {
        uint limit = this.code + this.interval;
        // Sets the low 16 bits to emit as many trailing ones as fit; if that reaches code +
        // interval, subtracting 32768 brings it back below, since interval is at least 32768.
        code |= 0xFFFF;

        if (code >= limit)
            code -= 0x00008000;

        // Two shift-and-emit rounds move the remaining bits through ByteOut; a final 255 buffer is
        // left unwritten.
        code <<= counter;
        this.ByteOut();

        code <<= counter;
        this.ByteOut();

        if (buffer != 255)
            this.Output.WriteByte(buffer);
    }

    //-----------------------------------------------------------------------

    public void EncodeBits(ka context, uint value, int count)
    {
        // Bits go out most significant first: value 5, count 3 steps the mask 4, 2, 1 and encodes
        // 1, 0, 1, all with one context.
        uint mask = 1U << count;

        for (int index = 0; index < count; index++)
        {
            mask >>= 1;
            this.EncodeBit(context, (value & mask) != 0);
        }
    }
}
