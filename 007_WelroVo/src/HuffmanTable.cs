/*
 * Turns per-length code counts and a symbol list into canonical Huffman codes, then into
 * 65536-entry tables indexed by the next 16 input bits. One index then gives a code's length and
 * symbol, and for tables that are not final, the signed difference carried by the bits after the
 * code. GetOrCreate is the entry point. It checks a static pool and runs Build only when the pool
 * returns nothing. The static constructor fills the shared masks that Build relies on.
 * ComputeCodeLengths goes the other way, deriving counts and symbol order from frequencies.
 */
using System;
using System.Numerics;

internal class HuffmanTable : BaseCode, System.IComparable<HuffmanTable> {
   public static ushort[] MaskBase;
   public static ushort[] NegativeMasks;
   public static ushort[] BitMasks;

   public static ushort[] LowBitMasks;

   /// <summary>
   /// Magnitude bit count for each 16-bit value read as two's complement: 1 and 65535 give 1, 2..3
   /// and 65533..65534 give 2, 32768 gives 16, and 0 stays 0.
   /// </summary>
   public static byte[] SymbolLengths;
   private static readonly ObjectPool<HuffmanTable> pool;
   public readonly bool IsFinal;
   public byte[] CodeLengths, Symbols, Sums, ExtraBits, BaseValues;
   internal ushort[] Codes;
   internal byte[] CodeBits;
   private ushort[] huffCodes;
   public int MaxDepth;

   public ushort[] Values;
   public byte[] Prefixes;

   static HuffmanTable() {
      MaskBase = DicomUtilities.CreateUShortArray(17L);
      NegativeMasks = DicomUtilities.CreateUShortArray(17L);
      BitMasks = DicomUtilities.CreateUShortArray(17L);
      LowBitMasks = DicomUtilities.CreateUShortArray(17L);
      pool = new ObjectPool<HuffmanTable>(10);
      SymbolLengths = DicomUtilities.CreateByteArray(65536L);
      /* set up the huffman lengths for the different Ss */
      int index = 1, size = 2;
      for (byte bit_set_len = 1; bit_set_len < 16; bit_set_len++)
      {
         while (index < size)
         {
            SymbolLengths[65536 - index] = bit_set_len;
            SymbolLengths[index++] = bit_set_len;
         }
         size *= 2;
      }
      SymbolLengths[32768] = 16;

      /* masks for all bit-lengths up to 16 bits */
      for (int k = 1; k < 16; k++)
      {
         MaskBase[k] = (ushort)(1 << k - 1);
         // For k=3 this is -8+1 = -7, stored as 0xFFF9, so adding it to a raw 3-bit value with a
         // clear top bit yields the negative difference: 2 + 0xFFF9 = 0xFFFB, which is -5.
         NegativeMasks[k] = (ushort)((-1 << k) + 1);
         LowBitMasks[k] = (ushort)((1 << k) - 1);
         BitMasks[k] = (ushort)((1 << k) - 1);
      }
      // Length 16 has no extra bits: BitMasks[16] of 0 masks the value to 0, which is below
      // MaskBase[16] of 1, so Build stores 0 + 0x8000 = 32768.
      MaskBase[16] = 0x0001;
      NegativeMasks[16] = 0x8000;
      LowBitMasks[16] = 0xFFFF;
      BitMasks[16] = 0x0000;
   }
   private HuffmanTable(byte[] lengths, byte[] values, bool isFinal) {
      this.Prefixes = values;
      this.CodeLengths = lengths;
      this.IsFinal = isFinal;
   }
   public override int GetFormatVersion() {
      return 3 * 65536;
   }

   /// <summary>
   /// Acts as an equality test, not an ordering: any mismatch gives 1, never -1, and index 0 of
   /// CodeLengths is not compared.
   /// </summary>
   public int CompareTo(HuffmanTable other)
   {
      if (other.IsFinal != this.IsFinal)
         return 1;
      if (other.Prefixes.Length != this.Prefixes.Length)
         return 1;
      for (int i = 1; i < 17; i++)
      {
         if (other.CodeLengths[i] != this.CodeLengths[i])
            return 1;

      }
      for (int i = 0; i < other.Prefixes.Length; i++)
      {
         if (other.Prefixes[i] != this.Prefixes[i])
            return 1;
      }
      return 0;
   }

