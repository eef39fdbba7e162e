using System.Drawing;

/// <summary>
/// One precinct of a tile-component resolution: the code-block grid of each of its bands and the
/// packet coder of each quality layer.
/// </summary>
internal class CodeBlock
{
	public readonly int Level;
	public readonly int Component;
	public readonly int Index;
	public readonly BitPlaneCoder Coder;
	public readonly Resolution Tile;
	// Band 0 at level 0, bands 1 to 3 above it.
	public readonly int FirstLayer;
	public readonly int LastLayer;
	public TrellisBlock[] Layers;
	public TileComponentDecoder[] Passes;
	// JPIP precinct data-bin identifier, set by Resolution.BuildCodeBlocks.
	public int Id;
	// Precinct area as a fraction of the image.
	public RectangleF Bounds;
	// Where the next packet of a JPIP data-bin starts.
	public long DataOffset;

	public CodeBlock(int level, int component, int index, BitPlaneCoder coder, Resolution tile)
	{
		Level = level;
		Component = component;
		Index = index;
		Coder = coder;
		Tile = tile;
		FirstLayer = level == 0 ? 0 : 1;
		LastLayer = level == 0 ? 0 : 3;
		Layers = new TrellisBlock[LastLayer + 1];
		for (int band = FirstLayer; band <= LastLayer; band++)
		{
			Layers[band] = new TrellisBlock(level, component, index, band, coder, tile, this);
			tile.Listeners.Add(Layers[band]);
		}
		Passes = new TileComponentDecoder[tile.DefaultBand.Layers];
		for (int layer = 0; layer < Passes.Length; layer++)
		{
			Passes[layer] = new TileComponentDecoder(this, layer);
			tile.Segments.Add(Passes[layer]);
		}
		Rectangle area = Rectangle.FromLTRB(GetColumn(), GetRow(), tile.GetRightContext(level, component, index), tile.GetBottomContext(level, component, index));
		Bounds = new RectangleF((float)area.X / coder.Layout.width, (float)area.Y / coder.Layout.height, (float)area.Width / coder.Layout.width, (float)area.Height / coder.Layout.height);
	}

	/// <summary>
	/// Left edge of the precinct on the image grid, which orders the packets by position.
	/// </summary>
	public int GetColumn()
	{
		return Tile.GetLeftContext(Level, Component, Index);
	}

	public int GetRow()
	{
		return Tile.GetTopContext(Level, Component, Index);
	}

	/// <summary>
	/// Copy that a failed JPIP packet is rolled back to; the band grids are copied, the code blocks
	/// are shared.
	/// </summary>
	internal CodeBlock Snapshot()
	{
		CodeBlock copy = (CodeBlock)MemberwiseClone();
		copy.Layers = new TrellisBlock[Layers.Length];
		for (int band = FirstLayer; band <= LastLayer; band++)
		{
			copy.Layers[band] = Layers[band].Clone();
		}
		return copy;
	}
}
