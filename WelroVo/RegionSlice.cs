/*
 * Holds the working state of one slice of a TrellisBlock, identified by zoom, layer and x/y
 * position. The constructor sizes the per-entry arrays to count, leaving each Rows entry null, and
 * derives Bounds from the owner's block region. The summing helpers total either Sums or the first
 * value of each filled row.
 */
using System;
using System.Drawing;
using System.IO;

internal class RegionSlice
{
    public int[] Sums;
    public double[] Weights;
    public Rectangle Bounds;
    public bool[] Visited;
    public MemoryStream[] Streams;
    public int[][] Rows;
    public int Step;
    public int Index;
    public Stream Source;
    public TrellisBlock Owner;
    public int Zoom;
    public int Layer;
    public int X;
    public int Y;
    public int[] Totals;
    public bool[] Done;
    public int Cursor;

    public RegionSlice(int count, int zoom, int layer, int x, int y, TrellisBlock owner)
    {
        this.Rows = new int[count][];
        this.Visited = new bool[count];
        this.Sums = DicomHelpers.CreateIntArray(count);
        this.Done = new bool[count];
        this.Zoom = zoom;
        this.Layer = layer;
        this.Owner = owner;
        this.X = x;
        this.Y = y;
        Rectangle r = owner.Parameters.GetBlockRegion(this.Zoom, owner.Column, owner.Depth, this.X, this.Y, this.Layer);
        // Subtraction binds tighter than the shift, so scale is 1 << (BandLevels[Column] -
        // ClampedDecrement(Zoom)); with 5 and 2 that is 8, which turns a region (1,2)-(3,4) into
        // (8,16)-(24,32).
        int scale = 1 << owner.Parameters.BandLevels[owner.Column] - BitPlaneCoder.ClampedDecrement(this.Zoom);
        this.Bounds = Rectangle.FromLTRB(
            r.Left * scale, 
            r.Top * scale,
            r.Right * scale, 
            r.Bottom * scale);
    }

    [System.Runtime.CompilerServices.SpecialName]
    public int Sum()
    {
        int total = 0;
        int[] sums = this.Sums;
        for (int i = 0; i < sums.Length; i++)
        {
            total += sums[i];
        }
        return total;
    }

    public override string ToString()
    {
        return this.Zoom.ToString() + " " + this.Layer.ToString() + "(" + this.X.ToString() + "," + this.Y.ToString() + ")-" + this.Owner.Depth.ToString();
    }

    /// <summary>
    /// count must not exceed Sums.Length, or indexing throws.
    /// </summary>
    internal int SumFirst(int count)
    {
        int total = 0;
        for (int i = 0; i < count; i++)
        {
            total += this.Sums[i];
        }
        return total;
    }

    /// <summary>
    /// Null rows are skipped, and each non-null row among the first count must have at least one
    /// element.
    /// </summary>
    internal int SumFirstValues(int count)
    {
        int total = 0;
        for (int i = 0; i < count; i++)
        {
            if (this.Rows[i] != null)
            {
                total += this.Rows[i][0];
            }
        }
        return total;
    }
}
