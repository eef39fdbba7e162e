/*
 * Holds one scored result whose natural order puts a higher DoseRatio first.
 */
using System;

internal class PlanResult: IComparable<PlanResult>
{
    public Block Metrics;
    public double Volume;
    public double DoseRatio;
    public int Rank= -1;
    public int Passes;
    public Route Slice;
    public int Group;

    public int CompareTo(PlanResult other)
    {
        // Subtracting this from other makes larger DoseRatio sort earlier, e.g. 0.9 before 0.5;
        // ties fall to fewer Passes.
        if (other.DoseRatio != DoseRatio)
            return Math.Sign(other.DoseRatio - DoseRatio);
        return Math.Sign(Passes - other.Passes);
    }

    public override string ToString()
    {
        return "DR=" + DoseRatio + " passes=" + Passes;
    }
}
