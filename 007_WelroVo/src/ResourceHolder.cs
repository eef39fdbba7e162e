/*
 * Holds a disposable resource through a RefCounter, so several holders can share one counter. The
 * resource constructor creates a fresh counter. The counter constructor, AssignFrom and Dispose
 * call a or b on the counter before changing the field. Dispose clears the field, so a repeated
 * Dispose does nothing more.
 */
using System;

internal class ResourceHolder<T> : IDisposable where T : class, IDisposable
{
    public ResourceHolder(T resource)
    {
        Reference = new RefCounter<T>(resource);
    }

    public ResourceHolder(RefCounter<T> reference)
    {
        reference.a();
        Reference = reference;
    }

    public void Dispose()
    {
        RefCounter<T> current = Reference;
        if (current != null)
        {
            current.b();
        }
        Reference = null;
    }

    public void AssignFrom(ResourceHolder<T> other)
    {
        RefCounter<T> current = Reference;
        if (current != null)
        {
            current.b();
        }
        if (other != null)
        {
            RefCounter<T> incoming = other.Reference;
            if (incoming != null)
            {
                incoming.a();
            }
        }
        Reference = other.Reference;
    }

    protected RefCounter<T> Reference;
}
