/*
 * Codes lossless-JPEG pixel data in both directions. Decoding turns Huffman-coded differences back
 * into samples using neighbour predictors. Encoding writes headers and tables, then each row as
 * differences from the same predictors, and GetCodeLength chooses the predictor by estimated bit
 * cost. The scan's predictor selection is stored in spectralStart; once Flushed is set,
 * GetPrecision maps 5–7 to signed variants 15–17, which only the 16-bit decode path handles. Rows
 * must be processed in order because, after the first row, every predictor reads the row above,
 * and the restart counter unusedCount carries across rows and scans.
 */
using System;
using System.IO;
using WelroVo;
using WelroVo.DicomCodecs;

internal class JpegLosslessDecoder : DicomPixelCodec2
{
    /// <summary>
    /// When true, GetPrecision adds 10 to selections 5–7 and TryDecode skips its comparison.
    /// TryDecode sets it and nothing here clears it, so later calls take the single-pass route.
    /// </summary>
    internal bool Flushed;

    public JpegLosslessDecoder(Stream inStream, Array outArray, ReadBehaviours readBehaviour)
        : base(inStream, outArray, readBehaviour)
    {
    }

    public JpegLosslessDecoder(Array inArray, Stream outStream, WriteBehaviours writeBehaviour)
        : base(inArray, outStream, writeBehaviour)
    {
    }

    /// <summary>
    /// For example, a stored 6 reads back as 6 until Flushed is set, then as 16; selections below 5
    /// are never shifted.
    /// </summary>
    public byte GetPrecision()
    {
        return (byte)(spectralStart + (Flushed && spectralStart >= 5 ? 10 : 0));
    }

    public void SetPrecision(byte value)
    {
        // Stores the raw selection; the Flushed remapping happens only when it is read back.
        spectralStart = value;
    }

    protected override ColourSpace[] GetMarkers()
    {
        return new[] { ColourSpace.LosslessFrame };
    }

    /// <summary>
    /// Decodes the input. When bad-compression checking is on and Flushed is still false, data
    /// wider than 8 bits that uses predictors 5–7 is decoded both unsigned and signed, and the
    /// reading with the narrower value range is kept. That comparison path returns true whatever
    /// the decodes report.
    /// </summary>
    public bool TryDecode()
    {
        if (!JpegLossless.CheckForBadCompression || Flushed)
            return ReadImageData(false);

        ReadImageData(true);
        // The pass with argument true runs before the predictor check; rewinding lets the next
        // pass start from the beginning.
        inputStream.Position = 0;
        // Predictors 1–4 and 8-bit data have no signed variant, so one ordinary decode is enough.
        if (GetPrecision() < 5 || precision <= 8)
            return ReadImageData(false);

        // The first full decode uses unsigned predictors 5–7, and its value range is the baseline.
        ReadImageData(false);
        int range = GetValueRange();
        inputStream.Position = 0;
        // Clearing trailerSeen and rewinding lets the stream be read again; setting Flushed makes
        // this pass use predictors 15–17.
        trailerSeen = false;
        Flushed = true;
        // The second pass decodes into a fresh buffer so the first result survives. If its range
        // is narrower, it is copied into the original array; BlockCopy counts bytes, hence the
        // factor 2. readShorts stays pointing at the new buffer.
        ushort[] original = readShorts;
        readShorts = new ushort[original.Length];
        ReadImageData(false);
        if (GetValueRange() < range)
            Buffer.BlockCopy(readShorts, 0, original, 0, readShorts.Length * 2);
        return true;
    }

    /// <summary>
    /// Gives the spread between the largest and smallest decoded 16-bit sample, e.g. samples 10,
    /// 4000 and 12 give 3990; TryDecode prefers the smaller spread.
    /// </summary>
    private int GetValueRange()
    {
        int max = int.MinValue;
        int min = int.MaxValue;
        ushort[] values = readShorts;
        for (int i = 0; i < values.Length; i++)
        {
            ushort value = values[i];
            max = Math.Max(max, value);
            min = Math.Min(min, value);
        }
        return max - min;
    }

