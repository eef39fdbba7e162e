/*
 * Decodes bits from a chain of segment streams taken from a ResolutionBlock, either through an
 * arithmetic decoder built on the interval and code registers or as raw bits read straight from
 * the bytes. The constructor opens the first segment in arithmetic mode, and AdvanceStream moves
 * to the next segment and chooses its mode. In arithmetic mode, ByteIn feeds bytes into code,
 * counter tracks how many loaded bits remain, and Renormalize doubles both registers until
 * interval's top bit (32768) is set again. afterFF carries the 0xFF handling across bytes in both
 * modes.
 */
using System.IO;
using WelroVo;

/// <summary>
/// Binary arithmetic decoder reading a sequence of coded segments
/// </summary>
internal class ArithmeticDecoder
{
    private uint interval;
    private uint code;
    private ushort counter;
    private readonly Stream[] streams;
    private int streamIndex;
    private Stream current;
    private bool afterFF;
    private bool rawMode;
    private byte rawByte;
    private int rawBits;

    private byte ReadByte()
    {
        return (byte)current.ReadByte();
    }

    private void StepBack()
    {
        // Moves back only while inside the stream, so a position of 0 or the end position is left
        // unchanged.
        if (current.Position > 0 && current.Position < current.Length)
            current.Position--;
    }

    public ArithmeticDecoder(ResolutionBlock A_0)
    {
        streams = A_0.Streams;
        // Starting at -1 makes the first AdvanceStream call land on index 0.
        streamIndex = -1;
        AdvanceStream(false);
    }

    private void ResetRaw()
    {
        rawBits = 0;
        afterFF = false;
    }

    /// <summary>
    /// Initialises the decoder registers from the start of the current segment
    /// </summary>
    private void InitDecoder()
    {
        byte num = ReadByte();
        // The first byte sits at bits 16..23 and ByteIn adds the next one below it. Reducing
        // counter by 7 then leaves 1 bit in reserve after a normal byte (8-7), or 0 after a byte
        // following 0xFF (7-7).
        code = (uint)num << 16;
        afterFF = num == byte.MaxValue;
        ByteIn();
        code <<= 7;
        counter -= 7;
        interval = 32768U;
    }

    /// <summary>
    /// Reads the next byte into the code register, handling stuffed bytes and markers
    /// </summary>
    private void ByteIn()
    {
        byte next = ReadByte();
        if (!afterFF)
        {
            afterFF = next == byte.MaxValue;
            code += (uint)next << 8;
            counter = 8;
            return;
        }

        afterFF = false;
        // After 0xFF, a byte up to 143 is data worth only 7 bits, so it is shifted one place
        // higher. A larger byte is not consumed: StepBack un-reads it and 0xFF00 is added in its
        // place.
        if (next <= 143)
        {
            code += (uint)next << 9;
            counter = 7;
            return;
        }

        StepBack();
        code += 65280U;
        counter = 8;
    }

    /// <summary>
    /// Decodes a single bit with the given context
    /// </summary>
    /// <param name="A_0"></param>
    /// <returns></returns>
    public bool DecodeBit(BitContext A_0)
    {
        if (rawMode)
        {
            // A fresh byte yields 8 bits, or 7 when the previous byte was 0xFF. Bits come out most
            // significant first, so with rawBits 8 the first bit returned is bit 7.
            if (rawBits == 0)
            {
                rawByte = ReadByte();
                rawBits = afterFF ? 7 : 8;
                afterFF = rawByte == byte.MaxValue;
            }
            rawBits--;
            return (rawByte & 1 << rawBits) > 0;
        }

        // The interval shrinks by A_0.g, and code is compared with A_0.g moved into the code
        // register's upper half to choose the branch.
        interval -= A_0.g;
        uint scaled = A_0.g << 16;
        if (code < scaled)
        {
            bool lps = LpsExchange(A_0);
            Renormalize();
            return lps;
        }

        code -= scaled;
        // While interval keeps its top bit, no renormalisation is needed and A_0.f is returned
        // with the context untouched.
        if ((interval & 32768U) != 0)
            return A_0.f;

        bool mps = MpsExchange(A_0);
        Renormalize();
        return mps;
    }

    public int DecodeBits(BitContext A_0, int A_1)
    {
        int num = 0;
        // Bits are assembled most significant first, so decoding 1, 0, 1 gives 5.
        for (int num3 = 0; num3 < A_1; num3++)
            num = num * 2 + (DecodeBit(A_0) ? 1 : 0);
        return num;
    }

    private bool LpsExchange(BitContext A_0)
    {
        bool result;
        // This is the reverse of MpsExchange's test. When the reduced interval is below A_0.g, the
        // branch returns A_0.f and calls d(); otherwise it returns the opposite value and calls
        // c().
        if (interval < A_0.g)
        {
            interval = A_0.g;
            result = A_0.f;
            A_0.d();
            return result;
        }

        interval = A_0.g;
        result = !A_0.f;
        if (A_0.b())
            A_0.f = !A_0.f;
        A_0.c();
        return result;
    }

    private bool MpsExchange(BitContext A_0)
    {
        bool result;
        if (interval >= A_0.g)
        {
            result = A_0.f;
            A_0.d();
            return result;
        }

        result = !A_0.f;
        if (A_0.b())
            A_0.f = !A_0.f;
        A_0.c();
        return result;
    }

    private void Renormalize()
    {
        do
        {
            // A new byte is read only once counter hits zero, so each shift consumes a bit that is
            // already loaded.
            if (counter == 0)
                ByteIn();
            interval <<= 1;
            code <<= 1;
            counter--;
        }
        while ((interval & 32768U) == 0);
    }

    public override string ToString()
    {
        return code.ToString("X8") + "/" + interval.ToString("X4") + "/" + counter;
    }

    /// <summary>
    /// Moves to the next coded segment, either in raw or in arithmetic mode
    /// </summary>
    internal bool AdvanceStream(bool A_0)
    {
        streamIndex++;
        current = streams[streamIndex];
        // A null entry ends the chain: false is returned and current is left null.
        if (current == null)
            return false;
        // Rewinds so each segment is decoded from its first byte.
        current.Position = 0;

        rawMode = A_0;
        if (!A_0)
            InitDecoder();
        else
            ResetRaw();
        return true;
    }
}
