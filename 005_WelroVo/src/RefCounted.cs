/*
 * Counts references to a disposable resource, starting at one. The release that brings the count
 * to zero disposes the resource, and any later release does nothing.
 */
using System;

internal class RefCounted<T> where T : class, IDisposable
{
    private bool disposed;
    internal T Resource;
    private int count;

    public RefCounted(T resource)
    {
        this.Resource = resource;
        this.count = 1;
    }

    public void AddRef()
    {
        this.count++;
    }

    public void Release()
    {
        if (this.disposed)
        {
            return;
        }

        this.count--;
        if (this.count == 0)
        {
            this.Resource.Dispose();
            this.Resource = default(T);
            this.disposed = true;
        }
    }

    ~RefCounted()
    {
    }
}
