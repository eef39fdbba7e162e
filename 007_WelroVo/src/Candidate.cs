/*
 * Holds a scored candidate and orders candidates so a sort puts higher DoseRate first, breaking
 * exact DoseRate ties by fewer Passes.
 */
using System;

class Candidate:IComparable < Candidate >
{
    public TileBand Source;
    public double Magnitude;
    public double DoseRate;
    public int Passes;
    public ComponentDecoder Sample;
    public int Group;
    public int Rank = -1;

    public int CompareTo(Candidate other)
    {
        if (other.DoseRate == this.DoseRate)
        {
            return Math.Sign(this.Passes - other.Passes);
        }
        else
        {
            // The operands are reversed so a higher DoseRate sorts earlier, e.g. 5 before 3.
            return Math.Sign(other.DoseRate - this.DoseRate);
        }
    }

    public override string ToString()
    {
        return "DR=" + this.DoseRate.ToString() + " passes=" + this.Passes.ToString();
    }
}
