/*
 * Keeps recently used cache items alive through strong references, while caches and their slots
 * hold only weak ones. Each ItemCache<T> registers itself weakly in a static instance list. Touch
 * adds an item to its cache's strong list and stamps its last-use time. A one-second timer, shared
 * by all caches of the same T, drops expired items, trims to maxCount when it is set, and compacts
 * lists of dead weak references. The static RemoveItem(ref int) drops items oldest first until a
 * requested byte count is exceeded, and all work on the item and instance lists runs under the
 * lock object from GetSyncRoot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using WelroVo.Enums;
using WelroVo.Internal;

/// <summary>
/// Base for cached values: subclasses report their size, and the last-use stamp decides expiry in
/// ItemCache&lt;T&gt;.
/// </summary>
internal abstract class CacheItem2 {
    private DateTime lastUsed;

    public abstract int ComputeSize();

    public DateTime GetLastUsed() {
        return this.lastUsed;
    }

    public void SetLastUsed(DateTime value) {
        this.lastUsed = value;
    }

    protected CacheItem2() {
    }
}

/// <summary>
/// Fixed array of weak slots, so a stored item stays reachable only through the cache's strong item
/// list or other references, and Fetch can return null once it has been collected.
/// </summary>
internal class WeakSlotCache<T> : ItemCache<T> where T : CacheItem2 {
    private readonly WeakReference[] slots;

    internal WeakSlotCache(long capacity) {
        this.slots = new WeakReference[capacity];
    }

    protected override bool CanEvict() {
        return true;
    }

    public T Fetch(int index) {
        if (this.slots == null || this.slots[index] == null) {
            return default(T);
        }
        // Target is null after collection, and Touch ignores null, so nothing is re-added and null
        // is returned.
        T item = this.slots[index].Target as T;
        this.Touch(item);
        return item;
    }

    public void Store(int index, T item) {
        // The previous occupant leaves the strong list first, so replacing a slot doesn't keep the
        // old item alive until it expires.
        this.RemoveItem(this.slots[index]);
        this.Touch(item);
        this.slots[index] = new WeakReference(item);
    }
}

internal abstract class ItemCache<T> where T : CacheItem2 {
    /// <summary>
    /// Weak references, so registration doesn't keep a cache alive; dead entries are skipped and
    /// later compacted.
    /// </summary>
    private static List<WeakReference> instances;
    private static Timer timer;
    internal static TimeSpan maxAge;
    protected List<WeakReference> entries;
    private static object syncRoot;

    protected abstract bool CanEvict();

    static ItemCache() {
        instances = new List<WeakReference>();
        // Items idle for 25 seconds go on the next tick; a zero maxAge makes Touch do nothing.
        maxAge = new TimeSpan(0, 0, 25);
        syncRoot = ArrayFactory.abx;
        try {
            // First tick after one second, then every second; the static constructor runs once per
            // closed T, so one timer serves all caches of that T.
            timer = new Timer(OnTimer, null, 1000, 1000);
        } catch (Exception ex) {
            LogWriter.LogException(null, ex, "CacheBase constructor exception for " + typeof(T));
        }
    }

    /// <summary>
    /// Strong references that keep recently touched items from being collected.
    /// </summary>
    private List<T> items = new List<T>();
    /// <summary>
    /// -1 means no limit; otherwise the timer keeps only the newest maxCount unexpired items.
    /// </summary>
    internal int maxCount = -1;

    protected ItemCache() {
        lock (GetSyncRoot()) {
            instances.Add(new WeakReference(this));
        }
    }

    protected static object GetSyncRoot() {
        return syncRoot;
    }

    protected static void SetSyncRoot(object value) {
        syncRoot = value;
    }

    private static string GetShortTypeName() {
        string[] parts = typeof(T).ToString().Split(new char[] { '.' });
        return parts[parts.Length - 1];
    }

    internal static int TotalSize() {
        int total = 0;
        lock (GetSyncRoot()) {
            foreach (WeakReference reference in instances) {
                ItemCache<T> cache = reference.Target as ItemCache<T>;
                if (cache == null) {
                    continue;
                }
                for (int i = cache.items.Count - 1; i >= 0; i--) {
                    total += cache.items[i].ComputeSize();
                }
            }
        }
        return total;
    }

    protected void Touch(T item) {
        if (maxAge.TotalSeconds == 0d) {
            return;
        }
        lock (GetSyncRoot()) {
            if (item == null) {
                return;
            }
            // Each item is kept at most once, so TotalSize counts its size once.
            if (!this.items.Contains(item)) {
                this.items.Add(item);
            }
            item.SetLastUsed(DateTime.Now);
        }
    }

    protected void ClearItems() {
        lock (GetSyncRoot()) {
            this.items.Clear();
        }
    }

    protected void RemoveItem(WeakReference reference) {
        if (reference == null) {
            return;
        }
        T item = reference.Target as T;
        if (item == null) {
            return;
        }
        lock (GetSyncRoot()) {
            if (this.items.Contains(item)) {
                this.items.Remove(item);
            }
        }
    }

    private static void OnTimer(object state) {
        int used = 0;
        DateTime now = DateTime.Now;
        lock (GetSyncRoot()) {
            foreach (WeakReference reference in instances) {
                ItemCache<T> cache = reference.Target as ItemCache<T>;
                if (cache == null) {
                    continue;
                }
                // With maxAge 25 s, an item last used 30 s ago fails lastUsed + 25 s > now and is
                // dropped, while one used 10 s ago stays.
                IEnumerable<T> recent = cache.items.Where(item => item.GetLastUsed() + maxAge > now);
                if (cache.maxCount >= 0) {
                    recent = recent.OrderByDescending(item => item.GetLastUsed()).Take(cache.maxCount);
                }
                // ToList runs the lazy query, which reads the old list, before items is replaced.
                cache.items = recent.ToList();
                if (cache.entries != null && cache.CanEvict()) {
                    RemoveItem(ref cache.entries);
                }
            }
            RemoveItem(ref instances);
        }
        LogWriter.LogDirection(null, Alignment2.Left, LogLevel.L_CACHE, "Cache used by " + GetShortTypeName() + " = " + used);
    }

    protected static void RemoveItem(ref List<WeakReference> list) {
        // Lists under 10 entries are never scanned.
        if (list.Count < 10) {
            return;
        }
        int dead = 0;
        lock (GetSyncRoot()) {
            foreach (WeakReference reference in list) {
                if (!reference.IsAlive) {
                    dead++;
                }
            }
            // Rebuilds only when at least 10 references are dead and they are at least a quarter
            // of the list: with 100 entries, 20 dead is skipped and 25 dead rebuilds.
            if (dead < 10 || dead < list.Count / 4) {
                return;
            }
            List<WeakReference> alive = new List<WeakReference>();
            foreach (WeakReference reference in list) {
                if (reference.IsAlive) {
                    alive.Add(reference);
                }
            }
            // Through ref, the caller's field now points at the compacted list.
            list = alive;
        }
    }

    internal static void RemoveItem(ref int bytesToFree) {
        lock (GetSyncRoot()) {
            // Cutoffs move from maxAge seconds ago up to now, so across all caches the
            // longest-idle items go first: with maxAge 25 the first pass takes items idle 25 s or
            // more, the next 24 s or more. It returns as soon as bytesToFree drops below zero.
            for (int seconds = (int)maxAge.TotalSeconds; seconds >= 0; seconds--) {
                DateTime cutoff = DateTime.Now.AddSeconds(-seconds);
                foreach (WeakReference reference in instances) {
                    ItemCache<T> cache = reference.Target as ItemCache<T>;
                    if (cache == null) {
                        continue;
                    }
                    for (int i = cache.items.Count - 1; i >= 0; i--) {
                        if (cache.items[i].GetLastUsed() <= cutoff) {
                            // Only the strong reference is dropped; other references can still
                            // keep the item alive.
                            bytesToFree -= cache.items[i].ComputeSize();
                            cache.items.RemoveAt(i);
                            if (bytesToFree < 0) {
                                return;
                            }
                        }
                    }
                }
            }
        }
    }
}
