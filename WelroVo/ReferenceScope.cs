/*
 * Scoped handle on a shared RefCounted resource. Constructing from a resource creates a new
 * holder, constructing from a holder adds a reference, and Dispose releases one reference.
 */
using System;

internal class ReferenceScope<T> : IDisposable where T : class, IDisposable
{
    protected RefCounted<T> Holder;

    public ReferenceScope(T resource)
    {
        this.Holder = new RefCounted<T>(resource);
    }

    public ReferenceScope(RefCounted<T> holder)
    {
        holder.AddRef();
        this.Holder = holder;
    }

    public void Dispose()
    {
        RefCounted<T> holder = this.Holder;
        if (holder != null)
        {
            holder.Release();
        }

        this.Holder = null;
    }

    /// <summary>
    /// Drops the current reference first, then adds one to the other scope's holder and shares it;
    /// passing null leaves this scope empty.
    /// </summary>
    public void ShareFrom(ReferenceScope<T> other)
    {
        RefCounted<T> holder = this.Holder;
        if (holder != null)
        {
            holder.Release();
        }

        if (other != null)
        {
            RefCounted<T> shared = other.Holder;
            if (shared != null)
            {
                shared.AddRef();
            }
        }

        this.Holder = other != null ? other.Holder : null;
    }
}
