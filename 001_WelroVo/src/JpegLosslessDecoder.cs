/*
 * Decodes lossless JPEG scans into 8-bit (imageBytes) or 16-bit (imageSource) sample buffers and,
 * through DecodeImage, writes an encoded stream from sourceBytes or sourceWords. Decoding goes
 * through ReadScanData, which picks a direct or scattered target, then ReconstructScanline, which
 * drives DecodeRow row by row and resets prediction after each restart interval tracked by tally.
 * Encoding and predictor choice share one traversal: row 0 uses predictor 1 against a mid-range
 * value, and later rows start from the sample above and then apply the selector. That traversal
 * runs once through EncodeRow8/16 and once through CountRow8/16 to build histograms. DecodeFrame
 * can decode a frame twice, the second time with signed forms of predictors 5 to 7, and keeps the
 * result with the smaller sample range.
 */
using System;
using System.IO;
using WelroVo.DicomCodecs;

/// <summary>
/// Lossless JPEG codec: reconstructs scan data into 8 or 16-bit sample buffers
/// and encodes sample buffers with the selected prediction.
/// </summary>
internal class JpegLosslessDecoder : JpegCodecBase
{
    /// <summary>
    /// When set, GetPredictionSelector reports predictors 5 to 7 as 15 to 17, which only the 16-bit
    /// DecodeRow handles, and DecodeFrame decodes once without comparing. DecodeFrame sets it
    /// before its second pass and never clears it, so later calls on this instance take the early
    /// return and keep the signed forms.
    /// </summary>
    internal bool RestartPending;

    /// <summary>
    /// The two constructors differ only in argument order, which selects the matching base
    /// constructor.
    /// </summary>
    public JpegLosslessDecoder(Stream iImage, Array iBuffer) : base(iImage, iBuffer) { }
    public JpegLosslessDecoder(Array iBuffer, Stream iImage) : base(iBuffer, iImage) { }

    /// <summary>
    /// Returns the result of a single Decode(false) unless the bad-compression check is on,
    /// RestartPending is clear, the selector after the Decode(true) pass is 5 or more, and samples
    /// are wider than 8 bits; only then are both predictor forms decoded and compared.
    /// </summary>
    public bool DecodeFrame()
    {
        if (!JpegLossless.CheckForBadCompression)
            return Decode(false);
        if (RestartPending)
            return Decode(false);

        // Its return value is discarded; the tests below read predictor and rawBitsPerSample after
        // it, and the stream is rewound so the next pass reads from the start.
        Decode(true);
        stream.Position = 0;
        // GetPredictionSelector adds 10 only from predictor 5 up, so predictors 1 to 4 have no
        // signed form and one pass suffices.
        if (GetPredictionSelector() < 5)
            return Decode(false);
        // The byte DecodeRow has no cases 15 to 17, so 8-bit data gets a single pass.
        if (rawBitsPerSample <= 8)
            return Decode(false);

        // decode normally, then again with the alternative predictors and keep the narrower result
        Decode(false);
        // Range of the first pass, measured on imageSource before that array is replaced.
        int firstRange = GetQuickMax();
        stream.Position = 0;
        // hitSamples is cleared for the new pass, and RestartPending makes GetPredictionSelector
        // return 15 to 17 for it, e.g. predictor 6 becomes 16.
        hitSamples = false;
        RestartPending = true;
        // The first result stays in its own array and the second pass writes into a fresh one of
        // the same length, so both exist for the comparison.
        ushort[] firstPass = imageSource;
        imageSource = new ushort[firstPass.Length];
        Decode(false);
        // If the signed pass has a smaller max-minus-min range, its samples are copied into the
        // first-pass array (BlockCopy counts bytes, hence 2 per ushort), so whoever holds that
        // array sees the narrower result.
        if (GetQuickMax() < firstRange)
            Buffer.BlockCopy(imageSource, 0, firstPass, 0, imageSource.Length * 2);
        return true;
    }

    /// <summary>
    /// Returns max minus min over imageSource, e.g. samples {100, 4000, 250} give 3900. Values are
    /// widened to int before the subtraction, so it cannot wrap.
    /// </summary>
    private int GetQuickMax()
    {
        int maximum = int.MinValue, minimum = int.MaxValue;
        ushort[] iImage = imageSource;
        int imageSampleCount = iImage.Length;
        for (int i=0; i < imageSampleCount; i++)
        {
            ushort val = iImage[i];
            maximum = Math.Max(maximum, val);
            minimum = Math.Min(minimum, val);
        }
        return maximum - minimum;
    }

    public byte GetPredictionSelector()
    {
        // Predictors 1 to 4 come back unchanged: their formulas only add and subtract, so the
        // ushort wrap gives the same result whether samples are read as signed or unsigned.
        return (byte)(predictor + (RestartPending && predictor >= 5 ? 10 : 0));
    }

    public void SetPredictionSelector(byte value)
    {
        // Stores the value as given; the reported selector may still gain 10 through
        // GetPredictionSelector.
        predictor = value;
    }

