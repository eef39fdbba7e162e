/*
 * Holds a scored candidate that sorts by descending Score, with ties broken by fewer Passes first;
 * ToString shows both values.
 */
using System;

internal class RankedResult : IComparable<RankedResult>
{
    public ResolutionBlock Stats;

    public double Weight;

    public double Score;

    public int Slot = -1;

    public int Passes;

    public TileDecoder Bucket;

    public int Tier;

    public int CompareTo(RankedResult other)
    {
        return Math.Sign((other.Score == this.Score) ? (this.Passes - other.Passes) : (other.Score - this.Score));
    }

    public override string ToString()
    {
        return "DR=" + this.Score + " passes=" + this.Passes;
    }
}
