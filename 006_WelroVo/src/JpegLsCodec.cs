using System;
using System.IO;
using WelroVo;
using WelroVo.DicomCodecs;

/// <summary>
/// JPEG-LS image encoder and decoder.
/// </summary>
internal class JpegLsCodec : ImageCodecBase
{
    /// <summary>
    /// Lowest value a context's Bias may reach; UpdateStatistics stops decrementing there.
    /// </summary>
    private const int MinBias = -128;
    /// <summary>
    /// Highest value a context's Bias may reach; UpdateStatistics stops incrementing there.
    /// </summary>
    private const int MaxBias = 127;
    /// <summary>
    /// Filler kept in LeadingZeroTable slots; CountLeadingZeros returns it as-is if its index lands
    /// on such a slot.
    /// </summary>
    private const int InvalidEntry = 99;

    // run length order table
    private static readonly int[] J = new int[] {
        0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3,
        4, 4, 5, 5, 6, 6, 7, 7, 8, 9, 10, 11, 12, 13, 14, 15
    };

    // the multiply de Bruijn sequence
    private static readonly int[] LeadingZeroTable = new int[] {
        32, 31, InvalidEntry, 16, InvalidEntry, 30, 3, InvalidEntry,
        15, InvalidEntry, InvalidEntry, InvalidEntry, 29, 10, 2, InvalidEntry,
        InvalidEntry, InvalidEntry, 12, 14, 21, InvalidEntry, 19, InvalidEntry,
        InvalidEntry, 28, InvalidEntry, 25, InvalidEntry, 9, 1, InvalidEntry,
        17, InvalidEntry, 4, InvalidEntry, InvalidEntry, InvalidEntry, 11, InvalidEntry,
        13, 22, 20, InvalidEntry, 26, InvalidEntry, InvalidEntry, 18,
        5, InvalidEntry, InvalidEntry, 23, InvalidEntry, 27, InvalidEntry, 6,
        InvalidEntry, 24, 7, InvalidEntry, 8, InvalidEntry, 0, InvalidEntry
    };

    /// <summary>
    /// Set by FillBitBuffer after it takes an 0xFF data byte, so that the byte after it contributes
    /// only its low seven bits. JPEG-LS puts a zero bit after every 0xFF in coded data, and
    /// WriteBits inserts that bit when encoding.
    /// </summary>
    private bool skipStuffedBit;
    /// <summary>
    /// Largest sample value. Zero means derive it from precision, which every encode and decode
    /// method does as (1 &lt;&lt; precision) - 1, for example 255 for 8-bit data; a nonzero value
    /// read by ReadParameters is kept.
    /// </summary>
    private int maxValue;
    /// <summary>
    /// Number of distinct quantized error values, (maxValue + 2*near) / (2*near + 1) + 1. Example:
    /// maxValue 255 with near 2 gives 259 / 5 + 1 = 52; with near 0 it gives 256.
    /// </summary>
    private int range;
    /// <summary>
    /// Code-length budget for one Golomb-coded value, 2 * (bpp + max(8, bpp)); for bpp 8 that is
    /// 32. Run interruptions shorten it by the current run-order term.
    /// </summary>
    private int limit;
    /// <summary>
    /// Largest absolute difference allowed between an original and a reconstructed sample; zero
    /// means lossless. Every encode and decode method copies it from spectralStart.
    /// </summary>
    private byte near;
    /// <summary>
    /// Quantization step 2*near + 1, for example 5 for near 2; errors are divided by it when
    /// encoding and multiplied by it when decoding.
    /// </summary>
    private int quantStep;
    /// <summary>
    /// Bit width of the escaped value written when a Golomb prefix reaches the limit; it is
    /// computed from range - 1.
    /// </summary>
    private int qbpp;
    /// <summary>
    /// Bits per sample used in the limit formula, at least 2.
    /// </summary>
    private int bpp;
    /// <summary>
    /// limit - qbpp - 1. In regular mode, a zero prefix this long tells DecodeValue that the value
    /// follows as a qbpp-bit escape; with limit 32 and qbpp 8 it is 23.
    /// </summary>
    private int decodeLimit;
    /// <summary>
    /// Index into the J table that sets the run chunk size 1 &lt;&lt; J[runIndex]. It rises after
    /// each complete chunk, falls after each run interruption and is carried from one line to the
    /// next.
    /// </summary>
    private int runIndex;
    /// <summary>
    /// Gradient quantization boundaries in ascending order; zero means InitThresholds fills in a
    /// default from maxValue and near.
    /// </summary>
    private ushort threshold1;
    private ushort threshold2;
    private ushort threshold3;
    /// <summary>
    /// Context statistics indexed by the value ComputeContext returns: 0 to 363 are regular
    /// contexts and 364 marks run mode. Each encode and decode method creates fresh states for
    /// indices 0 to 364 before coding.
    /// </summary>
    private readonly ContextState[] contexts = new ContextState[367];
    /// <summary>
    /// Count at which a context halves its sums; 64 unless ReadParameters reads a nonzero reset
    /// value.
    /// </summary>
    private int resetValue = 64;

    /// <summary>
    /// Decoding constructor; the coding parameter fields keep their defaults until ReadParameters
    /// or a decode method sets them.
    /// </summary>
    public JpegLsCodec(Stream s, Array a, ReadBehaviours ReadBehaviour) : base(s, a, ReadBehaviour)
    {
    }

    /// <summary>
    /// Encoding constructor. near is also stored in spectralStart because EncodeInterleaved reloads
    /// near from spectralStart; thresholds left at zero are replaced by InitThresholds once
    /// maxValue is known.
    /// </summary>
    public JpegLsCodec(Array pixeldata, Stream stream, JpegLSCompressionOptions properties, WriteBehaviours WriteBehaviour) : base(pixeldata, stream, WriteBehaviour)
    {
        this.near = spectralStart = properties.Near;
        this.threshold1 = (ushort)properties.Threshold1;
        this.threshold2 = (ushort)properties.Threshold2;
        this.threshold3 = (ushort)properties.Threshold3;
    }

    /// <summary>
    /// Reads the body of a preset-parameters segment that follows its marker.
    /// </summary>
    protected override void ReadParameters()
    {
        // The length counts the two length bytes and the id byte, so any value under 3 is
        // rejected.
        ushort length = ReadUInt16();
        if (length < 3)
            throw new InvalidDataException("JPEG-LS preset parameters segment length " + length + " is too small.");
        int id = inputStream.ReadByte();

        // Id 1 carries the maximum sample value, the three gradient thresholds and the reset
        // count. A zero threshold is replaced later by InitThresholds, and a zero maximum is
        // replaced by the precision-based default.
        if (id == 1)
        {
            this.maxValue = ReadUInt16();
            this.threshold1 = ReadUInt16();
            this.threshold2 = ReadUInt16();
            this.threshold3 = ReadUInt16();
            ushort reset = ReadUInt16();
            // A zero reset count leaves the current resetValue in place, which is 64 by default.
            if (reset != 0)
                this.resetValue = reset;
        }
        else if (id == 2)
        {
            // Id 2 carries a mapping table; its length - 3 bytes are read from the stream into a
            // local buffer.
            int count = length - 3;
            byte[] mappingTable = new byte[count];
            inputStream.Read(mappingTable, 0, count);
        }
    }

    /// <summary>
    /// The marker length 13 matches what ReadParameters consumes for id 1: two length bytes, the id
    /// byte and five 16-bit fields. The maximum and the reset are passed as zero; ReadParameters
    /// turns a zero maximum into the precision-based default and keeps the current reset count.
    /// </summary>
    internal void WritePresetParameters()
    {
        base.WriteMarker(JpegMarker.Reserved248, 13);
        base.d(1);
        base.c((ushort)0);
        base.c(this.threshold1);
        base.c(this.threshold2);
        base.c(this.threshold3);
        base.c((ushort)0);
    }

    /// <summary>
    /// Builds the component tables, writes comments and the frame header, then codes each scan
    /// component in a separate pass before finishing with WriteMarkerPrefix(true).
    /// </summary>
    public void WriteScan()
    {
        this.InitializeContexts();
        this.WriteComments();
        this.WriteFrameHeader();

        for (byte component = 0; component < scanComponentCount; component++)
        {
            base.b(component, component);
            this.EncodeComponent(component);
        }

        base.WriteMarkerPrefix(true);
    }

    /// <summary>
    /// Passes the whole pixel buffers. EncodeInterleaved picks out this component's samples by
    /// stride and resets all context statistics, so each component is coded independently.
    /// </summary>
    protected override void EncodeComponent(byte component)
    {
        this.EncodeInterleaved(dataBytes, dataWords, component);
        base.b((ushort)0);
    }

    /// <summary>
    /// Describes the frame as components 0 to frameComponentCount - 1, each sampled 1:1 and using
    /// table 0, with scan ids equal to the frame ids in the same order; DecodeSamples treats this
    /// layout as sameOrder.
    /// </summary>
    protected void InitializeContexts()
    {
        currentMarker = JpegMarker.bi;
        componentIds = ImageUtilities.NewByteArray(frameComponentCount);
        horizontalSampling = ImageUtilities.NewByteArray(frameComponentCount);
        verticalSampling = ImageUtilities.NewByteArray(frameComponentCount);
        quantTableIndexes = ImageUtilities.NewByteArray(frameComponentCount);

        for (byte i = 0; i < frameComponentCount; i++)
        {
            componentIds[i] = i;
            horizontalSampling[i] = 1;
            verticalSampling[i] = 1;
            quantTableIndexes[i] = 0;
        }

        scanComponentIds = ImageUtilities.NewByteArray(scanComponentCount);
        scanDcTableIds = ImageUtilities.NewByteArray(scanComponentCount);
        scanAcTableIds = ImageUtilities.NewByteArray(scanComponentCount);

        for (byte i = 0; i < frameComponentCount; i++)
        {
            scanComponentIds[i] = i;
            scanDcTableIds[i] = i;
            scanAcTableIds[i] = 0;
        }
    }

