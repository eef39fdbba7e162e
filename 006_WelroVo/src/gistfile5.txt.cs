/*
 * Splits a varint into a two-bit kind, a flag bit and a value taken from its remaining lower bits.
 */
using System.IO;

internal class MarkerHeader
{
    public static MarkerHeader Parse(Stream stream)
    {
        VarintCodec varint = VarintCodec.ReadVarint(stream);
        // Example: 7 bits holding 83 (1010011) give kind 2, flag set, value 3.
        return new MarkerHeader
        {
            Kind = (ViewMode)(varint.Value >> varint.BitCount - 2),
            HasFlag = (varint.Value >> varint.BitCount - 3 & 1L) == 1L,
            IsEnd = (varint.Value == 0L && varint.BitCount == 7),
            Value = (varint.Value & ~(7L << varint.BitCount - 3))
        };
    }

    public ViewMode Kind;

    public long Value;

    public bool IsEnd;

    public bool HasFlag;
}
