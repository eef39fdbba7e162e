/*
 * Sorts tile-component decoders into a coding order, ranks scored items, and reads and writes
 * big-endian variable-length integers in seven-bit groups. KeyComparer needs AssignRanks to run
 * first, because its first sort key is the Limit field that AssignRanks sets from the codec's
 * range tables. RankedItem sorts scored entries so the highest Score comes first. VarInt's writers
 * put a prefixed header, a level field with a flag bit, start, length and an optional extra value
 * ahead of a raw byte run.
 */
#pragma warning disable CS0108, CS0114, CS0162, CS0219, CS0414, CS0659, CS8618, CS8632, CS8763, CS8765, CS8767, CS8794, CS8981
/// <summary>
/// Sorts decoders by Limit first, then by five index fields in one of five precedence orders picked
/// by progressionOrder.
/// </summary>
internal class KeyComparer : System.Collections.Generic.IComparer<TileComponentDecoder>
{
    private readonly TileDataCodec codec;
    private readonly int progressionOrder;
    public KeyComparer(int order, TileDataCodec tileCodec)
    {
        this.progressionOrder = order;
        codec = tileCodec;
    }

    /// <summary>
    /// Each step returns Math.Sign of a field difference, so the result is always -1, 0 or 1.
    /// </summary>
    public int Compare(TileComponentDecoder x, TileComponentDecoder y)
    {
        if (x.Limit != y.Limit)
        {
            return System.Math.Sign(x.Limit - y.Limit);
        }

        if (x.Limit != int.MaxValue)
        {
            _ = codec.Bytes[x.Limit];
        }

        // Each case checks the same five fields in a different order of precedence. For example,
        // order 2 puts StartIndex first, then TileHeight, then TileWidth. A progressionOrder
        // outside 0 to 4 throws DicomException 525, but only for pairs whose Limits are equal.
        switch (progressionOrder)
        {
            case 0:
                if (x.ComponentIndex != y.ComponentIndex)
                    return System.Math.Sign(x.ComponentIndex - y.ComponentIndex);
                if (x.StartIndex != y.StartIndex)
                    return System.Math.Sign(x.StartIndex - y.StartIndex);
                if (x.CoderIndex != y.CoderIndex)
                    return System.Math.Sign(x.CoderIndex - y.CoderIndex);
                if (x.TileHeight != y.TileHeight)
                    return System.Math.Sign(x.TileHeight - y.TileHeight);
                return System.Math.Sign(x.TileWidth - y.TileWidth);
            case 1:
                if (x.StartIndex != y.StartIndex)
                    return System.Math.Sign(x.StartIndex - y.StartIndex);
                if (x.ComponentIndex != y.ComponentIndex)
                    return System.Math.Sign(x.ComponentIndex - y.ComponentIndex);
                if (x.CoderIndex != y.CoderIndex)
                    return System.Math.Sign(x.CoderIndex - y.CoderIndex);
                if (x.TileHeight != y.TileHeight)
                    return System.Math.Sign(x.TileHeight - y.TileHeight);
                return System.Math.Sign(x.TileWidth - y.TileWidth);
            case 2:
                if (x.StartIndex != y.StartIndex)
                    return System.Math.Sign(x.StartIndex - y.StartIndex);
                if (x.TileHeight != y.TileHeight)
                    return System.Math.Sign(x.TileHeight - y.TileHeight);
                if (x.TileWidth != y.TileWidth)
                    return System.Math.Sign(x.TileWidth - y.TileWidth);
                if (x.CoderIndex != y.CoderIndex)
                    return System.Math.Sign(x.CoderIndex - y.CoderIndex);
                return System.Math.Sign(x.ComponentIndex - y.ComponentIndex);
            case 3:
                if (x.TileHeight != y.TileHeight)
                    return System.Math.Sign(x.TileHeight - y.TileHeight);
                if (x.TileWidth != y.TileWidth)
                    return System.Math.Sign(x.TileWidth - y.TileWidth);
                if (x.CoderIndex != y.CoderIndex)
                    return System.Math.Sign(x.CoderIndex - y.CoderIndex);
                if (x.StartIndex != y.StartIndex)
                    return System.Math.Sign(x.StartIndex - y.StartIndex);
                return System.Math.Sign(x.ComponentIndex - y.ComponentIndex);
            case 4:
                if (x.CoderIndex != y.CoderIndex)
                    return System.Math.Sign(x.CoderIndex - y.CoderIndex);
                if (x.TileHeight != y.TileHeight)
                    return System.Math.Sign(x.TileHeight - y.TileHeight);
                if (x.TileWidth != y.TileWidth)
                    return System.Math.Sign(x.TileWidth - y.TileWidth);
                if (x.StartIndex != y.StartIndex)
                    return System.Math.Sign(x.StartIndex - y.StartIndex);
                return System.Math.Sign(x.ComponentIndex - y.ComponentIndex);
            default:
                throw new WelroVo.DicomException(525);
        }
    }

