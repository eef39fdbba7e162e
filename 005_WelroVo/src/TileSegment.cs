/*
 * Holds one piece of coded tile data with its bounds and index fields. Segments sort by
 * resolution, then band, then layer; the other fields play no part in the ordering.
 */
using System;
using System.Drawing;

internal class TileSegment : IComparable<TileSegment>
{
    internal RectangleF Bounds;
    internal int Layer;
    internal int Tile;
    internal byte[] Data;
    internal bool IsEmpty;
    internal int Band;
    internal int Resolution;
    internal int Priority;

    internal int DataLength => Data.Length;

    public int CompareTo(TileSegment other)
    {
        if (Resolution != other.Resolution)
        {
            return Math.Sign(Resolution - other.Resolution);
        }
        if (Band != other.Band)
        {
            return Math.Sign(Band - other.Band);
        }
        return Math.Sign(Layer - other.Layer);
    }
}
