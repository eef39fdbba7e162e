/*
 * Lossless JPEG prediction coding in both directions over interleaved samples held as bytes or
 * 16-bit words. Encoding starts in PrepareDecode, which fills the component tables, writes the
 * headers and hands each row to the Encode*Row methods. ComputeOptimalBits picks a predictor by
 * pricing histograms from BuildHistograms. Decoding runs through ProcessEntropyData and
 * UnpackSamples into the Decode*Row methods, which also handle restart intervals. In every pass
 * the first row uses predictor 1, and each later row seeds its first pixel from the sample above
 * and then uses SampleBits. TryDecodeScan can decode a scan twice, the second time with
 * signed-word predictors, and compares the sample ranges of the two results.
 */
using System;
using System.IO;
using WelroVo;

/// <summary>
/// Codec that turns predictor differences into Huffman codes and back, sharing frame, scan and
/// table state with JpegCodec.
/// </summary>
internal class JpegLosslessDecoder : JpegCodec
{
   
   /// <summary>
   /// Set by TryDecodeScan before its second decode, and never cleared in this class; while true,
   /// SampleBits maps predictors 5 to 7 onto 15 to 17.
   /// </summary>
   internal bool bufferRewound;

   public JpegLosslessDecoder(Stream input, Array output, ReadBehaviours behaviours) : base(input, output, behaviours)
   {

   }
   
   public JpegLosslessDecoder(Array input, Stream output, WriteBehaviours behaviours) : base(input, output, behaviours)
   {
      
   }
   
   /// <summary>
   /// Returns spectralStart, plus 10 when bufferRewound is set and spectralStart is at least 5; for
   /// example 6 becomes 16, which selects a signed case in PredictWord, while 4 stays 4.
   /// </summary>
   public byte SampleBits()
   {
      return (byte) (spectralStart + ((!(this.bufferRewound) || (spectralStart < 5)) ? 0 : 0xA));
   }
   
   public void SetSampleBits(byte value)
   {
      spectralStart = value;
   }
   
   /// <summary>
   /// The one marker returned here is the same value that AllocateTables stores in currentMarker.
   /// </summary>
   protected override JpegMarker[] ByteArrayFactory()
   {
      return new JpegMarker[1]
      {
         JpegMarker.w
      };
   }
   
   /// <summary>
   /// When CheckForBadCompression is on and no second pass has run yet, ReadNextMarker(true) is
   /// called first and the stream is rewound to 0. Predictors 5 to 7 with precision above 8 then
   /// cause a second decode with signed predictors. Every other case falls through to one plain
   /// ReadNextMarker(false).
   /// </summary>
   public bool TryDecodeScan()
   {
      if (WelroVo.DicomCodecs.JpegLossless.CheckForBadCompression && !this.bufferRewound)
      {
         base.ReadNextMarker(true);
         dataStream.Position = 0L;
         if (this.SampleBits() >= 5 && precision > 8)
         {
            base.ReadNextMarker(false);
            // Range of the first decode, taken before bufferRewound changes how later rows are
            // predicted.
            int range = this.ComputeSampleRange();
            dataStream.Position = 0L;
            frameDefined = false;
            this.bufferRewound = true;
            // The first result is held here while sourceWords gets a fresh buffer of the same
            // length, so the second decode cannot overwrite it.
            ushort[] original = sourceWords;
            sourceWords = new ushort[original.Length];
            base.ReadNextMarker(false);
            // The first buffer receives the second decode only if its range is narrower; the count
            // is Length * 2 because BlockCopy counts bytes and each ushort is two.
            if (this.ComputeSampleRange() < range)
            {
               Buffer.BlockCopy(sourceWords, 0, original, 0, sourceWords.Length * 2);
            }
            return true;
         }
      }
      return base.ReadNextMarker(false);
   }
   
   /// <summary>
   /// Max minus min over sourceWords; for example 3, 10 and 7 give 7.
   /// </summary>
   private int ComputeSampleRange()
   {
      int num = int.MinValue;
      int num2 = int.MaxValue;
      ushort[] array = sourceWords;
      for (int i = 0; i < array.Length; i++)
      {
         ushort num3 = array[i];
         num = Math.Max(num, num3);
         num2 = Math.Min(num2, num3);
      }
      return num - num2;
   }
   
