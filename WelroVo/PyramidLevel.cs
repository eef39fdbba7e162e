/*
 * Encodes and decodes a grid of bounded integers as a pyramid of half-resolution levels, where
 * each cell starts from its coarser parent's final value and climbs in unary steps: a 0 bit for
 * each increment, then a 1 bit once the value is settled. Create builds the encoding pyramid with
 * bounds, and CreateRoot builds the decoding pyramid without them. Refine writes bits through the
 * shared BitPlaneCoder, and Resolve and Examine read them back, so both sides must visit cells and
 * thresholds in the same order.
 */
using System;

#nullable disable
internal class PyramidLevel
{
  /// <summary>
  /// True once a cell's value has been seeded from its coarser parent.
  /// </summary>
  public bool[,] Filled;
  /// <summary>
  /// True once a cell's value is final.
  /// </summary>
  public bool[,] Marked;
  private PyramidLevel coarser;
  public int[,] Values;
  public int[,] Bounds;
  public int Width;
  public int Height;
  private readonly BitPlaneCoder coder;

  private PyramidLevel(BitPlaneCoder coder) => this.coder = coder;

  /// <summary>
  /// Deep-copies the value and flag arrays down the whole chain, while Bounds and the coder stay
  /// shared.
  /// </summary>
  internal PyramidLevel Duplicate()
  {
    PyramidLevel level = (PyramidLevel) this.MemberwiseClone();
    level.Values = this.Values.Clone() as int[,];
    level.Marked = this.Marked.Clone() as bool[,];
    level.Filled = this.Filled.Clone() as bool[,];
    if (this.coarser != null)
      level.coarser = this.coarser.Duplicate();
    return level;
  }

  public static PyramidLevel Create(int width, int height, int[,] bounds, BitPlaneCoder coder)
  {
    PyramidLevel level = new PyramidLevel(coder);
    level.Width = width;
    level.Height = height;
    level.Marked = new bool[width, height];
    level.Bounds = bounds;
    level.Filled = new bool[width, height];
    level.Values = new int[width, height];
    if (width > 1 || height > 1)
    {
      // Rounding up keeps odd edges, so a width of 5 gives 3 coarse columns, and the last one
      // covers only column 4.
      int[,] reduced = new int[(width + 1) / 2, (height + 1) / 2];
      for (int i = 0; i < (width + 1) / 2; ++i)
      {
        for (int j = 0; j < (height + 1) / 2; ++j)
        {
          bool hasRightChild = i * 2 + 1 < width;
          bool hasLowerChild = j * 2 + 1 < height;
          int minimum = bounds[i * 2, j * 2];
          if (hasRightChild)
            minimum = Math.Min(minimum, bounds[i * 2 + 1, j * 2]);
          if (hasLowerChild)
            minimum = Math.Min(minimum, bounds[i * 2, j * 2 + 1]);
          if (hasRightChild & hasLowerChild)
            minimum = Math.Min(minimum, bounds[i * 2 + 1, j * 2 + 1]);
          reduced[i, j] = minimum;
        }
      }
      level.coarser = PyramidLevel.Create((width + 1) / 2, (height + 1) / 2, reduced, coder);
    }
    return level;
  }

  /// <summary>
  /// Returns true as soon as the cell is known to exceed threshold, or marks it final and returns
  /// false.
  /// </summary>
  internal bool Refine(int x, int y, int threshold)
  {
    if (this.Marked[x, y])
      return this.Bounds[x, y] > threshold;
    if (this.Values[x, y] > threshold)
      return true;
    if (this.coarser != null)
    {
      if (this.coarser.Refine(x / 2, y / 2, threshold))
        return true;
      if (!this.Filled[x, y])
      {
        this.Filled[x, y] = true;
        this.Values[x, y] = this.coarser.Resolve(x / 2, y / 2);
      }
      // The parent's terminating 1 bit is emitted only once, however many children reach it.
      if (!this.coarser.Marked[x / 2, y / 2])
      {
        this.coarser.Marked[x / 2, y / 2] = true;
        this.coder.WriteBitToBuffer(1);
      }
    }
    // Climbing stops at the bound, so a value equal to its bound still gets a closing 1 bit.
    while (this.Values[x, y] < this.Bounds[x, y] && this.Values[x, y] <= threshold)
    {
      ++this.Values[x, y];
      this.coder.WriteBitToBuffer(0);
    }
    if (this.Values[x, y] > threshold)
      return true;
    this.coder.WriteBitToBuffer(1);
    this.Marked[x, y] = true;
    return false;
  }

  public static PyramidLevel CreateRoot(int width, int height, BitPlaneCoder coder)
  {
    PyramidLevel level = new PyramidLevel(coder);
    level.Width = width;
    level.Height = height;
    level.Values = new int[width, height];
    level.Marked = new bool[width, height];
    level.Bounds = null;
    level.Filled = new bool[width, height];
    if (width <= 1 && height <= 1)
      level.Filled[0, 0] = true;
    else
      level.coarser = PyramidLevel.CreateRoot((width + 1) / 2, (height + 1) / 2, coder);
    return level;
  }

  public int Resolve(int x, int y)
  {
    if (!this.Marked[x, y])
    {
      if (this.coarser != null)
      {
        this.Values[x, y] = this.coarser.Resolve(x / 2, y / 2);
        this.Filled[x, y] = true;
      }
      ref int cell = ref this.Values[x, y];
      // Adds the run of bits read by CountMatchingBits(1) to the inherited value.
      cell += this.coder.CountMatchingBits(1);
      this.Marked[x, y] = true;
    }
    return this.Values[x, y];
  }

  public bool Examine(int x, int y, int threshold)
  {
    if (this.Values[x, y] > threshold)
      return true;
    if (this.Marked[x, y])
      return false;
    if (this.coarser != null && this.coarser.Examine(x / 2, y / 2, threshold))
      return true;
    if (!this.Filled[x, y])
    {
      this.Filled[x, y] = true;
      this.Values[x, y] = this.coarser.Resolve(x / 2, y / 2);
    }
    // Returns early without marking the cell, so a later call with a higher threshold resumes
    // counting from here.
    while (this.coder.ReadBit() != 1)
    {
      ++this.Values[x, y];
      if (this.Values[x, y] > threshold)
        return true;
    }
    this.Marked[x, y] = true;
    return this.Values[x, y] > threshold;
  }
}
