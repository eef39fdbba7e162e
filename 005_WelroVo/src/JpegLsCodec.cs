/*
 * Compresses image samples into a JPEG-LS bit stream and decodes such streams back into 8 or 16
 * bit sample arrays, working through the hooks of the DicomPixelCodec2 base class. On the write
 * side, EncodeImage sets up the component tables and writes the headers. It then writes one scan
 * per component, each coded by DecodeSingleComponent through EncodeRun, EncodeGolomb and
 * WriteBits. On the read side, ReadHeaderSegments picks up preset parameters, and FinishScan
 * chooses one of four decoders by interleave mode and near value; each decoder reads bits through
 * FillBitBuffer2, ReadBits and ReadGolombValue. Encoder and decoders share the coding state fields
 * (maxValue, near, range, qbpp, limit, the thresholds, the adaptive contexts and runIndex), which
 * each coding pass sets up before its first sample, though thresholds already nonzero are kept.
 */
using System;
using WelroVo;
using WelroVo.Exceptions;

/// <summary>
/// Codec for JPEG-LS decompressing and compressing
/// </summary>
internal class JpegLsCodec : DicomPixelCodec2
{
    /// <summary>
    /// Lower bound for ContextState.Correction; Update stops decrementing the correction once it
    /// reaches this value.
    /// </summary>
    private const int MinCorrection = -128;
    /// <summary>
    /// Upper bound for ContextState.Correction; Update stops incrementing at this value, so the
    /// correction stays within -128 to 127.
    /// </summary>
    private const int MaxCorrection = 127;
    /// <summary>
    /// Run order table indexed by runIndex: a run segment covers 1 &lt;&lt;
    /// RunLengthOrders[runIndex] samples, and the remainder of a run is written in that many bits.
    /// It has 32 entries, which is why every increment of runIndex is capped at 31.
    /// </summary>
    private static readonly int[] RunLengthOrders;
    /// <summary>
    /// Filler value placed in the LeadingZeroCounts slots that carry no count; the static
    /// constructor sets it before building that table.
    /// </summary>
    private static readonly int InvalidCount;
    /// <summary>
    /// 64-entry lookup table that CountLeadingZeros indexes with the top six bits of its hashed
    /// value.
    /// </summary>
    private static readonly int[] LeadingZeroCounts;
    /// <summary>
    /// Carries over between FillBitBuffer2 calls: it is set after an 0xFF byte is taken into the
    /// buffer, so the next byte contributes only its lower seven bits.
    /// </summary>
    private bool stuffedBit = false;
    /// <summary>
    /// Largest sample value; 0 means not yet known, and each coding pass then derives it from
    /// precision. A preset parameters segment read by ReadHeaderSegments can set it beforehand.
    /// </summary>
    private int maxValue = 0;
    /// <summary>
    /// Number of distinct quantized error values; coded errors are reduced modulo this so they fall
    /// in about -range/2 to range/2.
    /// </summary>
    private int range = 0;
    // Parameters.
    private int limit = 0;
    /// <summary>
    /// Largest allowed absolute difference between a reconstructed sample and its source; 0 means
    /// lossless. Each coding pass copies it from spectralStart.
    /// </summary>
    private byte near = 0;
    /// <summary>
    /// Spacing of the quantized error steps, 2 * near + 1, which is 1 when lossless.
    /// </summary>
    private int quantStep = 0;
    /// <summary>
    /// Number of bits holding the raw value after an escape prefix in EncodeGolomb and
    /// ReadGolombValue.
    /// </summary>
    private int qbpp = 0;
    /// <summary>
    /// Bits per sample, at least 2; it is used only to derive limit.
    /// </summary>
    private int bpp = 0;
    /// <summary>
    /// Zero count that marks an escape code when decoding regular samples, limit - qbpp - 1; this
    /// equals the prefix length EncodeGolomb writes for an escape.
    /// </summary>
    private int escapeLimit = 0;
    /// <summary>
    /// Adaptive index into RunLengthOrders: it is raised after each full run segment and lowered
    /// after each run interruption. Passes reset it to 0, and DecodeMultiComponent saves and
    /// restores it per component.
    /// </summary>
    private int runIndex = 0;
    /// <summary>
    /// Gradient thresholds used by Quantize and QuantizeLossless. A value of 0 means not set, and
    /// ComputeThresholds then fills in a default; values set by the constructor or by a preset
    /// segment are kept.
    /// </summary>
    private ushort threshold1 = 0;
    private ushort threshold2 = 0;
    private ushort threshold3 = 0;
    /// <summary>
    /// Gets all <see cref="DicomPixelCodec2.ColourSpace"/> values.
    /// </summary>
    protected override ColourSpace[] GetMarkers() => new ColourSpace[] { ColourSpace.Jpg7Marker };
    /// <summary>
    /// Adaptive statistics per regular mode context. GetContext yields indexes 0 to 363, and each
    /// pass recreates entries 0 to 364, so no statistics carry over from one pass to the next.
    /// </summary>
    private readonly ContextState[] contexts = new ContextState[367];
    /// <summary>
    /// Reset threshold for context statistics: when a context's occurrence count reaches this
    /// value, its sums are halved. It is 64 unless a preset segment supplies a nonzero value.
    /// </summary>
    private int resetValue = 64;
    /// <summary>
    /// Initializes a new instance of the <see cref="JpegLsCodec"/> class with the 
    /// specified stream.
    /// </summary>
    /// <param name="inputStream">The <see cref="System.IO.Stream"/> from which the
    /// compressed pixel data is read.</param>
    /// <param name="size">An <c>int[]</c> which specifies the size of the pixel data.</param>
    /// <param name="behaviours">The <see cref="ReadBehaviours"/> used to read this object.</param>
    public JpegLsCodec(System.IO.Stream inputStream, System.Array size, ReadBehaviours behaviours)
        : base(inputStream, size, behaviours)
    {
    }
    /// <summary>
    /// Initializes a new instance of the <see cref="JpegLsCodec"/> class with the 
    /// specified stream, size, and compression options.
    /// </summary>
    /// <param name="size">An <c>int[]</c> which specifies the size of the pixel data.</param>
    /// <param name="outputStream">The <see cref="System.IO.Stream"/> to which compressed pixel
    /// data is output.</param>
    /// <param name="options">The <see cref="WelroVo.DicomCodecs.JpegLSCompressionOptions"/>
    /// with which to compress the pixel data.</param>
    /// <param name="behaviours">The <see cref="WriteBehaviours"/> used to write this object.</param>
    public JpegLsCodec(System.Array size, System.IO.Stream outputStream, WelroVo.DicomCodecs.JpegLSCompressionOptions options, WriteBehaviours behaviours)
        : base(size, outputStream, behaviours)
    {
        // The same value goes into spectralStart because every coding pass copies near from
        // spectralStart; setting only near would be overwritten when coding starts.
        this.near = spectralStart = options.Near;
        // Thresholds left at 0 in the options are replaced by defaults in ComputeThresholds once
        // coding starts and maxValue is known.
        this.threshold1 = (ushort)options.Threshold1;
        this.threshold2 = (ushort)options.Threshold2;
        this.threshold3 = (ushort)options.Threshold3;
    }

    /// <summary>
    /// Reads a JPEG-LS parameter segment.
    /// </summary>
    protected override void ReadHeaderSegments()
    {
        // The segment length counts its own two bytes, the id byte and the payload.
        ushort lsSegmentLength = ReadUInt16();
        // A segment id of 1 means preset coding parameters and 2 a mapping table; any other id
        // leaves only the length and id bytes consumed.
        int id = inputStream.ReadByte();
        if (id == 1)
        {
            // Preset coding parameters.
            maxValue = ReadUInt16();
            // A threshold read as 0 stays 0 here and is replaced by a default in
            // ComputeThresholds.
            threshold1 = ReadUInt16();
            threshold2 = ReadUInt16();
            threshold3 = ReadUInt16();
            // A stored reset of 0 falls back to 64. Occurrences starts at 1 and only grows between
            // halvings, so a reset of 0 would never trigger halving.
            resetValue = ReadUInt16();
            if (resetValue == 0)
                resetValue = 64;
        }
        else if (id == 2)
        {
            // Mapping table, skipped.
            var lsSegmentDataLength = lsSegmentLength - 3;
            // The payload is read only to move the stream past it; for a segment length of 10,
            // seven bytes are skipped.
            var data = new byte[lsSegmentDataLength];
            inputStream.Read(data, 0, lsSegmentDataLength);
        }
    }

    /// <summary>
    /// Writes the preset coding parameters segment.
    /// </summary>
    internal void WriteFrameHeader2()
    {
        // The segment length is 13: two length bytes, one id byte and five 16-bit values.
        WriteMarker(currentMarker, 13);
        WriteByte(1);
        // A maxValue of 0 makes a reader of this segment derive the maximum from precision, as the
        // decoders here do when maxValue is 0.
        WriteUInt16(0);
        WriteUInt16(this.threshold1);
        WriteUInt16(this.threshold2);
        WriteUInt16(this.threshold3);
        // A reset value of 0 makes ReadHeaderSegments fall back to 64.
        WriteUInt16(0);
    }

    /// <summary>
    /// Starts JPEG-LS compression.
    /// </summary>
    public void EncodeImage()
    {
        // The component tables must exist before the frame and scan headers are written.
        InitializeContexts();
        WriteComments();
        WriteFrameHeader();
        // Write one scan for each component.
        for (byte component = 0; component < scanComponentCount; component++)
        {
            // Each component gets its own single-component scan, so the scans are not interleaved;
            // the component index serves as both arguments.
            WriteScanHeader(component, component);
            WriteSampleByte(component);
        }
        WriteEndOfImage(true);
    }

    /// <summary>
    /// Encodes the given component and flushes the remaining bits.
    /// </summary>
    /// <param name="component">The component index.</param>
    protected override void WriteSampleByte(byte component)
    {
        // The call encodes the component: it reads sourceBytes, or sourceShorts when sourceBytes
        // is null, and emits the coded bits through WriteBits.
        DecodeSingleComponent(sourceBytes, sourceShorts, component);
        FlushBits(0);
    }

    /// <summary>
    /// Sets up the component tables used for compression.
    /// </summary>
    protected void InitializeContexts()
    {
        // Sets the marker used when the frame header is written.
        currentMarker = ColourSpace.Jpg7Marker;
        componentIds = DicomHelpers.CreateByteArray((long)frameComponentCount);
        horizontalFactors = DicomHelpers.CreateByteArray((long)frameComponentCount);
        verticalFactors = DicomHelpers.CreateByteArray((long)frameComponentCount);
        quantTableIds = DicomHelpers.CreateByteArray((long)frameComponentCount);
        // Frame components get ids equal to their index, sampling factors of 1 (no subsampling)
        // and quantization table 0.
        for (byte id = 0; id < frameComponentCount; ++id)
        {
            componentIds[id] = id;
            horizontalFactors[id] = 1;
            verticalFactors[id] = 1;
            quantTableIds[id] = 0;
        }
        // The scan tables are sized by the scan component count and map each scan position to a
        // component id and table ids.
        scanComponentIds = DicomHelpers.CreateByteArray((long)scanComponentCount);
        scanDcTables = DicomHelpers.CreateByteArray((long)scanComponentCount);
        scanAcTables = DicomHelpers.CreateByteArray((long)scanComponentCount);
        for (byte cid = 0; cid < frameComponentCount; ++cid)
        {
            scanComponentIds[cid] = cid;
            scanDcTables[cid] = cid;
            scanAcTables[cid] = 0;
        }
    }

