/*
 * Pairs a rectangle with its own cloned handle of a source texture, which it replaces on Attach
 * and releases on Dispose.
 */
using System;

internal class ScopedRegion : IDisposable
{
    internal System.Drawing.Rectangle bounds;
    private Texture2DHandle _sourceImage;
    private bool disposed = false;

    internal ScopedRegion(Texture2DHandle sourceImage, System.Drawing.Rectangle destinationRectangle)
    {
        Attach(sourceImage);
        bounds = destinationRectangle;
    }

    public Boolean IsDetached
    {
        get
        {
            return (_sourceImage == null);
        }
    }

    /// <summary>
    /// Hands out a further Clone and never the held handle itself; returns null when detached.
    /// </summary>
    internal Texture2DHandle GetSource()
    {
        if (_sourceImage != null)
            return _sourceImage.Clone();
        return null;
    }

    internal void Attach(Texture2DHandle sourceImage)
    {
        _sourceImage?.Dispose();
        _sourceImage = sourceImage?.Clone();
    }

    #region IDisposable interface

    /// <summary>
    /// The disposed flag turns repeat calls into no-ops; with Disposing false the handle is only
    /// dropped, not disposed.
    /// </summary>
    protected virtual void ReleaseResources(Boolean Disposing)
    {
        if (!disposed)
        {
            if (Disposing)
                _sourceImage?.Dispose();
            disposed = true;
            _sourceImage = null;
        }
    }

    public void Dispose()
    {
        ReleaseResources(true);
        GC.SuppressFinalize(this);
    }
    #endregion
}