   /// <summary>
   /// Order matters here. AllocateTables must fill ids and selectors before the frame and scan
   /// headers are written, and before ProcessEntropyByte looks up tables through dcTableSelectors.
   /// The scan header is given componentCount - 1, and the end of scan is written last.
   /// </summary>
   public void PrepareDecode()
   {
      this.AllocateTables();
      this.WriteComments();
      this.WriteFrameHeader();
      this.WriteHuffmanTables();
      int num = componentCount - 1;
      this.WriteScanHeader(0, (byte)num);
      this.ProcessEntropyByte(0);
      base.WriteEndOfScan(true);
   }
   
   /// <summary>
   /// Writes the whole image as Huffman-coded differences. inputWords is used when it is set, and
   /// inputBytes otherwise.
   /// </summary>
   protected override void ProcessEntropyByte(byte value)
   {
      int count = componentCount;
      // Samples per row with components interleaved; for example 3 components across 100 pixels
      // give 300.
      int lineLength = componentCount * this.imageWidth;
      ushort[] predictors = DicomHelpers.CreateUShortArray((long)componentCount);
      HuffmanTable[] tables = new HuffmanTable[4];
      for (int i = 0; i < componentCount; i++)
      {
         // Each component's table comes from acTables, indexed by that component's
         // dcTableSelector, and the decoder looks tables up the same way.
         tables[i] = acTables[(int)dcTableSelectors[i]];
         // The first pixel of the image is predicted from half the full range; precision 12 gives
         // 2048.
         predictors[i] = (ushort)(1 << precision - 1);
      }
      if (inputWords != null)
      {
         // Row 0 has no row above, so it is always coded with predictor 1 (the left neighbour).
         this.EncodeWordRow(tables, lineLength, 0, count, lineLength, 1, predictors);
         for (int row = 1; row < imageHeight; row++)
         {
            for (int i = 0; i < componentCount; i++)
            {
               // For each later row, the first pixel of each component is predicted from the
               // sample directly above it.
               predictors[i] = inputWords[(row - 1) * lineLength + i];
            }
            this.EncodeWordRow(tables, lineLength, row * lineLength, count, lineLength, this.SampleBits(), predictors);
         }
      }
      else
      {
         this.EncodeByteRow(tables, lineLength, 0, count, lineLength, 1, predictors);
         for (int row = 1; row < imageHeight; row++)
         {
            for (int i = 0; i < componentCount; i++)
            {
               predictors[i] = inputBytes[(row - 1) * lineLength + i];
            }
            this.EncodeByteRow(tables, lineLength, row * lineLength, count, lineLength, this.SampleBits(), predictors);
         }
      }
      base.EmitBits((ushort)65535);
   }
   
   /// <summary>
   /// Runs the same row walk as ProcessEntropyByte with the given predictor. Instead of writing
   /// codes, it tallies each difference into one of 257 buckets per component, indexed through
   /// HuffmanTable.ExpandBuffer.
   /// </summary>
   internal int[][] BuildHistograms(byte predictor)
   {
      int count = componentCount;
      int lineLength = componentCount * this.imageWidth;
      ushort[] predictors = DicomHelpers.CreateUShortArray((long)componentCount);
      int[][] histograms = new int[(int)componentCount][];
      for (int i = 0; i < componentCount; i++)
      {
         histograms[i] = DicomHelpers.CreateIntArray(257L);
         predictors[i] = (ushort)(1 << precision - 1);
      }
      if (inputWords != null)
      {
         this.CountWordRow(histograms, lineLength, 0, count, lineLength, 1, predictors);
         for (int row = 1; row < imageHeight; row++)
         {
            for (int i = 0; i < componentCount; i++)
            {
               predictors[i] = inputWords[(row - 1) * lineLength + i];
            }
            this.CountWordRow(histograms, lineLength, row * lineLength, count, lineLength, predictor, predictors);
         }
      }
      else
      {
         this.CountByteRow(histograms, lineLength, 0, count, lineLength, 1, predictors);
         for (int row = 1; row < imageHeight; row++)
         {
            for (int i = 0; i < componentCount; i++)
            {
               predictors[i] = inputBytes[(row - 1) * lineLength + i];
            }
            this.CountByteRow(histograms, lineLength, row * lineLength, count, lineLength, predictor, predictors);
         }
      }
      return histograms;
   }
   
