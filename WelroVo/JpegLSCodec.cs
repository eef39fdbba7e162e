/*
 * Encodes and decodes JPEG-LS image data, using context-modelled prediction, adaptive Golomb codes
 * and a run mode, over a bit stream in which every 0xFF byte is followed by a stuffed zero bit. On
 * the write side, WriteScan lays out the headers and then one scan per component, each produced by
 * EncodeComponent with freshly reset statistics. On the read side, ReadEndOfData chooses one of
 * four decoders from SpectralEnd, SpectralStart and the sampling factors, then reorders the
 * components and applies the SuccessiveLow scaling. Each coder derives near, range, qbpp and limit
 * from maxValue and SpectralStart when it starts, and all of them share the contexts array,
 * runIndex and the bit buffer. Encoder and decoder must therefore visit rows, contexts and run
 * states in the same order for their streams to agree.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using WelroVo;
using WelroVo.DicomCodecs;


#region "WelroVo.NET v8.45 Code"
/// <hidden />
internal class JpegLSCodec : JpegCodec
{
    /// <summary>
    /// Bounds on ContextState.Bias. UpdateStatistics stops stepping the bias at either bound, so
    /// the bias stays within -128..127.
    /// </summary>
    private const int MinBias = -128;
    private const int MaxBias = 127;
    /// <summary>
    /// Bit counts for run segments, indexed by runIndex. A 1 bit in run mode stands for 1 &lt;&lt;
    /// RunBits[runIndex] repeated samples, and the leftover count after a 0 bit is sent in
    /// RunBits[runIndex] bits. The table has 32 entries, which matches the cap of 31 on runIndex.
    /// </summary>
    private static readonly int[] RunBits;
    /// <summary>
    /// Value that the static constructor places in some slots of LeadingZeroTable.
    /// </summary>
    private static readonly int InvalidEntry;
    /// <summary>
    /// Lookup read by CountLeadingZeros. It is indexed by a six-bit value, so it holds 64 entries.
    /// </summary>
    private static readonly int[] LeadingZeroTable;
    /// <summary>
    /// Set by FillBitBuffer2 after it passes an 0xFF data byte, so that the next byte it reads
    /// contributes only seven bits.
    /// </summary>
    private bool bitStuffed;
    /// <summary>
    /// Largest sample value; zero means unset. ReadExtensionSegment may load it; otherwise each
    /// coder sets it to (1 &lt;&lt; SamplePrecision) - 1 before deriving range and the thresholds.
    /// </summary>
    private int maxValue;
    /// <summary>
    /// Count of distinct quantized errors, (maxValue + 2 * near) / quantStep + 1. Errors are
    /// reduced modulo this value. For maxValue 255 and near 2 it is 259 / 5 + 1 = 52.
    /// </summary>
    private int range;
    /// <summary>
    /// Cap on the length of a Golomb code word, 2 * (bpp + max(8, bpp)). A word whose prefix would
    /// reach the cap is sent as an escape followed by the raw value in qbpp bits.
    /// </summary>
    private int limit;
    /// <summary>
    /// Largest allowed difference between an original sample and its reconstruction; 0 gives
    /// lossless coding. Every coder copies it from SpectralStart.
    /// </summary>
    private byte near;
    /// <summary>
    /// Width of one error quantization step, 2 * near + 1.
    /// </summary>
    private int quantStep;
    /// <summary>
    /// Bit width of escaped values in WriteGolombCode and DecodeGolombValue, derived from range -
    /// 1.
    /// </summary>
    private int qbpp;
    /// <summary>
    /// Derived from maxValue + 1 with a floor of 2; it is used only to compute limit.
    /// </summary>
    private int bpp;
    /// <summary>
    /// limit - qbpp - 1. At or above this prefix length, a regular-mode code word in the decoders
    /// is an escape. WriteGolombCode reaches the same cut-off starting from limit.
    /// </summary>
    private int golombLimit;
    /// <summary>
    /// Current position in RunBits. It rises by one for each full run segment and drops by one
    /// after each run that ends in an interruption sample, staying within 0..31. The
    /// line-interleaved decoder saves and restores a separate copy for each component.
    /// </summary>
    private int runIndex;
    /// <summary>
    /// Gradient thresholds for the two quantizers. Zero means unset; ComputeDefaultThresholds
    /// replaces zero and then leaves the value alone on later calls.
    /// </summary>
    private ushort threshold1;
    private ushort threshold2;
    private ushort threshold3;

    /// <summary>
    /// Accepts only the ReservedF7 frame marker, which InitializeBuffers also sets as FrameMarker
    /// when writing.
    /// </summary>
    [SpecialName]
    protected override JpegMarker[] SupportedMarkers()
    {
        return new JpegMarker[] { JpegMarker.ReservedF7 };
    }
    /// <summary>
    /// Regular-mode statistics indexed by the context functions' results. Each coder re-creates
    /// entries 0..364 before its first row, so statistics never carry over between scans. Index 364
    /// is the all-zero-gradient case, which the single-component coders route to run mode.
    /// </summary>
    private readonly ContextState[] contexts = new ContextState[367];
    /// <summary>
    /// Occurrence count at which context statistics are halved. It is 64 unless a preset-parameters
    /// segment supplies a non-zero value.
    /// </summary>
    private int resetThreshold = 64;

    /// <summary>
    /// Decoding constructor. It sets no coding parameters itself, so maxValue, the thresholds and
    /// resetThreshold keep their defaults unless ReadExtensionSegment runs.
    /// </summary>
    public JpegLSCodec(Stream input, Array destination, ReadBehaviours behaviours) : base(input, destination, behaviours)
    { }

    public JpegLSCodec(Array source, Stream output, JpegLSCompressionOptions options, WriteBehaviours behaviours) : base(source, output, behaviours)
    {
        // near goes into SpectralStart as well, because EncodeComponent re-reads near from
        // SpectralStart. A threshold of 0 in the options is later replaced by
        // ComputeDefaultThresholds.
        this.near = SpectralStart = options.Near;
        this.threshold1 = (ushort)options.Threshold1;
        this.threshold2 = (ushort)options.Threshold2;
        this.threshold3 = (ushort)options.Threshold3;
    }

    /// <summary>
    /// Parses a segment body whose first byte is an id. Id 1 carries maxValue, the three thresholds
    /// and the reset value as 16-bit numbers: 2 length bytes + 1 id byte + 5 * 2 = 13, the length
    /// WritePresetParameters declares. Id 2 is skipped by reading length - 3 bytes, since the
    /// length counts its own two bytes and the id. Any other id consumes nothing after the id byte.
    /// </summary>
    protected override void ReadExtensionSegment()
    {
        {
            ushort length = ReadUInt16();
            int id = Input.ReadByte();
            if (id == 1)
            {
                // A stored 0 leaves maxValue unset, so the decoders fall back to (1 <<
                // SamplePrecision) - 1.
                this.maxValue = ReadUInt16();
                this.threshold1 = ReadUInt16();
                this.threshold2 = ReadUInt16();
                this.threshold3 = ReadUInt16();
                this.resetThreshold = ReadUInt16();
                // With 0, the halving in the statistics updates would never trigger, because
                // OccurrenceCount starts at 1 and only grows. The value 64 is used instead.
                if (this.resetThreshold == 0)
                    this.resetThreshold = 64;
            }
            else if (id == 2)
            {
                // Math.Max keeps a length below 3 from producing a negative array size.
                int count = Math.Max(0, length - 3);
                byte[] skipped = new byte[count];
                Input.Read(skipped, 0, count);
            }
        }
    }

    /// <summary>
    /// Writes an id-1 preset segment of length 13 with the current thresholds. maxValue and the
    /// reset value are written as 0, which ReadExtensionSegment turns back into (1 &lt;&lt;
    /// SamplePrecision) - 1 and 64. A threshold still at 0 is sent as 0, and the reader's
    /// ComputeDefaultThresholds fills it.
    /// </summary>
    internal void WritePresetParameters()
    {
        base.WriteMarkerHeader(JpegMarker.ReservedF8, 13);
        base.WriteByte(1);
        base.WriteUInt16(0);
        base.WriteUInt16(this.threshold1);
        base.WriteUInt16(this.threshold2);
        base.WriteUInt16(this.threshold3);
        base.WriteUInt16(0);
    }

    public void WriteScan()
    {
        // The component tables must exist before the frame header is written.
        InitializeBuffers();
        WriteComments();
        WriteStartOfFrame();
        // One scan per component: each scan header names only that component and is followed
        // directly by that component's coded samples.
        for (byte component = 0; component < ComponentCount; component++)
        {
            this.WriteScanComponents(component, component);
            WriteSample(component);
        }
        base.WriteEndMarker(true);
    }

    protected override void WriteSample(byte component)
    {
        // EncodeComponent resets all statistics and runIndex, so each component's scan can be
        // decoded on its own. FlushBits runs before control returns to WriteScan for the next
        // header.
        this.EncodeComponent(SourceBytes, SourceShorts, component);
        base.FlushBits(0);
    }

    protected void InitializeBuffers()
    {
        // Every frame component gets an id equal to its index, 1x1 sampling and table 0. The scan
        // tables list the components in the same order, so ReadEndOfData treats the result as
        // natural order.
        FrameMarker = JpegMarker.ReservedF7;
        ComponentIds = DicomUtilities.AllocateBytes(FrameComponentCount);
        HorizontalSampling = DicomUtilities.AllocateBytes(FrameComponentCount);
        VerticalSampling = DicomUtilities.AllocateBytes(FrameComponentCount);
        QuantTableIds = DicomUtilities.AllocateBytes(FrameComponentCount);
        for (byte index = 0; index < FrameComponentCount; index++)
        {
            ComponentIds[index] = index;
            HorizontalSampling[index] = 1;
            VerticalSampling[index] = 1;
            QuantTableIds[index] = 0;
        }
        ScanComponentIds = DicomUtilities.AllocateBytes(ComponentCount);
        DcTableIds = DicomUtilities.AllocateBytes(ComponentCount);
        AcTableIds = DicomUtilities.AllocateBytes(ComponentCount);
        for (byte index = 0; index < FrameComponentCount; index++)
        {
            ScanComponentIds[index] = index;
            DcTableIds[index] = 0;
            AcTableIds[index] = 0;
        }
    }

    /// <summary>
    /// Decodes the scan just parsed into ReadBytes or ReadShorts. When the scan holds every frame
    /// component in frame order, it decodes straight into the output. Otherwise it decodes into a
    /// temporary interleaved buffer of Width * Height * ComponentCount samples and scatters each
    /// scan component to its frame position afterwards.
    /// </summary>
    protected override void ReadEndOfData()
    {
        bool naturalOrder = true;
        // A scan with fewer components than the frame has a different interleave stride, so it
        // cannot be written into the output directly.
        if (ComponentCount < FrameComponentCount)
        {
            naturalOrder = false;
        }
        else if (FrameComponentCount > 1)
        {
            // Any scan id out of frame order forces the scatter step. A single-component frame
            // with a single-component scan skips this check.
            for (int index = 0; index < ComponentCount; index++)
            {
                if (ScanComponentIds[index] != ComponentIds[index])
                    naturalOrder = false;
            }
        }
        byte[] bytes = null;
        ushort[] shorts = null;
        if (naturalOrder)
        {
            bytes = ReadBytes;
            shorts = ReadShorts;
        }
        else if (ReadShorts != null)
        {
            shorts = DicomUtilities.AllocateUShorts(this.Width * Height * ComponentCount);
        }
        else
        {
            bytes = DicomUtilities.AllocateBytes(this.Width * Height * ComponentCount);
        }

        // SpectralEnd selects the interleave mode and SpectralStart carries near. Mode 0 needs 1x1
        // sampling; with subsampling it fails both later tests and throws, as does any mode above
        // 2. A zero near goes to DecodeLossless, which uses its own gradient quantizer.
        if (SpectralEnd == 0 && MaxHorizontalSampling == 1 && MaxVerticalSampling == 1)
        {
            if (SpectralStart != 0)
                this.DecodeNearLossless(bytes, shorts);
            else
                this.DecodeLossless(bytes, shorts);
        }
        else if (SpectralEnd == 1)
        {
            this.DecodeLineInterleaved(bytes, shorts);
        }
        else if (SpectralEnd == 2)
        {
            this.DecodeSampleInterleaved(bytes, shorts);
        }
        else
        {
            throw new DicomException(558, SpectralEnd);
        }

        if (!naturalOrder)
        {
            // For each scan component the frame index is found by id, and a later duplicate id
            // wins. A scan id absent from the frame leaves that component uncopied. Example: frame
            // ids 0, 1, 2 and a scan holding only id 2 give ComponentCount 1, so scan sample n
            // goes to index n * 3 + 2.
            for (int scanIndex = 0; scanIndex < ComponentCount; scanIndex++)
            {
                int target = -1;
                for (int frameIndex = 0; frameIndex < FrameComponentCount; frameIndex++)
                {
                    if (ComponentIds[frameIndex] == ScanComponentIds[scanIndex])
                        target = frameIndex;
                }
                if (target == -1)
                    continue;
                if (ReadShorts != null)
                {
                    for (int index = 0; index < this.Width * Height; index++)
                        ReadShorts[index * FrameComponentCount + target] = shorts[index * ComponentCount + scanIndex];
                }
                else
                {
                    for (int index = 0; index < this.Width * Height; index++)
                        ReadBytes[index * FrameComponentCount + target] = bytes[index * ComponentCount + scanIndex];
                }
            }
        }

        // Scales every sample up by 1 << SuccessiveLow; with SuccessiveLow 2 a decoded 5 becomes
        // 20.
        if (SuccessiveLow != 0)
        {
            byte scale = (byte)(1 << SuccessiveLow);
            if (ReadShorts != null)
            {
                for (int index = 0; index < this.Width * Height * ComponentCount; index++)
                    ReadShorts[index] *= scale;
            }
            else
            {
                for (int index = 0; index < this.Width * Height * ComponentCount; index++)
                    ReadBytes[index] *= scale;
            }
        }
    }

    /// <summary>
    /// Sends every refill through FillBitBuffer2, so any caller of FillBitBuffer also drops the
    /// stuffed bits.
    /// </summary>
    internal override void FillBitBuffer(int count)
    {
        this.FillBitBuffer2(count);
    }

    /// <summary>
    /// Discards count bits from the top of BitBuffer and refills from Input. BitShift is the bit
    /// position where the next byte's lowest bit will land; bytes are added while it is positive,
    /// and each byte lowers it by the number of bits it supplies. Example: with BitShift at -5,
    /// consuming 8 bits raises it to 3, so one byte lands on bits 3..10 and BitShift returns to -5.
    /// </summary>
    internal void FillBitBuffer2(int count)
    {
        BitBuffer <<= count;
        BitShift += count;
        while (BitShift > 0)
        {
            int value = Input.ReadByte();
            int bits = 8;
            // After an 0xFF data byte, the next byte's top bit is a stuffed zero. Shifting the
            // byte left by one puts that zero on the bit the 0xFF's lowest bit already holds,
            // where adding it changes nothing, and only seven new bits are counted.
            if (this.bitStuffed)
            {
                bits = 7;
                value <<= 1;
            }
            this.bitStuffed = false;
            // 0xFF followed by a byte of 0x80 or more is a marker, not data. Both bytes are pushed
            // back and filling stops, which leaves zeros in the low bits. A BitShift above 24
            // means more bits were consumed than were loaded before the marker, so decoding cannot
            // go on.
            if (value == 0xFF)
            {
                if (Input.ReadByte() >= 0x80)
                {
                    Input.Position -= 2;
                    if (BitShift > 24)
                        throw new DicomException(null, 723);
                    return;
                }
                else
                {
                    // Otherwise the 0xFF is data: the following byte stays in place to be read
                    // next, with bitStuffed set.
                    Input.Position--;
                    this.bitStuffed = true;
                }
            }
            BitBuffer += (uint)(value << BitShift);
            BitShift -= bits;
        }
    }

    /// <summary>
    /// Returns the top count bits of BitBuffer and consumes them. A zero count returns early
    /// because C# takes a uint shift count modulo 32, so BitBuffer &gt;&gt; 32 would return the
    /// whole buffer.
    /// </summary>
    private uint ReadBits(int count)
    {
        if (count == 0)
            return 0;
        uint value = BitBuffer >> (32 - count);
        FillBitBuffer(count);
        return value;
    }

    /// <summary>
    /// Encodes one component of the source samples.
    /// </summary>
    protected void EncodeComponent(byte[] bytes, ushort[] shorts, byte component)
    {
        // Codes one component row by row with two line buffers that have a pad slot at each end. A
        // sample whose three neighbour gradients all quantize to zero starts a run; any other
        // sample is coded as a context-modelled prediction error. current receives reconstructed
        // values, so the next row predicts from what the decoder will see.
        ushort[] samples = null;
        // Byte samples are widened to ushort so both precisions share one loop.
        if (bytes != null)
            samples = Array.ConvertAll(bytes, value => (ushort)value);
        else if (shorts != null)
            samples = shorts;
        // Slot 0 holds the left neighbour of column 1 and slot Width + 1 holds the above-right
        // neighbour of the last column. The first row predicts from an all-zero previous line.
        ushort[] previous = new ushort[this.Width + 2];
        ushort[] current = new ushort[this.Width + 2];
        // The derivation here must match the decoders' exactly. For 8-bit samples with near 0:
        // maxValue 255, quantStep 1, range 256, initialSum max(2, 288 / 64) = 4.
        if (this.maxValue == 0)
            this.maxValue = (1 << SamplePrecision) - 1;
        this.near = SpectralStart;
        this.quantStep = 2 * this.near + 1;
        this.range = (this.maxValue + 2 * this.near) / this.quantStep + 1;
        this.qbpp = DicomUtilities.FloorLog2(this.range - 1) + 1;
        this.bpp = Math.Max(2, DicomUtilities.FloorLog2(this.maxValue + 1));
        this.limit = 2 * (this.bpp + Math.Max(8, this.bpp));
        this.ComputeDefaultThresholds();
        // Every context starts with AbsoluteSum = initialSum and OccurrenceCount 1, so its first
        // Golomb parameter is the smallest k with 1 << k >= initialSum; for initialSum 4 that is
        // 2.
        int initialSum = Math.Max(2, (this.range + 32) / 64);
        for (int index = 0; index < 365; index++)
            this.contexts[index] = new ContextState(initialSum);
        // runContext handles interruptions where the neighbours above and to the left differ by
        // more than near; equalRunContext handles the rest.
        RunContextState runContext = new RunContextState(initialSum);
        RunContextState equalRunContext = new RunContextState(initialSum);
        this.runIndex = 0;
        int height = Height;
        int width = this.Width;
        ushort maximum = (ushort)this.maxValue;
        // Samples are masked to SamplePrecision bits and then clamped to maxValue, so every coded
        // sample lies within 0..maxValue.
        ushort mask = (ushort)((1 << SamplePrecision) - 1);
        for (uint row = 0; row < height; row++)
        {
            // A single-component source is packed with no stride; otherwise samples sit
            // ComponentCount apart.
            if (component == 0 && ComponentCount == 1)
            {
                for (int column = 0; column < width; column++)
                    current[column + 1] = Math.Min((ushort)(samples[row * this.Width + column] & mask), maximum);
            }
            else
            {
                for (int column = 0; column < width; column++)
                    current[column + 1] = Math.Min((ushort)(samples[(row * this.Width + column) * ComponentCount + component] & mask), maximum);
            }
            uint position = 1;
            // Edge rule: the first column's left neighbour is the sample above it, and the last
            // column's above-right neighbour repeats the sample above.
            current[0] = previous[1];
            previous[this.Width + 1] = previous[this.Width];
            while (position <= width)
            {
                // ra is the left neighbour, rb the one above and rc the one above-left. The
                // gradients are above-right minus above, above minus above-left, and above-left
                // minus left.
                int ra = current[position - 1];
                int rc = previous[position - 1];
                int rb = previous[position];
                int d1 = previous[position + 1] - rb;
                int d2 = rb - rc;
                int d3 = rc - ra;
                bool negative;
                int contextIndex = GetContext(d1, d2, d3, out negative);
                // Run mode: the run extends while samples stay within near of ra. Each absorbed
                // sample is overwritten with ra, which is the value the decoder will reconstruct.
                if (contextIndex == 364)
                {
                    uint start = position;
                    // The bounds test comes second, but current has a spare slot at Width + 1, so
                    // the first test stays inside the array at the row end.
                    while (Math.Abs(current[position] - (ushort)ra) <= this.near && position <= width)
                    {
                        current[position++] = (ushort)ra;
                    }
                    int runLength = (int)(position - start);
                    // A run that reaches the row end is flagged as such and needs no interruption
                    // sample.
                    WriteRunLength(runLength, position == width + 1);
                    if (position != width + 1)
                    {
                        rb = previous[position];
                        // Interruption sample. If the sample above is within near of ra, the type
                        // is 1 and ra is the prediction. Otherwise the type is 0, rb is the
                        // prediction, and the error is negated when ra > rb, which folds the sign
                        // out of the statistics.
                        int interruptionType = 0;
                        if (Math.Abs(ra - rb) <= this.near)
                        {
                            interruptionType = 1;
                        }
                        int prediction = rb;
                        if (interruptionType == 1)
                        {
                            prediction = ra;
                        }
                        int error = current[position] - prediction;
                        int sign = 1;
                        if (interruptionType == 0 && ra > rb)
                        {
                            error *= -1;
                            sign = -1;
                        }
                        int reconstructed = 0;
                        // Near-lossless quantization rounds the error to whole steps. With near 2,
                        // an error of 7 becomes (7 + 2) / 5 = 1 and -3 becomes -(2 + 3) / 5 = -1.
                        // The reconstruction is the prediction plus sign * 1 * 5, clamped to
                        // 0..maxValue.
                        if (this.near > 0)
                        {
                            if (error > 0)
                            {
                                error = (error + this.near) / (2 * this.near + 1);
                            }
                            else
                            {
                                error = -(this.near - error) / (2 * this.near + 1);
                            }
                            reconstructed = prediction + sign * error * (2 * this.near + 1);
                            if (reconstructed < 0)
                                reconstructed = 0;
                            else if (reconstructed > this.maxValue)
                                reconstructed = this.maxValue;
                        }
                        else
                        {
                            reconstructed = current[position];
                        }
                        // Reduces the error modulo range into a span centred on zero. With range
                        // 256, -200 becomes 56 and 200 becomes -56.
                        if (error < 0)
                        {
                            error += this.range;
                        }
                        if (error >= (this.range + 1) / 2)
                        {
                            error -= this.range;
                        }
                        int runSum;
                        RunContextState context;
                        // The type-1 context adds half its occurrence count to the sum before k is
                        // chosen.
                        if (interruptionType == 0)
                        {
                            runSum = runContext.AbsoluteSum;
                            context = runContext;
                        }
                        else
                        {
                            runSum = equalRunContext.AbsoluteSum + (equalRunContext.OccurrenceCount >> 1);
                            context = equalRunContext;
                        }
                        int k = context.ComputeRunGolombParameter(runSum);
                        // map picks which of the two codes for a given magnitude the error gets.
                        // The choice depends on k and on whether negative errors make up at least
                        // half of this context's occurrences. The decoders undo it with the same
                        // NegativeCount test.
                        int map = 0;
                        if (k == 0 && error > 0 && 2 * context.NegativeCount < context.OccurrenceCount)
                        {
                            map = 1;
                        }
                        else if (error < 0 && 2 * context.NegativeCount >= context.OccurrenceCount)
                        {
                            map = 1;
                        }
                        else if (error < 0 && k != 0)
                        {
                            map = 1;
                        }
                        // mapped = 2|error| - type - map. Example: type 0, k 2 and error -3 give
                        // map 1 and mapped 5. The decoder reads 5, sees an odd code with a
                        // non-zero k, and recovers -3.
                        uint mapped = (uint)(2 * Math.Abs(error) - interruptionType - map);
                        // WriteRunLength has already lowered runIndex when it was above zero,
                        // while the decoders lower it only after this sample. The escape threshold
                        // here is limit - RunBits[runIndex + 1] - qbpp - 2, the decoders' form one
                        // entry further along the table.
                        WriteGolombCode(k, (int)mapped, this.limit - RunBits[this.runIndex + 1] - 1);
                        // error holds the folded value here, the same number the decoders pass as
                        // unsignedError.
                        context.UpdateRunStatistics(error, mapped, interruptionType, this.resetThreshold);
                        current[position++] = (ushort)reconstructed;
                    }
                }
                else
                {
                    // Regular mode uses median edge prediction. With ra 10, rb 20 and rc 25, rc >=
                    // max gives min = 10. With rc 15, which lies between them, the prediction is
                    // 10 + 20 - 15 = 15.
                    ContextState context = this.contexts[contextIndex];
                    int prediction;
                    if (rc >= Math.Max(ra, rb))
                    {
                        prediction = Math.Min(ra, rb);
                    }
                    else if (rc <= Math.Min(ra, rb))
                    {
                        prediction = Math.Max(ra, rb);
                    }
                    else
                    {
                        prediction = ra + rb - rc;
                    }
                    // The context's bias is applied with the context sign, and the prediction is
                    // then clamped to 0..maxValue.
                    if (negative)
                    {
                        prediction -= context.Bias;
                    }
                    else
                    {
                        prediction += context.Bias;
                    }
                    if (prediction > this.maxValue)
                    {
                        prediction = this.maxValue;
                    }
                    else if (prediction < 0)
                    {
                        prediction = 0;
                    }
                    int error = current[position] - prediction;
                    // Negating the error for a negative context lets sign-mirrored neighbourhoods
                    // share one context's statistics.
                    if (negative)
                    {
                        error = -error;
                    }
                    int reconstructed;
                    if (this.near == 0)
                    {
                        reconstructed = current[position];
                    }
                    else
                    {
                        if (error > 0)
                        {
                            error = (error + this.near) / (2 * this.near + 1);
                        }
                        else
                        {
                            error = -(this.near - error) / (2 * this.near + 1);
                        }
                        reconstructed = prediction + error * (2 * this.near + 1) * (negative ? -1 : 1);
                        if (reconstructed < 0)
                            reconstructed = 0;
                        else if (reconstructed > this.maxValue)
                            reconstructed = this.maxValue;
                    }
                    if (error < 0)
                    {
                        error += this.range;
                    }
                    if (error >= (this.range + 1) / 2)
                    {
                        error -= this.range;
                    }
                    // Errors map to non-negative codes that alternate by sign: 3 gives 6 and -3
                    // gives 5. In lossless coding with k 0 and a context whose doubled ErrorSum is
                    // at most -OccurrenceCount, the mapping is mirrored: -1 gives 0 and 2 gives 5.
                    int k = context.ComputeGolombParameter();
                    int mapped;
                    if (this.near == 0 && k == 0 && 2 * context.ErrorSum <= -context.OccurrenceCount)
                    {
                        if (error >= 0)
                        {
                            mapped = 2 * error + 1;
                        }
                        else
                        {
                            mapped = -2 * (error + 1);
                        }
                    }
                    else if (error >= 0)
                    {
                        mapped = 2 * error;
                    }
                    else
                    {
                        mapped = -2 * error - 1;
                    }
                    WriteGolombCode(k, mapped, this.limit);
                    // Statistics are updated only after the code is written, because the decoder
                    // chooses k from the state as it stood before this sample.
                    context.UpdateStatistics(error, this.quantStep, this.resetThreshold);
                    current[position++] = (ushort)reconstructed;
                }
            }
            // The finished row becomes the next row's previous line. The old previous buffer is
            // fully rewritten by the next row's copy loop.
            ushort[] swap = previous;
            previous = current;
            current = swap;
        }
    }

    /// <summary>
    /// Emits a 1 bit for each full segment of 1 &lt;&lt; RunBits[runIndex] samples and raises
    /// runIndex after each one. Unless the run ended the row, it then emits a 0 bit and the
    /// leftover count in RunBits[runIndex] bits, and lowers runIndex. Example from runIndex 0 with
    /// a run of 5 in mid-row: four 1 bits cover segments of 1 and bring runIndex to 4, where
    /// RunBits is 1; the leftover 1 goes out as 0 then 1, and runIndex drops to 3.
    /// </summary>
    private void WriteRunLength(int runLength, bool endOfLine)
    {
        while (runLength >= 1 << RunBits[this.runIndex])
        {
            this.WriteBits(1, 1);
            runLength -= 1 << RunBits[this.runIndex];
            if (this.runIndex < 31)
                this.runIndex++;
        }
        // At the row end a partial segment is flagged by one more 1 bit. The decoder fills only up
        // to the row end, so no count is needed.
        if (endOfLine)
        {
            if (runLength > 0)
                this.WriteBits(1, 1);
        }
        else
        {
            this.WriteBits(0, 1);
            this.WriteBits((uint)runLength, RunBits[this.runIndex]);
            if (this.runIndex > 0)
                this.runIndex--;
        }
    }

    /// <summary>
    /// Writes value as a limited-length Golomb code: value &gt;&gt; k zeros, a 1 bit, then the low
    /// k bits. With k 2 and value 10 this gives 001 followed by 10. When the prefix reaches
    /// codeLimit - qbpp - 1, an escape is written instead: that many zeros, a 1 bit, and value - 1
    /// in qbpp bits.
    /// </summary>
    private void WriteGolombCode(int k, int value, int codeLimit)
    {
        int prefix = value >> k;
        if (prefix < codeLimit - this.qbpp - 1)
        {
            // WriteBits(1, prefix + 1) writes prefix zeros and then a 1. Long prefixes are split
            // across two calls, writing half of the zeros first.
            if (prefix + 1 > 31)
            {
                this.WriteBits(0, prefix / 2);
                prefix -= prefix / 2;
            }
            this.WriteBits(1, prefix + 1);
            this.WriteBits((uint)value & ((1u << k) - 1u), k);
            return;
        }
        int zeros = codeLimit - this.qbpp;
        // Escape zeros go out eight at a time. The final call supplies the last zeros - 1 zero
        // bits followed by the terminating 1.
        while (zeros > 8)
        {
            this.WriteBits(0, 8);
            zeros -= 8;
        }
        this.WriteBits(1, zeros);
        this.WriteBits((uint)(value - 1), this.qbpp);
    }

    /// <summary> 
    /// Writes the given number of low bits of a value, inserting a zero bit after each 0xFF byte.
    /// </summary>
    protected void WriteBits(uint bits, int count)
    {
        // BitCount is the number of pending bits held at the top of BitBuffer. New bits are placed
        // directly below them, and whole bytes are emitted from the top.
        if ((32 - BitCount) - count < 0)
        {
            count -= (8 - BitCount);
            BitCount = 8;
            byte value = (byte)(BitBuffer >> 24);
            Output.Write(value);
            BitBuffer <<= 8;
            BitCount -= 8;
            if (value == 0xff)
            {
                BitBuffer >>= 1;
                BitCount++;
            }
        }
        BitBuffer |= bits << (32 - BitCount - count);
        BitCount += count;
        while (BitCount >= 8)
        {
            byte value = (byte)(BitBuffer >> 24);
            Output.Write(value);
            BitBuffer <<= 8;
            BitCount -= 8;
            // After an 0xFF byte, shifting the pending bits down one and counting one more bit
            // inserts a zero at the top. This is the stuffed bit that FillBitBuffer2 drops.
            if (value == 0xff)
            {
                BitBuffer >>= 1;
                BitCount++;
            }
        }
    }

    /// <summary> 
    /// Decodes a line-interleaved scan, component by component, honouring the sampling factors.
    /// </summary>
    protected void DecodeLineInterleaved(byte[] bytes, ushort[] shorts)
    {
        // Decodes a scan whose lines alternate by component. In each block of MaxVerticalSampling
        // image rows, each component in turn decodes VerticalSampling[component] lines of Width *
        // HorizontalSampling / MaxHorizontalSampling samples. Every component keeps its own
        // previous line and runIndex, but the regular and run contexts are shared. Decoded lines
        // are replicated to full resolution in the interleaved output.
        int[] runIndexes = new int[ComponentCount];
        ushort[] output = null;
        // Byte output is built in a ushort buffer and narrowed into bytes at the end.
        if (shorts != null)
            output = shorts;
        else if (bytes != null)
            output = new ushort[bytes.Length];
        ushort[][] previousLines = new ushort[ComponentCount][];
        for (int component = 0; component < ComponentCount; component++)
            previousLines[component] = new ushort[this.Width + 2];
        ushort[] current = new ushort[this.Width + 2];
        if (this.maxValue == 0)
            this.maxValue = (1 << SamplePrecision) - 1;
        this.near = SpectralStart;
        this.quantStep = 2 * this.near + 1;
        this.range = (this.maxValue + 2 * this.near) / this.quantStep + 1;
        // Reconstruction wraps the prediction plus the dequantized error around modulus. With near
        // 2 and maxValue 255: range 52, modulus 260.
        int modulus = this.range * this.quantStep;
        this.qbpp = DicomUtilities.FloorLog2(this.range - 1) + 1;
        this.bpp = Math.Max(2, DicomUtilities.FloorLog2(this.maxValue + 1));
        this.limit = 2 * (this.bpp + Math.Max(8, this.bpp));
        this.golombLimit = this.limit - this.qbpp - 1;
        this.ComputeDefaultThresholds();
        int initialSum = Math.Max(2, (this.range + 32) / 64);
        for (int index = 0; index < 365; index++)
            this.contexts[index] = new ContextState(initialSum);
        RunContextState runContext = new RunContextState(initialSum);
        RunContextState equalRunContext = new RunContextState(initialSum);
        // Rounds up, so a partial block at the bottom is still decoded: Height 5 with
        // MaxVerticalSampling 2 gives 3 block rows.
        int blockRows = (Height - 1) / MaxVerticalSampling + 1;
        for (int blockRow = 0; blockRow < blockRows; blockRow++)
        {
            for (int component = 0; component < ComponentCount; component++)
            {
                int lines = VerticalSampling[component];
                int componentWidth = this.Width * HorizontalSampling[component] / MaxHorizontalSampling;
                for (int line = 0; line < lines; line++)
                {
                    // runIndex is swapped in and out per component, so each line continues its own
                    // component's run state.
                    this.runIndex = runIndexes[component];
                    ushort[] previous = previousLines[component];
                    uint position = 1;
                    current[0] = previous[1];
                    previous[componentWidth + 1] = previous[componentWidth];
                    while (position <= componentWidth)
                    {
                        int ra = current[position - 1];
                        int rc = previous[position - 1];
                        int rb = previous[position];
                        int d1 = previous[position + 1] - rb;
                        int d2 = rb - rc;
                        int d3 = rc - ra;
                        bool negative;
                        int contextIndex = GetContext(d1, d2, d3, out negative);
                        // Run mode: each 1 bit fills a segment of 1 << RunBits[runIndex] samples
                        // with ra, cut short at the line end, and only a full segment raises
                        // runIndex. Reaching the line end finishes the run with no interruption
                        // sample, matching the end-of-line form of WriteRunLength.
                        if (contextIndex == 364)
                        {
                            bool lineComplete = false;
                            while (ReadBits(1) == 1)
                            {
                                uint runSize = 1u << RunBits[this.runIndex];
                                uint count = (uint)Math.Min(runSize, componentWidth - position + 1L);
                                for (int index = 0; index < count; index++)
                                {
                                    current[position++] = (ushort)ra;
                                }
                                if (runSize == count && this.runIndex < 31)
                                {
                                    this.runIndex++;
                                }
                                if (position > componentWidth)
                                {
                                    lineComplete = true;
                                    break;
                                }
                            }
                            // continue returns to the outer loop test, which exits because
                            // position is now past the line.
                            if (lineComplete)
                                continue;
                            // After the 0 bit, the remainder is read in RunBits[runIndex] bits and
                            // capped at componentWidth - position. This leaves the interruption
                            // sample's slot inside the line.
                            uint remainder = ReadBits(RunBits[this.runIndex]);
                            remainder = (uint)Math.Min(remainder, componentWidth - position);
                            for (int index = 0; index < remainder; index++)
                            {
                                current[position++] = (ushort)ra;
                            }
                            rb = previous[position];
                            int interruptionType;
                            int prediction;
                            int runSum;
                            RunContextState context;
                            // Type, prediction and context are chosen from the neighbour above the
                            // interruption sample, exactly as the encoder chose them.
                            if (Math.Abs(ra - rb) <= this.near)
                            {
                                interruptionType = 1;
                                prediction = ra;
                                runSum = equalRunContext.AbsoluteSum + (equalRunContext.OccurrenceCount >> 1);
                                context = equalRunContext;
                            }
                            else
                            {
                                interruptionType = 0;
                                prediction = rb;
                                runSum = runContext.AbsoluteSum;
                                context = runContext;
                            }
                            int k = context.ComputeRunGolombParameter(runSum);
                            uint value = this.DecodeGolombValue(k, this.limit - RunBits[this.runIndex] - this.qbpp - 2);
                            // Adding the type back undoes the encoder's subtraction, and the code
                            // is then split by parity. With k 0 and negatives below half the
                            // occurrences, even codes are negative (4 gives -2) and odd codes
                            // positive (3 gives 2). Otherwise even codes are positive and odd
                            // codes negative (3 gives -2).
                            uint mapped = (uint)(value + interruptionType);
                            int error;
                            if (mapped == 0)
                            {
                                error = 0;
                            }
                            else if (k == 0)
                            {
                                if (2 * context.NegativeCount < context.OccurrenceCount)
                                {
                                    if (mapped % 2 == 0)
                                    {
                                        error = -(int)(mapped >> 1);
                                    }
                                    else
                                    {
                                        error = (int)((mapped + 1) >> 1);
                                    }
                                }
                                else
                                {
                                    if (mapped % 2 == 0)
                                    {
                                        error = (int)(mapped >> 1);
                                    }
                                    else
                                    {
                                        error = -(int)((mapped + 1) >> 1);
                                    }
                                }
                            }
                            else
                            {
                                if (mapped % 2 == 0)
                                {
                                    error = (int)(mapped >> 1);
                                }
                                else
                                {
                                    error = -(int)((mapped + 1) >> 1);
                                }
                            }
                            // unsignedError keeps the folded value for the statistics update. The
                            // sign is restored only for type 0 when ra > rb.
                            int unsignedError = error;
                            if (interruptionType == 0 && ra > rb)
                            {
                                error = -error;
                            }
                            // With near 0 and range 256, prediction 250 and error 10 give (260 +
                            // 256) % 256 = 4, the wrap the encoder's modulo reduction produced for
                            // a sample of 4. The range checks and clamp that follow keep
                            // near-lossless results in 0..maxValue.
                            int reconstructed = (prediction + error * this.quantStep + modulus) % modulus;
                            if (reconstructed < -this.near)
                            {
                                reconstructed += modulus;
                            }
                            else if (reconstructed > this.maxValue + this.near)
                            {
                                reconstructed -= modulus;
                            }
                            if (reconstructed < 0)
                                reconstructed = 0;
                            else if (reconstructed > this.maxValue)
                                reconstructed = this.maxValue;
                            current[position++] = (ushort)reconstructed;
                            context.UpdateRunStatistics(unsignedError, value, interruptionType, this.resetThreshold);
                            // runIndex drops after each interrupted run, mirroring WriteRunLength.
                            if (this.runIndex > 0) this.runIndex--;
                        }
                        else
                        {
                            // Prediction and bias correction are the same as in EncodeComponent,
                            // so both sides reach the same prediction before the error is read.
                            ContextState context = this.contexts[contextIndex];
                            int prediction;
                            if (rc >= Math.Max(ra, rb))
                            {
                                prediction = Math.Min(ra, rb);
                            }
                            else if (rc <= Math.Min(ra, rb))
                            {
                                prediction = Math.Max(ra, rb);
                            }
                            else
                            {
                                prediction = ra + rb - rc;
                            }
                            if (negative)
                            {
                                prediction -= context.Bias;
                            }
                            else
                            {
                                prediction += context.Bias;
                            }
                            if (prediction > this.maxValue)
                            {
                                prediction = this.maxValue;
                            }
                            else if (prediction < 0)
                            {
                                prediction = 0;
                            }
                            int k = context.ComputeGolombParameter();
                            int mapped = (int)this.DecodeGolombValue(k, this.golombLimit);
                            int error;
                            // Parity undoes the encoder's mapping: even codes are non-negative (6
                            // gives 3) and odd codes negative (5 gives -3). The mirrored form
                            // applies under the same near, k and ErrorSum test used when encoding.
                            if (this.near == 0 && k == 0 && 2 * context.ErrorSum <= -context.OccurrenceCount)
                            {
                                if ((mapped & 1) > 0)
                                {
                                    error = (mapped - 1) / 2;
                                }
                                else
                                {
                                    error = -mapped / 2 - 1;
                                }
                            }
                            else if ((mapped & 1) == 0)
                            {
                                error = mapped / 2;
                            }
                            else
                            {
                                error = -(mapped + 1) / 2;
                            }
                            // Statistics take the quantized error before it is scaled by quantStep
                            // and given its sign, as the encoder's update does.
                            context.UpdateStatistics(error, this.quantStep, this.resetThreshold);
                            error *= this.near * 2 + 1;
                            if (negative)
                            {
                                error = -error;
                            }
                            int reconstructed = (prediction + error + modulus) % modulus;
                            if (reconstructed < -this.near)
                            {
                                reconstructed += modulus;
                            }
                            else if (reconstructed > this.maxValue + this.near)
                            {
                                reconstructed -= modulus;
                            }
                            if (reconstructed < 0)
                                reconstructed = 0;
                            else if (reconstructed > this.maxValue)
                                reconstructed = this.maxValue;
                            current[position++] = (ushort)reconstructed;
                        }
                    }

                    // Each decoded sample is repeated horizontalFactor times across the row. With
                    // MaxHorizontalSampling 2 and HorizontalSampling 1 the factor is 2, so output
                    // columns 0 and 1 both read current[1].
                    int horizontalFactor = MaxHorizontalSampling / HorizontalSampling[component];
                    {
                        int verticalFactor = MaxVerticalSampling / VerticalSampling[component];
                        for (int repeat = 0; repeat < verticalFactor; repeat++)
                        {
                            for (position = 0; position < this.Width; position++)
                            {
                                // The image row is blockRow * MaxVerticalSampling + line *
                                // verticalFactor + repeat. A full-resolution component has
                                // verticalFactor 1 and so writes row blockRow *
                                // MaxVerticalSampling + line.
                                output[((blockRow * MaxVerticalSampling + line * verticalFactor + repeat) * this.Width + position) * ComponentCount + component] = current[position / horizontalFactor + 1];
                            }
                        }
                    }
                    // The finished line becomes this component's previous line, and its old
                    // previous buffer is reused as scratch for the next decode.
                    previousLines[component] = current;
                    current = previous;
                    runIndexes[component] = this.runIndex;
                }
            }
        }
        // In C#'s default unchecked context the byte cast keeps each sample's low eight bits.
        if (bytes != null)
            Array.Copy(Array.ConvertAll(output, value => (byte)value), 0, bytes, 0, bytes.Length);
    }

    /// <summary> 
    /// Decodes a sample-interleaved scan, where all components of a pixel are coded together.
    /// </summary>
    protected void DecodeSampleInterleaved(byte[] bytes, ushort[] shorts)
    {
        // Decodes a scan in which all components of a pixel follow one another. Run mode starts
        // only when every component's gradients select the run context. A run then copies whole
        // pixels from the left, and its interruption pixel codes each component in turn with the
        // single runContext.
        ushort[] output = null;
        if (shorts != null)
            output = shorts;
        else if (bytes != null)
            output = new ushort[bytes.Length];
        int components = ComponentCount;
        // Sample c of pixel p sits at p * components + c, with pixels 0 and Width + 1 serving as
        // pads.
        ushort[] previous = new ushort[(this.Width + 2) * components];
        ushort[] current = new ushort[(this.Width + 2) * components];
        if (this.maxValue == 0)
            this.maxValue = (1 << SamplePrecision) - 1;
        this.near = SpectralStart;
        this.quantStep = 2 * this.near + 1;
        this.range = (this.maxValue + 2 * this.near) / this.quantStep + 1;
        int modulus = this.range * this.quantStep;
        this.qbpp = DicomUtilities.FloorLog2(this.range - 1) + 1;
        this.bpp = Math.Max(2, DicomUtilities.FloorLog2(this.maxValue + 1));
        this.limit = 2 * (this.bpp + Math.Max(8, this.bpp));
        this.golombLimit = this.limit - this.qbpp - 1;
        this.ComputeDefaultThresholds();
        int initialSum = Math.Max(2, (this.range + 32) / 64);
        for (int index = 0; index < 365; index++)
            this.contexts[index] = new ContextState(initialSum);
        RunContextState runContext = new RunContextState(initialSum);
        this.runIndex = 0;
        int height = Height;
        int width = this.Width;
        int[] contextIndexes = new int[components];
        bool[] negatives = new bool[components];
        for (uint row = 0; row < height; row++)
        {
            uint position = 1;
            for (int component = 0; component < components; component++)
            {
                // The same edge rule as the single-component coders, applied to each component.
                current[component] = previous[components + component];
                previous[(this.Width + 1) * components + component] = previous[this.Width * components + component];
            }
            while (position <= width)
            {
                // If any component has a non-zero gradient, the whole pixel is coded in regular
                // mode. A component whose own index is 364 then uses contexts[364].
                bool allRun = true;
                for (int component = 0; component < components; component++)
                {
                    int ra = current[position * components + component - components];
                    int rc = previous[position * components + component - components];
                    int rb = previous[position * components + component];
                    int d1 = previous[position * components + component + components] - rb;
                    int d2 = rb - rc;
                    int d3 = rc - ra;
                    bool negative;
                    contextIndexes[component] = GetContext(d1, d2, d3, out negative);
                    negatives[component] = negative;
                    if (contextIndexes[component] != 364)
                        allRun = false;
                }
                if (allRun)
                {
                    bool lineComplete = false;
                    while (ReadBits(1) == 1)
                    {
                        uint runSize = 1u << RunBits[this.runIndex];
                        uint count = (uint)Math.Min(runSize, width - position + 1L);
                        // Copying one sample at a time from one pixel back repeats the left pixel
                        // across the whole segment.
                        for (int index = 0; index < count * components; index++)
                        {
                            current[position * components + index] = current[position * components + index - components];
                        }
                        position += count;
                        if (runSize == count && this.runIndex < 31)
                        {
                            this.runIndex++;
                        }
                        if (position > this.Width)
                        {
                            lineComplete = true;
                            break;
                        }
                    }
                    if (lineComplete)
                        continue;
                    uint remainder = ReadBits(RunBits[this.runIndex]);
                    remainder = (uint)Math.Min(remainder, width - position);
                    for (int index = 0; index < remainder * components; index++)
                        current[position * components + index] = current[(position - 1) * components + index];
                    position += remainder;

                    // The interruption pixel always uses runContext with type 0 and rb as the
                    // prediction, flipping the error sign when ra > rb. There is no
                    // equal-neighbour case here.
                    for (int component = 0; component < components; component++)
                    {
                        int ra = current[position * components + component - components];
                        int rb = previous[position * components + component];
                        int prediction = rb;
                        int runSum = runContext.AbsoluteSum;
                        RunContextState context = runContext;
                        int k = context.ComputeRunGolombParameter(runSum);
                        uint value = this.DecodeGolombValue(k, this.limit - RunBits[this.runIndex] - this.qbpp - 2);
                        uint mapped = value;
                        int error;
                        if (mapped == 0)
                        {
                            error = 0;
                        }
                        else if (k == 0)
                        {
                            if (2 * context.NegativeCount < context.OccurrenceCount)
                            {
                                if (mapped % 2 == 0)
                                {
                                    error = -(int)(mapped >> 1);
                                }
                                else
                                {
                                    error = (int)((mapped + 1) >> 1);
                                }
                            }
                            else
                            {
                                if (mapped % 2 == 0)
                                {
                                    error = (int)(mapped >> 1);
                                }
                                else
                                {
                                    error = -(int)((mapped + 1) >> 1);
                                }
                            }
                        }
                        else
                        {
                            if (mapped % 2 == 0)
                            {
                                error = (int)(mapped >> 1);
                            }
                            else
                            {
                                error = -(int)((mapped + 1) >> 1);
                            }
                        }
                        int unsignedError = error;
                        if (ra > rb)
                        {
                            error = -error;
                        }
                        int reconstructed = (prediction + error * this.quantStep + modulus) % modulus;
                        if (reconstructed < -this.near)
                        {
                            reconstructed += modulus;
                        }
                        else if (reconstructed > this.maxValue + this.near)
                        {
                            reconstructed -= modulus;
                        }
                        if (reconstructed < 0)
                            reconstructed = 0;
                        else if (reconstructed > this.maxValue)
                            reconstructed = this.maxValue;
                        current[position * components + component] = (ushort)reconstructed;
                        // The type passed is 0, matching the single run context used in this mode.
                        context.UpdateRunStatistics(unsignedError, value, 0, this.resetThreshold);
                    }
                    // runIndex drops once per interruption pixel, not once per component.
                    position++;
                    if (this.runIndex > 0)
                        this.runIndex--;
                }
                else
                {
                    for (int component = 0; component < components; component++)
                    {
                        int ra = current[position * components + component - components];
                        int rc = previous[position * components + component - components];
                        int rb = previous[position * components + component];
                        ContextState context = this.contexts[contextIndexes[component]];
                        int prediction;
                        if (rc >= Math.Max(ra, rb))
                        {
                            prediction = Math.Min(ra, rb);
                        }
                        else if (rc <= Math.Min(ra, rb))
                        {
                            prediction = Math.Max(ra, rb);
                        }
                        else
                        {
                            prediction = ra + rb - rc;
                        }
                        if (negatives[component])
                        {
                            prediction -= context.Bias;
                        }
                        else
                        {
                            prediction += context.Bias;
                        }
                        if (prediction > this.maxValue)
                        {
                            prediction = this.maxValue;
                        }
                        else if (prediction < 0)
                        {
                            prediction = 0;
                        }
                        int k = context.ComputeGolombParameter();

                        int mapped = (int)this.DecodeGolombValue(k, this.golombLimit);
                        int error;
                        if (this.near == 0 && k == 0 && 2 * context.ErrorSum <= -context.OccurrenceCount)
                        {
                            if ((mapped & 1) > 0)
                            {
                                error = (mapped - 1) / 2;
                            }
                            else
                            {
                                error = -mapped / 2 - 1;
                            }
                        }
                        else if ((mapped & 1) == 0)
                        {
                            error = mapped / 2;
                        }
                        else
                        {
                            error = -(mapped + 1) / 2;
                        }

                        context.UpdateStatistics(error, this.quantStep, this.resetThreshold);
                        error *= this.near * 2 + 1;
                        if (negatives[component])
                        {
                            error = -error;
                        }

                        int reconstructed = (prediction + error + modulus) % modulus;
                        if (reconstructed < -this.near)
                        {
                            reconstructed += modulus;
                        }
                        else if (reconstructed > this.maxValue + this.near)
                        {
                            reconstructed -= modulus;
                        }
                        if (reconstructed < 0)
                            reconstructed = 0;
                        else if (reconstructed > this.maxValue)
                            reconstructed = this.maxValue;
                        current[position * components + component] = (ushort)reconstructed;
                    }
                    position++;
                }
            }
            // Copies the row without its left pad pixel, which occupies the first components
            // slots.
            Array.Copy(current, components, output, row * this.Width * components, this.Width * components);
            ushort[] swap = previous;
            previous = current;
            current = swap;
        }
        if (bytes != null)
            Array.Copy(Array.ConvertAll(output, value => (byte)value), 0, bytes, 0, bytes.Length);
    }

    /// <summary> 
    /// Decodes a single-component near-lossless scan.
    /// </summary>
    protected void DecodeNearLossless(byte[] bytes, ushort[] shorts)
    {
        // Decodes one non-interleaved component with a non-zero near. It follows the same
        // per-sample steps as the line-interleaved decoder without subsampling and writes each row
        // from current[1..Width] to output at row * Width.
        ushort[] output = null;
        if (shorts != null)
            output = shorts;
        else if (bytes != null)
            output = new ushort[bytes.Length];
        ushort[] previous = new ushort[this.Width + 2];
        ushort[] current = new ushort[this.Width + 2];
        if (this.maxValue == 0)
            this.maxValue = (1 << SamplePrecision) - 1;
        this.near = SpectralStart;
        this.quantStep = 2 * this.near + 1;
        this.range = (this.maxValue + 2 * this.near) / this.quantStep + 1;
        int modulus = this.range * this.quantStep;
        this.qbpp = DicomUtilities.FloorLog2(this.range - 1) + 1;
        this.bpp = Math.Max(2, DicomUtilities.FloorLog2(this.maxValue + 1));
        this.limit = 2 * (this.bpp + Math.Max(8, this.bpp));
        this.golombLimit = this.limit - this.qbpp - 1;
        this.ComputeDefaultThresholds();
        int initialSum = Math.Max(2, (this.range + 32) / 64);
        for (int index = 0; index < 365; index++)
            this.contexts[index] = new ContextState(initialSum);
        RunContextState runContext = new RunContextState(initialSum);
        RunContextState equalRunContext = new RunContextState(initialSum);
        this.runIndex = 0;
        int height = Height;
        int width = this.Width;
        for (uint row = 0; row < height; row++)
        {
            uint position = 1;

            current[0] = previous[1];
            previous[this.Width + 1] = previous[this.Width];

            while (position <= width)
            {
                int ra = current[position - 1];
                int rc = previous[position - 1];
                int rb = previous[position];
                int d1 = previous[position + 1] - rb;
                int d2 = rb - rc;
                int d3 = rc - ra;
                bool negative;
                int contextIndex = GetContext(d1, d2, d3, out negative);
                if (contextIndex == 364)
                {
                    bool lineComplete = false;
                    while (ReadBits(1) == 1)
                    {
                        uint runSize = 1u << RunBits[this.runIndex];
                        uint count = (uint)Math.Min(runSize, width - position + 1L);
                        for (int index = 0; index < count; index++)
                        {
                            current[position++] = (ushort)ra;
                        }
                        if (runSize == count && this.runIndex < 31)
                        {
                            this.runIndex++;
                        }
                        if (position > this.Width)
                        {
                            lineComplete = true;
                            break;
                        }
                    }
                    if (lineComplete)
                        continue;
                    uint remainder = ReadBits(RunBits[this.runIndex]);
                    remainder = (uint)Math.Min(remainder, width - position);
                    for (int index = 0; index < remainder; index++)
                    {
                        current[position++] = (ushort)ra;
                    }
                    rb = previous[position];
                    int interruptionType;
                    int prediction;
                    int runSum;
                    RunContextState context;
                    // With near above 0, the equal-neighbour test accepts a difference of up to
                    // near.
                    if (Math.Abs(ra - rb) <= this.near)
                    {
                        interruptionType = 1;
                        prediction = ra;
                        runSum = equalRunContext.AbsoluteSum + (equalRunContext.OccurrenceCount >> 1);
                        context = equalRunContext;
                    }
                    else
                    {
                        interruptionType = 0;
                        prediction = rb;
                        runSum = runContext.AbsoluteSum;
                        context = runContext;
                    }
                    int k = context.ComputeRunGolombParameter(runSum);
                    uint value = this.DecodeGolombValue(k, this.limit - RunBits[this.runIndex] - this.qbpp - 2);
                    uint mapped = (uint)(value + interruptionType);
                    int error;
                    if (mapped == 0)
                    {
                        error = 0;
                    }
                    else if (k == 0)
                    {
                        if (2 * context.NegativeCount < context.OccurrenceCount)
                        {
                            if (mapped % 2 == 0)
                            {
                                error = -(int)(mapped >> 1);
                            }
                            else
                            {
                                error = (int)((mapped + 1) >> 1);
                            }
                        }
                        else
                        {
                            if (mapped % 2 == 0)
                            {
                                error = (int)(mapped >> 1);
                            }
                            else
                            {
                                error = -(int)((mapped + 1) >> 1);
                            }
                        }
                    }
                    else
                    {
                        if (mapped % 2 == 0)
                        {
                            error = (int)(mapped >> 1);
                        }
                        else
                        {
                            error = -(int)((mapped + 1) >> 1);
                        }
                    }
                    int unsignedError = error;
                    if (interruptionType == 0 && ra > rb)
                    {
                        error = -error;
                    }
                    // With near 2 and maxValue 255 (modulus 260), prediction 254 and error 1 give
                    // (254 + 5 + 260) % 260 = 259. That exceeds maxValue + near = 257, so
                    // subtracting 260 gives -1, which the clamp raises to 0.
                    int reconstructed = (prediction + error * this.quantStep + modulus) % modulus;
                    if (reconstructed < -this.near)
                    {
                        reconstructed += modulus;
                    }
                    else if (reconstructed > this.maxValue + this.near)
                    {
                        reconstructed -= modulus;
                    }
                    if (reconstructed < 0)
                        reconstructed = 0;
                    else if (reconstructed > this.maxValue)
                        reconstructed = this.maxValue;
                    current[position++] = (ushort)reconstructed;
                    context.UpdateRunStatistics(unsignedError, value, interruptionType, this.resetThreshold);
                    if (this.runIndex > 0) this.runIndex--;
                }
                else
                {
                    ContextState context = this.contexts[contextIndex];
                    int prediction;
                    if (rc >= Math.Max(ra, rb))
                    {
                        prediction = Math.Min(ra, rb);
                    }
                    else if (rc <= Math.Min(ra, rb))
                    {
                        prediction = Math.Max(ra, rb);
                    }
                    else
                    {
                        prediction = ra + rb - rc;
                    }
                    if (negative)
                    {
                        prediction -= context.Bias;
                    }
                    else
                    {
                        prediction += context.Bias;
                    }
                    if (prediction > this.maxValue)
                    {
                        prediction = this.maxValue;
                    }
                    else if (prediction < 0)
                    {
                        prediction = 0;
                    }
                    int k = context.ComputeGolombParameter();

                    int mapped = (int)this.DecodeGolombValue(k, this.golombLimit);
                    int error;
                    if (this.near == 0 && k == 0 && 2 * context.ErrorSum <= -context.OccurrenceCount)
                    {
                        if ((mapped & 1) > 0)
                        {
                            error = (mapped - 1) / 2;
                        }
                        else
                        {
                            error = -mapped / 2 - 1;
                        }
                    }
                    else if ((mapped & 1) == 0)
                    {
                        error = mapped / 2;
                    }
                    else
                    {
                        error = -(mapped + 1) / 2;
                    }

                    context.UpdateStatistics(error, this.quantStep, this.resetThreshold);
                    error *= this.near * 2 + 1;
                    if (negative)
                    {
                        error = -error;
                    }

                    int reconstructed = (prediction + error + modulus) % modulus;
                    if (reconstructed < -this.near)
                    {
                        reconstructed += modulus;
                    }
                    else if (reconstructed > this.maxValue + this.near)
                    {
                        reconstructed -= modulus;
                    }
                    if (reconstructed < 0)
                        reconstructed = 0;
                    else if (reconstructed > this.maxValue)
                        reconstructed = this.maxValue;
                    current[position++] = (ushort)reconstructed;
                }
            }
            // Copies the row into the output without its pad slots.
            Array.Copy(current, 1L, output, row * this.Width, this.Width);
            ushort[] swap = previous;
            previous = current;
            current = swap;
        }
        if (bytes != null)
            Array.Copy(Array.ConvertAll(output, value => (byte)value), 0, bytes, 0, bytes.Length);
    }

    /// <summary> 
    /// Decodes a single-component lossless scan.
    /// </summary>
    protected void DecodeLossless(byte[] bytes, ushort[] shorts)
    {
        // Decodes one non-interleaved component and builds contexts with QuantizeLosslessGradient.
        // With quantStep 1, the modulus equals maxValue + 1, and reconstruction uses the modulo
        // step alone, without the range checks and clamps of the near-lossless decoders.
        ushort[] output = null;
        if (shorts != null)
            output = shorts;
        else if (bytes != null)
            output = new ushort[bytes.Length];
        ushort[] previous = new ushort[this.Width + 2];
        ushort[] current = new ushort[this.Width + 2];
        if (this.maxValue == 0)
            this.maxValue = (1 << SamplePrecision) - 1;
        this.near = SpectralStart;
        this.quantStep = 1;
        this.range = this.maxValue + 1;
        int modulus = this.range * this.quantStep;
        this.qbpp = DicomUtilities.FloorLog2(this.range - 1) + 1;
        this.bpp = Math.Max(2, DicomUtilities.FloorLog2(this.maxValue + 1));
        this.limit = 2 * (this.bpp + Math.Max(8, this.bpp));
        this.golombLimit = this.limit - this.qbpp - 1;
        this.ComputeDefaultThresholds();
        int initialSum = Math.Max(2, (this.range + 32) / 64);
        for (int index = 0; index < 365; index++)
            this.contexts[index] = new ContextState(initialSum);
        RunContextState runContext = new RunContextState(initialSum);
        RunContextState equalRunContext = new RunContextState(initialSum);
        this.runIndex = 0;
        int height = Height;
        int width = this.Width;
        for (uint row = 0; row < height; row++)
        {
            uint position = 1;

            current[0] = previous[1];
            previous[this.Width + 1] = previous[this.Width];

            while (position <= width)
            {
                int ra = current[position - 1];
                int rc = previous[position - 1];
                int rb = previous[position];
                int d1 = previous[position + 1] - rb;
                int d2 = rb - rc;
                int d3 = rc - ra;
                bool negative;
                int contextIndex = GetLosslessContext(d1, d2, d3, out negative);
                if (contextIndex == 364)
                {
                    bool lineComplete = false;
                    while (ReadBits(1) == 1)
                    {
                        uint runSize = 1u << RunBits[this.runIndex];
                        uint count = (uint)Math.Min(runSize, width - position + 1L);
                        for (int index = 0; index < count; index++)
                        {
                            current[position++] = (ushort)ra;
                        }
                        if (runSize == count && this.runIndex < 31)
                        {
                            this.runIndex++;
                        }
                        if (position > this.Width)
                        {
                            lineComplete = true;
                            break;
                        }
                    }
                    if (lineComplete)
                        continue;
                    uint remainder = ReadBits(RunBits[this.runIndex]);
                    remainder = (uint)Math.Min(remainder, width - position);
                    for (int index = 0; index < remainder; index++)
                    {
                        current[position++] = (ushort)ra;
                    }
                    rb = previous[position];
                    int interruptionType;
                    int prediction;
                    int runSum;
                    RunContextState context;
                    // When reached from ReadEndOfData, near is 0 here, so type 1 requires ra to
                    // equal rb exactly.
                    if (Math.Abs(ra - rb) <= this.near)
                    {
                        interruptionType = 1;
                        prediction = ra;
                        runSum = equalRunContext.AbsoluteSum + (equalRunContext.OccurrenceCount >> 1);
                        context = equalRunContext;
                    }
                    else
                    {
                        interruptionType = 0;
                        prediction = rb;
                        runSum = runContext.AbsoluteSum;
                        context = runContext;
                    }
                    int k = context.ComputeRunGolombParameter(runSum);
                    uint value = this.DecodeGolombValue(k, this.limit - RunBits[this.runIndex] - this.qbpp - 2);
                    uint mapped = (uint)(value + interruptionType);
                    int error;
                    if (mapped == 0)
                    {
                        error = 0;
                    }
                    else if (k == 0)
                    {
                        if (2 * context.NegativeCount < context.OccurrenceCount)
                        {
                            if (mapped % 2 == 0)
                            {
                                error = -(int)(mapped >> 1);
                            }
                            else
                            {
                                error = (int)((mapped + 1) >> 1);
                            }
                        }
                        else
                        {
                            if (mapped % 2 == 0)
                            {
                                error = (int)(mapped >> 1);
                            }
                            else
                            {
                                error = -(int)((mapped + 1) >> 1);
                            }
                        }
                    }
                    else
                    {
                        if (mapped % 2 == 0)
                        {
                            error = (int)(mapped >> 1);
                        }
                        else
                        {
                            error = -(int)((mapped + 1) >> 1);
                        }
                    }
                    int unsignedError = error;
                    if (interruptionType == 0 && ra > rb)
                    {
                        error = -error;
                    }
                    int reconstructed = (prediction + error * this.quantStep + modulus) % modulus;
                    current[position++] = (ushort)reconstructed;
                    context.UpdateRunStatistics(unsignedError, value, interruptionType, this.resetThreshold);
                    if (this.runIndex > 0) this.runIndex--;
                }
                else
                {
                    ContextState context = this.contexts[contextIndex];
                    int prediction;
                    if (rc >= Math.Max(ra, rb))
                    {
                        prediction = Math.Min(ra, rb);
                    }
                    else if (rc <= Math.Min(ra, rb))
                    {
                        prediction = Math.Max(ra, rb);
                    }
                    else
                    {
                        prediction = ra + rb - rc;
                    }
                    if (negative)
                    {
                        prediction -= context.Bias;
                    }
                    else
                    {
                        prediction += context.Bias;
                    }
                    if (prediction > this.maxValue)
                    {
                        prediction = this.maxValue;
                    }
                    else if (prediction < 0)
                    {
                        prediction = 0;
                    }
                    int k = context.ComputeGolombParameter();

                    int mapped = (int)this.DecodeGolombValue(k, this.golombLimit);
                    int error;
                    if (k == 0 && 2 * context.ErrorSum <= -context.OccurrenceCount)
                    {
                        if ((mapped & 1) > 0)
                        {
                            error = (mapped - 1) / 2;
                        }
                        else
                        {
                            error = -mapped / 2 - 1;
                        }
                    }
                    else if ((mapped & 1) == 0)
                    {
                        error = mapped / 2;
                    }
                    else
                    {
                        error = -(mapped + 1) / 2;
                    }

                    context.UpdateStatistics(error, this.quantStep, this.resetThreshold);
                    if (negative)
                    {
                        error = -error;
                    }

                    int reconstructed = (prediction + error + modulus) % modulus;
                    current[position++] = (ushort)reconstructed;
                }
            }
            Array.Copy(current, 1L, output, row * this.Width, this.Width);
            ushort[] swap = previous;
            previous = current;
            current = swap;
        }
        if (bytes != null)
            Array.Copy(Array.ConvertAll(output, value => (byte)value), 0, bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Fills any threshold still at 0 with a default scaled to maxValue and near. Each default is
    /// clamped to at least the previous threshold, or near + 1 for the first. For maxValue 255 with
    /// near 0, factor (255 + 128) / 256 = 1 gives 3, 7, 21. For maxValue 4095, factor 16 gives 18,
    /// 67, 276.
    /// </summary>
    private void ComputeDefaultThresholds()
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
            // Below 128 the base values shrink by the factor 256 / (maxValue + 1) but stay at
            // least 2, 3 and 4. maxValue 127 gives factor 2 and, with near 0, thresholds 2, 3, 10.
            int factor = 256 / (this.maxValue + 1);
            if (this.threshold1 == 0)
                this.threshold1 = (ushort)this.ClampThreshold(Math.Max(2, (3) / factor + 3 * this.near), this.near + 1);
            if (this.threshold2 == 0)
                this.threshold2 = (ushort)this.ClampThreshold(Math.Max(3, (7) / factor + 5 * this.near), this.threshold1);
            if (this.threshold3 == 0)
                this.threshold3 = (ushort)this.ClampThreshold(Math.Max(4, (21) / factor + 7 * this.near), this.threshold2);
        }
    }

    /// <summary>
    /// A value above maxValue or below minimum is replaced by minimum, not by the nearer bound.
    /// With maxValue 100 and minimum 4, the value 150 becomes 4.
    /// </summary>
    private int ClampThreshold(int value, int minimum)
    {
        if (value > this.maxValue || value < minimum)
        {
            return minimum;
        }
        return value;
    }

    /// <summary> Quantizes three local gradients into a context index, taking the near value into account.
    /// </summary>
    private int GetContext(int d1, int d2, int d3, out bool negative)
    {
        // Each gradient is quantized to -4..4, and the triple is packed in base 9 around 364,
        // giving 0..728. Because 81 exceeds 9 * 4 + 4, the first non-zero gradient decides the
        // sign. Negative triples keep their index and positive ones fold to 728 - index, so a
        // triple and its negation share one of 365 contexts. Example: (1, 0, 0) packs to 445 and
        // returns 283, and (-1, 0, 0) returns 283 with negative set. All zeros give 364, the run
        // context.
        int q1 = QuantizeGradient(d1);
        int q2 = QuantizeGradient(d2);
        int q3 = QuantizeGradient(d3);
        int index = q1 * 81 + q2 * 9 + q3 + 364;
        if ((negative = index < 364))
        {
            return index;
        }
        else
        {
            return 728 - index;
        }
    }

    /// <summary> 
    /// Quantizes three local gradients into a context index for lossless coding.
    /// </summary>
    private int GetLosslessContext(int d1, int d2, int d3, out bool negative)
    {
        // Same packing as GetContext, using the quantizer that ignores near.
        int q1 = QuantizeLosslessGradient(d1);
        int q2 = QuantizeLosslessGradient(d2);
        int q3 = QuantizeLosslessGradient(d3);
        int index = q1 * 81 + q2 * 9 + q3 + 364;
        if ((negative = index < 364))
        {
            return index;
        }
        else
        {
            return 728 - index;
        }
    }

    /// <summary>
    /// Maps a gradient to -4..4 with thresholds that mirror around zero; anything within near of
    /// zero maps to 0. With thresholds 3, 7, 21 and near 0: 5 gives 2, -21 gives -4 and 2 gives 1.
    /// </summary>
    private int QuantizeGradient(int gradient)
    {
        if (gradient <= -this.threshold3)
        {
            return -4;
        }
        if (gradient <= -this.threshold2)
        {
            return -3;
        }
        if (gradient <= -this.threshold1)
        {
            return -2;
        }
        if (gradient < -this.near)
        {
            return -1;
        }
        if (gradient <= this.near)
        {
            return 0;
        }
        if (gradient < this.threshold1)
        {
            return 1;
        }
        if (gradient < this.threshold2)
        {
            return 2;
        }
        if (gradient < this.threshold3)
        {
            return 3;
        }
        return 4;
    }

    private int QuantizeLosslessGradient(int gradient)
    {
        // For near 0 this returns the same results as QuantizeGradient; for example, -3 with
        // threshold1 at 3 gives -2 in both.
        if (gradient == 0)
        {
            return 0;
        }
        if (gradient < 0)
        {
            if (gradient > -this.threshold1)
            {
                return -1;
            }
            if (gradient > -this.threshold2)
            {
                return -2;
            }
            if (gradient > -this.threshold3)
            {
                return -3;
            }
            return -4;
        }
        else
        {
            if (gradient < this.threshold1)
            {
                return 1;
            }
            if (gradient < this.threshold2)
            {
                return 2;
            }
            if (gradient < this.threshold3)
            {
                return 3;
            }
            return 4;
        }
    }

    private int CountLeadingZeros(uint value)
    {
        // The OR cascade copies the highest set bit into every lower position. The
        // shift-and-subtract chain then multiplies by a fixed constant modulo 2^32, and the top
        // six bits of the product index LeadingZeroTable. DecodeGolombValue uses the result as the
        // count of leading zero bits in BitBuffer.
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
    /// Decodes a limited-length Golomb code from the bit buffer.
    /// </summary>
    private uint DecodeGolombValue(int k, int prefixLimit)
    {
        // Counts the zero prefix in steps of at most 24 bits. A count under 24 is consumed
        // together with its terminating 1. Otherwise 24 zeros are dropped and counting resumes,
        // and beyond 48 the rest are read one bit at a time. A prefix below prefixLimit yields
        // (prefix << k) plus k more bits; anything else is an escape whose value is the next qbpp
        // bits plus 1. Example: k 2 and bits 001 10 give (2 << 2) + 2 = 10.
        int prefix = this.CountLeadingZeros(BitBuffer);
        if (prefix < 24)
        {
            this.FillBitBuffer2(prefix + 1);
        }
        else
        {
            this.FillBitBuffer2(24);
            prefix = 24 + this.CountLeadingZeros(BitBuffer);
            if (prefix < 48)
            {
                // prefix - 23 equals the zeros counted after the first 24 plus the terminating 1.
                this.FillBitBuffer2(prefix - 23);
            }
            else
            {
                this.FillBitBuffer2(24);
                prefix = 48;
                while (this.ReadBits(1) == 0)
                    prefix++;
            }
        }
        if (prefix < prefixLimit)
        {
            return (uint)((prefix << k) + this.ReadBits(k));
        }
        else
        {
            return this.ReadBits(this.qbpp) + 1;
        }
    }
    static JpegLSCodec()
    {
        // Run segments grow as 1 << RunBits[i]: four segments of 1, four of 2, four of 4 and four
        // of 8, then 16, 16, 32, 32 and so on up to 32768.
        RunBits = new int[] { 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3, 4, 4, 5, 5, 6, 6, 7, 7, 8, 9, 10, 11, 12, 13, 14, 15 };
        InvalidEntry = 99;
        LeadingZeroTable = new int[]{
			32,	31,	InvalidEntry,	16, InvalidEntry,	30,	3,	InvalidEntry,	15,	InvalidEntry,	InvalidEntry,	InvalidEntry,	29,	10,	2,	InvalidEntry,
			InvalidEntry, InvalidEntry,	12,	14,	21,	InvalidEntry,	19,	InvalidEntry,	InvalidEntry,	28,	InvalidEntry,	25,	InvalidEntry,	9,	1,	InvalidEntry,
			17,	InvalidEntry,	4,	InvalidEntry,	InvalidEntry,	InvalidEntry,	11,	InvalidEntry,	13,	22,	20,	InvalidEntry,	26,	InvalidEntry,	InvalidEntry,	18,
			5,	InvalidEntry,	InvalidEntry,	23,	InvalidEntry,	27,	InvalidEntry,	6,	 InvalidEntry, 24,	7,	InvalidEntry,	8, InvalidEntry,	0,	InvalidEntry
		};
    }


    /// <summary>
    /// Adaptive statistics for one context. OccurrenceCount counts the samples seen, AbsoluteSum
    /// holds error magnitudes that set the Golomb parameter, and ErrorSum together with Bias tracks
    /// the signed drift that the predictors correct.
    /// </summary>
    private class ContextState
    {
        public int OccurrenceCount;
        public int AbsoluteSum;
        public int ErrorSum;
        public int Bias;

        public ContextState(int initialSum)
        {
            this.AbsoluteSum = initialSum;
            this.OccurrenceCount = 1;
        }

        /// <summary>
        /// ErrorSum accumulates errors scaled back by quantStep, and AbsoluteSum adds their
        /// quantized magnitudes. When OccurrenceCount reaches resetThreshold, all three are halved
        /// before this sample is counted. Bias then moves one step toward the drift, within
        /// MinBias..MaxBias, and ErrorSum is pulled back into -OccurrenceCount + 1..0.
        /// </summary>
        internal void UpdateStatistics(int error, int quantStep, int resetThreshold)
        {
            this.ErrorSum += error * quantStep;
            this.AbsoluteSum += Math.Abs(error);
            if (this.OccurrenceCount == resetThreshold)
            {
                this.AbsoluteSum >>= 1;
                if (this.ErrorSum >= 0)
                {
                    this.ErrorSum >>= 1;
                }
                else
                {
                    // Halving a negative sum rounds toward minus infinity: -5 becomes -((1 + 5) >>
                    // 1) = -3, because the subtraction binds tighter than the shift.
                    this.ErrorSum = -(1 - this.ErrorSum >> 1);
                }
                this.OccurrenceCount >>= 1;
            }
            this.OccurrenceCount++;
            if (this.ErrorSum <= -this.OccurrenceCount)
            {
                this.ErrorSum += this.OccurrenceCount;
                if (this.Bias > MinBias)
                {
                    this.Bias--;
                }
                if (this.ErrorSum <= -this.OccurrenceCount)
                {
                    this.ErrorSum = -this.OccurrenceCount + 1;
                    return;
                }
            }
            else
            {
                if (this.ErrorSum > 0)
                {
                    this.ErrorSum -= this.OccurrenceCount;
                    if (this.Bias < MaxBias)
                    {
                        this.Bias++;
                    }
                    if (this.ErrorSum > 0)
                    {
                        this.ErrorSum = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Finds the smallest k with OccurrenceCount &lt;&lt; k &gt;= AbsoluteSum, comparing as
        /// unsigned. With 4 occurrences and a sum of 20 it returns 3, because 4, 8 and 16 fall
        /// short and 32 does not.
        /// </summary>
        public int ComputeGolombParameter()
        {
            int k = 0;
            for (k = 0; (uint)(this.OccurrenceCount << k) < this.AbsoluteSum; k++)
            {
            }
            return k;
        }
    }


    /// <summary>
    /// Statistics for run-interruption samples. It adds a count of negative errors, which both the
    /// encoder's map choice and the decoders' parity rule read.
    /// </summary>
    private class RunContextState : ContextState
    {
        public int NegativeCount;

        public RunContextState(int initialSum)
            : base(initialSum)
        {
        }

        /// <summary>
        /// AbsoluteSum grows by (mapped + 1 - type) &gt;&gt; 1, about the error magnitude: mapped 5
        /// with type 0 adds 3. The three counts halve together at resetThreshold, and unlike the
        /// regular state no bias is kept.
        /// </summary>
        internal void UpdateRunStatistics(int error, uint mapped, int interruptionType, int resetThreshold)
        {
            if (error < 0)
            {
                this.NegativeCount++;
            }
            this.AbsoluteSum += (int)(mapped + 1 - interruptionType >> 1);
            if (this.OccurrenceCount == resetThreshold)
            {
                this.AbsoluteSum >>= 1;
                this.OccurrenceCount >>= 1;
                this.NegativeCount >>= 1;
            }
            this.OccurrenceCount++;
        }

        /// <summary>
        /// The same search as ComputeGolombParameter, but against a sum supplied by the caller, so
        /// type-1 interruptions can add half the occurrence count.
        /// </summary>
        internal int ComputeRunGolombParameter(int sum)
        {
            int k = 0;
            for (k = 0; (uint)(this.OccurrenceCount << k) < sum; k++)
            {
            }
            return k;
        }
    }
}
#endregion
