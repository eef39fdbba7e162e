/*
 * Decodes bits from a series of byte segments taken from a tile band, either with an adaptive
 * arithmetic decoder that uses per-context probability state or as raw bits. The constructor opens
 * the first segment, AdvanceStream switches segment and mode, and DecodeBit reads from the current
 * segment. counter is the number of bits left before ByteIn must load another byte, and
 * previous_ff carries the 0xff stuffing state from one byte to the next.
 */
using System.IO;

internal class RangeDecoder
{
    /// <summary>
    /// range is the interval width, held at or above 0x8000 after each decision, and the upper 16
    /// bits of code line up with it.
    /// </summary>
    uint range, code;
    ushort counter;
    readonly Stream[] streams;
    int current_stream;
    Stream stream;
    bool previous_ff, raw_mode;
    byte keep_byte;
    int raw_bits;

    #region Public members

    public RangeDecoder(TileBand band)
    {
        streams = band.Buffers;
        // Starts at -1 so that the pre-increment in AdvanceStream selects index 0.
        current_stream = -1;
        AdvanceStream(false);
    }

    /// <summary>
    /// Decodes one bit, either raw or with the given context
    /// </summary>
    public bool DecodeBit(BitContext context)
    {
        if (raw_mode)
        {
            if (raw_bits == 0)
            {
                keep_byte = ReadByte();
                // After a 0xff byte only seven bits are taken, so the top bit of the next byte is
                // skipped.
                raw_bits = previous_ff ? 7 : 8;
                previous_ff = keep_byte == 0xff;
            }
            raw_bits--;
            return (keep_byte & (1 << raw_bits)) > 0;
        }

        range -= context.Qe;
        // Qe is shifted left by 16 so it lines up with the bits of code that correspond to range.
        uint threshold = context.Qe << 16;
        if (code < threshold)
        {
            bool lps = LpsExchange(context);
            Renormalize();
            return lps;
        }

        code -= threshold;
        // While bit 15 of range is still set, no renormalization is needed and the context is left
        // unchanged.
        if ((range & 0x8000) != 0)
            return context.Mps;

        bool mps = MpsExchange(context);
        Renormalize();
        return mps;
    }

    /// <summary>
    /// Decodes a value of the given number of bits, most significant bit first
    /// </summary>
    public int DecodeBitTree(BitContext context, int bits)
    {
        int result = 0;
        for (int i = 0; i < bits; i++)
        {
            result = result * 2 + (DecodeBit(context) ? 1 : 0);
        }
        return result;
    }

    /// <summary>
    /// Moves to the next segment; returns false if there is none
    /// </summary>
    internal bool AdvanceStream(bool rawMode)
    {
        // Returns false only when the next entry is null, so a null entry must follow the last
        // segment.
        this.stream = this.streams[++this.current_stream];
        if (this.stream == null)
            return false;
        this.stream.Position = 0L;
        this.raw_mode = rawMode;
        if (rawMode)
            this.ResetRaw();
        else
            this.InitDecoder();
        return true;
    }

    public override string ToString()
    {
        return this.code.ToString("X8") + "/" + this.range.ToString("X4") + "/" + this.counter.ToString();
    }

    #endregion Public members

    private byte ReadByte()
    {
        return (byte)stream.ReadByte();
    }

    private void StepBack()
    {
        if (stream.Position > 0 && stream.Position < stream.Length)
            stream.Position--;
    }

    private void ResetRaw()
    {
        raw_bits = 0;
        previous_ff = false;
    }

    private void InitDecoder()
    {
        byte b = ReadByte();
        code = (uint)b << 16;
        previous_ff = b == 0xff;
        ByteIn();
        // Two bytes are now loaded, and the extra shift of 7 aligns them with range, leaving
        // counter at 1, or 0 after a stuffed byte.
        code <<= 7;
        counter -= 7;
        range = 0x8000;
    }

    private void ByteIn()
    {
        byte b = ReadByte();
        if (previous_ff)
        {
            // A byte above 0x8f after 0xff is a marker: it is left unread, and 1 bits are fed in
            // from then on, because previous_ff stays set.
            if (b > 0x8f)
            {
                // marker found
                StepBack();
                code += 0xff00;
                counter = 8;
            }
            else
            {
                previous_ff = false;
                // A stuffed byte carries only seven bits, so it is shifted by 9 instead of 8.
                code += (uint)b << 9;
                counter = 7;
            }
        }
        else
        {
            previous_ff = b == 0xff;
            code += (uint)b << 8;
            counter = 8;
        }
    }

    private bool LpsExchange(BitContext context)
    {
        bool result;
        // When the LPS interval Qe is larger than the interval left for the MPS, the two symbols
        // swap, so this branch returns the MPS.
        if (range < context.Qe)
        {
            range = context.Qe;
            result = context.Mps;
            context.NextMps();
        }
        else
        {
            range = context.Qe;
            result = !context.Mps;
            if (context.SwitchesMps())
                context.Mps = !context.Mps;
            context.NextLps();
        }
        return result;
    }

    private bool MpsExchange(BitContext context)
    {
        bool result;
        if (range < context.Qe)
        {
            result = !context.Mps;
            if (context.SwitchesMps())
                context.Mps = !context.Mps;
            context.NextLps();
        }
        else
        {
            result = context.Mps;
            context.NextMps();
        }
        return result;
    }

    /// <summary>
    /// normalize interval
    /// </summary>
    private void Renormalize()
    {
        do
        {
            if (counter == 0)
                ByteIn();
            range <<= 1;
            code <<= 1;
            counter--;
        }
        while ((range & 0x8000) == 0);
    }
}
