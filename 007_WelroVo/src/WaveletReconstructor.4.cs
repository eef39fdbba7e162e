/*
 * Sets up a JPEG 2000 codec for a DICOM data set and supplies the stream I/O it runs on. One
 * constructor wraps an existing stream and header defaults. The other builds compression options,
 * initializes the grid, coding style and first tile, and then writes to the destination stream.
 * The byte, 16-bit and 32-bit helpers read and write big-endian values. Their Conditional forms
 * read into the ref argument when mode is 0 and write it otherwise, so one routine can both parse
 * and emit a structure. Rendering runs over Blocks with Parallel.ForEach, at a depth limited by
 * every tile's components and by the zoom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Threading.Tasks;

using WelroVo.DataTypes;
using WelroVo.Exceptions;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Internal;
using WelroVo.Enums;

internal partial class WaveletReconstructor
{
    /// <summary>
    /// The parallel loops in ProcessTilesInParallel and RenderRequest iterate over this list of
    /// blocks.
    /// </summary>
    public List<TileBand> Blocks = new List<TileBand>();
    public List<Candidate> Markers = new List<Candidate>();

    public WaveletReconstructor(Stream s, CodecDefaults reader, DicomDataSet ds)
    {
        SetStream(s);
        this.Header = reader;
        this.dataSet = ds;
    }
    /// <summary>
    /// The order matters here: dataSet must be set before BitsStored is read, Options must exist
    /// before InitializeCodec uses it, and Tile2 needs the Grid that InitializeCodec builds.
    /// </summary>
    public WaveletReconstructor(CompressionArguments A)
    {
        dataSet = A.DataSet;
        BitsStored = (int)dataSet.BitsStored;
        Options = CreateOptions(A, A.OutputTransferSyntax, A.Quality);
        InitializeCodec(A.DataSet, Options);
        // Lossy is forced off only after InitializeCodec has run, so initialization sees the Lossy
        // value that CreateOptions set.
        if (A.OutputTransferSyntax == DicomUIDs.TransferSyntaxes.JPEG2000Lossless)
            Options.Lossy = false;
        this.Tile = new Tile2(this, 0, Grid);
        this.Tile.au = new ChunkState(this);
        SecondFlag = 8;
        stream = A.DestinationStream;
        AllocateBlocks();
        Tiles[0] = this.Tile;
    }

    /// <summary>
    /// A ready-made options object is cloned, so later changes do not reach the caller's copy. Any
    /// other quality is read as a compression ratio whose inverse becomes the rate. For example,
    /// "10" gives a Rate of 0.1, and null or non-numeric text also falls back to 0.1.
    /// </summary>
    internal static Jpeg2000CompressionOptions CreateOptions(DicomCodecBaseArguments A, string title, Object quality)
    {
        if (quality is Jpeg2000CompressionOptions)
            return (quality as Jpeg2000CompressionOptions).Clone() as WelroVo.DicomCodecs.Jpeg2000CompressionOptions;

        Jpeg2000CompressionOptions j2kOptions = new Jpeg2000CompressionOptions();
        j2kOptions.Transform = WaveletTransform.Reversible;
        j2kOptions.Lossy = title == (string)DicomUIDs.TransferSyntaxes.JPEG2000Lossy;
        double jpegRatio;
        if (quality != null && double.TryParse(quality.ToString(), out jpegRatio))
            j2kOptions.Rate = 1 / jpegRatio;
        else
            j2kOptions.Rate = 0.1;
        return j2kOptions;
    }

    internal void InitializeCodec(DicomDataSet ds, Jpeg2000CompressionOptions A)
    {
        Grid = new ImageHeader();
        Grid.r(ds, this, A);
        Comment = new NameRecord("Compressed by WelroVo " + DicomGlobal.FileVersion);
        Component = new Jpeg2000CodingStyle(CodecMode.f);
        Component.Initialize(ds, Options);
        Band = new Tile(CodecMode.i);
        Band.c(this, ds, Options);
    }

    /// <summary>
    /// Decodes a variable-length code. 0 gives 1 and 10 gives 2. After 11, two bits below 3 give
    /// 3–5. If those two bits are 3, five more bits below 31 give 6–36; otherwise seven more bits
    /// give 37–164. For example, bits 1,1,0,1 give m=1 and a result of 4.
    /// </summary>
    public int ReadHeaderLength()
    {
        if (ReadBit() == 0)
            return 1;
        if (ReadBit() == 0)
            return 2;
        var m = ReadBits(2);
        if (m < 3)
            return m + 3;
        m = ReadBits(5);
        if (m < 31)
            return m + 6;
        m = ReadBits(7);
        return m + 37;
    }

    /// <summary>
    /// The value argument is ignored, and only bit 0 of flags decides the result. For flags=3, this
    /// returns 1.
    /// </summary>
    internal static int HasLowBitSet(int value, int flags)
    {
        return (flags & 1) != 0 ? 1 : 0;
    }

    /// <summary>
    /// As with HasLowBitSet, the value is ignored and bit 1 of flags is tested. Flags=2 returns 1
    /// and flags=1 returns 0.
    /// </summary>
    internal static int HasSecondBitSet(int value, int flags)
    {
        return (flags & 2) != 0 ? 1 : 0;
    }

    /// <summary>
    /// Each component gets one tile slot; EnsureBlockArray fills in the inner level arrays on
    /// demand.
    /// </summary>
    public void AllocateBlockCounts()
    {
        BlockCounts = new int[ComponentCount][][][,];
        for (int c = 0; c < ComponentCount; c++)
            BlockCounts[c] = new int[1][][,];
    }

    /// <summary>
    /// Locking on the outer array keeps parallel callers from resizing a slot or allocating the
    /// same level twice. Level 0 holds one array and every other level holds four. Each is sized by
    /// passing Grid.x(t) and Grid.y(t) with 1&lt;&lt;lvl through Tile2.i.
    /// </summary>
    internal void EnsureBlockArray<T>(int t, int lvl, int c, T[][][][,] tile)
    {
        lock (tile)
        {
            if (tile[t].Length - 1 < c)
                Array.Resize(ref tile[t], c + 1);

            if (tile[t][lvl] == null)
            {
                int count = lvl == 0 ? 1 : 4;
                tile[t][lvl] = new T[count][,];
                for (var odd = 0; odd < count; odd++)
                {
                    int width = Tile2.i(Grid.x(t), 1 << lvl);
                    int height = Tile2.i(Grid.y(t), 1 << lvl);
                    tile[t][lvl][odd] = new T[width, height];
                }
            }
        }
    }

    void AllocateWeights()
    {
        Weights = new float[ComponentCount][][][,];
        for (int c = 0; c < ComponentCount; c++)
            Weights[c] = new float[1][][,];
    }

    void ProcessTilesInParallel()
    {
        // The body and finalizer delegates are cached in static fields, so they are created only
        // on the first call; v supplies each worker's local state.
        Parallel.ForEach<TileBand, RenderResult>(Blocks, new Func<RenderResult>(v),
            DelegateCache.adm ?? (DelegateCache.adm = new Func<TileBand, ParallelLoopState, RenderResult, RenderResult>(DelegateCache.adl.a)),
            DelegateCache.adn ?? (DelegateCache.adn = new Action<RenderResult>(DelegateCache.adl.a)));
    }
    /// <summary>
    /// Area is scaled by Grid.h and Grid.m, so a Left of 0.25 with Grid.h=1000 gives x0=250.
    /// Truncate then drops the fractions.
    /// </summary>
    Rectangle ComputeRegion(PixelRequest request)
    {
        var A = request.Area;
        float x0 = A.Left * (float)Grid.h;
        var B = request.Area;
        float y0 = B.Top * (float)Grid.m;
        var C = request.Area;
        float x1 = C.Right * (float)Grid.h;
        var D = request.Area;
        return Rectangle.Truncate(RectangleF.FromLTRB(x0, y0, x1, D.Bottom * (float)Grid.m));
    }
    void RenderRequest(PixelRequest request)
    {
        // The context carries the reconstructor, the depth and the pixel region into the per-block
        // delegates d.d.
        var d = new RenderContext();
        d.a = this;
        d.adp = GetMinimumDepth(request.Zoom);
        d.c = ComputeRegion(request);

        Parallel.ForEach<TileBand, RegionResult>(Blocks, new Func<RegionResult>(d.d),
            new Func<TileBand, ParallelLoopState, RegionResult, RegionResult>(d.d),
            DelegateCache.ado ?? (DelegateCache.ado = new Action<RegionResult>(DelegateCache.adl.a)));
    }

    //look at all the comps, and get the lowest reso possible
    internal int GetMinimumDepth(float zoom)
    {
        // Starting at int.MaxValue lets the first component's value win. With no tiles, only the
        // zoom shift limits the result.
        var levels = int.MaxValue;
        //for each tile
        Tile2[] tileComponents = Tiles;
        for (int tileindex = 0; tileindex < tileComponents.Length; tileindex++)
        {
            Tile2 tile = tileComponents[tileindex];
            //foreach comp
            for (ushort c = 0; c < ComponentCount; ++c)
                levels = Math.Min(levels, GetBlockSize(tile, c));
        }

        var resolution = DicomUtilities.GetShiftForScale(zoom);
        return Math.Min(levels, resolution);
    }

    #region Byte/Header reading
    public long EstimatedByteCount()
    {
        // The bytes per sample come from component 0's bit depth, rounded up to whole bytes, so 12
        // bits counts as 2 bytes.
        return Grid.h * Grid.m * Grid.a * ((Grid.z(0) + 7) / 8);
    }

    public ushort ComponentCount
    {
        get { return Grid.a; }
    }

    public int GetBlockSize(Tile2 A, int c)
    {
        return A.aeu[c].g;
    }

    public long StreamPosition
    {
        get { return (uint)stream.Position; }
    }

    public void SeekStream(long value)
    {
        stream.Position = value;
    }

    /// <summary>
    /// Moves back one byte so that the next read sees the byte that was just consumed again.
    /// </summary>
    internal void RewindOneByte()
    {
        stream.Position--;
    }
    #endregion

    public void ReadByteConditional(ref byte value, ReadMode mode)
    {
        if (mode == 0)
            value = ReadByteValue();
        else
            WriteByteValue(value);
    }

    public byte ReadByteValue()
    {
        return (byte)stream.ReadByte();
    }

    public void WriteByteValue(byte value)
    {
        stream.WriteByte(value);
    }

    /// <summary>
    /// The buffer is allocated at the requested count and filled from the current stream position.
    /// </summary>
    public byte[] ReadBytes(int count)
    {
        byte[] buffer = DicomUtilities.CreateByteArray((long)count);
        WriteMarkerBit(true);
        stream.Read(buffer, 0, count);
        return buffer;
    }

    public void ReadBytesInto(byte[] buffer, int count)
    {
        WriteMarkerBit(true);
        stream.Read(buffer, 0, count);
    }

    public void WriteBytes(byte[] buffer, int count)
    {
        stream.Write(buffer, 0, count);
    }

    public void ReadBytesConditional(ref byte[] buffer, int count, ReadMode mode)
    {
        if (mode == 0)
            buffer = ReadBytes(count);
        else
            WriteBytes(buffer, count);
    }

    public void ReadUShortConditional(ref ushort value, ReadMode mode)
    {
        if (mode == 0)
            value = ReadUInt16BigEndian();
        else
            WriteUInt16(value);
    }

    /// <summary>
    /// Only one byte moves in either direction; on write, the high byte of value is dropped.
    /// </summary>
    public void WriteUShortOptional(ref ushort value, ReadMode mode)
    {
        if (mode == 0)
            value = ReadByteValue();
        else
            WriteByteValue((byte)value);
    }

    public ushort ReadUInt16BigEndian()
    {
        // C# evaluates operands left to right, so the first byte read is the high one: 0x01,0x02
        // gives 258.
        return (ushort)(stream.ReadByte() * 256 + stream.ReadByte());
    }

    public void WriteUInt16(ushort value)
    {
        WriteUInt16To(stream, value);
    }

    public void WriteUInt16To(Stream s, ushort value)
    {
        s.WriteByte((byte)(value >> 8));
        s.WriteByte((byte)(value & 255));
    }

    public uint ReadUInt32BigEndian()
    {
        // The four bytes are read most significant first, so 0,0,1,0 gives 256.
        return (uint)(stream.ReadByte() * 65536 * 256 + stream.ReadByte() * 65536 + stream.ReadByte() * 256 + stream.ReadByte());
    }

    public void ReadUInt32Conditional(ref uint value, ReadMode mode)
    {
        if (mode == 0)
            value = ReadUInt32BigEndian();
        else
            WriteUInt32(value);
    }

    public void WriteUInt32(uint value)
    {
        WriteUInt32To(stream, value);
    }

    /// <summary>
    /// Writes the most significant byte first, so 258 is written as 00 00 01 02 and
    /// ReadUInt32BigEndian reads it back unchanged.
    /// </summary>
    public void WriteUInt32To(Stream s, uint value)
    {
        s.WriteByte((byte)(value >> 24));
        s.WriteByte((byte)(value >> 16));
        s.WriteByte((byte)(value >> 8));
        s.WriteByte((byte)(value & 255u));
    }
}
