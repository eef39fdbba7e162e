/*
 * Builds and caches Huffman decoding tables from per-length code counts and a symbol list, and can
 * derive such counts and symbols from symbol frequencies. Create looks for an equal table in a
 * shared weak cache and builds a new one only when none matches. Build assigns canonical codes and
 * fills 65536-entry lookups indexed by the next 16 input bits, so a decoder can get the code
 * length, symbol and extra-bit count from one array read. For non-leaf tables it also stores the
 * sign-extended value of the extra bits that follow each code. The static arrays are filled once,
 * in the static constructor.
 */
using System;

internal class HuffmanTable : CacheItem, IComparable<HuffmanTable>
{
    public static ushort[] Bases;
    public static ushort[] Offsets;
    public static ushort[] Masks;
    public static ushort[] Limits;
    public static byte[] ReverseLookup;
    private static readonly WeakCache<HuffmanTable> Cache;
    public readonly bool IsLeaf;
    public byte[] Codes;
    public byte[] SymbolIndex;
    public byte[] SymbolBits;
    public byte[] SymbolValues;
    public byte[] SymbolExtras;
    internal ushort[] Values;
    internal byte[] Sizes;
    private ushort[] codeWords;
    public int TableSize;
    public ushort[] Table;
    public byte[] Data;

    static HuffmanTable()
    {
        Bases = DicomHelpers.CreateUShortArray(17L);
        Offsets = DicomHelpers.CreateUShortArray(17L);
        Masks = DicomHelpers.CreateUShortArray(17L);
        Limits = DicomHelpers.CreateUShortArray(17L);
        Cache = new WeakCache<HuffmanTable>();
        ReverseLookup = DicomHelpers.CreateByteArray(65536L);

        // Fills ReverseLookup so that entry v and entry 65536-v hold the bit length of v: 1 gives
        // 1, 2 and 3 give 2, 4 to 7 give 3, up to 16384 to 32767 giving 15. Entry 0 stays 0.
        int index = 1;
        int limit = 2;
        for (byte bits = 1; bits < 16; bits++)
        {
            while (index < limit)
            {
                ReverseLookup[65536 - index] = bits;
                ReverseLookup[index++] = bits;
            }

            limit *= 2;
        }

        ReverseLookup[32768] = 16;

        // For each length n, Bases holds 2^(n-1), Masks and Limits hold 2^n-1, and Offsets holds
        // 1-2^n as a 16-bit value. For n=3 that is base 4, mask 7 and offset 65529, which is -7
        // modulo 65536.
        for (byte bits = 1; bits < 16; bits++)
        {
            Bases[bits] = (ushort)(1 << bits - 1);
            Offsets[bits] = (ushort)((-1 << bits) + 1);
            Limits[bits] = (ushort)((1 << bits) - 1);
            Masks[bits] = (ushort)((1 << bits) - 1);
        }

        // Length 16 is set apart because it carries no extra bits: mask 0 makes the read value 0,
        // which is below base 1, so the decoded value becomes 0+32768.
        Bases[16] = 1;
        Offsets[16] = 32768;
        Limits[16] = 65535;
        Masks[16] = 0;
    }