    public void DecodeImage()
    {
        // InitializeTables must run first, because DecodeBlocks picks each component's table
        // through the dcTableSelectors it fills.
        InitializeTables();
        WriteStartOfImage();
        WriteFrameHeader();
        WriteHuffmanTableMarker();
        WriteScanHeader(0, (byte)(componentsPerSample - 1));
        DecodeBlocks(0);
        FinishOutput(true);
    }

    /// <summary>
    /// Encodes the whole image from sourceWords if set, otherwise sourceBytes. Row 0 is coded with
    /// predictor 1, its first pixel against 1 &lt;&lt; (rawBitsPerSample - 1); each later row codes
    /// its first pixel against the pixel straight above and the rest with GetPredictionSelector.
    /// This mirrors the row order and resets ReconstructScanline uses when decoding.
    /// </summary>
    protected override void DecodeBlocks(byte component)
    {
        // Pixels are interleaved, so a sample's left neighbour is one whole pixel
        // (componentsPerSample samples) back and the one above is rowLength samples back.
        int leftDistance = componentsPerSample;
        int rowLength = componentsPerSample * imageWidth;
        ushort[] predictions = DicomUtilities.AllocateUShorts(componentsPerSample);
        // Four slots regardless of component count; each component is coded with the table its
        // dcTableSelectors entry points to.
        CodeTable[] tables = new CodeTable[4];

        for (int i = 0; i < componentsPerSample; i++)
        {
            tables[i] = huffmanTables[dcTableSelectors[i]];
            // Shift binds looser than subtraction, so this is 1 << (bits - 1), the mid-range
            // value, e.g. 2048 for 12-bit data.
            predictions[i] = (ushort)(1 << rawBitsPerSample - 1);
        }

        if (sourceWords != null)
        {
            EncodeRow16(tables, rowLength, 0, leftDistance, rowLength, 1, predictions);
            for (int row = 1; row < imageHeight; row++)
            {
                // The first-column prediction for this row is the first pixel of the previous row,
                // i.e. the samples straight above.
                for (int i = 0; i < componentsPerSample; i++)
                    predictions[i] = sourceWords[(row - 1) * rowLength + i];
                EncodeRow16(tables, rowLength, row * rowLength, leftDistance, rowLength, GetPredictionSelector(), predictions);
            }
        }
        else
        {
            EncodeRow8(tables, rowLength, 0, leftDistance, rowLength, 1, predictions);
            for (int row = 1; row < imageHeight; row++)
            {
                for (int i = 0; i < componentsPerSample; i++)
                    predictions[i] = sourceBytes[(row - 1) * rowLength + i];
                EncodeRow8(tables, rowLength, row * rowLength, leftDistance, rowLength, GetPredictionSelector(), predictions);
            }
        }
        Outword(0xFFFF);
    }

    /// <summary>
    /// Runs the same traversal as DecodeBlocks but, instead of writing codes, counts per component
    /// how often each PositiveMapping index occurs under the given selector, using 257 counters per
    /// component. Row 0 still uses predictor 1, so the counts match what encoding would produce
    /// with that selector set.
    /// </summary>
    internal int[][] CreateFrequencyTables(byte selector)
    {
        int leftDistance = componentsPerSample;
        int rowLength = componentsPerSample * imageWidth;
        ushort[] predictions = DicomUtilities.AllocateUShorts(componentsPerSample);
        int[][] counts = new int[componentsPerSample][];

        for (int i = 0; i < componentsPerSample; i++)
        {
            counts[i] = DicomUtilities.AllocateInts(257);
            predictions[i] = (ushort)(1 << rawBitsPerSample - 1);
        }

        if (sourceWords != null)
        {
            CountRow16(counts, rowLength, 0, leftDistance, rowLength, 1, predictions);
            for (int row = 1; row < imageHeight; row++)
            {
                for (int i = 0; i < componentsPerSample; i++)
                    predictions[i] = sourceWords[(row - 1) * rowLength + i];
                CountRow16(counts, rowLength, row * rowLength, leftDistance, rowLength, selector, predictions);
            }
        }
        else
        {
            // Same counting over the 8-bit source.
            CountRow8(counts, rowLength, 0, leftDistance, rowLength, 1, predictions);
            for (int row = 1; row < imageHeight; row++)
            {
                for (int i = 0; i < componentsPerSample; i++)
                    predictions[i] = sourceBytes[(row - 1) * rowLength + i];
                CountRow8(counts, rowLength, row * rowLength, leftDistance, rowLength, selector, predictions);
            }
        }
        return counts;
    }

