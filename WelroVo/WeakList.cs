using System;
using System.Collections.Generic;

/// <summary>
/// Only indexed access, Add, Insert, RemoveAt, Clear and Count work; every other list member throws
/// NotSupportedException.
/// </summary>
internal class WeakList<T> : CacheBase<T>, IList<T> where T : CacheItem
{
    #region Constructors
    public WeakList()
        : base()
    {
        Observers = new List<WeakReference>();
    }
    #endregion

    #region Publicized methods
    #region (Add)
    protected override bool IsCacheEnabled()
    {
        return false;
    }
    public void Add(T item)
    {
        lock (GetSyncRoot())
        {
            // Weak entry first, then TrackItem, under one lock so both stay in step.
            Observers.Add(new WeakReference(item));
            TrackItem(item);

        }
    }
    #endregion
    #region (Clear)
    public void Clear()
    {
        lock (GetSyncRoot())
        {
            Observers.Clear();
            Clear2();
        }
    }
    #endregion
    #endregion

    /// <summary>
    /// Not supported in this list
    /// </summary>
    public int IndexOf(T item)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Inserts item at index given, throws exception if index 
    /// does not exist for this container
    /// </summary>
    public void Insert(int index, T item)
    {
        lock (GetSyncRoot())
        {
            // Stores only a weak entry; the item is not passed to TrackItem.
            Observers.Insert(index, new WeakReference(item));
        }
    }

    /// <summary>
    /// Removes item at index given, throws exception if index
    /// does not exist for this container
    /// </summary>
    public void RemoveAt(int index)
    {
        lock (GetSyncRoot())
        {
            Observers.RemoveAt(index);
        }
    }

    /// <summary>
    /// Gets and sets item at index given, throws exception if index
    /// does not exist for this container
    /// </summary>
    public T this[int index]
    {
        get
        {
            {
                lock (GetSyncRoot())
                {
                    object o = Observers[index].Target;
                    // A reclaimed target yields null rather than throwing, so a valid index can
                    // still return null.
                    return o == null ? default(T) : o as T;
                }
            }

        }
        set
        {
            lock (GetSyncRoot())
            {
                // Replaces the slot with a new weak entry; unlike Add, the value is not passed to
                // TrackItem.
                Observers[index] = (new WeakReference(value));
            }
        }
    }

    /// <summary>
    /// Not supported in this list
    /// </summary>
    public bool Contains(T item)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Not supported in this list
    /// </summary>
    public void CopyTo(T[] array, int arrayIndex)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Gets count of object in this container
    /// </summary>
    public int Count
    {
        // Counts weak entries, including ones whose target was already reclaimed, so it can exceed
        // the number of live items.
        get { return Observers.Count; }
    }

    /// <summary>
    /// Not supported in this list
    /// </summary>
    public bool IsReadOnly
    {
        get { throw new NotSupportedException(); }
    }

    /// <summary>
    /// Not supported in this list
    /// </summary>
    public bool Remove(T item)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Not supported in this list
    /// </summary>
    public IEnumerator<T> GetEnumerator()
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Not supported in this list
    /// </summary>
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        throw new NotSupportedException();
    }
}