    protected override void DecodeSamples()
    {
        // sameOrder holds when the scan has at least as many components as the frame and, for
        // multi-component frames, the scan ids match the frame ids position by position. A
        // single-component frame counts as sameOrder whenever the scan has at least one component.
        bool sameOrder = true;
        if (scanComponentCount >= frameComponentCount)
        {
            if (frameComponentCount > 1)
            {
                for (int i = 0; i < scanComponentCount; i++)
                {
                    if (scanComponentIds[i] != componentIds[i])
                        sameOrder = false;
                }
            }
        }
        else
        {
            sameOrder = false;
        }

        byte[] bytes = null;
        ushort[] words = null;
        // In order, the decoders write straight into the frame buffer. Otherwise a scratch buffer
        // holds scanComponentCount samples per pixel, and bufferWords decides whether that scratch
        // is 16-bit or 8-bit.
        if (sameOrder)
        {
            bytes = bufferBytes;
            words = bufferWords;
        }
        else if (bufferWords != null)
        {
            words = ImageUtilities.NewUShortArray(frameWidth * frameHeight * scanComponentCount);
        }
        else
        {
            bytes = ImageUtilities.NewByteArray(frameWidth * frameHeight * scanComponentCount);
        }

        // spectralEnd holds the interleave mode and spectralStart holds near. Mode 0 without
        // subsampling goes to DecodeSingleComponent when near is nonzero and to DecodeLossless
        // when near is 0; mode 1 goes to DecodeComponentWise and mode 2 to
        // DecodeSampleInterleaved. Mode 0 with subsampling, or any other mode, reaches the
        // exception.
        if (spectralEnd == 0 && maxHorizontalSampling == 1 && maxVerticalSampling == 1)
        {
            if (spectralStart != 0)
                this.DecodeSingleComponent(bytes, words);
            else
                this.DecodeLossless(bytes, words);
        }
        else if (spectralEnd == 1)
        {
            this.DecodeComponentWise(bytes, words);
        }
        else if (spectralEnd == 2)
        {
            this.DecodeSampleInterleaved(bytes, words);
        }
        else
        {
            throw new DicomException(558, (long)spectralEnd);
        }

        // Scatters each scan component into its frame slot. Example: a three-component frame and a
        // one-component scan with id 2 give frameIndex 2, so scan sample i lands at i*3 + 2. Scan
        // ids that match no frame id are skipped, and when several frame ids match, the last one
        // wins.
        if (!sameOrder)
        {
            for (int scanIndex = 0; scanIndex < scanComponentCount; scanIndex++)
            {
                int frameIndex = -1;
                for (int i = 0; i < frameComponentCount; i++)
                {
                    if (componentIds[i] == scanComponentIds[scanIndex])
                        frameIndex = i;
                }

                if (frameIndex == -1)
                    continue;

                if (bufferWords != null)
                {
                    for (int i = 0; i < frameWidth * frameHeight; i++)
                        bufferWords[i * frameComponentCount + frameIndex] = words[i * scanComponentCount + scanIndex];
                }
                else
                {
                    for (int i = 0; i < frameWidth * frameHeight; i++)
                        bufferBytes[i * frameComponentCount + frameIndex] = bytes[i * scanComponentCount + scanIndex];
                }
            }
        }

        // Undoes the point transform by multiplying every decoded sample by 1 << successiveLow,
        // for example by 4 when successiveLow is 2.
        if (successiveLow != 0)
        {
            byte scale = (byte)(1 << successiveLow);
            int count = frameWidth * frameHeight * scanComponentCount;
            if (bufferWords != null)
            {
                for (int i = 0; i < count; i++)
                    bufferWords[i] *= scale;
            }
            else
            {
                for (int i = 0; i < count; i++)
                    bufferBytes[i] *= scale;
            }
        }
    }

    /// <summary>
    /// Bits are consumed by shifting them out of the buffer, so skipping is the same operation as
    /// refilling.
    /// </summary>
    internal override void SkipBits(int count)
    {
        this.FillBitBuffer(count);
    }

    /// <summary>
    /// Shifts count bits out of the top of the left-aligned bitBuffer and refills it byte by byte.
    /// bitsAvailable says how far the next byte must be shifted left; it drops by eight per byte,
    /// or seven after a stuffed 0xFF, so the loop stops once the buffer is full again.
    /// </summary>
    internal void FillBitBuffer(int count)
    {
        bitBuffer <<= count;
        bitsAvailable += count;

        while (bitsAvailable > 0)
        {
            int value = inputStream.ReadByte();
            int validBits = 8;

            if (this.skipStuffedBit)
            {
                validBits = 7;
                value <<= 1;
            }

            this.skipStuffedBit = false;

            // An 0xFF followed by a byte with its top bit set is a marker, not data. Both bytes
            // are pushed back so that marker parsing sees them, and the buffer is left partly
            // filled. The exception is thrown only when more than 24 bits are still missing.
            if (value == 0xFF)
            {
                if (inputStream.ReadByte() >= 0x80)
                {
                    inputStream.Position -= 2;
                    if (bitsAvailable > 24)
                        throw new DicomException((FragmentedValueCodec)null, 723);
                    return;
                }

                // Otherwise the 0xFF is data. The byte after it is pushed back, so the next pass
                // reads it with its stuffed top bit dropped.
                inputStream.Position--;
                this.skipStuffedBit = true;
            }

            bitBuffer += (uint)(value << bitsAvailable);
            bitsAvailable -= validBits;
        }
    }

    /// <summary>
    /// Returns the top count bits of the buffer and consumes them. The zero case returns early
    /// because C# masks uint shift counts to five bits, so bitBuffer &gt;&gt; 32 would return the
    /// whole buffer; count must stay at or below 32.
    /// </summary>
    private uint ReadBits(int count)
    {
        if (count == 0)
            return 0u;

        uint value = bitBuffer >> (32 - count);
        this.SkipBits(count);
        return value;
    }