    /// <summary>
    /// Writes a complete image. AllocateTables must run first because the header writers and the
    /// encoder read the component and table arrays it fills. The scan header receives 0 and the
    /// last scan component index, and the argument passed to WriteSampleByte is ignored.
    /// </summary>
    public void BeginDecode()
    {
        AllocateTables();
        WriteComments();
        WriteFrameHeader();
        WriteHuffmanTables();
        WriteScanHeader(0, (byte)(scanComponentCount - 1));
        WriteSampleByte(0);
        WriteEndOfImage(true);
    }

    /// <summary>
    /// Encodes every source row, from sourceShorts if set and otherwise from sourceBytes, in the
    /// same order and with the same predictions that ReconstructPixels uses when decoding.
    /// </summary>
    protected override void WriteSampleByte(byte sample)
    {
        int components = scanComponentCount;
        int lineLength = scanComponentCount * width;
        ushort[] initial = ArrayFactory.e(scanComponentCount);
        HuffmanTable[] tables = new HuffmanTable[4];
        for (int i = 0; i < scanComponentCount; i++)
        {
            tables[i] = dcTables[scanDcTables[i]];
            // The first sample's prediction is half the sample range, e.g. 1 << 11 = 2048 for
            // 12-bit data. tables has four entries, so at most four scan components fit.
            initial[i] = (ushort)(1 << (precision - 1));
        }

        if (sourceShorts != null)
        {
            // Row 0 uses predictor 1 because predictors 2–7 read the row above, which row 0 lacks.
            EncodeShortRow(tables, lineLength, 0, components, lineLength, 1, initial);
            for (int row = 1; row < height; row++)
            {
                // Each later row's leading samples are predicted from the samples directly above
                // them, exactly as the decoder does.
                for (int i = 0; i < scanComponentCount; i++)
                    initial[i] = sourceShorts[(row - 1) * lineLength + i];
                EncodeShortRow(tables, lineLength, row * lineLength, components, lineLength, GetPrecision(), initial);
            }
        }
        else
        {
            EncodeByteRow(tables, lineLength, 0, components, lineLength, 1, initial);
            for (int row = 1; row < height; row++)
            {
                for (int i = 0; i < scanComponentCount; i++)
                    initial[i] = sourceBytes[(row - 1) * lineLength + i];
                EncodeByteRow(tables, lineLength, row * lineLength, components, lineLength, GetPrecision(), initial);
            }
        }

        FlushBits(65535);
    }

    /// <summary>
    /// Walks the source exactly as WriteSampleByte does, but only counts the LookupTable index of
    /// each difference per component for the given predictor. Nothing is written.
    /// </summary>
    internal int[][] CreateHistograms(byte predictor)
    {
        int components = scanComponentCount;
        int lineLength = scanComponentCount * width;
        ushort[] initial = ArrayFactory.e(scanComponentCount);
        int[][] histograms = new int[scanComponentCount][];
        for (int i = 0; i < scanComponentCount; i++)
        {
            histograms[i] = ArrayFactory.b(257);
            initial[i] = (ushort)(1 << (precision - 1));
        }

        if (sourceShorts != null)
        {
            CountShortRow(histograms, lineLength, 0, components, lineLength, 1, initial);
            for (int row = 1; row < height; row++)
            {
                for (int i = 0; i < scanComponentCount; i++)
                    initial[i] = sourceShorts[(row - 1) * lineLength + i];
                CountShortRow(histograms, lineLength, row * lineLength, components, lineLength, predictor, initial);
            }
        }
        else
        {
            CountByteRow(histograms, lineLength, 0, components, lineLength, 1, initial);
            for (int row = 1; row < height; row++)
            {
                for (int i = 0; i < scanComponentCount; i++)
                    initial[i] = sourceBytes[(row - 1) * lineLength + i];
                CountByteRow(histograms, lineLength, row * lineLength, components, lineLength, predictor, initial);
            }
        }

        return histograms;
    }

