/*
 * Codes images as lossless JPEG: each sample is sent as the 16-bit wrapped difference from a
 * prediction built from its left, above and above-left neighbours of the same component, with one
 * Huffman table per component. Encoding runs InitializeTables, writes the headers, then
 * WriteSample walks the rows: predictor 1 for the first row, Precision for the rest.
 * ComputeBitLength compares predictors 1 to 4 by counting symbols through CreateCodeTables for
 * each. Decoding starts in DecodeFrame, which drives the base ReadSegments; ReadEndOfData decodes
 * the rows through DecodeSampleRows and DecodeLine, puts components in frame order and applies the
 * point transform. FinishLine tracks restart intervals through the shared PendingCount and
 * IsEncoded fields.
 */
using System;
using System.IO;
using WelroVo;

internal class JpegLosslessCodec : JpegCodec
{
    //-------------------------------------------
    // Add 10 to the point transform when this is true.
    //
    internal bool HasExtendedRange;

    /// <summary>
    /// Both constructors only forward to the base class, so HasExtendedRange starts false and
    /// Precision first reports SpectralStart unchanged.
    /// </summary>
    public JpegLosslessCodec(Stream inputstream, Array comparray, ReadBehaviours rb) : base(inputstream, comparray, rb) {}

    public JpegLosslessCodec(Array uncomparray, Stream outputstream, WriteBehaviours wb) : base(uncomparray, outputstream, wb) {}

    //---------------------------------------------------------------------------------
    // Predictor selection, raised by 10 for the extended range retry.
    public byte Precision
    {
        set
        {
            // The setter stores the raw value; the +10 is added only on read, so writing 6 and
            // then setting HasExtendedRange reads back 16.
            SpectralStart = value;
        }
        get
        {
            // Only values of 5 and above are raised: 5 becomes 15, 6 becomes 16 and 7 becomes 17.
            // These are the signed cases in the 16-bit DecodeLine. Values 1 to 4 read back
            // unchanged either way.
            return (byte)(SpectralStart + ((HasExtendedRange && SpectralStart >= 5) ? 10 : 0));
        }
    }

    //---------------------------------------------------------------------------------
    // Only the lossless start of frame is handled here.
    protected override JpegMarker[] SupportedMarkers()
    {
        // A new one-element array is built on every call, so a caller that changes it does not
        // alter later results.
        return new JpegMarker[] { JpegMarker.StartOfFrameLossless };
    }

    //---------------------------------------------------------
    // Decodes the frame; high precision data with a large
    // predictor value is decoded a second time with the
    // extended range and the result with the smaller range kept.
    //
    public bool DecodeFrame()
    {
        // The single plain decode is used when the check is switched off. It is also used once the
        // retry has already happened, because HasExtendedRange is set below and stays true, so a
        // second call never loops into another retry.
        if (!WelroVo.DicomCodecs.JpegLossless.CheckForBadCompression || HasExtendedRange)
            return base.ReadSegments(false);

        // The first pass uses the true flag. The checks that follow read Precision and
        // SamplePrecision after it, and the stream is rewound so the next pass starts from the
        // beginning again.
        base.ReadSegments(true);
        Input.Position = 0;

        // HasExtendedRange is still false here, so Precision equals SpectralStart. Predictors 1 to
        // 4, or samples of 8 bits or fewer, get just one normal decode.
        if (Precision < 5 || SamplePrecision <= 8)
            return base.ReadSegments(false);

        base.ReadSegments(false);
        // The value range of the normal decode is the yardstick for the retry: for example 0 to
        // 65535 gives 65535.
        int range = MaxPixelValue();
        Input.Position = 0;
        // Rewinding and clearing IsEndOfImage return the reader to its starting state for the
        // second pass. From here on, Precision reports 15 to 17 so the signed predictor cases are
        // used.
        IsEndOfImage = false;
        HasExtendedRange = true;
        // The first result is kept in original and the second pass gets a fresh array of the same
        // length, so the retry cannot overwrite the first decode.
        ushort[] original = ReadShorts;
        ReadShorts = new ushort[original.Length];
        base.ReadSegments(false);

        // The extended result replaces the first only when its range is strictly smaller, e.g.
        // 4095 against 65535. BlockCopy counts bytes, hence Length * 2 for ushort data. The copy
        // goes into the array that held the first decode.
        if (MaxPixelValue() < range)
            Buffer.BlockCopy(ReadShorts, 0, original, 0, ReadShorts.Length * 2);

        // True is returned whatever the second pass yielded.
        return true;
    }

    //-------------------------------------------
    // Scan the frame and find the max and min
    // value, return the difference / range.
    private int MaxPixelValue()
    {
        // Starting at the extreme opposite values lets the first pixel set both Max and Min.
        int Max = int.MinValue;
        int Min = int.MaxValue;

        ushort[] tmpData = ReadShorts;

        for (int i = 0; i < tmpData.Length; i++)
        {
            ushort Pixel = tmpData[i];

            Max = Math.Max(Max, Pixel);
            Min = Math.Min(Min, Pixel);
        }

        // For pixels {3, 10, 7} this gives 10 − 3 = 7. In the default unchecked context, an empty
        // array gives int.MinValue − int.MaxValue, which wraps to 1.
        return Max - Min;
    }