    protected void InitializeTables()
    {
        // Sets up a plain layout: ids 0, 1, 2 and so on in order, 1x1 sampling, quant table 0, and
        // DC table i for scan component i, so component i is coded with huffmanTables[i].
        colourMode = ColourMode.None;
        componentIds = DicomUtilities.AllocateBytes(frameComponentCount);
        horizontalSampling = DicomUtilities.AllocateBytes(frameComponentCount);
        verticalSampling = DicomUtilities.AllocateBytes(frameComponentCount);
        quantTableSelectors = DicomUtilities.AllocateBytes(frameComponentCount);
        for (byte i = 0; i < frameComponentCount; i++)
        {
            componentIds[i] = i;
            horizontalSampling[i] = 1;
            verticalSampling[i] = 1;
            quantTableSelectors[i] = 0;
        }

        scanComponentSelectors = DicomUtilities.AllocateBytes(componentsPerSample);
        dcTableSelectors = DicomUtilities.AllocateBytes(componentsPerSample);
        acTableSelectors = DicomUtilities.AllocateBytes(componentsPerSample);
        for (byte i = 0; i < frameComponentCount; i++)
        {
            scanComponentSelectors[i] = i;
            dcTableSelectors[i] = i;
            acTableSelectors[i] = 0;
        }
    }

    /// <summary>
    /// Tries predictors 1 to 4 and returns the one giving the smallest estimated output.
    /// </summary>
    public byte ComputeBestPredictor()
    {
        // A selector's cost is, per component, the sum over categories 0 to 16 of count times
        // (Huffman code length plus category), i.e. code bits plus the extra bits after each code.
        // Example: 1000 differences in category 3 with a 2-bit code add 1000 * (2 + 3) = 5000.
        int bestCost = int.MaxValue;
        byte bestSelector = 0;

        // Ties keep the lower selector because the comparison below is strict.
        for (byte selector = 1; selector <= 4; selector++)
        {
            int cost = 0;
            int[][] counts = CreateFrequencyTables(selector);
            for (byte component = 0; component < componentsPerSample; component++)
            {
                byte[] bits, values;
                // The generator gets a clone so the cost sum below reads the counts as built.
                CodeTable.GenerateHuffmanTable(counts[component].Clone() as int[], out bits, out values);
                byte[] sizes = CodeTable.GenerateSizeTable(bits, values);
                for (int category = 0; category <= 16; category++)
                    cost += counts[component][category] * (sizes[category] + category);
            }
            if (cost < bestCost)
            {
                bestCost = cost;
                bestSelector = selector;
            }
        }
        return bestSelector;
    }

    /// <summary>
    /// Decodes the scan into imageSource (16-bit, used whenever it is non-null) or imageBytes,
    /// scattering components when the scan layout differs from the frame, then undoes the point
    /// transform.
    /// </summary>
    protected override void ReadScanData()
    {
        // samples can be written in place when the scan holds the frame's components in order
        bool direct = true;
        // A scan with fewer components than the frame is never direct; a single-component frame is
        // direct whatever its selector.
        if (componentsPerSample >= frameComponentCount)
        {
            if (frameComponentCount > 1)
            {
                for (int i = 0; i < componentsPerSample; i++)
                {
                    if (scanComponentSelectors[i] != componentIds[i])
                        direct = false;
                }
            }
        }
        else
        {
            direct = false;
        }

        byte[] bytes = null;
        ushort[] words = null;
        // Both target arrays are passed; ReconstructScanline writes words when it is non-null, so
        // only one is filled.
        if (direct)
        {
            bytes = imageBytes;
            words = imageSource;
        }
        else if (imageSource != null)
        {
            // Temporary buffer sized for this scan's components only; its samples are scattered
            // into the frame buffer below.
            words = DicomUtilities.AllocateUShorts(imageWidth * imageHeight * componentsPerSample);
        }
        else
        {
            bytes = DicomUtilities.AllocateBytes(imageWidth * imageHeight * componentsPerSample);
        }

        ReconstructScanline(bytes, words);

        if (!direct)
        {
            // Example: a 3-component frame with ids 0, 1, 2 and a one-component scan selecting id
            // 2 gives target 2, so scan sample k lands at imageSource[k * 3 + 2]. A selector
            // matching no frame id is skipped and leaves those samples untouched.
            for (int component = 0; component < componentsPerSample; component++)
            {
                int target = -1;
                for (int frameComponent = 0; frameComponent < frameComponentCount; frameComponent++)
                {
                    if (componentIds[frameComponent] == scanComponentSelectors[component])
                        target = frameComponent;
                }
                if (target == -1)
                    continue;

                if (imageSource != null)
                {
                    for (int k = 0; k < imageWidth * imageHeight; k++)
                        imageSource[k * frameComponentCount + target] = words[k * componentsPerSample + component];
                }
                else
                {
                    for (int k = 0; k < imageWidth * imageHeight; k++)
                        imageBytes[k * frameComponentCount + target] = bytes[k * componentsPerSample + component];
                }
            }
        }

        if (pointTransform == 0)
            return;

        // Point transform is undone by a left shift: Pt 2 multiplies every sample by 4, e.g. 25
        // becomes 100.
        byte scale = (byte)(1 << pointTransform);
        if (imageSource != null)
        {
            for (int k = 0; k < imageWidth * imageHeight * componentsPerSample; k++)
                imageSource[k] *= scale;
        }
        else
        {
            for (int k = 0; k < imageWidth * imageHeight * componentsPerSample; k++)
                imageBytes[k] *= scale;
        }
    }

