/// <summary>
/// Binary arithmetic encoder that writes bytes to BaseStream, with the adaptive probability state
/// kept in each BitContext. After every bit, the interval register is brought back to 32768 or
/// above by doubling it together with the code register. ByteOut emits a byte each time the counter
/// reaches zero, carries overflow into the pending byte, and gives the byte after any 255 only
/// seven bits. The constructor resets the state, and Flush ends a run so that the last bytes reach
/// the stream.
/// </summary>
internal class RangeEncoder
{
    private uint interval;

    private uint code;

    private byte buffer;

    private ushort counter;

    private bool isFirstByte;

    public System.IO.Stream BaseStream;

    public RangeEncoder(System.IO.Stream stream)
    {
        this.BaseStream = stream;
        this.Reset();
    }

    public void Reset()
    {
        this.interval = 32768u;
        this.code = 0u;
        // One extra shift is allowed when the buffered byte is 255, matching the seven-bit byte
        // that follows it.
        this.counter = ((this.buffer == 255) ? ((ushort)13) : ((ushort)12));
        this.isFirstByte = true;
    }

    public void EncodeBit(BitContext context, bool bit)
    {
        uint qe = context.probability;
        bool mps = context.mps;
        // For example, with interval 32768 and a probability of 24576, the remainder 8192 is below
        // both, so a likely bit takes interval 24576 and one doubling gives 49152.
        this.interval -= qe;
        if (bit == mps)
        {
            // On this fast path a likely bit only adds qe to code and needs no renormalization or
            // context update.
            if (this.interval >= 32768u)
            {
                this.code += qe;
                return;
            }
            // When the remaining part is smaller than qe, the two sub-intervals swap, so the
            // likelier outcome always gets the larger one.
            if (this.interval < qe)
            {
                this.interval = qe;
            }
            else
            {
                this.code += qe;
            }
            context.NextMps();
        }
        else
        {
            if (this.interval < qe)
            {
                this.code += qe;
            }
            else
            {
                this.interval = qe;
            }
            context.mps ^= context.SwitchesMpsOnLps();
            context.NextLps();
        }
        // Doubles interval and code until interval is back at 32768 or above, the same loop as
        // Renormalize.
        do
        {
            this.interval <<= 1;
            this.code <<= 1;
            this.counter -= 1;
            if (this.counter == 0)
            {
                this.ByteOut();
            }
        }
        while (this.interval < 32768u);
    }

    public void EncodeBitAdaptive(BitContext context, bool bit)
    {
        // Produces the same output as EncodeBit with the branches reordered; testing bit 15 of
        // interval equals the 32768 comparison because interval stays below 65536.
        if (bit ^ context.mps)
        {
            this.interval -= context.probability;
            if (this.interval >= context.probability)
            {
                this.interval = context.probability;
            }
            else
            {
                this.code += context.probability;
            }
            if (context.SwitchesMpsOnLps())
            {
                context.mps = !context.mps;
            }
            context.NextLps();
            this.Renormalize();
        }
        else
        {
            this.interval -= context.probability;
            if ((this.interval & 32768u) != 0u)
            {
                this.code += context.probability;
                return;
            }
            if (this.interval >= context.probability)
            {
                this.code += context.probability;
            }
            else
            {
                this.interval = context.probability;
            }
            context.NextMps();
            this.Renormalize();
        }
    }

    private void Renormalize()
    {
        do
        {
            this.interval <<= 1;
            this.code <<= 1;
            this.counter -= 1;
            if (this.counter == 0)
            {
                this.ByteOut();
            }
        }
        while (this.interval < 32768u);
    }

    private void ByteOut()
    {
        bool stuffed = this.buffer == 255;
        // Bit 27 of code is a carry into the buffered byte; if that carry raises the byte to 255,
        // the carry bit is cleared and the next byte is stuffed.
        if (!stuffed && this.code >= 134217728u)
        {
            this.buffer += 1;
            if (this.buffer == 255)
            {
                stuffed = true;
                this.code &= 134217727u;
            }
        }
        // The first call only fills buffer, so the initial placeholder byte never reaches the
        // stream.
        if (this.isFirstByte)
        {
            this.isFirstByte = false;
        }
        else
        {
            this.BaseStream.WriteByte(this.buffer);
        }
        if (stuffed)
        {
            // After a 255 byte, only seven bits are taken, from bit 20 upward, so the top bit of
            // the next byte is left free for a carry.
            this.buffer = (byte)(this.code >> 20);
            this.code &= 1048575u;
            this.counter = 7;
            return;
        }
        this.buffer = (byte)(this.code >> 19);
        this.code &= 524287u;
        this.counter = 8;
    }

    public void Flush()
    {
        // Sets the low 16 bits of code where the interval allows, backing off by 32768 if that
        // would reach code plus interval, then pushes out two more bytes; a final 255 is not
        // written.
        uint limit = this.code + this.interval;
        this.code |= 65535u;
        if (this.code >= limit)
        {
            this.code -= 32768u;
        }
        this.code <<= this.counter;
        this.ByteOut();
        this.code <<= this.counter;
        this.ByteOut();
        if (this.buffer != 255)
        {
            this.BaseStream.WriteByte(this.buffer);
        }
    }

    public void EncodeDirectBits(BitContext context, uint value, int bitCount)
    {
        // Encodes bitCount bits of value from the most significant bit down, all through one
        // context; for value 5 and bitCount 3 the masks 4, 2 and 1 give bits 1, 0, 1.
        uint mask = 1u << bitCount;
        int i = 0;
        while (i < bitCount)
        {
            mask >>= 1;
            this.EncodeBit(context, (value & mask) != 0u);
            i++;
        }
    }
}