    /// <summary>
    /// Decodes the pixel data of the current scan.
    /// </summary>
    protected override void FinishScan()
    {
        // The output can be written in place only when the scan holds all components in frame order.
        var direct = true;
        // A scan holding fewer components than the frame must be decoded into a temporary buffer
        // and scattered into place afterwards.
        if (scanComponentCount < frameComponentCount)
        {
            direct = false;
        }
        else if (frameComponentCount > 1)
        {
            // With several components, writing output directly also needs the scan ids to match
            // the frame ids position by position.
            for (var index = 0; index < scanComponentCount; index++)
            {
                if (scanComponentIds[index] != componentIds[index])
                    direct = false;
            }
        }

        // Decoders write into pixels for 8 bit output or into samples for 16 bit output.
        byte[] pixels = null;
        ushort[] samples = null;
        if (direct)
        {
            // Direct decoding writes straight into the frame arrays.
            pixels = readBytes;
            samples = readShorts;
        }
        else if (readShorts != null)
        {
            // This temporary buffer holds width * height * scanComponentCount values in scan order
            // and is scattered into readShorts below.
            samples = DicomHelpers.CreateUShortArray((long)(width * height * scanComponentCount));
        }
        else
        {
            pixels = DicomHelpers.CreateByteArray((long)(width * height * scanComponentCount));
        }

        // spectralEnd carries the interleave mode. Mode 0 decodes a single plane, 1 decodes line
        // by line per component and 2 decodes sample by sample. Mode 0 with any sampling factor
        // above 1 matches none of these branches and throws.
        if (spectralEnd == 0 && maxHorizontalFactor == 1 && maxVerticalFactor == 1)
        {
            // spectralStart carries near: a nonzero value needs the near-lossless decoder with its
            // range reduction and clamping, while 0 uses the lossless one.
            if (spectralStart != 0)
                DecodeComponentPlane(pixels, samples);
            else
                DecodeLosslessPlane(pixels, samples);
        }
        else if (spectralEnd == 1)
        {
            DecodeMultiComponent(pixels, samples);
        }
        else if (spectralEnd == 2)
        {
            DecodeInterleavedSamples(pixels, samples);
        }
        else
        {
            throw new DicomException(DicomExceptionCode.UnsupportedInterleaveMode, spectralEnd);
        }

        if (!direct)
        {
            // Copy the decoded components to their place in the frame.
            for (var scanIndex = 0; scanIndex < scanComponentCount; scanIndex++)
            {
                // Finds the frame slot whose id matches this scan component; a scan component with
                // no match is skipped.
                var frameIndex = -1;
                for (var index = 0; index < frameComponentCount; index++)
                {
                    if (componentIds[index] == scanComponentIds[scanIndex])
                        frameIndex = index;
                }
                if (frameIndex == -1)
                    continue;
                if (readShorts != null)
                {
                    // Scatters values from scan stride to frame stride. With 3 frame components
                    // and one scan component matching frame slot 2, scan sample i goes to
                    // readShorts[i * 3 + 2].
                    for (var index = 0; index < samples.Length / scanComponentCount; index++)
                        readShorts[index * frameComponentCount + frameIndex] = samples[index * scanComponentCount + scanIndex];
                }
                else
                {
                    for (var index = 0; index < pixels.Length / scanComponentCount; index++)
                        readBytes[index * frameComponentCount + frameIndex] = pixels[index * scanComponentCount + scanIndex];
                }
            }
        }

        // successiveLow is the point transform: samples were coded after a right shift, so they
        // are scaled back by 2 to that power, for example by 4 when it is 2.
        if (successiveLow != 0)
        {
            // Undo the point transform.
            var scale = (byte)(1 << successiveLow);
            if (readShorts != null)
            {
                for (var index = 0; index < width * height * scanComponentCount; index++)
                    readShorts[index] *= scale;
            }
            else
            {
                for (var index = 0; index < width * height * scanComponentCount; index++)
                    readBytes[index] *= scale;
            }
        }
    }

    /// <summary>
    /// Reads the given number of bits into the bit buffer.
    /// </summary>
    /// <param name="count">The number of bits.</param>
    internal override void FillBitBuffer(int count)
    {
        // Routes the base class refill through the variant that removes stuffed bits.
        FillBitBuffer2(count);
    }
    #region Multi-Component methods

    /// <summary>
    /// Shifts the bit buffer and refills it from the input stream, skipping stuffed bits.
    /// </summary>
    /// <param name="count">The number of bits consumed.</param>
    internal void FillBitBuffer2(int count)
    {
        // The top count bits have been consumed. The shift drops them, and bitPosition records
        // where the next byte goes. The buffer holds 24 - bitPosition valid bits from its top, so
        // the loop refills until at least 24 are present.
        bitBuffer <<= count;
        bitPosition += count;

        // Each byte lands in bits bitPosition to bitPosition + 7; with bitPosition 16 a byte fills
        // bits 16 to 23 and bitPosition becomes 8.
        while (bitPosition > 0)
        {
            var value = inputStream.ReadByte();
            var toAdd = 8;
            // The byte after an 0xFF carries a stuffed zero as its top bit. Shifting left by one
            // lays that zero over the last bit already loaded, so only seven new bits are added.
            if (stuffedBit)
            {
                toAdd = 7;
                value <<= 1;
            }
            stuffedBit = false;
            // An 0xFF followed by a byte of 0x80 or more is a marker, not data. Both bytes are
            // pushed back so the marker can be read later, and the buffer keeps zeros below its
            // valid bits.
            if (value == 0xFF)
            {
                if (inputStream.ReadByte() >= 0x80)
                {
                    inputStream.Position -= 2;
                    // Throws when more bits were consumed than were loaded before the marker.
                    if (bitPosition > 24)
                        throw new DicomException((DataElementCodec)null, DicomExceptionCode.InvalidDataEncountered);
                    break;
                }
                // Otherwise the following byte is data: it is pushed back to be read in the next
                // pass with stuffedBit set, and this 0xFF is kept as eight data bits.
                inputStream.Position--;
                stuffedBit = true;
            }
            bitBuffer += (uint)(value << bitPosition);
            bitPosition -= toAdd;
        }
    }

    /// <summary>
    /// Reads the given number of bits.
    /// </summary>
    /// <param name="bits">The number of bits.</param>
    /// <returns>The bits read.</returns>
    private uint ReadBits(int bits)
    {
        // This check is needed because C# masks uint shift counts to five bits, so bitBuffer >> 32
        // would shift by 0 and return the whole buffer.
        if (bits == 0)
            return 0;

        // The requested bits are the top of the buffer; for 3 bits and a buffer starting 101, the
        // result is 5, and those bits are then consumed.
        uint stuff = bitBuffer >> 32 - bits;
        FillBitBuffer(bits);
        return stuff;
    }

