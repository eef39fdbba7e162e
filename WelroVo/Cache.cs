/*
 * Keeps recently used items alive for a limited time while callers hold them only through weak
 * references. ArrayCache stores each slot as a WeakReference, and CacheBase keeps a strong list of
 * the same items, stamped with their last access by TrackItem on every get and set. Once per
 * second a timer callback, under the shared sync root, drops items not touched within Lifetime,
 * prunes dead container references, and forces a collection if anything was dropped. After that
 * the items can be reclaimed and GetItem returns null for them. Static state, timer included,
 * exists separately for each closed type T.
 */
using WelroVo.Enums;
using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// Base for cached values: the last access time decides expiry, and the reported size is summed for
/// logging and for size-driven eviction.
/// </summary>
abstract class CacheItem
{
    private DateTime timestamp;

    abstract public int GetSize();

    public DateTime GetLastAccess()
    {
        return timestamp;
    }

    public void SetLastAccess(DateTime value)
    {
        timestamp = value;
    }
}

abstract class CacheBase<T> where T: CacheItem  
{
    private static Object _syncRootBase = DicomUtilities.SyncRoot;

    /// <summary>
    /// One weak reference per CacheBase&lt;T&gt; instance, added by the constructor, so the timer
    /// can visit every live cache without keeping any of them alive.
    /// </summary>
    private static List<WeakReference> _cacheContainers = new System.Collections.Generic.List<WeakReference>();

    /// <summary>
    /// Items not accessed for 25 seconds expire; a zero lifetime makes TrackItem do nothing.
    /// </summary>
    internal static TimeSpan Lifetime = new TimeSpan(0, 0, 25);

    private static System.Threading.Timer _gcTimer;

    protected List<WeakReference> Observers;

    static CacheBase()
    {
        try
        {
            // Fires first after one second and then every second.
            _gcTimer = new System.Threading.Timer(new TimerCallback(PerformGarbageCollectionOnCaches), null, 1000, 1000);
        }
        catch (Exception ex)
        {
            Logger.LogMessage(null, LogLevel.L_ERROR, "CacheBase constructor exception for " + typeof(T).ToString()
                    + "\r\n" + ex.ToString() + "\r\nStacktrace:\r\n" + ex.StackTrace + "\r\nMessage:\r\n" + ex.Message);
        }
    }

    /// <summary>
    /// Strong references that keep tracked items from being collected until the timer expires them.
    /// </summary>
    private List<T> list = new List<T>();

    protected CacheBase()
    {
        lock (GetSyncRoot())
        {
            _cacheContainers.Add(new WeakReference(this));
        }
    }

    /// <summary>
    /// Adds the item only once however often it is called, and refreshes its timestamp on every
    /// call; a null item, such as a collected weak target, is ignored.
    /// </summary>
    protected void TrackItem(T item)
    {
        if (Lifetime.TotalSeconds != 0)
        {
            object lockObject = GetSyncRoot();

            bool lockTaken = false;

            try
            {
                Monitor.Enter(lockObject, ref lockTaken);

                if (item != null)
                {
                    if (!list.Contains(item))
                        list.Add(item);

                    item.SetLastAccess(DateTime.Now);
                }
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(lockObject);
            }
        }
    }

    protected internal void Clear2()
    {
        object lockObject = GetSyncRoot();

        bool lockTaken = false;

        try
        {
            Monitor.Enter(lockObject, ref lockTaken);

            list.Clear();
        }
        finally
        {
            if (lockTaken)
                Monitor.Exit(lockObject);
        }
    }

    /// <summary>
    /// Lets the target of the given reference expire early; nothing happens when the reference is
    /// null or its target is already gone.
    /// </summary>
    protected void RemoveReference(WeakReference reference)
    {
        T item = null;

        if (reference != null)
            item = reference.Target as T;

        if (item != null)
        {
            object lockObject = GetSyncRoot();

            bool lockTaken = false;

            try
            {
                Monitor.Enter(lockObject, ref lockTaken);

                if (list.Contains(item))
                    list.Remove(item);
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(lockObject);
            }
        }
    }

    abstract protected bool IsCacheEnabled();

    protected static object GetSyncRoot()
    {
        return _syncRootBase;
    }

    protected static void SetSyncRoot(object syncRoot)
    {
        _syncRootBase = syncRoot;
    }

    private static string GetCacheName()
    {
        string[] sa = typeof(T).ToString().Split(new char[] { '.' });

        return sa[sa.Length - 1];
    }

    private static void PerformGarbageCollectionOnCaches(object carg)
    {
        int triggerLevel = 0;

        int cacheSize = 0;
        DateTime startTime = DateTime.Now;

        object lockObject = GetSyncRoot();

        bool lockTaken = false;

        try
        {
            Monitor.Enter(lockObject, ref lockTaken);

            foreach (WeakReference wr in _cacheContainers)
            {
                CacheBase<T> cache = wr.Target as CacheBase<T>;

                if (cache != null)
                {
                    // Scans backwards so RemoveAt does not shift entries not yet visited.
                    for (int i = cache.list.Count - 1; i >= 0; i--)
                    {
                       // An item touched 26 seconds before the scan started is past 25 seconds and
                       // removed; one touched 24 seconds before is kept and its size counted, so
                       // the logged size covers only kept items.
                       if (cache.list[i].GetLastAccess() + Lifetime < startTime)
                        {
                            cache.list.RemoveAt(i);

                            triggerLevel++;
                        }
                        else
                            cacheSize = cacheSize + cache.list[i].GetSize();
                    }

                    if (cache.Observers != null && cache.IsCacheEnabled())
                        RemoveReference(ref cache.Observers);
                }
            }

            // Runs while the lock is held; Monitor is reentrant, so the lock taken inside
            // RemoveReference succeeds on the same thread.
            RemoveReference(ref _cacheContainers);
        }
        finally
        {
            if (lockTaken)
                Monitor.Exit(lockObject);
        }

        // A collection is forced only when some item lost its strong reference, since only then
        // can weakly held values be reclaimed.
        if (triggerLevel > 0)
        {
            GC.Collect();
        }

        Logger.LogDirectional(null, ScanMode.Default, LogLevel.L_CACHE,
            "Cache used by " + GetCacheName() + " = " + cacheSize.ToString());
    }