    //---------------------------------------------------------
    // Writes the complete lossless stream.
    //
    public void Initialize()
    {
        // The order follows the stream layout. The tables must be filled before the frame header
        // is written. Frame, Huffman tables and scan header come before the coded samples, and the
        // end marker comes last.
        InitializeTables();
        WriteComments();
        WriteStartOfFrame();
        WriteHuffmanTables();
        WriteScanComponents(0, (byte)(ComponentCount - 1));
        WriteSample(0);
        base.WriteEndMarker(true);
    }

    //---------------------------------------------------------
    // Encodes all rows, the first with predictor 1 and the
    // others with the selected predictor.
    //
    protected override void WriteSample(byte sample)
    {
        // components and lineLength are passed on as strides. components steps to the same
        // component in the previous pixel, and lineLength steps to the row above.
        int components = ComponentCount;
        int lineLength = ComponentCount * Width;
        ushort[] predictors = DicomUtilities.AllocateUShorts(ComponentCount);
        // Four slots are allocated, so at most four components can be given a table here.
        HuffmanTable[] tables = new HuffmanTable[4];

        for (int c = 0; c < ComponentCount; c++)
        {
            // Each component's table is picked through its DcTableIds entry from AcTables;
            // InitializeTables sets that entry to the component's own index.
            tables[c] = AcTables[DcTableIds[c]];
            // The first sample of the image is predicted from the mid value of the sample range,
            // e.g. 1 << 11 = 2048 for 12-bit data or 128 for 8-bit data.
            predictors[c] = (ushort)(1 << (SamplePrecision - 1));
        }

        if (SourceShorts != null)
        {
            // The first row has no row above, so it is coded with predictor 1 (left neighbour).
            // Only its first pixel uses the mid value.
            EncodeShortLine(tables, lineLength, 0, components, lineLength, 1, predictors);
            for (int row = 1; row < Height; row++)
            {
                for (int c = 0; c < ComponentCount; c++)
                    predictors[c] = SourceShorts[(row - 1) * lineLength + c];
                EncodeShortLine(tables, lineLength, row * lineLength, components, lineLength, Precision, predictors);
            }
        }
        else
        {
            // The 8-bit path is taken whenever no 16-bit source is set, with the same row order
            // and predictor choice.
            EncodeByteLine(tables, lineLength, 0, components, lineLength, 1, predictors);
            for (int row = 1; row < Height; row++)
            {
                for (int c = 0; c < ComponentCount; c++)
                    predictors[c] = SourceBytes[(row - 1) * lineLength + c];
                EncodeByteLine(tables, lineLength, row * lineLength, components, lineLength, Precision, predictors);
            }
        }

        // Bits still held in the bit buffer are written out after the last row so the final codes
        // reach the stream.
        base.FlushBits(65535);
    }

    //---------------------------------------------------------------------------------
    // Counts the symbol frequencies per component for the given predictor.
    internal int[][] CreateCodeTables(byte predictor)
    {
        int components = ComponentCount;
        int lineLength = ComponentCount * Width;
        ushort[] predictors = DicomUtilities.AllocateUShorts(ComponentCount);
        // Each component gets its own counters, so the tables built from them can differ per
        // component.
        int[][] freqTables = new int[ComponentCount][];

        for (int c = 0; c < ComponentCount; c++)
        {
            // 257 counters per component, indexed by the symbol that HuffmanTable.ReverseLookup
            // gives for each difference.
            freqTables[c] = DicomUtilities.AllocateInts(257L);
            predictors[c] = (ushort)(1 << (SamplePrecision - 1));
        }

        if (SourceShorts != null)
        {
            // The traversal repeats WriteSample step for step, so the counts match what encoding
            // with this predictor would emit.
            CountShortLine(freqTables, lineLength, 0, components, lineLength, 1, predictors);
            for (int row = 1; row < Height; row++)
            {
                for (int c = 0; c < ComponentCount; c++)
                    predictors[c] = SourceShorts[(row - 1) * lineLength + c];
                // The predictor under test replaces Precision for all rows after the first. The
                // first row is always counted with predictor 1, just as it is encoded.
                CountShortLine(freqTables, lineLength, row * lineLength, components, lineLength, predictor, predictors);
            }
        }
        else
        {
            CountByteLine(freqTables, lineLength, 0, components, lineLength, 1, predictors);
            for (int row = 1; row < Height; row++)
            {
                for (int c = 0; c < ComponentCount; c++)
                    predictors[c] = SourceBytes[(row - 1) * lineLength + c];
                CountByteLine(freqTables, lineLength, row * lineLength, components, lineLength, predictor, predictors);
            }
        }

        return freqTables;
    }

