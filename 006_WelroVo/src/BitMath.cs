/*
 * Computes and caches the geometry of one tile: its rectangle on the image grid, each component's
 * rectangle after subsampling, and, per component and level, the scaled resolution rectangle, band
 * rectangles, power-of-two precinct partition and code-block sizes. The constructor derives the
 * tile's column and row from its index. Initialize then resolves styles and precinct settings,
 * where instance overrides win over the stream's per-component values, which win over stream
 * defaults; it fills the per-component arrays and calls ComputeGeometry. The getters read cached
 * jagged arrays, so they are valid only after Initialize, and BuildCodeBlocks, which needs the
 * precinct counts, must follow it. CloneAbove and CloneLeft make shallow copies that share every
 * array with the source.
 */
using System;
using System.Drawing;

internal class BitMath : ICloneable
{
	/// <summary>
	/// Band edges indexed [component][level][band]; level 0 has one band and every other level has
	/// four.
	/// </summary>
	private int[][][] bandLeft;

	private int[][][] bandRight;

	private int[][][] bandTop;

	private int[][][] bandBottom;

	/// <summary>
	/// Precinct edges at a level's resolution, indexed [component][level][precinct], with precincts
	/// in raster order and columns varying fastest.
	/// </summary>
	private int[][][] precinctLeft;

	private int[][][] precinctRight;

	private int[][][] precinctTop;

	private int[][][] precinctBottom;

	/// <summary>
	/// The same precinct edges multiplied by that level's BitPlaneCounts factor.
	/// </summary>
	private int[][][] scaledPrecinctLeft;

	private int[][][] scaledPrecinctRight;

	private int[][][] scaledPrecinctTop;

	private int[][][] scaledPrecinctBottom;

	/// <summary>
	/// Resolution edges per component, with BitPlaneCount + 2 entries each, filled at the end of
	/// ComputeGeometry.
	/// </summary>
	private int[][] resolutionLeft;

	private int[][] resolutionRight;

	private int[][] resolutionTop;

	private int[][] resolutionBottom;

	/// <summary>
	/// Precinct sizes in samples, indexed [component][level].
	/// </summary>
	private int[][] precinctWidths;

	private int[][] precinctHeights;

	/// <summary>
	/// Code-block sizes in samples, indexed [component][level].
	/// </summary>
	private int[][] codeBlockHeights;

	private int[][] codeBlockWidths;

	internal CodingStyle BaseResolution;

	internal CodingStyle[] Resolutions;

	internal CodingParameters Grid;

	internal Precinct[] DefaultPrecincts;

	/// <summary>
	/// GetCodingStyle checks these before the stream's styles, so they must be set before
	/// Initialize caches Resolutions.
	/// </summary>
	public CodingStyle[] ResolutionOverrides;

	public CodingStyle BaseResolutionOverride;

	public bool[][][] CodeBlockIncluded;

	/// <summary>
	/// Filled by BuildCodeBlocks, indexed [level, component] and then by precinct.
	/// </summary>
	public BlockSet[,][] CodeBlocks;

	public System.Collections.Generic.List<TrellisGrid> Listeners = new System.Collections.Generic.List<TrellisGrid>();

	public byte[] Buffer = new byte[4096];

	/// <summary>
	/// Per component, the factor 1 &lt;&lt; (BitPlaneCount - ResolutionLevel(n)) for BitPlaneCount
	/// + 2 values of n.
	/// </summary>
	public int[][] BitPlaneCounts;

	/// <summary>
	/// Per component, the count from byteStream.GetLevelCount; per-level arrays are one entry
	/// longer.
	/// </summary>
	public int[] BitPlaneCount;

	/// <summary>
	/// Precinct counts across and down, indexed [component][level], written by ComputeGeometry.
	/// </summary>
	public int[][] BlockWidths;

	public int[][] BlockHeights;

	/// <summary>
	/// These hold the tile's column and row in the tile grid, set by the constructor.
	/// </summary>
	public int PrecinctColumn;

