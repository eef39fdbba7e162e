/// <summary>
/// Builds and shares Huffman decoding tables in which each symbol also gives the number of extra
/// bits that follow its code. Intern checks the code counts, then passes the new table to the
/// cache. If the cache returns null, Intern builds that table's canonical codes, its 65536-entry
/// lookup arrays indexed by the next 16 input bits and, unless DisableLookup is set, a FastLookup
/// of sign-extended values; otherwise it returns the cache's table. The static arrays hold shared
/// per-bit-count constants for that sign extension. BuildCodeLengths turns symbol frequencies into
/// the same counts-and-values form, with codes limited to 16 bits.
/// </summary>
internal class HuffmanTable : TimedItem, System.IComparable<HuffmanTable> {
    /// <summary>
    /// Indexed by bit count s from 1 to 15, this holds 2^(s-1), the smallest extra-bits value that
    /// stays positive; smaller values get CodeOffsets[s] added.
    /// </summary>
    public static ushort[] CodeBases;
    /// <summary>
    /// Adding this 16-bit value makes a small extra-bits value negative: for s = 3 it is 65529, so
    /// value 2 becomes 65531, which is -5 as a signed 16-bit value.
    /// </summary>
    public static ushort[] CodeOffsets;
    public static ushort[] ValueMasks;
    public static ushort[] CodeMasks;
    public static byte[] ExpandBuffer;
    private static readonly WeakCache2<HuffmanTable> Cache;
    public readonly bool DisableLookup;
    /// <summary>
    /// Index 0 is unused; entries 1 to 16 count the codes of each length.
    /// </summary>
    public byte[] CodeLengthCounts;
    public byte[] LookupSymbols;
    public byte[] LookupTotalBits;
    public byte[] LookupBitLengths;
    public byte[] LookupSymbolAlt;
    internal ushort[] Codes;
    internal byte[] CodeLengths;
    private ushort[] SortedCodes;
    /// <summary>
    /// The largest code length plus the symbol's value taken as its extra-bit count, over all
    /// symbols that have a code.
    /// </summary>
    public int MaxCodeLength;
    /// <summary>
    /// Indexed by the next 16 input bits, this holds the decoded, sign-extended value where the
    /// code and its extra bits fit in those bits, and 0 otherwise.
    /// </summary>
    public ushort[] FastLookup;
    public byte[] SymbolValues;

    static HuffmanTable()
    {
        CodeBases = DicomHelpers.CreateUShortArray(17L);
        CodeOffsets = DicomHelpers.CreateUShortArray(17L);
        ValueMasks = DicomHelpers.CreateUShortArray(17L);
        CodeMasks = DicomHelpers.CreateUShortArray(17L);
        Cache = new WeakCache2<HuffmanTable>(10);
        ExpandBuffer = DicomHelpers.CreateByteArray(65536L);
        // Sets entry i and entry 65536 - i to the bit count of i for i from 1 to 32767, so a
        // 16-bit value and its negation map to the same count: 5 and 65531 both give 3. Entry 0
        // stays 0.
        int index = 1;
        int limit = 2;
        byte bits = 1;
        byte next;
        while (bits < 16)
        {
            while (index < limit)
            {
                ExpandBuffer[65536 - index] = bits;
                ExpandBuffer[index++] = bits;
            }

            limit *= 2;
            bits = (byte)(bits + 1);
        }
        // 32768 equals its own negation, so the loop never reaches it.
        ExpandBuffer[32768] = 16;
        for (byte size = 1;; size = next)
        {
            CodeBases[size] = (ushort)(1 << size - 1);
            CodeOffsets[size] = (ushort)((-1 << size) + 1);
            CodeMasks[size] = (ushort)((1 << size) - 1);
            ValueMasks[size] = (ushort)((1 << size) - 1);
            next = (byte)(size + 1);
            if (next >= 16)
                break;
        }
        // Bit count 16 carries no extra bits: mask 0 gives value 0, which is below base 1, so
        // adding 32768 yields 32768.
        CodeBases[16] = 1;
        CodeOffsets[16] = 32768;
        CodeMasks[16] = 65535;
        ValueMasks[16] = 0;
    }

