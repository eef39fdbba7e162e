/*
 * Computes and caches the geometry of one tile: its clipped bounds, those bounds scaled down per
 * index, and, for each level, band, subband, precinct and grid-cell rectangles. It also builds the
 * per-precinct BlockStore objects. The constructor derives the tile's column and row from its
 * linear index. Initialize must then run after any tile-level overrides are assigned: it resolves
 * each override against the BitStream fallbacks, caches the results in Bands and PrecinctSets, and
 * calls BuildPrecinctTables. HandleEvent relies on those tables to size and register the
 * BlockStore arrays. The remaining getters are table lookups or intersections of the cached
 * rectangles.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

class TileComponent : ICloneable
{
    /// <summary>
    /// Shared stream object; the Get* resolvers fall back to its members when the tile-level field
    /// or array slot is null.
    /// </summary>
    BitStream bitStream;
    public Tile Tile;
    public Resolution LowestBand;
    /// <summary>
    /// Per-index overrides, sized by bitStream.af() in the constructor; null slots fall through to
    /// LowestBand and then to the stream.
    /// </summary>
    public Resolution[] ResolutionLevels;
    public QuantizationSegment BasePrecinct;
    public QuantizationSegment[] PrecinctLists;
    public TableSerializer CodingStyle;
    public RecordCodec ComponentStyleRef;
    /// <summary>
    /// Filled by HandleEvent and indexed [level, layer][precinct], one BlockStore per precinct of
    /// that level.
    /// </summary>
    public BlockStore[,][] CodeBlocks;
    public int TileIndexX;
    public int TileIndexY;
    public int TileIndex;
    ImageParameters imageParameters;
    public bool IsActive;
    public bool[][][] Inclusions;
    /// <summary>
    /// Cached results of GetResolution, one per index, taken by Initialize so later lookups ignore
    /// overrides assigned afterwards.
    /// </summary>
    internal Resolution[] Bands;
    internal QuantizationSegment[] PrecinctSets;
    internal Resolution BaseBand;
    internal TableSerializer DefaultStyle;
    public int Left;
    public int Right;
    public int Top;
    public int Bottom;
    /// <summary>
    /// The tile bounds divided per index by imageParameters.n or imageParameters.o: left and top
    /// are floored, right and bottom are rounded up.
    /// </summary>
    public int[] ResolutionLeft;
    public int[] ResolutionRight;
    public int[] ResolutionTop;
    public int[] ResolutionBottom;
    public int[][] PrecinctCountX;
    public int[][] PrecinctCountY;
    /// <summary>
    /// Per index, 1 &lt;&lt; (DecompositionLevels - BitStream.v(level)) for DecompositionLevels + 2
    /// levels; used as the scale for subband and cell bounds.
    /// </summary>
    public int[][] CodeBlockCounts;
    public int[] DecompositionLevels;
    /// <summary>
    /// Jagged tables built by BuildPrecinctTables; the outer index is always the layer, although
    /// several getters take the level first.
    /// </summary>
    int[][] bandLefts;
    int[][] bandRights;
    int[][] bandTops;
    int[][] bandBottoms;
    int[][] stepWidths;
    int[][] stepHeights;
    int[][] resolutionPrecinctWidths;
    int[][] resolutionPrecinctHeights;
    int[][][] codeBlockLefts;
    int[][][] codeBlockRights;
    int[][][] codeBlockTops;
    int[][][] codeBlockBottoms;
    int[][][] precinctLefts;
    int[][][] precinctRights;
    int[][][] precinctTops;
    int[][][] precinctBottoms;
    int[][][] cellLefts;
    int[][][] cellRights;
    int[][][] cellTops;
    int[][][] cellBottoms;
    /// <summary>
    /// Run order matters: Left..Bottom must exist before GetResolutionWidth reads them, and
    /// DecompositionLevels[i] must be set before ComputeCodeBlockSize reads it. BuildPrecinctTables
    /// then needs every array filled here.
    /// </summary>
    public void Initialize()
    {
        // The loop count comes from imageParameters.l; every per-index array below and in
        // BuildPrecinctTables uses this same length.
        var layerCount = (int)this.imageParameters.l;
        this.BaseBand = this.GetLowestBand();
        this.DefaultStyle = this.GetDefaultStyle();
        this.Left = this.TileLeft();
        this.Right = this.TileRight();
        this.Top = this.TileTop();
        this.Bottom = this.TileBottom();

        this.Bands = new Resolution[layerCount];
        this.PrecinctSets = new QuantizationSegment[layerCount];
        this.ResolutionLeft = new int[layerCount];
        this.ResolutionRight = new int[layerCount];
        this.ResolutionTop = new int[layerCount];
        this.ResolutionBottom = new int[layerCount];
        this.DecompositionLevels = new int[layerCount];
        this.PrecinctCountY = new int[layerCount][];
        this.PrecinctCountX = new int[layerCount][];
        this.CodeBlockCounts = new int[layerCount][];

        for (var i = 0; i < layerCount; i++)
        {
            this.Bands[i] = this.GetResolution(i);
            this.PrecinctSets[i] = this.GetPrecinctSet(i);
            this.ResolutionLeft[i] = this.GetResolutionWidth(i);
            this.ResolutionRight[i] = this.GetColumnCount(i);
            this.ResolutionTop[i] = this.GetResolutionHeight(i);
            this.ResolutionBottom[i] = this.GetRowCount(i);
            this.DecompositionLevels[i] = this.GetPacketLength(i);
            // Per-level arrays get DecompositionLevels + 1 entries, while CodeBlockCounts gets one
            // more so it matches the edgeCount loop in BuildPrecinctTables.
            var num = this.DecompositionLevels[i] + 1;
            this.PrecinctCountY[i] = new int[num];
            this.PrecinctCountX[i] = new int[num];
            var num2 = num + 1;
            this.CodeBlockCounts[i] = new int[num2];

            for (var j = 0; j < num2; j++)
            {
                this.CodeBlockCounts[i][j] = this.ComputeCodeBlockSize(j, i);
            }
        }

        this.BuildPrecinctTables();
    }
    /// <summary>
    /// Returns 1 plus the number of indices in 0..A_1-2 for which Bands[A_0].t reports true, so any
    /// A_1 of 1 or less yields 1. Example: A_1 = 4 with t true only at 1 gives 2.
    /// </summary>
    public int CountSegments(int A_0, int A_1)
    {
        var num = 1;
        var band = this.Bands[A_0];
        for (var num2 = 0; num2 < A_1 - 1; num2++)
        {
            if (band.t(num2))
            {
                num++;
            }
        }

        return num;
    }
    /// <summary>
    /// Returns the tile's ComponentStyleRef when set, otherwise bitStream.k; A_0 does not take part
    /// in the choice.
    /// </summary>
    public RecordCodec GetComponentStyle(int A_0)
    {
        if (this.ComponentStyleRef != null)
        {
            return (this.ComponentStyleRef);
        }

        return (this.bitStream.k);
    }

    /// <summary>
    /// These collections and the 4096-byte Buffer are created per instance before the constructor
    /// body runs, so they are non-null unless reassigned.
    /// </summary>
    public List<ComponentState> Segments = new List<ComponentState>();
    public Dictionary<int, BlockStore> CodeBlockIndex = new Dictionary<int, BlockStore>();
    public List<CodeBlockGrid> Listeners = new List<CodeBlockGrid>();
    public byte[] Buffer = new byte[4096];
    /// <summary>
    /// Splits the linear tile index into a column and a row using imageParameters.r() as the row
    /// width. Example: r() = 4 and A_1 = 9 gives TileIndexX 1 and TileIndexY 2. A zero r() would
    /// throw DivideByZeroException.
    /// </summary>
    public TileComponent(BitStream A_0, int A_1, ImageParameters A_2)
    {
        this.bitStream = A_0;
        this.imageParameters = A_2;
        this.PrecinctLists = new QuantizationSegment[(int)this.bitStream.af()];
        this.ResolutionLevels = new Resolution[(int)this.bitStream.af()];
        this.TileIndexX = (int)(A_1 % (long)(ulong)this.imageParameters.r());
        this.TileIndexY = (int)(A_1 / (long)(ulong)this.imageParameters.r());
        this.TileIndex = A_1;
    }
    /// <summary>
    /// Precondition: Initialize has filled Bands, DecompositionLevels, the Resolution* bounds and
    /// CodeBlockCounts. Within each level, stepWidths and stepHeights are written before
    /// ComputePrecinctCountX/Y read them, and the precinct tables are filled before the cell tables
    /// read them back through GetPrecinctLeftAt and the other *At getters.
    /// </summary>
    void BuildPrecinctTables()
    {
        var layerCount = (int)this.imageParameters.l;
        this.bandLefts = new int[layerCount][];
        this.bandRights = new int[layerCount][];
        this.bandTops = new int[layerCount][];
        this.bandBottoms = new int[layerCount][];
        this.codeBlockLefts = new int[layerCount][][];
        this.codeBlockRights = new int[layerCount][][];
        this.codeBlockTops = new int[layerCount][][];
        this.codeBlockBottoms = new int[layerCount][][];
        this.stepWidths = new int[layerCount][];
        this.stepHeights = new int[layerCount][];
        this.resolutionPrecinctHeights = new int[layerCount][];
        this.resolutionPrecinctWidths = new int[layerCount][];
        this.precinctLefts = new int[layerCount][][];
        this.precinctRights = new int[layerCount][][];
        this.precinctTops = new int[layerCount][][];
        this.precinctBottoms = new int[layerCount][][];
        this.cellLefts = new int[layerCount][][];
        this.cellRights = new int[layerCount][][];
        this.cellTops = new int[layerCount][][];
        this.cellBottoms = new int[layerCount][][];

        for (var layer = 0; layer < layerCount; layer++)
        {
            var levelCount = this.DecompositionLevels[layer] + 1;
            var edgeCount = levelCount + 1;
            // Bounds are doubled so that the half-scale subband offset stays an integer:
            // CeilDiv(2x - s*w, 2s) equals the ceiling of (x - s*w/2) / s.
            var doubledLeft = this.ResolutionLeft[layer] * 2;
            var doubledRight = this.ResolutionRight[layer] * 2;
            var doubledTop = this.ResolutionTop[layer] * 2;
            var doubledBottom = this.ResolutionBottom[layer] * 2;
            this.bandLefts[layer] = new int[edgeCount];
            this.bandRights[layer] = new int[edgeCount];
            this.bandTops[layer] = new int[edgeCount];
            this.bandBottoms[layer] = new int[edgeCount];
            this.codeBlockLefts[layer] = new int[levelCount][];
            this.codeBlockRights[layer] = new int[levelCount][];
            this.codeBlockTops[layer] = new int[levelCount][];
            this.codeBlockBottoms[layer] = new int[levelCount][];
            this.precinctLefts[layer] = new int[levelCount][];
            this.precinctRights[layer] = new int[levelCount][];
            this.precinctTops[layer] = new int[levelCount][];
            this.precinctBottoms[layer] = new int[levelCount][];
            this.cellLefts[layer] = new int[levelCount][];
            this.cellRights[layer] = new int[levelCount][];
            this.cellTops[layer] = new int[levelCount][];
            this.cellBottoms[layer] = new int[levelCount][];
            this.stepWidths[layer] = new int[levelCount];
            this.stepHeights[layer] = new int[levelCount];
            this.resolutionPrecinctHeights[layer] = new int[levelCount];
            this.resolutionPrecinctWidths[layer] = new int[levelCount];

            for (var level = 0; level < edgeCount; level++)
            {
                // Subtraction binds tighter than <<, so this is 1 << (DecompositionLevels -
                // v(level)). Example: 5 levels and v = 2 give 8, and a ResolutionLeft of 100
                // becomes CeilDiv(100, 8) = 13.
                var size = 1 << this.DecompositionLevels[layer] - BitStream.v(level);
                this.bandLefts[layer][level] = CeilDiv(this.ResolutionLeft[layer], size);
                this.bandRights[layer][level] = CeilDiv(this.ResolutionRight[layer], size);
                this.bandTops[layer][level] = CeilDiv(this.ResolutionTop[layer], size);
                this.bandBottoms[layer][level] = CeilDiv(this.ResolutionBottom[layer], size);
            }

            var band = this.Bands[layer];

            for (var level = 0; level < levelCount; level++)
            {
                // Level 0 has a single subband and unreduced step exponents. Higher levels
                // subtract one from the exponents and get four subbands, 0 to 3.
                var shift = level == 0 ? 0 : 1;
                var lastSubband = level == 0 ? 0 : 3;
                this.stepWidths[layer][level] = 1 << band.u(level) - shift;
                this.stepHeights[layer][level] = 1 << band.v(level) - shift;
                // GetPrecinctCountX returns an exponent, so this holds a power of two. The
                // horizontal exponent feeds the "Heights" table, and GetPrecinctRectangle and
                // GetCodeBlockIndexX read it back as a horizontal size.
                this.resolutionPrecinctHeights[layer][level] = 1 << this.GetPrecinctCountX(level, layer);
                this.resolutionPrecinctWidths[layer][level] = 1 << this.GetPrecinctCountY(level, layer);
                var scale = this.CodeBlockCounts[layer][level];
                var divisor = scale * 2;
                this.codeBlockLefts[layer][level] = new int[lastSubband + 1];
                this.codeBlockRights[layer][level] = new int[lastSubband + 1];
                this.codeBlockTops[layer][level] = new int[lastSubband + 1];
                this.codeBlockBottoms[layer][level] = new int[lastSubband + 1];
                var countY = this.PrecinctCountY[layer][level] = this.ComputePrecinctCountY(level, layer);
                var countX = this.PrecinctCountX[layer][level] = this.ComputePrecinctCountX(level, layer);
                var precinctCount = countY * countX;

                for (var subband = 0; subband <= lastSubband; subband++)
                {
                    // Example: ResolutionLeft 100 (doubled 200), scale 4 and w = 1 give
                    // CeilDiv(196, 8) = 25, the ceiling of (100 - 2) / 4.
                    this.codeBlockLefts[layer][level][subband] = CeilDiv(doubledLeft - scale * BitStream.w(level, subband), divisor);
                    this.codeBlockRights[layer][level][subband] = CeilDiv(doubledRight - scale * BitStream.w(level, subband), divisor);
                    this.codeBlockTops[layer][level][subband] = CeilDiv(doubledTop - scale * BitStream.v(level, subband), divisor);
                    this.codeBlockBottoms[layer][level][subband] = CeilDiv(doubledBottom - scale * BitStream.v(level, subband), divisor);
                }

                this.precinctLefts[layer][level] = new int[precinctCount];
                this.precinctRights[layer][level] = new int[precinctCount];
                this.precinctTops[layer][level] = new int[precinctCount];
                this.precinctBottoms[layer][level] = new int[precinctCount];
                this.cellLefts[layer][level] = new int[precinctCount];
                this.cellRights[layer][level] = new int[precinctCount];
                this.cellTops[layer][level] = new int[precinctCount];
                this.cellBottoms[layer][level] = new int[precinctCount];

                // Precincts are numbered row-major with countX per row. If either count is zero,
                // precinctCount is zero and this loop, with its division by countX, never runs.
                for (var precinct = 0; precinct < precinctCount; precinct++)
                {
                    // The band origin is snapped down to a multiple of the step, then shifted by
                    // the column. Example: band left 13, step 16 and precinct 4 with countX 3 give
                    // column 1, so the span is 16..32. The span is not clipped to the band here;
                    // clipping happens in MaxCodeBlockLeft and the related methods.
                    this.precinctLefts[layer][level][precinct] = (this.GetBandLeft(layer, level) / this.GetBandStepWidth(layer, level) + precinct % countX) * this.GetBandStepWidth(layer, level);
                    this.precinctRights[layer][level][precinct] = this.precinctLefts[layer][level][precinct] + this.GetBandStepWidth(layer, level);
                    this.precinctTops[layer][level][precinct] = (this.GetBandTop(layer, level) / this.GetBandStepHeight(layer, level) + precinct / countX) * this.GetBandStepHeight(layer, level);
                    this.precinctBottoms[layer][level][precinct] = this.precinctTops[layer][level][precinct] + this.GetBandStepHeight(layer, level);
                    // Cell bounds are the precinct bounds multiplied back up by the same scale
                    // used to divide the subband bounds.
                    this.cellLefts[layer][level][precinct] = this.GetPrecinctLeftAt(level, layer, precinct) * scale;
                    this.cellRights[layer][level][precinct] = this.GetPrecinctRightAt(level, layer, precinct) * scale;
                    this.cellTops[layer][level][precinct] = this.GetPrecinctTopAt(level, layer, precinct) * scale;
                    this.cellBottoms[layer][level][precinct] = this.GetPrecinctBottomAt(level, layer, precinct) * scale;
                }
            }
        }
    }

    public int GetBandWidth(int A_0)
    {
        return this.ResolutionRight[A_0] - this.ResolutionLeft[A_0];
    }
    public int GetBandHeight(int A_0)
    {
        return this.ResolutionBottom[A_0] - this.ResolutionTop[A_0];
    }
    /// <summary>
    /// Resolution order: this tile's per-index entry, then the tile-wide LowestBand, then
    /// bitStream.g[A_0], then bitStream.f. A tile-wide value therefore beats the stream's per-index
    /// value.
    /// </summary>
    public Resolution GetResolution(int A_0)
    {
        if (this.ResolutionLevels[A_0] != null)
        {
            return this.ResolutionLevels[A_0];
        }

        if (this.LowestBand != null)
        {
            return this.LowestBand;
        }

        if (this.bitStream.g[A_0] != null)
        {
            return this.bitStream.g[A_0];
        }

        return this.bitStream.f;
    }
    public Resolution GetLowestBand()
    {
        if (this.LowestBand != null)
        {
            return (this.LowestBand);
        }

        return (this.bitStream.f);
    }

    public TableSerializer GetDefaultStyle()
    {
        if (this.CodingStyle != null)
        {
            return (this.CodingStyle);
        }

        return (this.bitStream.n);
    }

    /// <summary>
    /// Same four-step fallback as GetResolution: per-index tile entry, tile-wide BasePrecinct,
    /// bitStream.i[A_0], then bitStream.h.
    /// </summary>
    public QuantizationSegment GetPrecinctSet(int A_0)
    {
        if (this.PrecinctLists[A_0] != null)
        {
            return this.PrecinctLists[A_0];
        }

        if (this.BasePrecinct != null)
        {
            return this.BasePrecinct;
        }

        if (this.bitStream.i[A_0] != null)
        {
            return this.bitStream.i[A_0];
        }

        return this.bitStream.h;
    }
    /// <summary>
    /// Product of the two precinct counts for (level A_0, index A_1); HandleEvent uses it as the
    /// number of BlockStore slots.
    /// </summary>
    public int GetCodeBlockArea(int A_0, int A_1)
    {
        return this.PrecinctCountX[A_1][A_0] * this.PrecinctCountY[A_1][A_0];
    }
    /// <summary>
    /// Uses DefaultStyle.TailBytes[0] when a style was resolved by Initialize, otherwise
    /// BaseBand.d.
    /// </summary>
    public byte Precision()
    {
        var style = this.DefaultStyle;
        if (style != null)
        {
            return style.TailBytes[0];
        }

        return this.BaseBand.d;
    }

    /// <summary>
    /// Tile grid origin plus column times tile size, raised to the lower limit imageParameters.f.
    /// Example: j = 0, h = 256 and column 2 give max(512, f). The comparison runs in long and is
    /// then cast to int.
    /// </summary>
    public int TileLeft()
    {
        return ((int)System.Math.Max(this.imageParameters.j + this.TileIndexX * this.imageParameters.h, (long)this.imageParameters.f));
    }
    public int TileTop()
    {
        return ((int)System.Math.Max(this.imageParameters.k + this.TileIndexY * this.imageParameters.i, (long)this.imageParameters.g));
    }
    /// <summary>
    /// Start of the next tile column, lowered to imageParameters.d. Example: j = 0, h = 256 and
    /// column 2 give min(768, d), which is 700 when d is 700.
    /// </summary>
    public int TileRight()
    {
        return ((int)System.Math.Min(this.imageParameters.j + (this.TileIndexX + 1) * this.imageParameters.h, (long)this.imageParameters.d));
    }
    public int TileBottom()
    {
        return ((int)System.Math.Min(this.imageParameters.k + (this.TileIndexY + 1) * this.imageParameters.i, (long)this.imageParameters.e));
    }
    public int GetResolutionWidth(int A_0)
    {
        return this.Left / this.imageParameters.n[A_0];
    }

    public int GetResolutionHeight(int A_0)
    {
        return this.Top / this.imageParameters.o[A_0];
    }

    /// <summary>
    /// (Right - 1) / n + 1 is the ceiling of Right / n for positive Right, so a partial last column
    /// is kept.
    /// </summary>
    public int GetColumnCount(int A_0)
    {
        return (this.Right - 1) / this.imageParameters.n[A_0] + 1;
    }

    public int GetRowCount(int A_0)
    {
        return (this.Bottom - 1) / this.imageParameters.o[A_0] + 1;
    }

    public Rectangle GetPrecinctBounds(int A_0, int A_1)
    {
        return Rectangle.FromLTRB(this.GetBandLeft(A_0, A_1), this.GetBandTop(A_0, A_1), this.GetBandRightEdge(A_0, A_1), this.GetBandBottomEdge(A_0, A_1));
    }
    public int GetPacketLength(int A_0)
    {
        return this.bitStream.v(this, A_0);
    }
    public int GetPrecinctLeft(int A_0, int A_1)
    {
        // Recomputes the same value as bandLefts[A_0][A_1] from Left rather than from the table,
        // so it can be used before the tables exist; ComputePrecinctCountX calls it with the
        // arguments swapped.
        var num = 1 << this.DecompositionLevels[A_0] - BitStream.v(A_1);
        return CeilDiv(this.GetResolutionWidth(A_0), num);
    }

    public int GetBandLeft(int A_0, int A_1)
    {
        return this.bandLefts[A_0][A_1];
    }
    public int GetPrecinctTop(int A_0, int A_1)
    {
        var num = 1 << this.DecompositionLevels[A_0] - BitStream.v(A_1);
        return CeilDiv(this.GetResolutionHeight(A_0), num);
    }

    public int GetBandTop(int A_0, int A_1)
    {
        return this.bandTops[A_0][A_1];
    }
    public int GetPrecinctRight(int A_0, int A_1)
    {
        var num = 1 << this.DecompositionLevels[A_0] - BitStream.v(A_1);
        return CeilDiv(this.GetColumnCount(A_0), num);
    }

    public int GetBandRightEdge(int A_0, int A_1)
    {
        return this.bandRights[A_0][A_1];
    }
    public int GetPrecinctBottom(int A_0, int A_1)
    {
        var num = 1 << this.DecompositionLevels[A_0] - BitStream.v(A_1);
        return CeilDiv(this.GetRowCount(A_0), num);
    }

    public int GetBandBottomEdge(int A_0, int A_1)
    {
        return this.bandBottoms[A_0][A_1];
    }
    public int GetCodeBlockLeft(int A_0, int A_1, int A_2)
    {
        return this.codeBlockLefts[A_0][A_1][A_2];
    }

    public int GetCodeBlockRight(int A_0, int A_1, int A_2)
    {
        return this.codeBlockRights[A_0][A_1][A_2];
    }

    public int GetCodeBlockTop(int A_0, int A_1, int A_2)
    {
        return this.codeBlockTops[A_0][A_1][A_2];
    }

    public int GetCodeBlockBottom(int A_0, int A_1, int A_2)
    {
        return this.codeBlockBottoms[A_0][A_1][A_2];
    }
    internal int ComputeCodeBlockSize(int A_0, int A_1)
    {
        var num = this.DecompositionLevels[A_1] - BitStream.v(A_0);
        return 1 << num;
    }
    /// <summary>
    /// Number of steps spanned by the band: the ceiling of right / step minus the floor of left /
    /// step, or 0 for an empty band. Example: left 13, right 40 and step 16 give 3 - 0 = 3.
    /// </summary>
    public int ComputePrecinctCountX(int A_0, int A_1)
    {
        var left = this.GetPrecinctLeft(A_1, A_0);
        var right = this.GetPrecinctRight(A_1, A_0);
        if (left == right)
        {
            return (0);
        }

        return (CeilDiv(right, this.GetBandStepWidth(A_1, A_0)) - left / this.GetBandStepWidth(A_1, A_0));
    }

    public int ComputePrecinctCountY(int A_0, int A_1)
    {
        var top = this.GetPrecinctTop(A_1, A_0);
        var bottom = this.GetPrecinctBottom(A_1, A_0);
        if (top == bottom)
        {
            return (0);
        }

        this.Bands[A_1].v(A_0);
        return CeilDiv(bottom, this.GetBandStepHeight(A_1, A_0)) - top / this.GetBandStepHeight(A_1, A_0);
    }

    /// <summary>
    /// Returns the smaller of Bands[A_1].h + 2 and band.u(A_0), with one subtracted from u at
    /// levels above 0. The result is used as a shift exponent, not as a count.
    /// </summary>
    public int GetPrecinctCountX(int A_0, int A_1)
    {
        var num = this.Bands[A_1].h + 2;
        var num2 = this.Bands[A_1].u(A_0);
        int num3;
        if (A_0 != 0)
        {
            num3 = 1;
        }
        else
        {
            num3 = 0;
        }

        return (System.Math.Min(num, num2 - num3));
    }

    public int GetPrecinctCountY(int A_0, int A_1)
    {
        var num = this.Bands[A_1].i + 2;
        var num2 = this.Bands[A_1].v(A_0);
        int num3;
        if (A_0 != 0)
        {
            num3 = 1;
        }
        else
        {
            num3 = 0;
        }

        return (System.Math.Min(num, num2 - num3));
    }
    public int GetBandStepWidth(int A_0, int A_1)
    {
        return this.stepWidths[A_0][A_1];
    }

    public int GetBandStepHeight(int A_0, int A_1)
    {
        return this.stepHeights[A_0][A_1];
    }

    public int GetCellLeft(int A_0, int A_1, int A_2)
    {
        return this.cellLefts[A_1][A_0][A_2];
    }

    public int GetCellTop(int A_0, int A_1, int A_2)
    {
        return this.cellTops[A_1][A_0][A_2];
    }

    public int GetCellRight(int A_0, int A_1, int A_2)
    {
        return this.cellRights[A_1][A_0][A_2];
    }

    public int GetCellBottom(int A_0, int A_1, int A_2)
    {
        return this.cellBottoms[A_1][A_0][A_2];
    }

    public int GetPrecinctLeftAt(int A_0, int A_1, int A_2)
    {
        return this.precinctLefts[A_1][A_0][A_2];
    }

    public int GetPrecinctRightAt(int A_0, int A_1, int A_2)
    {
        return this.precinctRights[A_1][A_0][A_2];
    }

    public int GetPrecinctTopAt(int A_0, int A_1, int A_2)
    {
        return this.precinctTops[A_1][A_0][A_2];
    }

    public int GetPrecinctBottomAt(int A_0, int A_1, int A_2)
    {
        return this.precinctBottoms[A_1][A_0][A_2];
    }
    /// <summary>
    /// These four methods intersect a subband's bounds with one precinct's bounds. Parameters are
    /// level, index, precinct, subband, while GetCodeBlock* take the index first.
    /// </summary>
    public int MaxCodeBlockLeft(int A_0, int A_1, int A_2, int A_3)
    {
        return System.Math.Max(this.GetCodeBlockLeft(A_1, A_0, A_3), this.GetPrecinctLeftAt(A_0, A_1, A_2));
    }

    public int MinCodeBlockRight(int A_0, int A_1, int A_2, int A_3)
    {
        return System.Math.Min(this.GetCodeBlockRight(A_1, A_0, A_3), this.GetPrecinctRightAt(A_0, A_1, A_2));
    }

    public int MaxCodeBlockTop(int A_0, int A_1, int A_2, int A_3)
    {
        return System.Math.Max(this.GetCodeBlockTop(A_1, A_0, A_3), this.GetPrecinctTopAt(A_0, A_1, A_2));
    }

    public int MinCodeBlockBottom(int A_0, int A_1, int A_2, int A_3)
    {
        return System.Math.Min(this.GetCodeBlockBottom(A_1, A_0, A_3), this.GetPrecinctBottomAt(A_0, A_1, A_2));
    }

    /// <summary>
    /// Counts grid cells of size 1 &lt;&lt; GetPrecinctCountX that the precinct-subband
    /// intersection touches. Example: left 16, right 30 and cell 8 give CeilDiv(30, 8) - 16 / 8 =
    /// 2.
    /// </summary>
    public int GetCodeBlockIndexX(int A_0, int A_1, int A_2, int A_3)
    {
        var num = 1 << this.GetPrecinctCountX(A_0, A_1);
        return CeilDiv(this.MinCodeBlockRight(A_0, A_1, A_2, A_3), num) - this.MaxCodeBlockLeft(A_0, A_1, A_2, A_3) / num;
    }

    /// <summary>
    /// Vertical counterpart of GetCodeBlockIndexX, with the Max and Min intersections written
    /// inline.
    /// </summary>
    public int GetCodeBlockIndexY(int A_0, int A_1, int A_2, int A_3)
    {
        var num = 1 << this.GetPrecinctCountY(A_0, A_1);
        var num2 = System.Math.Max(this.GetCodeBlockTop(A_1, A_0, A_3), this.GetPrecinctTopAt(A_0, A_1, A_2));
        return (CeilDiv(
            System.Math.Min(this.GetCodeBlockBottom(A_1, A_0, A_3), this.GetPrecinctBottomAt(A_0, A_1, A_2)), num) - num2 / num
          );
    }

    public int GetResolutionPrecinctWidth(int A_0, int A_1)
    {
        return this.resolutionPrecinctWidths[A_1][A_0];
    }

    public int GetResolutionPrecinctHeight(int A_0, int A_1)
    {
        return this.resolutionPrecinctHeights[A_1][A_0];
    }

    /// <summary>
    /// Rounds up for a non-negative numerator and a positive divisor. For a negative numerator, C#
    /// division truncates toward zero, so the result differs from a true ceiling.
    /// </summary>
    public static int CeilDiv(int A_0, int A_1)
    {
        return (A_0 + A_1 - 1) / A_1;
    }

    public static int CeilDiv(long A_0, int A_1)
    {
        return (int)((A_0 + A_1 - 1) / A_1);
    }

    /// <summary>
    /// Sizes CodeBlocks from Bands[0].g for the first dimension and gives each (level, layer) one
    /// BlockStore per precinct. The sequence counter restarts per layer and runs across all levels
    /// of that layer.
    /// </summary>
    public void HandleEvent(BitStream.CodestreamEvent A_0)
    {
        this.CodeBlocks = new BlockStore[this.Bands[0].g + 1, (int)this.imageParameters.l][];
        for (var layer = 0; layer < this.imageParameters.l; layer++)
        {
            var levels = this.Bands[layer].g;
            var sequence = 0;
            for (var level = 0; level <= levels; level++)
            {
                var count = this.GetCodeBlockArea(level, layer);
                this.CodeBlocks[level, layer] = new BlockStore[count];
                for (var index = 0; index < count; index++)
                {
                    BlockStore blockStore;
                    this.CodeBlocks[level, layer][index] = blockStore = new BlockStore(level, layer, index, this.bitStream, this);
                    // Example: TileIndex 3, layer 1, sequence 2, af() = 3 and r() * s() = 4 give 3
                    // + (1 + 6) * 4 = 31.
                    var key = (int)(this.TileIndex + (layer + sequence++ * this.bitStream.af()) * (long)(ulong)this.bitStream.e.r() * (long)(ulong)this.bitStream.e.s());
                    blockStore.j = key;
                    if (this.bitStream.b == ByteOrder.b)
                    {
                        // Registered only when bitStream.b equals ByteOrder.b; Dictionary.Add
                        // throws ArgumentException if two stores produce the same key.
                        this.CodeBlockIndex.Add(key, blockStore);
                    }
                }
            }
        }

        this.bitStream.v("end of routine");
    }

    public Rectangle Bounds()
    {
        return (Rectangle.FromLTRB(this.Left, this.Top, this.Right, this.Bottom));
    }
    /// <summary>
    /// Parameters are level, index, precinct, column offset, row offset and subband. The grid cell
    /// containing the intersection's left and top edges is shifted by A_3 and A_4 and clipped to
    /// the intersection. Example: left 16, cell 8 and A_3 1 give column 3 and the span max(24,
    /// 16)..min(32, 30), which is 24..30.
    /// </summary>
    public Rectangle GetPrecinctRectangle(int A_0, int A_1, int A_2, int A_3, int A_4, int A_5)
    {
        var num = this.MaxCodeBlockLeft(A_0, A_1, A_2, A_5) / this.GetResolutionPrecinctHeight(A_0, A_1) + A_3;
        var num2 = this.MaxCodeBlockTop(A_0, A_1, A_2, A_5) / this.GetResolutionPrecinctWidth(A_0, A_1) + A_4;
        var num3 = System.Math.Max(num * this.GetResolutionPrecinctHeight(A_0, A_1), this.MaxCodeBlockLeft(A_0, A_1, A_2, A_5));
        var num4 = System.Math.Min((num + 1) * this.GetResolutionPrecinctHeight(A_0, A_1), this.MinCodeBlockRight(A_0, A_1, A_2, A_5));
        var num5 = System.Math.Max(num2 * this.GetResolutionPrecinctWidth(A_0, A_1), this.MaxCodeBlockTop(A_0, A_1, A_2, A_5));
        var num6 = System.Math.Min((num2 + 1) * this.GetResolutionPrecinctWidth(A_0, A_1), this.MinCodeBlockBottom(A_0, A_1, A_2, A_5));
        return (Rectangle.FromLTRB(num3, num5, num4, num6));
    }
    /// <summary>
    /// MemberwiseClone is shallow: the copy shares every array, list, dictionary and the Buffer
    /// with this instance.
    /// </summary>
    public object Clone()
    {
        return MemberwiseClone();
    }
    /// <summary>
    /// Only TileIndexY changes; Left, Right, Top, Bottom, TileIndex and every cached table still
    /// describe the original tile.
    /// </summary>
    public TileComponent PreviousRow()
    {
        var component = (this.Clone() as TileComponent);
        component.TileIndexY = component.TileIndexY - 1;
        return (component);
    }

    public TileComponent PreviousColumn()
    {
        var component = (this.Clone() as TileComponent);
        component.TileIndexX = component.TileIndexX - 1;
        return (component);
    }
    /// <summary>
    /// Passes the flag to each registered listener in insertion order; changing Listeners during
    /// the loop makes the List enumerator throw InvalidOperationException.
    /// </summary>
    internal void Notify(bool A_0)
    {
        foreach (var item in this.Listeners)
        {
            item.ScanPasses(A_0);
        }
    }
}