    /// <summary>
    /// Encodes one component. 8-bit input is widened into a ushort copy, so one code path serves
    /// both sample sizes.
    /// </summary>
    protected void EncodeInterleaved(byte[] bytes, ushort[] words, byte component)
    {
        ushort[] source = null;
        if (bytes != null)
            source = Array.ConvertAll(bytes, value => (ushort)value);
        else if (words != null)
            source = words;

        // Each line buffer has one padding sample at each end: index 0 is left of the first column
        // and index width + 1 is right of the last, so neighbour reads stay inside the array. The
        // buffers start as zeros, which act as the row above the first row.
        ushort[] previousLine = new ushort[frameWidth + 2];
        ushort[] currentLine = new ushort[frameWidth + 2];

        // These parameter steps match those in DecodeSingleComponent and DecodeComponentWise, and
        // with near 0 they give the same values as DecodeLossless; changing one side alone makes
        // decoded images diverge.
        if (this.maxValue == 0)
            this.maxValue = (1 << precision) - 1;
        this.near = spectralStart;
        this.quantStep = 2 * this.near + 1;
        this.range = (this.maxValue + 2 * this.near) / this.quantStep + 1;
        this.qbpp = ImageUtilities.Log2Int(this.range - 1) + 1;
        this.bpp = Math.Max(2, ImageUtilities.Log2Int(this.maxValue + 1));
        this.limit = 2 * (this.bpp + Math.Max(8, this.bpp));
        this.InitThresholds();

        // Initial magnitude sum is max(2, (range + 32) / 64); for range 256 that is 288 / 64 = 4.
        // The two run contexts serve interruptions where the neighbours differ (type 0) and where
        // they agree (type 1).
        int initialA = Math.Max(2, (this.range + 32) / 64);
        for (int i = 0; i < 365; i++)
            this.contexts[i] = new ContextState(initialA);
        SignContext runContext0 = new SignContext(initialA);
        SignContext runContext1 = new SignContext(initialA);
        this.runIndex = 0;

        int height = frameHeight;
        int width = frameWidth;
        ushort maxSample = (ushort)this.maxValue;
        ushort mask = (ushort)((1 << precision) - 1);

        for (int row = 0; row < height; row++)
        {
            // A single-component scan reads samples with stride 1, otherwise with stride
            // scanComponentCount. Each sample is masked to precision bits and clipped to maxValue,
            // so it stays inside the modelled range.
            if (component == 0 && scanComponentCount == 1)
            {
                for (int x = 0; x < width; x++)
                    currentLine[x + 1] = Math.Min((ushort)(source[(long)row * frameWidth + x] & mask), maxSample);
            }
            else
            {
                for (int x = 0; x < width; x++)
                    currentLine[x + 1] = Math.Min((ushort)(source[((long)row * frameWidth + x) * scanComponentCount + component] & mask), maxSample);
            }

            int position = 1;
            // The left neighbour of the first sample is the first sample of the row above. The
            // right padding of the row above repeats its last sample, so at the last column the
            // upper-right neighbour equals the upper one.
            currentLine[0] = previousLine[1];
            previousLine[frameWidth + 1] = previousLine[frameWidth];

            while (position <= width)
            {
                // ra, rb and rc are the left, upper and upper-left neighbours, and the sample
                // right of rb is the upper-right one; d1, d2 and d3 are the three local gradients
                // that choose the context.
                int ra = currentLine[position - 1];
                int rc = previousLine[position - 1];
                int rb = previousLine[position];
                int d1 = previousLine[position + 1] - rb;
                int d2 = rb - rc;
                int d3 = rc - ra;
                bool negative;
                int context = this.ComputeContext(d1, d2, d3, out negative);

                // Context 364 means all three gradients quantized to zero, so run mode starts. The
                // run continues while samples stay within near of ra. Run samples are overwritten
                // with ra, so later predictions use the same reconstructed values as the decoder.
                if (context == 364)
                {
                    int runStart = position;
                    while (Math.Abs(currentLine[position] - (ushort)ra) <= this.near && position <= width)
                        currentLine[position++] = (ushort)ra;

                    int runLength = position - runStart;
                    // The flag tells EncodeRunLength whether the run reached the end of the line;
                    // in that case no interruption sample follows.
                    this.EncodeRunLength(runLength, position == width + 1);

                    if (position != width + 1)
                    {
                        rb = previousLine[position];
                        // Type 1 applies when the upper and left neighbours agree within near, and
                        // the left neighbour then predicts. Type 0 predicts from the upper
                        // neighbour and flips the error sign when ra > rb.
                        int interruptionType = 0;
                        if (Math.Abs(ra - rb) <= this.near)
                            interruptionType = 1;

                        int prediction = rb;
                        if (interruptionType == 1)
                            prediction = ra;

                        int error = currentLine[position] - prediction;
                        int sign = 1;
                        if (interruptionType == 0 && ra > rb)
                        {
                            error *= -1;
                            sign = -1;
                        }

                        int reconstructed = 0;
                        // With near > 0 the error is rounded to the nearest multiple of 2*near +
                        // 1. For near 2, an error of 7 becomes (7 + 2) / 5 = 1 and -7 becomes -(2
                        // + 7) / 5 = -1. reconstructed is what the decoder will produce, clamped
                        // to 0..maxValue.
                        if (this.near > 0)
                        {
                            if (error > 0)
                                error = (error + this.near) / (2 * this.near + 1);
                            else
                                error = -(this.near - error) / (2 * this.near + 1);

                            reconstructed = prediction + sign * error * (2 * this.near + 1);
                            if (reconstructed < 0)
                                reconstructed = 0;
                            else if (reconstructed > this.maxValue)
                                reconstructed = this.maxValue;
                        }
                        else
                        {
                            reconstructed = currentLine[position];
                        }

                        // Folds the error modulo range into about -range/2 .. range/2. With range
                        // 256, an error of -200 becomes 56 and 200 becomes -56; the decoders undo
                        // this with modulus arithmetic.
                        if (error < 0)
                            error += this.range;
                        if (error >= (this.range + 1) / 2)
                            error -= this.range;

                        // Type 1 adds half the context count to the magnitude sum before choosing
                        // k, so it can get a larger k than type 0 would from the same sums.
                        int temp;
                        SignContext runContext;
                        if (interruptionType == 0)
                        {
                            temp = runContext0.AccumulatedAbs;
                            runContext = runContext0;
                        }
                        else
                        {
                            temp = runContext1.AccumulatedAbs + (runContext1.Count >> 1);
                            runContext = runContext1;
                        }

                        // map chooses between the two codes for equal magnitudes. Example with k
                        // 0, type 0 and negative errors in the minority: error -1 gets map 0 and
                        // mapped 2, while error 1 gets map 1 and mapped 1. The decoders reverse
                        // exactly these cases.
                        int k = runContext.ComputeRunK(temp);
                        int map = 0;
                        if (k == 0 && error > 0 && 2 * runContext.SignCount < runContext.Count)
                            map = 1;
                        else if (error < 0 && 2 * runContext.SignCount >= runContext.Count)
                            map = 1;
                        else if (error < 0 && k != 0)
                            map = 1;

                        // EncodeRunLength has already lowered runIndex, so J[runIndex + 1] here is
                        // the entry the decoders read before they lower it. Together with
                        // WriteGolomb's own qbpp + 1, the prefix limit equals the decoders' limit
                        // - J[runIndex] - qbpp - 2.
                        uint mappedError = (uint)(2 * Math.Abs(error) - interruptionType - map);
                        this.WriteGolomb(k, (int)mappedError, this.limit - J[this.runIndex + 1] - 1);
                        // The statistics get the sign-normalized error and the mapped value, the
                        // same pair the decoders pass, so both sides keep identical run contexts.
                        runContext.UpdateSignStatistics(error, mappedError, interruptionType, this.resetValue);
                        currentLine[position++] = (ushort)reconstructed;
                    }
                }
                else
                {
                    // Regular mode. The predictor takes the smaller neighbour when rc is at or
                    // above both, the larger when rc is at or below both, and ra + rb - rc
                    // otherwise. Example: ra 10 and rb 20 give 10 when rc is 25, and 15 when rc is
                    // 15.
                    ContextState state = this.contexts[context];
                    int predicted;
                    if (rc >= Math.Max(ra, rb))
                        predicted = Math.Min(ra, rb);
                    else if (rc <= Math.Min(ra, rb))
                        predicted = Math.Max(ra, rb);
                    else
                        predicted = ra + rb - rc;

                    // The context's bias is added or subtracted according to the context sign, and
                    // the result is clamped to 0..maxValue.
                    if (negative)
                        predicted -= state.Bias;
                    else
                        predicted += state.Bias;

                    if (predicted > this.maxValue)
                        predicted = this.maxValue;
                    else if (predicted < 0)
                        predicted = 0;

                    int error = currentLine[position] - predicted;
                    // Negative contexts share an index with their mirror image, so their errors
                    // are sign-flipped to keep one set of statistics valid for both.
                    if (negative)
                        error = -error;

                    int reconstructed;
                    if (this.near == 0)
                    {
                        reconstructed = currentLine[position];
                    }
                    else
                    {
                        if (error > 0)
                            error = (error + this.near) / (2 * this.near + 1);
                        else
                            error = -(this.near - error) / (2 * this.near + 1);

                        reconstructed = predicted + error * (2 * this.near + 1) * (negative ? -1 : 1);
                        if (reconstructed < 0)
                            reconstructed = 0;
                        else if (reconstructed > this.maxValue)
                            reconstructed = this.maxValue;
                    }

                    // Same modulo folding as in run interruptions.
                    if (error < 0)
                        error += this.range;
                    if (error >= (this.range + 1) / 2)
                        error -= this.range;

                    // Maps the signed error to a non-negative integer: 2e for e >= 0 and -2e - 1
                    // for e < 0, so 3 becomes 6 and -3 becomes 5. When near is 0, k is 0 and the
                    // error sum is at most minus half the count, the mapping becomes 2e + 1 and
                    // -2(e + 1), so -1 becomes 0 and 0 becomes 1.
                    int k = state.GetGolombK();
                    int mapped;
                    if (this.near == 0 && k == 0 && 2 * state.AccumulatedError <= -state.Count)
                    {
                        if (error >= 0)
                            mapped = 2 * error + 1;
                        else
                            mapped = -2 * (error + 1);
                    }
                    else if (error >= 0)
                    {
                        mapped = 2 * error;
                    }
                    else
                    {
                        mapped = -2 * error - 1;
                    }

                    this.WriteGolomb(k, mapped, this.limit);
                    // The context is updated with the quantized error. The decoders pass this same
                    // error before scaling it, so both sides keep equal statistics.
                    state.UpdateStatistics(error, this.quantStep, this.resetValue);
                    currentLine[position++] = (ushort)reconstructed;
                }
            }

            // The finished line becomes the row above for the next row; swapping the two buffers
            // reuses them instead of allocating.
            ushort[] swap = previousLine;
            previousLine = currentLine;
            currentLine = swap;
        }
    }

    /// <summary>
    /// Writes a run length. Each complete chunk of 1 &lt;&lt; J[runIndex] samples costs a 1 bit and
    /// raises runIndex, up to 31. A run ended by a differing sample adds a 0 bit and the remainder
    /// in J[runIndex] bits, then lowers runIndex; a run that reaches the end of the line with a
    /// partial chunk left gets one more 1 bit. Example from runIndex 0, length 3, ended by a
    /// different sample: three 1 bits, then a 0 bit, no remainder bits, and runIndex ends at 2.
    /// </summary>
    private void EncodeRunLength(int runLength, bool endOfLine)
    {
        while (runLength >= 1 << J[this.runIndex])
        {
            this.WriteBits(1u, 1);
            runLength -= 1 << J[this.runIndex];
            if (this.runIndex < 31)
                this.runIndex++;
        }

        if (!endOfLine)
        {
            this.WriteBits(0u, 1);
            this.WriteBits((uint)runLength, J[this.runIndex]);
            if (this.runIndex > 0)
                this.runIndex--;
        }
        else if (runLength > 0)
        {
            this.WriteBits(1u, 1);
        }
    }

