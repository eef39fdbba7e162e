/*
 * Serves pixel frames from streams that a factory opens for each frame number, and keeps those
 * streams open for reuse when the cache types include PixelData. CreateFrame checks the frame
 * index and copies the frame's stream into a byte array. It wraps that array in PixelData2 and
 * passes it to CacheFrames. ResetCache closes every held stream and forgets them, so later
 * requests open fresh ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

internal class CachedFrameStore : PixelFrameStore {
    internal Func<int, Stream> frameStreamFactory;
    internal CacheTypes cacheTypes;
    internal Dictionary<int, Stream> cachedStreams;

    internal CachedFrameStore(string name, Func<int, Stream> factory, CacheTypes types) {
        frameStreamFactory = factory;
        cacheTypes = types;
        // With pixel caching on, the stream for frame 1 is opened and held as soon as the store is
        // built.
        if ((types & CacheTypes.PixelData) != 0) {
            cachedStreams = new Dictionary<int, Stream> { { 1, frameStreamFactory(1) } };
        }
    }

    /// <summary>
    /// A held stream is rewound and returned as it is. A newly opened stream is held when caching
    /// is on, then read to its end into a fresh MemoryStream copy. That read leaves the held stream
    /// at its end, which is why it is rewound on its next use.
    /// </summary>
    private Stream GetFrameStream(int frame) {
        if (cachedStreams != null && cachedStreams.ContainsKey(frame)) {
            Stream cached = cachedStreams[frame];
            if (cached.Position > 0L) {
                cached.Seek(0L, SeekOrigin.Begin);
            }
            return cached;
        }
        Stream source = frameStreamFactory(frame);
        if ((cacheTypes & CacheTypes.PixelData) != 0) {
            if (cachedStreams == null) {
                cachedStreams = new Dictionary<int, Stream>();
            }
            cachedStreams.Add(frame, source);
        }
        MemoryStream copy = new MemoryStream();
        source.CopyTo(copy);
        copy.Position = 0L;
        return copy;
    }

    internal override PixelData2 CreateFrame(int frame, DicomDataSet dataSet, PixelRequest request, bool retain) {
        DicomHelpers.ValidateFrameIndex(frame, dataSet);
        MemoryStream stream = new MemoryStream();
        GetFrameStream(frame).CopyTo(stream);
        stream.Seek(0L, SeekOrigin.Begin);
        PixelData2 pixels = new PixelData2(stream.ToArray(), dataSet);
        CacheFrames(pixels, frame, dataSet.FrameCount, dataSet, request, retain);
        return pixels;
    }

    /// <summary>
    /// Counts held streams, not bytes; it is 0 before any stream is held and after a reset.
    /// </summary>
    internal override long GetFrameSize(DicomDataSet dataSet) {
        if (cachedStreams == null) {
            return 0L;
        }
        return cachedStreams.Count;
    }

    internal override void ResetCache(DicomDataSet dataSet) {
        lock (dataSet) {
            base.ResetCache(dataSet);
            if (cachedStreams != null) {
                foreach (KeyValuePair<int, Stream> entry in cachedStreams) {
                    entry.Value.Close();
                }
                cachedStreams = null;
            }
        }
    }

    internal override PixelDataProvider Wrap(bool deep) {
        // Shallow copy only: both copies share the factory; the copy opens and caches its own streams.
        CachedFrameStore copy = MemberwiseClone() as CachedFrameStore;
        copy.cachedStreams = null;
        return copy;
    }
}
