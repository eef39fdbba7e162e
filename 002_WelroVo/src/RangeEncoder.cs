/// <summary>
/// Encodes binary decisions into a byte stream using a 16-bit interval register and a code
/// register, in the manner of a binary arithmetic coder. Each decision narrows the interval using
/// the value and flag held in a BitState and updates that state through its b, c or d calls. When
/// the interval falls below 0x8000, both registers are doubled, and EmitByte moves bytes out
/// whenever bitsLeft reaches zero. Call Reset (the constructor does) before encoding and Flush once
/// at the end.
/// </summary>
class RangeEncoder
{
    private uint interval;
    private uint code;
    private byte pendingByte;
    private ushort bitsLeft;
    private bool isFirstByte;
    public System.IO.Stream Output;
    public RangeEncoder(System.IO.Stream output)
    {
        Output = output;
        Reset();
    }

    public void Reset()
    {
        interval = 32768u;
        code = 0u;
        // On a fresh encoder pendingByte is still 0, so the counter starts at 12; it is 13 only
        // when the byte left from an earlier run was 0xFF.
        bitsLeft = (ushort)(pendingByte != byte.MaxValue ? 12 : 13);
        isFirstByte = true;
    }

    public void EncodeBit(BitState state, bool bit)
    {
        uint probability = state.g;
        bool likely = state.f;
        interval -= probability;
        // A decision against state.f takes the smaller share: if the remaining interval is at
        // least state.g it becomes state.g, otherwise code skips past state.g, and renormalization
        // always follows.
        if (bit != likely)
        {
            if (interval >= probability)
                interval = probability;
            else
                code += probability;
            state.f ^= state.b();
            state.c();
            do
            {
                interval <<= 1;
                code <<= 1;
                bitsLeft--;
                if (bitsLeft == 0)
                    EmitByte();
            }
            while (interval < 32768u);
            return;
        }
        // A matching decision with the interval still at or above 0x8000 only moves code past
        // state.g, with no shift and no state update.
        if (interval > 32767u)
        {
            code += probability;
            return;
        }
        if (interval >= probability)
            code += probability;
        else
            interval = probability;
        state.d();
        do
        {
            interval <<= 1;
            code <<= 1;
            bitsLeft--;
            if (bitsLeft == 0)
                EmitByte();
        }
        while (interval < 32768u);
    }

    public void EncodeBitAdaptive(BitState state, bool bit)
    {
        if (bit ^ state.f)
        {
            interval -= state.g;
            if (interval >= state.g)
                interval = state.g;
            else
                code += state.g;
            if (state.b())
                state.f = !state.f;
            state.c();
            Renormalize();
            return;
        }
        interval -= state.g;
        // Bit 15 set means interval is at least 0x8000, the same test EncodeBit makes, since the
        // interval stays below 0x10000.
        if ((interval & 32768u) != 0u)
        {
            code += state.g;
            return;
        }
        if (interval >= state.g)
            code += state.g;
        else
            interval = state.g;
        state.d();
        Renormalize();
    }

    private void Renormalize()
    {
        do
        {
            interval <<= 1;
            code <<= 1;
            bitsLeft--;
            if (bitsLeft == 0)
                EmitByte();
        }
        while (interval < 32768u);
    }

    private void EmitByte()
    {
        bool stuffed = pendingByte == byte.MaxValue;
        // Bit 27 of code is a carry into the held byte; if the carry turns that byte into 0xFF,
        // the bit is cleared so it cannot carry again.
        if (!stuffed && code >= 134217728u)
        {
            pendingByte++;
            if (pendingByte == byte.MaxValue)
            {
                stuffed = true;
                code &= 134217727u;
            }
        }
        // The first call only primes pendingByte; a byte is written only once another one is ready
        // to follow it.
        if (isFirstByte)
            isFirstByte = false;
        else
            Output.WriteByte(pendingByte);
        // After a 0xFF, the byte is taken from code >> 20 and the counter is reloaded with 7
        // instead of 8, so one fewer bit is shifted in before the next byte.
        if (stuffed)
        {
            pendingByte = (byte)(code >> 20);
            code &= 1048575u;
            bitsLeft = 7;
        }
        else
        {
            pendingByte = (byte)(code >> 19);
            code &= 524287u;
            bitsLeft = 8;
        }
    }

    public void Flush()
    {
        // Setting the low 16 bits picks a value near the top of [code, code+interval); if it
        // reaches that bound, 0x8000 is removed. Two shift-and-emit rounds then push out the rest,
        // and a final 0xFF is not written.
        uint limit = code + interval;
        code |= 65535u;
        if (code >= limit)
            code -= 32768u;
        code <<= bitsLeft;
        EmitByte();
        code <<= bitsLeft;
        EmitByte();
        if (pendingByte != byte.MaxValue)
            Output.WriteByte(pendingByte);
    }

    public void EncodeBits(BitState state, uint value, int count)
    {
        // Sends the lowest count bits of value, most significant first, all with one state; for
        // example, value 5 with count 3 gives masks 4, 2, 1 and bits 1, 0, 1.
        uint mask = 1u << count;
        for (int index = 0; index < count; index++)
        {
            mask >>= 1;
            EncodeBit(state, (value & mask) != 0u);
        }
    }
}
