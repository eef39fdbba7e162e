/*
 * Keeps a stack of grids, each half the size of the one below (rounded up), whose coarse cells
 * hold the minimum of the up to four cells they cover. Build and TestLevel encode: they walk from
 * the coarsest level down, writing through the archive one 0 bit for each unit a cell rises above
 * its parent and a 1 bit once its value is reached. Create and Exceeds read those bits back.
 * Depths holds each cell's lower bound so far, Visited marks final values, and Computed marks
 * cells already seeded from their parent.
 */
using System;
using System.IO;
using System.Linq;
internal class Pyramid
{
    public int[,] Minimums;
    public bool[,] Computed;
    private readonly Archive archive;
    public bool[,] Visited;
    private Pyramid coarser;
    public int[,] Depths;
    public int Width;
    public int Height;
    private Pyramid(Archive owner)
    {
        this.archive = owner;
    }
    internal Pyramid Clone()
    {
        // MemberwiseClone leaves Minimums and the archive shared with the original; only per-cell
        // state and the coarser chain are copied.
        Pyramid copy = this.MemberwiseClone() as Pyramid;
        copy.Depths = (this.Depths.Clone() as int[,]);
        copy.Visited = (this.Visited.Clone() as bool[,]);
        copy.Computed = (this.Computed.Clone() as bool[,]);
        if (this.coarser != null)
        {
            copy.coarser = this.coarser.Clone();
        }
        return copy;
    }
    public static Pyramid Build(int width, int height, int[,] minimums, Archive owner)
    {
        Pyramid result = new Pyramid(owner);
        result.Width = width;
        result.Height = height;
        result.Visited = new bool[width, height];
        result.Minimums = minimums;
        result.Computed = new bool[width, height];
        result.Depths = new int[width, height];
        if (width <= 1 && height <= 1)
        {
            return result;
        }
        // Rounding up keeps odd edges: a 5x3 grid reduces to 3x2, then 2x1, then 1x1.
        int coarseWidth = (width + 1) / 2;
        int coarseHeight = (height + 1) / 2;
        int[,] reduced = new int[coarseWidth, coarseHeight];
        for (int i = 0; i < coarseWidth; i++)
        {
            for (int j = 0; j < coarseHeight; j++)
            {
                // On an odd edge the last block lacks a right column or a lower row, so only
                // existing cells enter the minimum.
                bool hasRight = i * 2 + 1 < width;
                bool hasBelow = j * 2 + 1 < height;
                reduced[i, j] = result.Minimums[i * 2, j * 2];
                if (hasRight)
                {
                    reduced[i, j] = System.Math.Min(reduced[i, j], result.Minimums[i * 2 + 1, j * 2]);
                }
                if (hasBelow)
                {
                    reduced[i, j] = System.Math.Min(reduced[i, j], result.Minimums[i * 2, j * 2 + 1]);
                }
                if (hasRight & hasBelow)
                {
                    reduced[i, j] = System.Math.Min(reduced[i, j], result.Minimums[i * 2 + 1, j * 2 + 1]);
                }
            }
        }
        result.coarser = Pyramid.Build(coarseWidth, coarseHeight, reduced, owner);
        return result;
    }

    /// <summary>
    /// Returns true when the cell's value is greater than threshold, emitting only the bits needed
    /// to decide that. A false result leaves the cell Visited with Depths equal to its value.
    /// </summary>
    internal bool TestLevel(int x, int y, int threshold)
    {
        if (this.Visited[x, y])
        {
            return this.Minimums[x, y] > threshold;
        }
        if (this.Depths[x, y] > threshold)
        {
            return true;
        }
        if (this.coarser != null)
        {
            // A parent above threshold settles the child too, since the parent holds the minimum
            // of its block.
            if (this.coarser.TestLevel(x / 2, y / 2, threshold))
            {
                return true;
            }
            if (!this.Computed[x, y])
            {
                this.Computed[x, y] = true;
                this.Depths[x, y] = this.coarser.Evaluate(x / 2, y / 2);
            }
            if (!this.coarser.Visited[x / 2, y / 2])
            {
                this.coarser.Visited[x / 2, y / 2] = true;
                this.archive.w((byte)1);
            }
        }
        // With value 3, seed 1 and threshold 5, this writes 0, 0 and then a 1. With threshold 1,
        // it writes one 0 and returns true once the depth reaches 2.
        while (this.Depths[x, y] < this.Minimums[x, y])
        {
            if (this.Depths[x, y] > threshold)
            {
                return true;
            }
            this.Depths[x, y]++;
            this.archive.w((byte)0);
        }
        if (this.Depths[x, y] > threshold)
        {
            return true;
        }
        this.archive.w((byte)1);
        this.Visited[x, y] = true;
        return false;
    }

    public static Pyramid Create(int width, int height, Archive owner)
    {
        Pyramid result = new Pyramid(owner);
        result.Width = width;
        result.Height = height;
        result.Depths = new int[width, height];
        result.Visited = new bool[width, height];
        result.Minimums = null;
        result.Computed = new bool[width, height];
        // The single root cell has no parent to seed from, so it is marked Computed up front;
        // Exceeds relies on this before dereferencing coarser.
        if (width > 1 || height > 1)
        {
            result.coarser = Pyramid.Create((width + 1) / 2, (height + 1) / 2, owner);
        }
        else
        {
            result.Computed[0, 0] = true;
        }
        return result;
    }
    public int Evaluate(int x, int y)
    {
        if (this.Visited[x, y])
        {
            return this.Depths[x, y];
        }
        if (this.coarser != null)
        {
            this.Depths[x, y] = this.coarser.Evaluate(x / 2, y / 2);
            this.Computed[x, y] = true;
        }
        // The parent's value becomes the base, and archive.x((byte)1) adds the rest.
        this.Depths[x, y] += this.archive.x((byte)1);
        this.Visited[x, y] = true;
        return this.Depths[x, y];
    }
    public bool Exceeds(int x, int y, int threshold)
    {
        if (this.Depths[x, y] > threshold)
        {
            return true;
        }
        if (this.Visited[x, y])
        {
            return false;
        }
        if (this.coarser != null && this.coarser.Exceeds(x / 2, y / 2, threshold))
        {
            return true;
        }
        if (!this.Computed[x, y])
        {
            this.Computed[x, y] = true;
            this.Depths[x, y] = this.coarser.Evaluate(x / 2, y / 2);
        }
        // Each bit other than 1 raises the lower bound by one, stopping early once it passes
        // threshold; a 1 bit makes the value final.
        while (this.archive.ar() != 1)
        {
            this.Depths[x, y]++;
            if (this.Depths[x, y] > threshold)
            {
                return true;
            }
        }
        this.Visited[x, y] = true;
        return this.Depths[x, y] > threshold;
    }

}