    /// <summary>
    /// Encodes a single component of the image with JPEG-LS.
    /// </summary>
    /// <param name="pixels">8 bit source samples, or <c>null</c>.</param>
    /// <param name="sample">16 bit source samples, used when <paramref name="pixels"/> is <c>null</c>.</param>
    /// <param name="cid">The component index.</param>
    protected void DecodeSingleComponent(byte[] pixels, ushort[] sample, byte cid)
    {
        // 8 bit input is copied to ushort so one loop serves both sample widths; 16 bit input is
        // used as is and only read.
        ushort[] rg = null;
        if (pixels != null)
            rg = Array.ConvertAll<byte, ushort>(pixels, delegate (byte value) { return value; });
        else if (sample != null)
            rg = sample;

        // Line buffers hold the samples in slots 1 to width, with slot 0 and slot width + 1 as
        // edge padding; the previous line starts as zeros for the first row.
        var rgPreviousLines = new ushort[width + 2];
        var rgCurrentLines = new ushort[width + 2];

        // Parameters are derived exactly as the decoders derive them, so both sides use the same
        // range, qbpp and limit. For maxValue 255 and near 0, quantStep is 1 and range is 256;
        // with near 2, quantStep is 5 and range is 259 / 5 + 1 = 52.
        if (maxValue == 0)
            maxValue = (1 << precision) - 1;
        near = spectralStart;
        quantStep = 2 * near + 1;
        range = (maxValue + 2 * near) / quantStep + 1;
        qbpp = DicomHelpers.Log2Int(range - 1) + 1;
        bpp = Math.Max(2, DicomHelpers.Log2Int(maxValue + 1));
        // An escape code is exactly limit bits long: limit - qbpp - 1 zeros, a one, and qbpp value
        // bits.
        limit = 2 * (bpp + Math.Max(8, bpp));

        // Set thresholds and reset value.
        ComputeThresholds();

        // Initial accumulated error for every context, at least 2; a range of 256 gives (256 + 32)
        // / 64 = 4.
        int initialSum = Math.Max(2, (range + 32) / 64);
        for (var index3 = 0; index3 < 365; ++index3)
            contexts[index3] = new ContextState(initialSum);
        // There are two interruption contexts. runContext serves interruptions whose left and
        // upper neighbours differ by more than near (type 0); interruptContext serves the others
        // (type 1).
        var runContext = new RunLengthContext(initialSum);
        var interruptContext = new RunLengthContext(initialSum);

        // runIndex starts at 0 for each component, as it does in the decoder reading the scan.
        this.runIndex = 0;
        int rowCount = height;
        int columns = width;
        int componentCount = (int)scanComponentCount;
        var maxSample = (ushort)maxValue;
        // Source samples are masked to precision bits and capped at maxValue, so the coder never
        // sees values outside its range.
        var sampleMask = (ushort)((1 << precision) - 1);

        for (var row = 0; row < rowCount; row++)
        {
            // Load the line, limited to the valid sample range.
            if (cid == 0 && componentCount == 1)
            {
                // A single-component scan of component 0 reads samples contiguously; otherwise the
                // source is pixel-interleaved, and component cid is every componentCount-th value.
                for (var x = 0; x < columns; x++)
                    rgCurrentLines[x + 1] = Math.Min((ushort)(rg[row * columns + x] & sampleMask), maxSample);
            }
            else
            {
                for (var x = 0; x < columns; x++)
                    rgCurrentLines[x + 1] = Math.Min((ushort)(rg[(row * columns + x) * componentCount + cid] & sampleMask), maxSample);
            }

            // lastSample indexes the line buffer, so the first real sample is at 1.
            var lastSample = 1;
            // The left neighbour of the first sample is the first sample above, and the slot past
            // the right end repeats the last sample above, so every position has four neighbours.
            rgCurrentLines[0] = rgPreviousLines[1];
            rgPreviousLines[columns + 1] = rgPreviousLines[columns];
            while (lastSample <= columns)
            {
                // ra is the left neighbour, rc the upper left, rb the one above, and the next slot
                // the upper right; the three gradients select the context.
                int ra = rgCurrentLines[lastSample - 1];
                int rc = rgPreviousLines[lastSample - 1];
                int rb = rgPreviousLines[lastSample];
                int d1 = rgPreviousLines[lastSample + 1] - rb;
                int d2 = rb - rc;
                int d3 = rc - ra;

                bool flip;
                // Context 364 means all three gradients quantized to 0, which switches to run
                // mode.
                var context = GetContext(d1, d2, d3, out flip);
                if (context == 364)
                {
                    // Run mode.
                    var start = lastSample;
                    // The run extends while samples stay within near of ra. Run samples are
                    // replaced by ra because that is what the decoder reconstructs.
                    while (Math.Abs(rgCurrentLines[lastSample] - ra) <= near && lastSample <= columns)
                        rgCurrentLines[lastSample++] = (ushort)ra;
                    // The second argument tells EncodeRun whether the run reached the end of the
                    // line, where no interruption sample follows.
                    EncodeRun(lastSample - start, lastSample == columns + 1);
                    if (lastSample != columns + 1)
                    {
                        // Run interruption sample.
                        rb = rgPreviousLines[lastSample];
                        // Type 1 applies when the left and upper neighbours are within near of
                        // each other; the left value then predicts the sample, otherwise the value
                        // above does.
                        var interruptType = 0;
                        if (Math.Abs(ra - rb) <= near)
                            interruptType = 1;
                        var prediction = rb;
                        if (interruptType == 1)
                            prediction = ra;
                        var correctedError = rgCurrentLines[lastSample] - prediction;
                        var sign = 1;
                        // For type 0 the error is negated when ra > rb, and sign remembers this
                        // for reconstruction.
                        if (interruptType == 0 && ra > rb)
                        {
                            correctedError *= -1;
                            sign = -1;
                        }
                        int reconstructed;
                        // Near-lossless quantization rounds to the nearest step. With near 1, an
                        // error of 5 becomes (5 + 1) / 3 = 2 and -5 becomes -(1 + 5) / 3 = -2, so
                        // the sample is rebuilt 6 from the prediction.
                        if (near > 0)
                        {
                            if (correctedError > 0)
                                correctedError = (correctedError + near) / (2 * near + 1);
                            else
                                correctedError = -(near - correctedError) / (2 * near + 1);
                            // The value is clamped to 0..maxValue exactly as the decoder clamps.
                            reconstructed = prediction + sign * correctedError * (2 * near + 1);
                            if (reconstructed < 0)
                                reconstructed = 0;
                            else if (reconstructed > maxValue)
                                reconstructed = maxValue;
                        }
                        else
                        {
                            reconstructed = rgCurrentLines[lastSample];
                        }
                        // Modulo reduction into about half the range on each side: with range 256,
                        // -200 becomes 56 and 200 becomes -56.
                        if (correctedError < 0)
                            correctedError += range;
                        if (correctedError >= (range + 1) / 2)
                            correctedError -= range;

                        int temp;
                        RunLengthContext runState;
                        // Type 1 adds half the occurrence count to the sum before choosing k, as
                        // the decoders do.
                        if (interruptType == 0)
                        {
                            temp = runContext.AbsoluteSum;
                            runState = runContext;
                        }
                        else
                        {
                            temp = interruptContext.AbsoluteSum + (interruptContext.Occurrences >> 1);
                            runState = interruptContext;
                        }
                        // k is the smallest shift for which Occurrences << k reaches temp.
                        var kValue = runState.ComputeRunParameter(temp);
                        // map chooses between the two codes of one magnitude, based on k, the
                        // error sign and whether negative errors are in the minority; the decoders
                        // undo it with the same tests.
                        var map = 0;
                        if (kValue == 0 && correctedError > 0 && 2 * runState.SignCount < runState.Occurrences)
                            map = 1;
                        else if (correctedError < 0 && 2 * runState.SignCount >= runState.Occurrences)
                            map = 1;
                        else if (correctedError < 0 && kValue != 0)
                            map = 1;
                        // The mapped value is 2|e| minus type minus map; e = 3 with type 0 and map
                        // 1 gives 5, which a decoder with k 0 turns back into (5 + 1) >> 1 = 3.
                        var mapped = (uint)(2 * Math.Abs(correctedError) - interruptType - map);
                        // This limit also reserves the run index bits. EncodeRun lowers runIndex
                        // (when above 0) before this code is written, whereas the decoders compute
                        // their limit before lowering it.
                        EncodeGolomb(kValue, (int)mapped, limit - RunLengthOrders[runIndex + 1] - 1);
                        // The update uses the same unflipped error and mapped value that the
                        // decoder sees, so both sides keep identical statistics.
                        runState.UpdateRun(correctedError, mapped, interruptType, resetValue);
                        // The reconstructed value, not the source value, enters the line, so later
                        // predictions match the decoder's.
                        rgCurrentLines[lastSample++] = (ushort)reconstructed;
                    }
                }
                else
                {
                    // Regular mode.
                    var state = contexts[context];
                    int medianEstimate;
                    // Median edge predictor: with ra 10, rb 20 and rc 25 the estimate is 10, the
                    // smaller; with rc 15 it is 10 + 20 - 15 = 15.
                    if (rc >= Math.Max(ra, rb))
                        medianEstimate = Math.Min(ra, rb);
                    else if (rc <= Math.Min(ra, rb))
                        medianEstimate = Math.Max(ra, rb);
                    else
                        medianEstimate = ra + rb - rc;

                    // The context correction is applied with the sign given by flip; the estimate
                    // is then clamped to 0..maxValue.
                    if (flip)
                        medianEstimate -= state.Correction;
                    else
                        medianEstimate += state.Correction;

                    if (medianEstimate > maxValue)
                        medianEstimate = maxValue;
                    else if (medianEstimate < 0)
                        medianEstimate = 0;

                    // The error is negated for flipped contexts, so one context serves a gradient
                    // pattern and its negation.
                    var errorValue = rgCurrentLines[lastSample] - medianEstimate;
                    if (flip)
                        errorValue = -errorValue;

                    int reconstructed;
                    // Lossless coding reconstructs the exact sample; otherwise the error is
                    // quantized as in run interruptions.
                    if (near == 0)
                    {
                        reconstructed = rgCurrentLines[lastSample];
                    }
                    else
                    {
                        if (errorValue > 0)
                            errorValue = (errorValue + near) / (2 * near + 1);
                        else
                            errorValue = -(near - errorValue) / (2 * near + 1);
                        reconstructed = medianEstimate + errorValue * (2 * near + 1) * (flip ? -1 : 1);
                        if (reconstructed < 0)
                            reconstructed = 0;
                        else if (reconstructed > maxValue)
                            reconstructed = maxValue;
                    }
                    if (errorValue < 0)
                        errorValue += range;
                    if (errorValue >= (range + 1) / 2)
                        errorValue -= range;

                    // k is the smallest shift for which Occurrences << k reaches AbsoluteSum.
                    var kValue = state.ComputeGolombParameter();
                    int mapped;
                    // Maps signed errors to non-negative codes. Normally 0, -1, 1, -2 become 0, 1,
                    // 2, 3. When lossless with k 0 and a bias sum showing negative errors prevail,
                    // the order becomes -1, 0, -2, 1.
                    if (near == 0 && kValue == 0 && 2 * state.BiasSum <= -state.Occurrences)
                    {
                        if (errorValue >= 0)
                            mapped = 2 * errorValue + 1;
                        else
                            mapped = -2 * (errorValue + 1);
                    }
                    else if (errorValue >= 0)
                        mapped = 2 * errorValue;
                    else
                        mapped = -2 * errorValue - 1;
                    // Regular codes get the full limit; EncodeGolomb compares the prefix against
                    // limit - qbpp - 1, the decoders' escapeLimit.
                    EncodeGolomb(kValue, mapped, limit);
                    // Update takes the quantized, unscaled error, as the decoders' update does.
                    state.Update(errorValue, quantStep, resetValue);
                    rgCurrentLines[lastSample++] = (ushort)reconstructed;
                }
            }
            // The swap makes the current line the previous one; its padding slots are refilled at
            // the start of the next row.
            var swap = rgPreviousLines;
            rgPreviousLines = rgCurrentLines;
            rgCurrentLines = swap;
        }
    }
    /// <summary>
    /// Encodes a run length.
    /// </summary>
    /// <param name="runLength">The length of the run.</param>
    /// <param name="endOfLine">Whether the run reaches the end of the line.</param>
    private void EncodeRun(int runLength, bool endOfLine)
    {
        // Each full segment of 1 << RunLengthOrders[runIndex] samples is a single 1 bit and raises
        // runIndex. A run of 3 from runIndex 0, where the first orders are 0, gives three 1 bits,
        // runIndex 3 and remainder 0.
        while (runLength >= (1 << RunLengthOrders[this.runIndex]))
        {
            this.WriteBits(1U, 1);
            runLength -= 1 << RunLengthOrders[this.runIndex];
            if (this.runIndex < 31)
                ++this.runIndex;
        }
        // At the end of a line a leftover partial segment is marked by one more 1 bit, which the
        // decoder clips at the line end; nothing else is written.
        if (endOfLine)
        {
            if (runLength > 0)
                this.WriteBits(1U, 1);
        }
        else
        {
            // Otherwise a 0 bit ends the run, the remainder follows in RunLengthOrders[runIndex]
            // bits, and runIndex is lowered before the interruption sample.
            this.WriteBits(0U, 1);
            this.WriteBits((uint)runLength, RunLengthOrders[this.runIndex]);
            if (this.runIndex > 0)
                --this.runIndex;
        }
    }

    /// <summary>
    /// Encodes a mapped error value with a limited length Golomb code.
    /// </summary>
    /// <param name="kValue">The Golomb parameter.</param>
    /// <param name="value">The mapped error value.</param>
    /// <param name="codeLimit">The maximum code length.</param>
    private void EncodeGolomb(int kValue, int value, int codeLimit)
    {
        // The quotient becomes a unary prefix. With k 2 and value 13 the prefix is 3, written as
        // 0001 and then the low bits 01; ReadGolombValue turns this back into (3 << 2) + 1 = 13.
        var bitsToEncode = value >> kValue;
        // Regular codes need a prefix below codeLimit - qbpp - 1; longer ones use the escape form.
        if (bitsToEncode < codeLimit - this.qbpp - 1)
        {
            // A prefix needing more than 31 bits is split: half of the zeros are written first,
            // and the rest with the terminating one.
            if (bitsToEncode + 1 > 31)
            {
                this.WriteBits(0U, bitsToEncode / 2);
                bitsToEncode -= bitsToEncode / 2;
            }
            // Writing the value 1 in bitsToEncode + 1 bits yields bitsToEncode zeros followed by a
            // one.
            this.WriteBits(1U, bitsToEncode + 1);
            this.WriteBits((uint)value & (1U << kValue) - 1U, kValue);
        }
        else
        {
            // The escape form is codeLimit - qbpp - 1 zeros and a one, written in pieces of 8
            // zeros, then value - 1 in qbpp bits; the decoder recognises it by the zero count and
            // adds the 1 back.
            var zeros = codeLimit - this.qbpp;
            while (zeros > 8)
            {
                this.WriteBits(0U, 8);
                zeros -= 8;
            }
            this.WriteBits(1U, zeros);
            this.WriteBits((uint)(value - 1), this.qbpp);
        }
    }