    //---------------------------------------------------------------------------------
    // Frame and scan component tables in their natural order.
    protected void InitializeTables()
    {
        // Every frame component gets its index as id, 1×1 sampling and quantisation table 0.
        FrameMarker = JpegMarker.StartOfFrameLossless;
        ComponentIds = DicomUtilities.AllocateBytes(FrameComponentCount);
        HorizontalSampling = DicomUtilities.AllocateBytes(FrameComponentCount);
        VerticalSampling = DicomUtilities.AllocateBytes(FrameComponentCount);
        QuantTableIds = DicomUtilities.AllocateBytes(FrameComponentCount);

        for (byte i = 0; i < FrameComponentCount; i++)
        {
            ComponentIds[i] = i;
            HorizontalSampling[i] = 1;
            VerticalSampling[i] = 1;
            QuantTableIds[i] = 0;
        }

        ScanComponentIds = DicomUtilities.AllocateBytes(ComponentCount);
        DcTableIds = DicomUtilities.AllocateBytes(ComponentCount);
        AcTableIds = DicomUtilities.AllocateBytes(ComponentCount);

        // This loop fills arrays sized by ComponentCount but runs to FrameComponentCount, so it
        // relies on ComponentCount being at least FrameComponentCount.
        for (byte i = 0; i < FrameComponentCount; i++)
        {
            ScanComponentIds[i] = i;
            // Giving component i the table id i is what lets WriteSample and DecodeSampleRows
            // fetch a separate table per component through DcTableIds.
            DcTableIds[i] = i;
            AcTableIds[i] = 0;
        }
    }

    //---------------------------------------------------------------------------------
    // Returns the predictor (1 to 4) that gives the fewest coded bits.
    public byte ComputeBitLength()
    {
        // bestPredictor stays 0 only if no total is below int.MaxValue.
        int best = int.MaxValue;
        byte bestPredictor = 0;

        for (byte predictor = 1; predictor <= 4; predictor++)
        {
            int total = 0;
            // Each candidate predictor costs a full counting pass over the image, so the choice
            // takes four passes.
            int[][] freqTables = CreateCodeTables(predictor);

            for (int c = 0; c < ComponentCount; c++)
            {
                byte[] bits, values;
                // The frequency table is cloned because BuildCodes may change the array it
                // is given, and the counts are still needed for the total below.
                HuffmanTable.BuildCodes(freqTables[c].Clone() as int[], out bits, out values);
                // codeMap is used as the code length of each symbol, built from the Huffman code
                // derived from that component's counts.
                byte[] codeMap = HuffmanTable.BuildLookup(bits, values);

                for (int i = 0; i <= 16; i++)
                    total += freqTables[c][i] * (codeMap[i] + i);
            }

            // The comparison is strict, so on equal totals the lower predictor number wins.
            if (total < best)
            {
                best = total;
                bestPredictor = predictor;
            }
        }

        return bestPredictor;
    }

    //---------------------------------------------------------------
    // Decodes the scan, puts the components back in frame order
    // when the scan order differs, and applies the point transform.
    //
    protected override void ReadEndOfData()
    {
        // The scan can be decoded straight into the output only if it holds every frame component
        // and lists them in the frame's id order.
        bool inFrameOrder = true;

        if (ComponentCount < FrameComponentCount)
            inFrameOrder = false;
        else if (FrameComponentCount > 1)
        {
            for (int i = 0; i < ComponentCount; i++)
            {
                // A single mismatch anywhere forces the reorder path. With one frame component,
                // ids are not compared at all.
                if (ScanComponentIds[i] != ComponentIds[i])
                    inFrameOrder = false;
            }
        }

        byte[] bytes = null;
        ushort[] shorts = null;

        if (inFrameOrder)
        {
            // In frame order, the rows decode straight into the output buffers and no copy
            // follows.
            bytes = ReadBytes;
            shorts = ReadShorts;
        }
        else if (ReadShorts != null)
            shorts = DicomUtilities.AllocateUShorts(Width * Height * ComponentCount);
        else
            bytes = DicomUtilities.AllocateBytes(Width * Height * ComponentCount);

        DecodeSampleRows(bytes, shorts);

        if (!inFrameOrder)
        {
            // Each scan component is scattered to its frame slot. With a 3-component frame and a
            // scan carrying only id 2, ComponentCount is 1 and frameIndex is 2, so ReadShorts[p *
            // 3 + 2] = shorts[p].
            for (int scan = 0; scan < ComponentCount; scan++)
            {
                int frameIndex = -1;
                for (int i = 0; i < FrameComponentCount; i++)
                {
                    // Ids are searched across the whole frame. If several match, the last one
                    // wins. A scan id with no match is skipped and its frame slots keep their
                    // earlier contents.
                    if (ComponentIds[i] == ScanComponentIds[scan])
                        frameIndex = i;
                }

                if (frameIndex == -1)
                    continue;

                if (ReadShorts != null)
                {
                    for (int p = 0; p < Width * Height; p++)
                        ReadShorts[p * FrameComponentCount + frameIndex] = shorts[p * ComponentCount + scan];
                }
                else
                {
                    for (int p = 0; p < Width * Height; p++)
                        ReadBytes[p * FrameComponentCount + frameIndex] = bytes[p * ComponentCount + scan];
                }
            }
        }

        // A point transform of 0 means samples were coded at full precision and need no shift.
        if (SuccessiveLow == 0)
            return;

        if (ReadShorts != null)
        {
            for (int i = 0; i < Width * Height * ComponentCount; i++)
                ReadShorts[i] <<= SuccessiveLow;
        }
        else
        {
            for (int i = 0; i < Width * Height * ComponentCount; i++)
                ReadBytes[i] <<= SuccessiveLow;
        }
    }

