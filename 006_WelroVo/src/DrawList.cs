/*
 * Holds the textures to draw, each paired with its target rectangle, and answers questions about
 * the whole set: the description of its first texture, the size of the area all rectangles cover,
 * and whether any entry is empty. Disposing the list disposes every entry, while Duplicate builds
 * a new list from each entry's source and bounds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using SharpDX;
using SharpDX.Direct3D11;

using Rectangle = System.Drawing.Rectangle;

#pragma warning disable 1591

/// <summary>
/// Maintains a list of textures to draw.
/// </summary>
internal class DrawList : List<PageScope>, IDisposable
{
    private bool disposed = false;

    public Texture2DDescription GetDescription()
    {
        // Only item 0 is read, so the entries are assumed to share one format; an empty list
        // throws on the indexer.
        using var source = base[0].GetSource();
        return source.Description();
    }

    /// <summary>
    /// Max right minus min left, and max bottom minus min top: rectangles (0,0,10,10) and
    /// (20,5,10,10) give 30 by 15; an empty list throws from Max.
    /// </summary>
    public Size GetBoundsSize() => new(this.Select(item => item.Bounds.Right).Max() - this.Select(item => item.Bounds.Left).Min(), this.Select(item => item.Bounds.Bottom).Max() - this.Select(item => item.Bounds.Top).Min());

    public bool AreAllUnflagged()
    {
        var result = false;
        // True is returned only when no entry has IsEmpty set; an empty list returns true.
        foreach (var value in this) result |= value.IsEmpty;
        return !result;
    }

    public void Dispose()
    {
        Dispose3(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose3(bool disposing)
    {
        // Entries are disposed only once but stay in the list.
        if (disposed) return;

        foreach (var value in this) value.Dispose();

        disposed = true;
    }

    public void AddItem(Texture2DResource texture, Rectangle rect)
    {
        // Locking the list serializes AddItem calls from several threads.
        lock (this)
        {
            this.Add(new PageScope(texture, rect));
        }
    }

    public DrawList Duplicate()
    {
        var copy = new DrawList();
        foreach (var value in this)
        {
            using (var source = value.GetSource())
            {
                copy.AddItem(source, value.Bounds);
            }
        }

        return copy;
    }

    public Texture2DResource GetSurface(int index)
    {
        // With a single entry the index is ignored and entry 0 is returned.
        return this.Count == 1 ? base[0].GetSource() : base[index].GetSource();
    }
}