   /* 
   Huffman table responsible for obtaining the difference between sucessive pixels and the
     number of additional bits
   */
   internal static HuffmanTable GetOrCreate(byte[] lengths, byte[] values, bool isFinal)
   {
      HuffmanTable candidate = new HuffmanTable(lengths, values, isFinal);
      // A null result from pool.b leads to building the candidate and passing it to pool.a;
      // otherwise the returned table is used and the candidate never runs Build.
      HuffmanTable table = pool.b(candidate);
      if (table == null)
      {
         table = candidate;
         table.Build();
         pool.a(table);
      }
      return table;
   }

   /// <summary>
   /// CodeLengths needs at least 17 entries; index 0 is ignored.
   /// </summary>
   internal int TotalCodeLength()
   {
      int num = 0;
      for (int i = 1; i <= 16; i++)
      {
         num += this.CodeLengths[i];
      }
      return num;
   }

   internal static byte[] BuildCodeMap(byte[] lengths, byte[] values) {
      byte[] map = DicomUtilities.CreateByteArray(17L);
      int num = 0;
      for (byte b = 1; b <= 16; b = (byte)(b + 1))
      {
         for (int count = 0; count < lengths[b]; count++)
         {
            // Symbols must be below 17 and values must hold as many entries as the counts add up
            // to. For one code at length 1, one at length 2 and values {0, 5}, map[0] is 1 and
            // map[5] is 2, while unlisted symbols stay 0.
            if (num >= values.Length || values[num] >= map.Length)
               throw new WelroVo.DicomException(201);
            map[values[num++]] = b;
         }
      }
      return map;
   }

   private void Build()
   {
      byte[] sizes = DicomUtilities.CreateByteArray(257L);
      this.huffCodes = DicomUtilities.CreateUShortArray(257L);
      this.Codes = DicomUtilities.CreateUShortArray(256L);
      this.CodeBits = DicomUtilities.CreateByteArray(256L);
      this.ExtraBits = DicomUtilities.CreateByteArray(65536L);
      this.Symbols = DicomUtilities.CreateByteArray(65536L);
      this.BaseValues = DicomUtilities.CreateByteArray(65536L);
      this.Sums = DicomUtilities.CreateByteArray(65536L);
      this.Values = DicomUtilities.CreateUShortArray(65536L);
      int totalCodes = this.TotalCodeLength();
      if (totalCodes > 256 || totalCodes > this.Prefixes.Length)
         throw new WelroVo.DicomException(201);
      int num = 0;
      /*start running through the symbols*/
      for (byte b = 1; b <= 16; b++)
      {
         for (int j = 1; j <= this.CodeLengths[b]; j++)
         {
            sizes[num] = b;
            num++;
         }
      }
      // The trailing 0 is what stops the assignment loop below.
      sizes[num] = 0;
      int lastCode = num;
      num = 0;
      int code = 0;
      byte size = sizes[0];
      // Codes of one length are consecutive, and each step to a longer length shifts the next code
      // left. For sizes {2,2,3,0} the codes are 00, 01, then 10 shifted to 100.
      for (; ; )
      {
         do
         {
            this.huffCodes[num] = (ushort)code;
            code++;
            num++;
         }
         while (sizes[num] == size);
         // More than 2^size codes of this length cannot fit in size bits.
         if (code > (1 << size))
            throw new WelroVo.DicomException(201);
         if (sizes[num] == 0)
         {
            break;
         }
         do
         {
            code <<= 1;
            size++;
         }
         while (sizes[num] != size);
      }

      for (num = 0; num < lastCode; num++)
      {
         byte symbol = this.Prefixes[num];
         this.Codes[symbol] = this.huffCodes[num];
         this.CodeBits[symbol] = sizes[num];
         ushort first = this.huffCodes[num];
         byte bits = sizes[num];
         if (bits <= 0)
            continue;
         // Left-aligning the code lets all 2^(16-bits) windows that begin with it share its
         // entries; the 3-bit code 100 fills 0x8000 to 0x9FFF.
         first <<= 16 - bits;
         byte extra = symbol;
         // With the named registry word nonzero, symbol 16 keeps 16 extra bits, its sum exceeds 16
         // and the Values loop skips it.
         if (symbol == 16 && WelroVo.DicomGlobal.GetRegWord("GELosslessBug", 0) == 0)
            extra = 0;
         for (int k = 0; k < 1 << 16 - bits; k++)
         {
            this.ExtraBits[first + k] = bits;
            this.Symbols[first + k] = symbol;
            this.BaseValues[first + k] = extra;
            this.Sums[first + k] = (byte)(bits + extra);
         }
      }

      for (int s = 0; s < this.CodeBits.Length; s++)
      {
         if (this.CodeBits[s] > 0)
            this.MaxDepth = Math.Max(this.MaxDepth, s + this.CodeBits[s]);
      }

      if (this.IsFinal)
         return;

      /*create indexes for 65536 combinations for all possible huffman symbols*/
      for (int index = 0; index < 65536; index++)
      {
         int total = this.Sums[index];
         // Code plus extra bits longer than 16 cannot be decoded from one window, so Values keeps
         // 0.
         if (total > 16)
            continue;
         int symbol = this.Symbols[index];
         // Shifting right by 16-total brings the extra bits that follow the code to the bottom. A
         // clear top bit means the difference is negative.
         ushort value = (ushort)(index >> 16 - total & BitMasks[symbol]);
         if (value < MaskBase[symbol])
            value += NegativeMasks[symbol];
         this.Values[index] = value;
      }
   }