    //---------------------------------------------------------------
    // Decodes all rows into the 16 bit buffer when given, else into
    // the 8 bit buffer.
    //
    protected void DecodeSampleRows(byte[] bytes, ushort[] shorts)
    {
        int components = ComponentCount;
        int lineLength = ComponentCount * Width;
        ushort[] predictors = DicomUtilities.AllocateUShorts(ComponentCount);
        HuffmanTable[] tables = new HuffmanTable[4];
        // Starting with IsEncoded true makes the first row behave like the start of a restart
        // interval, with default predictions and predictor 1.
        IsEncoded = true;

        for (int c = 0; c < ComponentCount; c++)
            tables[c] = AcTables[DcTableIds[c]];

        // The bit buffer is primed before the first symbol is read.
        FillBitBuffer(0);
        byte predictor = 1;

        if (shorts != null)
        {
            for (int row = 0; row < Height; row++)
            {
                for (int c = 0; c < ComponentCount; c++)
                    predictors[c] = IsEncoded ? (ushort)(1 << (SamplePrecision - SuccessiveLow - 1)) : shorts[(row - 1) * lineLength + c];
                // The last-row flag stops FinishLine from looking for a restart segment after the
                // final row.
                DecodeLine(shorts, tables, lineLength, row * lineLength, components, lineLength, predictor, predictors, row == Height - 1);
                // The first row of the image and of each restart interval is decoded with
                // predictor 1; every later row uses the scan predictor.
                predictor = IsEncoded ? (byte)1 : Precision;
            }
        }
        else
        {
            for (int row = 0; row < Height; row++)
            {
                for (int c = 0; c < ComponentCount; c++)
                    predictors[c] = IsEncoded ? (ushort)(1 << (SamplePrecision - SuccessiveLow - 1)) : bytes[(row - 1) * lineLength + c];
                DecodeLine(bytes, tables, lineLength, row * lineLength, components, lineLength, predictor, predictors, row == Height - 1);
                predictor = IsEncoded ? (byte)1 : Precision;
            }
        }
    }

    //---------------------------------------------------------------------------------
    // Reads one difference with the decoder suited to the table depth.
    private ushort ReadDifference(HuffmanTable table, bool shortCodes)
    {
        // With shortCodes, DecodeValue reads the difference; otherwise DecodeSymbol does.
        return shortCodes ? DecodeValue(table) : DecodeSymbol(table);
    }

    //---------------------------------------------------------------------------------
    // Handles the restart interval after a decoded line.
    private void FinishLine(int count, bool isLast)
    {
        // PendingCount already had one added for the line's first pixel, so count / ComponentCount
        // - 1 brings it to the full number of pixels decoded; the restart interval counts pixels.
        PendingCount += count / ComponentCount - 1;
        // A restart is due when a nonzero interval divides the pixel count, unless this was the
        // last row. For example, starting from zero with Width 256, one component and
        // RestartInterval 512, this happens after the second row, when PendingCount reaches 512.
        IsEncoded = RestartInterval != 0 && PendingCount % RestartInterval == 0 && !isLast;
        if (IsEncoded)
            SkipSegment((PendingCount / RestartInterval - 1) % 8);
    }