    /// <summary>
    /// Writes value as a limited-length Golomb code with parameter k. Example with k 2, value 13,
    /// limit 32 and qbpp 8: the high part 3 is under 23, so three 0 bits and a 1 are written, then
    /// the low bits 01; DecodeValue reads this back as (3 &lt;&lt; 2) + 1.
    /// </summary>
    private void WriteGolomb(int k, int value, int codeLimit)
    {
        int highBits = value >> k;

        if (highBits < codeLimit - this.qbpp - 1)
        {
            // A long zero prefix is split in two: half the zeros go first and the rest go with the
            // terminating 1, so no single WriteBits call overflows its 32-bit buffer.
            if (highBits + 1 > 31)
            {
                this.WriteBits(0u, highBits / 2);
                highBits -= highBits / 2;
            }

            this.WriteBits(1u, highBits + 1);
            this.WriteBits((uint)value & ((1u << k) - 1u), k);
            return;
        }

        // Escape: codeLimit - qbpp - 1 zeros and a 1, written eight zeros at a time, then value -
        // 1 in qbpp bits. With limit 32 and qbpp 8 that is 23 zeros, the count at which
        // DecodeValue switches to the escape.
        int zeros = codeLimit - this.qbpp;
        while (zeros > 8)
        {
            this.WriteBits(0u, 8);
            zeros -= 8;
        }

        this.WriteBits(1u, zeros);
        this.WriteBits((uint)(value - 1), this.qbpp);
    }

    /// <summary>
    /// Appends the low count bits of value to the left-aligned bitBuffer, in which bitCount bits
    /// are pending, and writes out every completed byte.
    /// </summary>
    protected void WriteBits(uint value, int count)
    {
        // Flushes one byte first when the new bits would not fit in 32 bits.
        if (32 - bitCount - count < 0)
        {
            count -= 8 - bitCount;
            bitCount = 8;
            byte first = (byte)(bitBuffer >> 24);
            outputWriter.Write(first);
            bitBuffer <<= 8;
            bitCount -= 8;
            // After an 0xFF byte a zero bit is inserted at the top of the buffer, so the next byte
            // stays below 0x80. FillBitBuffer then does not take the pair for a marker, and its
            // skipStuffedBit drops this bit.
            if (first == 0xFF)
            {
                bitBuffer >>= 1;
                bitCount++;
            }
        }

        bitBuffer |= value << (32 - bitCount - count);
        bitCount += count;

        while (bitCount >= 8)
        {
            byte next = (byte)(bitBuffer >> 24);
            outputWriter.Write(next);
            bitBuffer <<= 8;
            bitCount -= 8;
            if (next == 0xFF)
            {
                bitBuffer >>= 1;
                bitCount++;
            }
        }
    }