    /// <summary>
    /// Describes a frame where component i has id i, 1×1 sampling and quantisation table 0, and a
    /// scan where component i uses DC table i and AC table 0.
    /// </summary>
    protected void AllocateTables()
    {
        currentMarker = ColourSpace.LosslessFrame;
        componentIds = ArrayFactory.g(frameComponentCount);
        horizontalFactors = ArrayFactory.g(frameComponentCount);
        verticalFactors = ArrayFactory.g(frameComponentCount);
        quantTableIds = ArrayFactory.g(frameComponentCount);
        for (byte i = 0; i < frameComponentCount; i++)
        {
            componentIds[i] = i;
            horizontalFactors[i] = 1;
            verticalFactors[i] = 1;
            quantTableIds[i] = 0;
        }

        scanComponentIds = ArrayFactory.g(scanComponentCount);
        scanDcTables = ArrayFactory.g(scanComponentCount);
        scanAcTables = ArrayFactory.g(scanComponentCount);
        // This loop runs to frameComponentCount while the scan arrays hold scanComponentCount
        // entries, so the scan count must be at least the frame count.
        for (byte i = 0; i < frameComponentCount; i++)
        {
            scanComponentIds[i] = i;
            scanDcTables[i] = i;
            scanAcTables[i] = 0;
        }
    }

    /// <summary>
    /// Returns the predictor from 1–4 with the smallest estimated output, counting each difference
    /// as code length plus its category's extra bits. For example, 10 differences in category 3
    /// with a 4-bit code cost 10 × 7 = 70 bits. Only a strictly smaller total replaces the best, so
    /// ties keep the lower predictor. Each candidate re-walks the whole image.
    /// </summary>
    public byte GetCodeLength()
    {
        int bestLength = int.MaxValue;
        byte bestPredictor = 0;
        for (byte predictor = 1; predictor <= 4; predictor++)
        {
            int length = 0;
            int[][] histograms = CreateHistograms(predictor);
            for (byte component = 0; component < scanComponentCount; component++)
            {
                byte[] lengths;
                byte[] values;
                // Passing a clone keeps the counts intact for the sum below, whatever the builder
                // does with its input.
                HuffmanTable.BuildDecodeTables(histograms[component].Clone() as int[], out lengths, out values);
                byte[] sizes = HuffmanTable.BuildTable(lengths, values);
                for (int category = 0; category <= 16; category++)
                    length += histograms[component][category] * (sizes[category] + category);
            }

            if (length < bestLength)
            {
                bestLength = length;
                bestPredictor = predictor;
            }
        }

        return bestPredictor;
    }

    /// <summary>
    /// Moves a decoded scan's samples into the frame-interleaved output and undoes the point
    /// transform. A scan is direct when it carries every frame component in frame order. A
    /// single-component frame counts as direct whenever the scan is not smaller than the frame.
    /// </summary>
    protected override void FinishScan()
    {
        bool direct = true;
        if (scanComponentCount < frameComponentCount)
        {
            direct = false;
        }
        else if (frameComponentCount > 1)
        {
            for (int i = 0; i < scanComponentCount; i++)
            {
                if (scanComponentIds[i] != componentIds[i])
                    direct = false;
            }
        }

        byte[] bytes = null;
        ushort[] shorts = null;
        // Direct scans decode straight into readBytes or readShorts. Other scans go to a scratch
        // buffer holding scanComponentCount samples per pixel.
        if (direct)
        {
            bytes = readBytes;
            shorts = readShorts;
        }
        else if (readShorts != null)
        {
            shorts = ArrayFactory.e(width * height * scanComponentCount);
        }
        else
        {
            bytes = ArrayFactory.g(width * height * scanComponentCount);
        }

        ReconstructPixels(bytes, shorts);

        if (!direct)
        {
            // Scatters each scan component to its frame slot. For example, with a three-component
            // frame and a scan carrying only id 2, pixel 5 goes from scratch index 5 to output
            // index 5 × 3 + 2 = 17.
            for (int scanIndex = 0; scanIndex < scanComponentCount; scanIndex++)
            {
                int frameIndex = -1;
                for (int i = 0; i < frameComponentCount; i++)
                {
                    // There is no break, so a duplicated id takes the last match; ids absent from
                    // the frame are skipped.
                    if (componentIds[i] == scanComponentIds[scanIndex])
                        frameIndex = i;
                }

                if (frameIndex == -1)
                    continue;

                if (readShorts != null)
                {
                    for (int pixel = 0; pixel < width * height; pixel++)
                        readShorts[pixel * frameComponentCount + frameIndex] = shorts[pixel * scanComponentCount + scanIndex];
                }
                else
                {
                    for (int pixel = 0; pixel < width * height; pixel++)
                        readBytes[pixel * frameComponentCount + frameIndex] = bytes[pixel * scanComponentCount + scanIndex];
                }
            }
        }

        // Decoded values were reduced by successiveLow, so they are shifted back, e.g. 300 with
        // shift 2 becomes 1200. Byte samples keep only the low 8 bits.
        if (successiveLow == 0)
            return;

        if (readShorts != null)
        {
            for (int i = 0; i < width * height * scanComponentCount; i++)
                readShorts[i] <<= successiveLow;
        }
        else
        {
            for (int i = 0; i < width * height * scanComponentCount; i++)
                readBytes[i] <<= successiveLow;
        }
    }

