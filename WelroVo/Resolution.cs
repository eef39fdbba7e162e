/*
 * Computes and caches the sample-space geometry for one tile: the tile's bounds clipped to the
 * image, each component's bounds, per-level precinct extents, per-subband block extents, and
 * per-cell sample and context rectangles. The constructor derives the tile's column and row from
 * its index. Initialize must then run, after any override fields are set: it resolves bands and
 * precincts, fills the rented per-component arrays and calls ComputeBlockGeometry, whose jagged
 * caches the getters read. BuildCodeBlocks creates CodeBlock objects from the resulting counts,
 * and Dispose returns the rented arrays.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

/// <summary>
/// Clone is a shallow MemberwiseClone, so copies made by PreviousRow and PreviousColumn share every
/// array, list and dictionary with the original until those fields are reassigned.
/// </summary>
internal class Resolution : ICloneable, IDisposable
{
    /// <summary>
    /// Indexed [component][level][subband] and filled by ComputeBlockGeometry; level 0 holds one
    /// subband entry and every higher level holds four.
    /// </summary>
    private int[][][] blockLeft;
    private int[][][] blockRight;
    private int[][][] blockTop;
    private int[][][] blockBottom;
    /// <summary>
    /// Indexed [component][level][cell], where cell n sits at column n % stride and row n / stride,
    /// and each edge is a multiple of the level's cell width or height.
    /// </summary>
    private int[][][] sampleLeft;
    private int[][][] sampleRight;
    private int[][][] sampleTop;
    private int[][][] sampleBottom;
    /// <summary>
    /// Same layout as the sample arrays, holding each sample bound multiplied by that level's block
    /// size.
    /// </summary>
    private int[][][] leftContext;
    private int[][][] rightContext;
    private int[][][] topContext;
    private int[][][] bottomContext;
    /// <summary>
    /// Indexed [component][level] with BandLevels + 2 entries, each a component bound ceil-divided
    /// by the level's scale.
    /// </summary>
    private int[][] precinctLeft;
    private int[][] precinctRight;
    private int[][] precinctTop;
    private int[][] precinctBottom;
    /// <summary>
    /// Each entry is 2 raised to a nibble exponent from the component's Band, minus one above level
    /// 0.
    /// </summary>
    private int[][] cellWidths;
    private int[][] cellHeights;
    /// <summary>
    /// Each entry is 2 raised to GetContextBitsY or GetContextBitsX for that level.
    /// </summary>
    private int[][] cellStepsY;
    private int[][] cellStepsX;
    internal Band DefaultBand;
    internal Band[] Bands;
    internal TileDataCodec DefaultTile;
    internal Band2[] Precincts;
    public List<TrellisBlock> Listeners = new List<TrellisBlock>();
    public byte[] Buffer = new byte[4096];
    public Band[] ResolutionBands;
    public Band OverrideBand;
    public bool[][][] BlockFlags;
    /// <summary>
    /// Filled only when the coder's Header is Kind.Reversible2, keyed by the id BuildCodeBlocks
    /// computes.
    /// </summary>
    public Dictionary<int, CodeBlock> CodeBlocksById = new Dictionary<int, CodeBlock>();
    /// <summary>
    /// Indexed [level, component] and then by block index; sized by BuildCodeBlocks.
    /// </summary>
    public CodeBlock[,][] CodeBlocks;
    private readonly BitPlaneCoder coder;
    public List<TileComponentDecoder> Segments = new List<TileComponentDecoder>();
    /// <summary>
    /// Indexed [component][level] with BandLevels + 2 entries, each from GetBlockSize.
    /// </summary>
    public int[][] CodeBlockSizes;
    public int[] BandLevels;
    public int[][] CodeBlockHeights;
    public int[][] CodeBlockWidths;
    /// <summary>
    /// Tile column and row within the tile grid, set by the constructor and shifted by
    /// PreviousColumn and PreviousRow.
    /// </summary>
    public int PrecinctColumn;
    public int PrecinctRow;
    public int TileIndex;
    public TileDataCodec OverrideTile;
    public Band2[] PrecinctArray;
    public Band2 OverridePrecinct;
    public CounterRecord CodingStyleOverride;
    public bool IsActive;
    private readonly Geometry2 geometry;
    public Output Output;
    /// <summary>
    /// Per-component bounds in component samples: BandLeft and BandTop are the tile's Left and Top
    /// divided by the component's step and rounded down, while BandRight and BandBottom are Right
    /// and Bottom rounded up, so the right and bottom edges are exclusive. With Left 5, Right 17
    /// and step 2, that gives 2 and 9.
    /// </summary>
    public int[] BandLeft;
    public int[] BandRight;
    public int[] BandTop;
    public int[] BandBottom;
    /// <summary>
    /// Tile bounds clipped to the image, set by Initialize; every per-component value is derived
    /// from them.
    /// </summary>
    public int Left;
    public int Right;
    public int Top;
    public int Bottom;
    /// <summary>
    /// Splits the tile index into column and row, so index 9 with TileCountX 4 gives column 1 and
    /// row 2. The per-component override arrays start empty and are read only when Initialize runs.
    /// </summary>
    public Resolution(BitPlaneCoder coder, int tileIndex, Geometry2 geometry)
    {
        this.coder = coder;
        this.geometry = geometry;
        PrecinctArray = new Band2[coder.ComponentCount];
        ResolutionBands = new Band[coder.ComponentCount];
        PrecinctColumn = (int)(tileIndex % geometry.TileCountX);
        PrecinctRow = (int)(tileIndex / geometry.TileCountX);
        TileIndex = tileIndex;
    }
    /// <summary>
    /// Reads the first byte of DefaultTile when one is resolved, otherwise DefaultBand's
    /// ProgressionOrder; before Initialize both are null, and the call throws
    /// NullReferenceException.
    /// </summary>
    public byte GetPrecision()
    {
        return DefaultTile != null ? DefaultTile.Bytes[0] : DefaultBand.ProgressionOrder;
    }
    /// <summary>
    /// Tile start is originXEnd plus column times stepX, raised to at least originX; with
    /// originXEnd 0, stepX 256 and column 2 it is 512.
    /// </summary>
    public int ClipLeft()
    {
        return (int)Math.Max(geometry.originXEnd + PrecinctColumn * geometry.stepX, geometry.originX);
    }
    /// <summary>
    /// Same as ClipLeft for rows, raised to at least geometry.blockOriginX.
    /// </summary>
    public int ClipTop()
    {
        return (int)Math.Max(geometry.originYEnd + PrecinctRow * geometry.stepY, geometry.blockOriginX);
    }
    /// <summary>
    /// The tile ends where the next column begins, capped at the image width: column 2 with stepX
    /// 256 and width 600 gives min(768, 600) = 600.
    /// </summary>
    public int ClipRight()
    {
        return (int)Math.Min(geometry.originXEnd + (PrecinctColumn + 1) * geometry.stepX, geometry.width);
    }
    public int ClipBottom()
    {
        return (int)Math.Min(geometry.originYEnd + (PrecinctRow + 1) * geometry.stepY, geometry.height);
    }
    /// <summary>
    /// Built from the cached Left, Top, Right and Bottom, so it reflects the last Initialize rather
    /// than the current column and row.
    /// </summary>
    public Rectangle ClipRegion()
    {
        return Rectangle.FromLTRB(Left, Top, Right, Bottom);
    }
    /// <summary>
    /// Only the row changes on the copy; its cached bounds and arrays still describe the original
    /// tile until Initialize runs on the copy.
    /// </summary>
    public Resolution PreviousRow()
    {
        Resolution copy = (Clone() as Resolution);
        copy.PrecinctRow = copy.PrecinctRow - 1;
        return copy;
    }
    public Resolution PreviousColumn()
    {
        Resolution copy = (Clone() as Resolution);
        copy.PrecinctColumn = copy.PrecinctColumn - 1;
        return copy;
    }
    public object Clone()
    {
        return MemberwiseClone();
    }
    /// <summary>
    /// Order matters: Left through Bottom must be set before the loop because WidthInBlocks and the
    /// other bound methods read them, and Bands, BandLevels and CodeBlockSizes must be complete
    /// before ComputeBlockGeometry reads them.
    /// </summary>
    public void Initialize()
    {
        int count = 0;
        DefaultBand = ResolveBand();
        DefaultTile = ResolveTile();
        Left = ClipLeft();
        Right = ClipRight();
        Top = ClipTop();
        Bottom = ClipBottom();
        count = geometry.ComponentCount;
        Bands = DicomHelpers.RentArray<Band>(count);
        Precincts = DicomHelpers.RentArray<Band2>(count);
        BandLeft = DicomHelpers.RentArray<int>(count);
        BandRight = DicomHelpers.RentArray<int>(count);
        BandTop = DicomHelpers.RentArray<int>(count);
        BandBottom = DicomHelpers.RentArray<int>(count);
        BandLevels = DicomHelpers.RentArray<int>(count);
        CodeBlockWidths = new int[count][];
        CodeBlockHeights = new int[count][];
        CodeBlockSizes = new int[count][];
        for (int i = 0; i < count; i++)
        {
            Bands[i] = GetBand(i);
            Precincts[i] = GetPrecinct(i);
            BandLeft[i] = WidthInBlocks(i);
            BandRight[i] = PrecinctCountX(i);
            BandTop[i] = HeightInBlocks(i);
            BandBottom[i] = PrecinctCountY(i);
            BandLevels[i] = GetLevel(i);
            // A component with level value L gets L + 1 entries for block widths and heights and L
            // + 2 for block sizes, matching the precinct arrays sized in ComputeBlockGeometry.
            int levels = BandLevels[i] + 1;
            CodeBlockWidths[i] = new int[levels];
            CodeBlockHeights[i] = new int[levels];
            int sizes = levels + 1;
            CodeBlockSizes[i] = new int[sizes];
            for (int k = 0; k < sizes; k++)
            {
                // GetBlockSize reads BandLevels[i], so that slot must already be set on this pass.
                CodeBlockSizes[i][k] = GetBlockSize(k, i);
            }
        }
        ComputeBlockGeometry();
    }
    /// <summary>
    /// Starts at 1 and adds one for each index from 0 to limit - 2 that the band accepts; a limit
    /// of 1 or less gives 1. With limit 4 and indexes 0 and 2 accepted, the result is 3.
    /// </summary>
    public int CountSegments(int component, int limit)
    {
        Band band = Bands[component];
        int count = 1;
        for (int i = 0; i < limit - 1; i++)
        {
            if (!band.IsEligibleLevel(i))
            {
                continue;
            }
            count++;
        }
        return count;
    }
    /// <summary>
    /// The component argument is not read; the override applies to every component.
    /// </summary>
    public CounterRecord CodingStyleFor(int component)
    {
        return CodingStyleOverride != null ? CodingStyleOverride : coder.Context;
    }
    /// <summary>
    /// Builds every jagged cache for each component: precinct extents per level, then for each
    /// level the cell size, cell step, subband block extents and per-cell sample and context
    /// bounds.
    /// </summary>
    private void ComputeBlockGeometry()
    {
        int count = geometry.ComponentCount;
        precinctLeft = new int[count][];
        precinctRight = new int[count][];
        precinctTop = new int[count][];
        precinctBottom = new int[count][];
        blockLeft = new int[count][][];
        blockRight = new int[count][][];
        blockTop = new int[count][][];
        blockBottom = new int[count][][];
        cellWidths = new int[count][];
        cellHeights = new int[count][];
        cellStepsX = new int[count][];
        cellStepsY = new int[count][];
        sampleLeft = new int[count][][];
        sampleRight = new int[count][][];
        sampleTop = new int[count][][];
        sampleBottom = new int[count][][];
        leftContext = new int[count][][];
        rightContext = new int[count][][];
        topContext = new int[count][][];
        bottomContext = new int[count][][];
        for (int i = 0; i < count; i++)
        {
            int levels = BandLevels[i] + 1;
            int precincts = levels + 1;
            // Bounds are doubled so a half-block offset for a subband can be subtracted in whole
            // numbers before dividing by twice the block size.
            int left2 = BandLeft[i] * 2;
            int right2 = BandRight[i] * 2;
            int top2 = BandTop[i] * 2;
            int bottom2 = BandBottom[i] * 2;
            precinctLeft[i] = new int[precincts];
            precinctRight[i] = new int[precincts];
            precinctTop[i] = new int[precincts];
            precinctBottom[i] = new int[precincts];
            blockLeft[i] = new int[levels][];
            blockRight[i] = new int[levels][];
            blockTop[i] = new int[levels][];
            blockBottom[i] = new int[levels][];
            sampleLeft[i] = new int[levels][];
            sampleRight[i] = new int[levels][];
            sampleTop[i] = new int[levels][];
            sampleBottom[i] = new int[levels][];
            leftContext[i] = new int[levels][];
            rightContext[i] = new int[levels][];
            topContext[i] = new int[levels][];
            bottomContext[i] = new int[levels][];
            cellWidths[i] = new int[levels];
            cellHeights[i] = new int[levels];
            cellStepsX[i] = new int[levels];
            cellStepsY[i] = new int[levels];
            for (int level = 0; level < precincts; level++)
            {
                // Subtraction binds tighter than the shift, so scale is 1 << (BandLevels[i] -
                // ClampedDecrement(level)); with a difference of 2 and BandLeft 10, the precinct
                // left is CeilDiv(10, 4) = 3.
                int scale = 1 << BandLevels[i] - BitPlaneCoder.ClampedDecrement(level);
                precinctLeft[i][level] = CeilDiv(BandLeft[i], scale);
                precinctRight[i][level] = CeilDiv(BandRight[i], scale);
                precinctTop[i][level] = CeilDiv(BandTop[i], scale);
                precinctBottom[i][level] = CeilDiv(BandBottom[i], scale);
            }
            Band band = Bands[i];
            for (int level = 0; level < levels; level++)
            {
                // Level 0 uses the nibble exponent directly and has a single subband, while higher
                // levels drop one from the exponent and carry subbands 0 to 3.
                int shift = level != 0 ? 1 : 0;
                int lastBand = level == 0 ? 0 : 3;
                cellWidths[i][level] = 1 << band.LowNibbleAt(level) - shift;
                cellHeights[i][level] = 1 << band.HighNibbleAt(level) - shift;
                // GetContextBitsX and GetContextBitsY read Bands[i], which Initialize fills before
                // this method runs.
                cellStepsX[i][level] = 1 << GetContextBitsX(level, i);
                cellStepsY[i][level] = 1 << GetContextBitsY(level, i);
                int size = CodeBlockSizes[i][level];
                int size2 = size * 2;
                blockLeft[i][level] = new int[lastBand + 1];
                blockRight[i][level] = new int[lastBand + 1];
                blockTop[i][level] = new int[lastBand + 1];
                blockBottom[i][level] = new int[lastBand + 1];
                // The two offset methods read this level's cell width and height, which are set a
                // few lines above. The GetBlockOffsetX result is the row length (stride) that
                // splits a cell index into column and row below.
                int columns = CodeBlockWidths[i][level] = GetBlockOffsetY(level, i);
                int stride = CodeBlockHeights[i][level] = GetBlockOffsetX(level, i);
                int blocks = columns * stride;
                for (int b = 0; b <= lastBand; b++)
                {
                    // This is ceil((bound - offset × size / 2) / size), where the offset bit comes
                    // from the level and subband. With BandLeft 10 and size 4, an offset bit of 1
                    // gives CeilDiv(16, 8) = 2, and a bit of 0 gives CeilDiv(20, 8) = 3.
                    blockLeft[i][level][b] = CeilDiv(left2 - size * BitPlaneCoder.ExtractLowBit(level, b), size2);
                    blockRight[i][level][b] = CeilDiv(right2 - size * BitPlaneCoder.ExtractLowBit(level, b), size2);
                    blockTop[i][level][b] = CeilDiv(top2 - size * BitPlaneCoder.ExtractSecondBit(level, b), size2);
                    blockBottom[i][level][b] = CeilDiv(bottom2 - size * BitPlaneCoder.ExtractSecondBit(level, b), size2);
                }
                sampleLeft[i][level] = new int[blocks];
                sampleRight[i][level] = new int[blocks];
                sampleTop[i][level] = new int[blocks];
                sampleBottom[i][level] = new int[blocks];
                leftContext[i][level] = new int[blocks];
                rightContext[i][level] = new int[blocks];
                topContext[i][level] = new int[blocks];
                bottomContext[i][level] = new int[blocks];
                for (int n = 0; n < blocks; n++)
                {
                    // The precinct edge is aligned down to the cell grid, then the cell's column
                    // is added. With precinct left 5, cell width 4, stride 3 and n 4, column 1
                    // spans 8 to 12.
                    sampleLeft[i][level][n] = (PrecinctLeftAt(i, level) / GetCellWidth(i, level) + n % stride) * GetCellWidth(i, level);
                    sampleRight[i][level][n] = sampleLeft[i][level][n] + GetCellWidth(i, level);
                    sampleTop[i][level][n] = (PrecinctTopAt(i, level) / GetCellHeight(i, level) + n / stride) * GetCellHeight(i, level);
                    sampleBottom[i][level][n] = sampleTop[i][level][n] + GetCellHeight(i, level);
                    // Reads the sample bounds just written for this n, so these lines must follow
                    // the four above.
                    leftContext[i][level][n] = GetSampleLeft(level, i, n) * size;
                    rightContext[i][level][n] = GetSampleRight(level, i, n) * size;
                    topContext[i][level][n] = GetSampleTop(level, i, n) * size;
                    bottomContext[i][level][n] = GetSampleBottom(level, i, n) * size;
                }
            }
        }
    }
    /// <summary>
    /// Right is exclusive, so the difference is the sample count; it is valid only after
    /// Initialize.
    /// </summary>
    public int BandWidth(int component)
    {
        return BandRight[component] - BandLeft[component];
    }
    public int BandHeight(int component)
    {
        return BandBottom[component] - BandTop[component];
    }
    /// <summary>
    /// Preference order: this tile's per-component slot, then OverrideBand, then the coder's
    /// per-component entry, then the coder's default Component.
    /// </summary>
    public Band GetBand(int component)
    {
        return ResolutionBands[component] != null ? ResolutionBands[component] : OverrideBand != null ? OverrideBand : coder.Components[component] != null ? coder.Components[component] : coder.Component;
    }
    /// <summary>
    /// Skips both per-component lookups, so it gives the tile-wide or coder-wide default.
    /// </summary>
    public Band ResolveBand()
    {
        return OverrideBand != null ? OverrideBand : coder.Component;
    }
    public TileDataCodec ResolveTile()
    {
        return OverrideTile != null ? OverrideTile : coder.CurrentPrecinct;
    }
    /// <summary>
    /// Same fallback chain as GetBand, applied to precinct objects.
    /// </summary>
    public Band2 GetPrecinct(int component)
    {
        return PrecinctArray[component] != null ? PrecinctArray[component] : OverridePrecinct != null ? OverridePrecinct : coder.Bands[component] != null ? coder.Bands[component] : coder.CurrentBand;
    }
    /// <summary>
    /// Gives zero when either dimension is zero, which happens when the offset methods find an
    /// empty span.
    /// </summary>
    public int CodeBlockCount(int level, int component)
    {
        return CodeBlockHeights[component][level] * CodeBlockWidths[component][level];
    }
    public int WidthInBlocks(int component)
    {
        return Left / geometry.steps[component];
    }
    public int HeightInBlocks(int component)
    {
        return Top / geometry.blockSteps[component];
    }
    /// <summary>
    /// (Right - 1) / step + 1 equals ceil(Right / step) for positive Right; with Right 17 and step
    /// 4 that is 5.
    /// </summary>
    public int PrecinctCountX(int component)
    {
        return (Right - 1) / geometry.steps[component] + 1;
    }
    public int PrecinctCountY(int component)
    {
        return (Bottom - 1) / geometry.blockSteps[component] + 1;
    }
    /// <summary>
    /// The level must lie within 0 to BandLevels + 1, the extent of the cached precinct arrays.
    /// </summary>
    public Rectangle GetPrecinctBounds(int component, int level)
    {
        return Rectangle.FromLTRB(PrecinctLeftAt(component, level), PrecinctTopAt(component, level), PrecinctRightAt(component, level), PrecinctBottomAt(component, level));
    }
    public int GetLevel(int component)
    {
        return BitPlaneCoder.GetBandLength(this, component);
    }
    /// <summary>
    /// Scales WidthInBlocks with the same formula ComputeBlockGeometry uses, recomputing the value
    /// cached in precinctLeft.
    /// </summary>
    public int PrecinctLeftInBlocks(int component, int level)
    {
        int scale = 1 << BandLevels[component] - BitPlaneCoder.ClampedDecrement(level);
        return CeilDiv(WidthInBlocks(component), scale);
    }
    public int PrecinctLeftAt(int component, int level)
    {
        return precinctLeft[component][level];
    }
    /// <summary>
    /// Scales HeightInBlocks, recomputing the value cached in precinctTop.
    /// </summary>
    public int PrecinctRightInBlocks(int component, int level)
    {
        int scale = 1 << BandLevels[component] - BitPlaneCoder.ClampedDecrement(level);
        return CeilDiv(HeightInBlocks(component), scale);
    }
    public int PrecinctTopAt(int component, int level)
    {
        return precinctTop[component][level];
    }
    /// <summary>
    /// Scales PrecinctCountX, recomputing the value cached in precinctRight.
    /// </summary>
    public int PrecinctTopInBlocks(int component, int level)
    {
        int scale = 1 << BandLevels[component] - BitPlaneCoder.ClampedDecrement(level);
        return CeilDiv(PrecinctCountX(component), scale);
    }
    public int PrecinctRightAt(int component, int level)
    {
        return precinctRight[component][level];
    }
    public int PrecinctBottomInBlocks(int component, int level)
    {
        int scale = 1 << BandLevels[component] - BitPlaneCoder.ClampedDecrement(level);
        return CeilDiv(PrecinctCountY(component), scale);
    }
    public int PrecinctBottomAt(int component, int level)
    {
        return precinctBottom[component][level];
    }
    public int GetBlockLeft(int component, int level, int band)
    {
        return blockLeft[component][level][band];
    }
    public int GetBlockRight(int component, int level, int band)
    {
        return blockRight[component][level][band];
    }
    public int GetBlockTop(int component, int level, int band)
    {
        return blockTop[component][level][band];
    }
    public int GetBlockBottom(int component, int level, int band)
    {
        return blockBottom[component][level][band];
    }
    /// <summary>
    /// Uses the same exponent as the precinct scale, so the block size at a level equals that
    /// level's precinct divisor.
    /// </summary>
    internal int GetBlockSize(int level, int component)
    {
        int shift = BandLevels[component] - BitPlaneCoder.ClampedDecrement(level);
        return 1 << shift;
    }
    /// <summary>
    /// Counts the cells between start and end as ceil(end / w) - floor(start / w); with start 5,
    /// end 13 and w 4 that is 4 - 1 = 3. An empty span returns 0.
    /// </summary>
    public int GetBlockOffsetX(int level, int component)
    {
        int start = PrecinctLeftInBlocks(component, level);
        int end = PrecinctTopInBlocks(component, level);
        if (start == end)
        {
            return 0;
        }
        return CeilDiv(end, GetCellWidth(component, level)) - start / GetCellWidth(component, level);
    }
    /// <summary>
    /// Vertical counterpart of GetBlockOffsetX, measured in cell heights.
    /// </summary>
    public int GetBlockOffsetY(int level, int component)
    {
        int start = PrecinctRightInBlocks(component, level);
        int end = PrecinctBottomInBlocks(component, level);
        if (start == end)
        {
            return 0;
        }
        return CeilDiv(end, GetCellHeight(component, level)) - start / GetCellHeight(component, level);
    }
    /// <summary>
    /// Because the cap never exceeds the nibble exponent used for cellWidths, a step is never wider
    /// than its cell.
    /// </summary>
    public int GetContextBitsX(int level, int component)
    {
        return Math.Min(Bands[component].CodeBlockWidthExp + 2, Bands[component].LowNibbleAt(level) - (level != 0 ? 1 : 0));
    }
    public int GetContextBitsY(int level, int component)
    {
        return Math.Min(Bands[component].CodeBlockHeightExp + 2, Bands[component].HighNibbleAt(level) - (level != 0 ? 1 : 0));
    }
    public int GetCellWidth(int component, int level)
    {
        return cellWidths[component][level];
    }
    public int GetCellHeight(int component, int level)
    {
        return cellHeights[component][level];
    }
    public int GetLeftContext(int level, int component, int index)
    {
        return leftContext[component][level][index];
    }
    public int GetTopContext(int level, int component, int index)
    {
        return topContext[component][level][index];
    }
    public int GetRightContext(int level, int component, int index)
    {
        return rightContext[component][level][index];
    }
    public int GetBottomContext(int level, int component, int index)
    {
        return bottomContext[component][level][index];
    }
    public int GetSampleLeft(int level, int component, int index)
    {
        return sampleLeft[component][level][index];
    }
    public int GetSampleRight(int level, int component, int index)
    {
        return sampleRight[component][level][index];
    }
    public int GetSampleTop(int level, int component, int index)
    {
        return sampleTop[component][level][index];
    }
    public int GetSampleBottom(int level, int component, int index)
    {
        return sampleBottom[component][level][index];
    }
    /// <summary>
    /// The four Max and Min helpers intersect a subband's block extent with one cell's sample
    /// extent.
    /// </summary>
    public int MaxSampleLeft(int level, int component, int index, int band)
    {
        return Math.Max(GetBlockLeft(component, level, band), GetSampleLeft(level, component, index));
    }
    public int MinSampleRight(int level, int component, int index, int band)
    {
        return Math.Min(GetBlockRight(component, level, band), GetSampleRight(level, component, index));
    }
    public int MaxSampleTop(int level, int component, int index, int band)
    {
        return Math.Max(GetBlockTop(component, level, band), GetSampleTop(level, component, index));
    }
    public int MinSampleBottom(int level, int component, int index, int band)
    {
        return Math.Min(GetBlockBottom(component, level, band), GetSampleBottom(level, component, index));
    }
    /// <summary>
    /// Counts the step-wide columns that the intersection touches, as ceil(right / step) -
    /// floor(left / step); with 8 to 12 and step 2 that is 2. It recomputes the step instead of
    /// reading cellStepsX.
    /// </summary>
    public int BlockStartColumn(int level, int component, int index, int band)
    {
        int step = 1 << GetContextBitsX(level, component);
        return CeilDiv(MinSampleRight(level, component, index, band), step) - MaxSampleLeft(level, component, index, band) / step;
    }
    /// <summary>
    /// Vertical counterpart of BlockStartColumn, with the intersection written out inline.
    /// </summary>
    public int BlockStartRow(int level, int component, int index, int band)
    {
        int step = 1 << GetContextBitsY(level, component);
        int top = Math.Max(GetBlockTop(component, level, band), GetSampleTop(level, component, index));
        return CeilDiv(Math.Min(GetBlockBottom(component, level, band), GetSampleBottom(level, component, index)), step) - top / step;
    }
    public int GetCellStepY(int level, int component)
    {
        return cellStepsY[component][level];
    }
    public int GetCellStepX(int level, int component)
    {
        return cellStepsX[component][level];
    }
    /// <summary>
    /// Exact for a non-negative value and a positive divisor; for a negative value, C# division
    /// truncates toward zero, so CeilDiv(-5, 4) gives 0.
    /// </summary>
    public static int CeilDiv(int value, int divisor)
    {
        return (value + divisor - 1) / divisor;
    }
    /// <summary>
    /// The addition is done in long, so a value near int.MaxValue does not overflow before the
    /// division; the quotient is then cast to int.
    /// </summary>
    public static int CeilDivLong(long value, int divisor)
    {
        return (int)((value + divisor - 1L) / divisor);
    }
    /// <summary>
    /// The first dimension is sized from the most decomposition levels of any component; slots
    /// above a component's own levels stay null.
    /// </summary>
    public void BuildCodeBlocks(BitPlaneCoder.ProcessingMode mode)
    {
        int maxLevels = 0;
        for (int c = 0; c < geometry.ComponentCount; c++)
            maxLevels = Math.Max(maxLevels, Bands[c].DecompositionLevels);
        CodeBlocks = new CodeBlock[maxLevels + 1, geometry.ComponentCount][];
        for (int i = 0; i < geometry.ComponentCount; i++)
        {
            byte maxLevel = Bands[i].DecompositionLevels;
            int counter = 0;
            // Levels run up to DecompositionLevels inclusive, and CodeBlockCount indexes arrays
            // with BandLevels + 1 entries, so DecompositionLevels must not exceed BandLevels.
            for (int j = 0; j <= maxLevel; j++)
            {
                int blocks = CodeBlockCount(j, i);
                CodeBlocks[j, i] = new CodeBlock[blocks];
                for (int k = 0; k < blocks; k++)
                {
                    CodeBlock block = new CodeBlock(j, i, k, coder, this);
                    CodeBlocks[j, i][k] = block;
                    // The counter runs across all levels of one component. With tile 5, 3
                    // components, a 2×2 tile grid, component 1 and counter 2, the id is 5 + (1 +
                    // 6) × 4 = 33.
                    int id = (int)(TileIndex + (i + counter++ * coder.ComponentCount) * coder.Layout.TileCountX * coder.Layout.TileCountY);
                    block.Id = id;
                    if (coder.Header == Kind.Reversible2)
                    {
                        // Dictionary.Add throws ArgumentException if two blocks produce the same
                        // id.
                        CodeBlocksById.Add(id, block);
                    }
                }
            }
        }
        coder.LogTiming("end of routine");
    }
    /// <summary>
    /// The grid cell's index is the intersection's left edge divided by the step, plus the column.
    /// The cell is then clipped to the intersection: left 9, step 4 and column 1 give x 3, so the
    /// span is 12 to 16, cut back to the intersection's right edge.
    /// </summary>
    public Rectangle GetBlockRegion(int level, int component, int index, int column, int row, int band)
    {
        int x = MaxSampleLeft(level, component, index, band) / GetCellStepX(level, component) + column;
        int y = MaxSampleTop(level, component, index, band) / GetCellStepY(level, component) + row;
        int left = Math.Max(x * GetCellStepX(level, component), MaxSampleLeft(level, component, index, band));
        int right = Math.Min((x + 1) * GetCellStepX(level, component), MinSampleRight(level, component, index, band));
        int top = Math.Max(y * GetCellStepY(level, component), MaxSampleTop(level, component, index, band));
        int bottom = Math.Min((y + 1) * GetCellStepY(level, component), MinSampleBottom(level, component, index, band));
        return Rectangle.FromLTRB(left, top, right, bottom);
    }
    /// <summary>
    /// Calls Compute on each listener in list order; a listener that adds or removes entries
    /// mid-loop makes the List enumerator throw InvalidOperationException.
    /// </summary>
    internal void NotifyListeners(bool value)
    {
        List<TrellisBlock>.Enumerator enumerator = Listeners.GetEnumerator();
        while (true)
        {
            if (!enumerator.MoveNext())
            {
                break;
            }
            enumerator.Current.Compute(value);
        }
    }
    /// <summary>
    /// Returns the seven arrays that Initialize rents; the caches from ComputeBlockGeometry and the
    /// code-block arrays are ordinary allocations and are left to the garbage collector.
    /// </summary>
    public void Dispose()
    {
        DicomHelpers.ReturnArray(Bands);
        DicomHelpers.ReturnArray(Precincts);
        DicomHelpers.ReturnArray(BandLeft);
        DicomHelpers.ReturnArray(BandRight);
        DicomHelpers.ReturnArray(BandTop);
        DicomHelpers.ReturnArray(BandBottom);
        DicomHelpers.ReturnArray(BandLevels);
    }
}
