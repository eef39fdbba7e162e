/*
 * Tracks per-block state for one tile of a TrellisGrid, using parallel arrays indexed by block
 * plus a Bounds rectangle. The constructor sizes the block arrays to blockCount. The summing
 * helpers total Sums, or the first values of Blocks, over the whole array or a leading count of
 * blocks.
 */
using System;
using System.Drawing;
using System.IO;

internal class TileBand
{
	public int[] Sums;
	public double[] Weights;
	public Rectangle Bounds;
	public bool[] Done;
	public MemoryStream[] Buffers;
	public int[][] Blocks;
	public int Depth;
	public int Pass;
	public Stream Output;
	public TrellisGrid Context;
	public int TileX;
	public int TileY;
	public int TileWidth;
	public int TileHeight;
	public int[] Offsets;
	public bool[] Included;
	public int Total;

	public override string ToString()
	{
		// For tile (3,5) of size 64x64 in grid index 2, this gives "3 5(64,64)-2".
		return this.TileX.ToString() + " " + this.TileY.ToString() + "(" + this.TileWidth.ToString() + "," + this.TileHeight.ToString() + ")-" + this.Context.Index.ToString();
	}
	public TileBand(int blockCount, int tileX, int tileY, int width, int height, TrellisGrid grid)
	{
		// Every row of Blocks starts as null, and SumLeading skips null rows.
		this.Blocks = new int[blockCount][];
		this.Done = new bool[blockCount];
		this.Sums = DicomUtilities.CreateIntArray(blockCount);
		this.Included = new bool[blockCount];
		this.TileX = tileX;
		this.TileY = tileY;
		this.Context = grid;
		this.TileWidth = width;
		this.TileHeight = height;
		Rectangle rectangle = grid.Model.i(this.TileX, grid.StartRow, grid.Index, this.TileWidth, this.TileHeight, this.TileY);
		// Subtraction binds tighter than <<, so the shift amount is the difference. A difference
		// of 3 gives a scale of 8, which turns the rectangle (1,2)-(4,6) into (8,16)-(32,48).
		int scale = 1 << grid.Model.ai[grid.StartRow] - WaveletReconstructor.DecrementNonNegative(this.TileX);
		this.Bounds = Rectangle.FromLTRB(rectangle.Left * scale, rectangle.Top * scale, rectangle.Right * scale, rectangle.Bottom * scale);
	}
	public int GetTotal()
	{
		int total = 0;
		int[] sums = this.Sums;
		for (int i = 0; i < sums.Length; i++)
		{
			int value = sums[i];
			total += value;
		}
		return total;
	}
	internal int SumUpTo(int count)
	{
		int total = 0;
		// count must not exceed Sums.Length; a count of 0 returns 0.
		for (int i = 0; i < count; i++)
		{
			total += this.Sums[i];
		}
		return total;
	}
	internal int SumLeading(int count)
	{
		int total = 0;
		for (int i = 0; i < count; i++)
		{
			// Only the first element of each allocated block row is added.
			if (this.Blocks[i] != null)
			{
				total += this.Blocks[i][0];
			}
		}
		return total;
	}
}