	public int PrecinctRow;

	public int TileIndex;

	public CodingParameters GridOverride;

	public Precinct[] PrecinctOverrides;

	public Precinct PrecinctOverride;

	public PrecinctInfo BandOverride;

	private readonly ByteStream byteStream;

	private readonly CodingParams codingParams;

	public bool IsCoded;

	public RecordHeader Component;

	public int[] LevelLeft;

	public int[] LevelRight;

	public int[] LevelTop;

	public int[] LevelBottom;

	/// <summary>
	/// Tile rectangle clipped to the image, cached by Initialize.
	/// </summary>
	public int Left;

	public int Right;

	public int Top;

	public int Bottom;

	/// <summary>
	/// Filled only in resilient error mode, keyed by the ids from BuildCodeBlocks.
	/// </summary>
	public System.Collections.Generic.Dictionary<int, BlockSet> CodeBlocksById = new System.Collections.Generic.Dictionary<int, BlockSet>();

	public System.Collections.Generic.List<TileDecoder> Segments = new System.Collections.Generic.List<TileDecoder>();

	public BitMath(ByteStream stream, int tileIndex, CodingParams parameters)
	{
		byteStream = stream;
		codingParams = parameters;
		PrecinctOverrides = new Precinct[(int)byteStream.ComponentCount()];
		ResolutionOverrides = new CodingStyle[(int)byteStream.ComponentCount()];
		// Tiles are numbered row by row: with 3 tiles across, index 7 gives column 1 and row 2.
		PrecinctColumn = (int)(tileIndex % (long)codingParams.TilesAcross());
		PrecinctRow = (int)(tileIndex / (long)codingParams.TilesAcross());
		TileIndex = tileIndex;
	}

	/// <summary>
	/// Returns the first flag byte of the resolved grid if one exists, else the default style's
	/// progression order; both are set by Initialize.
	/// </summary>
	public byte GetProgressionOrder()
	{

		if (Grid != null)
		{

            return Grid.Flags[0];
			
		}
		return BaseResolution.ProgressionOrder;
	}

	public int GetTileLeft()
	{

        // Origin plus column times tile width, computed in long and raised to the image's left
        // edge. Example: origin 0, width 256, column 2 gives 512 unless the image starts further
        // right.
        return (int)Math.Max(codingParams.TileOriginX + (long)PrecinctColumn * codingParams.TileWidth, codingParams.ImageLeft);
    }

	public int GetTileTop()
	{

        return (int)Math.Max(codingParams.TileOriginY + (long)PrecinctRow * codingParams.TileHeight, codingParams.ImageTop);
    }

	public int GetTileRight()
	{

        // The edge is exclusive: the next tile's start, lowered to the image's right edge, so edge
        // tiles can be narrower.
        return (int)Math.Min(codingParams.TileOriginX + (long)(PrecinctColumn + 1) * codingParams.TileWidth, codingParams.ImageRight);
    }

	public int GetTileBottom()
	{

        return (int)Math.Min(codingParams.TileOriginY + (long)(PrecinctRow + 1) * codingParams.TileHeight, codingParams.ImageBottom);
    }

	public Rectangle GetTileBounds()
	{

        // Uses the cached edges, so it reflects the last Initialize rather than the current
        // PrecinctRow or PrecinctColumn.
        return Rectangle.FromLTRB(Left, Top, Right, Bottom);
    }

	public BitMath CloneAbove()
	{

		// Only PrecinctRow changes; the cached edges and arrays still describe the source tile.
		BitMath copy = Clone() as BitMath;
		copy.PrecinctRow = copy.PrecinctRow - 1;

        return copy;
	}

	public BitMath CloneLeft()
	{

		BitMath copy = Clone() as BitMath;
		copy.PrecinctColumn = copy.PrecinctColumn - 1;
		return copy;
	}

	public object Clone()
	{

        // MemberwiseClone copies field values, so arrays, lists and dictionaries are shared
        // between source and copy.
        return MemberwiseClone();
    }