    /// <summary>
    /// Append bits to byte stream.
    /// </summary>
    /// <param name="bits">The bits to append.</param>
    /// <param name="count">The number of bits.</param>
    protected void WriteBits(uint bits, int count)
    {
        // bitBuffer holds bitCount pending bits from its top; when the new bits would not fit, a
        // byte is emitted first to make room.
        if (32 - bitCount - count < 0)
        {
            count -= 8 - bitCount;
            bitCount = 8;
            var value = (byte)(bitBuffer >> 24);
            writer.Write(value);

            bitBuffer <<= 8;
            bitCount -= 8;

            // The same bit stuffing as in the loop below applies to this byte.
            if (value == 0xff)
            {
                bitBuffer >>= 1;
                bitCount++;
            }
        }

        // New bits go directly below the pending ones; they are not masked, so bits must fit
        // within count bits.
        bitBuffer |= bits << 32 - bitCount - count;
        bitCount += count;

        // Every complete byte is written at once, so fewer than eight bits remain pending when the
        // method returns.
        while (bitCount >= 8)
        {
            var value = (byte)(bitBuffer >> 24);
            writer.Write(value);

            bitBuffer <<= 8;
            bitCount -= 8;

            // After an 0xFF byte, a zero is inserted at the top of the next byte by shifting right
            // one place; FillBitBuffer2 drops this stuffed bit when reading.
            if (value == 0xff)
            {
                bitBuffer >>= 1;
                bitCount++;
            }
        }
    }

    /// <summary>
    /// Decode a JPEG-LS encoded image whose components are
    /// stored in separate, possibly subsampled, lines (ILV_LINE).
    /// </summary>
    /// <param name="pixels"></param>
    /// <param name="samples"></param>
    protected void DecodeMultiComponent(byte[] pixels, ushort[] samples)
    {
        // components holds the saved runIndex of each component, so each component's run order
        // adapts separately from line to line.
        int componentCount = (int)scanComponentCount;
        var components = new int[componentCount];

        ushort[] pel = null;
        // 8 bit output is decoded into a ushort buffer and truncated into pixels at the end.
        if (samples != null)
            pel = samples;
        else if (pixels != null)
            pel = new ushort[pixels.Length];

        // Each component keeps its own previous line.
        var rgPreviousLines = new ushort[componentCount][];
        for (var index3 = 0; index3 < componentCount; ++index3)
            rgPreviousLines[index3] = new ushort[width + 2];
        // A single current line buffer is shared; after each line it is swapped with that
        // component's previous line.
        var rgCurrentLines = new ushort[width + 2];

        // Parameters are derived as in the other passes. modulus, range * quantStep, is the span
        // over which reconstructed values wrap; with maxValue 255 and near 2 it is 52 * 5 = 260.
        if (maxValue == 0)
            maxValue = (1 << precision) - 1;
        near = spectralStart;
        quantStep = 2 * near + 1;
        range = (maxValue + 2 * near) / quantStep + 1;
        var modulus = range * quantStep;
        qbpp = DicomHelpers.Log2Int(range - 1) + 1;
        bpp = Math.Max(2, DicomHelpers.Log2Int(maxValue + 1));
        limit = 2 * (bpp + Math.Max(8, bpp));
        // escapeLimit equals the prefix length EncodeGolomb writes for an escape code.
        escapeLimit = limit - qbpp - 1;

        // Set thresholds and reset value.
        ComputeThresholds();

        // The regular contexts and both run contexts are shared by all components of the scan.
        int length = Math.Max(2, (range + 32) / 64);
        for (var index3 = 0; index3 < 365; ++index3)
            contexts[index3] = new ContextState(length);
        var runContext = new RunLengthContext(length);
        var interruptContext = new RunLengthContext(length);

        int columns = width;
        // Number of rows of sampling units, rounded up: height 5 with maxVerticalFactor 2 gives 3.
        int mcuRows = (height - 1) / maxVerticalFactor + 1;
        for (var mcuRow = 0; mcuRow < mcuRows; mcuRow++)
        {
            for (var component = 0; component < componentCount; component++)
            {
                // Each component codes verticalFactor lines per unit row, each componentWidth
                // samples wide; 8 columns with factor 1 and maximum 2 give a width of 4.
                int lines = verticalFactors[component];
                int componentWidth = columns * horizontalFactors[component] / maxHorizontalFactor;
                for (var line = 0; line < lines; line++)
                {
                    // Restores this component's run order before decoding its line.
                    this.runIndex = components[component];
                    var previousLine = rgPreviousLines[component];
                    var runMode = 1;
                    // Edge padding as in the encoder: slot 0 repeats the first sample above, and
                    // slot componentWidth + 1 repeats the last one.
                    rgCurrentLines[0] = previousLine[1];
                    previousLine[componentWidth + 1] = previousLine[componentWidth];

                    while (runMode <= componentWidth)
                    {
                        int ra = rgCurrentLines[runMode - 1];
                        int rc = previousLine[runMode - 1];
                        int rb = previousLine[runMode];
                        var rise = previousLine[runMode + 1] - rb;
                        var num11 = rb - rc;
                        var num12 = rc - ra;

                        bool special;
                        var ctx = GetContext(rise, num11, num12, out special);
                        if (ctx == 364)
                        {
                            // Add multiple run of same color.
                            // First bit indicate long runs with >= 32.
                            var lineDone = false;
                            // Each 1 bit is a run segment of 1 << RunLengthOrders[runIndex] copies
                            // of ra, clipped at the line end; only a full segment raises runIndex.
                            while (ReadBits(1) == 1U)
                            {
                                var num15 = 1 << RunLengthOrders[this.runIndex];
                                var num16 = Math.Min(num15, componentWidth - runMode + 1);
                                for (var index6 = 0; index6 < num16; ++index6)
                                    rgCurrentLines[runMode++] = (ushort)ra;
                                if (num15 == num16 && this.runIndex < 31)
                                    ++this.runIndex;
                                // A run reaching the end of the line has no remainder and no
                                // interruption sample; the continue lets the while condition end
                                // the line.
                                if (runMode > componentWidth)
                                {
                                    lineDone = true;
                                    break;
                                }
                            }
                            if (lineDone)
                                continue;

                            // Run length is included, only the interruption remains.
                            var num14 = (int)Math.Min((long)ReadBits(RunLengthOrders[this.runIndex]), componentWidth - runMode);
                            // The remainder was capped at componentWidth - runMode, so one slot is
                            // left for the interruption sample.
                            for (var index6 = 0; index6 < num14; ++index6)
                                rgCurrentLines[runMode++] = (ushort)ra;

                            rb = previousLine[runMode];
                            int interruptType;
                            int prediction;
                            int temp;
                            RunLengthContext qx1;
                            // The type is chosen as in the encoder: type 1, predicted by ra, when
                            // ra and rb are within near; otherwise type 0, predicted by rb.
                            if (Math.Abs(ra - rb) <= near)
                            {
                                interruptType = 1;
                                prediction = ra;
                                temp = interruptContext.AbsoluteSum + (interruptContext.Occurrences >> 1);
                                qx1 = interruptContext;
                            }
                            else
                            {
                                interruptType = 0;
                                prediction = rb;
                                temp = runContext.AbsoluteSum;
                                qx1 = runContext;
                            }
                            var num17 = qx1.ComputeRunParameter(temp);

                            // Read a single error value.
                            var hoch = ReadGolombValue(num17, limit - RunLengthOrders[this.runIndex] - qbpp - 2);

                            // Add run interruption sample.
                            var num18 = (uint)(hoch + interruptType);
                            int reconstruction;
                            // Adding the type back gives 2|e| minus map. A result of 0 is a zero
                            // error; otherwise parity, k and the SignCount test recover the sign.
                            // With k 1, 4 gives 2 and 5 gives -3.
                            if (num18 == 0U)
                            {
                                reconstruction = 0;
                            }
                            else if (num17 == 0)
                            {
                                if (2 * qx1.SignCount < qx1.Occurrences)
                                {
                                    if (num18 % 2U == 0U)
                                        reconstruction = -(int)(num18 >> 1);
                                    else
                                        reconstruction = (int)((num18 + 1) >> 1);
                                }
                                else if (num18 % 2U == 0U)
                                    reconstruction = (int)(num18 >> 1);
                                else
                                    reconstruction = -(int)((num18 + 1) >> 1);
                            }
                            else if (num18 % 2U == 0U)
                                reconstruction = (int)(num18 >> 1);
                            else
                                reconstruction = -(int)((num18 + 1) >> 1);

                            // The error before the type 0 flip is kept, because the run context is
                            // updated with it, as in the encoder.
                            var code = reconstruction;
                            if (interruptType == 0 && ra > rb)
                                reconstruction = -reconstruction;

                            // Reconstruction wraps modulo modulus; values below -near or above
                            // maxValue + near are moved by one modulus, then clamped to
                            // 0..maxValue.
                            var num22 = (prediction + reconstruction * quantStep + modulus) % modulus;
                            if (num22 < -this.near)
                            {
                                num22 += modulus;
                            }
                            else if (num22 > this.maxValue + this.near)
                            {
                                num22 -= modulus;
                            }

                            if (num22 < 0)
                            {
                                num22 = 0;
                            }
                            else if (num22 > this.maxValue)
                            {
                                num22 = this.maxValue;
                            }

                            rgCurrentLines[runMode++] = (ushort)num22;
                            // The update must use the same numbers as the encoder: the unflipped
                            // error and the raw decoded value.
                            qx1.UpdateRun(code, hoch, interruptType, resetValue);

                            // Decrement run index.
                            if (this.runIndex > 0)
                                --this.runIndex;
                        }
                        else
                        {
                            // Regular mode mirrors the encoder: median prediction, flipped
                            // correction and clamping, then decoding and undoing the error
                            // mapping.
                            var state = contexts[ctx];

                            // Predict next value.
                            int num25;
                            if (rc >= Math.Max(ra, rb))
                                num25 = Math.Min(ra, rb);
                            else if (rc <= Math.Min(ra, rb))
                                num25 = Math.Max(ra, rb);
                            else
                                num25 = ra + rb - rc;

                            // Update by context.
                            if (special)
                            {
                                num25 -= state.Correction;
                            }
                            else
                            {
                                num25 += state.Correction;
                            }

                            // Clean up predicted value.
                            if (num25 > this.maxValue)
                            {
                                num25 = this.maxValue;
                            }
                            else if (num25 < 0)
                            {
                                num25 = 0;
                            }

                            // Decode next value.
                            var hoch = state.ComputeGolombParameter();
                            // An escape code is detected when the zero count reaches escapeLimit.
                            var ord = (int)ReadGolombValue(hoch, escapeLimit);
                            int num28;
                            // Inverse of the encoder mapping. Normally even codes are non-negative
                            // (4 gives 2) and odd ones negative (5 gives -3); in the swapped case
                            // 0 gives -1 and 1 gives 0.
                            if (this.near == 0 && hoch == 0 && 2 * state.BiasSum <= -state.Occurrences)
                            {
                                if ((ord & 0x01) > 0)
                                    num28 = (ord - 1) / 2;
                                else
                                    num28 = -ord / 2 - 1;
                            }
                            else if ((ord & 0x01) == 0)
                                num28 = ord / 2;
                            else
                                num28 = -(ord + 1) / 2;

                            // The context is updated with the error before scaling by the
                            // quantization step.
                            state.Update(num28, quantStep, this.resetValue);

                            // Final reconstruction value.
                            num28 *= this.near * 2 + 1;

                            if (special)
                            {
                                num28 = -num28;
                            }

                            // With near 0 and maxValue 255, modulus is 256; a prediction of 250
                            // with an error of 10 gives 516 % 256 = 4, which the checks below
                            // leave unchanged.
                            var reconstructed = (num25 + num28 + modulus) % modulus;
                            if (reconstructed < -this.near)
                            {
                                reconstructed += modulus;
                            }
                            else if (reconstructed > this.maxValue + this.near)
                            {
                                reconstructed -= modulus;
                            }

                            if (reconstructed < 0)
                            {
                                reconstructed = 0;
                            }
                            else if (reconstructed > this.maxValue)
                            {
                                reconstructed = this.maxValue;
                            }

                            rgCurrentLines[runMode++] = (ushort)reconstructed;
                        }
                    }

                    // Write the line, upsampled to the full resolution.
                    var horizontalScale = maxHorizontalFactor / horizontalFactors[component];
                    // Subsampled lines are repeated to full size. With maxHorizontalFactor 2 and
                    // factor 1, output column 5 takes line slot 5 / 2 + 1 = 3, and each line fills
                    // maxVerticalFactor / verticalFactor output rows.
                    var verticalScale = maxVerticalFactor / verticalFactors[component];
                    for (var repeat = 0; repeat < verticalScale; repeat++)
                    {
                        for (var x = 0; x < columns; x++)
                            pel[((mcuRow * maxVerticalFactor + line * verticalScale + repeat) * columns + x) * componentCount + component] = rgCurrentLines[x / horizontalScale + 1];
                    }
                    // The decoded line becomes this component's previous line, and its old buffer
                    // is reused as the next current line.
                    rgPreviousLines[component] = rgCurrentLines;
                    rgCurrentLines = previousLine;
                    // Saves the run order reached, so the next line of this component resumes from
                    // it.
                    components[component] = this.runIndex;
                }
            }
        }

        if (pixels != null)
        {
            // Convert 'samples' to 'pixels'.
            Array.Copy(Array.ConvertAll<ushort, byte>(pel, delegate (ushort value)
            {
                return (byte)value;
            }), 0, pixels, 0, pixels.Length);
        }
    }