    //---------------------------------------------------------------------------------
    // Decodes one line of 8 bit samples.
    private void DecodeLine(byte[] data, HuffmanTable[] tables, int count, int index, int components, int lineLength, byte predictor, ushort[] predictors, bool isLast)
    {
        // Only the first table is used on the single-component path. The general path below picks
        // one per component.
        HuffmanTable table = tables[0];

        // With one component, the left neighbour is index − 1, so the loops can carry it in the
        // local previous instead of reading it back.
        if (ComponentCount == 1 && components == 1)
        {
            // The decoder choice is made once per line from the table's size.
            bool shortCodes = table.TableSize <= 16;
            byte previous = (byte)(predictors[0] + ReadDifference(table, shortCodes));
            data[index++] = previous;
            // PendingCount gains one here for the first pixel, and FinishLine adds the rest of the
            // line.
            PendingCount++;

            switch (predictor)
            {
                case 1:
                    for (int i = 1; i < count; i++, index++)
                    {
                        ushort difference = ReadDifference(table, shortCodes);
                        // Sums are truncated to 8 bits, which undoes the encoder's 16-bit wrap.
                        // The encoder sends 4 − 250 as 65290, and (byte)(250 + 65290) gives 4
                        // again.
                        data[index] = previous = (byte)(previous + difference);
                    }
                    break;
                case 2:
                    for (int i = 1; i < count; i++, index++)
                    {
                        ushort difference = ReadDifference(table, shortCodes);
                        // Cases 2 and 3 do not update previous because they never read the left
                        // neighbour.
                        data[index] = (byte)(data[index - lineLength] + difference);
                    }
                    break;
                case 3:
                    for (int i = 1; i < count; i++, index++)
                    {
                        ushort difference = ReadDifference(table, shortCodes);
                        data[index] = (byte)(data[index - components - lineLength] + difference);
                    }
                    break;
                case 4:
                    for (int i = 1; i < count; i++, index++)
                    {
                        ushort difference = ReadDifference(table, shortCodes);
                        // The prediction is computed in int before the cast, so an intermediate
                        // negative value such as 3 + 2 − 9 still wraps correctly once the
                        // difference is added.
                        data[index] = previous = (byte)(previous + data[index - lineLength] - data[index - 1 - lineLength] + difference);
                    }
                    break;
                case 5:
                    for (int i = 1; i < count; i++, index++)
                    {
                        ushort difference = ReadDifference(table, shortCodes);
                        // >> on a negative int rounds toward minus infinity: (3 − 6) >> 1 is −2.
                        // The encoder uses the same expression, so both sides agree.
                        data[index] = previous = (byte)(previous + ((data[index - lineLength] - data[index - 1 - lineLength]) >> 1) + difference);
                    }
                    break;
                case 6:
                    for (int i = 1; i < count; i++, index++)
                    {
                        ushort difference = ReadDifference(table, shortCodes);
                        data[index] = previous = (byte)(data[index - lineLength] + ((previous - data[index - 1 - lineLength]) >> 1) + difference);
                    }
                    break;
                case 7:
                    for (int i = 1; i < count; i++, index++)
                    {
                        ushort difference = ReadDifference(table, shortCodes);
                        data[index] = previous = (byte)(((previous + data[index - lineLength]) >> 1) + difference);
                    }
                    break;
            }

            FinishLine(count, isLast);
            return;
        }

        // On the general path, the first sample of each component is predicted from predictors[c]
        // and decoded with that component's own table.
        for (int c = 0; c < ComponentCount; c++)
            data[index++] = (byte)(predictors[c] + DecodeSymbol(tables[c]));
        PendingCount++;

        switch (predictor)
        {
            case 1:
                for (int i = ComponentCount; i < count; i++, index++)
                {
                    // Lines start at a multiple of ComponentCount, so i % ComponentCount is the
                    // component of this sample. With 3 components, i = 7 uses table 1.
                    ushort difference = DecodeSymbol(tables[i % ComponentCount]);
                    // index − components is the same component in the pixel to the left, because
                    // the samples are interleaved.
                    data[index] = (byte)(data[index - components] + difference);
                }
                break;
            case 2:
                for (int i = ComponentCount; i < count; i++, index++)
                {
                    ushort difference = DecodeSymbol(tables[i % ComponentCount]);
                    data[index] = (byte)(data[index - lineLength] + difference);
                }
                break;
            case 3:
                for (int i = ComponentCount; i < count; i++, index++)
                {
                    ushort difference = DecodeSymbol(tables[i % ComponentCount]);
                    data[index] = (byte)(data[index - components - lineLength] + difference);
                }
                break;
            case 4:
                for (int i = ComponentCount; i < count; i++, index++)
                {
                    ushort difference = DecodeSymbol(tables[i % ComponentCount]);
                    data[index] = (byte)(data[index - components] + data[index - lineLength] - data[index - components - lineLength] + difference);
                }
                break;
            case 5:
                for (int i = ComponentCount; i < count; i++, index++)
                {
                    ushort difference = DecodeSymbol(tables[i % ComponentCount]);
                    data[index] = (byte)(data[index - components] + ((data[index - lineLength] - data[index - components - lineLength]) >> 1) + difference);
                }
                break;
            case 6:
                for (int i = ComponentCount; i < count; i++, index++)
                {
                    ushort difference = DecodeSymbol(tables[i % ComponentCount]);
                    data[index] = (byte)(data[index - lineLength] + ((data[index - components] - data[index - components - lineLength]) >> 1) + difference);
                }
                break;
            case 7:
                for (int i = ComponentCount; i < count; i++, index++)
                {
                    ushort difference = DecodeSymbol(tables[i % ComponentCount]);
                    data[index] = (byte)(((data[index - components] + data[index - lineLength]) >> 1) + difference);
                }
                break;
        }

        FinishLine(count, isLast);
    }