	public void Initialize()
	{

		// Order matters: tile edges come before component edges, which read Left through Bottom,
		// and BitPlaneCount is set before BitPlaneCounts and ComputeGeometry use it.
		int num = codingParams.ComponentCount;
        BaseResolution = GetDefaultCodingStyle();
		Grid = GetGrid();
		Left = GetTileLeft();
        Right = GetTileRight();
        Top = GetTileTop();
        Bottom = GetTileBottom();
		Resolutions = new CodingStyle[num];
		DefaultPrecincts = new Precinct[num];
		LevelLeft = new int[num];
        LevelRight = new int[num];
		LevelTop = new int[num];
        LevelBottom = new int[num];
		BitPlaneCount = new int[num];
		BlockHeights = new int[num][];
		BlockWidths = new int[num][];
		BitPlaneCounts = new int[num][];
		for (int num2 = 0; num2 < num; num2++)
		{
			Resolutions[num2] = GetCodingStyle(num2);
			DefaultPrecincts[num2] = GetPrecinct(num2);
			LevelLeft[num2] = GetComponentLeft(num2);
			LevelRight[num2] = GetComponentRight(num2);
			LevelTop[num2] = GetComponentTop(num2);
			LevelBottom[num2] = GetComponentBottom(num2);
			BitPlaneCount[num2] = GetLevelCount(num2);
			// One entry per level, from 0 to BitPlaneCount.
			int num3 = BitPlaneCount[num2] + 1;
			BlockHeights[num2] = new int[num3];
			BlockWidths[num2] = new int[num3];
			// BitPlaneCounts gets one extra entry, matching the resolution arrays in
			// ComputeGeometry.
			int num4 = num3 + 1;
			BitPlaneCounts[num2] = new int[num4];
			for (int num5 = 0; num5 < num4; num5++)
			{
				BitPlaneCounts[num2][num5] = GetLevelScale(num5, num2);
			}
		}
		ComputeGeometry();
	}

	public int CountEligibleLevels(int component, int level)
	{

		// Starts at 1 and adds one for each i below level - 1 that the style accepts, so level 0
		// or 1 gives 1. Example: level 4 checks i = 0, 1, 2; if only 1 qualifies the result is 2.
		int result = 1;
		CodingStyle style = Resolutions[component];
		for (int i = 0; i < level - 1; i++)
		{
			if (style.IsEligibleLevel(i))
			{
				result++;
			}
		}
		return result;
	}

	public PrecinctInfo GetPrecinctInfo(int component)
	{

		// The override applies to every component; otherwise the stream default is returned.
		if (BandOverride != null)
        {
					
			return BandOverride;
		}
		return byteStream.DefaultPrecinctInfo;
	}