   /// <summary>
   /// Gives every plane an id equal to its index, 1x1 sampling and quantisation selector 0. Scan
   /// component j gets id j, Huffman table selector j and AC selector 0.
   /// </summary>
   protected void AllocateTables()
   {
      this.currentMarker = JpegMarker.w;
      this.componentIds = DicomHelpers.CreateByteArray((long)planeCount);
      this.horizontalFactors = DicomHelpers.CreateByteArray((long)planeCount);
      this.verticalFactors = DicomHelpers.CreateByteArray((long)planeCount);
      this.quantSelectors = DicomHelpers.CreateByteArray((long)planeCount);
      for (byte i = 0; i < planeCount; i++)
      {
         this.componentIds[i] = i;
         this.horizontalFactors[i] = 1;
         this.verticalFactors[i] = 1;
         this.quantSelectors[i] = 0;
      }
      this.scanComponentIds = DicomHelpers.CreateByteArray((long)componentCount);
      this.dcTableSelectors = DicomHelpers.CreateByteArray((long)componentCount);
      this.acTableSelectors = DicomHelpers.CreateByteArray((long)componentCount);
      for (byte j = 0; j < planeCount; j++)
      {
         this.scanComponentIds[j] = j;
         this.dcTableSelectors[j] = j;
         this.acTableSelectors[j] = 0;
      }
   }
   
   /// <summary>
   /// For predictors 1 to 4, prices each component as count times (code size plus i) over buckets 0
   /// to 16, where i is added as the extra bits of that bucket. The cheapest predictor is returned,
   /// and the strict less-than keeps the lower predictor on a tie.
   /// </summary>
   public byte ComputeOptimalBits()
   {
      int num = int.MaxValue;
      byte result = 0;
      for (byte predictor = 1; predictor <= 4; predictor++)
      {
         int cost = 0;
         int[][] histograms = this.BuildHistograms(predictor);
         for (byte component = 0; component < componentCount; component++)
         {
            byte[] lengths;
            byte[] symbols;
            // A copy of the counts is passed in, and the cost loop below reads the uncopied array.
            HuffmanTable.BuildCodeLengths(histograms[component].Clone() as int[], out lengths, out symbols);
            byte[] codeSizes = HuffmanTable.SortSymbols(lengths, symbols);
            for (int i = 0; i <= 16; i++)
            {
               cost += histograms[component][i] * (codeSizes[i] + i);
            }
         }
         if (cost < num)
         {
            num = cost;
            result = predictor;
         }
      }
      return result;
   }
   
   /// <summary>
   /// Decodes straight into sourceBytes or sourceWords only when the scan covers every plane in
   /// frame order. Otherwise it decodes into a temporary buffer and scatters each scan component
   /// into its plane.
   /// </summary>
   protected override void ProcessEntropyData()
   {
      bool flag = true;
      if (componentCount < planeCount)
      {
         flag = false;
      }
      else if (planeCount > 1)
      {
         for (int i = 0; i < componentCount; i++)
         {
            if (scanComponentIds[i] != componentIds[i])
            {
               flag = false;
            }
         }
      }
      byte[] bytes = null;
      ushort[] words = null;
      if (flag)
      {
         bytes = sourceBytes;
         words = sourceWords;
      }
      else if (sourceWords != null)
      {
         // The temporary buffer holds width * height * componentCount samples, scan-interleaved,
         // and takes words or bytes to match the destination.
         words = DicomHelpers.CreateUShortArray((long)(this.imageWidth * imageHeight * componentCount));
      }
      else
      {
         bytes = DicomHelpers.CreateByteArray((long)(this.imageWidth * imageHeight * componentCount));
      }
      this.UnpackSamples(bytes, words);
      if (!flag)
      {
         // Each scan component is matched to its plane by id and copied with stride planeCount.
         // For example, with 3 planes and a one-component scan of id 2, samples land at 2, 5, 8
         // and so on. A component with no matching plane is skipped.
         for (int scan = 0; scan < componentCount; scan++)
         {
            int plane = -1;
            for (int j = 0; j < planeCount; j++)
            {
               if (componentIds[j] == scanComponentIds[scan])
               {
                  plane = j;
               }
            }
            if (plane == -1)
            {
               continue;
            }
            if (sourceWords != null)
            {
               for (int p = 0; p < this.imageWidth * imageHeight; p++)
               {
                  sourceWords[p * planeCount + plane] = words[p * componentCount + scan];
               }
            }
            else
            {
               for (int p = 0; p < this.imageWidth * imageHeight; p++)
               {
                  sourceBytes[p * planeCount + plane] = bytes[p * componentCount + scan];
               }
            }
         }
      }
      // A nonzero successiveLow is undone by shifting every decoded sample left by that many bits.
      if (successiveLow == 0)
      {
         return;
      }
      if (sourceWords != null)
      {
         for (int m = 0; m < this.imageWidth * imageHeight * componentCount; m++)
         {
            sourceWords[m] <<= successiveLow;
         }
      }
      else
      {
         for (int n = 0; n < this.imageWidth * imageHeight * componentCount; n++)
         {
            sourceBytes[n] <<= successiveLow;
         }
      }
   }
   