    /// <summary>
    /// Decodes rows top to bottom into words if non-null, else bytes. hitSegment starts true, so
    /// row 0 is handled like the start of a restart interval: first-column predictions of 1
    /// &lt;&lt; (rawBitsPerSample - pointTransform - 1), e.g. 32 for 8-bit data with Pt 2, and
    /// predictor 1. DecodeRow sets hitSegment again when a row ends on a restart boundary, and the
    /// next row is reset the same way.
    /// </summary>
    protected void ReconstructScanline(byte[] bytes, ushort[] words)
    {
        int leftDistance = componentsPerSample;
        int rowLength = componentsPerSample * imageWidth;
        ushort[] predictions = DicomUtilities.AllocateUShorts(componentsPerSample);
        CodeTable[] tables = new CodeTable[4];
        hitSegment = true;

        for (int i = 0; i < componentsPerSample; i++)
            tables[i] = huffmanTables[dcTableSelectors[i]];

        FillBits(0);
        byte selector = 1;

        if (words != null)
        {
            for (int row = 0; row < imageHeight; row++)
            {
                for (int i = 0; i < componentsPerSample; i++)
                    predictions[i] = hitSegment ? (ushort)(1 << rawBitsPerSample - pointTransform - 1) : words[(row - 1) * rowLength + i];
                // Row 0 and the first row after a restart boundary are decoded with predictor 1,
                // since there is no row above them in the interval. Later rows use the frame's selector.
                DecodeRow(words, tables, rowLength, row * rowLength, leftDistance, rowLength, selector, predictions, row == imageHeight - 1);
                // The next row's selector is chosen only after this row, because DecodeRow is what
                // updates hitSegment.
                selector = hitSegment ? (byte)1 : GetPredictionSelector();
            }
            return;
        }

        // Same loop for 8-bit output.
        for (int row = 0; row < imageHeight; row++)
        {
            for (int i = 0; i < componentsPerSample; i++)
                predictions[i] = hitSegment ? (ushort)(1 << rawBitsPerSample - pointTransform - 1) : bytes[(row - 1) * rowLength + i];
            DecodeRow(bytes, tables, rowLength, row * rowLength, leftDistance, rowLength, selector, predictions, row == imageHeight - 1);
            selector = hitSegment ? (byte)1 : GetPredictionSelector();
        }
    }

