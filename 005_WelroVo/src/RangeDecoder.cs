internal class RangeDecoder
{
    private uint range; // range of current coding interval
    private uint code; // code register, new bytes enter at the low end
    private ushort bitCount; // bits left before the next byte is read
    private readonly System.IO.Stream[] streams; // byte streams of the block
    private int streamIndex; // the current stream to read from
    private System.IO.Stream stream; // current byte stream
    private bool lastWasFF; // previous byte read was 0xFF
    private bool rawMode; // bits are read without arithmetic coding
    private byte rawByte; // byte holding the raw bits
    private int rawBits; // raw bits left in rawByte

    private byte ReadNextByte()
    {
        return (byte)stream.ReadByte();
    }

    // steps back one byte so that a marker is read again
    private void StepBack()
    {
        // Only moves back when the position lies strictly inside the stream, so a marker at the
        // very start or a read past the end leaves the position unchanged.
        if (stream.Position > 0L && stream.Position < stream.Length)
        {
            stream.Position--;
        }
    }

    public RangeDecoder(Block block)
    {
        streams = block.e;
        streamIndex = -1;
        SwitchStream(false);
    }

    // initialization of the raw bit reader
    private void ResetRawBits()
    {
        rawBits = 0;
        lastWasFF = false;
    }

    // INITDEC procedure
    private void InitDecoder()
    {
        var first = ReadNextByte();
        code = (uint)first << 16;
        lastWasFF = first == 255;
        ByteIn();
        // With two bytes loaded, shifting by seven lines up the first coded bit and leaves
        // bitCount counting the bits still buffered.
        code <<= 7;
        bitCount -= 7;
        range = 32768u;
    }

    // BYTEIN procedure
    private void ByteIn()
    {
        byte next = ReadNextByte();
        if (lastWasFF)
        {
            // A byte above 0x8F after 0xFF is a marker, not data, so it is left for the next
            // reader and the decoder feeds 0xFF00 instead.
            if (next > 143)
            {
                StepBack();
                code += 65280u;
                bitCount = 8;
                return;
            }

            // After 0xFF only seven bits of the next byte carry data, hence the shift by nine
            // rather than eight.
            lastWasFF = false;
            code += (uint)next << 9;
            bitCount = 7;
            return;
        }

        lastWasFF = next == 255;
        code += (uint)next << 8;
        bitCount = 8;
    }

    // DECODE procedure
    public bool DecodeBit(ProbabilityModel model)
    {
        if (rawMode)
        {
            if (rawBits == 0)
            {
                rawByte = ReadNextByte();
                // A raw byte following 0xFF carries only seven bits, matching the stuffing rule
                // used in arithmetic mode.
                rawBits = lastWasFF ? 7 : 8;
                lastWasFF = rawByte == 255;
            }

            rawBits--;
            return (rawByte & 1 << rawBits) > 0;
        }

        range -= model.g;
        uint threshold = model.g << 16;
        // Code below the LPS size lies in the lower sub-interval, which is then swapped with the
        // upper one by the exchange routine.
        if (code < threshold)
        {
            bool lps = LpsExchange(model);
            Renormalize();
            return lps;
        }

        code -= threshold;
        // When range still has its top bit set, no renormalization or model update occurs and the
        // MPS is returned directly.
        if ((range & 32768u) != 0u)
        {
            return model.f;
        }

        bool mps = MpsExchange(model);
        Renormalize();
        return mps;
    }

    // decodes a value of the given number of bits, most significant first
    public int DecodeValue(ProbabilityModel model, int bits)
    {
        int value = 0;
        for (int n = 0; n < bits; n++)
        {
            value = value * 2 + (DecodeBit(model) ? 1 : 0);
        }

        return value;
    }

    // LPS_EXCHANGE procedure
    private bool LpsExchange(ProbabilityModel model)
    {
        bool decision;
        // When the LPS interval would be larger than what remains, the symbols swap roles and this
        // decision becomes the MPS.
        if (range < model.g)
        {
            range = model.g;
            decision = model.f;
            model.d();
            return decision;
        }

        range = model.g;
        decision = !model.f;
        if (model.b())
        {
            model.f = !model.f;
        }

        model.c();
        return decision;
    }

    // MPS_EXCHANGE procedure
    private bool MpsExchange(ProbabilityModel model)
    {
        bool decision;
        if (range < model.g)
        {
            decision = !model.f;
            if (model.b())
            {
                model.f = !model.f;
            }

            model.c();
            return decision;
        }

        decision = model.f;
        model.d();
        return decision;
    }

    // RENORMD procedure
    private void Renormalize()
    {
        // Shifts until range is back at or above 0x8000, loading a byte each time eight bits have
        // been consumed.
        do
        {
            if (bitCount == 0)
            {
                ByteIn();
            }

            range <<= 1;
            code <<= 1;
            bitCount--;
        }
        while ((range & 32768u) == 0u);
    }

    public override string ToString()
    {
        return code.ToString("X8") + "/" + range.ToString("X4") + "/" + bitCount;
    }

    // moves to the next stream of the block, either raw or arithmetic coded
    internal bool SwitchStream(bool raw)
    {
        // Advances before reading, so the first call from the constructor starts at index 0.
        stream = ++streamIndex < streams.Length ? streams[streamIndex] : null;
        if (stream == null)
        {
            return false;
        }

        stream.Position = 0L;
        rawMode = raw;
        if (raw)
        {
            ResetRawBits();
        }
        else
        {
            InitDecoder();
        }

        return true;
    }
}
