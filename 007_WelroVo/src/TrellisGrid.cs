/*
 * Keeps a Width by Height grid of TileBand nodes for one tile position and level, along with
 * per-cell pyramids, move codes and visit flags. The constructor sizes the grid from the tile,
 * creates one node per cell and adds each node to the reconstructor's Blocks list. ComputeCosts
 * turns each node's finished layers into the Scores and Backup pyramids. ResetNodes clears node
 * layer state from a given layer upward. Copy produces a grid whose per-cell arrays can be changed
 * without touching the source.
 */
using System;
using System.IO;

class TrellisGrid
{
	readonly WaveletReconstructor reconstructor;

	public int Level;

	public int Width;

	public int Height;

	public TileBand[,] Nodes;

	public CostTable CostTable;

	public int StartRow;

	public int StartColumn;

	public int Index;

	public bool[,] Visited;

	public MinPyramid Costs;

	public MinPyramid Scores;

	public byte[,] Moves;

	public int Offset;

	public int Limit;

	public Tile2 Model;

	public MinPyramid Snapshot;

	public MinPyramid Backup;

	public TrellisGrid(int column, int row, int index, int level, WaveletReconstructor reconstructor, Tile2 tile, CostTable costTable)
	{
		Offset = reconstructor.GetBlockSize(tile, row) - column;
		CostTable = costTable;
		Level = level;
		StartColumn = column;
		StartRow = row;
		Index = index;
		Model = tile;
		Width = tile.m(StartColumn, StartRow, Index, Level);
		Height = tile.n(StartColumn, StartRow, Index, Level);
		this.reconstructor = reconstructor;

		// A zero width or height returns here, so Costs, Snapshot, Moves, Visited and Nodes stay
		// null; Copy and ResetNodes check for that.
		if (Width * Height == 0)
		{
			return;
		}

		Costs = MinPyramid.Create(Width, Height, reconstructor);
		Snapshot = MinPyramid.Create(Width, Height, reconstructor);

		Moves = new byte[Width, Height];
		Visited = new bool[Width, Height];
		Nodes = new TileBand[Width, Height];

		for (int x = 0; x < Width; ++x)
		{
			for (int y = 0; y < Height; ++y)
			{
				Moves[x, y] = 3;
				Nodes[x, y] = new TileBand(tile.aet.e, StartColumn, Level, x, y, this);
				reconstructor.Blocks.Add(Nodes[x, y]);
			}
		}
	}

	internal TrellisGrid Copy()
	{
		TrellisGrid copy;

		// MemberwiseClone shares Nodes, Scores, Backup and Model with the source, so only the
		// pyramids and arrays cloned below are separate objects.
		copy = MemberwiseClone() as TrellisGrid;

		if (Costs != null)
		{
			copy.Costs = Costs.Clone();
		}

		if (Snapshot != null)
		{
			copy.Snapshot = Snapshot.Clone();
		}

		if (Moves != null)
		{
			copy.Moves = Moves.Clone() as byte[,];
		}

		if (Visited != null)
		{
			copy.Visited = Visited.Clone() as bool[,];
		}

		return copy;
	}

	internal void ResetNodes(int startLayer)
	{
		TileBand[,] nodes;
		int upperX, upperY;
		int x, y;
		TileBand band;
		int layer, layerCount;

		layerCount = Model.aeu[StartRow].e;

		if (Nodes == null)
		{
			return;
		}

		nodes = Nodes;
		upperX = nodes.GetUpperBound(0);
		upperY = nodes.GetUpperBound(1);

		for (x = nodes.GetLowerBound(0); x <= upperX; ++x)
		{
			for (y = nodes.GetLowerBound(1); y <= upperY; ++y)
			{
				band = nodes[x, y];
				layer = startLayer;

				// Layers below startLayer keep their sums and Done flags, and a startLayer at or
				// above the row's layer count leaves the node untouched.
				while (layer < layerCount)
				{
					band.Sums[layer] = 0;
					band.Done[layer] = false;
					++layer;
				}
			}
		}
	}

	public void ComputeCosts(bool rewind)
	{
		TileBand band;
		int[,] firstLayers, totals;
		int x, y;
		int layer, layerCount;

		firstLayers = new int[Width, Height];
		totals = new int[Width, Height];

		for (y = 0; y < Height; ++y)
		{
			for (x = 0; x < Width; ++x)
			{
				band = Nodes[x, y];
				// A node with no Done layer keeps int.MaxValue in both arrays; otherwise
				// firstLayers holds its lowest Done layer and totals holds its Total.
				firstLayers[x, y] = int.MaxValue;
				totals[x, y] = int.MaxValue;
				layerCount = Model.aet.e;

				// When rewinding, a node that has buffers but no output is pointed back at its
				// first buffer, starting from position zero.
				if (rewind && band.Buffers != null && band.Output == null)
				{
					band.Output = band.Buffers[0];
					band.Output.Position = 0;
				}

				for (layer = 0; layer < layerCount; ++layer)
				{
					if (!band.Done[layer])
					{
						continue;
					}

					if (firstLayers[x, y] == int.MaxValue)
					{
						firstLayers[x, y] = layer;
					}

					totals[x, y] = band.Total;
					CostTable.adu[layer].acj = true;
					Moves[x, y] = 3;
				}
			}
		}

		Scores = MinPyramid.BuildFrom(Width, Height, firstLayers, reconstructor);
		Backup = MinPyramid.BuildFrom(Width, Height, totals, reconstructor);

		if (!rewind || Visited == null)
		{
			return;
		}

		Array.Clear(Visited, 0, Width * Height);
	}
}
