/*
 * Holds a list of ScopedRegion tiles, each pairing a texture handle with its rectangle. The list
 * reports the combined extent of the tiles, the first tile's texture description and whether any
 * tile is detached. AddItem appends while locking the list, and Copy rebuilds a new list through
 * AddItem from each tile's source and bounds. Dispose disposes every tile once, guarded by a flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using SharpDX.Direct3D11;

internal class FrameList : List<ScopedRegion>
    , IDisposable
{
    #region Implementation
    public void AddItem(Texture2DHandle texture, Rectangle bounds)
    {
        lock (this)
            // add input decription to list
            this.Add(new ScopedRegion(texture, bounds));
    }

    /// <summary>
    /// The handle returned by GetSource is disposed right after AddItem returns, and each tile in
    /// the copy keeps the original's bounds.
    /// </summary>
    public FrameList Copy()
    {
        FrameList results = new FrameList();

        foreach (var item in this)
        {
            // will copy each of the tile over and add it to the resulting registry
            using (Texture2DHandle texture = item.GetSource())
                results.AddItem(texture, item.bounds);
        }

        return results;
    }

    /// <summary>
    /// With a single tile, every index returns that tile. Otherwise the index is used directly, so
    /// an out-of-range index throws.
    /// </summary>
    public Texture2DHandle GetSurfaceAt(int index)
    {
        return (Count == 1) ? this[0].GetSource() : this[index].GetSource();
    }
    #endregion

    #region Inputs
    /// <summary>
    /// Reads only the first tile's description and disposes that handle afterwards; an empty list
    /// throws.
    /// </summary>
    public Texture2DDescription TextureDescription
    {
        get
        {
            using (Texture2DHandle T = base[0].GetSource())
                return T.Description;
        }
    }

    /// <summary>
    /// Width and height of the box that encloses all tiles. For example, tiles (0,0,100,50) and
    /// (100,0,100,50) give 200x50. On an empty list, Min throws InvalidOperationException.
    /// </summary>
    public Size Size
    {
        get
        {
            int xmin = this.Select(X => X.bounds.Left).Min();
            int xmax = this.Select(X => X.bounds.Right).Max();
            int ymin = this.Select(X => X.bounds.Top).Min();
            int ymax = this.Select(X => X.bounds.Bottom).Max();

            return new Size(xmax - xmin, ymax - ymin);
        }
    }

    /// <summary>
    /// True when no tile is detached, which includes an empty list.
    /// </summary>
    public bool AllUnflagged
    {
        get
        {
            var anyFlagged = false;

            foreach (var item in this)
                anyFlagged |= item.IsDetached;

            return !anyFlagged;
        }
    }
    #endregion

    #region IDisposable Members
    public void Dispose()
    {
        Dispose2(true);
    
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Tiles are disposed whatever the value of disposing, and the flag makes later calls do
    /// nothing.
    /// </summary>
    protected virtual void Dispose2(Boolean disposing)
    {
        if (!Disposed)
        {
            // close off all tiles
            foreach (var item in this)
                item.Dispose();

            Disposed = true;
        }
    }

    private Boolean Disposed;
    #endregion
}