   /// <summary>
   /// Decodes every row into whichever array is non-null. restartPending starts true, so row 0
   /// always uses the default seed and predictor 1; that also keeps the row - 1 lookups below from
   /// running on row 0.
   /// </summary>
   protected void UnpackSamples(byte[] bytes, ushort[] words)
   {
      int count = componentCount;
      int lineLength = componentCount * this.imageWidth;
      ushort[] predictors = DicomHelpers.CreateUShortArray((long)componentCount);
      HuffmanTable[] tables = new HuffmanTable[4];
      this.restartPending = true;
      for (int i = 0; i < componentCount; i++)
      {
         tables[i] = acTables[(int)dcTableSelectors[i]];
      }
      // Called once with 0 before the first symbol of the scan is read.
      this.FillBitBuffer(0);
      byte predictor = 1;
      if (words != null)
      {
         for (int row = 0; row < imageHeight; row++)
         {
            for (int i = 0; i < componentCount; i++)
            {
               // After a restart, the seed is half the range left after the point transform;
               // precision 16 with successiveLow 2 gives 1 << 13 = 8192.
               predictors[i] = this.restartPending ? (ushort)(1 << precision - successiveLow - 1) : words[(row - 1) * lineLength + i];
            }
            this.DecodeWordRow(words, tables, lineLength, row * lineLength, count, lineLength, predictor, predictors, row == imageHeight - 1);
            // A row that ends at a restart boundary makes the next row start over with predictor
            // 1, just as row 0 does.
            predictor = this.restartPending ? (byte)1 : this.SampleBits();
         }
      }
      else
      {
         for (int row = 0; row < imageHeight; row++)
         {
            for (int i = 0; i < componentCount; i++)
            {
               predictors[i] = this.restartPending ? (ushort)(1 << precision - successiveLow - 1) : bytes[(row - 1) * lineLength + i];
            }
            this.DecodeByteRow(bytes, tables, lineLength, row * lineLength, count, lineLength, predictor, predictors, row == imageHeight - 1);
            predictor = this.restartPending ? (byte)1 : this.SampleBits();
         }
      }
   }
   
   /// <summary>
   /// Uses ReadSymbol when shortCodes is set and DecodeSymbol otherwise.
   /// </summary>
   private ushort ReadDifference(HuffmanTable table, bool shortCodes)
   {
      return shortCodes ? this.ReadSymbol(table) : this.DecodeSymbol(table);
   }
   
   /// <summary>
   /// Using a for left, b for above and c for upper left, predictors 1 to 3 return a, b and c, 4
   /// returns a + b - c, 5 returns a + ((b - c) &gt;&gt; 1) and 6 returns b + ((a - c) &gt;&gt; 1).
   /// Any other value gives (a + b) &gt;&gt; 1, because &gt;&gt; binds looser than +. leftStride is
   /// the component count, so "left" means the same component one pixel back.
   /// </summary>
   private static int PredictByte(byte[] samples, int position, int leftStride, int lineStride, byte predictor)
   {
      switch (predictor)
      {
         case 1:
            return samples[position - leftStride];
         case 2:
            return samples[position - lineStride];
         case 3:
            return samples[position - leftStride - lineStride];
         case 4:
            return samples[position - leftStride] + samples[position - lineStride] - samples[position - leftStride - lineStride];
         case 5:
            return samples[position - leftStride] + (samples[position - lineStride] - samples[position - leftStride - lineStride] >> 1);
         case 6:
            return samples[position - lineStride] + (samples[position - leftStride] - samples[position - leftStride - lineStride] >> 1);
         default:
            return samples[position - leftStride] + samples[position - lineStride] >> 1;
      }
   }
   