	private void ComputeGeometry()
	{
		// Within each level the order matters: precinct sizes are stored before
		// GetPrecinctsHigh/Wide and the precinct edges read them, and unscaled precinct edges are
		// stored before the scaled ones read them back.
		int num = codingParams.ComponentCount;
		resolutionLeft = new int[num][];
		resolutionRight = new int[num][];
		resolutionTop = new int[num][];
		resolutionBottom = new int[num][];
		bandLeft = new int[num][][];
		bandRight = new int[num][][];
		bandTop = new int[num][][];
		bandBottom = new int[num][][];
		precinctWidths = new int[num][];
		precinctHeights = new int[num][];
		codeBlockWidths = new int[num][];
		codeBlockHeights = new int[num][];
		precinctLeft = new int[num][][];
		precinctRight = new int[num][][];
		precinctTop = new int[num][][];
		precinctBottom = new int[num][][];
		scaledPrecinctLeft = new int[num][][];
		scaledPrecinctRight = new int[num][][];
		scaledPrecinctTop = new int[num][][];
		scaledPrecinctBottom = new int[num][][];
		for (int i = 0; i < num; i++)
		{
            int num2 = BitPlaneCount[i] + 1;
            int num3 = num2 + 1;
            // Edges are doubled so the band formula can use one integer division by 2 * scale.
            int num4 = LevelLeft[i] * 2;
            int num5 = LevelRight[i] * 2;
            int num6 = LevelTop[i] * 2;
            int num7 = LevelBottom[i] * 2;
			resolutionLeft[i] = new int[num3];
			resolutionRight[i] = new int[num3];
			resolutionTop[i] = new int[num3];
			resolutionBottom[i] = new int[num3];
			bandLeft[i] = new int[num2][];
			bandRight[i] = new int[num2][];
			bandTop[i] = new int[num2][];
			bandBottom[i] = new int[num2][];
			precinctLeft[i] = new int[num2][];
            precinctRight[i] = new int[num2][];
            precinctTop[i] = new int[num2][];
			precinctBottom[i] = new int[num2][];
			scaledPrecinctLeft[i] = new int[num2][];
			scaledPrecinctRight[i] = new int[num2][];
			scaledPrecinctTop[i] = new int[num2][];
			scaledPrecinctBottom[i] = new int[num2][];
			precinctWidths[i] = new int[num2];
			precinctHeights[i] = new int[num2];
			codeBlockWidths[i] = new int[num2];
			codeBlockHeights[i] = new int[num2];
			CodingStyle style = Resolutions[i];
			for (int num10 = 0; num10 < num2; num10++)
			{
				// Level 0 has one band and full precinct exponents; higher levels have four bands
				// and exponents one smaller.
				int num11 = (num10 != 0) ? 1 : 0;
				int num12 = (num10 != 0) ? 3 : 0;
				// Example: a low nibble of 7 gives 128 at level 0 and 64 at any other level.
				precinctWidths[i][num10] = 1 << style.LowNibbleAt(num10) - num11;
                precinctHeights[i][num10] = 1 << style.HighNibbleAt(num10) - num11;
				codeBlockWidths[i][num10] = 1 << GetCodeBlockWidthExp(num10, i);
				codeBlockHeights[i][num10] = 1 << GetCodeBlockHeightExp(num10, i);
				int num13 = BitPlaneCounts[i][num10];
				int num14 = num13 * 2;
                bandLeft[i][num10] = new int[num12 + 1];
				bandRight[i][num10] = new int[num12 + 1];
                bandTop[i][num10] = new int[num12 + 1];
				bandBottom[i][num10] = new int[num12 + 1];
				int num16 = BlockHeights[i][num10] = GetPrecinctsHigh(num10, i);
				int num15 = BlockWidths[i][num10] = GetPrecinctsWide(num10, i);
				for (int num17 = 0; num17 < num12 + 1; num17++)
				{
					// Band edge = ceil((2 * edge - scale * offset) / (2 * scale)); edge 100, scale
					// 4, offset 1 gives ceil(196 / 8) = 25.
					bandLeft[i][num10][num17] = CeilDiv(num4 - num13 * ByteStream.BandOffsetX(num10, num17), num14);
					bandRight[i][num10][num17] = CeilDiv(num5 - num13 * ByteStream.BandOffsetX(num10, num17), num14);
					bandTop[i][num10][num17] = CeilDiv(num6 - num13 * ByteStream.BandOffsetY(num10, num17), num14);
					bandBottom[i][num10][num17] = CeilDiv(num7 - num13 * ByteStream.BandOffsetY(num10, num17), num14);
				}
				precinctLeft[i][num10] = new int[num15 * num16];
				precinctRight[i][num10] = new int[num15 * num16];
				precinctTop[i][num10] = new int[num15 * num16];
				precinctBottom[i][num10] = new int[num15 * num16];
				scaledPrecinctLeft[i][num10] = new int[num15 * num16];
				scaledPrecinctRight[i][num10] = new int[num15 * num16];
				scaledPrecinctTop[i][num10] = new int[num15 * num16];
				scaledPrecinctBottom[i][num10] = new int[num15 * num16];
				for (int num18 = 0; num18 < num15 * num16; num18++)
				{
					// Precinct k is in column k % wide and row k / wide, counted from the precinct
					// holding the resolution's left edge. Example: left 100, width 64, 3 wide, k 4
					// gives (1 + 1) * 64 = 128.
					precinctLeft[i][num10][num18] = (ComputeResolutionLeft(i, num10) / GetPrecinctWidth(i, num10) + num18 % num15) * GetPrecinctWidth(i, num10);
					// Right and bottom edges are not clipped to the resolution; clipping against
					// bands happens in the GetClipped methods.
					precinctRight[i][num10][num18] = precinctLeft[i][num10][num18] + GetPrecinctWidth(i, num10);
					precinctTop[i][num10][num18] = (ComputeResolutionTop(i, num10) / GetPrecinctHeight(i, num10) + num18 / num15) * GetPrecinctHeight(i, num10);
					precinctBottom[i][num10][num18] = precinctTop[i][num10][num18] + GetPrecinctHeight(i, num10);
					// GetPrecinctLeft takes the level before the component, matching (num10, i).
					scaledPrecinctLeft[i][num10][num18] = GetPrecinctLeft(num10, i, num18) * num13;
					scaledPrecinctRight[i][num10][num18] = GetPrecinctRight(num10, i, num18) * num13;
					scaledPrecinctTop[i][num10][num18] = GetPrecinctTop(num10, i, num18) * num13;
					scaledPrecinctBottom[i][num10][num18] = GetPrecinctBottom(num10, i, num18) * num13;
				}
			}
			for (int num8 = 0; num8 < num3; num8++)
			{
				int num9 = 1 << BitPlaneCount[i] - ByteStream.ResolutionLevel(num8);
				// These cached edges, computed from LevelLeft and its siblings, equal the Compute
				// methods' results for the same indexes.
				resolutionLeft[i][num8] = CeilDiv(LevelLeft[i], num9);
				resolutionRight[i][num8] = CeilDiv(LevelRight[i], num9);
				resolutionTop[i][num8] = CeilDiv(LevelTop[i], num9);
				resolutionBottom[i][num8] = CeilDiv(LevelBottom[i], num9);
			}
		}
	}

