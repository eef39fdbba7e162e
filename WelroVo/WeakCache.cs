/*
 * Holds weak references to cache items under a lock, so items can be collected once nothing else
 * refers to them. RemoveReference appends an item and passes it to TrackItem, GetTotalSize empties
 * the list and calls Clear2, and Find looks up an equal live item.
 */
using System;
using System.Collections.Generic;

internal class WeakCache<T> : CacheBase<T> where T : CacheItem, IComparable<T>
{
    #region Constructors

    public WeakCache() : base()
    {
        Observers = new List<WeakReference>();
    }

    #endregion

    #region Publicized methods
    #region (RemoveReference)
    protected override bool IsCacheEnabled()
    {
        return true;
    }
    public void RemoveReference(T item)
    {
        lock (GetSyncRoot())
        {
            Observers.Add(new WeakReference(item));
            TrackItem(item);
        }
    }
    #endregion
    #region (GetTotalSize)
    public void GetTotalSize()
    {
        lock (GetSyncRoot())
        {
            Observers.Clear();
            Clear2();
        }
    }
    #endregion
    #region (Find)
    public T Find(T item)
    {
        lock (GetSyncRoot())
        {
            // Entries whose target was already collected come back null and are skipped; the first
            // live item with CompareTo of zero goes to TrackItem and is returned, otherwise null.
            for (int i = 0; i < Observers.Count; i++)
            {
                T collectionItem = Observers[i].Target as T;
                if (collectionItem != null)
                {
                    if (collectionItem.CompareTo(item) == 0)
                    {
                        TrackItem(collectionItem);
                        return collectionItem;
                    }
                }
            }
        }
        return null;
    }
    #endregion
    #endregion
}
