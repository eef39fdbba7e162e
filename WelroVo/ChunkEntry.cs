/*
 * One chunk of data with its bounds, grid position and tier and layer numbers; sorting orders
 * chunks by Row, then Column, then Id.
 */
using System;
using System.Drawing;

internal class ChunkEntry : IComparable<ChunkEntry>
{
  internal RectangleF Bounds;
  internal int Id;
  internal int Tier;
  internal byte[] Data;
  internal bool IsHidden;
  internal int Row;
  internal int Column;
  internal int Layer;

  /// <summary>
  /// Reads Data directly, so Data must be assigned before this is used.
  /// </summary>
  internal int DataLength
  {
    get { return Data.Length; }
  }

  public int CompareTo(ChunkEntry other)
  {
    if (Row != other.Row)
      return Math.Sign(Row - other.Row);
    if (Column != other.Column)
      return Math.Sign(Column - other.Column);
    return Math.Sign(Id - other.Id);
  }
}