	public int GetLevelWidth(int i)
	{

		return LevelRight[i] - LevelLeft[i];
	}

	public int GetLevelHeight(int i)
	{

		return LevelBottom[i] - LevelTop[i];
	}

	/// <summary>
	/// Precedence: per-component override, tile-wide override, stream per-component style, stream
	/// default.
	/// </summary>
	public CodingStyle GetCodingStyle(int i)
	{

		if (ResolutionOverrides[i] != null)
		{

			return ResolutionOverrides[i];
		}
		if (BaseResolutionOverride != null)
		{

			return BaseResolutionOverride;
		}
        if (byteStream.ComponentStyles[i] != null)
		{
			return byteStream.ComponentStyles[i];
		}
		return byteStream.DefaultStyle;
	}

	/// <summary>
	/// Ignores per-component styles; Initialize uses it for the tile-wide BaseResolution.
	/// </summary>
	public CodingStyle GetDefaultCodingStyle()
	{

		if (BaseResolutionOverride != null)
        {
            return BaseResolutionOverride;
        }
		return byteStream.DefaultStyle;
	}

	public CodingParameters GetGrid()
	{

		if (GridOverride != null)
        {
            return GridOverride;
        }
		return byteStream.DefaultGrid;
	}

	/// <summary>
	/// Same precedence as GetCodingStyle, applied to precinct settings.
	/// </summary>
	public Precinct GetPrecinct(int i)
	{

		if (PrecinctOverrides[i] != null)
		{

			return PrecinctOverrides[i];
		}
		if (PrecinctOverride != null)
		{
			return PrecinctOverride;
		}
		if (byteStream.ComponentPrecincts[i] != null)
        {
            return byteStream.ComponentPrecincts[i];
        }
		return byteStream.DefaultPrecinct;
	}