    /// <summary>
    /// Decodes one 8-bit row: the first pixel from predictions, the rest from the selector's
    /// neighbour formula plus a Huffman-decoded difference. Sums are cast to byte and wrap modulo
    /// 256, undoing the encoder's ushort wrap: sample 3 after left 5 is coded as 65534, and
    /// (byte)(5 + 65534) is 3. tally counts decoded samples and drives restart detection at the
    /// end.
    /// </summary>
    private void DecodeRow(byte[] samples, CodeTable[] tables, int count, int offset, int leftDistance, int rowStride, byte selector, ushort[] predictions, bool lastRow)
    {
        // Single-component fast path: the left neighbour is the previous sample, carried in left,
        // so most formulas skip re-reading it from the array.
        if (componentsPerSample == 1 && leftDistance == 1)
        {
            CodeTable table = tables[0];
            // The fast difference decoder is used only when the table's MaxCodeLength is 16 or
            // less.
            bool fast = table.MaxCodeLength <= 16;
            byte left = (byte)(predictions[0] + (fast ? DecodeDifferenceFast(table) : DecodeDifference(table)));
            samples[offset++] = left;
            tally++;

            switch (selector)
            {
                case 1:
                    // Predictor 1 needs no array reads: each sample is the running left value plus
                    // the difference.
                    for (int i = 1; i < count; i++)
                    {
                        ushort diff = fast ? DecodeDifferenceFast(table) : DecodeDifference(table);
                        left = (byte)(left + diff);
                        samples[offset++] = left;
                    }
                    break;
                case 2:
                    for (int i = 1; i < count; i++)
                    {
                        ushort diff = fast ? DecodeDifferenceFast(table) : DecodeDifference(table);
                        samples[offset] = (byte)(samples[offset - rowStride] + diff);
                        offset++;
                    }
                    break;
                case 3:
                    for (int i = 1; i < count; i++)
                    {
                        ushort diff = fast ? DecodeDifferenceFast(table) : DecodeDifference(table);
                        samples[offset] = (byte)(samples[offset - leftDistance - rowStride] + diff);
                        offset++;
                    }
                    break;
                case 4:
                    for (int i = 1; i < count; i++)
                    {
                        ushort diff = fast ? DecodeDifferenceFast(table) : DecodeDifference(table);
                        // Predictor 4 with left carried over: left + above - above-left, where
                        // offset - 1 - rowStride is above-left because leftDistance is 1 here.
                        left = (byte)(left + samples[offset - rowStride] - samples[offset - 1 - rowStride] + diff);
                        samples[offset++] = left;
                    }
                    break;
                case 5:
                    for (int i = 1; i < count; i++)
                    {
                        ushort diff = fast ? DecodeDifferenceFast(table) : DecodeDifference(table);
                        // Subtraction binds tighter than >>, so the whole difference is halved,
                        // and as a signed int it rounds down: above 10 and above-left 13 give -3
                        // >> 1 = -2.
                        left = (byte)(left + (samples[offset - rowStride] - samples[offset - 1 - rowStride] >> 1) + diff);
                        samples[offset++] = left;
                    }
                    break;
                case 6:
                    for (int i = 1; i < count; i++)
                    {
                        ushort diff = fast ? DecodeDifferenceFast(table) : DecodeDifference(table);
                        left = (byte)(samples[offset - rowStride] + (left - samples[offset - 1 - rowStride] >> 1) + diff);
                        samples[offset++] = left;
                    }
                    break;
                case 7:
                    for (int i = 1; i < count; i++)
                    {
                        ushort diff = fast ? DecodeDifferenceFast(table) : DecodeDifference(table);
                        left = (byte)((left + samples[offset - rowStride] >> 1) + diff);
                        samples[offset++] = left;
                    }
                    break;
            }
        }
        else
        {
            // General path for interleaved components: each sample takes its table from i %
            // componentsPerSample and its left neighbour leftDistance samples back.
            for (int i = 0; i < componentsPerSample; i++)
                samples[offset++] = (byte)(predictions[i] + DecodeDifference(tables[i]));
            tally++;

            switch (selector)
            {
                case 1:
                    for (int i = componentsPerSample; i < count; i++)
                    {
                        ushort diff = DecodeDifference(tables[i % componentsPerSample]);
                        samples[offset] = (byte)(samples[offset - leftDistance] + diff);
                        offset++;
                    }
                    break;
                case 2:
                    for (int i = componentsPerSample; i < count; i++)
                    {
                        ushort diff = DecodeDifference(tables[i % componentsPerSample]);
                        samples[offset] = (byte)(samples[offset - rowStride] + diff);
                        offset++;
                    }
                    break;
                case 3:
                    for (int i = componentsPerSample; i < count; i++)
                    {
                        ushort diff = DecodeDifference(tables[i % componentsPerSample]);
                        samples[offset] = (byte)(samples[offset - leftDistance - rowStride] + diff);
                        offset++;
                    }
                    break;
                case 4:
                    for (int i = componentsPerSample; i < count; i++)
                    {
                        ushort diff = DecodeDifference(tables[i % componentsPerSample]);
                        samples[offset] = (byte)(samples[offset - leftDistance] + samples[offset - rowStride] - samples[offset - leftDistance - rowStride] + diff);
                        offset++;
                    }
                    break;
                case 5:
                    for (int i = componentsPerSample; i < count; i++)
                    {
                        ushort diff = DecodeDifference(tables[i % componentsPerSample]);
                        samples[offset] = (byte)(samples[offset - leftDistance] + (samples[offset - rowStride] - samples[offset - leftDistance - rowStride] >> 1) + diff);
                        offset++;
                    }
                    break;
                case 6:
                    for (int i = componentsPerSample; i < count; i++)
                    {
                        ushort diff = DecodeDifference(tables[i % componentsPerSample]);
                        samples[offset] = (byte)(samples[offset - rowStride] + (samples[offset - leftDistance] - samples[offset - leftDistance - rowStride] >> 1) + diff);
                        offset++;
                    }
                    break;
                case 7:
                    for (int i = componentsPerSample; i < count; i++)
                    {
                        ushort diff = DecodeDifference(tables[i % componentsPerSample]);
                        samples[offset] = (byte)((samples[offset - leftDistance] + samples[offset - rowStride] >> 1) + diff);
                        offset++;
                    }
                    break;
            }
        }

        // tally now includes this row's samples. A restart boundary is detected only at a row end
        // and never after the last row; SegmentPrep gets the interval index modulo 8. Example:
        // interval 512 with 512-sample rows gives tally 512 and index 0 after row 0, then 1024 and
        // index 1 after row 1.
        tally += count - 1;
        hitSegment = _restartMarkerDistance != 0 && tally % _restartMarkerDistance == 0 && !lastRow;
        if (hitSegment)
            SegmentPrep((tally / _restartMarkerDistance - 1) % 8);
    }

