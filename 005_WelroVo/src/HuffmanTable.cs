/*
 * Turns a JPEG-style Huffman specification into 64K-entry tables indexed by the next 16 input
 * bits. The specification is Bits, the number of codes of each length 1 to 16, and Symbols, the
 * symbols in code order. Each table entry gives the code length, the symbol, the extra-bit count
 * and, for non-optimized tables, the decoded signed value. Create returns an equal table from a
 * shared weak cache, compared with CompareTo, and builds the tables only on a miss.
 * BuildDecodeTables goes the other way, deriving Bits and Symbols from symbol frequencies, and
 * every instance shares the static tables filled once in the static constructor.
 */
using System;
using System.Runtime.CompilerServices;
using WelroVo;

internal class HuffmanTable : CacheItem2, IComparable<HuffmanTable>
{
    public static ushort[] MinCodes;
    public static ushort[] MaxCodeOffsets;
    public static ushort[] CodeMasks;
    public static ushort[] ExtraBitMasks;
    public static byte[] LookupTable;
    private static readonly WeakReferenceList<HuffmanTable> tableCache;
    public readonly bool IsOptimized;
    /// <summary>
    /// Indexed 1 to 16 with the number of codes of each length; index 0 is never read here.
    /// </summary>
    public byte[] Bits;
    public byte[] SymbolIndex;
    public byte[] TotalBitLengths;
    public byte[] ExtraLengths;
    public byte[] ExtraValues;
    internal ushort[] SymbolCodes;
    internal byte[] CodeSizes;
    /// <summary>
    /// Code values in the same order as Symbols, assigned by canonical counting in
    /// BuildLookupTables.
    /// </summary>
    private ushort[] huffmanCodes;
    public int MaxCodeLength;
    public ushort[] LookupCodes;
    public byte[] Symbols;

    static HuffmanTable()
    {
        MinCodes = ArrayFactory.e(17L);
        MaxCodeOffsets = ArrayFactory.e(17L);
        CodeMasks = ArrayFactory.e(17L);
        ExtraBitMasks = ArrayFactory.e(17L);
        tableCache = new WeakReferenceList<HuffmanTable>(10);
        LookupTable = ArrayFactory.g(65536L);
        // For each bit count i, indices 2^(i-1) to 2^i-1 and their 16-bit two's-complement
        // negatives get i; for example 5 and 65531 (-5) both fall in the i=3 range and store 3.
        int index = 1;
        int limit = 2;
        for (byte i = 1; i < 16; i++)
        {
            while (index < limit)
            {
                LookupTable[0x10000 - index] = i;
                LookupTable[index++] = i;
            }

            limit = limit * 2;
        }

        // 0x8000 is its own 16-bit negative and the loop never reaches it, so it is set to 16
        // separately.
        LookupTable[0x8000] = 0x10;
        for (byte j = 1; j < 0x10; j = (byte)(j + 1))
        {
            // For category j this stores the smallest positive value with j bits, the 16-bit form
            // of 1-2^j and a j-bit mask; for example j=3 gives 4, 0xFFF9 (-7) and 7.
            MinCodes[j] = (ushort)(1 << (j - 1));
            MaxCodeOffsets[j] = (ushort)((-1 << j) + 1);
            ExtraBitMasks[j] = (ushort)((1 << j) - 1);
            CodeMasks[j] = (ushort)((1 << j) - 1);
        }

        // Category 16 reads no extra bits: the zero mask makes the decoded bits 0, which is below
        // MinCodes 1, so adding 0x8000 yields 32768.
        MinCodes[0x10] = 1;
        MaxCodeOffsets[0x10] = 0x8000;
        ExtraBitMasks[0x10] = 0xffff;
        CodeMasks[0x10] = 0;
    }

    private HuffmanTable(byte[] bits, byte[] symbols, bool optimized)
    {
        this.Symbols = symbols;
        this.Bits = bits;
        this.IsOptimized = optimized;
    }

    [SpecialName]
    public override int ComputeSize()
    {
        return 0x30000;
    }

    /// <summary>
    /// Returns 0 only when the flag, symbol count, Bits[1..16] and every symbol match, and 1
    /// otherwise, so it works as an equality test for the cache and not as an ordering.
    /// </summary>
    public int CompareTo(HuffmanTable other)
    {
        if (other.IsOptimized != this.IsOptimized)
        {
            return 1;
        }

        if (other.Symbols.Length != this.Symbols.Length)
        {
            return 1;
        }

        for (int i = 1; i < 0x11; i++)
        {
            if (other.Bits[i] != this.Bits[i])
            {
                return 1;
            }
        }

        for (int j = 0; j < other.Symbols.Length; j++)
        {
            if (other.Symbols[j] != this.Symbols[j])
            {
                return 1;
            }
        }

        return 0;
    }