    //---------------------------------------------------------------------------------
    // Decodes one line of 16 bit samples.
    private void DecodeLine(ushort[] data, HuffmanTable[] tables, int count, int index, int components, int lineLength, byte predictor, ushort[] predictors, bool isLast)
    {
        // The 16-bit line uses the same layout as the general 8-bit path, but sums are truncated
        // to 16 bits.
        for (int c = 0; c < ComponentCount; c++)
        {
            ushort difference = DecodeSymbol(tables[c]);
            data[index++] = (ushort)(predictors[c] + difference);
        }
        PendingCount++;

        switch (predictor)
        {
            case 1:
                for (int i = ComponentCount; i < count; i++, index++)
                {
                    ushort difference = DecodeSymbol(tables[i % ComponentCount]);
                    // Sums wrap modulo 65536, matching the encoder's ushort differences.
                    data[index] = (ushort)(data[index - components] + difference);
                }
                break;
            case 2:
                for (int i = ComponentCount; i < count; i++, index++)
                {
                    ushort difference = DecodeSymbol(tables[i % ComponentCount]);
                    data[index] = (ushort)(data[index - lineLength] + difference);
                }
                break;
            case 3:
                for (int i = ComponentCount; i < count; i++, index++)
                {
                    ushort difference = DecodeSymbol(tables[i % ComponentCount]);
                    data[index] = (ushort)(data[index - components - lineLength] + difference);
                }
                break;
            case 4:
                for (int i = ComponentCount; i < count; i++, index++)
                {
                    ushort difference = DecodeSymbol(tables[i % ComponentCount]);
                    data[index] = (ushort)(data[index - components] + data[index - lineLength] - data[index - components - lineLength] + difference);
                }
                break;
            case 5:
                for (int i = ComponentCount; i < count; i++, index++)
                {
                    ushort difference = DecodeSymbol(tables[i % ComponentCount]);
                    data[index] = (ushort)(data[index - components] + ((data[index - lineLength] - data[index - components - lineLength]) >> 1) + difference);
                }
                break;
            case 6:
                for (int i = ComponentCount; i < count; i++, index++)
                {
                    ushort difference = DecodeSymbol(tables[i % ComponentCount]);
                    data[index] = (ushort)(data[index - lineLength] + ((data[index - components] - data[index - components - lineLength]) >> 1) + difference);
                }
                break;
            case 7:
                for (int i = ComponentCount; i < count; i++, index++)
                {
                    ushort difference = DecodeSymbol(tables[i % ComponentCount]);
                    data[index] = (ushort)(((data[index - components] + data[index - lineLength]) >> 1) + difference);
                }
                break;
            // Cases 15 to 17 are only reached through Precision when HasExtendedRange is set. They
            // mirror predictors 5 to 7 but read each neighbour as a signed 16-bit value.
            case 15:
                for (int i = ComponentCount; i < count; i++, index++)
                {
                    ushort difference = DecodeSymbol(tables[i % ComponentCount]);
                    // With above 0x8000 and above-left 0, predictor 5 uses (32768 − 0) >> 1 =
                    // 16384. This case reads above as −32768 and uses −16384 instead.
                    data[index] = (ushort)((short)data[index - components] + (((short)data[index - lineLength] - (short)data[index - components - lineLength]) >> 1) + difference);
                }
                break;
            case 16:
                for (int i = ComponentCount; i < count; i++, index++)
                {
                    ushort difference = DecodeSymbol(tables[i % ComponentCount]);
                    data[index] = (ushort)((short)data[index - lineLength] + (((short)data[index - components] - (short)data[index - components - lineLength]) >> 1) + difference);
                }
                break;
            case 17:
                for (int i = ComponentCount; i < count; i++, index++)
                {
                    ushort difference = DecodeSymbol(tables[i % ComponentCount]);
                    short left = (short)data[index - components];
                    short above = (short)data[index - lineLength];
                    short average = (short)((left + above) >> 1);
                    // With left 0xFFFE and above 4, the signed average is (−2 + 4) >> 1 = 1.
                    // Predictor 7 would give (65534 + 4) >> 1 = 32769.
                    data[index] = (ushort)(average + difference);
                }
                break;
        }

        FinishLine(count, isLast);
    }