    /// <summary>
    /// 16-bit form of DecodeRow with the same structure and restart handling plus selectors 15 to
    /// 17; sums wrap modulo 65536 through the ushort cast.
    /// </summary>
    private void DecodeRow(ushort[] samples, CodeTable[] tables, int count, int offset, int leftDistance, int rowStride, byte selector, ushort[] predictions, bool lastRow)
    {
        for (int i = 0; i < componentsPerSample; i++)
        {
            ushort diff = DecodeDifference(tables[i]);
            // This check applies only to the first sample of each component per row, not to the
            // loops below.
            if (diff == 32768 && (bitBuffer & 0xFFFE0000u) == 0x7FFE0000u)
                FillBits(16);
            samples[offset++] = (ushort)(predictions[i] + diff);
        }
        tally++;

        switch (selector)
        {
            case 1:
                for (int i = componentsPerSample; i < count; i++)
                {
                    ushort diff = DecodeDifference(tables[i % componentsPerSample]);
                    samples[offset] = (ushort)(samples[offset - leftDistance] + diff);
                    offset++;
                }
                break;
            case 2:
                for (int i = componentsPerSample; i < count; i++)
                {
                    ushort diff = DecodeDifference(tables[i % componentsPerSample]);
                    samples[offset] = (ushort)(samples[offset - rowStride] + diff);
                    offset++;
                }
                break;
            case 3:
                for (int i = componentsPerSample; i < count; i++)
                {
                    ushort diff = DecodeDifference(tables[i % componentsPerSample]);
                    samples[offset] = (ushort)(samples[offset - leftDistance - rowStride] + diff);
                    offset++;
                }
                break;
            case 4:
                for (int i = componentsPerSample; i < count; i++)
                {
                    ushort diff = DecodeDifference(tables[i % componentsPerSample]);
                    samples[offset] = (ushort)(samples[offset - leftDistance] + samples[offset - rowStride] - samples[offset - leftDistance - rowStride] + diff);
                    offset++;
                }
                break;
            case 5:
                for (int i = componentsPerSample; i < count; i++)
                {
                    ushort diff = DecodeDifference(tables[i % componentsPerSample]);
                    samples[offset] = (ushort)(samples[offset - leftDistance] + (samples[offset - rowStride] - samples[offset - leftDistance - rowStride] >> 1) + diff);
                    offset++;
                }
                break;
            case 6:
                for (int i = componentsPerSample; i < count; i++)
                {
                    ushort diff = DecodeDifference(tables[i % componentsPerSample]);
                    samples[offset] = (ushort)(samples[offset - rowStride] + (samples[offset - leftDistance] - samples[offset - leftDistance - rowStride] >> 1) + diff);
                    offset++;
                }
                break;
            case 7:
                for (int i = componentsPerSample; i < count; i++)
                {
                    ushort diff = DecodeDifference(tables[i % componentsPerSample]);
                    samples[offset] = (ushort)((samples[offset - leftDistance] + samples[offset - rowStride] >> 1) + diff);
                    offset++;
                }
                break;
            // signed variants of predictors 5 to 7
            case 15:
                // Samples are read as short, so values from 32768 up count as negative. Example:
                // left 0xFFFF, above 1, above-left 0xFFFF give 65535 + (-65534 >> 1) = 32768 in
                // case 5, but -1 + (2 >> 1) = 0 here.
                for (int i = componentsPerSample; i < count; i++)
                {
                    ushort diff = DecodeDifference(tables[i % componentsPerSample]);
                    samples[offset] = (ushort)((short)samples[offset - leftDistance] + ((short)samples[offset - rowStride] - (short)samples[offset - leftDistance - rowStride] >> 1) + diff);
                    offset++;
                }
                break;
            case 16:
                for (int i = componentsPerSample; i < count; i++)
                {
                    ushort diff = DecodeDifference(tables[i % componentsPerSample]);
                    samples[offset] = (ushort)((short)samples[offset - rowStride] + ((short)samples[offset - leftDistance] - (short)samples[offset - leftDistance - rowStride] >> 1) + diff);
                    offset++;
                }
                break;
            case 17:
                for (int i = componentsPerSample; i < count; i++)
                {
                    ushort diff = DecodeDifference(tables[i % componentsPerSample]);
                    // Example: left 0xFFFE and above 2 average to 0 as signed values ((-2 + 2) >>
                    // 1), while case 7 gives (65534 + 2) >> 1 = 32768.
                    short left = (short)samples[offset - leftDistance];
                    short up = (short)samples[offset - rowStride];
                    short average = (short)(left + up >> 1);
                    samples[offset] = (ushort)(average + diff);
                    offset++;
                }
                break;
        }

        tally += count - 1;
        hitSegment = _restartMarkerDistance != 0 && tally % _restartMarkerDistance == 0 && !lastRow;
        if (hitSegment)
            SegmentPrep((tally / _restartMarkerDistance - 1) % 8);
    }