    /// <summary>
    /// Rebuilds the list with only live references, assigning it back through ref, when at least 10
    /// are dead and they are at least a quarter of the list by integer division. With 40 entries
    /// and 10 dead it prunes; with 60 entries and 12 dead it keeps them, since 12 &lt; 15. Lists
    /// under 10 entries are never scanned.
    /// </summary>
    protected static void RemoveReference(ref List<WeakReference> wrs)
    {
        int otherTriggerLevel = 4;
        int stopTriggerLevel = 10;

        if (wrs.Count >= stopTriggerLevel)
        {
            int deadRef = 0;

            lock (GetSyncRoot())
            {
                // Determine dead references.
                foreach (WeakReference wr in wrs)
                {
                    if (!wr.IsAlive)
                        deadRef++;
                }

                if (deadRef >= stopTriggerLevel && deadRef >= wrs.Count / otherTriggerLevel)
                {
                    List<WeakReference> temp = new List<WeakReference>();

                    // Create a second list and only include references that are actually alive.
                    foreach (WeakReference wr in wrs)
                    {
                        if (wr.IsAlive)
                            temp.Add(wr);
                    }

                    wrs = temp;
                }
            }
        }
    }

    /// <summary>
    /// Sums the sizes of all tracked items in every live cache of this T, whether or not they have
    /// expired yet.
    /// </summary>
    internal static int GetTotalSize()
    {
        int size = 0;

        object lockObject = GetSyncRoot();

        bool lockTaken = false;

        try
        {
            Monitor.Enter(lockObject, ref lockTaken);

            foreach (WeakReference wr in _cacheContainers)
            {
                CacheBase<T> cache = wr.Target as CacheBase<T>;

                if (cache != null)
                {
                    for (int i = cache.list.Count - 1; i >= 0; i--)
                    {
                        size = size + cache.list[i].GetSize();
                    }
                }
            }
        }
        finally
        {
            if (lockTaken)
                Monitor.Exit(lockObject);
        }

        return size;
    }

    /// <summary>
    /// Evicts oldest first: it sweeps cutoffs from Lifetime seconds ago up to now, one second
    /// apart, removes items accessed at or before each cutoff, and returns once the amount left
    /// drops below zero. For a request of 100 with an item of size 60 touched 30 seconds ago and
    /// one of size 50 touched 10 seconds ago, the first pass leaves 40 and the pass at 10 seconds
    /// leaves -10. The remaining amount goes back through ref and stays positive if every item was
    /// removed without reaching the target.
    /// </summary>
    internal static void RemoveReference(ref int triggerLevel)
    {
        object lockObject = GetSyncRoot();

        bool lockTaken = false;

        try
        {
            Monitor.Enter(lockObject, ref lockTaken);

            for (int seconds = (int)Lifetime.TotalSeconds; seconds >= 0; seconds--)
            {
                DateTime timeBack = DateTime.Now.AddSeconds(-seconds);

                foreach (WeakReference wr in _cacheContainers)
                {
                    CacheBase<T> cache = wr.Target as CacheBase<T>;

                    if (cache != null)
                    {
                        for (int i = cache.list.Count - 1; i >= 0; i--)
                        {
                            if (cache.list[i].GetLastAccess() <= timeBack)
                            {
                                triggerLevel = triggerLevel - cache.list[i].GetSize();

                                cache.list.RemoveAt(i);

                                if (triggerLevel < 0)
                                    return;
                            }
                        }
                    }
                }
            }
        }
        finally
        {
            if (lockTaken)
                Monitor.Exit(lockObject);
        }
    }
}

/// <summary>
/// Fixed-size slot array holding items weakly; a slot stays readable only while the tracking list
/// in CacheBase still holds its item.
/// </summary>
class ArrayCache<T> : CacheBase<T> where T : CacheItem
{
    private WeakReference[] values;

    // Return item in index or null.
    public T GetItem(int index)
    {
        // A hit refreshes the item's expiry; a slot whose target was collected yields null, which
        // TrackItem ignores.
        if (values != null && values[index] != null)
        {
            T value = values[index].Target as T;

            TrackItem(value);

            return value;
        } else
            return null;
    }

    public void SetItem(int index, T value)
    {
        // The previous occupant is untracked first so it can be collected; an index outside the
        // array throws IndexOutOfRangeException here.
        RemoveReference(values[index]);

        TrackItem(value);

        // A null value stores a weak reference to null, which GetItem later returns as null.
        values[index] = new WeakReference(value);
    }

    override protected bool IsCacheEnabled()
    {
        return true;
    }

    /// <summary>
    /// Every slot starts null, so GetItem returns null until SetItem fills it.
    /// </summary>
    internal ArrayCache(long size)
    {
        values = new WeakReference[size];
    }
}