    /// <summary>
    /// Decodes every row of one scan into whichever buffer is non-null.
    /// </summary>
    protected void ReconstructPixels(byte[] bytes, ushort[] shorts)
    {
        int components = scanComponentCount;
        int lineLength = scanComponentCount * width;
        ushort[] initial = ArrayFactory.e(scanComponentCount);
        HuffmanTable[] tables = new HuffmanTable[4];
        // pendingFlag starts true, so the first row, and any row after a restart, predicts its
        // leading samples from half the range reduced by the point transform. For example,
        // precision 16 with successiveLow 2 gives 1 << 13 = 8192. The check also keeps the (row -
        // 1) index from being read for row 0.
        pendingFlag = true;
        for (int i = 0; i < scanComponentCount; i++)
            tables[i] = dcTables[scanDcTables[i]];

        FillBitBuffer(0);
        // Row 0 uses predictor 1; every later row, including one after a restart, uses
        // GetPrecision.
        byte predictor = 1;

        if (shorts != null)
        {
            for (int row = 0; row < height; row++)
            {
                for (int i = 0; i < scanComponentCount; i++)
                    initial[i] = pendingFlag ? (ushort)(1 << (precision - successiveLow - 1)) : shorts[(row - 1) * lineLength + i];
                DecodeShortRow(shorts, tables, lineLength, row * lineLength, components, lineLength, predictor, initial, row == height - 1);
                predictor = GetPrecision();
            }
            return;
        }

        for (int row = 0; row < height; row++)
        {
            for (int i = 0; i < scanComponentCount; i++)
                initial[i] = pendingFlag ? (ushort)(1 << (precision - successiveLow - 1)) : bytes[(row - 1) * lineLength + i];
            DecodeByteRow(bytes, tables, lineLength, row * lineLength, components, lineLength, predictor, initial, row == height - 1);
            predictor = GetPrecision();
        }
    }

    private ushort ReadDifference(HuffmanTable table, bool fastLookup)
    {
        return fastLookup ? ReadHuffmanSymbol(table) : ReadHuffmanCode(table);
    }

    /// <summary>
    /// Each row adds count samples to unusedCount: one here plus count − 1 here. A restart is
    /// flagged only when the total lands exactly on a multiple of restartInterval at a row end, and
    /// never after the last row. For example, with interval 512 and a 512-sample row, row 0 ends at
    /// 512, giving index (1 − 1) % 8 = 0; row 8 ends at 4608, giving (9 − 1) % 8 = 0.
    /// </summary>
    private void CompleteRow(int count, bool lastRow)
    {
        unusedCount += count - 1;
        pendingFlag = restartInterval != 0 && unusedCount % restartInterval == 0 && !lastRow;
        if (pendingFlag)
            ResetAfterSegment((unusedCount / restartInterval - 1) % 8);
    }