	/// <summary>
	/// Level comes first, component second; the result is 0 when the level's resolution is empty in
	/// either direction.
	/// </summary>
	public int GetPrecinctCount(int i, int j)
	{

        return BlockWidths[j][i] * BlockHeights[j][i];
    }

	public int GetComponentLeft(int component)
	{

		return Left / codingParams.SubsamplingX[component];
	}

	public int GetComponentTop(int component)
	{
		return Top / codingParams.SubsamplingY[component];
	}

	/// <summary>
	/// (Right - 1) / s + 1 is the ceiling of Right / s for positive Right; Right 257 with s 2 gives
	/// 129.
	/// </summary>
	public int GetComponentRight(int component)
	{

		return (Right - 1) / codingParams.SubsamplingX[component] + 1;
	}

	public int GetComponentBottom(int component)
	{

		return (Bottom - 1) / codingParams.SubsamplingY[component] + 1;
	}

	public Rectangle GetResolutionBounds(int i, int j)
	{

		return Rectangle.FromLTRB(GetResolutionLeft(i, j), GetResolutionTop(i, j), GetResolutionRight(i, j), GetResolutionBottom(i, j));
	}

	public int GetLevelCount(int component)
	{

		return byteStream.GetLevelCount(this, component);
	}

	/// <summary>
	/// Recomputes from the current component edges rather than the cache; ComputeGeometry calls
	/// this while the cache is being built.
	/// </summary>
	public int ComputeResolutionLeft(int i, int j)
	{
		return CeilDiv(GetComponentLeft(i), 1 << BitPlaneCount[i] - ByteStream.ResolutionLevel(j));
	}

	public int GetResolutionLeft(int i, int j)
	{
		return resolutionLeft[i][j];
	}

	public int ComputeResolutionTop(int i, int j)
	{
		return CeilDiv(GetComponentTop(i), 1 << BitPlaneCount[i] - ByteStream.ResolutionLevel(j));
	}

	public int GetResolutionTop(int i, int j)
	{
		return resolutionTop[i][j];
	}

	public int ComputeResolutionRight(int i, int j)
	{
		return CeilDiv(GetComponentRight(i), 1 << BitPlaneCount[i] - ByteStream.ResolutionLevel(j));
	}

	public int GetResolutionRight(int i, int j)
	{
		return resolutionRight[i][j];
	}

	public int ComputeResolutionBottom(int i, int j)
	{
		return CeilDiv(GetComponentBottom(i), 1 << BitPlaneCount[i] - ByteStream.ResolutionLevel(j));
	}

	public int GetResolutionBottom(int i, int j)
	{
		return resolutionBottom[i][j];
	}

	public int GetBandLeft(int i, int j, int k)
	{
		return bandLeft[i][j][k];
	}

	public int GetBandRight(int i, int j, int k)
	{
		return bandRight[i][j][k];
	}

	public int GetBandTop(int i, int j, int k)
	{
		return bandTop[i][j][k];
	}

	public int GetBandBottom(int i, int j, int k)
	{

        return bandBottom[i][j][k];
	}

	internal int GetLevelScale(int i, int j)
	{
		int num = BitPlaneCount[j] - ByteStream.ResolutionLevel(i);
		return 1 << num;
	}

	public int GetPrecinctsWide(int i, int j)
	{
		// Counts precincts touched by [left, right): ceil(right / pw) - floor(left / pw). Example:
		// 100 to 300 with width 64 gives 5 - 1 = 4.
		int num = ComputeResolutionLeft(j, i);
		int num2 = ComputeResolutionRight(j, i);
		if (num == num2)
		{
			return 0;
		}
		return CeilDiv(num2, GetPrecinctWidth(j, i)) - num / GetPrecinctWidth(j, i);
	}

	public int GetPrecinctsHigh(int level, int component)
	{
		int num = ComputeResolutionTop(component, level);
		int num2 = ComputeResolutionBottom(component, level);
		if (num == num2)
		{
			return 0;
		}
		return CeilDiv(num2, GetPrecinctHeight(component, level)) - num / GetPrecinctHeight(component, level);
	}

