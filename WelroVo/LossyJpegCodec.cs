using System;
using System.IO;
using WelroVo;

/// <summary>
/// Sequential DCT JPEG with Huffman coding: baseline (8-bit) and extended (8 or 12-bit) frames.
/// Decoding fills the byte or word array given to the constructor with interleaved samples, colour
/// data converted to RGB; encoding writes the standard quantisation tables scaled by a percentage
/// and Huffman tables built from the image's own statistics.
/// </summary>
internal class LossyJpegCodec : JpegCodec
{
    /// <summary>
    /// Natural (row-major) position of each coefficient in zigzag order.
    /// </summary>
    private static readonly int[] Natural = {
        0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5,
        12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21, 28,
        35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51,
        58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63 };

    /// <summary>
    /// ITU-T T.81 Annex K tables K.1 (luminance) and K.2 (chrominance), in natural order.
    /// </summary>
    private static readonly int[] LuminanceTable = {
        16, 11, 10, 16, 24, 40, 51, 61, 12, 12, 14, 19, 26, 58, 60, 55,
        14, 13, 16, 24, 40, 57, 69, 56, 14, 17, 22, 29, 51, 87, 80, 62,
        18, 22, 37, 56, 68, 109, 103, 77, 24, 35, 55, 64, 81, 104, 113, 92,
        49, 64, 78, 87, 103, 121, 120, 101, 72, 92, 95, 98, 112, 100, 103, 99 };

    private static readonly int[] ChrominanceTable = {
        17, 18, 24, 47, 99, 99, 99, 99, 18, 21, 26, 66, 99, 99, 99, 99,
        24, 26, 56, 99, 99, 99, 99, 99, 47, 66, 99, 99, 99, 99, 99, 99,
        99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99,
        99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99 };

    /// <summary>
    /// Orthonormal DCT basis: Basis[x * 8 + u] = C(u)/2 * cos((2x+1)u pi/16).
    /// </summary>
    private static readonly double[] Basis = new double[64];

    private readonly string photometricInterpretation;
    private short[][] planes;
    private int[] planeWidths;
    private bool[] decoded;

    /// <summary>
    /// Baseline output (SOF0); otherwise the extended process (SOF1) is written.
    /// </summary>
    internal bool Baseline;

    /// <summary>
    /// Only one component is coded, so only the luminance tables are written.
    /// </summary>
    internal bool SingleComponent;

    /// <summary>
    /// The basis is orthonormal, so the inverse transform is its transpose and shares this table.
    /// The DC entry is sqrt(0.5) / 2, about 0.3536.
    /// </summary>
    static LossyJpegCodec()
    {
        for (int x = 0; x < 8; x++)
        {
            for (int u = 0; u < 8; u++)
            {
                Basis[x * 8 + u] = (u == 0 ? Math.Sqrt(0.5) : 1d) / 2d * Math.Cos((2 * x + 1) * u * Math.PI / 16d);
            }
        }
    }

    public LossyJpegCodec(Stream input, Array output, string photometricInterpretation, ReadBehaviours behaviours)
        : base(input, output, behaviours)
    {
        this.photometricInterpretation = photometricInterpretation ?? "";
    }

    public LossyJpegCodec(Array input, Stream output, WriteBehaviours behaviours)
        : base(input, output, behaviours)
    {
        this.photometricInterpretation = "";
    }

    protected override JpegMarker[] SupportedMarkers()
    {
        return new JpegMarker[] { JpegMarker.StartOfFrameBaseline, JpegMarker.StartOfFrameExtended };
    }

    protected override void WriteSample(byte component)
    {
        throw new NotSupportedException();
    }

    #region Decoding