    /// <summary>
    /// step is the distance between consecutive samples of one component, and lineLength is the
    /// number of samples per row. Sums are cast to byte, so they wrap modulo 256. Selections
    /// outside 1–7 leave the rest of the row unwritten, yet CompleteRow still counts the full row.
    /// </summary>
    private void DecodeByteRow(byte[] output, HuffmanTable[] tables, int count, int offset, int step, int lineLength, byte predictor, ushort[] initial, bool lastRow)
    {
        // The symbol lookup is used only for a single component with adjacent samples and codes no
        // longer than 16 bits.
        bool fastLookup = scanComponentCount == 1 && step == 1 && tables[0].MaxCodeLength <= 16;
        for (int i = 0; i < scanComponentCount; i++)
            output[offset++] = (byte)(initial[i] + ReadDifference(tables[i], fastLookup));
        unusedCount++;

        if (predictor >= 1 && predictor <= 7)
        {
            for (int i = scanComponentCount; i < count; i++)
            {
                ushort difference = ReadDifference(tables[i % scanComponentCount], fastLookup);
                output[offset] = (byte)(PredictByte(output, offset, step, lineLength, predictor) + difference);
                offset++;
            }
        }

        CompleteRow(count, lastRow);
    }

    /// <summary>
    /// Is the 16-bit counterpart of DecodeByteRow. It always uses the general code reader and also
    /// accepts the signed selections 15–17.
    /// </summary>
    private void DecodeShortRow(ushort[] output, HuffmanTable[] tables, int count, int offset, int step, int lineLength, byte predictor, ushort[] initial, bool lastRow)
    {
        for (int i = 0; i < scanComponentCount; i++)
        {
            ushort difference = ReadHuffmanCode(tables[i]);
            output[offset++] = (ushort)(initial[i] + difference);
        }
        unusedCount++;

        if ((predictor >= 1 && predictor <= 7) || (predictor >= 15 && predictor <= 17))
        {
            for (int i = scanComponentCount; i < count; i++)
            {
                ushort difference = ReadHuffmanCode(tables[i % scanComponentCount]);
                output[offset] = (ushort)(PredictShort(output, offset, step, lineLength, predictor) + difference);
                offset++;
            }
        }

        CompleteRow(count, lastRow);
    }