   /* Creates bits and values arrays from symbol frequencies */
   internal static void ComputeCodeLengths(int[] freq, out byte[] bits, out byte[] values) {
      // freq needs 257 entries and is changed in place: entry 256 is forced to 1 as a reserved
      // pseudo-symbol, and merged counts are summed into surviving entries.
      bits = DicomUtilities.CreateByteArray(33L);
      values = DicomUtilities.CreateByteArray(257L);
      short[] codeSize = DicomUtilities.CreateShortArray(257L);
      short[] others = DicomUtilities.CreateShortArray(257L);
      short i;
      for (i = 0; i < 257; i++) {
         others[i] = -1;
      }
      freq[256] = 1;

      for (; ; ) {
         short c1 = -1;
         long lowest = 1000000000L;
         for (i = 0; i <= 256; i++) {
            // Using <= means ties go to the higher index. The loop ends when c2 finds no second
            // nonzero entry.
            if (freq[i] != 0 && freq[i] <= lowest) {
               lowest = freq[i];
               c1 = i;
            }
         }
         short c2 = -1;
         lowest = 1000000000L;
         for (i = 0; i <= 256; i++) {
            if (freq[i] != 0 && freq[i] <= lowest && i != c1) {
               lowest = freq[i];
               c2 = i;
            }
         }
         if (c2 < 0) {
            break;
         }
         freq[c1] += freq[c2];
         freq[c2] = 0;
         codeSize[c1]++;
         while (others[c1] >= 0) {
            c1 = others[c1];
            codeSize[c1]++;
         }
         // c2's chain is appended to the end of c1's chain, and every symbol in both chains grows
         // by one bit.
         others[c1] = c2;
         codeSize[c2]++;
         while (others[c2] >= 0) {
            c2 = others[c2];
            codeSize[c2]++;
         }
      }

      for (i = 0; i <= 256; i++) {
         if (codeSize[i] != 0) {
            if (codeSize[i] > 32) {
               throw new WelroVo.DicomException(201);
            }
            bits[codeSize[i]]++;
         }
      }

      /* limit the code lengths to 16 bits */
      for (i = 32; i > 16; i--) {
         // Two codes at length i become one at i-1, and a code at the nearest shorter length j
         // splits into two at j+1, keeping the code space full.
         while (bits[i] > 0) {
            int j = i - 2;
            while (bits[j] == 0) {
               j--;
            }
            bits[i] -= 2;
            bits[i - 1]++;
            bits[j + 1] += 2;
            bits[j]--;
         }
      }

      /* remove the reserved code point */
      while (bits[i] == 0) {
         i--;
      }
      // i is 16 here. The longest remaining length holds the reserved pseudo-symbol, so one code
      // is dropped there.
      bits[i]--;

      int count = 0;
      // Symbols are ordered by codeSize and then by value, leaving out 256.
      for (i = 1; i <= 32; i++) {
         for (int j = 0; j <= 255; j++) {
            if (codeSize[j] == i) {
               values[count] = (byte) j;
               count++;
            }
         }
      }
   }
}