    private HuffmanTable(byte[] codeLengthCounts, byte[] symbolValues, bool disableLookup)
    {
        SymbolValues = symbolValues;
        CodeLengthCounts = codeLengthCounts;
        DisableLookup = disableLookup;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override int GetWeight()
    {
        return 196608;
    }

    /// <summary>
    /// Works as an equality test, returning 0 only when DisableLookup, the counts for lengths 1 to
    /// 16 and every symbol value match, and 1 otherwise, never a negative value.
    /// </summary>
    public int CompareTo(HuffmanTable other)
    {
        if (other.DisableLookup != DisableLookup)
        {
            return 1;
        }

        if (other.SymbolValues.Length != SymbolValues.Length)
        {
            return 1;
        }

        for (int length = 1; length < 17; length++)
        {
            if (other.CodeLengthCounts[length] != CodeLengthCounts[length])
            {
                return 1;
            }
        }

        for (int index = 0; index < other.SymbolValues.Length; index++)
        {
            if (other.SymbolValues[index] != SymbolValues[index])
            {
                return 1;
            }
        }

        return 0;
    }

    /// <summary>
    /// More than 256 codes, or more codes than symbol values, throws DicomException 201 before the
    /// cache is touched.
    /// </summary>
    internal static HuffmanTable Intern(byte[] codeLengthCounts, byte[] symbolValues, bool disableLookup)
    {
        HuffmanTable table = new HuffmanTable(codeLengthCounts, symbolValues, disableLookup);
        int symbolCount = table.CountSymbols();
        if (symbolCount > 256 || symbolCount > symbolValues.Length)
        {
            throw new WelroVo.DicomException(201);
        }

        // On null the new table is kept, its tables are built and RemoveItem is called with it; a
        // non-null result is returned unchanged and nothing is built.
        HuffmanTable result = Cache.SetSyncLock(table);
        if (result == null)
        {
            result = table;
            result.BuildLookupTables();
            Cache.RemoveItem(result);
        }

        return result;
    }

    internal int CountSymbols()
    {
        int total = 0;
        for (int length = 1; length <= 16; length++)
        {
            total += CodeLengthCounts[length];
        }

        return total;
    }

    /// <summary>
    /// Maps each symbol value to its code length in a 17-entry array, so symbol values must be 16
    /// or less; a repeated symbol keeps its last length.
    /// </summary>
    internal static byte[] SortSymbols(byte[] codeLengthCounts, byte[] symbolValues)
    {
        byte[] lengths = DicomHelpers.CreateByteArray(17L);
        int position = 0;
        for (byte length = 1; length <= 16; length = (byte)(length + 1))
        {
            int count = 0;
            while (count < codeLengthCounts[length])
            {
                lengths[symbolValues[position++]] = length;
                count++;
            }
        }

        return lengths;
    }

    private void BuildLookupTables()
    {
        // Holds one code length per symbol in symbol order, ending with a 0 that stops the code
        // loop.
        byte[] sizes = DicomHelpers.RentByteBuffer(257);
        SortedCodes = DicomHelpers.CreateUShortArray(257L);
        Codes = DicomHelpers.CreateUShortArray(256L);
        CodeLengths = DicomHelpers.CreateByteArray(256L);
        LookupBitLengths = DicomHelpers.CreateByteArray(65536L);
        LookupSymbols = DicomHelpers.CreateByteArray(65536L);
        LookupSymbolAlt = DicomHelpers.CreateByteArray(65536L);
        LookupTotalBits = DicomHelpers.CreateByteArray(65536L);
        FastLookup = DicomHelpers.CreateUShortArray(65536L);
        int index = 0;
        for (byte length = 1; length <= 16; length = (byte)(length + 1))
        {
            for (int i = 1; i <= CodeLengthCounts[length]; i++)
            {
                sizes[index] = length;
                index++;
            }
        }

        sizes[index] = 0;
        int symbolCount = index;
        index = 0;
        // Assigns canonical codes: each code is the previous one plus one, shifted left once per
        // added bit when the length grows. One length-2 code and two length-3 codes give 00, 010
        // and 011.
        ushort code = 0;
        byte currentSize = sizes[0];
        while (true)
        {
            SortedCodes[index] = code;
            code = (ushort)(code + 1);
            index++;
            if (sizes[index] != currentSize)
            {
                if (sizes[index] == 0)
                {
                    break;
                }

                do
                {
                    code = (ushort)(code << 1);
                    currentSize = (byte)(currentSize + 1);
                } while (sizes[index] != currentSize);
            }
        }

        index = 0;
        while (index < symbolCount)
        {
            byte symbol = SymbolValues[index];
            Codes[symbol] = SortedCodes[index];
            CodeLengths[symbol] = sizes[index];
            ushort prefix = SortedCodes[index];
            byte size = sizes[index];
            if (size > 0)
            {
                // A code of length n fills the 65536 >> n entries whose top n bits equal it; code
                // 01 of length 2 fills 0x4000 to 0x7FFF.
                prefix = (ushort)(prefix << 16 - size);
                // The symbol serves as the extra-bit count, except that symbol 16 takes none
                // unless the GELosslessBug registry word is non-zero.
                byte extraBits = ((symbol != 16 || WelroVo.DicomGlobal.GetRegWord("GELosslessBug", 0) != 0) ? symbol : ((byte)0));
                int offset = 0;
                while (offset < 65536 >> size)
                {
                    LookupBitLengths[prefix + offset] = size;
                    LookupSymbols[prefix + offset] = symbol;
                    LookupSymbolAlt[prefix + offset] = extraBits;
                    LookupTotalBits[prefix + offset] = (byte)(size + extraBits);
                    offset++;
                }
            }

            index++;
        }

        for (int symbol = 0; symbol < CodeLengths.Length; symbol++)
        {
            if (CodeLengths[symbol] > 0)
            {
                MaxCodeLength = System.Math.Max(MaxCodeLength, symbol + CodeLengths[symbol]);
            }
        }

        // Unfilled entries have total bits 0 and symbol 0, so they end up 0; entries that need
        // more than 16 bits keep 0.
        if (!DisableLookup)
        {
            for (int entry = 0; entry < 65536; entry++)
            {
                int totalBits = LookupTotalBits[entry];
                if (totalBits <= 16)
                {
                    int category = LookupSymbols[entry];
                    // Takes the low totalBits bits, masks them to the extra bits, then
                    // sign-extends. With symbol 3, code 01 and window 0x5000 the low 5 bits are
                    // 01010, giving extra bits 2; that is below base 4, so the result is 2 + 65529
                    // = 65531.
                    ushort value = (ushort)(entry >> 16 - totalBits & ValueMasks[category]);
                    if (value < CodeBases[category])
                    {
                        value = (ushort)(value + CodeOffsets[category]);
                    }

                    FastLookup[entry] = value;
                }
            }
        }

        DicomHelpers.ReturnArray(sizes);
    }

    /// <summary>
    /// Produces counts per code length in bits (entries 1 to 16 used) and the symbols ordered by
    /// length. The caller's 257-entry frequencies array is changed, and merged symbols are zeroed.
    /// </summary>
    internal static void BuildCodeLengths(int[] frequencies, out byte[] bits, out byte[] values)
    {
        bits = DicomHelpers.CreateByteArray(33L);
        values = DicomHelpers.CreateByteArray(257L);
        short[] codeSizes = DicomHelpers.CreateShortArray(257L);
        short[] others = DicomHelpers.CreateShortArray(257L);
        for (int i = 0; i < 257; i++)
        {
            others[i] = -1;
        }

        // Reserved symbol 256 with frequency 1 gets one of the longest codes and is dropped at the
        // end, so no real symbol is given the all-ones code.
        frequencies[256] = 1;
        while (true)
        {
            int first = -1;
            long lowest = 1000000000L;
            for (int i = 0; i <= 256; i++)
            {
                // Using <= sends ties to the higher index.
                if (frequencies[i] != 0 && frequencies[i] <= lowest)
                {
                    lowest = frequencies[i];
                    first = i;
                }
            }

            int second = -1;
            lowest = 1000000000L;
            for (int i = 0; i <= 256; i++)
            {
                if (frequencies[i] != 0 && frequencies[i] <= lowest && i != first)
                {
                    lowest = frequencies[i];
                    second = i;
                }
            }

            if (second < 0)
            {
                break;
            }

            // Merges the two least frequent nodes into first and adds one bit to every symbol in
            // both chains; others links the chains, appending second's chain after the end of
            // first's.
            frequencies[first] += frequencies[second];
            frequencies[second] = 0;
            codeSizes[first]++;
            while (others[first] >= 0)
            {
                first = others[first];
                codeSizes[first]++;
            }

            others[first] = (short)second;
            codeSizes[second]++;
            while (others[second] >= 0)
            {
                second = others[second];
                codeSizes[second]++;
            }
        }

        for (int i = 0; i <= 256; i++)
        {
            if (codeSizes[i] != 0)
            {
                // A depth above 32 does not fit the bits array and throws DicomException 201.
                if (codeSizes[i] > 32)
                {
                    throw new WelroVo.DicomException(201);
                }

                bits[codeSizes[i]]++;
            }
        }

        // Shortens codes longer than 16 bits: two codes at length i become one at i-1, and one
        // code at a shorter length j splits into two at j+1, which keeps the code space full.
        for (int length = 32; length > 16; length--)
        {
            while (bits[length] > 0)
            {
                int shorter = length - 2;
                while (bits[shorter] == 0)
                {
                    shorter--;
                }

                bits[length] -= 2;
                bits[length - 1]++;
                bits[shorter + 1] += 2;
                bits[shorter]--;
            }
        }

        int longest = 16;
        while (bits[longest] == 0)
        {
            longest--;
        }

        // Removes the reserved symbol's code from the longest length still in use.
        bits[longest]--;
        int count = 0;
        // Orders symbols by unadjusted depth, then by value. Frequencies 2 and 1 on symbols 0 and
        // 1 give depths 1 and 2 (and 2 for symbol 256), so bits[1]=1, bits[2]=1 and values are 0,
        // 1.
        for (int length = 1; length <= 32; length++)
        {
            for (int symbol = 0; symbol <= 255; symbol++)
            {
                if (codeSizes[symbol] == length)
                {
                    values[count] = (byte)symbol;
                    count++;
                }
            }
        }
    }
}