    /// <summary>
    /// Ra is offset − step (the previous sample of the same component), Rb is the sample above and
    /// Rc is the one above-left. The math is done in int, so the result can leave 0–255: predictor
    /// 4 with Ra 200, Rb 250 and Rc 100 gives 350. Unknown selections predict 0.
    /// </summary>
    private static int PredictByte(byte[] data, int offset, int step, int lineLength, byte predictor)
    {
        switch (predictor)
        {
            case 1:
                return data[offset - step];
            case 2:
                return data[offset - lineLength];
            case 3:
                return data[offset - step - lineLength];
            case 4:
                return data[offset - step] + data[offset - lineLength] - data[offset - step - lineLength];
            case 5:
                return data[offset - step] + ((data[offset - lineLength] - data[offset - step - lineLength]) >> 1);
            case 6:
                return data[offset - lineLength] + ((data[offset - step] - data[offset - step - lineLength]) >> 1);
            case 7:
                return (data[offset - step] + data[offset - lineLength]) >> 1;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Cases 1–7 treat samples as unsigned. Cases 15–17 reinterpret each neighbour as signed 16-bit
    /// first, so Ra 0xFFFE with Rb 2 gives 0 under 17 but 32768 under 7.
    /// </summary>
    private static int PredictShort(ushort[] data, int offset, int step, int lineLength, byte predictor)
    {
        switch (predictor)
        {
            case 1:
                return data[offset - step];
            case 2:
                return data[offset - lineLength];
            case 3:
                return data[offset - step - lineLength];
            case 4:
                return data[offset - step] + data[offset - lineLength] - data[offset - step - lineLength];
            case 5:
                return data[offset - step] + ((data[offset - lineLength] - data[offset - step - lineLength]) >> 1);
            case 6:
                return data[offset - lineLength] + ((data[offset - step] - data[offset - step - lineLength]) >> 1);
            case 7:
                return (data[offset - step] + data[offset - lineLength]) >> 1;
            case 15:
                return (short)data[offset - step] + (((short)data[offset - lineLength] - (short)data[offset - step - lineLength]) >> 1);
            case 16:
                return (short)data[offset - lineLength] + (((short)data[offset - step] - (short)data[offset - step - lineLength]) >> 1);
            case 17:
                return (short)(((short)data[offset - step] + (short)data[offset - lineLength]) >> 1);
            default:
                return 0;
        }
    }

    /// <summary>
    /// Applies the same formulas as PredictByte to sourceBytes, so the encoder predicts exactly
    /// what the decoder will reconstruct.
    /// </summary>
    private int PredictSourceByte(int offset, int step, int lineLength, byte predictor)
    {
        byte[] data = sourceBytes;
        switch (predictor)
        {
            case 1:
                return data[offset - step];
            case 2:
                return data[offset - lineLength];
            case 3:
                return data[offset - step - lineLength];
            case 4:
                return data[offset - step] + data[offset - lineLength] - data[offset - step - lineLength];
            case 5:
                return data[offset - step] + ((data[offset - lineLength] - data[offset - step - lineLength]) >> 1);
            case 6:
                return data[offset - lineLength] + ((data[offset - step] - data[offset - step - lineLength]) >> 1);
            case 7:
                return (data[offset - step] + data[offset - lineLength]) >> 1;
            default:
                return 0;
        }
    }

    /// <summary>
    /// The leading samples subtract initial, and the ushort cast wraps negative values, e.g. 100 −
    /// 128 becomes 65508. Selections outside 1–7 write only those leading samples.
    /// </summary>
    private void EncodeByteRow(HuffmanTable[] tables, int count, int offset, int step, int lineLength, byte predictor, ushort[] initial)
    {
        for (int i = 0; i < scanComponentCount; i++)
            WriteHuffmanRun(tables[i], (ushort)(sourceBytes[offset++] - initial[i]));

        if (predictor < 1 || predictor > 7)
            return;

        for (int i = scanComponentCount; i < count; i++)
        {
            WriteHuffmanRun(tables[i % scanComponentCount], (ushort)(sourceBytes[offset] - PredictSourceByte(offset, step, lineLength, predictor)));
            offset++;
        }
    }

    /// <summary>
    /// Uses PredictShort but still accepts only 1–7, so the signed variants are never produced when
    /// encoding.
    /// </summary>
    private void EncodeShortRow(HuffmanTable[] tables, int count, int offset, int step, int lineLength, byte predictor, ushort[] initial)
    {
        for (int i = 0; i < scanComponentCount; i++)
            WriteHuffmanRun(tables[i], (ushort)(sourceShorts[offset++] - initial[i]));

        if (predictor < 1 || predictor > 7)
            return;

        for (int i = scanComponentCount; i < count; i++)
        {
            WriteHuffmanRun(tables[i % scanComponentCount], (ushort)(sourceShorts[offset] - PredictShort(sourceShorts, offset, step, lineLength, predictor)));
            offset++;
        }
    }

    /// <summary>
    /// Mirrors EncodeByteRow, with the same wrapping and the same 1–7 limit, so the counts describe
    /// exactly the differences that would be written.
    /// </summary>
    private void CountByteRow(int[][] histograms, int count, int offset, int step, int lineLength, byte predictor, ushort[] initial)
    {
        for (int i = 0; i < scanComponentCount; i++)
            histograms[i][HuffmanTable.LookupTable[(ushort)(sourceBytes[offset++] - initial[i])]]++;

        if (predictor < 1 || predictor > 7)
            return;

        for (int i = scanComponentCount; i < count; i++)
        {
            histograms[i % scanComponentCount][HuffmanTable.LookupTable[(ushort)(sourceBytes[offset] - PredictSourceByte(offset, step, lineLength, predictor))]]++;
            offset++;
        }
    }

    /// <summary>
    /// Is the 16-bit mirror of EncodeShortRow, used by CreateHistograms.
    /// </summary>
    private void CountShortRow(int[][] histograms, int count, int offset, int step, int lineLength, byte predictor, ushort[] initial)
    {
        for (int i = 0; i < scanComponentCount; i++)
            histograms[i][HuffmanTable.LookupTable[(ushort)(sourceShorts[offset++] - initial[i])]]++;

        if (predictor < 1 || predictor > 7)
            return;

        for (int i = scanComponentCount; i < count; i++)
        {
            histograms[i % scanComponentCount][HuffmanTable.LookupTable[(ushort)(sourceShorts[offset] - PredictShort(sourceShorts, offset, step, lineLength, predictor))]]++;
            offset++;
        }
    }
}
