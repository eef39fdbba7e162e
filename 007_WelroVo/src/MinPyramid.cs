/*
 * Codes a 2D grid of integers as a pyramid of block minima, sending each value in unary as its
 * excess over its parent cell's minimum. BuildFrom builds the encoder side from known values, and
 * Create builds an empty decoder pyramid of the same shape. TryRefine on the encoder and
 * ExceedsLimit on the decoder advance a cell only up to a limit and keep the partial count in
 * Costs, so a later call with a higher limit resumes where the last one stopped. Resolve decodes a
 * cell fully.
 */
using System;
using System.Linq;

internal class MinPyramid
{
    public int[,] Previous;

    public bool[,] Computed;

    private readonly WaveletReconstructor reconstructor;

    public bool[,] Known;

    private MinPyramid parent;

    /// <summary>
    /// Value reached so far for each cell: it starts from the parent's value and counts up one
    /// unary step at a time.
    /// </summary>
    public int[,] Costs;

    public int Width;

    public int Height;

    private MinPyramid(WaveletReconstructor reconstructor)
    {
        this.reconstructor = reconstructor;
    }

    internal MinPyramid Clone()
    {
        // MemberwiseClone shares Previous, while the three state arrays are copied so that coding
        // progress can diverge.
        MinPyramid pyramid = MemberwiseClone() as MinPyramid;
        pyramid.Costs = this.Costs.Clone() as int[,];
        pyramid.Known = this.Known.Clone() as bool[,];
        pyramid.Computed = this.Computed.Clone() as bool[,];
        if (this.parent != null)
        {
            this.parent = this.parent.Clone();
        }
        return pyramid;
    }

    public static MinPyramid BuildFrom(int width, int height, int[,] values, WaveletReconstructor reconstructor)
    {
        MinPyramid pyramid = new MinPyramid(reconstructor);
        pyramid.Width = width;
        pyramid.Height = height;
        pyramid.Known = new bool[width, height];
        pyramid.Previous = values;
        pyramid.Computed = new bool[width, height];
        pyramid.Costs = new int[width, height];
        if (width <= 1 && height <= 1)
        {
            return pyramid;
        }
        // Each parent cell is the minimum of up to a 2x2 block, and odd sizes round up. A 5x3
        // level gets a 3x2 parent whose edge cells cover fewer children.
        int parentWidth = (width + 1) / 2;
        int parentHeight = (height + 1) / 2;
        int[,] minima = new int[parentWidth, parentHeight];
        for (int x = 0; x < parentWidth; x++)
        {
            for (int y = 0; y < parentHeight; y++)
            {
                bool hasRight = x * 2 + 1 < width;
                bool hasBelow = y * 2 + 1 < height;
                minima[x, y] = pyramid.Previous[x * 2, y * 2];
                if (hasRight)
                {
                    minima[x, y] = Math.Min(minima[x, y], pyramid.Previous[x * 2 + 1, y * 2]);
                }
                if (hasBelow)
                {
                    minima[x, y] = Math.Min(minima[x, y], pyramid.Previous[x * 2, y * 2 + 1]);
                }
                if (hasRight & hasBelow)
                {
                    minima[x, y] = Math.Min(minima[x, y], pyramid.Previous[x * 2 + 1, y * 2 + 1]);
                }
            }
        }
        pyramid.parent = BuildFrom(parentWidth, parentHeight, minima, reconstructor);
        return pyramid;
    }

    internal bool TryRefine(int x, int y, int limit)
    {
        if (this.Known[x, y])
        {
            return this.Previous[x, y] > limit;
        }
        if (this.Costs[x, y] > limit)
        {
            return true;
        }
        if (this.parent != null)
        {
            // The parent must be coded first, because this cell's count starts from the parent's
            // minimum; if the parent passes the limit, so does this cell.
            if (this.parent.TryRefine(x / 2, y / 2, limit))
            {
                return true;
            }
            if (!this.Computed[x, y])
            {
                this.Computed[x, y] = true;
                this.Costs[x, y] = this.parent.Resolve(x / 2, y / 2);
            }
            if (!this.parent.Known[x / 2, y / 2])
            {
                this.parent.Known[x / 2, y / 2] = true;
                this.reconstructor.WriteBit(1);
            }
        }
        // Unary code of one 0 per step above the parent's minimum, then a 1. With parent 3, value
        // 5 and limit 10, it writes 0,0,1. With limit 4 it writes 0,0 and returns true without the
        // 1, and a later call with a larger limit writes only the 1.
        while (this.Costs[x, y] < this.Previous[x, y] && this.Costs[x, y] <= limit)
        {
            this.Costs[x, y]++;
            this.reconstructor.WriteBit(0);
        }
        if (this.Costs[x, y] > limit)
        {
            return true;
        }
        this.reconstructor.WriteBit(1);
        this.Known[x, y] = true;
        return false;
    }

    public static MinPyramid Create(int width, int height, WaveletReconstructor reconstructor)
    {
        MinPyramid pyramid = new MinPyramid(reconstructor);
        pyramid.Width = width;
        pyramid.Height = height;
        pyramid.Costs = new int[width, height];
        pyramid.Known = new bool[width, height];
        pyramid.Previous = null;
        pyramid.Computed = new bool[width, height];
        // The root is marked Computed so ExceedsLimit never calls Resolve on its null parent; its
        // count starts at zero.
        if (width <= 1 && height <= 1)
        {
            pyramid.Computed[0, 0] = true;
            return pyramid;
        }
        pyramid.parent = Create((width + 1) / 2, (height + 1) / 2, reconstructor);
        return pyramid;
    }

    public int Resolve(int x, int y)
    {
        if (this.Known[x, y])
        {
            return this.Costs[x, y];
        }
        if (this.parent != null)
        {
            this.Costs[x, y] = this.parent.Resolve(x / 2, y / 2);
            this.Computed[x, y] = true;
        }
        // A cell's value is its parent's resolved value plus the count returned by
        // CountMatchingBits; the root adds that count to its current cost.
        this.Costs[x, y] += this.reconstructor.CountMatchingBits(1);
        this.Known[x, y] = true;
        return this.Costs[x, y];
    }

    public bool ExceedsLimit(int x, int y, int limit)
    {
        if (this.Costs[x, y] > limit)
        {
            return true;
        }

        if (this.Known[x, y])
        {
            return false;
        }

        if (this.parent != null && this.parent.ExceedsLimit(x / 2, y / 2, limit))
        {
            return true;
        }

        if (!this.Computed[x, y])
        {
            this.Computed[x, y] = true;
            this.Costs[x, y] = this.parent.Resolve(x / 2, y / 2);
        }

        // Each 0 read is one step above the parent's minimum, and a 1 ends the value, matching
        // TryRefine. Crossing the limit stops mid-value and keeps the partial count for a later
        // call.
        while (this.reconstructor.ReadBit() != 1)
        {
            this.Costs[x, y]++;
            if (this.Costs[x, y] > limit)
            {
                return true;
            }
        }

        this.Known[x, y] = true;
        return this.Costs[x, y] > limit;
    }
}
