/*
 * Pairs a rectangle with a private clone of a texture wrapper, and disposes that clone when the
 * scope is disposed. SetInner and Dispose2 both lock on the instance, and SetInner disposes the
 * held clone before storing a clone of the new texture.
 */
using System;
using System.Drawing;

internal class BoundedScope : IDisposable
{
    internal Rectangle Bounds;

    private Texture2DWrapper _texture;
    private bool _disposed;

    internal BoundedScope(Texture2DWrapper texture, Rectangle rectangle)
    {
        SetInner(texture);
        Bounds = rectangle;
    }

    public bool IsDetached
    {
        get
        {
            return _texture == null;
        }
    }

    internal Texture2DWrapper TakeInner()
    {
        // Returns a fresh clone, so the caller owns what it gets and must dispose it; returns null
        // when nothing is held.
        return _texture?.Clone();
    }

    internal void SetInner(Texture2DWrapper texture)
    {
        lock (this)
        {
            if (_texture != null)
                _texture.Dispose();
            _texture = texture?.Clone();
        }
    }
    protected virtual void Dispose2(bool disposing)
    {
        lock (this)
        {
            if (!_disposed)
            {
                if (_texture != null)
                    _texture.Dispose();
                _disposed = true;
            }
        }
    }

    public void Dispose()
    {
        Dispose2(true);
        GC.SuppressFinalize(this);
    }
}