   /// <summary>
   /// Cases 1 to 7 match PredictByte. Cases 15 and 16 are 5 and 6 with each sample read as signed
   /// 16-bit, so 0xFFFF counts as -1. Case 17 falls to the default, the signed form of 7 cast back
   /// to short.
   /// </summary>
   private static int PredictWord(ushort[] samples, int position, int leftStride, int lineStride, byte predictor)
   {
      switch (predictor)
      {
         case 1:
            return samples[position - leftStride];
         case 2:
            return samples[position - lineStride];
         case 3:
            return samples[position - leftStride - lineStride];
         case 4:
            return samples[position - leftStride] + samples[position - lineStride] - samples[position - leftStride - lineStride];
         case 5:
            return samples[position - leftStride] + (samples[position - lineStride] - samples[position - leftStride - lineStride] >> 1);
         case 6:
            return samples[position - lineStride] + (samples[position - leftStride] - samples[position - leftStride - lineStride] >> 1);
         case 7:
            return samples[position - leftStride] + samples[position - lineStride] >> 1;
         case 15:
            return (short)samples[position - leftStride] + ((short)samples[position - lineStride] - (short)samples[position - leftStride - lineStride] >> 1);
         case 16:
            return (short)samples[position - lineStride] + ((short)samples[position - leftStride] - (short)samples[position - leftStride - lineStride] >> 1);
         default:
            return (short)((short)samples[position - leftStride] + (short)samples[position - lineStride] >> 1);
      }
   }
   
   /// <summary>
   /// The first pixel of each component adds its difference to the given seed, and the rest of the
   /// row is predicted only for predictors 1 to 7. ReadSymbol is chosen only for a single component
   /// with a stride of 1 and codes of at most 16 bits.
   /// </summary>
   private void DecodeByteRow(byte[] samples, HuffmanTable[] tables, int rowLength, int position, int leftStride, int lineStride, byte predictor, ushort[] predictors, bool lastRow)
   {
      bool shortCodes = componentCount == 1 && leftStride == 1 && tables[0].MaxCodeLength <= 16;
      for (int c = 0; c < componentCount; c++)
      {
         ushort first = this.ReadDifference(tables[c], shortCodes);
         samples[position++] = (byte)(predictors[c] + first);
      }
      // spareIndex grows by rowLength in total per row, counting the first pixel here and the rest
      // below.
      spareIndex++;
      if (predictor >= 1 && predictor <= 7)
      {
         for (int i = componentCount; i < rowLength; i++, position++)
         {
            ushort difference = this.ReadDifference(tables[i % componentCount], shortCodes);
            samples[position] = (byte)(PredictByte(samples, position, leftStride, lineStride, predictor) + difference);
         }
      }
      spareIndex += rowLength - 1;
      // A restart is flagged when spareIndex lands on a multiple of restartInterval, except on the
      // last row.
      this.restartPending = restartInterval != 0 && spareIndex % restartInterval == 0 && !lastRow;
      if (this.restartPending)
      {
         // The value passed cycles 0 to 7, one step per completed interval; for example interval
         // 512 at spareIndex 1024 gives 1.
         this.SkipSegment((int)((spareIndex / restartInterval - 1) % 8));
      }
   }
   
   private void DecodeWordRow(ushort[] samples, HuffmanTable[] tables, int rowLength, int position, int leftStride, int lineStride, byte predictor, ushort[] predictors, bool lastRow)
   {
      for (int c = 0; c < componentCount; c++)
      {
         ushort first = this.DecodeSymbol(tables[c]);
         samples[position++] = (ushort)(predictors[c] + first);
      }
      spareIndex++;
      // Besides predictors 1 to 7, this also accepts 15 to 17, the signed predictors that
      // SampleBits yields after a rewind.
      if ((predictor >= 1 && predictor <= 7) || (predictor >= 15 && predictor <= 17))
      {
         for (int i = componentCount; i < rowLength; i++, position++)
         {
            ushort difference = this.DecodeSymbol(tables[i % componentCount]);
            samples[position] = (ushort)(PredictWord(samples, position, leftStride, lineStride, predictor) + difference);
         }
      }
      spareIndex += rowLength - 1;
      this.restartPending = restartInterval != 0 && spareIndex % restartInterval == 0 && !lastRow;
      if (this.restartPending)
      {
         this.SkipSegment((int)((spareIndex / restartInterval - 1) % 8));
      }
   }
   
