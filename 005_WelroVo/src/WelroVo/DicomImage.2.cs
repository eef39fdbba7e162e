/*
 * Handles frame seeking, cache clearing, pixel reads and pixel aspect ratio for a DICOM image.
 * Frame changes and the gamma and presentation-state setters all lead to ClearCacheTypes. That
 * method drops pixel data, the display buffer or frames on the data set according to the flags,
 * then calls RefreshCaches unless the image is locked. RefreshCaches raises an invalidate only
 * while showUpdates is set. Aspect ratio comes from the frame's presentation state when one
 * exists, otherwise from the data set, with 1 as the fallback.
 */
using System;
using System.Linq;
using System.Threading;
using WelroVo.Enums;
using System.Drawing;
using WelroVo.Internal;
using WelroVo.DicomCodecs;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Moves to a 1-based frame and wraps it into 1..FrameCount. Nothing is raised or cleared
        /// when the wrapped frame is already current.
        /// </summary>
        private void SeekFrame(int frame, bool keepLookupTables, bool forceRedraw)
        {
            int target = frame - 1;
            if (target <= 0)
            {
                // Moves zero and negative targets up by one or two frame counts so the modulo
                // below stays non-negative. With FrameCount 5 and frameIndex 3, frame 0 gives
                // target -1, then -1 + 10 = 9, so 9 % 5 + 1 selects frame 5, the last one.
                target += this.FrameCount * (2 - this.frameIndex / this.FrameCount);
            }
            // Frames past the end wrap as well. With FrameCount 5, frame 7 gives 6 % 5 + 1 = 2.
            target = target % this.FrameCount + 1;
            if (this.frameIndex == target)
            {
                return;
            }
            this.frameIndex = target;
            // Lookup tables are cleared on a frame change unless the caller asks to keep them. The
            // same flag is also passed on so the invalidate can tell whether they were kept.
            CacheTypes types = keepLookupTables ? CacheTypes.None : CacheTypes.LookupTables;
            // The position event is raised after frameIndex is updated and before any cache is
            // cleared.
            OnPositionChanged();
            this.ClearCacheTypes(types, keepLookupTables, forceRedraw);
        }

        public void ClearCaches()
        {
            ClearCaches(CacheTypes.All);
        }

        private void ResetDisplay()
        {
            ClearCaches(CacheTypes.Display);
        }

        private void ClearDisplayCaches()
        {
            ClearCaches(CacheTypes.Display);
        }

        private void InvalidatePresentation()
        {
            ClearCaches();
        }

        private void ClearLookupTableCaches()
        {
            ClearCaches(CacheTypes.LookupTables);
        }

        internal void RestoreDefaults()
        {
            this.InvalidatePresentation();
        }

        internal void ReleasePixelCache()
        {
            DicomDataSet dataSet = this.DataSet;
            bool flag = false;
            try
            {
                // The lock on the data set serialises this with any other code that locks the same
                // data set. The flag makes the finally block exit only when the lock was taken.
                Monitor.Enter(dataSet, ref flag);
                this.cachedBuffer = null;
            }
            finally
            {
                if (flag)
                {
                    Monitor.Exit(dataSet);
                }
            }
        }

        public void Update()
        {
            // Requests a repaint without clearing any cache.
            this.RefreshCaches(false, false);
        }

        public WelroVo.Enums.CacheTypes CacheMode
        {
            get
            {
                return DataSet.CacheMode;
            }
            set
            {
                DataSet.CacheMode = value;
            }
        }

        /// <summary>
        /// Returns the given presentation state only when it is non-null and the image has the
        /// requested features. Otherwise it returns the image's own data set, so callers never get
        /// null just because no presentation state was given.
        /// </summary>
        internal DicomDataSet SelectPresentationState(DicomDataSet presentationState, PresentationStateFeatures features)
        {
            if ((presentationState == null) || !this.HasFeature(features))
            {
                return this.DataSet;
            }
            return presentationState;
        }

        /// <summary>
        /// Encapsulated PDF and CDA objects carry documents rather than images, so they are
        /// reported as not renderable.
        /// </summary>
        private bool SupportsPixelRendering()
        {
            if (SOPClass == DicomUIDs.SOPClasses.EncapsulatedPDF)
            {
                return false;
            }
            if (SOPClass == DicomUIDs.SOPClasses.EncapsulatedCDA)
            {
                return false;
            }
            return true;
        }

        public bool CanConvertTo(string TransferSyntax)
        {
            WelroVo.DicomCodecs.ICompressor compressor = null;
            // Uncompressed syntaxes always report true. A compressed syntax needs a codec that can
            // compress it.
            if (BufferAllocator.IsCompressedSyntax(TransferSyntax))
            {
                compressor = WelroVo.DicomCodecs.CodecGlobal.CreateCompressor(CodecOperation.Compress, TransferSyntax, false);
                if (compressor == null)
                {
                    return false;
                }
                // With BitsStored 16 and a compressor limited to 12 bits, this returns false.
                return DataSet.BitsStored <= compressor.MaximumBits;
            }
            return true;
        }

        /// <summary>
        /// Each flag is tested on its own, so a combined value runs several steps in this order:
        /// reset pixel data, release the display buffer, release frames, refresh. The refresh is
        /// skipped while isLocked is set.
        /// </summary>
        internal void ClearCacheTypes(CacheTypes types, bool keepLookupTables, bool forceRedraw)
        {
            if (DataSet != null && (types & CacheTypes.Pixels) != 0 && DataSet.Pixels != null)
            {
                DataSet.ResetPixelData();
            }
            if ((types & CacheTypes.Display) != 0)
            {
                this.ReleasePixelCache();
            }
            if (types.HasFlag(CacheTypes.Texture))
            {
                DataSet.ReleaseFrames();
            }
            if (!this.isLocked)
            {
                this.RefreshCaches(keepLookupTables, forceRedraw);
            }
        }

        public void ClearCaches(CacheTypes Types)
        {
            this.ClearCacheTypes(Types, false, false);
        }

        internal ushort[] GetUInt16Pixels(int frame, PixelRequest request)
        {
            // A frame of -1 stands for the current frame. The same rule holds in the 32-bit and
            // byte variants below.
            if (frame == -1)
            {
                frame = this.frameIndex;
            }
            if (DataSet == null || DataSet.Pixels == null)
            {
                // Fails with error code 85 when there is no data set or no pixel data.
                throw new DicomException((DicomErrorSource)null, 85);
            }
            ushort[] pixels = DataSet.Pixels.GetWordFrame(frame, this.DataSet, request, true).AsUInt16Array();
            // Only the first read records a frame. It stores the current frameIndex, not the frame
            // that was requested.
            if (this.cachedFrameIndex == -1)
            {
                this.cachedFrameIndex = this.frameIndex;
            }
            return pixels;
        }

        internal uint[] GetUInt32Pixels(int frame, PixelRequest request)
        {
            if (frame == -1)
            {
                frame = this.frameIndex;
            }
            if (DataSet == null || DataSet.Pixels == null)
            {
                throw new DicomException((DicomErrorSource)null, 85);
            }
            uint[] pixels = DataSet.Pixels.GetDWordFrame(frame, this.DataSet, request, true).AsUInt32Array();
            if (this.cachedFrameIndex == -1)
            {
                this.cachedFrameIndex = this.frameIndex;
            }
            return pixels;
        }

        internal byte[] GetBytePixels(int frame, PixelRequest request)
        {
            if (frame == -1)
            {
                frame = this.frameIndex;
            }
            if (DataSet == null || DataSet.Pixels == null)
            {
                throw new DicomException((DicomErrorSource)null, 85);
            }
            byte[] pixels = DataSet.Pixels.GetByteFrame(frame, this.DataSet, request, true).AsByteArray();
            if (this.cachedFrameIndex == -1)
            {
                this.cachedFrameIndex = this.frameIndex;
            }
            return pixels;
        }

        public float Gamma
        {
            get
            {
                return this.gammaValue;
            }
            set
            {
                // Lookup tables are cleared only when the value actually changes, so setting the
                // same gamma twice costs nothing.
                if (this.gammaValue != value)
                {
                    this.gammaValue = value;
                    this.ClearLookupTableCaches();
                }
            }
        }

        internal void RefreshCaches(bool keepLookupTables, bool forceRedraw)
        {
            if (this.showUpdates)
            {
                this.RaiseInvalidate(keepLookupTables, forceRedraw);
            }
        }

        public DicomDataSet PresentationState
        {
            get
            {
                return this.dataSetBacking;
            }
            set
            {
                // Unlike PresentationStates, this setter invalidates even when the same value is
                // set again.
                this.dataSetBacking = value;
                this.InvalidatePresentation();
            }
        }

        public DicomDataSetCollection PresentationStates
        {
            get
            {
                return this.dataSetCollection;
            }
            set
            {
                if (this.dataSetCollection != value)
                {
                    this.dataSetCollection = value;
                    this.InvalidatePresentation();
                }
            }
        }

        internal float GetPixelAspectRatio(bool exactMatch, bool forDisplay, int frame)
        {
            SizeF sizeF;
            return this.ComputePixelAspectRatio(exactMatch, forDisplay, frame, out sizeF);
        }

        /// <summary>
        /// Returns the row/column ratio and puts the values it used into spacing, with width set to
        /// the column value and height set to the row value. On the fallback paths that return 1,
        /// spacing stays SizeF.Empty. A frame of zero or less means the current frame.
        /// </summary>
        internal float ComputePixelAspectRatio(bool exactMatch, bool forDisplay, int frame, out SizeF spacing)
        {
            float rowValue;
            float columnValue;
            spacing = SizeF.Empty;
            if (frame <= 0)
            {
                frame = this.Frame;
            }
            DicomDataSet presentation = this.GetFramePresentationState(frame);
            if (presentation != null)
            {
                DicomAttribute displayedArea = presentation.GetAttribute(Keyword.DisplayedAreaSelectionSequence);
                // When exactMatch is false, a non-exact match is allowed. If no matching item is
                // found, the ratio is 1.
                DicomDataSet item = this.FindFrameDataSet(displayedArea, !exactMatch);
                if (item == null)
                {
                    return 1f;
                }
                DicomAttribute pixelSpacing = item.GetAttribute(Keyword.PresentationPixelSpacing);
                if (pixelSpacing.ExistsWithValue)
                {
                    // Value 1 is the row spacing and value 2 is the column spacing. Spacing
                    // 0.5\0.25 gives a ratio of 2. If either value is not positive, the code falls
                    // through to the aspect-ratio attribute.
                    rowValue = BufferAllocator.ToSingle(pixelSpacing.GetValueAt(1));
                    columnValue = BufferAllocator.ToSingle(pixelSpacing.GetValueAt(2));
                    if (columnValue > 0f && rowValue > 0f)
                    {
                        spacing = new SizeF(columnValue, rowValue);
                        return rowValue / columnValue;
                    }
                }
                DicomAttribute presentationPixelAspectRatio = item.GetAttribute(Keyword.PresentationPixelAspectRatio);
                if (!presentationPixelAspectRatio.ExistsWithValue)
                {
                    return 1f;
                }
                rowValue = BufferAllocator.ToSingle(presentationPixelAspectRatio.GetValueAt(1));
                columnValue = BufferAllocator.ToSingle(presentationPixelAspectRatio.GetValueAt(2));
                // Ratios that are non-positive or more extreme than 10:1 in either direction fall
                // back to 1. For example, 12\1 gives 12, which is above 10, so the result is 1.
                if (columnValue <= 0f || rowValue <= 0f || rowValue / columnValue > 10f || columnValue / rowValue > 10f)
                {
                    return 1f;
                }
                spacing = new SizeF(columnValue, rowValue);
                return rowValue / columnValue;
            }

            float ratio;
            try
            {
                float firstSpacing;
                float secondSpacing;
                string units;
                // Spacing is used only when its units contain "mm". Here the ratio is the second
                // value over the first, so 0.3 and 0.6 give 2.
                if (DataSet.TryGetPixelSpacing(out firstSpacing, out secondSpacing, out units, RectangleF.Empty, frame) && units.Contains("mm"))
                {
                    spacing = new SizeF(secondSpacing, firstSpacing);
                    ratio = secondSpacing / firstSpacing;
                }
                else
                {
                    DicomAttribute pixelAspectRatio = DataSet.GetAttribute(Keyword.PixelAspectRatio);
                    if (!pixelAspectRatio.ExistsWithValue)
                    {
                        ratio = 1f;
                    }
                    else
                    {
                        rowValue = BufferAllocator.ToSingle(pixelAspectRatio.GetValueAt(1));
                        columnValue = BufferAllocator.ToSingle(pixelAspectRatio.GetValueAt(2));
                        // Zero values give 1 instead of dividing by zero. This branch does not
                        // reject negative values.
                        if (rowValue == 0f || columnValue == 0f)
                        {
                            ratio = 1f;
                        }
                        else
                        {
                            ratio = rowValue / columnValue;
                        }
                    }
                }
            }
            catch
            {
                // Any exception while reading spacing or aspect-ratio values falls back to square
                // pixels.
                ratio = 1f;
            }
            return ratio;
        }
    }
}
