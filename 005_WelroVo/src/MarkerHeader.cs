/*
 * Reads one variable-length code from a stream and splits it into marker fields.
 */
using System.IO;

internal class MarkerHeader
{
    public MarkerKind Kind;
    public long Value;
    public bool IsEnd;
    public bool HasExtension;

    public static MarkerHeader Read(Stream s)
    {
        var code = VarIntCodec.c(s);
        // For example, a 7-bit code 1010101 gives kind 2 from its top two bits, extension set from
        // the third bit, and value 5 after those three bits are cleared.
        return new MarkerHeader
        {
            Kind = (MarkerKind)(int)(code.Value >> code.BitCount - 2),
            HasExtension = (code.Value >> code.BitCount - 3 & 1) == 1,
            IsEnd = code.Value == 0L && code.BitCount == 7,
            Value = code.Value & ~(7 << code.BitCount - 3)
        };
    }
}
