using System;
using System.Collections.Generic;

namespace WelroVo
{
  /// <summary>
  /// Describes an encoded WSI tile
  /// </summary>
  public struct WsiTile
  {
    /// <summary>
    /// Being a struct, a copy of a tile shares the same fragment list object, so changes to the
    /// list are seen through every copy.
    /// </summary>
    int _index;
    /// <summary>
    /// Null in a default-constructed tile until assigned.
    /// </summary>
    List<WsiTileFragment> _fragments;

    /// <summary>
    /// Gets/sets the 0-based index of the tile
    /// </summary>
    public int Index { get => _index; set => _index = value; }

    /// <summary>
    /// Gets-sets a list of the compressed data pieces
    /// </summary>
    public List<WsiTileFragment> Fragments { get => _fragments; set => _fragments = value; }
  }

  /// <summary>
  /// Points to the compressed data of a WSI tile on a stream
  /// </summary>
  public struct WsiTileFragment
  {
    int _index;
    /// <summary>
    /// A long offset lets fragments lie beyond 2 GB in the stream.
    /// </summary>
    long _offset;
    /// <summary>
    /// Unsigned 32-bit, so one fragment is at most 4,294,967,295 bytes.
    /// </summary>
    uint _length;

    /// <summary>
    /// Gets/sets the 0-based index of the piece, where appropriate
    /// </summary>
    public int Index { get => _index; set => _index = value; }
    /// <summary>
    /// Gets/sets the stream offset
    /// </summary>
    public long Offset { get => _offset; set => _offset = value; }
    /// <summary>
    /// Gets/sets the length of the piece in bytes
    /// </summary>
    public uint Length { get => _length; set => _length = value; }
  }
}