    /// <summary>
    /// Decode a single JPEG-LS compliant encoded image. This
    /// method is specifically optimized for ILV_SAMPLE.
    /// </summary>
    /// <param name="pixels"></param>
    /// <param name="samples"></param>
    protected void DecodeInterleavedSamples(byte[] pixels, ushort[] samples)
    {
        // Output goes straight into samples, or into a ushort buffer that is copied into pixels at
        // the end.
        ushort[] rg = null;
        if (samples != null)
            rg = samples;
        else if (pixels != null)
            rg = new ushort[pixels.Length];

        // For multi-component scans, previous and current line buffers
        // exist for each component; they are interleaved by sample:
        // e.g. P[0] -> component 0
        //      P[1] -> component 1
        //      P[2] -> component 2 (if present)
        //      P[3] -> component 0
        //      P[4] -> component 1
        //      P[5] -> component 2 (if present) etc.
        int componentCount = (int)scanComponentCount;
        // In the interleaved lines, sample x of component c sits at x * componentCount + c; the
        // first and last componentCount slots are edge padding.
        var rgPreviousLines = new ushort[(width + 2) * componentCount];
        var rgCurrentLines = new ushort[(width + 2) * componentCount];

        if (maxValue == 0)
            maxValue = (1 << precision) - 1;
        near = spectralStart;
        quantStep = 2 * near + 1;
        range = (maxValue + 2 * near) / quantStep + 1;
        // num5 is the wrap modulus, range * quantStep.
        int num5 = range * quantStep;
        qbpp = DicomHelpers.Log2Int(range - 1) + 1;
        bpp = Math.Max(2, DicomHelpers.Log2Int(maxValue + 1));
        limit = 2 * (bpp + Math.Max(8, bpp));
        escapeLimit = limit - qbpp - 1;

        // Set thresholds and reset value.
        ComputeThresholds();

        var index3 = Math.Max(2, (range + 32) / 64);
        for (var index17 = 0; index17 < 365; ++index17)
            contexts[index17] = new ContextState(index3);
        // Only one interruption context is used, because interruption samples in this mode are
        // always decoded as type 0.
        var errorContext = new RunLengthContext(index3);

        this.runIndex = 0;
        int height2 = height;
        int columns = width;
        // These arrays hold the context index and flip flag of each component for the current
        // pixel, filled in before choosing between run and regular mode.
        var bitsToWrite = new int[componentCount];
        var flags = new bool[componentCount];

        for (var rows = 0; rows < height2; rows++)
        {
            var lastSample = 1;
            // Shift line buffers for new line.
            for (var component = 0; component < componentCount; ++component)
            {
                // Edge padding per component: the left neighbour of the first pixel is the first
                // pixel above, and the pixel past the end repeats the last pixel above.
                rgCurrentLines[component] = rgPreviousLines[componentCount + component];
                rgPreviousLines[(columns + 1) * componentCount + component] = rgPreviousLines[columns * componentCount + component];
            }

            // Unless all components are in run mode, each sample is decoded regularly.
            while (lastSample <= columns)
            {
                // Run mode is entered only when every component of the pixel has context 364.
                var flag1 = true;
                // Load all component regression contexts.
                for (var component = 0; component < componentCount; ++component)
                {
                    // For component c, index18 is the left neighbour, index19 the upper left and
                    // index20 the one above, each one pixel stride apart.
                    int index18 = rgCurrentLines[lastSample * componentCount + component - componentCount];
                    int index19 = rgPreviousLines[lastSample * componentCount + component - componentCount];
                    int index20 = rgPreviousLines[lastSample * componentCount + component];
                    var slope = rgPreviousLines[lastSample * componentCount + component + componentCount] - index20;
                    var xVsA = index20 - index19;
                    var aVsC = index19 - index18;

                    bool special;
                    // Get regression context per component.
                    bitsToWrite[component] = GetContext(slope, xVsA, aVsC, out special);
                    flags[component] = special;

                    // Any component outside context 364 makes the whole pixel regular.
                    if (bitsToWrite[component] != 364)
                        flag1 = false;
                }

                if (flag1)
                {
                    // Add multiple run of same color.
                    // First bit indicate long runs with >= 32.
                    var lineDone = false;
                    // Each 1 bit copies a run segment of whole pixels, all components, from the
                    // pixel to the left.
                    while (this.ReadBits(1) == 1U)
                    {
                        var num15 = 1 << RunLengthOrders[this.runIndex];
                        var num16 = Math.Min(num15, columns - lastSample + 1);

                        for (var index21 = 0; index21 < num16 * componentCount; ++index21)
                            rgCurrentLines[lastSample * componentCount + index21] = rgCurrentLines[lastSample * componentCount + index21 - componentCount];

                        lastSample += num16;
                        if (num15 == num16 && this.runIndex < 31)
                            ++this.runIndex;
                        if (lastSample > columns)
                        {
                            lineDone = true;
                            break;
                        }
                    }
                    if (lineDone)
                        continue;

                    // Run length is included, only the interruption remains.
                    var num14 = (int)Math.Min((long)this.ReadBits(RunLengthOrders[this.runIndex]), columns - lastSample);

                    // Write additional elements.
                    for (var index21 = 0; index21 < num14 * componentCount; ++index21)
                        rgCurrentLines[lastSample * componentCount + index21] = rgCurrentLines[(lastSample - 1) * componentCount + index21];

                    lastSample += num14;

                    // After the run, each component's interruption sample is decoded with the
                    // shared context; it is predicted from the value above (index19 here) and
                    // negated when the left value is larger.
                    for (var component = 0; component < componentCount; ++component)
                    {
                        int index18 = rgCurrentLines[lastSample * componentCount + component - componentCount];
                        int index19 = rgPreviousLines[lastSample * componentCount + component];

                        // k depends on the accumulated sum alone, as for type 0 in the other
                        // decoders.
                        var num19 = errorContext.ComputeRunParameter(errorContext.AbsoluteSum);

                        // Read a single error value.
                        var hoch = ReadGolombValue(num19, limit - RunLengthOrders[this.runIndex] - qbpp - 2);

                        // Determine mapped error value.
                        int num20;
                        // The inverse mapping matches type 0 in the other decoders, since the type
                        // adds nothing here.
                        if (hoch == 0U)
                        {
                            num20 = 0;
                        }
                        else if (num19 == 0)
                        {
                            if (2 * errorContext.SignCount < errorContext.Occurrences)
                            {
                                if (hoch % 2U == 0U)
                                    num20 = -(int)(hoch >> 1);
                                else
                                    num20 = (int)((hoch + 1) >> 1);
                            }
                            else if (hoch % 2U == 0U)
                                num20 = (int)(hoch >> 1);
                            else
                                num20 = -(int)((hoch + 1) >> 1);
                        }
                        else if (hoch % 2U == 0U)
                            num20 = (int)(hoch >> 1);
                        else
                            num20 = -(int)((hoch + 1) >> 1);

                        var code = num20;
                        if (index18 > index19)
                            num20 = -num20;

                        // The value wraps modulo num5, then is corrected and clamped as in regular
                        // mode.
                        var num21 = (index19 + num20 * quantStep + num5) % num5;
                        if (num21 < -this.near)
                        {
                            num21 += num5;
                        }
                        else if (num21 > this.maxValue + this.near)
                        {
                            num21 -= num5;
                        }

                        if (num21 < 0)
                        {
                            num21 = 0;
                        }
                        else if (num21 > this.maxValue)
                        {
                            num21 = this.maxValue;
                        }

                        rgCurrentLines[lastSample * componentCount + component] = (ushort)num21;
                        // The context is updated with type 0 and the error before its sign flip.
                        errorContext.UpdateRun(code, hoch, 0, resetValue);
                    }
                    // One pixel is complete after all its components; runIndex is lowered once per
                    // interruption pixel.
                    lastSample++;

                    // Decrement run index.
                    if (this.runIndex > 0)
                        --this.runIndex;
                }
                else
                {
                    // Regular mode decodes each component of the pixel in turn with the context
                    // and flip found above.
                    for (var component = 0; component < componentCount; ++component)
                    {
                        // Get context for component.
                        int index18 = rgCurrentLines[lastSample * componentCount + component - componentCount];
                        int index19 = rgPreviousLines[lastSample * componentCount + component - componentCount];
                        int index20 = rgPreviousLines[lastSample * componentCount + component];
                        // The context was chosen in the first loop; only the neighbours are
                        // reloaded here.
                        var state = contexts[bitsToWrite[component]];

                        // Predict next value.
                        int num18;
                        if (index19 >= Math.Max(index18, index20))
                            num18 = Math.Min(index18, index20);
                        else if (index19 <= Math.Min(index18, index20))
                            num18 = Math.Max(index18, index20);
                        else
                            num18 = index18 + index20 - index19;

                        // Update by context.
                        if (flags[component])
                            num18 -= state.Correction;
                        else
                            num18 += state.Correction;

                        // Clean up predicted value.
                        if (num18 > this.maxValue)
                            num18 = this.maxValue;
                        else if (num18 < 0)
                            num18 = 0;

                        // Decode next value.
                        var hoch = state.ComputeGolombParameter();
                        var ord = (int)ReadGolombValue(hoch, escapeLimit);
                        int errorValue;
                        if (this.near == 0 && hoch == 0 && 2 * state.BiasSum <= -state.Occurrences)
                        {
                            if ((ord & 0x01) > 0)
                                errorValue = (ord - 1) / 2;
                            else
                                errorValue = -ord / 2 - 1;
                        }
                        else if ((ord & 0x01) == 0)
                            errorValue = ord / 2;
                        else
                            errorValue = -(ord + 1) / 2;

                        // The update sees the unscaled error, as in the encoder.
                        state.Update(errorValue, quantStep, resetValue);

                        // Final reconstruction value.
                        errorValue *= near * 2 + 1;

                        if (flags[component])
                            errorValue = -errorValue;

                        var num22 = (num18 + errorValue + num5) % num5;
                        if (num22 < -near)
                        {
                            num22 += num5;
                        }
                        else if (num22 > this.maxValue + near)
                        {
                            num22 -= num5;
                        }

                        if (num22 < 0)
                        {
                            num22 = 0;
                        }
                        else if (num22 > this.maxValue)
                        {
                            num22 = this.maxValue;
                        }

                        rgCurrentLines[lastSample * componentCount + component] = (ushort)num22;
                    }
                    lastSample++;
                }
            }

            // Update row pointer.
            Array.Copy(rgCurrentLines, componentCount, rg, rows * columns * componentCount, columns * componentCount);
            // The copy above skipped the first componentCount padding slots; the buffers are then
            // swapped for the next row.
            var xd_a = rgPreviousLines;
            rgPreviousLines = rgCurrentLines;
            rgCurrentLines = xd_a;
        }

        if (pixels != null)
        {
            // Convert 'samples' to 'pixels'.
            Array.Copy(Array.ConvertAll<ushort, byte>(rg, delegate (ushort value)
            {
                return (byte)value;
            }), 0, pixels, 0, pixels.Length);
        }
    }

