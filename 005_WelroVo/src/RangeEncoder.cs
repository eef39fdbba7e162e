/// <summary>
/// Codes binary decisions into BaseStream with an adaptive binary arithmetic coder, keeping the
/// current interval in range and code. Each EncodeBit or EncodeBitTail call compares the bit with
/// model.f, narrows the interval by model.g and calls the model's update members. Renormalize then
/// doubles range and code until range is at least 0x8000, and it calls ByteOut each time bitCount
/// reaches zero. ByteOut carries overflow into the pending outByte before writing it. Flush must be
/// called last to emit the remaining bits.
/// </summary>
internal class RangeEncoder
{
    private uint range; // range of current coding interval
    private uint code; // code register
    private byte outByte; // byte waiting for output
    private ushort bitCount; // bits left before the next byte is output
    private bool skipFirstByte; // no byte has been output yet
    public System.IO.Stream BaseStream; // byte stream

    public RangeEncoder(System.IO.Stream stream)
    {
        BaseStream = stream;
        Reset();
    }

    // INITENC procedure
    public void Reset()
    {
        range = 32768u;
        code = 0u;
        // After a 0xFF byte the next byte carries only 7 bits, so one more shift is counted; on
        // first use outByte is 0, giving 12.
        bitCount = (ushort)(outByte == 255 ? 13 : 12);
        skipFirstByte = true;
    }

    // ENCODE procedure
    public void EncodeBit(ProbabilityModel model, bool bit)
    {
        uint qe = model.g;
        bool mps = model.f;
        range -= qe;
        // When range has dropped below qe, the two subintervals are swapped so the larger part
        // still codes the more likely outcome.
        if (bit != mps)
        {
            if (range < qe)
            {
                code += qe;
            }
            else
            {
                range = qe;
            }

            // XOR with b() flips f only when b returns true.
            model.f ^= model.b();
            model.c();
            Renormalize();
            return;
        }

        // The top bit is still set, so no renormalization or model update is needed.
        if ((range & 32768u) != 0u)
        {
            code += qe;
            return;
        }

        if (range < qe)
        {
            range = qe;
        }
        else
        {
            code += qe;
        }

        model.d();
        Renormalize();
    }

    // ENCODE procedure
    public void EncodeBitTail(ProbabilityModel model, bool bit)
    {
        // The same steps as EncodeBit, with the branch for a bit equal to model.f tested first.
        if (bit == model.f)
        {
            range -= model.g;
            if ((range & 32768u) != 0u)
            {
                code += model.g;
                return;
            }

            if (range < model.g)
            {
                range = model.g;
            }
            else
            {
                code += model.g;
            }

            model.d();
            Renormalize();
            return;
        }

        range -= model.g;
        if (range < model.g)
        {
            code += model.g;
        }
        else
        {
            range = model.g;
        }

        if (model.b())
        {
            model.f = !model.f;
        }

        model.c();
        Renormalize();
    }

    // RENORME procedure
    private void Renormalize()
    {
        do
        {
            range <<= 1;
            code <<= 1;
            bitCount--;
            if (bitCount == 0)
            {
                ByteOut();
            }
        }
        while (range < 32768u);
    }

    // BYTEOUT procedure
    private void ByteOut()
    {
        bool wasFF = outByte == 255;
        // Bit 27 of code is a carry into the byte still waiting; a pending 0xFF never takes one.
        if (!wasFF && code >= 134217728u)
        {
            outByte++;
            if (outByte == 255)
            {
                wasFF = true;
                code &= 134217727u;
            }
        }

        // The first ByteOut after Reset only fills outByte, because nothing has been coded yet.
        if (skipFirstByte)
        {
            skipFirstByte = false;
        }
        else
        {
            BaseStream.WriteByte(outByte);
        }

        if (wasFF)
        {
            // After 0xFF only 7 bits follow, so the byte is taken one bit higher and a carry
            // cannot pass through the 0xFF.
            outByte = (byte)(code >> 20);
            code &= 1048575u;
            bitCount = 7;
            return;
        }

        outByte = (byte)(code >> 19);
        code &= 524287u;
        bitCount = 8;
    }

    // FLUSH procedure
    public void Flush()
    {
        // Setting the low 16 bits ends the code as late as possible while keeping it below code +
        // range, which needs fewer bits to finish.
        uint limit = code + range;
        code |= 65535u;
        if (code >= limit)
        {
            code -= 32768u;
        }

        code <<= bitCount;
        ByteOut();
        code <<= bitCount;
        ByteOut();
        // A final 0xFF is left out.
        if (outByte != 255)
        {
            BaseStream.WriteByte(outByte);
        }
    }

    // encodes a value of the given number of bits, most significant first
    public void EncodeValue(ProbabilityModel model, uint value, int bits)
    {
        // The mask starts one bit above the top bit. For example, with bits = 3 and value = 5 the
        // masks are 4, 2, 1 and the bits written are 1, 0, 1.
        uint mask = 1u << bits;
        for (var n = 0; n < bits; n++)
        {
            mask >>= 1;
            EncodeBit(model, (value & mask) != 0u);
        }
    }
}
