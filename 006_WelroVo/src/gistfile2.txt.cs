/*
 * A data block with placement, index and size, ordered by Offset, then Rank, then Index, each
 * ascending.
 */
using System;
using System.Drawing;

internal class PositionedBlock : IComparable<PositionedBlock>
{
    internal int DataLength()
    {
        return this.Data.Length;
    }

    public int CompareTo(PositionedBlock other)
    {
        bool flag = this.Offset != other.Offset;
        int result;
        if (flag)
        {
            result = Math.Sign(this.Offset - other.Offset);
        }
        else
        {
            // Example: two blocks at offset 5 with ranks 2 and 1 sort with the rank-1 block first;
            // Index only breaks a tie in both.
            bool flag2 = this.Rank != other.Rank;
            if (flag2)
            {
                result = Math.Sign(this.Rank - other.Rank);
            }
            else
            {
                result = Math.Sign(this.Index - other.Index);
            }
        }
        return result;
    }

    internal RectangleF Bounds;

    internal int Index;

    internal int Size;

    internal byte[] Data;

    internal bool IsFlagged;

    internal int Offset;

    internal int Rank;

    internal int Level;
}