    /// <summary>
    /// Builds a candidate and returns a cached table that equals it under CompareTo if one exists;
    /// only on a miss are the 64K tables built.
    /// </summary>
    internal static HuffmanTable Create(byte[] bits, byte[] symbols, bool optimized)
    {
        HuffmanTable item = new HuffmanTable(bits, symbols, optimized);
        HuffmanTable cached = tableCache.FindItem(item);
        if (cached != null)
        {
            return cached;
        }

        item.BuildLookupTables();
        tableCache.RemoveItem(item);
        return item;
    }

    internal int SumLengths()
    {
        int num = 0;
        for (int i = 1; i <= 0x10; i++)
        {
            num = num + this.Bits[i];
        }

        return num;
    }

    /// <summary>
    /// Maps each symbol to its code length by walking Symbols in code order; the result has 17
    /// entries, so any symbol above 16 throws IndexOutOfRangeException.
    /// </summary>
    internal static byte[] BuildTable(byte[] bits, byte[] symbols)
    {
        byte[] buffer = ArrayFactory.g(17L);
        int index = 0;
        for (byte i = 1; i <= 0x10; i = (byte)(i + 1))
        {
            for (int j = 0; j < bits[i]; j++)
            {
                buffer[symbols[index++]] = i;
            }
        }

        return buffer;
    }

    private void BuildLookupTables()
    {
        byte[] sizes = ArrayFactory.g(257L);
        this.huffmanCodes = ArrayFactory.e(257L);
        this.SymbolCodes = ArrayFactory.e(256L);
        this.CodeSizes = ArrayFactory.g(256L);
        this.ExtraLengths = ArrayFactory.g(65536L);
        this.SymbolIndex = ArrayFactory.g(65536L);
        this.ExtraValues = ArrayFactory.g(65536L);
        this.TotalBitLengths = ArrayFactory.g(65536L);
        this.LookupCodes = ArrayFactory.e(65536L);

        // More than 256 codes, or more codes than Symbols holds, would overrun the 257-entry sizes
        // list or Symbols, so the table is rejected.
        int declared = this.SumLengths();
        if (declared > 256 || declared > this.Symbols.Length)
        {
            throw new DicomException(0xc9);
        }

        // Lists one length per code, shortest first; for example Bits[2]=1 and Bits[3]=2 give
        // 2,3,3 followed by the 0 terminator.
        int count = 0;
        for (byte length = 1; length <= 16; length++)
        {
            for (int i = 1; i <= this.Bits[length]; i++)
            {
                sizes[count] = length;
                count++;
            }
        }

        sizes[count] = 0;
        int total = count;
        count = 0;
        ushort code = 0;
        byte size = sizes[0];
        // Assigns canonical codes: consecutive values within a length, then a left shift at each
        // length step, so 2,3,3 gives 00, 010, 011. If the code count passes 2^size, the lengths
        // over-subscribe the code space and the table is rejected.
        while (true)
        {
            do
            {
                this.huffmanCodes[count] = code;
                code++;
                count++;
            }
            while (sizes[count] == size);

            if (code > (1 << size))
            {
                throw new DicomException(0xc9);
            }

            if (sizes[count] == 0)
            {
                break;
            }

            do
            {
                code <<= 1;
                size++;
            }
            while (sizes[count] != size);
        }

        // Fills every 16-bit window whose top codeLength bits equal the code; for example code 101
        // of length 3 starts at 0xA000 and covers 8192 entries, so one table read decodes a symbol
        // from the next 16 bits.
        for (int k = 0; k < total; k++)
        {
            byte symbol = this.Symbols[k];
            this.SymbolCodes[symbol] = this.huffmanCodes[k];
            this.CodeSizes[symbol] = sizes[k];
            ushort start = this.huffmanCodes[k];
            byte codeLength = sizes[k];
            if (codeLength <= 0)
            {
                continue;
            }

            start <<= 16 - codeLength;
            // The symbol doubles as the number of extra bits after the code, except symbol 16,
            // which takes none unless the GELosslessBug registry word is nonzero.
            byte extra = (symbol != 16 || DicomGlobal.GetRegWord("GELosslessBug", 0) != 0) ? symbol : (byte)0;
            for (int offset = 0; offset < 1 << (16 - codeLength); offset++)
            {
                this.ExtraLengths[start + offset] = codeLength;
                this.SymbolIndex[start + offset] = symbol;
                this.ExtraValues[start + offset] = extra;
                this.TotalBitLengths[start + offset] = (byte)(codeLength + extra);
            }
        }

        // Finds the longest span one coded symbol can take, counting the symbol value as its extra
        // bits on top of the code length.
        for (int value = 0; value < this.CodeSizes.Length; value++)
        {
            if (this.CodeSizes[value] > 0)
            {
                this.MaxCodeLength = Math.Max(this.MaxCodeLength, value + this.CodeSizes[value]);
            }
        }

        if (this.IsOptimized)
        {
            return;
        }

        // Precomputes the signed value wherever code plus extra bits fit in the window. For
        // example, code 10 with category 3 followed by 010 gives index>>11 = 18, which masks to 2;
        // that is below 4, so 2 + 0xFFF9 = 0xFFFB (-5). Entries with longer spans are skipped.
        for (int index = 0; index < 0x10000; index++)
        {
            int totalLength = this.TotalBitLengths[index];
            if (totalLength > 16)
            {
                continue;
            }

            int category = this.SymbolIndex[index];
            ushort decoded = (ushort)((index >> (16 - totalLength)) & CodeMasks[category]);
            if (decoded < MinCodes[category])
            {
                decoded += MaxCodeOffsets[category];
            }

            this.LookupCodes[index] = decoded;
        }
    }