    /// <summary>
    /// Writes Huffman-coded differences for one 8-bit source row: the first pixel against
    /// predictions, the rest against the selector's neighbour formula, the inverse of the byte
    /// DecodeRow. Differences are cast to ushort, so negatives wrap, e.g. 3 - 5 becomes 65534;
    /// selectors 1 to 7 are handled.
    /// </summary>
    private void EncodeRow8(CodeTable[] tables, int count, int offset, int leftDistance, int rowStride, byte selector, ushort[] predictions)
    {
        for (int i = 0; i < componentsPerSample; i++)
            EncodeValue(tables[i], (ushort)(sourceBytes[offset++] - predictions[i]));

        switch (selector)
        {
            case 1:
                for (int i = componentsPerSample; i < count; i++, offset++)
                    EncodeValue(tables[i % componentsPerSample], (ushort)(sourceBytes[offset] - sourceBytes[offset - leftDistance]));
                break;
            case 2:
                for (int i = componentsPerSample; i < count; i++, offset++)
                    EncodeValue(tables[i % componentsPerSample], (ushort)(sourceBytes[offset] - sourceBytes[offset - rowStride]));
                break;
            case 3:
                for (int i = componentsPerSample; i < count; i++, offset++)
                    EncodeValue(tables[i % componentsPerSample], (ushort)(sourceBytes[offset] - sourceBytes[offset - leftDistance - rowStride]));
                break;
            case 4:
                for (int i = componentsPerSample; i < count; i++, offset++)
                    EncodeValue(tables[i % componentsPerSample], (ushort)(sourceBytes[offset] - (sourceBytes[offset - leftDistance] + sourceBytes[offset - rowStride] - sourceBytes[offset - leftDistance - rowStride])));
                break;
            case 5:
                for (int i = componentsPerSample; i < count; i++, offset++)
                    EncodeValue(tables[i % componentsPerSample], (ushort)(sourceBytes[offset] - (sourceBytes[offset - leftDistance] + (sourceBytes[offset - rowStride] - sourceBytes[offset - leftDistance - rowStride] >> 1))));
                break;
            case 6:
                for (int i = componentsPerSample; i < count; i++, offset++)
                    EncodeValue(tables[i % componentsPerSample], (ushort)(sourceBytes[offset] - (sourceBytes[offset - rowStride] + (sourceBytes[offset - leftDistance] - sourceBytes[offset - leftDistance - rowStride] >> 1))));
                break;
            case 7:
                for (int i = componentsPerSample; i < count; i++, offset++)
                    EncodeValue(tables[i % componentsPerSample], (ushort)(sourceBytes[offset] - (sourceBytes[offset - leftDistance] + sourceBytes[offset - rowStride] >> 1)));
                break;
        }
    }

    /// <summary>
    /// 16-bit counterpart of EncodeRow8 reading sourceWords; like it, it handles selectors 1 to 7
    /// and has no signed forms.
    /// </summary>
    private void EncodeRow16(CodeTable[] tables, int count, int offset, int leftDistance, int rowStride, byte selector, ushort[] predictions)
    {
        for (int i = 0; i < componentsPerSample; i++)
            EncodeValue(tables[i], (ushort)(sourceWords[offset++] - predictions[i]));

        switch (selector)
        {
            case 1:
                for (int i = componentsPerSample; i < count; i++, offset++)
                    EncodeValue(tables[i % componentsPerSample], (ushort)(sourceWords[offset] - sourceWords[offset - leftDistance]));
                break;
            case 2:
                for (int i = componentsPerSample; i < count; i++, offset++)
                    EncodeValue(tables[i % componentsPerSample], (ushort)(sourceWords[offset] - sourceWords[offset - rowStride]));
                break;
            case 3:
                for (int i = componentsPerSample; i < count; i++, offset++)
                    EncodeValue(tables[i % componentsPerSample], (ushort)(sourceWords[offset] - sourceWords[offset - leftDistance - rowStride]));
                break;
            case 4:
                for (int i = componentsPerSample; i < count; i++, offset++)
                    EncodeValue(tables[i % componentsPerSample], (ushort)(sourceWords[offset] - (sourceWords[offset - leftDistance] + sourceWords[offset - rowStride] - sourceWords[offset - leftDistance - rowStride])));
                break;
            case 5:
                for (int i = componentsPerSample; i < count; i++, offset++)
                    EncodeValue(tables[i % componentsPerSample], (ushort)(sourceWords[offset] - (sourceWords[offset - leftDistance] + (sourceWords[offset - rowStride] - sourceWords[offset - leftDistance - rowStride] >> 1))));
                break;
            case 6:
                for (int i = componentsPerSample; i < count; i++, offset++)
                    EncodeValue(tables[i % componentsPerSample], (ushort)(sourceWords[offset] - (sourceWords[offset - rowStride] + (sourceWords[offset - leftDistance] - sourceWords[offset - leftDistance - rowStride] >> 1))));
                break;
            case 7:
                for (int i = componentsPerSample; i < count; i++, offset++)
                    EncodeValue(tables[i % componentsPerSample], (ushort)(sourceWords[offset] - (sourceWords[offset - leftDistance] + sourceWords[offset - rowStride] >> 1)));
                break;
        }
    }