    /// <summary>
    /// Decode a single component JPEG-LS encoded image with near-lossless
    /// coding (ILV_NONE).
    /// </summary>
    protected void DecodeComponentPlane(byte[] pixels, ushort[] samples)
    {
        // Decodes one component with nonzero near, row by row, using Quantize-based contexts that
        // treat differences within near as 0.
        ushort[] rg = null;
        if (samples != null)
            rg = samples;
        else if (pixels != null)
            rg = new ushort[pixels.Length];

        var rgPreviousLines = new ushort[width + 2];
        var rgCurrentLines = new ushort[width + 2];

        if (maxValue == 0)
            maxValue = (1 << precision) - 1;
        near = spectralStart;
        quantStep = 2 * near + 1;
        range = (maxValue + 2 * near) / quantStep + 1;
        // num4 is the wrap modulus; with maxValue 255 and near 2 it is 52 * 5 = 260.
        int num4 = range * quantStep;
        qbpp = DicomHelpers.Log2Int(range - 1) + 1;
        bpp = Math.Max(2, DicomHelpers.Log2Int(maxValue + 1));
        limit = 2 * (bpp + Math.Max(8, bpp));
        escapeLimit = limit - qbpp - 1;

        // Set thresholds and reset value.
        ComputeThresholds();

        var num6 = Math.Max(2, (range + 32) / 64);
        for (var index4 = 0; index4 < 365; ++index4)
            contexts[index4] = new ContextState(num6);
        // errorContext serves type 0 interruptions and qx2 serves type 1.
        var errorContext = new RunLengthContext(num6);
        var qx2 = new RunLengthContext(num6);

        // runIndex starts at 0 for the plane and carries over from line to line.
        this.runIndex = 0;
        int height2 = height;
        int columns = width;

        for (var rows = 0; rows < height2; rows++)
        {
            var lastSample = 1;
            // Shift line buffers for new line.
            rgCurrentLines[0] = rgPreviousLines[1];
            // Edge padding is set up as in the encoder.
            rgPreviousLines[columns + 1] = rgPreviousLines[columns];

            while (lastSample <= columns)
            {
                int ra = rgCurrentLines[lastSample - 1];
                int rc = rgPreviousLines[lastSample - 1];
                int rb = rgPreviousLines[lastSample];
                var d1 = rgPreviousLines[lastSample + 1] - rb;
                var d2 = rb - rc;
                var d3 = rc - ra;
                bool flip;
                var context = GetContext(d1, d2, d3, out flip);
                // Run mode is selected when all three gradients are within near.
                if (context == 364)
                {
                    // Add multiple run of same color.
                    // First bit indicate long runs with >= 32.
                    var lineDone = false;
                    // Each 1 bit fills 1 << RunLengthOrders[runIndex] samples with ra, clipped at
                    // the line end; only a full segment raises runIndex.
                    while (this.ReadBits(1) == 1U)
                    {
                        var num10 = 1 << RunLengthOrders[this.runIndex];
                        var num11 = Math.Min(num10, columns - lastSample + 1);
                        for (var index5 = 0; index5 < num11; ++index5)
                            rgCurrentLines[lastSample++] = (ushort)ra;

                        if (num10 == num11 && this.runIndex < 31)
                            ++this.runIndex;
                        if (lastSample > columns)
                        {
                            lineDone = true;
                            break;
                        }
                    }
                    if (lineDone)
                        continue;

                    // Run length is included, only the interruption remains.
                    var num9 = (int)Math.Min((long)this.ReadBits(RunLengthOrders[this.runIndex]), columns - lastSample);

                    // Write additional elements.
                    for (var index5 = 0; index5 < num9; ++index5)
                        rgCurrentLines[lastSample++] = (ushort)ra;

                    rb = rgPreviousLines[lastSample];
                    int interruptType;
                    int prediction;
                    int temp;
                    RunLengthContext index17;
                    // With near 2, ra 100 and rb 102 give type 1, predicted by 100; ra 100 and rb
                    // 110 give type 0, predicted by 110.
                    if (Math.Abs(ra - rb) <= near)
                    {
                        interruptType = 1;
                        prediction = ra;
                        // The type 1 sum adds half the occurrence count before choosing k, as the
                        // encoder does.
                        temp = qx2.AbsoluteSum + (qx2.Occurrences >> 1);
                        index17 = qx2;
                    }
                    else
                    {
                        interruptType = 0;
                        prediction = rb;
                        temp = errorContext.AbsoluteSum;
                        index17 = errorContext;
                    }
                    var kValue = index17.ComputeRunParameter(temp);

                    // Read a single error value.
                    var hoch = ReadGolombValue(kValue, limit - RunLengthOrders[this.runIndex] - qbpp - 2);

                    // Add run interruption sample.
                    var num17 = (uint)(hoch + interruptType);
                    int num18;
                    // Sign recovery: with k 0 and 2 * SignCount < Occurrences, an odd value 3
                    // gives 2 and an even value 4 gives -2.
                    if (num17 == 0U)
                    {
                        num18 = 0;
                    }
                    else if (kValue == 0)
                    {
                        if (2 * index17.SignCount < index17.Occurrences)
                        {
                            if (num17 % 2U == 0U)
                                num18 = -(int)(num17 >> 1);
                            else
                                num18 = (int)((num17 + 1) >> 1);
                        }
                        else if (num17 % 2U == 0U)
                            num18 = (int)(num17 >> 1);
                        else
                            num18 = -(int)((num17 + 1) >> 1);
                    }
                    else if (num17 % 2U == 0U)
                        num18 = (int)(num17 >> 1);
                    else
                        num18 = -(int)((num17 + 1) >> 1);

                    var num20 = num18;
                    if (interruptType == 0 && ra > rb)
                        num18 = -num18;
                    // Scaling by quantStep restores the step size; with near 2, an error of 2 adds
                    // 10 to the prediction before wrapping modulo num4.
                    var num21 = (prediction + num18 * quantStep + num4) % num4;

                    // Wrapped values more than near outside 0..maxValue are moved by one modulus,
                    // then clamped.
                    if (num21 < -this.near)
                        num21 += num4;
                    else if (num21 > this.maxValue + this.near)
                        num21 -= num4;

                    if (num21 < 0)
                        num21 = 0;
                    else if (num21 > this.maxValue)
                        num21 = this.maxValue;

                    rgCurrentLines[lastSample++] = (ushort)num21;
                    // The run context is updated with the error before the type 0 flip and with
                    // the raw decoded value.
                    index17.UpdateRun(num20, hoch, interruptType, resetValue);

                    // Decrement run index.
                    if (this.runIndex > 0)
                        --this.runIndex;
                }
                else
                {
                    var state = contexts[context];

                    // Predict next value.
                    int medianEstimate;
                    if (rc >= Math.Max(ra, rb))
                        medianEstimate = Math.Min(ra, rb);
                    else if (rc <= Math.Min(ra, rb))
                        medianEstimate = Math.Max(ra, rb);
                    else
                        medianEstimate = ra + rb - rc;

                    if (flip)
                        medianEstimate -= state.Correction;
                    else
                        medianEstimate += state.Correction;

                    if (medianEstimate > this.maxValue)
                        medianEstimate = this.maxValue;
                    else if (medianEstimate < 0)
                        medianEstimate = 0;

                    // Decode next value.
                    var hoch = state.ComputeGolombParameter();
                    // A zero count reaching escapeLimit selects the escape form.
                    var ord = (int)ReadGolombValue(hoch, escapeLimit);
                    int code;
                    if (this.near == 0 && hoch == 0 && 2 * state.BiasSum <= -state.Occurrences)
                    {
                        if ((ord & 0x01) > 0)
                            code = (ord - 1) / 2;
                        else
                            code = -ord / 2 - 1;
                    }
                    else if ((ord & 0x01) == 0)
                        code = ord / 2;
                    else
                        code = -(ord + 1) / 2;
                    // The context update must come before the error is scaled by 2 * near + 1.
                    state.Update(code, quantStep, resetValue);

                    code *= this.near * 2 + 1;
                    if (flip)
                        code = -code;

                    // With maxValue 255 and near 1, num4 is 258. A prediction of 2 with a scaled
                    // error of -6 gives 254; a sum of 257 exceeds maxValue + near, becomes -1 and
                    // is clamped to 0.
                    var reconstructed = (medianEstimate + code + num4) % num4;
                    if (reconstructed < -this.near)
                        reconstructed += num4;
                    else if (reconstructed > this.maxValue + this.near)
                        reconstructed -= num4;

                    if (reconstructed < 0)
                        reconstructed = 0;
                    else if (reconstructed > this.maxValue)
                        reconstructed = this.maxValue;

                    rgCurrentLines[lastSample++] = (ushort)reconstructed;
                }
            }

            // Update line pointer.
            Array.Copy(rgCurrentLines, 1, rg, rows * columns, columns);
            var numArray = rgPreviousLines;
            rgPreviousLines = rgCurrentLines;
            rgCurrentLines = numArray;
        }

        if (pixels != null)
        {
            // Convert 'samples' to 'pixels'.
            Array.Copy(Array.ConvertAll<ushort, byte>(rg, delegate (ushort value)
            {
                return (byte)value;
            }), 0, pixels, 0, pixels.Length);
        }
    }
    /// <summary>
    /// Decode a single component JPEG-LS encoded image with lossless
    /// coding (ILV_NONE).
    /// </summary>
    protected void DecodeLosslessPlane(byte[] pixels, ushort[] samples)
    {
        // Decodes one component losslessly: there is no quantization, contexts come from exact
        // gradients, and reconstruction is purely modulo range.
        ushort[] rg = null;
        if (samples != null)
            rg = samples;
        else if (pixels != null)
            rg = new ushort[pixels.Length];

        var rgPreviousLines = new ushort[width + 2];
        var rgCurrentLines = new ushort[width + 2];

        if (maxValue == 0)
            maxValue = (1 << precision) - 1;
        near = spectralStart;
        // Lossless coding fixes quantStep at 1 and range at maxValue + 1, for example 256 for
        // maxValue 255, so num3 equals range.
        quantStep = 1;
        range = maxValue + 1;
        var num3 = range * quantStep;
        qbpp = DicomHelpers.Log2Int(range - 1) + 1;
        bpp = Math.Max(2, DicomHelpers.Log2Int(maxValue + 1));
        limit = 2 * (bpp + Math.Max(8, bpp));
        escapeLimit = limit - qbpp - 1;

        // Set thresholds and reset value.
        ComputeThresholds();

        var blockSize = Math.Max(2, (range + 32) / 64);
        for (var index4 = 0; index4 < 365; ++index4)
            contexts[index4] = new ContextState(blockSize);
        var ax1 = new RunLengthContext(blockSize);
        var qx2 = new RunLengthContext(blockSize);

        this.runIndex = 0;
        int rowCount = height;
        int columns = width;

        for (var rows = 0; rows < rowCount; rows++)
        {
            var lastSample = 1;
            // Shift line buffers for new line.
            rgCurrentLines[0] = rgPreviousLines[1];
            rgPreviousLines[columns + 1] = rgPreviousLines[columns];

            while (lastSample <= columns)
            {
                int ra = rgCurrentLines[lastSample - 1];
                int rc = rgPreviousLines[lastSample - 1];
                int rb = rgPreviousLines[lastSample];
                var d1 = rgPreviousLines[lastSample + 1] - rb;
                var d2 = rb - rc;
                var d3 = rc - ra;
                bool flip;
                // GetLosslessContext returns 364, run mode, only when all three gradients are
                // exactly 0.
                var context = GetLosslessContext(d1, d2, d3, out flip);
                if (context == 364)
                {
                    // Add multiple run of same color.
                    // First bit indicate long runs with >= 32.
                    var lineDone = false;
                    while (this.ReadBits(1) == 1U)
                    {
                        var index5 = 1 << RunLengthOrders[this.runIndex];
                        var num8 = Math.Min(index5, columns - lastSample + 1);
                        for (var index6 = 0; index6 < num8; ++index6)
                            rgCurrentLines[lastSample++] = (ushort)ra;
                        if (index5 == num8 && this.runIndex < 31)
                            ++this.runIndex;
                        if (lastSample > columns)
                        {
                            lineDone = true;
                            break;
                        }
                    }
                    if (lineDone)
                        continue;

                    // Run length is included, only the interruption remains.
                    var num7 = (int)Math.Min((long)this.ReadBits(RunLengthOrders[this.runIndex]), columns - lastSample);

                    // Write additional elements.
                    for (var index6 = 0; index6 < num7; ++index6)
                        rgCurrentLines[lastSample++] = (ushort)ra;

                    rb = rgPreviousLines[lastSample];
                    int interruptType;
                    int prediction;
                    int temp;
                    RunLengthContext index14;
                    // near is 0 on this path because FinishScan calls it only when spectralStart
                    // is 0, so type 1 needs ra equal to rb.
                    if (Math.Abs(ra - rb) <= near)
                    {
                        interruptType = 1;
                        prediction = ra;
                        temp = qx2.AbsoluteSum + (qx2.Occurrences >> 1);
                        index14 = qx2;
                    }
                    else
                    {
                        interruptType = 0;
                        prediction = rb;
                        temp = ax1.AbsoluteSum;
                        index14 = ax1;
                    }
                    var kValue = index14.ComputeRunParameter(temp);

                    // Read a single error value.
                    var hoch = ReadGolombValue(kValue, limit - RunLengthOrders[this.runIndex] - qbpp - 2);
                    var num13 = (uint)(hoch + interruptType);
                    int errorValue;
                    if (num13 == 0U)
                    {
                        errorValue = 0;
                    }
                    else if (kValue == 0)
                    {
                        if (2 * index14.SignCount < index14.Occurrences)
                            errorValue = num13 % 2U != 0U ? (int)((num13 + 1) >> 1) : -(int)(num13 >> 1);
                        else
                            errorValue = num13 % 2U != 0U ? -(int)((num13 + 1) >> 1) : (int)(num13 >> 1);
                    }
                    else
                        errorValue = num13 % 2U != 0U ? -(int)((num13 + 1) >> 1) : (int)(num13 >> 1);

                    var num14 = errorValue;
                    if (interruptType == 0 && ra > rb)
                        errorValue = -errorValue;
                    // The modulo alone keeps the value in 0..maxValue; a prediction of 250 with an
                    // error of 10 gives 516 % 256 = 4.
                    var num15 = (prediction + errorValue * quantStep + num3) % num3;

                    rgCurrentLines[lastSample++] = (ushort)num15;
                    index14.UpdateRun(num14, hoch, interruptType, resetValue);

                    // Decrement run index.
                    if (this.runIndex > 0)
                        --this.runIndex;
                }
                else
                {
                    var state = contexts[context];

                    // Predict next value.
                    int medianEstimate;
                    if (rc >= Math.Max(ra, rb))
                        medianEstimate = Math.Min(ra, rb);
                    else if (rc <= Math.Min(ra, rb))
                        medianEstimate = Math.Max(ra, rb);
                    else
                        medianEstimate = ra + rb - rc;

                    if (flip)
                        medianEstimate -= state.Correction;
                    else
                        medianEstimate += state.Correction;

                    if (medianEstimate > this.maxValue)
                        medianEstimate = this.maxValue;
                    else if (medianEstimate < 0)
                        medianEstimate = 0;

                    // Decode next value.
                    var hoch = state.ComputeGolombParameter();
                    var ord = (int)ReadGolombValue(hoch, escapeLimit);
                    int code;
                    // The swapped mapping is chosen without testing near, since this path is
                    // always lossless.
                    if (hoch == 0 && 2 * state.BiasSum <= -state.Occurrences)
                    {
                        if ((ord & 0x01) > 0)
                            code = (ord - 1) / 2;
                        else
                            code = -ord / 2 - 1;
                    }
                    else if ((ord & 0x01) == 0)
                        code = ord / 2;
                    else
                        code = -(ord + 1) / 2;
                    // The context is updated with quantStep 1, so BiasSum accumulates the raw
                    // error.
                    state.Update(code, quantStep, resetValue);

                    if (flip)
                        code = -code;

                    // Reconstruction is modular: a prediction of 3 with an error of -5 gives (3 -
                    // 5 + 256) % 256 = 254 for maxValue 255.
                    var reconstructed = (medianEstimate + code + num3) % num3;
                    rgCurrentLines[lastSample++] = (ushort)reconstructed;
                }
            }

            // Update row pointer.
            Array.Copy(rgCurrentLines, 1, rg, rows * columns, columns);
            var xd_a = rgPreviousLines;
            rgPreviousLines = rgCurrentLines;
            rgCurrentLines = xd_a;
        }

        if (pixels != null)
        {
            // Convert 'samples' to 'pixels'.
            Array.Copy(Array.ConvertAll<ushort, byte>(rg, delegate (ushort value)
            {
                return (byte)value;
            }), 0, pixels, 0, pixels.Length);
        }
    }
    /// <summary>
    /// Set the threshold and reset value.
    /// </summary>
    private void ComputeThresholds()
    {
        // Only thresholds still at 0 are filled, so given values win and results persist across
        // passes. For maxValue 255 and near 0, factor 383 / 256 = 1 gives 3, 7 and 21; for
        // maxValue 4095, factor 16 gives 18, 67 and 276.
        if (maxValue >= 128)
        {
            var factor = (Math.Min(maxValue, 4095) + 128) / 256;

            if (threshold1 == 0)
                threshold1 = (ushort)ClampThreshold(factor + 2 + 3 * near, near + 1);
            // Each computed threshold is bounded below by the previous one, which ClampThreshold
            // returns when the computed value is above maxValue or below that bound.
            if (threshold2 == 0)
                threshold2 = (ushort)ClampThreshold(factor * 4 + 3 + 5 * near, threshold1);
            if (threshold3 == 0)
                threshold3 = (ushort)ClampThreshold(factor * 17 + 4 + 7 * near, threshold2);
        }
        else
        {
            // Small sample ranges scale the base values down: maxValue 15 gives ord 16, the
            // divisions yield 0, 0 and 1, and the minimums 2, 3 and 4 apply.
            var ord = 256 / (maxValue + 1);

            if (threshold1 == 0)
                threshold1 = (ushort)ClampThreshold(Math.Max(2, 3 / ord + 3 * near), near + 1);

            if (threshold2 == 0)
                threshold2 = (ushort)ClampThreshold(Math.Max(3, 7 / ord + 5 * near), threshold2 == 0 ? threshold1 : threshold1);

            if (threshold3 == 0)
                threshold3 = (ushort)ClampThreshold(Math.Max(4, 21 / ord + 7 * near), threshold2);
        }
    }
    /// <summary>
    /// Limits a threshold value to the range between the minimum and the maximum sample value.
    /// </summary>
    private int ClampThreshold(int thresh, int min)
    {
        // Out-of-range values fall back to min, not to the nearest bound: with maxValue 15, a
        // computed 20 and min 4 give 4.
        if (thresh > maxValue || thresh < min)
            return min;
        return thresh;
    }
    /// <summary>
    /// Compute context for regular mode.
    /// </summary>
    private int GetContext(int x, int a, int c, out bool flip)
    {
        // Each gradient quantizes to -4..4, giving ltype 0..728 with 364 for all zeros. A pattern
        // and its negation share an index: (1, 0, -2) gives 443 and returns 728 - 443 = 285, while
        // (-1, 0, 2) gives 285 with flip set.
        var ltype = Quantize(x) * 81 + Quantize(a) * 9 + Quantize(c) + 364;

        // flip tells the caller to negate both the correction and the error for this context.
        flip = ltype < 364;
        if (flip)
            return ltype;
        return 728 - ltype;
    }