   /// <summary>
   /// Each difference is cast to ushort, so negative values wrap modulo 65536. A predictor outside
   /// 1 to 7 leaves only the first pixels of the row written.
   /// </summary>
   private void EncodeByteRow(HuffmanTable[] tables, int sampleCount, int position, int leftStride, int lineStride, byte predictor, ushort[] predictors)
   {
      for (int c = 0; c < componentCount; c++)
      {
         base.WriteHuffmanCode(tables[c], (ushort)(inputBytes[position++] - predictors[c]));
      }
      if (predictor < 1 || predictor > 7)
      {
         return;
      }
      for (int i = componentCount; i < sampleCount; i++, position++)
      {
         // The inline expression for predictor 5 uses the same formula as PredictByte case 5.
         int prediction = (predictor == 5)
            ? inputBytes[position - leftStride] + (inputBytes[position - lineStride] - inputBytes[position - leftStride - lineStride] >> 1)
            : PredictByte(inputBytes, position, leftStride, lineStride, predictor);
         base.WriteHuffmanCode(tables[i % componentCount], (ushort)(inputBytes[position] - prediction));
      }
   }
   
   /// <summary>
   /// Only predictors 1 to 7 are accepted, so the signed predictors 15 to 17 are never used when
   /// encoding.
   /// </summary>
   private void EncodeWordRow(HuffmanTable[] tables, int sampleCount, int position, int leftStride, int lineStride, byte predictor, ushort[] predictors)
   {
      for (int c = 0; c < componentCount; c++)
      {
         base.WriteHuffmanCode(tables[c], (ushort)(inputWords[position++] - predictors[c]));
      }
      if (predictor < 1 || predictor > 7)
      {
         return;
      }
      for (int i = componentCount; i < sampleCount; i++, position++)
      {
         int prediction = PredictWord(inputWords, position, leftStride, lineStride, predictor);
         base.WriteHuffmanCode(tables[i % componentCount], (ushort)(inputWords[position] - prediction));
      }
   }
   
   /// <summary>
   /// Takes the same path as EncodeByteRow, counting each wrapped difference into its component's
   /// histogram instead of writing it.
   /// </summary>
   private void CountByteRow(int[][] histograms, int sampleCount, int position, int leftStride, int lineStride, byte predictor, ushort[] predictors)
   {
      for (int c = 0; c < componentCount; c++)
      {
         histograms[c][HuffmanTable.ExpandBuffer[(ushort)(inputBytes[position++] - predictors[c])]]++;
      }
      if (predictor < 1 || predictor > 7)
      {
         return;
      }
      for (int i = componentCount; i < sampleCount; i++, position++)
      {
         int prediction = (predictor == 5)
            ? inputBytes[position - leftStride] + (inputBytes[position - lineStride] - inputBytes[position - leftStride - lineStride] >> 1)
            : PredictByte(inputBytes, position, leftStride, lineStride, predictor);
         histograms[i % componentCount][HuffmanTable.ExpandBuffer[(ushort)(inputBytes[position] - prediction)]]++;
      }
   }
   
   /// <summary>
   /// Word version of CountByteRow, feeding BuildHistograms when inputWords is set.
   /// </summary>
   private void CountWordRow(int[][] histograms, int sampleCount, int position, int leftStride, int lineStride, byte predictor, ushort[] predictors)
   {
      for (int c = 0; c < componentCount; c++)
      {
         histograms[c][HuffmanTable.ExpandBuffer[(ushort)(inputWords[position++] - predictors[c])]]++;
      }
      if (predictor < 1 || predictor > 7)
      {
         return;
      }
      for (int i = componentCount; i < sampleCount; i++, position++)
      {
         int prediction = (predictor == 5)
            ? inputWords[position - leftStride] + ((ushort)(sbyte)inputWords[position - lineStride] - (ushort)(sbyte)inputWords[position - leftStride - lineStride] >> 1)
            : PredictWord(inputWords, position, leftStride, lineStride, predictor);
         // Histograms are chosen by i % componentCount, which follows the interleaved component
         // order.
         histograms[i % componentCount][HuffmanTable.ExpandBuffer[(ushort)(inputWords[position] - prediction)]]++;
      }
   }
}