    /// <summary>
    /// Decodes one scan into the component planes; once every frame component has been decoded the
    /// planes are upsampled and written to the output array.
    /// </summary>
    protected override void ReadEndOfData()
    {
        // Planes are allocated on the first scan and kept, since one frame may be spread over
        // several non-interleaved scans that each fill some of its components.
        if (planes == null)
        {
            planes = new short[FrameComponentCount][];
            planeWidths = new int[FrameComponentCount];
            decoded = new bool[FrameComponentCount];
            // Ceiling division to whole MCUs. Width 100 with maximum horizontal sampling 2 gives
            // MCUs 16 wide and (100 + 15) / 16 = 7 of them, so a component sampled 1 gets a plane
            // 56 wide.
            int mcusX = (Width + 8 * MaxHorizontalSampling - 1) / (8 * MaxHorizontalSampling);
            int mcusY = (Height + 8 * MaxVerticalSampling - 1) / (8 * MaxVerticalSampling);
            for (int c = 0; c < FrameComponentCount; c++)
            {
                planeWidths[c] = mcusX * HorizontalSampling[c] * 8;
                planes[c] = new short[planeWidths[c] * mcusY * VerticalSampling[c] * 8];
            }
        }

        int[] scan = new int[ComponentCount];
        for (int i = 0; i < ComponentCount; i++)
        {
            // Scan components are matched to frame order by id; an id the frame lacks is malformed
            // data.
            scan[i] = Array.IndexOf(ComponentIds, ScanComponentIds[i]);
            if (scan[i] < 0)
                throw new InvalidDataException();
        }

        DecodeScan(scan);
        foreach (int c in scan)
            decoded[c] = true;
        // Output waits until every component has been decoded, so an incomplete set of scans
        // writes nothing.
        if (Array.TrueForAll(decoded, d => d))
            WriteOutput();
    }

    private void DecodeScan(int[] scan)
    {
        int[] predictors = new int[scan.Length];
        short[] coefficients = new short[64];
        int mcusX, mcusY;
        if (scan.Length == 1)
        {
            // A single-component scan holds one block per MCU, covering only the component's own
            // extent rather than the interleaved MCU grid.
            int c = scan[0];
            // Width 100, component sampling 1, maximum 2: (100 + 1) / 2 = 50 samples, so (50 + 7)
            // / 8 = 7 blocks across.
            mcusX = ((Width * HorizontalSampling[c] + MaxHorizontalSampling - 1) / MaxHorizontalSampling + 7) / 8;
            mcusY = ((Height * VerticalSampling[c] + MaxVerticalSampling - 1) / MaxVerticalSampling + 7) / 8;
        }
        else
        {
            mcusX = (Width + 8 * MaxHorizontalSampling - 1) / (8 * MaxHorizontalSampling);
            mcusY = (Height + 8 * MaxVerticalSampling - 1) / (8 * MaxVerticalSampling);
        }

        int total = mcusX * mcusY;
        for (int mcu = 0; mcu < total; mcu++)
        {
            if (RestartInterval != 0 && mcu > 0 && mcu % RestartInterval == 0)
            {
                // Restart markers cycle through RST0 to RST7. With an interval of 4, MCU 36
                // follows the ninth restart, and 9 % 8 = 1. DC predictors start from zero after
                // each restart.
                SkipSegment(mcu / RestartInterval % 8);
                Array.Clear(predictors, 0, predictors.Length);
            }

            int mx = mcu % mcusX;
            int my = mcu / mcusX;
            for (int i = 0; i < scan.Length; i++)
            {
                int c = scan[i];
                int h = scan.Length == 1 ? 1 : HorizontalSampling[c];
                int v = scan.Length == 1 ? 1 : VerticalSampling[c];
                HuffmanTable dcTable = AcTables[DcTableIds[i]];
                HuffmanTable acTable = DcTables[AcTableIds[i]];
                QuantizationTable quant = ScanComponents[QuantTableIds[c]];
                for (int by = 0; by < v; by++)
                {
                    for (int bx = 0; bx < h; bx++)
                    {
                        DecodeBlock(dcTable, acTable, ref predictors[i], coefficients);
                        // Offsets are in samples of the component's own plane, so a component
                        // sampled 2 across puts its two blocks at 16 * mx and 16 * mx + 8.
                        StoreBlock(coefficients, quant, c, (mx * h + bx) * 8, (my * v + by) * 8);
                    }
                }
            }
        }
    }