    /// <summary>
    /// Compute context for lossless coding.
    /// </summary>
    /// <param name="x"></param>
    /// <param name="a"></param>
    /// <param name="c"></param>
    /// <param name="flip"></param>
    /// <returns></returns>
    private int GetLosslessContext(int x, int a, int c, out bool flip)
    {
        // Uses the same index scheme as GetContext but with QuantizeLossless, which maps only an
        // exact 0 to band 0.
        var ltype = QuantizeLossless(x) * 81 + QuantizeLossless(a) * 9 + QuantizeLossless(c) + 364;

        flip = ltype < 364;
        if (flip)
            return ltype;
        return 728 - ltype;
    }

    /// <summary>
    /// Quantize context.
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    private int Quantize(int value)
    {
        // The thresholds split each sign into four bands, and differences within near count as 0.
        // With near 0 and thresholds 3, 7 and 21: 2 gives 1, 5 gives 2, 10 gives 3, 21 gives 4 and
        // -3 gives -2.
        if (value <= -threshold3)
            return -4;
        if (value <= -threshold2)
            return -3;
        if (value <= -threshold1)
            return -2;
        if (value < -near)
            return -1;
        if (value <= near)
            return 0;
        if (value < threshold1)
            return 1;
        if (value < threshold2)
            return 2;
        return value < threshold3 ? 3 : 4;
    }

