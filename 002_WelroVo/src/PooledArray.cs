/*
 * Keeps a process-wide cache of arrays that it holds only through weak references, so a disposed
 * array can either be handed to a later request or be reclaimed by the garbage collector. The int
 * constructor takes an array from the cache under a lock, and Dispose puts Data back into it. The
 * requested length is tracked separately from the actual array length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelroVo;

class PooledArray<T> : IDisposable
{
    internal T[] Data;
    static readonly List<WeakReference> refarrays = new List<WeakReference>();
    private readonly int Index;
    private readonly int originalLength;
    private bool disposed;

    internal PooledArray(T[] arr)
    {
        Data = arr;
        // A null array gives a requested length of zero.
        originalLength = arr?.Length ?? 0;
    }

    internal PooledArray(int length)
    {
        var lenParam = length;
        lock (refarrays)
        {
            refarrays.ConvertAll(wref => wref.Target);

            // Check for an array in the cache
            WeakReference arrayref;

            // Either get the smallest possible weakreference to an array,
            // or one that matches exactly
            if (DicomGlobal.ReuseOnlyExactArraySize)
               arrayref = refarrays.Where(wref => wref.IsAlive && ((wref.Target as T[])?.Length ==lenParam))
                   .OrderBy(wref => (wref.Target as T[])?.Length ?? 0).FirstOrDefault();
            else
                arrayref = refarrays.Where(wref => wref.IsAlive && ((wref.Target as T[])?.Length >= lenParam))
                    .OrderBy(wref => (wref.Target as T[])?.Length ?? 0).FirstOrDefault();

            // With exact-size reuse off, a request for 100 can take a cached array of 150, because
            // that is the shortest live array of at least 100.
            if (arrayref == null)
            {
                // Over-allocation adds a quarter: a request for 100 allocates 125, which leaves
                // room for slightly larger later requests.
                if (DicomGlobal.GetRegWord("OverallocateArrays", 0) > 0)
                    Data = new T[(length*5)/4];
                else
                    Data = new T[length];
            }
            else
            {
                // Removing the entry stops another request from being given the same array.
                refarrays.Remove(arrayref);
                // The fallback covers an array that was collected between the lookup and this
                // read.
                Data = arrayref.Target as T[] ?? new T[lenParam];
            }

            originalLength = lenParam;

            // Drop references whose arrays have been collected
            if ((Index++ % 100 == 0) && (refarrays.Count > 10))
            {
                // Compaction keeps only the references whose arrays are still alive.
                var l = refarrays.Where(wref => wref.IsAlive).ToList();
                refarrays.Clear();
                refarrays.AddRange(l);
            }
        }
    }


    internal PooledArray(uint length) : this((int) length)
    {
    }

    protected virtual void ReturnToPool(bool disposing)
    {
        // The flag stops one array from being added to the cache twice.
        if (disposed)
            return;

        if (disposing)
        {
            if (DicomGlobal.ReUseArrays)
            {
                lock (refarrays)
                {
                    refarrays.Add(new WeakReference(Data));
                }
            }
            // Clearing Data detaches this wrapper from an array that may now be given to another
            // PooledArray.
            Data = null;
        }
        disposed = true;
    }

    #region IDisposable Members

    public void Dispose()
    {
        ReturnToPool(true);
    }

    #endregion

    /// <summary>
    /// This can be less than Data.Length when a larger cached array or an over-allocated one was
    /// handed out.
    /// </summary>
    internal int GetRequestedLength() => originalLength;
}