    private void DecodeBlock(HuffmanTable dcTable, HuffmanTable acTable, ref int predictor, short[] coefficients)
    {
        Array.Clear(coefficients, 0, 64);
        int size = DecodeHuffman(dcTable);
        // DC is coded as the difference from the previous block of the same scan component; the
        // running sum is the coefficient.
        predictor += Receive(size);
        coefficients[0] = (short)predictor;
        for (int k = 1; k < 64;)
        {
            int symbol = DecodeHuffman(acTable);
            int run = symbol >> 4;
            size = symbol & 15;
            if (size == 0)
            {
                // 0x00 ends the block; 0xF0 skips sixteen zeros.
                if (run != 15)
                    break;
                k += 16;
                continue;
            }

            k += run;
            if (k > 63)
                throw new InvalidDataException();
            coefficients[k++] = (short)Receive(size);
        }
    }

    /// <summary>
    /// Looks the next code up in the table's 16-bit window and returns its symbol.
    /// </summary>
    private int DecodeHuffman(HuffmanTable table)
    {
        // The next 16 bits index the table directly. A SymbolValues entry of 0 means no code
        // starts with these bits; any other value is the number of bits the code takes.
        int window = (int)(BitBuffer >> 16);
        int length = table.SymbolValues[window];
        if (length == 0)
            throw new InvalidDataException();
        int symbol = table.SymbolIndex[window];
        FillBitBuffer(length);
        return symbol;
    }

    /// <summary>
    /// Reads size bits and extends them to a signed value: with size 3, 0..3 mean -7..-4 and 4..7
    /// mean 4..7.
    /// </summary>
    private int Receive(int size)
    {
        if (size == 0)
            return 0;
        int value = (int)(BitBuffer >> (32 - size));
        FillBitBuffer(size);
        if (value < 1 << (size - 1))
            value -= (1 << size) - 1;
        return value;
    }

    private void StoreBlock(short[] coefficients, QuantizationTable quant, int component, int left, int top)
    {
        double[] block = new double[64];
        // Quantisation values are in zigzag order, like the coefficients; Natural moves each
        // product to its row-major place before the inverse transform.
        for (int k = 0; k < 64; k++)
            block[Natural[k]] = coefficients[k] * quant.Values[k];

        double[] pixels = Transform(block, false);
        // For 8-bit samples the range is 0..255 and the level shift 128; for 12-bit samples they
        // are 0..4095 and 2048.
        int maximum = (1 << SamplePrecision) - 1;
        int shift = 1 << (SamplePrecision - 1);
        short[] plane = planes[component];
        int width = planeWidths[component];
        for (int y = 0; y < 8; y++)
        {
            int row = (top + y) * width + left;
            // A block whose rows run past the end of the plane stops there; the rows already
            // written stay.
            if (row + 8 > plane.Length)
                return;
            for (int x = 0; x < 8; x++)
            {
                int value = (int)Math.Round(pixels[y * 8 + x]) + shift;
                plane[row + x] = (short)(value < 0 ? 0 : value > maximum ? maximum : value);
            }
        }
    }

    /// <summary>
    /// Three components are converted from YCbCr unless the data says it is already RGB: an Adobe
    /// marker with transform 0, or an RGB photometric interpretation without a JFIF marker.
    /// </summary>
    private bool IsYCbCr()
    {
        if (FrameComponentCount != 3)
            return false;
        if (HasAdobeMarker)
            return !UseColorTransform;
        return IsRestartPending || !photometricInterpretation.StartsWith("RGB");
    }