    /// <summary>
    /// Decodes a line-interleaved scan. For each group of maxVerticalSampling rows, each component
    /// in turn decodes verticalSampling[c] lines of width frameWidth * horizontalSampling[c] /
    /// maxHorizontalSampling. Each component keeps its own row above and its own runIndex between
    /// lines, while all components share the regular and run contexts.
    /// </summary>
    protected void DecodeComponentWise(byte[] bytes, ushort[] words)
    {
        // One run index per component, each starting at 0.
        int[] runIndices = new int[scanComponentCount];

        // 8-bit output is decoded into a ushort scratch array and cast to bytes at the end.
        ushort[] output = null;
        if (words != null)
            output = words;
        else if (bytes != null)
            output = new ushort[bytes.Length];

        // currentLine is one shared work buffer. After each line it becomes that component's row
        // above, and the component's old row becomes the next work buffer.
        ushort[][] previousLines = new ushort[scanComponentCount][];
        for (int c = 0; c < scanComponentCount; c++)
            previousLines[c] = new ushort[frameWidth + 2];
        ushort[] currentLine = new ushort[frameWidth + 2];

        if (this.maxValue == 0)
            this.maxValue = (1 << precision) - 1;
        this.near = spectralStart;
        this.quantStep = 2 * this.near + 1;
        this.range = (this.maxValue + 2 * this.near) / this.quantStep + 1;
        // modulus = range * quantStep is the wrap length for reconstructed values. With near 0 and
        // maxValue 255 it is 256, so a prediction of 250 plus an error of 10 wraps to 4.
        int modulus = this.range * this.quantStep;
        this.qbpp = ImageUtilities.Log2Int(this.range - 1) + 1;
        this.bpp = Math.Max(2, ImageUtilities.Log2Int(this.maxValue + 1));
        this.limit = 2 * (this.bpp + Math.Max(8, this.bpp));
        this.decodeLimit = this.limit - this.qbpp - 1;
        this.InitThresholds();

        int initialA = Math.Max(2, (this.range + 32) / 64);
        for (int i = 0; i < 365; i++)
            this.contexts[i] = new ContextState(initialA);
        SignContext runContext0 = new SignContext(initialA);
        SignContext runContext1 = new SignContext(initialA);

        // Number of line groups, rounded up: 100 rows with maxVerticalSampling 2 give 50, and 101
        // rows give 51.
        int lineGroups = (frameHeight - 1) / maxVerticalSampling + 1;
        for (int group = 0; group < lineGroups; group++)
        {
            for (int c = 0; c < scanComponentCount; c++)
            {
                int lines = verticalSampling[c];
                int width = frameWidth * horizontalSampling[c] / maxHorizontalSampling;

                for (int line = 0; line < lines; line++)
                {
                    this.runIndex = runIndices[c];
                    ushort[] previousLine = previousLines[c];
                    int x = 1;
                    currentLine[0] = previousLine[1];
                    previousLine[width + 1] = previousLine[width];

                    while (x <= width)
                    {
                        int ra = currentLine[x - 1];
                        int rc = previousLine[x - 1];
                        int rb = previousLine[x];
                        int d1 = previousLine[x + 1] - rb;
                        int d2 = rb - rc;
                        int d3 = rc - ra;
                        bool negative;
                        int context = this.ComputeContext(d1, d2, d3, out negative);

                        if (context == 364)
                        {
                            bool lineEnded = false;
                            // Each 1 bit fills a chunk of 1 << J[runIndex] samples with ra, cut
                            // short at the end of the line; runIndex rises only when the whole
                            // chunk fitted. Reaching the line end finishes the run without an
                            // interruption sample, and the outer loop stops because x is past
                            // width.
                            while (this.ReadBits(1) == 1u)
                            {
                                uint count = 1u << J[this.runIndex];
                                uint filled = (uint)Math.Min((long)count, width - x + 1L);
                                for (int i = 0; i < filled; i++)
                                    currentLine[x++] = (ushort)ra;
                                if (count == filled && this.runIndex < 31)
                                    this.runIndex++;
                                if (x > width)
                                {
                                    lineEnded = true;
                                    break;
                                }
                            }

                            if (lineEnded)
                                continue;

                            // A 0 bit ends the run. The next J[runIndex] bits give the remaining
                            // length, clamped so that room is left for the interruption sample
                            // that follows.
                            uint remaining = this.ReadBits(J[this.runIndex]);
                            remaining = (uint)Math.Min((long)remaining, width - x);
                            for (int i = 0; i < remaining; i++)
                                currentLine[x++] = (ushort)ra;

                            rb = previousLine[x];
                            int interruptionType;
                            int prediction;
                            int temp;
                            SignContext runContext;
                            // Same interruption choice as the encoder. Type 1 applies when ra and
                            // rb agree within near; it predicts ra and adds half the count to the
                            // magnitude sum. Otherwise type 0 predicts rb.
                            if (Math.Abs(ra - rb) <= this.near)
                            {
                                interruptionType = 1;
                                prediction = ra;
                                temp = runContext1.AccumulatedAbs + (runContext1.Count >> 1);
                                runContext = runContext1;
                            }
                            else
                            {
                                interruptionType = 0;
                                prediction = rb;
                                temp = runContext0.AccumulatedAbs;
                                runContext = runContext0;
                            }

                            int k = runContext.ComputeRunK(temp);
                            // The encoder subtracted the type before coding, so it is added back
                            // here. decoded itself equals the encoder's mappedError and goes to
                            // UpdateSignStatistics.
                            uint decoded = this.DecodeValue(k, this.limit - J[this.runIndex] - this.qbpp - 2);
                            uint mapped = (uint)((long)decoded + interruptionType);
                            int error;
                            // Reverses the encoder's map choice. With k 0 and negative errors in
                            // the minority, mapped 2 gives -1 and mapped 1 gives 1. In every other
                            // case even values give non-negative errors and odd values negative
                            // ones, so mapped 3 gives -2.
                            if (mapped == 0u)
                            {
                                error = 0;
                            }
                            else if (k == 0)
                            {
                                if (2 * runContext.SignCount < runContext.Count)
                                {
                                    if (mapped % 2u == 0u)
                                        error = -(int)(mapped >> 1);
                                    else
                                        error = (int)((mapped + 1u) >> 1);
                                }
                                else if (mapped % 2u == 0u)
                                {
                                    error = (int)(mapped >> 1);
                                }
                                else
                                {
                                    error = -(int)((mapped + 1u) >> 1);
                                }
                            }
                            else if (mapped % 2u == 0u)
                            {
                                error = (int)(mapped >> 1);
                            }
                            else
                            {
                                error = -(int)((mapped + 1u) >> 1);
                            }

                            // The statistics take the error from before the ra > rb sign flip,
                            // which is the value the encoder passes.
                            int unsignedError = error;
                            if (interruptionType == 0 && ra > rb)
                                error = -error;

                            // Reconstruction is modular: the prediction plus the scaled error is
                            // reduced modulo modulus, moved back into -near .. maxValue + near,
                            // then clamped to 0..maxValue.
                            int value = (prediction + error * this.quantStep + modulus) % modulus;
                            if (value < -this.near)
                                value += modulus;
                            else if (value > this.maxValue + this.near)
                                value -= modulus;

                            if (value < 0)
                                value = 0;
                            else if (value > this.maxValue)
                                value = this.maxValue;

                            currentLine[x++] = (ushort)value;
                            runContext.UpdateSignStatistics(unsignedError, decoded, interruptionType, this.resetValue);
                            // Each interruption lowers runIndex once, matching the decrement in
                            // EncodeRunLength.
                            if (this.runIndex > 0)
                                this.runIndex--;
                        }
                        else
                        {
                            // Regular mode uses the encoder's predictor, bias and clamping, so
                            // both sides reach the same prediction from the same neighbours.
                            ContextState state = this.contexts[context];
                            int predicted;
                            if (rc >= Math.Max(ra, rb))
                                predicted = Math.Min(ra, rb);
                            else if (rc <= Math.Min(ra, rb))
                                predicted = Math.Max(ra, rb);
                            else
                                predicted = ra + rb - rc;

                            if (negative)
                                predicted -= state.Bias;
                            else
                                predicted += state.Bias;

                            if (predicted > this.maxValue)
                                predicted = this.maxValue;
                            else if (predicted < 0)
                                predicted = 0;

                            int k = state.GetGolombK();
                            int mapped = (int)this.DecodeValue(k, this.decodeLimit);
                            int error;
                            // Inverse of the encoder's error mapping. Normally even values give
                            // m/2 and odd values -(m + 1)/2, so 5 becomes -3. In the special case
                            // odd values give (m - 1)/2 and even values -m/2 - 1, so 0 becomes -1
                            // and 1 becomes 0.
                            if (this.near == 0 && k == 0 && 2 * state.AccumulatedError <= -state.Count)
                            {
                                if ((mapped & 1) > 0)
                                    error = (mapped - 1) / 2;
                                else
                                    error = -mapped / 2 - 1;
                            }
                            else if ((mapped & 1) == 0)
                            {
                                error = mapped / 2;
                            }
                            else
                            {
                                error = -(mapped + 1) / 2;
                            }

                            // The statistics must see the quantized error, as in the encoder, so
                            // the update comes before the error is scaled by 2*near + 1 and
                            // sign-flipped.
                            state.UpdateStatistics(error, this.quantStep, this.resetValue);
                            error *= this.near * 2 + 1;
                            if (negative)
                                error = -error;

                            int value = (predicted + error + modulus) % modulus;
                            if (value < -this.near)
                                value += modulus;
                            else if (value > this.maxValue + this.near)
                                value -= modulus;

                            if (value < 0)
                                value = 0;
                            else if (value > this.maxValue)
                                value = this.maxValue;

                            currentLine[x++] = (ushort)value;
                        }
                    }

                    // Subsampled components are replicated to full size. With
                    // maxHorizontalSampling 2 and horizontalSampling 1, output columns 0 and 1
                    // both take currentLine[1], and each decoded line is written to verticalRatio
                    // output rows.
                    int horizontalRatio = maxHorizontalSampling / horizontalSampling[c];
                    int verticalRatio = maxVerticalSampling / verticalSampling[c];
                    for (int r = 0; r < verticalRatio; r++)
                    {
                        for (int px = 0; px < frameWidth; px++)
                            output[((long)(group * maxVerticalSampling + line * verticalRatio + r) * frameWidth + px) * scanComponentCount + c] = currentLine[px / horizontalRatio + 1];
                    }

                    // Line buffers rotate per component: the decoded line becomes that component's
                    // row above, and its previous row is reused as the work buffer.
                    previousLines[c] = currentLine;
                    currentLine = previousLine;
                    runIndices[c] = this.runIndex;
                }
            }
        }

        // Casts each scratch value to byte and copies the results into the byte buffer.
        if (bytes != null)
            Array.Copy(Array.ConvertAll(output, value => (byte)value), 0, bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Decodes a sample-interleaved scan. Each line buffer stores the components of a pixel side by
    /// side, with one padding pixel at each end, and each pixel's components are decoded one after
    /// another.
    /// </summary>
    protected void DecodeSampleInterleaved(byte[] bytes, ushort[] words)
    {
        ushort[] output = null;
        if (words != null)
            output = words;
        else if (bytes != null)
            output = new ushort[bytes.Length];

        int components = scanComponentCount;
        ushort[] previousLine = new ushort[(frameWidth + 2) * components];
        ushort[] currentLine = new ushort[(frameWidth + 2) * components];

        if (this.maxValue == 0)
            this.maxValue = (1 << precision) - 1;
        this.near = spectralStart;
        this.quantStep = 2 * this.near + 1;
        this.range = (this.maxValue + 2 * this.near) / this.quantStep + 1;
        int modulus = this.range * this.quantStep;
        this.qbpp = ImageUtilities.Log2Int(this.range - 1) + 1;
        this.bpp = Math.Max(2, ImageUtilities.Log2Int(this.maxValue + 1));
        this.limit = 2 * (this.bpp + Math.Max(8, this.bpp));
        this.decodeLimit = this.limit - this.qbpp - 1;
        this.InitThresholds();

        int initialA = Math.Max(2, (this.range + 32) / 64);
        for (int i = 0; i < 365; i++)
            this.contexts[i] = new ContextState(initialA);
        SignContext runContext = new SignContext(initialA);
        this.runIndex = 0;

        int height = frameHeight;
        int width = frameWidth;
        // The contexts of all components are computed before any of them is decoded, and the
        // regular branch reuses the stored contexts and signs.
        int[] sampleContexts = new int[components];
        bool[] negatives = new bool[components];

        for (int row = 0; row < height; row++)
        {
            int x = 1;
            // Per component, the left padding pixel takes the row above's first pixel, and the
            // right padding of the row above repeats its last pixel.
            for (int c = 0; c < components; c++)
            {
                currentLine[c] = previousLine[components + c];
                previousLine[(frameWidth + 1) * components + c] = previousLine[frameWidth * components + c];
            }

            while (x <= width)
            {
                // Run mode starts only when every component of the pixel lands in context 364;
                // otherwise every component is coded in regular mode, each with its own context.
                bool allRun = true;
                for (int c = 0; c < components; c++)
                {
                    int ra = currentLine[x * components + c - components];
                    int rc = previousLine[x * components + c - components];
                    int rb = previousLine[x * components + c];
                    int d1 = previousLine[x * components + c + components] - rb;
                    int d2 = rb - rc;
                    int d3 = rc - ra;
                    bool negative;
                    sampleContexts[c] = this.ComputeContext(d1, d2, d3, out negative);
                    negatives[c] = negative;
                    if (sampleContexts[c] != 364)
                        allRun = false;
                }

                if (allRun)
                {
                    bool lineEnded = false;
                    // Runs copy whole pixels from the previous pixel. The chunk and end-of-line
                    // rules match the single-component decoders, and all components share one
                    // runIndex.
                    while (this.ReadBits(1) == 1u)
                    {
                        uint count = 1u << J[this.runIndex];
                        uint filled = (uint)Math.Min((long)count, width - x + 1L);
                        for (int i = 0; i < filled * components; i++)
                            currentLine[x * components + i] = currentLine[x * components + i - components];
                        x += (int)filled;
                        if (count == filled && this.runIndex < 31)
                            this.runIndex++;
                        if (x > frameWidth)
                        {
                            lineEnded = true;
                            break;
                        }
                    }

                    if (lineEnded)
                        continue;

                    uint remaining = this.ReadBits(J[this.runIndex]);
                    remaining = (uint)Math.Min((long)remaining, width - x);
                    for (int i = 0; i < remaining * components; i++)
                        currentLine[x * components + i] = currentLine[(x - 1) * components + i];
                    x += (int)remaining;

                    // At an interruption, each component is decoded against its upper neighbour
                    // using one run context with type 0, flipping the error sign when ra > rb.
                    // runIndex is lowered once per interrupted pixel, after all its components.
                    for (int c = 0; c < components; c++)
                    {
                        int ra = currentLine[x * components + c - components];
                        int rb = previousLine[x * components + c];
                        int prediction = rb;
                        int temp = runContext.AccumulatedAbs;
                        int k = runContext.ComputeRunK(temp);
                        uint decoded = this.DecodeValue(k, this.limit - J[this.runIndex] - this.qbpp - 2);
                        uint mapped = decoded;
                        int error;
                        if (mapped == 0u)
                        {
                            error = 0;
                        }
                        else if (k == 0)
                        {
                            if (2 * runContext.SignCount < runContext.Count)
                            {
                                if (mapped % 2u == 0u)
                                    error = -(int)(mapped >> 1);
                                else
                                    error = (int)((mapped + 1u) >> 1);
                            }
                            else if (mapped % 2u == 0u)
                            {
                                error = (int)(mapped >> 1);
                            }
                            else
                            {
                                error = -(int)((mapped + 1u) >> 1);
                            }
                        }
                        else if (mapped % 2u == 0u)
                        {
                            error = (int)(mapped >> 1);
                        }
                        else
                        {
                            error = -(int)((mapped + 1u) >> 1);
                        }

                        int unsignedError = error;
                        if (ra > rb)
                            error = -error;

                        int value = (prediction + error * this.quantStep + modulus) % modulus;
                        if (value < -this.near)
                            value += modulus;
                        else if (value > this.maxValue + this.near)
                            value -= modulus;

                        if (value < 0)
                            value = 0;
                        else if (value > this.maxValue)
                            value = this.maxValue;

                        currentLine[x * components + c] = (ushort)value;
                        runContext.UpdateSignStatistics(unsignedError, decoded, 0, this.resetValue);
                    }

                    x++;
                    if (this.runIndex > 0)
                        this.runIndex--;
                }
                else
                {
                    for (int c = 0; c < components; c++)
                    {
                        int ra = currentLine[x * components + c - components];
                        int rc = previousLine[x * components + c - components];
                        int rb = previousLine[x * components + c];
                        ContextState state = this.contexts[sampleContexts[c]];
                        int predicted;
                        if (rc >= Math.Max(ra, rb))
                            predicted = Math.Min(ra, rb);
                        else if (rc <= Math.Min(ra, rb))
                            predicted = Math.Max(ra, rb);
                        else
                            predicted = ra + rb - rc;

                        if (negatives[c])
                            predicted -= state.Bias;
                        else
                            predicted += state.Bias;

                        if (predicted > this.maxValue)
                            predicted = this.maxValue;
                        else if (predicted < 0)
                            predicted = 0;

                        int k = state.GetGolombK();
                        int mapped = (int)this.DecodeValue(k, this.decodeLimit);
                        int error;
                        if (this.near == 0 && k == 0 && 2 * state.AccumulatedError <= -state.Count)
                        {
                            if ((mapped & 1) > 0)
                                error = (mapped - 1) / 2;
                            else
                                error = -mapped / 2 - 1;
                        }
                        else if ((mapped & 1) == 0)
                        {
                            error = mapped / 2;
                        }
                        else
                        {
                            error = -(mapped + 1) / 2;
                        }

                        state.UpdateStatistics(error, this.quantStep, this.resetValue);
                        error *= this.near * 2 + 1;
                        if (negatives[c])
                            error = -error;

                        int value = (predicted + error + modulus) % modulus;
                        if (value < -this.near)
                            value += modulus;
                        else if (value > this.maxValue + this.near)
                            value -= modulus;

                        if (value < 0)
                            value = 0;
                        else if (value > this.maxValue)
                            value = this.maxValue;

                        currentLine[x * components + c] = (ushort)value;
                    }

                    x++;
                }
            }

            // Copies the decoded row without its left padding pixel into the output.
            Array.Copy(currentLine, (long)components, output, (long)row * frameWidth * components, (long)frameWidth * components);
            ushort[] swap = previousLine;
            previousLine = currentLine;
            currentLine = swap;
        }

        if (bytes != null)
            Array.Copy(Array.ConvertAll(output, value => (byte)value), 0, bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Decodes a non-interleaved near-lossless scan into the output with stride 1. Its run and
    /// regular steps match DecodeComponentWise without subsampling, and runIndex is kept across
    /// lines in the field.
    /// </summary>
    protected void DecodeSingleComponent(byte[] bytes, ushort[] words)
    {
        ushort[] output = null;
        if (words != null)
            output = words;
        else if (bytes != null)
            output = new ushort[bytes.Length];

        ushort[] previousLine = new ushort[frameWidth + 2];
        ushort[] currentLine = new ushort[frameWidth + 2];

        if (this.maxValue == 0)
            this.maxValue = (1 << precision) - 1;
        this.near = spectralStart;
        this.quantStep = 2 * this.near + 1;
        this.range = (this.maxValue + 2 * this.near) / this.quantStep + 1;
        int modulus = this.range * this.quantStep;
        this.qbpp = ImageUtilities.Log2Int(this.range - 1) + 1;
        this.bpp = Math.Max(2, ImageUtilities.Log2Int(this.maxValue + 1));
        this.limit = 2 * (this.bpp + Math.Max(8, this.bpp));
        this.decodeLimit = this.limit - this.qbpp - 1;
        this.InitThresholds();

        int initialA = Math.Max(2, (this.range + 32) / 64);
        for (int i = 0; i < 365; i++)
            this.contexts[i] = new ContextState(initialA);
        SignContext runContext0 = new SignContext(initialA);
        SignContext runContext1 = new SignContext(initialA);
        this.runIndex = 0;

        int height = frameHeight;
        int width = frameWidth;

        for (int row = 0; row < height; row++)
        {
            int x = 1;
            // Padding as in the encoder: the left neighbour of the first sample is the first
            // sample of the row above, and the right padding of the row above repeats its last
            // sample.
            currentLine[0] = previousLine[1];
            previousLine[frameWidth + 1] = previousLine[frameWidth];

            while (x <= width)
            {
                int ra = currentLine[x - 1];
                int rc = previousLine[x - 1];
                int rb = previousLine[x];
                int d1 = previousLine[x + 1] - rb;
                int d2 = rb - rc;
                int d3 = rc - ra;
                bool negative;
                int context = this.ComputeContext(d1, d2, d3, out negative);

                if (context == 364)
                {
                    bool lineEnded = false;
                    while (this.ReadBits(1) == 1u)
                    {
                        uint count = 1u << J[this.runIndex];
                        uint filled = (uint)Math.Min((long)count, width - x + 1L);
                        for (int i = 0; i < filled; i++)
                            currentLine[x++] = (ushort)ra;
                        if (count == filled && this.runIndex < 31)
                            this.runIndex++;
                        // A run that fills the rest of the line ends it without an interruption
                        // sample; the loop then exits because x is past width.
                        if (x > frameWidth)
                        {
                            lineEnded = true;
                            break;
                        }
                    }

                    if (lineEnded)
                        continue;

                    uint remaining = this.ReadBits(J[this.runIndex]);
                    remaining = (uint)Math.Min((long)remaining, width - x);
                    for (int i = 0; i < remaining; i++)
                        currentLine[x++] = (ushort)ra;

                    rb = previousLine[x];
                    int interruptionType;
                    int prediction;
                    int temp;
                    SignContext runContext;
                    if (Math.Abs(ra - rb) <= this.near)
                    {
                        interruptionType = 1;
                        prediction = ra;
                        temp = runContext1.AccumulatedAbs + (runContext1.Count >> 1);
                        runContext = runContext1;
                    }
                    else
                    {
                        interruptionType = 0;
                        prediction = rb;
                        temp = runContext0.AccumulatedAbs;
                        runContext = runContext0;
                    }

                    int k = runContext.ComputeRunK(temp);
                    uint decoded = this.DecodeValue(k, this.limit - J[this.runIndex] - this.qbpp - 2);
                    uint mapped = (uint)((long)decoded + interruptionType);
                    int error;
                    if (mapped == 0u)
                    {
                        error = 0;
                    }
                    else if (k == 0)
                    {
                        if (2 * runContext.SignCount < runContext.Count)
                        {
                            if (mapped % 2u == 0u)
                                error = -(int)(mapped >> 1);
                            else
                                error = (int)((mapped + 1u) >> 1);
                        }
                        else if (mapped % 2u == 0u)
                        {
                            error = (int)(mapped >> 1);
                        }
                        else
                        {
                            error = -(int)((mapped + 1u) >> 1);
                        }
                    }
                    else if (mapped % 2u == 0u)
                    {
                        error = (int)(mapped >> 1);
                    }
                    else
                    {
                        error = -(int)((mapped + 1u) >> 1);
                    }

                    int unsignedError = error;
                    if (interruptionType == 0 && ra > rb)
                        error = -error;

                    int value = (prediction + error * this.quantStep + modulus) % modulus;
                    if (value < -this.near)
                        value += modulus;
                    else if (value > this.maxValue + this.near)
                        value -= modulus;

                    if (value < 0)
                        value = 0;
                    else if (value > this.maxValue)
                        value = this.maxValue;

                    currentLine[x++] = (ushort)value;
                    runContext.UpdateSignStatistics(unsignedError, decoded, interruptionType, this.resetValue);
                    if (this.runIndex > 0)
                        this.runIndex--;
                }
                else
                {
                    ContextState state = this.contexts[context];
                    int predicted;
                    if (rc >= Math.Max(ra, rb))
                        predicted = Math.Min(ra, rb);
                    else if (rc <= Math.Min(ra, rb))
                        predicted = Math.Max(ra, rb);
                    else
                        predicted = ra + rb - rc;

                    if (negative)
                        predicted -= state.Bias;
                    else
                        predicted += state.Bias;

                    if (predicted > this.maxValue)
                        predicted = this.maxValue;
                    else if (predicted < 0)
                        predicted = 0;

                    int k = state.GetGolombK();
                    int mapped = (int)this.DecodeValue(k, this.decodeLimit);
                    int error;
                    if (this.near == 0 && k == 0 && 2 * state.AccumulatedError <= -state.Count)
                    {
                        if ((mapped & 1) > 0)
                            error = (mapped - 1) / 2;
                        else
                            error = -mapped / 2 - 1;
                    }
                    else if ((mapped & 1) == 0)
                    {
                        error = mapped / 2;
                    }
                    else
                    {
                        error = -(mapped + 1) / 2;
                    }

                    state.UpdateStatistics(error, this.quantStep, this.resetValue);
                    error *= this.near * 2 + 1;
                    if (negative)
                        error = -error;

                    int value = (predicted + error + modulus) % modulus;
                    if (value < -this.near)
                        value += modulus;
                    else if (value > this.maxValue + this.near)
                        value -= modulus;

                    if (value < 0)
                        value = 0;
                    else if (value > this.maxValue)
                        value = this.maxValue;

                    currentLine[x++] = (ushort)value;
                }
            }

            // Stores the row without its padding sample; rows lie frameWidth apart in the output.
            Array.Copy(currentLine, 1L, output, (long)row * frameWidth, (long)frameWidth);
            ushort[] swap = previousLine;
            previousLine = currentLine;
            currentLine = swap;
        }

        if (bytes != null)
            Array.Copy(Array.ConvertAll(output, value => (byte)value), 0, bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Lossless counterpart of DecodeSingleComponent, which DecodeSamples calls only when
    /// spectralStart is 0. With quantStep 1, range and modulus both equal maxValue + 1, so modular
    /// reconstruction already yields 0..maxValue and no extra wrapping or clamping is done.
    /// </summary>
    protected void DecodeLossless(byte[] bytes, ushort[] words)
    {
        ushort[] output = null;
        if (words != null)
            output = words;
        else if (bytes != null)
            output = new ushort[bytes.Length];

        ushort[] previousLine = new ushort[frameWidth + 2];
        ushort[] currentLine = new ushort[frameWidth + 2];

        if (this.maxValue == 0)
            this.maxValue = (1 << precision) - 1;
        this.near = spectralStart;
        this.quantStep = 1;
        this.range = this.maxValue + 1;
        int modulus = this.range * this.quantStep;
        this.qbpp = ImageUtilities.Log2Int(this.range - 1) + 1;
        this.bpp = Math.Max(2, ImageUtilities.Log2Int(this.maxValue + 1));
        this.limit = 2 * (this.bpp + Math.Max(8, this.bpp));
        this.decodeLimit = this.limit - this.qbpp - 1;
        this.InitThresholds();

        int initialA = Math.Max(2, (this.range + 32) / 64);
        for (int i = 0; i < 365; i++)
            this.contexts[i] = new ContextState(initialA);
        SignContext runContext0 = new SignContext(initialA);
        SignContext runContext1 = new SignContext(initialA);
        this.runIndex = 0;

        int height = frameHeight;
        int width = frameWidth;

        for (int row = 0; row < height; row++)
        {
            int x = 1;
            currentLine[0] = previousLine[1];
            previousLine[frameWidth + 1] = previousLine[frameWidth];

            while (x <= width)
            {
                int ra = currentLine[x - 1];
                int rc = previousLine[x - 1];
                int rb = previousLine[x];
                int d1 = previousLine[x + 1] - rb;
                int d2 = rb - rc;
                int d3 = rc - ra;
                bool negative;
                // ComputeContextLossless quantizes only an exactly zero gradient to 0, the same as
                // QuantizeGradient with near 0.
                int context = this.ComputeContextLossless(d1, d2, d3, out negative);

                if (context == 364)
                {
                    bool lineEnded = false;
                    while (this.ReadBits(1) == 1u)
                    {
                        uint count = 1u << J[this.runIndex];
                        uint filled = (uint)Math.Min((long)count, width - x + 1L);
                        for (int i = 0; i < filled; i++)
                            currentLine[x++] = (ushort)ra;
                        if (count == filled && this.runIndex < 31)
                            this.runIndex++;
                        if (x > frameWidth)
                        {
                            lineEnded = true;
                            break;
                        }
                    }

                    if (lineEnded)
                        continue;

                    uint remaining = this.ReadBits(J[this.runIndex]);
                    remaining = (uint)Math.Min((long)remaining, width - x);
                    for (int i = 0; i < remaining; i++)
                        currentLine[x++] = (ushort)ra;

                    rb = previousLine[x];
                    int interruptionType;
                    int prediction;
                    int temp;
                    SignContext runContext;
                    if (Math.Abs(ra - rb) <= this.near)
                    {
                        interruptionType = 1;
                        prediction = ra;
                        temp = runContext1.AccumulatedAbs + (runContext1.Count >> 1);
                        runContext = runContext1;
                    }
                    else
                    {
                        interruptionType = 0;
                        prediction = rb;
                        temp = runContext0.AccumulatedAbs;
                        runContext = runContext0;
                    }

                    int k = runContext.ComputeRunK(temp);
                    uint decoded = this.DecodeValue(k, this.limit - J[this.runIndex] - this.qbpp - 2);
                    uint mapped = (uint)((long)decoded + interruptionType);
                    int error;
                    if (mapped == 0u)
                    {
                        error = 0;
                    }
                    else if (k == 0)
                    {
                        if (2 * runContext.SignCount < runContext.Count)
                        {
                            if (mapped % 2u == 0u)
                                error = -(int)(mapped >> 1);
                            else
                                error = (int)((mapped + 1u) >> 1);
                        }
                        else if (mapped % 2u == 0u)
                        {
                            error = (int)(mapped >> 1);
                        }
                        else
                        {
                            error = -(int)((mapped + 1u) >> 1);
                        }
                    }
                    else if (mapped % 2u == 0u)
                    {
                        error = (int)(mapped >> 1);
                    }
                    else
                    {
                        error = -(int)((mapped + 1u) >> 1);
                    }

                    int unsignedError = error;
                    if (interruptionType == 0 && ra > rb)
                        error = -error;

                    // Example with maxValue 255: prediction 3 and error -5 give (3 - 5 + 256) %
                    // 256 = 254.
                    int value = (prediction + error * this.quantStep + modulus) % modulus;
                    currentLine[x++] = (ushort)value;
                    runContext.UpdateSignStatistics(unsignedError, decoded, interruptionType, this.resetValue);
                    if (this.runIndex > 0)
                        this.runIndex--;
                }
                else
                {
                    ContextState state = this.contexts[context];
                    int predicted;
                    if (rc >= Math.Max(ra, rb))
                        predicted = Math.Min(ra, rb);
                    else if (rc <= Math.Min(ra, rb))
                        predicted = Math.Max(ra, rb);
                    else
                        predicted = ra + rb - rc;

                    if (negative)
                        predicted -= state.Bias;
                    else
                        predicted += state.Bias;

                    if (predicted > this.maxValue)
                        predicted = this.maxValue;
                    else if (predicted < 0)
                        predicted = 0;

                    int k = state.GetGolombK();
                    int mapped = (int)this.DecodeValue(k, this.decodeLimit);
                    int error;
                    // The special mapping test needs no near check here, because near is 0 on this
                    // path.
                    if (k == 0 && 2 * state.AccumulatedError <= -state.Count)
                    {
                        if ((mapped & 1) > 0)
                            error = (mapped - 1) / 2;
                        else
                            error = -mapped / 2 - 1;
                    }
                    else if ((mapped & 1) == 0)
                    {
                        error = mapped / 2;
                    }
                    else
                    {
                        error = -(mapped + 1) / 2;
                    }

                    state.UpdateStatistics(error, this.quantStep, this.resetValue);
                    // No scaling is needed because quantStep is 1; only the context sign is
                    // applied.
                    if (negative)
                        error = -error;

                    int value = (predicted + error + modulus) % modulus;
                    currentLine[x++] = (ushort)value;
                }
            }

            Array.Copy(currentLine, 1L, output, (long)row * frameWidth, (long)frameWidth);
            ushort[] swap = previousLine;
            previousLine = currentLine;
            currentLine = swap;
        }

        if (bytes != null)
            Array.Copy(Array.ConvertAll(output, value => (byte)value), 0, bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Fills in a default for each threshold that is still zero. For maxValue 255 and near 0,
    /// factor is 383 / 256 = 1, giving 3, 7 and 21; for maxValue 4095, factor 16 gives 18, 67 and
    /// 276. Each default is at least the previous threshold, and the first is at least near + 1.
    /// </summary>
    private void InitThresholds()
    {
        if (this.maxValue >= 128)
        {
            int factor = (Math.Min(this.maxValue, 4095) + 128) / 256;
            if (this.threshold1 == 0)
                this.threshold1 = (ushort)this.ClampThreshold(factor + 2 + 3 * this.near, this.near + 1);
            if (this.threshold2 == 0)
                this.threshold2 = (ushort)this.ClampThreshold(factor * 4 + 3 + 5 * this.near, this.threshold1);
            if (this.threshold3 == 0)
                this.threshold3 = (ushort)this.ClampThreshold(factor * 17 + 4 + 7 * this.near, this.threshold2);
        }
        else
        {
            // Below 128 the base values are divided by 256 / (maxValue + 1), with floors of 2, 3
            // and 4. Example: maxValue 15 gives factor 16 and thresholds 2, 3 and 4.
            int factor = 256 / (this.maxValue + 1);
            if (this.threshold1 == 0)
                this.threshold1 = (ushort)this.ClampThreshold(Math.Max(2, 3 / factor + 3 * this.near), this.near + 1);
            if (this.threshold2 == 0)
                this.threshold2 = (ushort)this.ClampThreshold(Math.Max(3, 7 / factor + 5 * this.near), this.threshold1);
            if (this.threshold3 == 0)
                this.threshold3 = (ushort)this.ClampThreshold(Math.Max(4, 21 / factor + 7 * this.near), this.threshold2);
        }
    }

    /// <summary>
    /// A value above maxValue or below minimum falls back to minimum, not to the nearer bound.
    /// </summary>
    private int ClampThreshold(int value, int minimum)
    {
        if (value > this.maxValue || value < minimum)
            return minimum;
        return value;
    }

    /// <summary>
    /// Quantizes the three gradients to -4..4 each and combines them into one of 729 values centred
    /// on 364. When the first nonzero gradient is negative, the index is kept and negative is set;
    /// otherwise it is mirrored as 728 - context, so a triple and its negation share one index.
    /// Example: (1, 0, 0) gives 445, mirrored to 283, and (-1, 0, 0) gives 283 directly with
    /// negative set. All zeros give 364, the run-mode marker.
    /// </summary>
    private int ComputeContext(int d1, int d2, int d3, out bool negative)
    {
        int q1 = this.QuantizeGradient(d1);
        int q2 = this.QuantizeGradient(d2);
        int q3 = this.QuantizeGradient(d3);
        int context = q1 * 81 + q2 * 9 + q3 + 364;
        negative = context < 364;
        if (negative)
            return context;
        return 728 - context;
    }

    /// <summary>
    /// Same combination as ComputeContext, but using the lossless quantizer.
    /// </summary>
    private int ComputeContextLossless(int d1, int d2, int d3, out bool negative)
    {
        int q1 = this.QuantizeGradientLossless(d1);
        int q2 = this.QuantizeGradientLossless(d2);
        int q3 = this.QuantizeGradientLossless(d3);
        int context = q1 * 81 + q2 * 9 + q3 + 364;
        negative = context < 364;
        if (negative)
            return context;
        return 728 - context;
    }

    /// <summary>
    /// Maps a gradient to -4..4 from near and the three thresholds, symmetric around zero. Example
    /// with thresholds 3, 7, 21 and near 0: 2 gives 1, 3 gives 2, -3 gives -2 and 25 gives 4.
    /// </summary>
    private int QuantizeGradient(int gradient)
    {
        if (gradient <= -this.threshold3)
            return -4;
        if (gradient <= -this.threshold2)
            return -3;
        if (gradient <= -this.threshold1)
            return -2;
        if (gradient < -this.near)
            return -1;
        if (gradient <= this.near)
            return 0;
        if (gradient < this.threshold1)
            return 1;
        if (gradient < this.threshold2)
            return 2;
        if (gradient < this.threshold3)
            return 3;
        return 4;
    }

    /// <summary>
    /// Equivalent to QuantizeGradient with near 0: only 0 maps to 0, and -threshold1 falls into -2
    /// just as threshold1 falls into 2.
    /// </summary>
    private int QuantizeGradientLossless(int gradient)
    {
        if (gradient == 0)
            return 0;

        if (gradient < 0)
        {
            if (gradient > -this.threshold1)
                return -1;
            if (gradient > -this.threshold2)
                return -2;
            if (gradient > -this.threshold3)
                return -3;
            return -4;
        }

        if (gradient < this.threshold1)
            return 1;
        if (gradient < this.threshold2)
            return 2;
        if (gradient < this.threshold3)
            return 3;
        return 4;
    }

    /// <summary>
    /// Counts the leading zero bits of value. The shifts set every bit below the highest set bit,
    /// the shift-and-subtract steps multiply the result by a fixed constant modulo 2^32, and the
    /// top six bits of the product index the 64-entry table. An all-zero value indexes slot 0.
    /// </summary>
    private int CountLeadingZeros(uint value)
    {
        value |= value >> 1;
        value |= value >> 2;
        value |= value >> 4;
        value |= value >> 8;
        value |= value >> 16;
        value = (value << 3) - value;
        value = (value << 8) - value;
        value = (value << 8) - value;
        value = (value << 8) - value;
        return LeadingZeroTable[value >> 26];
    }

    /// <summary>
    /// Reads a Golomb code. It counts the zero prefix at the top of the buffer, consumes it with
    /// its terminating 1, then reads k low bits unless the prefix reached valueLimit.
    /// </summary>
    private uint DecodeValue(int k, int valueLimit)
    {
        int leadingZeros = this.CountLeadingZeros(bitBuffer);

        // A short prefix is consumed in one refill. Longer ones are counted in 24-bit steps, and
        // past 48 zeros the rest is read one bit at a time, because the buffer holds only 32 bits.
        if (leadingZeros < 24)
        {
            this.FillBitBuffer(leadingZeros + 1);
        }
        else
        {
            this.FillBitBuffer(24);
            leadingZeros = 24 + this.CountLeadingZeros(bitBuffer);
            if (leadingZeros < 48)
            {
                // 24 zeros are already consumed, so leadingZeros - 23 covers the remaining zeros
                // plus the terminating 1.
                this.FillBitBuffer(leadingZeros - 23);
            }
            else
            {
                this.FillBitBuffer(24);
                leadingZeros = 48;
                while (this.ReadBits(1) == 0u)
                    leadingZeros++;
            }
        }

        // Example: with k 2 and bits 0001 01, the prefix is 3, so the result is (3 << 2) + 1 = 13.
        if (leadingZeros < valueLimit)
            return (uint)((leadingZeros << k) + (long)this.ReadBits(k));

        // At or past the limit, the value follows in qbpp bits, stored minus one by WriteGolomb,
        // so 1 is added back.
        return this.ReadBits(this.qbpp) + 1u;
    }

    /// <summary>
    /// Adaptive statistics of one context. Count is the number of coded errors and AccumulatedAbs
    /// the sum of their magnitudes. AccumulatedError is the sum of signed errors times the step,
    /// kept in (-Count, 0] after each update, and Bias is the correction added to predictions.
    /// </summary>
    private class ContextState
    {
        public int Count;
        public int AccumulatedAbs;
        public int AccumulatedError;
        public int Bias;

        /// <summary>
        /// Starts with Count 1, AccumulatedAbs set to initialA, and zero error sum and bias.
        /// </summary>
        public ContextState(int initialA)
        {
            this.AccumulatedAbs = initialA;
            Count = 1;
        }

        /// <summary>
        /// Adds the error and its magnitude, halves the sums if Count has reached reset, then
        /// increments Count. Bias moves by one when the signed sum leaves (-Count, 0].
        /// </summary>
        internal void UpdateStatistics(int error, int quantStep, int reset)
        {
            this.AccumulatedError += error * quantStep;
            this.AccumulatedAbs += Math.Abs(error);

            if (Count == reset)
            {
                this.AccumulatedAbs >>= 1;
                // A negative sum is halved rounding down: -5 becomes -(6 >> 1) = -3, and -4
                // becomes -2.
                if (this.AccumulatedError >= 0)
                    this.AccumulatedError >>= 1;
                else
                    this.AccumulatedError = -((1 - this.AccumulatedError) >> 1);
                Count >>= 1;
            }

            Count++;

            // Example with Count 4 after the increment: a sum of 3 drops to -1 and Bias rises by
            // one, while a sum of -6 rises to -2 and Bias falls by one. A sum still out of range
            // is set to the nearest allowed value, and Bias stays within MinBias..MaxBias.
            if (this.AccumulatedError <= -Count)
            {
                this.AccumulatedError += Count;
                if (this.Bias > MinBias)
                    this.Bias--;
                if (this.AccumulatedError <= -Count)
                    this.AccumulatedError = -Count + 1;
            }
            else if (this.AccumulatedError > 0)
            {
                this.AccumulatedError -= Count;
                if (this.Bias < MaxBias)
                    this.Bias++;
                if (this.AccumulatedError > 0)
                    this.AccumulatedError = 0;
            }
        }

        /// <summary>
        /// Smallest k with Count &lt;&lt; k &gt;= AccumulatedAbs: Count 4 and a sum of 20 give 3,
        /// since 16 &lt; 20 &lt;= 32. When AccumulatedAbs does not exceed Count, k is 0.
        /// </summary>
        public int GetGolombK()
        {
            int k = 0;
            while ((Count << k) < this.AccumulatedAbs)
                k++;
            return k;
        }
    }

    /// <summary>
    /// Statistics of a run-interruption context: the base Count and AccumulatedAbs plus SignCount,
    /// the number of negative errors, which decides the sign mapping when k is 0.
    /// </summary>
    private class SignContext : ContextState
    {
        public int SignCount;

        public SignContext(int initialA) : base(initialA)
        {
        }

        /// <summary>
        /// Adds (mappedError + 1 - interruptionType) &gt;&gt; 1 to the magnitude sum, for example 3
        /// for mapped value 5 of type 0. When Count reaches reset, all three counters are halved
        /// together; AccumulatedError and Bias are not touched.
        /// </summary>
        internal void UpdateSignStatistics(int error, uint mappedError, int interruptionType, int reset)
        {
            if (error < 0)
                this.SignCount++;

            this.AccumulatedAbs += (int)(((long)(mappedError + 1u) - interruptionType) >> 1);

            if (Count == reset)
            {
                this.AccumulatedAbs >>= 1;
                Count >>= 1;
                this.SignCount >>= 1;
            }

            Count++;
        }

        /// <summary>
        /// Smallest k with Count &lt;&lt; k &gt;= temp, where temp is the magnitude sum, plus half
        /// the count for type 1 interruptions.
        /// </summary>
        internal int ComputeRunK(int temp)
        {
            int k = 0;
            while ((Count << k) < temp)
                k++;
            return k;
        }
    }
}
