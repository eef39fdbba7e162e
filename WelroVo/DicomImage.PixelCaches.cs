/*
 * Measures, clears and reads the pixel caches of a DICOM image, most of which hang off its
 * DataSet. Size and clearing both test the same CacheTypes flags: compressed pixel streams, the
 * decoded pixelSource, and frame data reached through the data set's blocks. Clearing goes on to
 * raise invalidate flags, but only when caching is disabled and the image is loaded. The pixel
 * readers decode one frame at a chosen width (bytes, ushorts or uints), take -1 to mean the
 * current Frame, and record the first frame read in lastFrame.
 */
using System;
using System.Drawing;
using System.Linq;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        internal void InvalidatePixelCaches(bool pDoPixelTransformation, bool pKeepPixelData)
        {
            // An image that is not loaded is left alone, so no flags are raised before there is
            // data to invalidate.
            if (!isLoaded)
                return;
            RaiseInvalidateFlags(pDoPixelTransformation, pKeepPixelData);
        }

        public long GetCacheSize(CacheTypes cacheType)
        {
            long retval = 0;
            if (DataSet != null)
            {
                // Compressed size comes from the first source found: the Streams2 of a
                // StreamCache, then the cachedStreams of a CachedFrameStore, and otherwise the
                // total length that Pixels reports. For example, two cached streams of 100 and 250
                // bytes add 350.
                if ((cacheType & CacheTypes.CompressedData) != 0)
                {
                    if (DataSet.Pixels != null)
                    {
                        StreamCache lLocStreamCache = DataSet.Pixels as StreamCache;
                        if (lLocStreamCache != null && lLocStreamCache.Streams2 != null)
                        {
                            retval += lLocStreamCache.Streams2.Sum(value => value.Value.Length);
                        }
                        else
                        {
                            CachedFrameStore lLocFrameStore = DataSet.Pixels as CachedFrameStore;
                            if (lLocFrameStore != null && lLocFrameStore.cachedStreams != null)
                            {
                                retval += lLocFrameStore.cachedStreams.Sum(value => value.Value.Length);
                            }
                            else
                            {
                                retval += DataSet.Pixels.GetTotalLength();
                            }
                        }
                    }
                }
            }
            // The pixel source is counted even when DataSet is null, as long as pixelSource is
            // set.
            if (pixelSource != null && (cacheType & CacheTypes.PixelData) != 0)
            {
                retval += pixelSource.GetSize();
            }
            if (DataSet != null && DataSet.DataBlocks != null && (cacheType & CacheTypes.Texture) != 0)
            {
                // Texture size is the length of the first frame that the temporary renderer reads
                // from each block, and null blocks add nothing. The using block disposes the
                // renderer once all blocks have been read.
                using (CurvedMprRenderer lLocRenderer = new CurvedMprRenderer())
                {
                    foreach (RenderItemList lLocBlock in DataSet.DataBlocks)
                    {
                        if (lLocBlock != null)
                        {
                            retval += lLocRenderer.ReadFirstFrame(lLocBlock).Length;
                        }
                    }
                }
            }
            return retval;
        }

        public void ClearCaches()
        {
            // Clears every cache type, with no pixel transformation and without keeping pixel
            // data.
            ClearCaches(CacheTypes.All);
        }
        
        public void ClearCaches(CacheTypes Types)
        {
            ClearSelectedCaches(Types, false, false);
        }

        internal virtual void ClearSelectedCaches(CacheTypes types, bool doPixelTransformation, bool keepPixelData)
        {
            if (DataSet != null)
            {
                if ((types & CacheTypes.CompressedData) != 0)
                {
                    if (DataSet.Pixels != null)
                    {
                        DataSet.ReleasePixels();
                    }
                }
            }
            if ((types & CacheTypes.PixelData) != 0)
            {
                ResetPixelSource();
            }
            if ((types & CacheTypes.Texture) != 0)
            {
                DicomDataSet lLocDataSet = DataSet;
                if (lLocDataSet != null)
                {
                    lLocDataSet.DisposeFrames();
                }
            }
            // With caching enabled only the selected caches are emptied; with it disabled, the
            // invalidate flags are also raised and both options are passed through.
            if (!isCacheEnabled)
            {
                InvalidatePixelCaches(doPixelTransformation, keepPixelData);
            }
        }

        internal void ResetPixelSource()
        {
            var frames = DataSet;

            // Locks on the data set object, so dropping pixelSource waits for other code holding a
            // lock on that same object. A null DataSet makes the lock statement throw.
            lock (frames)
            {
                pixelSource = null;
            }
        }

        public CacheTypes CacheMode
        {
            get
            {
                // Forwards to DataSet with no null check, so a data set must exist.
                return DataSet.CacheMode;
            }
            set
            {
                DataSet.CacheMode = value;
            }
        }

        internal DicomDataSet ApplyPresentationState(DicomDataSet pDataSet, PresentationStateFeatures pStateFeatures)
        {
            // The passed data set is used only when it is non-null and the feature is in use;
            // every other case falls back to the image's own DataSet.
            if (pDataSet != null)
            {
                if (IsFeatureUsed(pStateFeatures))
                {
                    return pDataSet;
                }
            }
            return DataSet;
        }

        public bool CanConvertTo(string TransferSyntax)
        {
            // Native syntaxes always convert. Otherwise a compressor must exist, and BitsStored
            // must not exceed its MaximumBits: 12 bits against a maximum of 16 gives true, 16
            // against 12 gives false.
            if (!DicomHelpers.IsNonNativeSyntax(TransferSyntax))
            {
                return true;
            }
            ICompressor compressObject = CodecGlobal.GetCompressor(CodecOperation.Compress, TransferSyntax, false);
            if (compressObject == null)
            {
                return false;
            }
            return DataSet.BitsStored <= compressObject.MaximumBits;
        }

        internal byte[] GetPixelBytes(int pFrameIndex, PixelRequest pPixelRequest)
        {
            // -1 selects the current Frame.
            if (pFrameIndex == -1)
            {
                pFrameIndex = Frame;
            }
            if (DataSet == null)
            {
                // A missing data set and missing pixels both end in the same DicomException code.
                throw new DicomException(null, 85);
            }
            if (DataSet.Pixels != null)
            {
                byte[] pixelData =
                    DataSet.Pixels.DecodeMixedWidth(pFrameIndex, DataSet, pPixelRequest, true).Bytes;
                // lastFrame takes the current Frame, not the requested index, and only while it is
                // still -1, so later reads leave it unchanged.
                if (this.lastFrame == -1)
                {
                    this.lastFrame = Frame;
                }
                return pixelData;
            }
            throw new DicomException(null, 85);
        }
       
        public float Gamma
        {
            get
            {
                return this.gammaValue;
            }
            set
            {
                // Only a real change resets the lookup table cache, so assigning the same gamma
                // keeps it.
                if (this.gammaValue != value)
                {
                    this.gammaValue = value;
                    this.ResetLookupTableCache();
                }
            }
        }

        internal ushort[] GetPixelUShorts(int pFrameIndex, PixelRequest pPixelRequest)
        {
            if (pFrameIndex == -1)
            {
                pFrameIndex = Frame;
            }
            if (DataSet == null)
            {
                throw new DicomException(null, 85);
            }
            if (DataSet.Pixels != null)
            {
                // Same flow as GetPixelBytes, decoding with DecodeNarrow and returning its
                // UShorts.
                ushort[] pixelData =
                    DataSet.Pixels.DecodeNarrow(pFrameIndex, DataSet, pPixelRequest, true).UShorts;
                if (this.lastFrame == -1)
                {
                    this.lastFrame = Frame;
                }
                return pixelData;
            }
            throw new DicomException(null, 85);
        }

        internal uint[] GetPixelUInts(int pFrameIndex, PixelRequest pPixelRequest)
        {
            if (pFrameIndex == -1)
            {
                pFrameIndex = Frame;
            }
            if (DataSet == null)
            {
                throw new DicomException(null, 85);
            }
            if (DataSet.Pixels != null)
            {
                // Same flow as GetPixelBytes, decoding with DecodeUshort and returning its UInts.
                uint[] pixelData =
                    DataSet.Pixels.DecodeUshort(pFrameIndex, DataSet, pPixelRequest, true).UInts;
                if (this.lastFrame == -1)
                {
                    this.lastFrame = Frame;
                }
                return pixelData;
            }
            throw new DicomException(null, 85);
        }
        internal float ComputeScaledSize(bool pDoPixelTransformation, bool pKeepPixelData, int pFrameIndex)
        {
            // The size that comes out is discarded; only the scale is returned.
            SizeF lLocSize;
            return ComputeAspectScale(pDoPixelTransformation, pKeepPixelData, pFrameIndex, out lLocSize);
        }
    }

}
