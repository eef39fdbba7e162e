/*
 * Reads and writes the coded byte stream for a JPEG 2000 style coder: single bytes, big-endian
 * 16-bit values, raw byte runs and the bit-packed count of coding passes, with Transfer methods
 * that pick reading or writing from a ProcessingMode so one routine can serve both directions. The
 * compression constructor builds options, layout and marker blocks in a fixed order before
 * allocating tiles. Coefficient storage is jagged per component, then per level, then per subband,
 * and grows on demand under a lock. Work over CodeBlocks runs through Parallel.ForEach with
 * per-thread state and a shared finishing step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WelroVo.DicomCodecs;
using WelroVo;
using WelroVo.Internal;
using WelroVo.Enums;
using System.Threading.Tasks;
using System.Drawing;
using DicomUIDs = WelroVo.DicomUIDs;

partial class BitPlaneCoder
{
    /// <summary>
    /// Slices visited by both parallel passes below; each pass iterates this list as it stands when
    /// it starts.
    /// </summary>
    public List<RegionSlice> CodeBlocks = new List<RegionSlice>();
    public List<RankedItem> Candidates = new List<RankedItem>();

    /// <summary>
    /// Reading-side constructor: it only binds the stream, header and data set and allocates no
    /// tiles.
    /// </summary>
    public BitPlaneCoder(Stream input, Kind header, DicomDataSet dataSet)
    {
        this.SetStream(input);
        Header = header;
        this.dataSet = dataSet;
    }

    public BitPlaneCoder(CompressionArguments arguments)
    {
        dataSet = arguments.DataSet;

        bitsStored = dataSet.BitsStored;
        // Must come before InitializeFromDataSet, because that method configures the COD and QCD
        // blocks from the compressionOptions field rather than from its parameter.
        compressionOptions = CreateCompressionOptions(arguments, arguments.OutputTransferSyntax, arguments.Quality);
        InitializeFromDataSet(arguments.DataSet, compressionOptions);
        // Applied after the options are built so a lossless output syntax clears Lossy even when
        // the caller passed options with Lossy set.
        if (arguments.OutputTransferSyntax == DicomUIDs.TransferSyntaxes.JPEG2000Lossless) compressionOptions.Lossy = false;
        // Needs the Layout that InitializeFromDataSet has just created.
        Component2 = new Resolution(this, 0, Layout);
        Component2.Output = new Output(this);
        bitCount = 8;
        stream = arguments.DestinationStream;
        AllocateTiles();
        // The first tile slot holds the single resolution built above, so the array must already
        // exist.
        tiles[0] = this.Component2;
    }

    internal static Jpeg2000CompressionOptions CreateCompressionOptions(DicomCodecBaseArguments arguments, string transferSyntax, Object quality)
    {

        Jpeg2000CompressionOptions options = null;

        Double value;

        if (quality is Jpeg2000CompressionOptions)
        {
            // Options passed as quality are used through their Clone result instead of being
            // changed in place.
            options = (quality as Jpeg2000CompressionOptions).Clone() as Jpeg2000CompressionOptions;

        }
        else
        {
            options = new Jpeg2000CompressionOptions();
            options.Transform = WaveletTransform.Reversible;
            // Lossy is set only for the JPEG2000Lossy syntax; any other syntax leaves it false.
            options.Lossy = transferSyntax == DicomUIDs.TransferSyntaxes.JPEG2000Lossy;

            if (quality == null || !Double.TryParse(quality.ToString(), out value))
            {
                options.Rate = 0.1;
            }
            else
            {
                // Quality is read as a compression ratio, for example "20" gives a rate of 0.05.
                options.Rate = 1.0 / value;
            }
        }

        return options;
    }

    internal void InitializeFromDataSet(DicomDataSet source, Jpeg2000CompressionOptions options)
    {
        Layout = new Geometry2();
        Layout.Initialize(source, this, options);

        this.Coder = new NamedBlock("Compressed by WelroVo " + DicomGlobal.FileVersion);

        Component = new Band(ChunkTag.Cod);
        Component.Configure(source, compressionOptions);
        CurrentBand = new Band2(ChunkTag.Qcd);
        CurrentBand.Encode(this, source, compressionOptions);
    }

    /// <param name="value"> mean to read or write to byte</param>
    public void TransferByte(ref byte value, ProcessingMode mode)
    {
        if (mode == ProcessingMode.Read)
        {
            value = ReadByte();
        }
        else
        {
            WriteByte(value);
        }
    }

    /// <summary>
    /// Convenience method to read a single byte
    /// </summary>
    /// <returns></returns>
    public byte ReadByte()
    {
        // Reads at the current stream position and moves it forward by one.
        return (byte)stream.ReadByte();
    }
    /// <summary>
    /// Convenience method to write a single byte
    /// </summary>
    public void WriteByte(byte value)
    {
        this.stream.WriteByte(value);
    }

    public byte[] ReadBytes(int count)
    {
        byte[] buffer = DicomHelpers.CreateByteArray(count);
        // Called before every raw read of a byte run, both here and in ReadBytesInto.
        WriteFlag(true);
        this.stream.Read(buffer, 0, count);
        return buffer;
    }


    public void ReadBytesInto(byte[] buffer, int count)
    {
        WriteFlag(true);
        this.stream.Read(buffer, 0, count);
    }

    public void WriteBytes(byte[] buffer, int count)
    {

        this.stream.Write(buffer, 0, count);
    }

    public void TransferBytes(ref byte[] buffer, int count, ProcessingMode mode)
    {
        if (mode == ProcessingMode.Read)
        {
            // In read mode the buffer reference is replaced with a newly created array, so the
            // caller's array is not filled.
            buffer = ReadBytes(count);
        }
        else
        {
            WriteBytes(buffer, count);
        }
    }
    public void TransferUShort(ref ushort value, ProcessingMode mode)
    {
        if (mode == ProcessingMode.Read)
        {
            value = ReadUInt16();
        }
        else
        {
            WriteUInt16(value);
        }
    }
    public void TransferUShortAsByte(ref ushort value, ProcessingMode mode)
    {
        if (mode == ProcessingMode.Read)
        {
            // Reads one byte and widens it into the 16-bit field.
            value = ReadByte();
        }
        else
        {
            // Only the low 8 bits are written, for example 300 is written as 44.
            WriteByte((byte)value);
        }
    }
    /// <summary>
    /// Convenience method to read a single UInt16
    /// </summary>
    public ushort ReadUInt16()
    {
        // Big-endian: C# evaluates the left operand first, so bytes 0x12 0x34 give 0x1234.
        return (ushort)(stream.ReadByte() * 256 + stream.ReadByte());
    }

    /// <summary>
    /// Convenience method to write a single UInt16
    /// </summary>
    public void WriteUInt16(ushort value)
    {
        WriteUInt16ToStream(stream, value);
    }
    public void WriteUInt16ToStream(Stream target, ushort value)
    {
        // High byte first, matching ReadUInt16.
        target.WriteByte((byte)(value >> 8));
        target.WriteByte((byte)(value & 0xFF));
    }
    public int ReadCodingPasses()
    {
        // References: the procedures for determining these values can be found in subclause B.10.6 and
        // Table B.4 of the JPEG 2000 image coding system part 1
        int passes = 0;
        // Decodes a prefix code. 0 means 1 pass and 10 means 2. Otherwise two more bits give 3 to
        // 5 unless both are 1, then five bits give 6 to 36 unless all are 1, then seven bits add
        // 37, giving at most 164.
        if (this.ReadBit() == 0)
        {
            return 1;
        }
        else if (this.ReadBit() == 0)
        {
            return 2;
        }
        passes = this.ReadBits(2);
        if (passes != 3)
        {
            return passes + 3;
        }
        passes = this.ReadBits(5);
        if (passes != 31)
        {
            return passes + 6;
        }
        else
        {
            return this.ReadBits(7) + 37;
        }
    }

    internal static int ExtractLowBit(int unused, int flags)
    {
        return (((flags & 1) != 0) ? 1 : 0);
    }
    internal static int ExtractSecondBit(int unused, int flags)
    {
        return (((flags & 2) != 0) ? 1 : 0);
    }

    /// <summary>
    /// Mirror of ReadCodingPasses. For example 10 passes is written as 1111 followed by 00100,
    /// which the reader decodes as 4 + 6.
    /// </summary>
    public void WriteCodingPasses(int passes)
    {
        // 1
        if (passes == 1)
        {
            this.WriteBitToBuffer(0);
            return;
        }
        // 2
        if (passes == 2)
        {
            this.WriteBitToBuffer(1);
            this.WriteBitToBuffer(0);
            return;
        }
        // 3-5
        if (passes <= 5)
        {
            this.WriteBitToBuffer(1);
            this.WriteBitToBuffer(1);
            this.WriteBits(passes - 3, 2);
            return;
        }
        if (passes <= 36)
        {
            this.WriteBitToBuffer(1);
            this.WriteBitToBuffer(1);
            this.WriteBitToBuffer(1);
            this.WriteBitToBuffer(1);

            this.WriteBits(passes - 6, 5);
            return;
        }
        // Nine ones: the 11 prefix, 11 for the two-bit field and 11111 for the five-bit field,
        // which together mark the seven-bit range.
        this.WriteBitToBuffer(1);
        this.WriteBitToBuffer(1);
        this.WriteBitToBuffer(1);
        this.WriteBitToBuffer(1);
        this.WriteBitToBuffer(1);
        this.WriteBitToBuffer(1);
        this.WriteBitToBuffer(1);
        this.WriteBitToBuffer(1);
        this.WriteBitToBuffer(1);
        this.WriteBits(passes - 37, 7);
    }
    public void AllocateCodeBlocks()
    {
        // Only the outer per-component arrays are made here; each holds one level slot until
        // AllocateSubbands resizes it.
        Coefficients = new int[this.ComponentCount][][][,];

        for (int component = 0; component < this.ComponentCount; component++)
        {
            Coefficients[component] = new int[1][][,];
        }
    }

    private void AllocateCoefficients()
    {
        Coefficients2 = new float[this.ComponentCount][][][,];

        for (int component = 0; component < this.ComponentCount; component++)
        {
            Coefficients2[component] = new float[1][][,];
        }
    }

    internal void AllocateSubbands<T>(int component, int level, int levelCount, T[][][][,] target)
    {

        // The lock serializes resizing and filling of the shared array when several threads
        // allocate levels at once.
        lock (target)
        {
            int count;
            if (target[component].Length - 1 < levelCount)
            {
                // Grows the level array to levelCount + 1 entries so that every index from 0 to
                // levelCount is valid.
                System.Array.Resize(ref target[component], levelCount + 1);
            }
            if (target[component][level] == null)
            {
                if (level == 0)
                {
                    // Level 0 holds a single band and every other level holds four.
                    count = 1;
                }
                else
                {
                    count = 4;
                }

                target[component][level] = new T[count][,];
                int i = 0;
                while (i < target[component][level].Length)
                {
                    // Each dimension is divided by 2^level, rounding up, for example 100 at level
                    // 2 gives 25 and 101 gives 26.
                    int width = Resolution.CeilDiv(this.Layout.GetBlockOriginY(component), 1 << level);
                    int height = Resolution.CeilDiv(this.Layout.GetBlockEndY(component), 1 << level);
                    target[component][level][i] = new T[width, height];
                    i++;
                }
            }
        }
    }

    private void ProcessTilesInParallel()
    {
        // CreateComponentResult gives each worker its own local state, ProcessSlice handles one
        // slice with it, and Finish receives each worker's state when that worker is done.
        Parallel.ForEach<RegionSlice, ComponentResult>(CodeBlocks, new ParallelOptions { MaxDegreeOfParallelism = DicomGlobal.ThreadCount }, CreateComponentResult, ParallelCache.Instance.ProcessSlice, ParallelCache.Instance.Finish);
    }

    private Rectangle ComputeSourceRectangle(PixelRequest request)
    {
        // Area is given as fractions of the image, for example 0.25 to 0.75 of a 1000-pixel width
        // gives 250 to 750 before truncation.
        float left = request.Area.Left * Layout.width;
        float top = request.Area.Top * Layout.height;
        float right = request.Area.Right * Layout.width;
        return Rectangle.Truncate(RectangleF.FromLTRB(left, top, right, request.Area.Bottom * Layout.height));
    }

    private void ProcessPixelRequest(PixelRequest request)
    {
        RegionContext context = new RegionContext();
        context.Owner = this;
        // The decode depth is limited by the smallest number of decomposition levels and by the
        // zoom.
        context.MinimumLength = GetMinimumCodeLength(request.Zoom);
        context.Bounds = ComputeSourceRectangle(request);
        Parallel.ForEach<RegionSlice, IVisitor>(CodeBlocks, new ParallelOptions { MaxDegreeOfParallelism = DicomGlobal.ThreadCount }, context.CreateVisitor, context.VisitSlice, ParallelCache.Instance.Finish);
    }

    internal int GetMinimumCodeLength(float zoom)
    {
        int minimum = int.MaxValue;
        // Finds the smallest decomposition level count over all tiles and components; with none,
        // the result is just the zoom-derived value.
        foreach (Resolution tile in tiles)
        {
            for (ushort component = 0; component < ComponentCount; component++)
            {
                minimum = Math.Min(minimum, GetBandLength(tile, component));
            }
        }
        return Math.Min(minimum, DicomHelpers.ReciprocalLog2(zoom));
    }

    public long ImageByteCount
    {
        // Bytes per sample are rounded up, so a 12-bit, single-component 512 by 512 image gives
        // 524288.
        get { return Layout.width * Layout.height * Layout.ComponentCount * ((Layout.GetBitDepth(0) + 7) / 8); }
    }

    public ushort ComponentCount
    {
        get { return Layout.ComponentCount; }
    }

    public static int GetBandLength(Resolution tile, int component)
    {
        return tile.Bands[component].DecompositionLevels;
    }

    public long StreamPosition
    {
        get { return (uint)stream.Position; }
        set { stream.Position = value; }
    }

    internal void RewindByte()
    {
        // Steps back one byte so that the next read returns the same byte again, which needs a
        // seekable stream.
        stream.Position--;
    }
}
