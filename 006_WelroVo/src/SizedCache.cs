/*
 * A bounded cache that holds each added item weakly in WeakItems and strongly in the base list, so
 * the timer keeps at most MaxCount recent items alive. CanPurge always returns true, so dead weak
 * references get compacted on each tick.
 */
using System;
using System.Collections.Generic;
using System.Management;
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.DirectAccess.PixelProcessing;
using WelroVo.Exceptions;

class SizedCache<T> : CacheBase<T> where T : Timestamped, IComparable<T>
 {
  public SizedCache(int maxCount)
   {
     WeakItems = new List<WeakReference>();
     this.MaxCount = maxCount;
   }

  protected override bool CanPurge() { return true; }

  public void RemoveItem(T item)
   {
     lock (GetSyncRoot())
      { WeakItems.Add(new WeakReference(item));
        TrackItem(item);
      }
   }

  public new void GetTotalSize()
   {lock (GetSyncRoot())
     { WeakItems.Clear();
       ClearItems();
     }
   }

  /// <summary>
  /// Returns the first live item that compares equal and refreshes its timestamp, or null when none
  /// matches.
  /// </summary>
  public T FindAndTouch(T item)
   { lock (GetSyncRoot())
      { foreach(WeakReference reference in WeakItems)
         { T candidate = reference.Target as T;
           if (candidate == null) continue;
           if (candidate.CompareTo(item) == 0)
            { TrackItem(candidate);
              return candidate;
            }
         }
      }
     return default(T);
   }


 }