    /// <summary>
    /// Derives Bits and Symbols from per-symbol counts by repeatedly merging the two least frequent
    /// nonzero entries. It overwrites frequencies, which needs at least 257 entries, and sizes bits
    /// to 33 entries so lengths up to 32 can be counted.
    /// </summary>
    internal static void BuildDecodeTables(int[] frequencies, out byte[] bits, out byte[] symbols)
    {
        bits = ArrayFactory.g(33L);
        symbols = ArrayFactory.g(257L);
        short[] codeSizes = ArrayFactory.f(257L);
        short[] others = ArrayFactory.f(257L);
        for (short i = 0; i < 257; i++)
        {
            others[i] = -1;
        }

        // Symbol 256 gets a count of 1 so it takes a code, which keeps every real code from being
        // all ones; its code is dropped afterwards.
        frequencies[256] = 1;
        while (true)
        {
            short first = -1;
            long lowest = 1000000000L;
            for (short i = 0; i <= 256; i++)
            {
                // Because of <=, ties go to the highest index, and counts above 1,000,000,000 are
                // never picked.
                if (frequencies[i] != 0 && frequencies[i] <= lowest)
                {
                    lowest = frequencies[i];
                    first = i;
                }
            }

            short second = -1;
            lowest = 1000000000L;
            for (short i = 0; i <= 256; i++)
            {
                if (frequencies[i] != 0 && frequencies[i] <= lowest && i != first)
                {
                    lowest = frequencies[i];
                    second = i;
                }
            }

            // Stops once only one nonzero count remains.
            if (second < 0)
            {
                break;
            }

            // Merges second into first; others links each merged group into a chain, and every
            // member of both chains gains one bit of code length.
            frequencies[first] += frequencies[second];
            frequencies[second] = 0;
            codeSizes[first]++;
            while (others[first] >= 0)
            {
                first = others[first];
                codeSizes[first]++;
            }

            others[first] = second;
            codeSizes[second]++;
            while (others[second] >= 0)
            {
                second = others[second];
                codeSizes[second]++;
            }
        }

        for (int i = 0; i <= 256; i++)
        {
            if (codeSizes[i] == 0)
            {
                continue;
            }

            if (codeSizes[i] > 32)
            {
                throw new DicomException(0xc9);
            }

            bits[codeSizes[i]]++;
        }

        // Limits lengths to 16: two codes of length i become one of length i-1, and a shorter code
        // at length j splits into two of length j+1, so the code space stays full.
        for (int i = 32; i > 16; i--)
        {
            while (bits[i] > 0)
            {
                int j = i - 2;
                while (bits[j] == 0)
                {
                    j--;
                }

                bits[i] -= 2;
                bits[i - 1]++;
                bits[j + 1] += 2;
                bits[j]--;
            }
        }

        // Removes one code of the longest remaining length, the one reserved for symbol 256.
        int last = 16;
        while (bits[last] == 0)
        {
            last--;
        }

        bits[last]--;
        int position = 0;
        // Lists symbols 0 to 255 by ascending length, then by value, which leaves symbol 256 out.
        for (int length = 1; length <= 32; length++)
        {
            for (int symbol = 0; symbol <= 255; symbol++)
            {
                if (codeSizes[symbol] == length)
                {
                    symbols[position] = (byte)symbol;
                    position++;
                }
            }
        }
    }
}