    private void WriteOutput()
    {
        int count = FrameComponentCount;
        bool convert = IsYCbCr();
        int maximum = (1 << SamplePrecision) - 1;
        int centre = 1 << (SamplePrecision - 1);
        int[] sample = new int[count];
        for (int y = 0; y < Height; y++)
        {
            for (int x = 0; x < Width; x++)
            {
                for (int c = 0; c < count; c++)
                {
                    // Nearest-sample upsampling: with sampling 1 against a maximum of 2, pixels 4
                    // and 5 both read sample 2.
                    int sx = x * HorizontalSampling[c] / MaxHorizontalSampling;
                    int sy = y * VerticalSampling[c] / MaxVerticalSampling;
                    sample[c] = planes[c][sy * planeWidths[c] + sx];
                }

                if (convert)
                {
                    // JFIF YCbCr to RGB, with chroma centred on the level shift; results are
                    // rounded and clamped to the sample range.
                    double luma = sample[0];
                    double cb = sample[1] - centre;
                    double cr = sample[2] - centre;
                    sample[0] = Clamp(luma + 1.402 * cr, maximum);
                    sample[1] = Clamp(luma - 0.344136 * cb - 0.714136 * cr, maximum);
                    sample[2] = Clamp(luma + 1.772 * cb, maximum);
                }

                int index = (y * Width + x) * count;
                for (int c = 0; c < count; c++)
                {
                    // When ReadShorts is set, samples go to it, so 12-bit values are not cut to a
                    // byte.
                    if (ReadShorts != null)
                        ReadShorts[index + c] = (ushort)sample[c];
                    else
                        ReadBytes[index + c] = (byte)sample[c];
                }
            }
        }
    }

    private static int Clamp(double value, int maximum)
    {
        int result = (int)Math.Round(value);
        return result < 0 ? 0 : result > maximum ? maximum : result;
    }

    #endregion

    #region Encoding

    /// <summary>
    /// Writes the whole image as one interleaved scan. scale is the percentage applied to the
    /// standard tables: 100 keeps them, smaller values quantise more finely. Colour data (RGB) is
    /// stored as YCbCr with the chroma halved horizontally.
    /// </summary>
    public void Encode(int scale)
    {
        int count = FrameComponentCount;
        FrameMarker = Baseline ? JpegMarker.StartOfFrameBaseline : JpegMarker.StartOfFrameExtended;
        ComponentIds = new byte[count];
        HorizontalSampling = new byte[count];
        VerticalSampling = new byte[count];
        QuantTableIds = new byte[count];
        ScanComponentIds = new byte[count];
        DcTableIds = new byte[count];
        AcTableIds = new byte[count];
        // Three components are coded as YCbCr with chroma on table 1. With SingleComponent set, or
        // any other count, every component uses table 0 at full resolution.
        bool colour = count == 3 && !SingleComponent;
        for (int c = 0; c < count; c++)
        {
            byte table = (byte)(colour && c > 0 ? 1 : 0);
            ComponentIds[c] = (byte)(c + 1);
            ScanComponentIds[c] = (byte)(c + 1);
            // Luma sampled 2 against chroma 1 halves chroma horizontally; this must agree with the
            // averaging in BuildPlanes and the half width in QuantiseBlock.
            HorizontalSampling[c] = (byte)(colour && c == 0 ? 2 : 1);
            VerticalSampling[c] = 1;
            QuantTableIds[c] = table;
            DcTableIds[c] = table;
            AcTableIds[c] = table;
        }
        MaxHorizontalSampling = (byte)(colour ? 2 : 1);
        MaxVerticalSampling = 1;
        SpectralStart = 0;
        SpectralEnd = 63;
        SuccessiveHigh = 0;
        SuccessiveLow = 0;

        // Precision 1 marks 16-bit table entries, which are used for samples above 8 bits.
        byte precision = (byte)(SamplePrecision > 8 ? 1 : 0);
        // Tables are stored in zigzag order, the order in which QuantiseBlock and the decoder
        // index them.
        ScanComponents[0] = new QuantizationTable(ToZigzag(LuminanceTable), scale, precision);
        if (colour)
            ScanComponents[1] = new QuantizationTable(ToZigzag(ChrominanceTable), scale, precision);

        int[][] planesIn = BuildPlanes(colour);
        int mcusX = (Width + 8 * MaxHorizontalSampling - 1) / (8 * MaxHorizontalSampling);
        // Vertical sampling is 1 everywhere, so MCU rows are 8 high: Height 30 gives 4.
        int mcusY = (Height + 7) / 8;
        int blocksPerMcu = 0;
        for (int c = 0; c < count; c++)
            blocksPerMcu += HorizontalSampling[c];

        // First pass: transform and quantise every block, counting the symbols each table codes.
        short[][] blocks = new short[mcusX * mcusY * blocksPerMcu][];
        int tables = colour ? 2 : 1;
        int[][] dcCounts = new int[tables][];
        int[][] acCounts = new int[tables][];
        for (int t = 0; t < tables; t++)
        {
            dcCounts[t] = new int[257];
            acCounts[t] = new int[257];
        }

        int[] predictors = new int[count];
        int next = 0;
        for (int my = 0; my < mcusY; my++)
        {
            for (int mx = 0; mx < mcusX; mx++)
            {
                for (int c = 0; c < count; c++)
                {
                    for (int bx = 0; bx < HorizontalSampling[c]; bx++)
                    {
                        short[] block = QuantiseBlock(planesIn[c], c, (mx * HorizontalSampling[c] + bx) * 8, my * 8, colour);
                        blocks[next++] = block;
                        // Counted as the difference from the previous block of the same component,
                        // in the same order the second pass codes it.
                        CountSymbol(dcCounts[DcTableIds[c]], (ushort)(block[0] - predictors[c]));
                        predictors[c] = block[0];
                        CountBlock(acCounts[AcTableIds[c]], block);
                    }
                }
            }
        }

        for (int t = 0; t < tables; t++)
        {
            byte[] bits;
            byte[] values;
            HuffmanTable.BuildCodes(dcCounts[t], out bits, out values);
            SetHuffmanTable(true, t, bits, values);
            HuffmanTable.BuildCodes(acCounts[t], out bits, out values);
            SetHuffmanTable(false, t, bits, values);
        }

        // Second pass: headers, then the entropy-coded blocks in the same order.
        WriteComments();
        WriteTableData();
        WriteStartOfFrame();
        WriteHuffmanTables();
        WriteScanComponents(0, (byte)(count - 1));
        BitBuffer = 0;
        BitCount = 0;
        // Predictors and the block index start over so the coded differences match the counted
        // ones; a symbol that was never counted has no code.
        Array.Clear(predictors, 0, count);
        next = 0;
        for (int mcu = 0; mcu < mcusX * mcusY; mcu++)
        {
            for (int c = 0; c < count; c++)
            {
                for (int bx = 0; bx < HorizontalSampling[c]; bx++)
                {
                    short[] block = blocks[next++];
                    EncodeCoefficient(AcTables[DcTableIds[c]], (ushort)(block[0] - predictors[c]));
                    predictors[c] = block[0];
                    EncodeBlock(DcTables[AcTableIds[c]], block);
                }
            }
        }
        FlushBits(ushort.MaxValue);
        WriteEndMarker(true);
    }