	public int GetCodeBlockWidthExp(int i, int j)
	{
		int num = Resolutions[j].LowNibbleAt(i);
        // Style exponent plus 2, capped by the precinct exponent at this level, so a code block
        // never exceeds its precinct. Example: style 4 and nibble 7 at level 1 give min(6, 6) = 6,
        // that is 64.
        return System.Math.Min(Resolutions[j].CodeBlockWidthExp + 2, num - ((i != 0) ? 1 : 0));
	}

	public int GetCodeBlockHeightExp(int i, int j)
	{
		int num = Resolutions[j].HighNibbleAt(i);
		return System.Math.Min(Resolutions[j].CodeBlockHeightExp + 2, num - ((i != 0) ? 1 : 0));
	}

	public int GetPrecinctWidth(int i, int j)
	{
		return precinctWidths[i][j];
	}

	public int GetPrecinctHeight(int i, int j)
	{
		return precinctHeights[i][j];
	}

	/// <summary>
	/// Arguments are (level, component, precinct), swapped relative to the arrays'
	/// [component][level][precinct].
	/// </summary>
	public int GetScaledPrecinctLeft(int i, int j, int k)
	{
		return scaledPrecinctLeft[j][i][k];
	}

	public int GetScaledPrecinctTop(int i, int j, int k)
	{
		return scaledPrecinctTop[j][i][k];
	}

	public int GetScaledPrecinctRight(int i, int j, int k)
	{
		return scaledPrecinctRight[j][i][k];
	}

	public int GetScaledPrecinctBottom(int i, int j, int k)
	{
		return scaledPrecinctBottom[j][i][k];
	}

	public int GetPrecinctLeft(int i, int j, int k)
	{
		return precinctLeft[j][i][k];
	}

	public int GetPrecinctRight(int i, int j, int k)
	{
		return precinctRight[j][i][k];
	}

	public int GetPrecinctTop(int i, int j, int k)
	{
		return precinctTop[j][i][k];
	}

	public int GetPrecinctBottom(int i, int j, int k)
	{
		return precinctBottom[j][i][k];
	}

	/// <summary>
	/// Intersection of band l and precinct k at level i of component j; without overlap, right can
	/// come out below left.
	/// </summary>
	public int GetClippedLeft(int i, int j, int k, int l)
	{
		return Math.Max(GetBandLeft(j, i, l), GetPrecinctLeft(i, j, k));
	}

	public int GetClippedRight(int i, int j, int k, int l)
	{
		return Math.Min(GetBandRight(j, i, l), GetPrecinctRight(i, j, k));
	}

	public int GetClippedTop(int i, int j, int k, int l)
	{
		return Math.Max(GetBandTop(j, i, l), GetPrecinctTop(i, j, k));
	}

	public int GetClippedBottom(int i, int j, int k, int l)
	{
		return Math.Min(GetBandBottom(j, i, l), GetPrecinctBottom(i, j, k));
	}

	/// <summary>
	/// Code-block columns covering the clipped region on a grid aligned to the block width.
	/// Example: clip 100 to 150 with width 64 gives ceil(150 / 64) - 100 / 64 = 3 - 1 = 2.
	/// </summary>
	public int GetCodeBlocksWide(int i, int j, int k, int l)
	{
		int num = 1 << GetCodeBlockWidthExp(i, j);
		return CeilDiv(GetClippedRight(i, j, k, l), num) - GetClippedLeft(i, j, k, l) / num;
	}

	public int GetCodeBlocksHigh(int i, int j, int k, int l)
	{
		int num = 1 << GetCodeBlockHeightExp(i, j);
		// Same as GetCodeBlocksWide vertically, with the clip edges computed inline.
		return CeilDiv(Math.Min(GetBandBottom(j, i, l), GetPrecinctBottom(i, j, k)), num) - Math.Max(GetBandTop(j, i, l), GetPrecinctTop(i, j, k)) / num;
	}