    /// <summary>
    /// Quantize context for lossless coding.
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    private int QuantizeLossless(int value)
    {
        // For near 0 this gives the same bands as Quantize; with thresholds 3, 7 and 21, -2 gives
        // -1 and -3 gives -2.
        if (value == 0)
            return 0;
        if (value < 0)
        {
            if (value > -threshold1)
                return -1;
            if (value > -threshold2)
                return -2;
            return value > -threshold3 ? -3 : -4;
        }
        if (value < threshold1)
            return 1;
        if (value < threshold2)
            return 2;
        return value < threshold3 ? 3 : 4;
    }
    /// <summary>
    /// Counts the leading zero bits of a value.
    /// </summary>
    private int CountLeadingZeros(uint i)
    {
        // Copies the highest set bit into every lower bit, leaving a value of the form 2^n - 1.
        i |= i >> 1;
        i |= i >> 2;
        i |= i >> 4;
        i |= i >> 8;
        i |= i >> 16;
        // The shift-and-subtract steps multiply by 7 and then three times by 255, wrapping at 32
        // bits; the top six bits of the product index LeadingZeroCounts.
        i = (i << 3) - i;
        i = (i << 8) - i;
        i = (i << 8) - i;
        i = (i << 8) - i;
        return LeadingZeroCounts[(int)(i >> 26)];
    }

    /// <summary>
    /// Decode mapped error value.
    /// </summary>
    /// <param name="kValue">The Golomb parameter.</param>
    /// <param name="codeLimit">The maximum number of leading zeros of a regular code.</param>
    /// <returns></returns>
    private uint ReadGolombValue(int kValue, int codeLimit)
    {
        // The buffer holds at least 24 valid bits after every refill, so a count below 24 lies
        // within loaded data; the zeros and the terminating one are consumed together.
        var num = this.CountLeadingZeros(bitBuffer);
        if (num < 24)
        {
            FillBitBuffer2(num + 1);
        }
        else
        {
            // Longer prefixes are read in pieces: 24 zeros are consumed and the count is repeated
            // on the refilled buffer. For example, 30 zeros give num 30, and 30 - 23 = 7 bits (six
            // zeros and the one) are consumed.
            FillBitBuffer2(24);
            num = 24 + this.CountLeadingZeros(bitBuffer);
            if (num < 48)
            {
                FillBitBuffer2(num - 23);
            }
            else
            {
                // Beyond 48 zeros, the rest of the prefix is read bit by bit until the one.
                FillBitBuffer2(24);
                num = 48;
                while (ReadBits(1) == 0U)
                    ++num;
            }
        }
        // A regular code uses the prefix as quotient and k more bits as remainder; otherwise the
        // escape form holds value - 1 in qbpp bits.
        if (num < codeLimit)
            return (uint)((num << kValue) + ReadBits(kValue));
        return ReadBits(qbpp) + 1U;
    }
    #endregion

    /// <summary>
    /// Builds the lookup tables before any instance is used; InvalidCount must be set first because
    /// the LeadingZeroCounts initializer reads it.
    /// </summary>
    static JpegLsCodec()
    {
        // Run length order table.
        RunLengthOrders = new int[32] { 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3, 4, 4, 5, 5, 6, 6, 7, 7, 8, 9, 10, 11, 12, 13, 14, 15 };
        InvalidCount = 99;
        // Table for counting leading zeros.
        LeadingZeroCounts = new int[64] {
                                                 32,31,InvalidCount,16,InvalidCount,30,3,InvalidCount,
                                                 15,InvalidCount,InvalidCount,InvalidCount,29,10,2,InvalidCount,
                                                 InvalidCount,InvalidCount,12,14,21,InvalidCount,19,InvalidCount,
                                                 InvalidCount,28,InvalidCount,25,InvalidCount,9,1,InvalidCount,
                                                 17,InvalidCount,4,InvalidCount,InvalidCount,InvalidCount,11,InvalidCount,
                                                 13,22,20,InvalidCount,26,InvalidCount,InvalidCount,18,
                                                 5,InvalidCount,InvalidCount,23,InvalidCount,27,InvalidCount,6,
                                                 InvalidCount,24,7,InvalidCount,8,InvalidCount,0,InvalidCount
                                                                             };
    }

    /// <summary>
    /// Adaptive statistics of one context: Occurrences counts uses, AbsoluteSum accumulates error
    /// magnitudes for choosing k, and BiasSum with Correction track and offset a systematic
    /// prediction bias.
    /// </summary>
    private class ContextState
    {
        public int Occurrences;
        public int AbsoluteSum;
        public int BiasSum;
        public int Correction;
        /// <summary>
        /// Initializes a new context with the given accumulated error.
        /// </summary>
        public ContextState(int initialSum)
        {
            // Occurrences starts at 1 so the first ComputeGolombParameter call compares against a
            // nonzero count.
            AbsoluteSum = initialSum;
            Occurrences = 1;
        }
        /// <summary>
        /// Called once per regular sample, after it is coded or decoded, with the quantized,
        /// unscaled error.
        /// </summary>
        internal void Update(int error, int quantStep, int reset)
        {
            // BiasSum accumulates the error scaled by quantStep, while AbsoluteSum takes the
            // unscaled magnitude.
            BiasSum += error * quantStep;
            AbsoluteSum += Math.Abs(error);
            // On reaching reset, the sums and count are halved so older samples weigh less; a
            // negative BiasSum halves away from zero, so -5 becomes -((1 + 5) >> 1) = -3.
            if (Occurrences == reset)
            {
                AbsoluteSum >>= 1;
                if (BiasSum >= 0)
                    BiasSum >>= 1;
                else
                    BiasSum = -((1 - BiasSum) >> 1);
                Occurrences >>= 1;
            }
            ++Occurrences;
            // Keeps BiasSum within -Occurrences + 1..0 by moving one Occurrences at a time into
            // Correction. With Occurrences 4, a BiasSum of -6 becomes -2 and Correction drops by
            // 1; a BiasSum of 3 becomes -1 and Correction rises by 1.
            if (BiasSum <= -Occurrences)
            {
                BiasSum += Occurrences;
                if (Correction > MinCorrection)
                    --Correction;
                if (BiasSum <= -Occurrences)
                {
                    BiasSum = -Occurrences + 1;
                    return;
                }
            }
            else if (BiasSum > 0)
            {
                BiasSum -= Occurrences;
                if (Correction < MaxCorrection)
                    ++Correction;
                if (BiasSum <= 0)
                    return;
                BiasSum = 0;
            }
        }
        /// <summary>
        /// Returns the smallest k for which Occurrences &lt;&lt; k reaches AbsoluteSum: Occurrences
        /// 4 and AbsoluteSum 20 give 8, 16, 32, so k is 3.
        /// </summary>
        public int ComputeGolombParameter()
        {
            var num = 0;
            num = 0;
            while ((uint)(Occurrences << num) < AbsoluteSum)
            {
                ++num;
            }
            return num;
        }
    }

    /// <summary>
    /// Statistics for run interruption samples; SignCount counts negative errors and steers the
    /// mapping of the interruption error.
    /// </summary>
    private class RunLengthContext : ContextState
    {
        public int SignCount;
        /// <summary>
        /// Initializes a new run context with the given accumulated error.
        /// </summary>
        public RunLengthContext(int initialSum) : base(initialSum) { }
        /// <summary>
        /// Called once per interruption sample with the unflipped error, the mapped value as coded,
        /// and the type.
        /// </summary>
        internal void UpdateRun(int error, uint value, int interruptType, int reset)
        {
            if (error < 0)
            {
                ++SignCount;
            }
            // Adds about half the mapped value: a value of 5 adds 3 for type 0 and 2 for type 1.
            AbsoluteSum += (int)((value + 1U - interruptType) >> 1);
            // Halving at reset also halves SignCount, keeping it in proportion to Occurrences.
            if (Occurrences == reset)
            {
                AbsoluteSum >>= 1;
                Occurrences >>= 1;
                SignCount >>= 1;
            }
            ++Occurrences;
        }
        /// <summary>
        /// Same search as ComputeGolombParameter, but against a caller-supplied sum, which for type
        /// 1 includes half the occurrences.
        /// </summary>
        internal int ComputeRunParameter(int sum)
        {
            var num = 0;
            num = 0;
            while ((uint)(Occurrences << num) < sum)
            {
                ++num;
            }
            return num;
        }
    }
}