    //---------------------------------------------------------------------------------------------
    // Encodes one line of 8 bit samples.
    private void EncodeByteLine(HuffmanTable[] tables, int count, int index, int components, int lineLength, byte predictor, ushort[] predictors)
    {
        // The first samples are coded against predictors[c]. The difference is cast to ushort, so
        // a negative result such as 5 − 7 is sent as 65534.
        for (int c = 0; c < ComponentCount; c++)
            EncodeCoefficient(tables[c], (ushort)(SourceBytes[index++] - predictors[c]));

        // The predictor formulas match those in the 8-bit DecodeLine, so a decoder rebuilding
        // left, above and above-left the same way recovers each sample exactly.
        switch (predictor)
        {
            case 1:
                for (int i = ComponentCount; i < count; i++, index++)
                    EncodeCoefficient(tables[i % ComponentCount], (ushort)(SourceBytes[index] - SourceBytes[index - components]));
                return;
            case 2:
                for (int i = ComponentCount; i < count; i++, index++)
                    EncodeCoefficient(tables[i % ComponentCount], (ushort)(SourceBytes[index] - SourceBytes[index - lineLength]));
                return;
            case 3:
                for (int i = ComponentCount; i < count; i++, index++)
                    EncodeCoefficient(tables[i % ComponentCount], (ushort)(SourceBytes[index] - SourceBytes[index - components - lineLength]));
                return;
            case 4:
                // Predictor 4 adds left and above and subtracts above-left, all in int, before the
                // difference is wrapped to 16 bits.
                for (int i = ComponentCount; i < count; i++, index++)
                    EncodeCoefficient(tables[i % ComponentCount], (ushort)(SourceBytes[index] - (SourceBytes[index - components] + SourceBytes[index - lineLength] - SourceBytes[index - components - lineLength])));
                return;
            case 5:
                for (int i = ComponentCount; i < count; i++, index++)
                    EncodeCoefficient(tables[i % ComponentCount], (ushort)(SourceBytes[index] - (SourceBytes[index - components] + ((SourceBytes[index - lineLength] - SourceBytes[index - components - lineLength]) >> 1))));
                return;
            case 6:
                for (int i = ComponentCount; i < count; i++, index++)
                    EncodeCoefficient(tables[i % ComponentCount], (ushort)(SourceBytes[index] - (SourceBytes[index - lineLength] + ((SourceBytes[index - components] - SourceBytes[index - components - lineLength]) >> 1))));
                return;
            case 7:
                for (int i = ComponentCount; i < count; i++, index++)
                    EncodeCoefficient(tables[i % ComponentCount], (ushort)(SourceBytes[index] - ((SourceBytes[index - components] + SourceBytes[index - lineLength]) >> 1)));
                return;
        }
    }

    //---------------------------------------------------------------------------------------------
    // Encodes one line of 16 bit samples.
    private void EncodeShortLine(HuffmanTable[] tables, int count, int index, int components, int lineLength, byte predictor, ushort[] predictors)
    {
        // The 16-bit encoder mirrors EncodeByteLine, reading SourceShorts instead.
        for (int c = 0; c < ComponentCount; c++)
            EncodeCoefficient(tables[c], (ushort)(SourceShorts[index++] - predictors[c]));

        switch (predictor)
        {
            case 1:
                for (int i = ComponentCount; i < count; i++, index++)
                    EncodeCoefficient(tables[i % ComponentCount], (ushort)(SourceShorts[index] - SourceShorts[index - components]));
                return;
            case 2:
                for (int i = ComponentCount; i < count; i++, index++)
                    EncodeCoefficient(tables[i % ComponentCount], (ushort)(SourceShorts[index] - SourceShorts[index - lineLength]));
                return;
            case 3:
                for (int i = ComponentCount; i < count; i++, index++)
                    EncodeCoefficient(tables[i % ComponentCount], (ushort)(SourceShorts[index] - SourceShorts[index - components - lineLength]));
                return;
            case 4:
                for (int i = ComponentCount; i < count; i++, index++)
                    EncodeCoefficient(tables[i % ComponentCount], (ushort)(SourceShorts[index] - (SourceShorts[index - components] + SourceShorts[index - lineLength] - SourceShorts[index - components - lineLength])));
                return;
            case 5:
                for (int i = ComponentCount; i < count; i++, index++)
                    EncodeCoefficient(tables[i % ComponentCount], (ushort)(SourceShorts[index] - (SourceShorts[index - components] + ((SourceShorts[index - lineLength] - SourceShorts[index - components - lineLength]) >> 1))));
                return;
            case 6:
                for (int i = ComponentCount; i < count; i++, index++)
                    EncodeCoefficient(tables[i % ComponentCount], (ushort)(SourceShorts[index] - (SourceShorts[index - lineLength] + ((SourceShorts[index - components] - SourceShorts[index - components - lineLength]) >> 1))));
                return;
            case 7:
                for (int i = ComponentCount; i < count; i++, index++)
                    EncodeCoefficient(tables[i % ComponentCount], (ushort)(SourceShorts[index] - ((SourceShorts[index - components] + SourceShorts[index - lineLength]) >> 1)));
                return;
        }
    }

