/*
 * Keeps recently used timestamped items alive through strong references. Each closed type T has
 * its own static registry of weak references to every cache instance. Instances add or refresh
 * items through TrackItem. A one-second timer drops items older than Lifetime, keeps only the
 * newest MaxCount when that is set, and compacts dead weak references. All list access is guarded
 * by one lock taken from ImageUtilities.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Threading;
using System.Linq;
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.DirectAccess.PixelProcessing;
using WelroVo.Exceptions;

abstract class CacheBase<T> where T : Timestamped
{ private static List<WeakReference> caches;
  private static Timer timer;
  internal static TimeSpan Lifetime;
  protected List<WeakReference> WeakItems;
  private static object syncRoot;

  protected abstract bool CanPurge();

  private List<T> items = new List<T>();
  /// <summary>
  /// A negative value means no count limit; otherwise the timer keeps at most this many of the
  /// newest items.
  /// </summary>
  internal int MaxCount = -1;

  static CacheBase()
   {
     caches = new List<WeakReference>();
     Lifetime = new TimeSpan(0,0,25);


       syncRoot = ImageUtilities.sharedLock;
       try
        {
          timer = new Timer(OnTimer, null, 1000, 1000);
          typeof(T).ToString().Split(new char[]{'.'});
        }
        catch (Exception ex)
        {
          Logger.LogException(null, ex, "CacheBase constructor exception for " + typeof(T)); }

   }

  protected CacheBase()
   { lock(GetSyncRoot())
      { caches.Add( new WeakReference(this) ); }
   }


  protected static object GetSyncRoot()
   { return syncRoot; }

  protected static void SetSyncRoot(object value)
   { syncRoot = value; }

  private static string GetCacheName()
   { string[] cache_types = typeof(T).ToString().Split(new char[]{'.'});
     return cache_types[cache_types.Length-1];
   }

  internal static int GetTotalSize()
   { int total = 0;
     object root = GetSyncRoot();
     lock(root)
      { foreach(WeakReference reference in caches)
         { CacheBase<T> cache = reference.Target as CacheBase<T>;
           if (cache == null) continue;
           int index = cache.items.Count-1;
           while (index >= 0)
            { total += cache.items[index].GetRank();
              index--;
            }
         }
      }
     return total;
   }

  protected void TrackItem(T item)
   { if( Lifetime.TotalSeconds != 0 )
      lock (GetSyncRoot())
       { if (item != null)
          { if (!items.Contains(item)) items.Add(item);
            item.SetTimestamp(DateTime.Now);
          }
       }
   }

  protected void ClearItems()
   { lock (GetSyncRoot()) items.Clear(); }

  protected void RemoveItem(WeakReference reference)
   {
     if (reference==null) return;
     T item = reference.Target as T;
     if (item == null) return;
     lock (GetSyncRoot())
      { if (items.Contains(item)) items.Remove(item); }
   }

  private static void OnTimer(Object state)
   {
     DateTime now = DateTime.Now;
     int used = 0;
     lock(GetSyncRoot())
      { foreach(WeakReference wr in caches)
         { var cache = wr.Target as CacheBase<T>;
           if (cache == null) continue;
           // Keeps items stamped within Lifetime: with 25 seconds, an item stamped at second 0 is
           // dropped on the first tick at or after second 25.
           IEnumerable<T> recent = cache.items.Where(x => x.GetTimestamp() + Lifetime > now);
           if (cache.MaxCount < 0) cache.items = recent.ToList();
           else
            { recent = recent.OrderByDescending(x => x.GetTimestamp()).Take(cache.MaxCount);
              cache.items = recent.ToList();
            }
           if (cache.WeakItems != null && cache.CanPurge())
            { RemoveItem(ref cache.WeakItems); }
         }
        RemoveItem(ref caches);
      }
     Logger.LogDirection(null, Phase.First, LogLevel.L_CACHE, "Cache used by "+GetCacheName()+" = "+used);
   }

  protected static void RemoveItem(ref List<WeakReference> references)
   {
     int divisor = 4;
     int threshold = 10;
     // The list is rebuilt only when there are at least 10 references, at least 10 are dead, and
     // the dead ones are at least a quarter. So 60 references with 12 dead stay as they are (60/4
     // is 15), while 40 references with 10 dead are rebuilt.
     if (references.Count < threshold) return;
     int dead_count = 0;
     lock(GetSyncRoot())
      { foreach(WeakReference wr in references)
         { if (!wr.IsAlive) dead_count++; }
        if (dead_count < threshold) return;
        if (dead_count >= references.Count/divisor)
         { List<WeakReference> alive_list = new List<WeakReference>();
           foreach(WeakReference wr in references) { if (wr.IsAlive) { alive_list.Add(wr); } }
           references = alive_list;
         }
      }
   }

  internal static void RemoveItem(ref int budget)
   { DateTime cutoff;
     CacheBase<T> cache;
     int index;
     lock(GetSyncRoot())
      { int seconds = (int)Lifetime.TotalSeconds;
        // Passes run from Lifetime seconds down to zero, so the oldest items go first; the last
        // pass uses now as its cutoff and can remove every item.
        while (seconds >= 0)
         { cutoff = DateTime.Now.AddSeconds(-seconds);
           foreach(var wr in caches)
            { cache = wr.Target as CacheBase<T>;
              if (cache == null) continue;
              index = cache.items.Count-1;
              while (index >= 0)
               { if (cache.items[index].GetTimestamp() <= cutoff)
                  { budget = budget - cache.items[index].GetRank();
                    cache.items.RemoveAt(index);
                    // Stops once the budget goes negative: with a budget of 100 and old items of
                    // rank 60 and 50, both are removed, leaving -10.
                    if (budget < 0) return;
                  }
                 index--;
               }
            }
           seconds--;
         }
      }
   }


}
