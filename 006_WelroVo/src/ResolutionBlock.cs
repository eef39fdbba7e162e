/*
 * Holds per-precinct bookkeeping for one component and resolution inside a TrellisGrid owner:
 * arrays indexed per codeblock and sized by count, plus bounds scaled from the owner's model. The
 * summing helpers read Offsets and the first element of each filled Codeblocks entry.
 */
using System.Windows;
using System.Windows.Media;

internal class ResolutionBlock
{
    public int[] Offsets;

    public double[] Weights;

    public System.Drawing.Rectangle Bounds;

    public bool[] Present;

    public System.IO.MemoryStream[] Streams;

    public int[][] Codeblocks;

    public int Tile;

    public int Pass;

    public System.IO.Stream Source;

    public TrellisGrid Owner;

    public int Component;

    public int Resolution;

    public int OriginX;

    public int OriginY;

    public int[] Lengths;

    public bool[] Done;

    public int Count;

    public ResolutionBlock(int count, int component, int resolution, int originX, int originY, TrellisGrid owner)
    {
        this.Codeblocks = new int[count][];
        this.Present = new bool[count];
        this.Offsets = ImageUtilities.NewIntArray(count);
        this.Done = new bool[count];
        this.Component = component;
        this.Resolution = resolution;
        this.Owner = owner;
        this.OriginX = originX;
        this.OriginY = originY;
        System.Drawing.Rectangle precinctBounds = owner.Model.GetPrecinctBounds(this.Component, owner.Y, owner.Stride, this.OriginX, this.OriginY, this.Resolution);
        // The shift amount is LevelShifts[owner.Y] minus the component's shift, because
        // subtraction binds tighter than <<. With a difference of 3 the factor is 8, so precinct
        // bounds (1,2,3,4) given as left, top, right, bottom scale to (8,16,24,32).
        int num = 1 << owner.Model.LevelShifts[owner.Y] - ByteStream.ComponentShift(this.Component);
        this.Bounds = System.Drawing.Rectangle.FromLTRB(precinctBounds.Left * num, precinctBounds.Top * num, precinctBounds.Right * num, precinctBounds.Bottom * num);
    }

    [System.Runtime.CompilerServices.SpecialName]
    public int SumCoefficients()
    {
        int result = 0;
        int[] values = this.Offsets;
        for (int index = 0; index < values.Length; index++)
        {
            result += values[index];
        }
        return result;
    }

    public override string ToString()
    {
        // For example, component 0, resolution 2, origin (1,3) and stride 4 give "0 2(1,3)-4".
        return this.Component + " " + this.Resolution + "(" + this.OriginX + "," + this.OriginY + ")-" + this.Owner.Stride;
    }

    /// <summary>
    /// The limit must not exceed the count passed to the constructor, or indexing throws.
    /// </summary>
    internal int SumUpTo(int limit)
    {
        int result = 0;
        for (int index = 0; index < limit; index++)
        {
            result += this.Offsets[index];
        }
        return result;
    }

    /// <summary>
    /// Codeblocks entries stay null until assigned, so null entries are skipped and each filled one
    /// contributes its first element.
    /// </summary>
    internal int CountPresent(int limit)
    {
        int result = 0;
        for (int index = 0; index < limit; index++)
        {
            if (this.Codeblocks[index] != null)
            {
                result += this.Codeblocks[index][0];
            }
        }
        return result;
    }
}
