/*
 * Holds the geometry of one tile of a multi-component image and builds lookup tables that map it
 * down through components, resolution levels, sub-bands, precincts and code blocks. The
 * constructor fixes the tile's grid position from its index. Initialise must run next: it resolves
 * component, coding-style and resolution settings (tile overrides first, then archive defaults),
 * caches the tile edges clipped to the image, and fills the per-component tables that
 * BuildPrecinctTables reads. Most Get* accessors only index those cached arrays, while Compute*
 * and Count* recompute from the tile edges. CreateCodeBlocks then allocates CodeBlock objects and
 * registers them under numeric keys.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Versioning;
using WelroVo;
internal class Tile : ICloneable
{
	/// <summary>
	/// Sub-band bounds are indexed [component][level][band]. Level 0 has one band; every other
	/// level has four.
	/// </summary>
	private int[][][] subbandX0s;

	private int[][][] subbandX1s;

	private int[][][] subbandY0s;

	private int[][][] subbandY1s;

	/// <summary>
	/// Precinct bounds are indexed [component][level][precinct], with precincts numbered row by
	/// row. They are aligned to the precinct grid and are not clipped to the resolution edges.
	/// </summary>
	private int[][][] precinctX0s;

	private int[][][] precinctX1s;

	private int[][][] precinctY0s;

	private int[][][] precinctY1s;

	/// <summary>
	/// These are the precinct bounds multiplied by that level's scale factor from BitPlaneCounts.
	/// </summary>
	private int[][][] scaledX0s;

	private int[][][] scaledX1s;

	private int[][][] scaledY0s;

	private int[][][] scaledY1s;

	/// <summary>
	/// Resolution bounds are indexed [component][level]. Each component row has ResolutionLevels +
	/// 2 entries.
	/// </summary>
	private int[][] resolutionX0s;

	private int[][] resolutionX1s;

	private int[][] resolutionY0s;

	private int[][] resolutionY1s;

	private int[][] precinctWidths;

	private int[][] precinctHeights;

	private int[][] blockHeights;

	private int[][] blockWidths;

	internal TileComponent DefaultComponent;

	internal TileComponent[] Components;

	internal BlockTable DefaultCodingStyle;

	internal Resolution[] DefaultResolutions;

	public TileComponent[] ComponentOverrides;

	public TileComponent OverrideComponent;

	/// <summary>
	/// Only the per-level array is filled by this class. Its [maxLevels + 1, component] grid has
	/// null slots for levels beyond a component's own DecompositionLevels.
	/// </summary>
	public bool[][][] CodeBlockIncluded;

	public CodeBlock[,][] CodeBlockGrid;

	private readonly Archive archive;

	/// <summary>
	/// Each slot holds the power-of-two scale factor from GetScale, not a count. The array has
	/// ResolutionLevels + 2 entries per component.
	/// </summary>
	public int[][] BitPlaneCounts;

	public int[] ResolutionLevels;

	/// <summary>
	/// Despite the name, this holds the number of precinct columns for each [component][level];
	/// CodeBlockWidths holds the number of precinct rows.
	/// </summary>
	public int[][] CodeBlockHeights;

	public int[][] CodeBlockWidths;

	public int TileColumn;

	public int TileRow;

	public int TileIndex;

	public BlockTable TileCodingStyle;

	public Resolution[] Resolutions;

	public Resolution OverrideResolution;

	public Quantization QuantizationOverride;

	public bool IsLastTile;

	private readonly SizeParams sizeParams;

	public List<Lattice> Listeners = new List<Lattice>();

	public byte[] Buffer = new byte[4096];

	/// <summary>
	/// Keys come from the formula in CreateCodeBlocks. Entries are added only when the archive uses
	/// default settings.
	/// </summary>
	public Dictionary<int, CodeBlock> CodeBlockByOffset = new Dictionary<int, CodeBlock>();

	public List<Route> Markers = new List<Route>();

	public ChunkHeader Header;

	public int[] ComponentX0s;

	public int[] ComponentX1s;

	public int[] ComponentY0s;

	public int[] ComponentY1s;

	public int TileLeft;

	public int TileRight;

	public int TileTop;

	public int TileBottom;

	/// <summary>
	/// Both per-component override arrays are sized from the archive's component count. Example:
	/// with 4 tiles across, index 9 gives column 1 and row 2. A zero tile count across throws
	/// DivideByZeroException.
	/// </summary>
	public Tile(Archive owner, int index, SizeParams size)
	{
		archive = owner;
		sizeParams = size;
		Resolutions = new Resolution[(int)archive.GetComponentCount()];
		ComponentOverrides = new TileComponent[(int)archive.GetComponentCount()];
		TileColumn = (int)(index % (long)sizeParams.GetTilesAcross());
		TileRow = (int)(index / (long)sizeParams.GetTilesAcross());
		TileIndex = index;
	}

	/// <summary>
	/// This reads fields set by Initialise. The coding style's first offset wins; the component's
	/// FirstOffset is used only when no coding style resolved.
	/// </summary>
	public byte GetFirstOffset()
	{
		BlockTable obj = DefaultCodingStyle;
		if (obj != null)
		{
			return obj.Offsets[0];
		}
		return DefaultComponent.FirstOffset;
	}

	/// <summary>
	/// The tile grid edge is clamped to the image. Example: TileX0 0, width 256 and column 2 give
	/// 512; if ImageX0 is 600, the result is 600.
	/// </summary>
	public int ComputeLeft()
	{
		return (int)Math.Max(sizeParams.TileX0 + TileColumn * sizeParams.TileWidth, (long)sizeParams.ImageX0);
	}

	public int ComputeTop()
	{
		return (int)Math.Max(sizeParams.TileY0 + TileRow * sizeParams.TileHeight, (long)sizeParams.ImageY0);
	}

	/// <summary>
	/// The right and bottom edges are exclusive. They are clamped to the image's far edge, so the
	/// last row or column of tiles may be narrower.
	/// </summary>
	public int ComputeRight()
	{
		return (int)Math.Min(sizeParams.TileX0 + (TileColumn + 1) * sizeParams.TileWidth, (long)sizeParams.ImageX1);
	}

	public int ComputeBottom()
	{
		return (int)Math.Min(sizeParams.TileY0 + (TileRow + 1) * sizeParams.TileHeight, (long)sizeParams.ImageY1);
	}

	/// <summary>
	/// This uses the cached edges, which stay zero until Initialise runs.
	/// </summary>
	public Rectangle GetBounds()
	{
		return Rectangle.FromLTRB(TileLeft, TileTop, TileRight, TileBottom);
	}

	/// <summary>
	/// The clone is shallow: arrays, lists, Buffer and the dictionary are shared with the source.
	/// Only the row or column changes, and TileIndex and the cached edges keep the source's values.
	/// </summary>
	public Tile CloneAbove()
	{
		Tile tile = Clone() as Tile;
		tile.TileRow--;
		return tile;
	}

	public Tile CloneLeft()
	{
		Tile tile = Clone() as Tile;
		tile.TileColumn--;
		return tile;
	}

	public object Clone()
	{
		return MemberwiseClone();
	}

	public void Initialise()
	{
		// The order matters here. The tile edges must be cached before the GetComponent* calls,
		// because those read TileLeft and TileTop. ResolutionLevels must be set before GetScale,
		// and Components must be filled before BuildPrecinctTables.
		int num = sizeParams.ComponentCount;
		DefaultComponent = GetDefaultComponent();
		DefaultCodingStyle = GetCodingStyle();
		TileLeft = ComputeLeft();
		TileRight = ComputeRight();
		TileTop = ComputeTop();
		TileBottom = ComputeBottom();
		Components = new TileComponent[num];
		DefaultResolutions = new Resolution[num];
		ComponentX0s = new int[num];
		ComponentX1s = new int[num];
		ComponentY0s = new int[num];
		ComponentY1s = new int[num];
		ResolutionLevels = new int[num];
		CodeBlockWidths = new int[num][];
		CodeBlockHeights = new int[num][];
		BitPlaneCounts = new int[num][];
		int num2 = 0;
		while (num2 < num)
		{
			Components[num2] = GetComponent(num2);
			DefaultResolutions[num2] = GetResolution(num2);
			ComponentX0s[num2] = GetComponentX0(num2);
			ComponentX1s[num2] = GetComponentX1(num2);
			ComponentY0s[num2] = GetComponentY0(num2);
			ComponentY1s[num2] = GetComponentY1(num2);
			ResolutionLevels[num2] = GetResolutionLevelCount(num2);
			// num3 is the number of levels indexed 0..ResolutionLevels. The scale table gets one
			// extra slot.
			int num3 = ResolutionLevels[num2] + 1;
			CodeBlockWidths[num2] = new int[num3];
			CodeBlockHeights[num2] = new int[num3];
			int num4 = num3 + 1;
			BitPlaneCounts[num2] = new int[num4];
			int num5 = 0;
			while (num5 < num4)
			{
				BitPlaneCounts[num2][num5] = GetScale(num5, num2);
				num5++;
			}
			num2++;
		}
		BuildPrecinctTables();
	}

	/// <summary>
	/// The count starts at 1 and adds one for each index 0..limit-2 where HasEntry is true. A limit
	/// of 1 or less therefore returns 1.
	/// </summary>
	public int CountEntries(int component, int limit)
	{
		TileComponent tileComponent = Components[component];
		int num = 1;
		for (int i = 0; i < limit - 1; i++)
		{
			if (tileComponent.HasEntry(i))
			{
				num++;
			}
		}
		return num;
	}

	/// <summary>
	/// The component argument is not consulted. The tile override wins over the archive default.
	/// </summary>
	public Quantization GetQuantization(int component)
	{
		return QuantizationOverride ?? archive.DefaultQuantization;
	}

	private void BuildPrecinctTables()
	{
		int num = sizeParams.ComponentCount;
		resolutionX0s = new int[num][];
		resolutionX1s = new int[num][];
		resolutionY0s = new int[num][];
		resolutionY1s = new int[num][];
		subbandX0s = new int[num][][];
		subbandX1s = new int[num][][];
		subbandY0s = new int[num][][];
		subbandY1s = new int[num][][];
		precinctWidths = new int[num][];
		precinctHeights = new int[num][];
		blockWidths = new int[num][];
		blockHeights = new int[num][];
		precinctX0s = new int[num][][];
		precinctX1s = new int[num][][];
		precinctY0s = new int[num][][];
		precinctY1s = new int[num][][];
		scaledX0s = new int[num][][];
		scaledX1s = new int[num][][];
		scaledY0s = new int[num][][];
		scaledY1s = new int[num][][];
		for (int i = 0; i < num; i++)
		{
			// num2 covers levels 0..ResolutionLevels, while the resolution bound arrays get one
			// more slot (num3). num4..num7 are the component bounds doubled so that sub-band
			// offsets can be applied in half units.
			int num2 = ResolutionLevels[i] + 1;
			int num3 = num2 + 1;
			int num4 = ComponentX0s[i] * 2;
			int num5 = ComponentX1s[i] * 2;
			int num6 = ComponentY0s[i] * 2;
			int num7 = ComponentY1s[i] * 2;
			resolutionX0s[i] = new int[num3];
			resolutionX1s[i] = new int[num3];
			resolutionY0s[i] = new int[num3];
			resolutionY1s[i] = new int[num3];
			subbandX0s[i] = new int[num2][];
			subbandX1s[i] = new int[num2][];
			subbandY0s[i] = new int[num2][];
			subbandY1s[i] = new int[num2][];
			precinctX0s[i] = new int[num2][];
			precinctX1s[i] = new int[num2][];
			precinctY0s[i] = new int[num2][];
			precinctY1s[i] = new int[num2][];
			scaledX0s[i] = new int[num2][];
			scaledX1s[i] = new int[num2][];
			scaledY0s[i] = new int[num2][];
			scaledY1s[i] = new int[num2][];
			precinctWidths[i] = new int[num2];
			precinctHeights[i] = new int[num2];
			blockWidths[i] = new int[num2];
			blockHeights[i] = new int[num2];
			TileComponent tileComponent = Components[i];
			for (int n = 0; n < num3; n++)
			{
				// The divisor is 2 to the power (ResolutionLevels minus GetLevel(n)), and each
				// bound is rounded up. Example: component X0 100, 3 levels and GetLevel(n) 1 give
				// a divisor of 4, so X0 is 25.
				int num8 = 1 << ResolutionLevels[i] - Archive.GetLevel(n);
				resolutionX0s[i][n] = DivideRoundUp(ComponentX0s[i], num8);
				resolutionX1s[i][n] = DivideRoundUp(ComponentX1s[i], num8);
				resolutionY0s[i][n] = DivideRoundUp(ComponentY0s[i], num8);
				resolutionY1s[i][n] = DivideRoundUp(ComponentY1s[i], num8);
			}
			for (int j = 0; j < num2; j++)
			{
				// Precinct exponents drop by one above level 0. Level 0 keeps a single band (k =
				// 0), and every other level gets bands 0..3.
				int num9 = ((j == 0) ? 0 : 1);
				int num10 = ((j == 0) ? 0 : 3);
				precinctWidths[i][j] = 1 << tileComponent.GetPrecinctWidthExponent(j) - num9;
				precinctHeights[i][j] = 1 << tileComponent.GetPrecinctHeightExponent(j) - num9;
				blockWidths[i][j] = 1 << GetCodeBlockWidthExponent(j, i);
				blockHeights[i][j] = 1 << GetCodeBlockHeightExponent(j, i);
				int num11 = BitPlaneCounts[i][j];
				int num12 = num11 * 2;
				subbandX0s[i][j] = new int[num10 + 1];
				subbandX1s[i][j] = new int[num10 + 1];
				subbandY0s[i][j] = new int[num10 + 1];
				subbandY1s[i][j] = new int[num10 + 1];
				// These counts call GetPrecinctHeight and GetPrecinctWidth, so the precinct sizes
				// above must already be stored for this level.
				int num13 = (CodeBlockWidths[i][j] = CountPrecinctsDown(j, i));
				int num14 = (CodeBlockHeights[i][j] = CountPrecinctsAcross(j, i));
				int num15 = num13 * num14;
				for (int k = 0; k <= num10; k++)
				{
					// This is ceil((2*x - scale*offset) / (2*scale)). Example: x 10, scale 2 and
					// offset 1 give ceil(18/4) = 5.
					subbandX0s[i][j][k] = DivideRoundUp(num4 - num11 * Archive.GetBandOffsetX(j, k), num12);
					subbandX1s[i][j][k] = DivideRoundUp(num5 - num11 * Archive.GetBandOffsetX(j, k), num12);
					subbandY0s[i][j][k] = DivideRoundUp(num6 - num11 * Archive.GetBandOffsetY(j, k), num12);
					subbandY1s[i][j][k] = DivideRoundUp(num7 - num11 * Archive.GetBandOffsetY(j, k), num12);
				}
				precinctX0s[i][j] = new int[num15];
				precinctX1s[i][j] = new int[num15];
				precinctY0s[i][j] = new int[num15];
				precinctY1s[i][j] = new int[num15];
				scaledX0s[i][j] = new int[num15];
				scaledX1s[i][j] = new int[num15];
				scaledY0s[i][j] = new int[num15];
				scaledY1s[i][j] = new int[num15];
				// Precinct m sits at column m % num14 and row m / num14, counted from the grid
				// cell holding the resolution origin. Example: resolution X0 37, width 16 and
				// column 1 give 48..64.
				for (int m = 0; m < num15; m++)
				{
					precinctX0s[i][j][m] = (GetResolutionX0(i, j) / GetPrecinctWidth(i, j) + m % num14) * GetPrecinctWidth(i, j);
					precinctX1s[i][j][m] = precinctX0s[i][j][m] + GetPrecinctWidth(i, j);
					precinctY0s[i][j][m] = (GetResolutionY0(i, j) / GetPrecinctHeight(i, j) + m / num14) * GetPrecinctHeight(i, j);
					precinctY1s[i][j][m] = precinctY0s[i][j][m] + GetPrecinctHeight(i, j);
					// This reads the unscaled bounds written just above, so the four precinct
					// lines must come first. Note the argument order (level, component, precinct)
					// differs from GetPrecinctWidth.
					scaledX0s[i][j][m] = GetPrecinctX0(j, i, m) * num11;
					scaledX1s[i][j][m] = GetPrecinctX1(j, i, m) * num11;
					scaledY0s[i][j][m] = GetPrecinctY0(j, i, m) * num11;
					scaledY1s[i][j][m] = GetPrecinctY1(j, i, m) * num11;
				}
			}
		}
	}

	public int GetComponentWidth(int component)
	{
		// This is valid only after Initialise has cached the component bounds.
		return ComponentX1s[component] - ComponentX0s[component];
	}

	public int GetComponentHeight(int component)
	{
		return ComponentY1s[component] - ComponentY0s[component];
	}

	/// <summary>
	/// Precedence runs from the tile's per-component override, to the tile-wide override, to the
	/// archive's per-component style, to the archive default.
	/// </summary>
	public TileComponent GetComponent(int component)
	{
		if (ComponentOverrides[component] != null)
		{
			return ComponentOverrides[component];
		}
		if (OverrideComponent != null)
		{
			return OverrideComponent;
		}
		if (archive.ComponentStyles[component] == null)
		{
			return archive.DefaultComponent;
		}
		return archive.ComponentStyles[component];
	}

	public TileComponent GetDefaultComponent()
	{
		return OverrideComponent ?? archive.DefaultComponent;
	}

	public BlockTable GetCodingStyle()
	{
		return TileCodingStyle ?? archive.CodingStyle;
	}

	/// <summary>
	/// The fallback order matches GetComponent: per-component, then tile-wide, then archive
	/// per-component, then archive default.
	/// </summary>
	public Resolution GetResolution(int component)
	{
		if (Resolutions[component] != null)
		{
			return Resolutions[component];
		}
		if (OverrideResolution != null)
		{
			return OverrideResolution;
		}
		if (archive.ComponentResolutions[component] == null)
		{
			return archive.DefaultResolution;
		}
		return archive.ComponentResolutions[component];
	}

	/// <summary>
	/// The result is rows times columns. It is zero when the resolution at that level is empty.
	/// </summary>
	public int GetPrecinctCount(int level, int component)
	{
		return CodeBlockHeights[component][level] * CodeBlockWidths[component][level];
	}

	public int GetComponentX0(int component)
	{
		// The start is rounded down, while the exclusive end below is rounded up. Example:
		// TileRight 513 with subsampling 2 gives (512 / 2) + 1 = 257.
		return TileLeft / sizeParams.SubsamplingX[component];
	}

	public int GetComponentY0(int component)
	{
		return TileTop / sizeParams.SubsamplingY[component];
	}

	public int GetComponentX1(int component)
	{
		return (TileRight - 1) / sizeParams.SubsamplingX[component] + 1;
	}

	public int GetComponentY1(int component)
	{
		return (TileBottom - 1) / sizeParams.SubsamplingY[component] + 1;
	}

	public Rectangle GetResolutionBounds(int component, int level)
	{
		return Rectangle.FromLTRB(GetResolutionX0(component, level), GetResolutionY0(component, level), GetResolutionX1(component, level), GetResolutionY1(component, level));
	}

	public int GetResolutionLevelCount(int component)
	{
		return archive.GetResolutionLevels(this, component);
	}

	/// <summary>
	/// Unlike GetResolutionX0, this recomputes from the tile edges instead of the cached table, so
	/// it works while BuildPrecinctTables is still filling that table.
	/// </summary>
	public int ComputeResolutionX0(int component, int level)
	{
		int num = 1 << ResolutionLevels[component] - Archive.GetLevel(level);
		return DivideRoundUp(GetComponentX0(component), num);
	}

	public int GetResolutionX0(int component, int level)
	{
		return resolutionX0s[component][level];
	}

	public int ComputeResolutionY0(int component, int level)
	{
		int num = 1 << ResolutionLevels[component] - Archive.GetLevel(level);
		return DivideRoundUp(GetComponentY0(component), num);
	}

	public int GetResolutionY0(int component, int level)
	{
		return resolutionY0s[component][level];
	}

	public int ComputeResolutionX1(int component, int level)
	{
		int num = 1 << ResolutionLevels[component] - Archive.GetLevel(level);
		return DivideRoundUp(GetComponentX1(component), num);
	}

	public int GetResolutionX1(int component, int level)
	{
		return resolutionX1s[component][level];
	}

	public int ComputeResolutionY1(int component, int level)
	{
		int num = 1 << ResolutionLevels[component] - Archive.GetLevel(level);
		return DivideRoundUp(GetComponentY1(component), num);
	}

	public int GetResolutionY1(int component, int level)
	{
		return resolutionY1s[component][level];
	}

	public int GetSubbandX0(int component, int level, int band)
	{
		return subbandX0s[component][level][band];
	}

	public int GetSubbandX1(int component, int level, int band)
	{
		return subbandX1s[component][level][band];
	}

	public int GetSubbandY0(int component, int level, int band)
	{
		return subbandY0s[component][level][band];
	}

	public int GetSubbandY1(int component, int level, int band)
	{
		return subbandY1s[component][level][band];
	}

	/// <summary>
	/// Example: with 5 resolution levels and GetLevel(level) returning 2, the scale is 1 &lt;&lt; 3
	/// = 8.
	/// </summary>
	internal int GetScale(int level, int component)
	{
		int num = ResolutionLevels[component] - Archive.GetLevel(level);
		return 1 << num;
	}

	/// <summary>
	/// An empty resolution returns 0. Otherwise the count is ceil(x1/pw) - floor(x0/pw). Example:
	/// x0 37, x1 100 and pw 16 give 7 - 2 = 5.
	/// </summary>
	public int CountPrecinctsAcross(int level, int component)
	{
		int num = ComputeResolutionX0(component, level);
		int num2 = ComputeResolutionX1(component, level);
		if (num == num2)
		{
			return 0;
		}
		return DivideRoundUp(num2, GetPrecinctWidth(component, level)) - num / GetPrecinctWidth(component, level);
	}

	public int CountPrecinctsDown(int level, int component)
	{
		int num = ComputeResolutionY0(component, level);
		int num2 = ComputeResolutionY1(component, level);
		if (num == num2)
		{
			return 0;
		}
		return DivideRoundUp(num2, GetPrecinctHeight(component, level)) - num / GetPrecinctHeight(component, level);
	}

	/// <summary>
	/// The code-block exponent is capped by the precinct exponent, which is reduced by one above
	/// level 0. Example: CodeBlockWidthExponent 4 gives 6; a precinct exponent of 15 at level 2
	/// gives 14, so the block is 64 wide.
	/// </summary>
	public int GetCodeBlockWidthExponent(int level, int component)
	{
		int a = Components[component].CodeBlockWidthExponent + 2;
		int num = Components[component].GetPrecinctWidthExponent(level);
		int num2;
		if (level == 0)
		{
			num2 = 0;
		}
		else
		{
			num2 = 1;
		}
		return Math.Min(a, num - num2);
	}

	public int GetCodeBlockHeightExponent(int level, int component)
	{
		int b = Components[component].CodeBlockHeightExponent + 2;
		int num = Components[component].GetPrecinctHeightExponent(level);
		int num2;
		if (level == 0)
		{
			num2 = 0;
		}
		else
		{
			num2 = 1;
		}
		return Math.Min(b, num - num2);
	}

	public int GetPrecinctWidth(int component, int level)
	{
		return precinctWidths[component][level];
	}

	public int GetPrecinctHeight(int component, int level)
	{
		return precinctHeights[component][level];
	}

	public int GetScaledPrecinctX0(int level, int component, int precinct)
	{
		return scaledX0s[component][level][precinct];
	}

	public int GetScaledPrecinctY0(int level, int component, int precinct)
	{
		return scaledY0s[component][level][precinct];
	}

	public int GetScaledPrecinctX1(int level, int component, int precinct)
	{
		return scaledX1s[component][level][precinct];
	}

	public int GetScaledPrecinctY1(int level, int component, int precinct)
	{
		return scaledY1s[component][level][precinct];
	}

	public int GetPrecinctX0(int level, int component, int precinct)
	{
		return precinctX0s[component][level][precinct];
	}

	public int GetPrecinctX1(int level, int component, int precinct)
	{
		return precinctX1s[component][level][precinct];
	}

	public int GetPrecinctY0(int level, int component, int precinct)
	{
		return precinctY0s[component][level][precinct];
	}

	public int GetPrecinctY1(int level, int component, int precinct)
	{
		return precinctY1s[component][level][precinct];
	}

	/// <summary>
	/// These four methods intersect the sub-band with the precinct. At level 0 only band 0 exists,
	/// so any other band index there is out of range.
	/// </summary>
	public int GetClippedX0(int level, int component, int precinct, int band)
	{
		return Math.Max(GetSubbandX0(component, level, band), GetPrecinctX0(level, component, precinct));
	}

	public int GetClippedX1(int level, int component, int precinct, int band)
	{
		return Math.Min(GetSubbandX1(component, level, band), GetPrecinctX1(level, component, precinct));
	}

	public int GetClippedY0(int level, int component, int precinct, int band)
	{
		return Math.Max(GetSubbandY0(component, level, band), GetPrecinctY0(level, component, precinct));
	}

	public int GetClippedY1(int level, int component, int precinct, int band)
	{
		return Math.Min(GetSubbandY1(component, level, band), GetPrecinctY1(level, component, precinct));
	}

	/// <summary>
	/// This is the number of code-block grid cells the clipped region touches: ceil(x1/cbw) -
	/// floor(x0/cbw).
	/// </summary>
	public int CountCodeBlocksAcross(int level, int component, int precinct, int band)
	{
		int num = 1 << GetCodeBlockWidthExponent(level, component);
		return DivideRoundUp(GetClippedX1(level, component, precinct, band), num) - GetClippedX0(level, component, precinct, band) / num;
	}

	public int CountCodeBlocksDown(int level, int component, int precinct, int band)
	{
		int num = 1 << GetCodeBlockHeightExponent(level, component);
		int num2 = Math.Max(GetSubbandY0(component, level, band), GetPrecinctY0(level, component, precinct));
		return DivideRoundUp(Math.Min(GetSubbandY1(component, level, band), GetPrecinctY1(level, component, precinct)), num) - num2 / num;
	}

	public int GetCodeBlockHeight(int level, int component)
	{
		return blockHeights[component][level];
	}

	public int GetCodeBlockWidth(int level, int component)
	{
		return blockWidths[component][level];
	}

	/// <summary>
	/// This equals the ceiling only when divisor &gt; 0 and value &gt;= 0. The long overload keeps
	/// the sum from overflowing before the cast back to int.
	/// </summary>
	public static int DivideRoundUp(int value, int divisor)
	{
		return (value + divisor - 1) / divisor;
	}

	public static int DivideRoundUp(long value, int divisor)
	{
		return (int)((value + divisor - 1) / divisor);
	}

	public void CreateCodeBlocks(Archive.ReadMode mode)
	{
		// The grid's first dimension fits the component with the most decomposition levels. Each
		// component's DecompositionLevels must not exceed its ResolutionLevels, or
		// GetPrecinctCount indexes past its tables.
		int maxLevels = 0;
		for (int c = 0; c < sizeParams.ComponentCount; c++)
		{
			maxLevels = Math.Max(maxLevels, (int)Components[c].DecompositionLevels);
		}
		CodeBlockGrid = new CodeBlock[maxLevels + 1, sizeParams.ComponentCount][];
		for (int i = 0; i < sizeParams.ComponentCount; i++)
		{
			byte b = Components[i].DecompositionLevels;
			int num = 0;
			for (int j = 0; j <= b; j++)
			{
				int num2 = GetPrecinctCount(j, i);
				CodeBlockGrid[j, i] = new CodeBlock[num2];
				for (int k = 0; k < num2; k++)
				{
					CodeBlock value = (CodeBlockGrid[j, i][k] = new CodeBlock(j, i, k, archive, this));
					// num counts blocks across all levels of one component. Example: 2 components,
					// a 2x2 tile grid, tile 3, component 1 and num 2 give 3 + (1 + 4) * 4 = 23.
					// Keys stay distinct while TileIndex is below the tile total; Dictionary.Add
					// throws on a repeat.
					int num3 = (int)(TileIndex + ((long)i + (long)(num++) * (long)archive.GetComponentCount()) * (long)archive.SizeInfo.GetTilesAcross() * (long)archive.SizeInfo.GetTilesDown());
					value.Key = num3;
					if (archive.Settings == CodecSettings.Default)
					{
						CodeBlockByOffset.Add(num3, value);
					}
				}
			}
		}
		archive.Trace("end of routine");
	}

	/// <summary>
	/// Column and row are offsets from the first code-block cell touching the clipped region, and
	/// the result is clipped to that region. Example: clipped X0 37, width 16 and column 0 give
	/// cell 2, with a left edge of max(32, 37) = 37.
	/// </summary>
	public Rectangle GetCodeBlockBounds(int level, int component, int precinct, int column, int row, int band)
	{
		int num = GetClippedX0(level, component, precinct, band) / GetCodeBlockWidth(level, component) + column;
		int num2 = GetClippedY0(level, component, precinct, band) / GetCodeBlockHeight(level, component) + row;
		int a = Math.Max(num * GetCodeBlockWidth(level, component), GetClippedX0(level, component, precinct, band));
		int num3 = Math.Min((num + 1) * GetCodeBlockWidth(level, component), GetClippedX1(level, component, precinct, band));
		int a2 = Math.Max(num2 * GetCodeBlockHeight(level, component), GetClippedY0(level, component, precinct, band));
		int a3 = Math.Min((num2 + 1) * GetCodeBlockHeight(level, component), GetClippedY1(level, component, precinct, band));
		return Rectangle.FromLTRB(a, a2, num3, a3);
	}

	/// <summary>
	/// The flag is forwarded to each listener in list order. Changing Listeners during the loop
	/// makes foreach throw.
	/// </summary>
	internal void RelaxListeners(bool value)
	{
		foreach (Lattice item in Listeners)
		{
			item.Relax(value);
		}
	}
}
