/*
 * Hands out arrays reused from a process-wide pool of weak references, or allocates new ones when
 * no pooled array fits. Disposing returns the array to the pool when reuse is enabled. Because
 * entries are weak, the garbage collector can still reclaim a pooled array, and lookups skip dead
 * entries. All pool access locks the pool list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelroVo;

internal class PooledArray<T> : IDisposable
{
    private static readonly List<WeakReference> pool = new List<WeakReference>();
    private readonly int counter;
    internal T[] Items;
    private readonly int length;
    private bool disposed;

    internal PooledArray(T[] items)
    {
        this.Items = items;
    }

    internal PooledArray(int size)
    {
        lock (pool)
        {
            pool.ConvertAll(reference => reference.Target);
            WeakReference match;
            if (DicomGlobal.ReuseOnlyExactArraySize)
            {
                match = pool.Where(reference => reference.IsAlive && (reference.Target as T[]).Length == size)
                            .OrderBy(reference => (reference.Target as T[]).Length)
                            .FirstOrDefault();
            }
            else
            {
                // The smallest live array at least as long as requested wins: asking for 100 with
                // pooled arrays of 128 and 256 takes the 128.
                match = pool.Where(reference => reference.IsAlive && (reference.Target as T[]).Length >= size)
                            .OrderBy(reference => (reference.Target as T[]).Length)
                            .FirstOrDefault();
            }

            if (match == null)
            {
                if (DicomGlobal.GetRegWord("OverallocateArrays", 0) > 0)
                {
                    // Overallocation adds a quarter, so a request for 100 allocates 125.
                    this.Items = new T[size * 5 / 4];
                }
                else
                {
                    this.Items = new T[size];
                }
            }
            else
            {
                pool.Remove(match);
                // The target may have been collected since the IsAlive check, in which case a new
                // array is allocated.
                this.Items = (match.Target as T[]) ?? new T[size];
            }

            // Capacity reports this requested size, not the possibly larger length of Items.
            this.length = size;
            if (this.counter++ % 100 == 0 && pool.Count > 10)
            {
                // Prunes dead weak references so the pool list does not grow with collected
                // entries.
                List<WeakReference> alive = pool.Where(reference => reference.IsAlive).ToList();
                pool.Clear();
                pool.AddRange(alive);
            }
        }
    }

    internal PooledArray(uint size)
        : this((int)size)
    {
    }

    internal int Capacity
    {
        get { return this.length; }
    }

    protected virtual void Dispose3(bool disposing)
    {
        if (this.disposed)
        {
            return;
        }

        if (disposing)
        {
            if (DicomGlobal.ReUseArrays)
            {
                lock (pool)
                {
                    pool.Add(new WeakReference(this.Items));
                }
            }

            this.Items = null;
        }

        this.disposed = true;
    }

    public void Dispose()
    {
        this.Dispose3(true);
    }
}