    /// <summary>
    /// Sets each item's Limit to the lowest codec entry whose ranges contain it. Items that match
    /// no entry keep their earlier Limit, and a null codec leaves every item unchanged.
    /// </summary>
    public void AssignRanks(System.Collections.Generic.IEnumerable<TileComponentDecoder> items)
    {
        if (codec == null)
        {
            return;
        }

        // The loop walks the entries from last to first, so a lower index overwrites a higher one.
        // If entries 1 and 3 both match an item, it ends with Limit 1. The items are enumerated
        // once per entry, so the sequence must allow repeated enumeration.
        for (int index = codec.Bytes.Length - 1; index >= 0; index--)
        {
            foreach (TileComponentDecoder current in items)
            {
                // ComponentIndex must be below the entry's Offsets bound. Tile.Level must lie in
                // the half-open range from Marks to Extras, and Tile.Component in the half-open
                // range from Attributes to Tiles.
                if (current.ComponentIndex < codec.Offsets[index]
                    && current.Tile.Level >= codec.Marks[index]
                    && current.Tile.Level < codec.Extras[index]
                    && current.Tile.Component >= codec.Attributes[index]
                    && current.Tile.Component < codec.Tiles[index])
                {
                    current.Limit = index;
                }
            }
        }
    }
}
/// <summary>
/// Holds a decoder together with its score, pass count and group. Index starts at -1 until
/// something assigns it.
/// </summary>
internal class RankedItem : System.IComparable<RankedItem>
{
    public RegionSlice Position;
    public double Weight;
    public double Score;
    public int Index = -1;
    public int Passes;
    public TileComponentDecoder Item;
    public int Group;
    /// <summary>
    /// Sorts by descending Score and breaks ties with fewer Passes first. With Scores of 2.0 (this)
    /// and 1.5 (other), Sign(1.5 - 2.0) is -1, so this sorts first. A NaN difference makes
    /// Math.Sign throw ArithmeticException.
    /// </summary>
    public int CompareTo(RankedItem other)
    {
        if (other.Score == this.Score)
        {
            return System.Math.Sign(this.Passes - other.Passes);
        }
        return System.Math.Sign(other.Score - this.Score);
    }

    public override string ToString()
    {
        return "DR=" + this.Score.ToString() + " passes=" + this.Passes.ToString();
    }
}
internal class VarInt
{
    public int BitCount;
    public long Value;
    /// <summary>
    /// Each byte adds its low seven bits below the bits read so far and continues while the top bit
    /// is set. For the bytes 0x82 0x2C, the value becomes 2 and then 2*128+44 = 300, with BitCount
    /// 14. A stream that ends mid-number throws EndOfStreamException.
    /// </summary>
    public static VarInt ReadVarint(System.IO.Stream stream)
    {
        VarInt result = new VarInt();
        result.BitCount = 0;
        long current;
        do
        {
            current = stream.ReadByte();
            if (current < 0)
            {
                throw new System.IO.EndOfStreamException();
            }
            result.Value = (result.Value << 7) + (current & 127L);
            result.BitCount += 7;
        }
        while ((current & 128L) != 0L);
        return result;
    }

    /// <summary>
    /// Writes the whole buffer as one segment with header value 0, the last flag set, start 0 and
    /// no extra value.
    /// </summary>
    internal static void WriteSegment(System.IO.MemoryStream stream, Level2 level, System.IO.MemoryStream data)
    {
        int length;
        length = (int) data.Length;
        VarInt.WriteFields(stream, level, 0, true, 0, length, data.ToArray(), 0, null);
    }

    /// <summary>
    /// Writes the fields in this order: header, level field, a constant zero, start, length, the
    /// optional extra, then length raw bytes from data at offset.
    /// </summary>
    public static void WriteFields(System.IO.Stream stream, Level2 level, int headerValue, bool lastInBin, int start, int length, byte[] data, int offset, System.Nullable<int> extra)
    {
        bool hasExtra = extra.HasValue;
        VarInt.WriteHeader(stream, lastInBin, headerValue);
        // The low bit tells a reader whether an extra varint follows the length.
        VarInt.WriteVarint(stream, (int) level * 2 + (hasExtra ? 1 : 0));
        VarInt.WriteVarint(stream, 0);
        VarInt.WriteVarint(stream, start);
        VarInt.WriteVarint(stream, length);
        if (hasExtra)
        {
            VarInt.WriteVarint(stream, extra.Value);
        }
        stream.Write(data, offset, length);
    }

    /// <summary>
    /// Splits the value into seven-bit groups, most significant first, and sets the top bit on
    /// every byte except the last. With bits = 9, as for 300, shift starts at 7, so the output is
    /// 0x82 then 0x2C.
    /// </summary>
    public static void WriteVarint(System.IO.Stream stream, long value)
    {
        int bits = DicomHelpers.Log2Long(value) + 1;
        int shift = ((bits + 6) / 7 - 1) * 7;
        while (bits > 7)
        {
            stream.WriteByte((byte) (128L | value >> shift & 127L));
            bits -= 7;
            shift -= 7;
        }
        stream.WriteByte((byte) (value >> shift & 127L));
    }

    public static void WriteHeader(System.IO.Stream stream, bool lastInBin, long value)
    {
        // The shift puts a three-bit prefix at the top of the smallest whole number of seven-bit
        // groups that holds both the value's bits and the prefix.
        int shift = (DicomHelpers.Log2Long(value) + 10) / 7 * 7 - 3;
        // Addition binds tighter than the shift, so the prefix is 6 or 7 moved up as a whole. With
        // shift 4 and value 1, the result is 1 + 96 = 97, which WriteVarint emits as the single
        // byte 0x61.
        value += 6 + (lastInBin ? 1 : 0) << shift;
        VarInt.WriteVarint(stream, value);
    }
}
