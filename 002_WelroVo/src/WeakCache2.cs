/*
 * Tracks items through weak references alongside the base cache, with every step guarded by one
 * lock shared across the class. RemoveItem records an item weakly and passes it to Add, and
 * SetSyncLock returns a still-live tracked item equal to its argument.
 */
using System;
using System.Collections.Generic;

internal class WeakCache2<T> : CacheBase<T> where T : TimedItem, IComparable<T>
{
    public WeakCache2(int A_0)
    {
        this.ChildReferences = new List<WeakReference>();
        MaxItems = A_0;
    }

    protected override bool IsRetained()
    {
        return true;
    }

    public void RemoveItem(T A_0)
    {
        lock (CacheBase<T>.GetSyncLock())
        {
            this.ChildReferences.Add(new WeakReference(A_0));
            this.Add(A_0);
        }
    }

    public void GetTotalSize()
    {
        lock (CacheBase<T>.GetSyncLock())
        {
            this.ChildReferences.Clear();
            ClearItems();
        }
    }

    public T SetSyncLock(T A_0)
    {
        lock (CacheBase<T>.GetSyncLock())
        {
            foreach (WeakReference reference in this.ChildReferences)
            {
                // Targets that have been collected come back null and are skipped.
                T result = reference.Target as T;
                if (result == null)
                {
                    continue;
                }
                // A match means CompareTo returns zero, not that it is the same reference.
                if (result.CompareTo(A_0) != 0)
                {
                    continue;
                }
                // The found item is passed to Add again before it is returned.
                this.Add(result);
                return result;
            }
        }
        // With no live match this is null, since T must be a reference type.
        return default(T);
    }
}