	public int GetCodeBlockHeight(int i, int j)
	{
		return codeBlockHeights[j][i];
	}

	public int GetCodeBlockWidth(int i, int j)
	{
		return codeBlockWidths[j][i];
	}

	public static int CeilDiv(int i, int j)
	{
		// Gives the ceiling only for non-negative i and positive j, because C# integer division
		// truncates toward zero; j of 0 throws.
		return (i + j - 1) / j;
	}

	public static int CeilDiv(long i, int j)
	{
		// Adds in long so that i near int.MaxValue does not overflow before the division.
		return (int)((i + j - 1L) / j);
	}

	public void BuildCodeBlocks(ByteStream.AccessMode mode)
	{
		// Needs Initialize first, because precinct counts come from BlockWidths and BlockHeights.
		int maxLevels = 0;
		for (int c = 0; c < codingParams.ComponentCount; c++)
		{
			maxLevels = Math.Max(maxLevels, Resolutions[c].DecompositionLevels);
		}
		// Sized by the largest level count, so components with fewer levels leave their higher
		// rows null.
		CodeBlocks = new BlockSet[maxLevels + 1, (int)codingParams.ComponentCount][];
		for (int component = 0; component < codingParams.ComponentCount; component++)
		{
			byte levels = Resolutions[component].DecompositionLevels;
			// sequence runs across all levels of one component and restarts for the next
			// component.
			int sequence = 0;
			for (int level = 0; level <= levels; level++)
			{
				int count = GetPrecinctCount(level, component);
				CodeBlocks[level, component] = new BlockSet[count];
				for (int index = 0; index < count; index++)
				{
					BlockSet blockSet = CodeBlocks[level, component][index] = new BlockSet(level, component, index, byteStream, this);
					// id = TileIndex + (component + sequence * components) * tiles, distinct per
					// tile, component and sequence while TileIndex is below the tile count.
					// Example: tile 5, 3 components, 4 tiles, component 1, sequence 2 gives 5 + 7
					// * 4 = 33.
					int id = (int)(TileIndex + (component + sequence++ * byteStream.ComponentCount()) * (long)byteStream.Parameters.TilesAcross() * (long)byteStream.Parameters.TilesDown());
					blockSet.Id = id;
					if (byteStream.ErrorHandling == ErrorLevel.Resilient)
					{
						// Dictionary.Add throws on a repeated id, so a second call on the same
						// instance in resilient mode fails.
						CodeBlocksById.Add(id, blockSet);
					}
				}
			}
		}
		byteStream.Log("end of routine");
	}

	public Rectangle GetCodeBlockBounds(int i, int j, int k, int l, int m, int n)
    {
		// l and m are the block's column and row within the clipped region; its grid cell is cut
		// to that region. Example: clip left 100, width 64, l 1 gives cell 2, columns 128 to 192,
		// trimmed to 150 if the clip ends there.
		int num = GetClippedLeft(i, j, k, n) / GetCodeBlockWidth(i, j) + l;
		int num2 = GetClippedTop(i, j, k, n) / GetCodeBlockHeight(i, j) + m;
		int num3 = System.Math.Max(num * GetCodeBlockWidth(i, j), GetClippedLeft(i, j, k, n));
		int num4 = System.Math.Min((num + 1) * GetCodeBlockWidth(i, j), GetClippedRight(i, j, k, n));
		int num5 = System.Math.Max(num2 * GetCodeBlockHeight(i, j), GetClippedTop(i, j, k, n));
		int num6 = System.Math.Min((num2 + 1) * GetCodeBlockHeight(i, j), GetClippedBottom(i, j, k, n));
		return Rectangle.FromLTRB(num3, num5, num4, num6);
	}

	internal void OptimizeListeners(bool flag)
	{
		// Passes the flag to each registered grid in list order.
		foreach (TrellisGrid grid in Listeners)
		{
			grid.Optimize(flag);
		}
	}
}
