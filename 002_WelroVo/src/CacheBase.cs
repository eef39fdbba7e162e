/*
 * Keeps lists of timestamped items in each cache instance and expires them from one background
 * timer. Static fields belong to each closed generic type, so every item type T has its own
 * registry and timer. Each instance adds a weak reference to itself to that registry. Once a
 * second, the timer drops old items, trims each cache to its newest MaxItems and compacts the
 * registry. All list changes lock the object from GetSyncLock, which SetSyncLock can replace.
 */
#pragma warning disable CA1416

using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

/// <summary>
/// Cache base.
/// </summary>
/// <typeparam name="T"></typeparam>
internal abstract class CacheBase<T> where T : TimedItem
{
    /// <summary>
    /// Holding caches through weak references lets the garbage collector reclaim a cache that
    /// nothing else references, even while it is still registered here.
    /// </summary>
    static List<WeakReference> Caches = new List<WeakReference>();
    static System.Threading.Timer Timer;

    protected List<WeakReference> ChildReferences;
    private protected List<T> Items = new List<T>();
    /// <summary>
    /// A negative value means no count limit; zero or more keeps only that many of the newest items
    /// on each timer pass.
    /// </summary>
    internal int MaxItems = -1;

    /// <summary>
    /// Starts as DicomHelpers.ResourceLock, so cache work is serialized with any other code that
    /// locks that same object.
    /// </summary>
    static object ClassLock = DicomHelpers.ResourceLock;

    protected static object GetSyncLock()
    {
        return ClassLock;
    }

    protected static void SetSyncLock(object value)
    {
        ClassLock = value;
    }

    protected abstract bool IsRetained();