    //---------------------------------------------------------------------------------------------
    // Counts the symbol lengths of one line of 8 bit samples.
    private void CountByteLine(int[][] freqTables, int count, int index, int components, int lineLength, byte predictor, ushort[] predictors)
    {
        // Counting uses the same differences as EncodeByteLine, but only tallies the symbol
        // HuffmanTable.ReverseLookup gives for each wrapped difference.
        for (int c = 0; c < ComponentCount; c++)
            freqTables[c][HuffmanTable.ReverseLookup[(ushort)(SourceBytes[index++] - predictors[c])]]++;

        switch (predictor)
        {
            case 1:
                for (int i = ComponentCount; i < count; i++, index++)
                    freqTables[i % ComponentCount][HuffmanTable.ReverseLookup[(ushort)(SourceBytes[index] - SourceBytes[index - components])]]++;
                return;
            case 2:
                for (int i = ComponentCount; i < count; i++, index++)
                    freqTables[i % ComponentCount][HuffmanTable.ReverseLookup[(ushort)(SourceBytes[index] - SourceBytes[index - lineLength])]]++;
                return;
            case 3:
                for (int i = ComponentCount; i < count; i++, index++)
                    freqTables[i % ComponentCount][HuffmanTable.ReverseLookup[(ushort)(SourceBytes[index] - SourceBytes[index - components - lineLength])]]++;
                return;
            case 4:
                for (int i = ComponentCount; i < count; i++, index++)
                    freqTables[i % ComponentCount][HuffmanTable.ReverseLookup[(ushort)(SourceBytes[index] - (SourceBytes[index - components] + SourceBytes[index - lineLength] - SourceBytes[index - components - lineLength]))]]++;
                return;
            case 5:
                for (int i = ComponentCount; i < count; i++, index++)
                    freqTables[i % ComponentCount][HuffmanTable.ReverseLookup[(ushort)(SourceBytes[index] - (SourceBytes[index - components] + ((SourceBytes[index - lineLength] - SourceBytes[index - components - lineLength]) >> 1)))]]++;
                return;
            case 6:
                for (int i = ComponentCount; i < count; i++, index++)
                    freqTables[i % ComponentCount][HuffmanTable.ReverseLookup[(ushort)(SourceBytes[index] - (SourceBytes[index - lineLength] + ((SourceBytes[index - components] - SourceBytes[index - components - lineLength]) >> 1)))]]++;
                return;
            case 7:
                for (int i = ComponentCount; i < count; i++, index++)
                    freqTables[i % ComponentCount][HuffmanTable.ReverseLookup[(ushort)(SourceBytes[index] - ((SourceBytes[index - components] + SourceBytes[index - lineLength]) >> 1))]]++;
                return;
        }
    }

    //---------------------------------------------------------------------------------------------
    // Counts the symbol lengths of one line of 16 bit samples.
    private void CountShortLine(int[][] freqTables, int count, int index, int components, int lineLength, byte predictor, ushort[] predictors)
    {
        // The 16-bit counter mirrors CountByteLine over SourceShorts.
        for (int c = 0; c < ComponentCount; c++)
            freqTables[c][HuffmanTable.ReverseLookup[(ushort)(SourceShorts[index++] - predictors[c])]]++;

        switch (predictor)
        {
            case 1:
                for (int i = ComponentCount; i < count; i++, index++)
                    freqTables[i % ComponentCount][HuffmanTable.ReverseLookup[(ushort)(SourceShorts[index] - SourceShorts[index - components])]]++;
                return;
            case 2:
                for (int i = ComponentCount; i < count; i++, index++)
                    freqTables[i % ComponentCount][HuffmanTable.ReverseLookup[(ushort)(SourceShorts[index] - SourceShorts[index - lineLength])]]++;
                return;
            case 3:
                for (int i = ComponentCount; i < count; i++, index++)
                    freqTables[i % ComponentCount][HuffmanTable.ReverseLookup[(ushort)(SourceShorts[index] - SourceShorts[index - components - lineLength])]]++;
                return;
            case 4:
                // The prediction matches EncodeShortLine case 4, so the tally equals the symbols
                // that encoding with predictor 4 would emit.
                for (int i = ComponentCount; i < count; i++, index++)
                    freqTables[i % ComponentCount][HuffmanTable.ReverseLookup[(ushort)(SourceShorts[index] - (SourceShorts[index - components] + SourceShorts[index - lineLength] - SourceShorts[index - components - lineLength]))]]++;
                return;
            case 5:
                for (int i = ComponentCount; i < count; i++, index++)
                    freqTables[i % ComponentCount][HuffmanTable.ReverseLookup[(ushort)(SourceShorts[index] - (SourceShorts[index - components] + ((SourceShorts[index - lineLength] - SourceShorts[index - components - lineLength]) >> 1)))]]++;
                return;
            case 6:
                for (int i = ComponentCount; i < count; i++, index++)
                    freqTables[i % ComponentCount][HuffmanTable.ReverseLookup[(ushort)(SourceShorts[index] - (SourceShorts[index - lineLength] + ((SourceShorts[index - components] - SourceShorts[index - components - lineLength]) >> 1)))]]++;
                return;
            case 7:
                for (int i = ComponentCount; i < count; i++, index++)
                    freqTables[i % ComponentCount][HuffmanTable.ReverseLookup[(ushort)(SourceShorts[index] - ((SourceShorts[index - components] + SourceShorts[index - lineLength]) >> 1))]]++;
                return;
        }
    }
}