    /// <summary>
    /// Counting form of EncodeRow8: each difference is mapped through CodeTable.PositiveMapping and
    /// that component's counter is incremented, so CreateFrequencyTables can estimate costs without
    /// writing output.
    /// </summary>
    private void CountRow8(int[][] counts, int count, int offset, int leftDistance, int rowStride, byte selector, ushort[] predictions)
    {
        for (int i = 0; i < componentsPerSample; i++)
            counts[i][CodeTable.PositiveMapping[(ushort)(sourceBytes[offset++] - predictions[i])]]++;

        switch (selector)
        {
            case 1:
                for (int i = componentsPerSample; i < count; i++, offset++)
                    counts[i % componentsPerSample][CodeTable.PositiveMapping[(ushort)(sourceBytes[offset] - sourceBytes[offset - leftDistance])]]++;
                break;
            case 2:
                for (int i = componentsPerSample; i < count; i++, offset++)
                    counts[i % componentsPerSample][CodeTable.PositiveMapping[(ushort)(sourceBytes[offset] - sourceBytes[offset - rowStride])]]++;
                break;
            case 3:
                for (int i = componentsPerSample; i < count; i++, offset++)
                    counts[i % componentsPerSample][CodeTable.PositiveMapping[(ushort)(sourceBytes[offset] - sourceBytes[offset - leftDistance - rowStride])]]++;
                break;
            case 4:
                for (int i = componentsPerSample; i < count; i++, offset++)
                    counts[i % componentsPerSample][CodeTable.PositiveMapping[(ushort)(sourceBytes[offset] - (sourceBytes[offset - leftDistance] + sourceBytes[offset - rowStride] - sourceBytes[offset - leftDistance - rowStride]))]]++;
                break;
            case 5:
                for (int i = componentsPerSample; i < count; i++, offset++)
                    counts[i % componentsPerSample][CodeTable.PositiveMapping[(ushort)(sourceBytes[offset] - (sourceBytes[offset - leftDistance] + (sourceBytes[offset - rowStride] - sourceBytes[offset - leftDistance - rowStride] >> 1)))]]++;
                break;
            case 6:
                for (int i = componentsPerSample; i < count; i++, offset++)
                    counts[i % componentsPerSample][CodeTable.PositiveMapping[(ushort)(sourceBytes[offset] - (sourceBytes[offset - rowStride] + (sourceBytes[offset - leftDistance] - sourceBytes[offset - leftDistance - rowStride] >> 1)))]]++;
                break;
            case 7:
                for (int i = componentsPerSample; i < count; i++, offset++)
                    counts[i % componentsPerSample][CodeTable.PositiveMapping[(ushort)(sourceBytes[offset] - (sourceBytes[offset - leftDistance] + sourceBytes[offset - rowStride] >> 1))]]++;
                break;
        }
    }

    /// <summary>
    /// Same counting over sourceWords, matching EncodeRow16 difference for difference.
    /// </summary>
    private void CountRow16(int[][] counts, int count, int offset, int leftDistance, int rowStride, byte selector, ushort[] predictions)
    {
        for (int i = 0; i < componentsPerSample; i++)
            counts[i][CodeTable.PositiveMapping[(ushort)(sourceWords[offset++] - predictions[i])]]++;

        switch (selector)
        {
            case 1:
                for (int i = componentsPerSample; i < count; i++, offset++)
                    counts[i % componentsPerSample][CodeTable.PositiveMapping[(ushort)(sourceWords[offset] - sourceWords[offset - leftDistance])]]++;
                break;
            case 2:
                for (int i = componentsPerSample; i < count; i++, offset++)
                    counts[i % componentsPerSample][CodeTable.PositiveMapping[(ushort)(sourceWords[offset] - sourceWords[offset - rowStride])]]++;
                break;
            case 3:
                for (int i = componentsPerSample; i < count; i++, offset++)
                    counts[i % componentsPerSample][CodeTable.PositiveMapping[(ushort)(sourceWords[offset] - sourceWords[offset - leftDistance - rowStride])]]++;
                break;
            case 4:
                for (int i = componentsPerSample; i < count; i++, offset++)
                    counts[i % componentsPerSample][CodeTable.PositiveMapping[(ushort)(sourceWords[offset] - (sourceWords[offset - leftDistance] + sourceWords[offset - rowStride] - sourceWords[offset - leftDistance - rowStride]))]]++;
                break;
            case 5:
                for (int i = componentsPerSample; i < count; i++, offset++)
                    counts[i % componentsPerSample][CodeTable.PositiveMapping[(ushort)(sourceWords[offset] - (sourceWords[offset - leftDistance] + (sourceWords[offset - rowStride] - sourceWords[offset - leftDistance - rowStride] >> 1)))]]++;
                break;
            case 6:
                for (int i = componentsPerSample; i < count; i++, offset++)
                    counts[i % componentsPerSample][CodeTable.PositiveMapping[(ushort)(sourceWords[offset] - (sourceWords[offset - rowStride] + (sourceWords[offset - leftDistance] - sourceWords[offset - leftDistance - rowStride] >> 1)))]]++;
                break;
            case 7:
                for (int i = componentsPerSample; i < count; i++, offset++)
                    counts[i % componentsPerSample][CodeTable.PositiveMapping[(ushort)(sourceWords[offset] - (sourceWords[offset - leftDistance] + sourceWords[offset - rowStride] >> 1))]]++;
                break;
        }
    }
}