    private static int[] ToZigzag(int[] table)
    {
        int[] result = new int[64];
        for (int k = 0; k < 64; k++)
            result[k] = table[Natural[k]];
        return result;
    }

    /// <summary>
    /// Splits the interleaved source into one plane per component; colour samples become Y, Cb and
    /// Cr, with Cb and Cr averaged over horizontal pixel pairs.
    /// </summary>
    private int[][] BuildPlanes(bool colour)
    {
        int count = FrameComponentCount;
        int[][] result = new int[count][];
        int centre = 1 << (SamplePrecision - 1);
        int pixels = Width * Height;
        for (int c = 0; c < count; c++)
            result[c] = new int[pixels];
        for (int p = 0; p < pixels; p++)
        {
            for (int c = 0; c < count; c++)
                result[c][p] = SourceBytes != null ? SourceBytes[p * count + c] : SourceShorts[p * count + c];
            if (colour)
            {
                double r = result[0][p], g = result[1][p], b = result[2][p];
                // JFIF RGB to YCbCr; chroma is centred on the level shift, 128 for 8-bit samples.
                result[0][p] = (int)Math.Round(0.299 * r + 0.587 * g + 0.114 * b);
                result[1][p] = (int)Math.Round(-0.168736 * r - 0.331264 * g + 0.5 * b + centre);
                result[2][p] = (int)Math.Round(0.5 * r - 0.418688 * g - 0.081312 * b + centre);
            }
        }

        if (colour)
        {
            int half = (Width + 1) / 2;
            for (int c = 1; c < 3; c++)
            {
                int[] reduced = new int[half * Height];
                for (int y = 0; y < Height; y++)
                {
                    for (int x = 0; x < half; x++)
                    {
                        int first = y * Width + 2 * x;
                        int second = 2 * x + 1 < Width ? first + 1 : first;
                        // Pairs are averaged with halves rounded up (3 and 4 give 4); with an odd
                        // width the last column pairs with itself.
                        reduced[y * half + x] = (result[c][first] + result[c][second] + 1) / 2;
                    }
                }
                result[c] = reduced;
            }
        }
        return result;
    }