    private HuffmanTable(byte[] codes, byte[] data, bool isLeaf)
    {
        this.Data = data;
        this.Codes = codes;
        this.IsLeaf = isLeaf;
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override int GetSize()
    {
        return 196608;
    }

    public int CompareTo(HuffmanTable other)
    {
        // Returns 0 only when the leaf flag, data length, counts for lengths 1 to 16 and every
        // data byte all match; any difference gives 1.
        if (other.IsLeaf != this.IsLeaf)
        {
            return 1;
        }

        if (other.Data.Length != this.Data.Length)
        {
            return 1;
        }

        for (int i = 1; i < 17; i++)
        {
            if (other.Codes[i] != this.Codes[i])
            {
                return 1;
            }
        }

        for (int i = 0; i < other.Data.Length; i++)
        {
            if (other.Data[i] != this.Data[i])
            {
                return 1;
            }
        }

        return 0;
    }

    internal static HuffmanTable Create(byte[] codes, byte[] data, bool isLeaf)
    {
        // The candidate is built only when the cache finds no equal table, so a matching table is
        // reused without running Build again.
        HuffmanTable candidate = new HuffmanTable(codes, data, isLeaf);
        HuffmanTable table = Cache.Find(candidate);
        if (table == null)
        {
            table = candidate;
            table.Build();
            Cache.RemoveReference(table);
        }

        return table;
    }

    internal int CountCodes()
    {
        // Sums the code counts for lengths 1 to 16, so Codes needs at least 17 entries; entry 0 is
        // not counted.
        int count = 0;
        for (byte length = 1; length <= 16; length++)
        {
            count += this.Codes[length];
        }

        return count;
    }

    /// <summary>
    /// Maps each symbol to its code length by walking the symbols in length order. Symbol values
    /// must be below 17 to index the result.
    /// </summary>
    internal static byte[] BuildLookup(byte[] counts, byte[] values)
    {
        byte[] result = DicomHelpers.CreateByteArray(17L);
        int index = 0;
        for (byte length = 1; length <= 16; length++)
        {
            for (int i = 0; i < counts[length]; i++)
            {
                result[values[index++]] = length;
            }
        }

        return result;
    }

    private void Build()
    {
        byte[] sizes = DicomHelpers.CreateByteArray(257L);
        this.codeWords = DicomHelpers.CreateUShortArray(257L);
        this.Values = DicomHelpers.CreateUShortArray(256L);
        this.Sizes = DicomHelpers.CreateByteArray(256L);
        this.SymbolValues = DicomHelpers.CreateByteArray(65536L);
        this.SymbolIndex = DicomHelpers.CreateByteArray(65536L);
        this.SymbolExtras = DicomHelpers.CreateByteArray(65536L);
        this.SymbolBits = DicomHelpers.CreateByteArray(65536L);
        this.Table = DicomHelpers.CreateUShortArray(65536L);

        int declared = this.CountCodes();
        // Rejects a table that declares no codes, more than 256 codes, or more codes than there
        // are symbols in Data.
        if (declared <= 0 || declared > 256 || this.Data == null || declared > this.Data.Length)
        {
            throw new WelroVo.DicomException(201);
        }

        int count = 0;
        // Lists one length per code in ascending order, for example counts of 0 at length 1 and 2
        // at length 2 give sizes 2, 2. The 0 written after the last entry ends the code loop
        // below.
        for (byte length = 1; length <= 16; length++)
        {
            for (int i = 1; i <= this.Codes[length]; i++)
            {
                sizes[count++] = length;
            }
        }

        sizes[count] = 0;
        int total = count;
        int k = 0;
        ushort code = 0;
        byte size = sizes[0];
        // Gives consecutive code values within each length and doubles the next value when the
        // length grows. Counts 2 at length 2 and 1 at length 3 give 00, 01, then 100. A code that
        // no longer fits in its length means the counts are invalid.
        while (true)
        {
            do
            {
                if (code >= 1 << size)
                {
                    throw new WelroVo.DicomException(201);
                }

                this.codeWords[k] = code;
                code++;
                k++;
            }
            while (sizes[k] == size);

            if (sizes[k] == 0)
            {
                break;
            }

            do
            {
                code <<= 1;
                size++;
            }
            while (sizes[k] != size);
        }

        for (k = 0; k < total; k++)
        {
            byte symbol = this.Data[k];
            this.Values[symbol] = this.codeWords[k];
            this.Sizes[symbol] = sizes[k];
            ushort start = this.codeWords[k];
            byte length = sizes[k];
            if (length <= 0)
            {
                continue;
            }

            // Left-aligns the code in 16 bits: code 01 of length 2 becomes 0x4000 and fills the
            // 16384 entries from 0x4000 to 0x7FFF.
            start <<= 16 - length;

            byte extra;
            // The symbol is used as its own extra-bit count, except that symbol 16 gets none
            // unless the GELosslessBug setting is nonzero.
            if (symbol != 16 || WelroVo.DicomGlobal.GetRegWord("GELosslessBug", 0) != 0)
            {
                extra = symbol;
            }
            else
            {
                extra = 0;
            }

            for (int i = 0; i < 1 << 16 - length; i++)
            {
                this.SymbolValues[start + i] = length;
                this.SymbolIndex[start + i] = symbol;
                this.SymbolExtras[start + i] = extra;
                this.SymbolBits[start + i] = (byte)(length + extra);
            }
        }

        // TableSize becomes the largest symbol value plus its code length over all coded symbols.
        for (int symbol = 0; symbol < this.Sizes.Length; symbol++)
        {
            if (this.Sizes[symbol] > 0)
            {
                this.TableSize = Math.Max(this.TableSize, symbol + this.Sizes[symbol]);
            }
        }

        if (this.IsLeaf)
        {
            return;
        }

        // For each 16-bit window whose code plus extra bits fit in 16 bits, takes the extra bits
        // straight after the code and sign-extends them. With a 2-bit code and category 3, window
        // 0x5A00 gives bits 5, read value 01011 & 7 = 3, which is below base 4, so the stored
        // value is 3-7 = -4 (65532).
        for (int index = 0; index < 65536; index++)
        {
            int bits = this.SymbolBits[index];
            if (bits > 16)
            {
                continue;
            }

            int category = this.SymbolIndex[index];
            ushort value = (ushort)(index >> 16 - bits & Masks[category]);
            if (value < Bases[category])
            {
                value += Offsets[category];
            }

            this.Table[index] = value;
        }
    }

    /// <summary>
    /// Builds code-length counts and the matching symbol order from 257 frequencies, which are
    /// changed in place. Symbol 256 gets frequency 1 so it takes a code slot that is removed at the
    /// end.
    /// </summary>
    internal static void BuildCodes(int[] frequencies, out byte[] bits, out byte[] values)
    {
        bits = DicomHelpers.CreateByteArray(33L);
        values = DicomHelpers.CreateByteArray(257L);
        short[] codeSizes = DicomHelpers.CreateShortArray(257L);
        short[] others = DicomHelpers.CreateShortArray(257L);

        for (short i = 0; i < 257; i++)
        {
            others[i] = -1;
        }

        frequencies[256] = 1;

        while (true)
        {
            // Finds the two smallest nonzero frequencies; because of <=, ties go to the higher
            // index. The loop stops when one group remains.
            short first = -1;
            long lowest = 1000000000L;
            for (short i = 0; i <= 256; i++)
            {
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

            if (second < 0)
            {
                break;
            }

            // Merges the second group into the first, follows the others chains to add one to the
            // code length of every symbol in both groups, and links the second group onto the end
            // of the first chain.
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

        for (short i = 0; i <= 256; i++)
        {
            if (codeSizes[i] == 0)
            {
                continue;
            }

            if (codeSizes[i] > 32)
            {
                throw new WelroVo.DicomException(201);
            }

            bits[codeSizes[i]]++;
        }

        // While any length is over 16, takes two codes from the longest length, gives one a code
        // one bit shorter, and splits a shorter code at length j into two codes at length j+1,
        // which keeps the code set complete.
        short length = 32;
        while (length > 16)
        {
            if (bits[length] > 0)
            {
                int j = length - 2;
                while (bits[j] == 0)
                {
                    j--;
                }

                bits[length] -= 2;
                bits[length - 1]++;
                bits[j + 1] += 2;
                bits[j]--;
            }
            else
            {
                length--;
            }
        }

        while (bits[length] == 0)
        {
            length--;
        }

        // Removes one code from the longest length left, the slot kept for symbol 256.
        bits[length]--;

        int count = 0;
        // Lists symbols 0 to 255 by ascending code length, then by value, which matches the order
        // Build expects in Data.
        for (int size = 1; size <= 32; size++)
        {
            for (int symbol = 0; symbol <= 255; symbol++)
            {
                if (codeSizes[symbol] == size)
                {
                    values[count] = (byte)symbol;
                    count++;
                }
            }
        }
    }
}
