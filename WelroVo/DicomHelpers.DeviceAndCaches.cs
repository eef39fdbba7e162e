/*
 * Maps the Direct3D feature level of a renderer's device to a size limit and scales image sizes
 * down to fit it, tests DICOM bit positions and file names, and sets up the shared locks, hasher,
 * key pattern and name list for the partial class. It also holds two small caches and a random
 * generator. WeakArrayCache keeps weak handles to large arrays so a later caller asking for a
 * similar length can reuse one the garbage collector has not yet reclaimed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using WelroVo;
using SharpDX.Direct3D;

internal static partial class DicomHelpers
{
    /// <summary>
    /// Levels 10.x give 8192 and 11.0 to 12.1 give 16384. Any other level, including 9.x, falls to
    /// the default of 4096.
    /// </summary>
    internal static int GetFeatureFlags(CurvedMprRenderer device)
    {
        switch (device.GetDevice().FeatureLevel)
        {
            case FeatureLevel.Level_10_0:
            case FeatureLevel.Level_10_1:
                return 8192;
            case FeatureLevel.Level_11_0:
            case FeatureLevel.Level_11_1:
            case FeatureLevel.Level_12_0:
            case FeatureLevel.Level_12_1:
                return 16384;
            default:
                return 4096;
        }
    }

    /// <summary>
    /// Unlike GetFeatureFlags, only level 9.3 is capped at 4096 here; an unlisted level returns the
    /// size unchanged.
    /// </summary>
    internal static Size FitToFeatureLevel(CurvedMprRenderer device, Size size)
    {
        switch (device.GetDevice().FeatureLevel)
        {
            case FeatureLevel.Level_9_3:
                return FitWithin(4096, size);
            case FeatureLevel.Level_10_0:
            case FeatureLevel.Level_10_1:
                return FitWithin(8192, size);
            case FeatureLevel.Level_11_0:
            case FeatureLevel.Level_11_1:
            case FeatureLevel.Level_12_0:
            case FeatureLevel.Level_12_1:
                return FitWithin(16384, size);
            default:
                return size;
        }
    }

    private static Size FitWithin(int maxDimension, Size size)
    {
        if (Math.Max(size.Width, size.Height) > maxDimension)
        {
            // Scales both sides by the same factor so the longer side equals maxDimension and the
            // aspect ratio holds, e.g. 20000x10000 with 16384 gives factor 1.2207 and 16384x8192.
            float factor = Math.Max(size.Width, size.Height) / (float)maxDimension;
            size = new SizeF(size.Width / factor, size.Height / factor).ToSize();
        }
        return size;
    }

    /// <summary>
    /// Matches by substring on the upper-cased name, so "clip.mov" and also "remove.txt" both match
    /// through "MOV".
    /// </summary>
    public static bool IsVideoFileName(string name)
    {
        return PlatformNames.Any(term => name.ToUpper().Contains(term));
    }

    /// <summary>
    /// Returns true only for a bit inside the allocated width but outside the stored range from
    /// lowBit to HighBit. With 16 allocated, 12 stored and HighBit 11, lowBit is 0, so bits 12 to
    /// 15 give true and bit 16 gives false.
    /// </summary>
    public static bool IsBitBeyondHighBit(DicomDataSet dataSet, int bit)
    {
        if (bit < 0 || bit >= dataSet.BitsAllocated)
        {
            return false;
        }
        int lowBit = dataSet.HighBit - dataSet.BitsStored + 1;
        if (bit < lowBit)
        {
            return true;
        }
        return bit > dataSet.HighBit;
    }

    /// <summary>
    /// Creates the objects the other parts of DicomHelpers use. The key pattern accepts five groups
    /// of four upper-case letters or digits joined by hyphens.
    /// </summary>
    static DicomHelpers()
    {
        cacheLock = new object();
        ResourceLock = new object();
        hasher = new SHA256CryptoServiceProvider();
        PendingLock = new object();
        CacheLock = new object();
        licenseKeyPattern = new Regex("^[A-Z0-9]{4}(?:-[A-Z0-9]{4}){4}$", RegexOptions.CultureInvariant);
        PlatformNames = new string[14]
        {
            "MPEG", "MPG", "MP4", "MP2", "VIDEO", "AVI", "MOV", "V-GIF", "VOB", "3GP",
            "FLV", "M4V", "MKV", "MTS"
        };
    }

    /// <summary>
    /// Reports the byte count as its size, so the cache can weigh entries by memory.
    /// </summary>
    internal class ByteArrayStream : CacheItem
    {
        internal byte[] Data;

        public ByteArrayStream(byte[] data)
        {
            this.Data = data;
        }

        public override int GetSize()
        {
            return this.Data.Length;
        }
    }

    /// <summary>
    /// Arrays are held only through WeakReference, so entries never keep an array alive; one list
    /// and lock are shared per element type.
    /// </summary>
    internal class WeakArrayCache<T0>
    {
        private static readonly List<WeakArrayCache<T0>> instances;

        private static readonly object lockObject;

        private WeakReference target;

        static WeakArrayCache()
        {
            instances = new List<WeakArrayCache<T0>>();
            lockObject = new object();
        }

        /// <summary>
        /// Gives 0 once the array has been collected, so dead entries never meet a positive length
        /// request.
        /// </summary>
        private int CachedLength
        {
            get
            {
                T0[] cached = this.target.Target as T0[];
                if (cached == null)
                {
                    return 0;
                }
                return cached.Length;
            }
        }

        /// <summary>
        /// Arrays under 1024 elements are ignored, and an array already held, by reference, is not
        /// added twice.
        /// </summary>
        public static void CacheLargeArray(T0[] array)
        {
            if (array.Length < 1024)
            {
                return;
            }
            lock (lockObject)
            {
                foreach (WeakArrayCache<T0> item in instances)
                {
                    if (item.target.Target == array)
                    {
                        return;
                    }
                }
                instances.Add(new WeakArrayCache<T0>
                {
                    target = new WeakReference(array)
                });
            }
        }

        /// <summary>
        /// Picks the smallest live array at least length long but shorter than twice it; for 1000
        /// that is the range 1000 to 1999. The chosen entry leaves the list, so it is handed out
        /// once.
        /// </summary>
        public static T0[] TakeArray(long length)
        {
            if (instances.Count == 0)
            {
                return null;
            }
            long maxLength = length * 2L;
            lock (lockObject)
            {
                IEnumerable<WeakArrayCache<T0>> candidates = instances.Where(x => x.CachedLength >= length && x.CachedLength < maxLength);
                if (!candidates.Any())
                {
                    return null;
                }
                WeakArrayCache<T0> best = candidates.OrderBy(x => x.CachedLength).First();
                instances.Remove(best);
                return best.target.Target as T0[];
            }
        }
    }

    /// <summary>
    /// A xorshift generator with fixed seeds, so every new instance gives the same sequence.
    /// </summary>
    internal class XorShiftRandom
    {
        private uint state0 = 27765142u;

        private uint state1 = 1971625u;

        private uint state2 = 176524u;

        private uint state3 = 15122907u;

        public uint NextUInt()
        {
            // Mixes the oldest word with shifts of 11, 19 and 8 while the four words move down one
            // place.
            uint t = this.state0 ^ (this.state0 << 11);
            this.state0 = this.state1;
            this.state1 = this.state2;
            this.state2 = this.state3;
            this.state3 = this.state3 ^ (this.state3 >> 19) ^ t ^ (t >> 8);
            return this.state3;
        }
    }
}