    private short[] QuantiseBlock(int[] plane, int component, int left, int top, bool colour)
    {
        int width = colour && component > 0 ? (Width + 1) / 2 : Width;
        int shift = 1 << (SamplePrecision - 1);
        double[] block = new double[64];
        for (int y = 0; y < 8; y++)
        {
            // Blocks past the edge repeat the last row and column.
            int sy = Math.Min(top + y, Height - 1);
            for (int x = 0; x < 8; x++)
            {
                int sx = Math.Min(left + x, width - 1);
                block[y * 8 + x] = plane[sy * width + sx] - shift;
            }
        }

        double[] frequencies = Transform(block, true);
        QuantizationTable quant = ScanComponents[QuantTableIds[component]];
        short[] result = new short[64];
        for (int k = 0; k < 64; k++)
            result[k] = (short)Math.Round(frequencies[Natural[k]] / quant.Values[k]);
        return result;
    }

    private void CountBlock(int[] counts, short[] block)
    {
        int run = 0;
        for (int k = 1; k < 64; k++)
        {
            if (block[k] == 0)
            {
                run++;
                continue;
            }
            // Runs longer than 15 zeros go out as 0xF0 symbols of 16 zeros each. EncodeBlock must
            // emit the same symbols, or some of them will have no code.
            for (; run > 15; run -= 16)
                CountSymbolExtended(counts, 0, 15);
            CountSymbolExtended(counts, (ushort)block[k], (byte)run);
            run = 0;
        }
        // End of block is counted only when trailing zeros remain; a nonzero coefficient 63 needs
        // none, since the decoder's loop ends there.
        if (run > 0)
            CountSymbolExtended(counts, 0, 0);
    }

    private void EncodeBlock(HuffmanTable table, short[] block)
    {
        int run = 0;
        for (int k = 1; k < 64; k++)
        {
            if (block[k] == 0)
            {
                run++;
                continue;
            }
            for (; run > 15; run -= 16)
                EncodeRun(table, 0, 15);
            EncodeRun(table, (ushort)block[k], (byte)run);
            run = 0;
        }
        if (run > 0)
            EncodeRun(table, 0, 0);
    }

    #endregion

    /// <summary>
    /// Separable 8x8 DCT: forward maps samples (row-major) to frequencies, otherwise the inverse.
    /// </summary>
    private static double[] Transform(double[] input, bool forward)
    {
        // Worked numbers: forward of an all-ones block gives DC 8 and zero elsewhere, and the
        // inverse of DC 8 alone gives all ones.
        double[] rows = new double[64];
        double[] result = new double[64];
        for (int y = 0; y < 8; y++)
        {
            for (int i = 0; i < 8; i++)
            {
                double sum = 0d;
                for (int j = 0; j < 8; j++)
                    sum += input[y * 8 + j] * (forward ? Basis[j * 8 + i] : Basis[i * 8 + j]);
                rows[y * 8 + i] = sum;
            }
        }
        for (int x = 0; x < 8; x++)
        {
            for (int i = 0; i < 8; i++)
            {
                double sum = 0d;
                for (int j = 0; j < 8; j++)
                    sum += rows[j * 8 + x] * (forward ? Basis[j * 8 + i] : Basis[i * 8 + j]);
                result[i * 8 + x] = sum;
            }
        }
        return result;
    }
}