    /// <summary>
    /// Static class constructor that is called the first time this class is accessed.
    /// </summary>
    static CacheBase()
    {
        // Wrap the Timer in an exception handler. 
        try
        {
            // The first callback runs one second after the type is first used, then every second
            // on thread-pool threads, which is why CheckCaches takes the lock.
            Timer = new System.Threading.Timer(CheckCaches, null, 1000, 1000);

            string typeName = typeof(T).ToString();
            string[] sa = typeName.Split('.');
        }
        catch (Exception ex)
        {
            Logger.LogException(null, ex, "CacheBase constructor exception for " + typeof(T));
        }
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    protected CacheBase()
    {
        lock (GetSyncLock())
            Caches.Add(new WeakReference(this));
    }

    /// <summary>
    /// Last part of the cached item's type name.
    /// </summary>
    /// <returns></returns>
    private static string GetCacheName()
    {
        string[] parts = typeof(T).ToString().Split('.');
        // For example, a type named A.B.Item gives Item.
        return parts[parts.Length - 1];
    }

    /// <summary>
    /// Delete all cachables from this cache.
    /// </summary>
    protected void ClearItems()
    {
        lock (GetSyncLock())
        {
            Items.Clear();
        }
    }

    protected void Add(T cachable)
    {
        // With a zero cache time, Add stores nothing at all.
        if ((DicomGlobal.DisplayCacheTime).TotalSeconds == 0.0)
            return;
        lock (GetSyncLock())
        {
            if (cachable == null)
                return;
            // Adding an item that is already present only refreshes its timestamp, which restarts
            // its expiry period.
            if (!Items.Contains(cachable))
                Items.Add(cachable);
            cachable.SetTimestamp(DateTime.Now);
        }
    }

    protected void RemoveItem(WeakReference itemW)
    {
        if (itemW == null)
            return;
        T item = itemW.Target as T;
        // Items holds strong references, so an item that has already been collected cannot be in
        // the list.
        if (item == null)
            return;
        lock (GetSyncLock())
        {
            if (Items.Contains(item))
                Items.Remove(item);
        }
    }

    /// <summary>
    /// Get the total size of the cached pixel data items.
    /// </summary>
    /// <returns></returns>
    internal static int GetTotalSize()
    {
        int result = 0;

        lock (GetSyncLock())
        {
            foreach (WeakReference wrCache in Caches)
            {
                WeakCache<PixelData2> cache = wrCache.Target as WeakCache<PixelData2>;
                if (cache == null)
                    continue;
                int i = cache.Items.Count - 1;
                while (i >= 0)
                {
                    // Sums GetWeight over the items of every registered cache that is a
                    // WeakCache<PixelData2>.
                    result += cache.Items[i].GetWeight();
                    i--;
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Periodically delete expired cachable objects.
    /// </summary>
    /// <param name="o"></param>
    static void CheckCaches(object o)
    {
        int usedCacheSize = 0;

        DateTime dtStart = DateTime.Now;
        lock (GetSyncLock())
        {
            foreach (WeakReference cacheW in Caches)
            {
                CacheBase<T> cache = cacheW.Target as CacheBase<T>;

                if (cache == null)
                    continue;

                // Keeps items whose timestamp plus the cache time is later than the start of the
                // pass; with a 30 second cache time, an item stamped 31 seconds earlier is
                // dropped.
                var items = cache.Items.Where(i => ((i.GetTimestamp() + DicomGlobal.DisplayCacheTime) > dtStart)).AsEnumerable();
                if (cache.MaxItems >= 0)
                    items = items.OrderByDescending(item => item.GetTimestamp()).Take(cache.MaxItems);
                cache.Items = items.ToList();

                if (cache.ChildReferences != null && cache.IsRetained())
                    RemoveItem(ref cache.ChildReferences);
            }

            // The list is passed by ref so the helper can replace it with a compacted list; this
            // runs only after the loop has finished enumerating it.
            RemoveItem(ref Caches);
        }

        Logger.LogDirectional(null, ScanMode.Default, LogLevel.L_CACHE, "Cache used by " +
            GetCacheName() + " = " + usedCacheSize.ToString());
    }

    /// <summary>
    /// Clean out list of weak references to deallocated cache objects.
    /// </summary>
    /// <param name="caches"></param>
    protected static void RemoveItem(ref List<WeakReference> caches)
    {
        int trimThreshold = 4;
        int minimumDead = 10;
        // Compaction needs at least ten dead entries and at least a quarter of the list dead. With
        // 40 entries, 10 dead entries is enough; with 60 entries, 14 dead is not, because 60/4 is
        // 15.
        if (caches.Count < minimumDead)
            return;
        int deadCount = 0;
        lock (GetSyncLock())
        {
            foreach (WeakReference itemW in caches)
            {
                if (!itemW.IsAlive)
                    deadCount++;
            }
            if (deadCount < minimumDead)
                return;
            if (deadCount < caches.Count / trimThreshold)
                return;
            List<WeakReference> newList = new List<WeakReference>();
            foreach (WeakReference itemW in caches)
            {
                if (itemW.IsAlive)
                    newList.Add(itemW);
            }
            // The caller's variable now refers to a new list that holds only live references.
            caches = newList;
        }
    }

    /// <summary>
    /// Remove the oldest cached items, stepping the age limit down from the cache time to zero,
    /// until the given amount has been freed.
    /// </summary>
    internal static void RemoveItem(ref int usedCacheSize)
    {
        lock (GetSyncLock())
        {
            // Each outer pass lowers the age limit by one second. With a 30 second cache time,
            // items at least 30 seconds old go first, then those 29 seconds old, down to zero.
            int timeout = (int)DicomGlobal.DisplayCacheTime.TotalSeconds;
            while (timeout >= 0)
            {
                DateTime now = DateTime.Now;
                DateTime t = now.AddSeconds(-timeout);

                foreach (WeakReference cacheW in Caches)
                {
                    CacheBase<T> cache = cacheW.Target as CacheBase<T>;
                    if (cache == null)
                        continue;
                    // Walking backwards keeps the remaining indexes valid after RemoveAt.
                    int i = cache.Items.Count - 1;
                    while (i >= 0)
                    {
                        if (cache.Items[i].GetTimestamp() <= t)
                        {
                            usedCacheSize -= cache.Items[i].GetWeight();
                            cache.Items.RemoveAt(i);
                            // Returns as soon as the amount left to free drops below zero; with
                            // 100 to free and weights 60 then 50, both items go and the value ends
                            // at -10.
                            if (usedCacheSize < 0)
                                return;
                        }
                        i--;
                    }
                }

                timeout--;
            }

            return;
        }
    }
}
