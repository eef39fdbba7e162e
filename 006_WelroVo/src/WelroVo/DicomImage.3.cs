/*
 * Manages cache invalidation, pixel access, aspect-ratio calculation and presentation-state lookup
 * for a DICOM image. The public cache and property setters feed into ApplyCaches, which resets
 * pixel state, drops the render cache or releases frames depending on the flags, then calls
 * RefreshInternal unless the image is read-only. Presentation states come from two places: the
 * single PresentationState dataset, which is checked first, and the PresentationStates collection,
 * which is filtered per frame. GetPixelAspectRatio prefers the matching presentation state's
 * displayed-area values and otherwise falls back to the image's pixel spacing or its Pixel Aspect
 * Ratio attribute.
 */
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Internal;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace WelroVo
{
    /// <summary>
    /// Represents an image that can be rendered to various formats
    /// </summary>
    public partial class DicomImage : IDisposable
    {
        private void InvalidateDisplayA()
        {
            ClearCaches(CacheTypes.Display);
        }
        private void InvalidateDisplayB()
        {
            ClearCaches(CacheTypes.Display);
        }

        /// <summary>
        /// Clearing LookupTables drops the render cache in ApplyCaches, so any rendering built from
        /// the old tables is discarded.
        /// </summary>
        private void InvalidateLookupTables()
        {
            ClearCaches(CacheTypes.LookupTables);
        }

        /// <summary>
        /// Records that certain aspects of the image have been altered and
        /// marks the cached images as invalid for certain uses
        /// </summary>
        public void Update()
        {
            RefreshInternal(false, false);
        }

        /// <summary>
        /// Invalidation is only raised while labelsVisible is set; otherwise nothing happens and
        /// neither flag has any effect.
        /// </summary>
        internal void RefreshInternal(bool preserveCache, bool onFrameChange)
        {
            if (labelsVisible)
                RaiseInvalidate(preserveCache, onFrameChange);
        }

        /// <summary>
        /// Clears all of the image caches
        /// </summary>
        public void ClearCaches()
        {
            ClearCaches(CacheTypes.All);
        }

        internal void ClearRenderCache()
        {
            // The lock is taken on the DataSet object itself, so this reset is serialized with any
            // other code that locks the same dataset.
            lock (DataSet)
            {
                cache = null;
            }
        }

        /// <summary>
        /// Each flag in Types is tested on its own, so a combined value such as All runs every
        /// branch in turn before the single refresh at the end.
        /// </summary>
        internal void ApplyCaches(CacheTypes Types, bool PreserveCache, bool OnFrameChange)
        {
            // Pixel state is reset only when the Pixels flag is set and both the dataset and its
            // pixel data exist; otherwise this step is skipped.
            if (DataSet != null && (Types & CacheTypes.Pixels) > 0 && DataSet.Pixels != null)
                DataSet.ResetPixelState();

            if ((Types & CacheTypes.LookupTables) > 0)
                ClearRenderCache();

            if (EnumHelper.a(Types, CacheTypes.Texture))
                DataSet.ReleaseFrames();

            // A read-only image still has its caches cleared here but raises no refresh.
            if (!isReadOnly)
            {
                RefreshInternal(PreserveCache, OnFrameChange);
            }
        }

        ///<summary>
        /// Clears any cached pixel data or renderings
        ///</summary>
        public void ClearCaches(CacheTypes Types)
        {
            // Public callers always pass false for both refresh flags, so the cache is not
            // preserved and the refresh is not tied to a frame change.
            ApplyCaches(Types, false, false);
        }

        /// <summary>
        /// Gets or sets the flags indicating what artifacts can be cached
        /// </summary>
        public CacheTypes CacheMode
        {
            get
            {
                // The mode is stored on the dataset rather than on this image, and setting it does
                // not clear any cache that is already held.
                return this.DataSet.CacheMode;
            }
            set
            {
                this.DataSet.CacheMode = value;
            }
        }


        internal DicomDataSet ApplyPresentationState(DicomDataSet ps, PresentationStateFeatures Features)
        {
            // The presentation state is used only when one is supplied and HasFeature approves the
            // requested features; in every other case the image's own dataset is returned.
            if (ps != null && HasFeature(Features))
                return ps;

            return DataSet;
        }



        /// <summary>
        /// Determines if the image is capable of being transcoded to another transfer syntax
        /// </summary>
        public bool CanConvertTo(string TransferSyntax)
        {
            ICompressor compressor = null;

            // Non-encapsulated syntaxes always report true. Encapsulated ones need a compressor
            // for the syntax, and the stored bit depth must fit it: for example, BitsStored 16
            // against a MaximumBits of 12 returns false.
            if (ImageUtilities.IsEncapsulatedSyntax(TransferSyntax))
            {
                compressor = CodecGlobal.CreateCompressor(CodecOperation.Compress, TransferSyntax, false);
                if (compressor == null)
                {
                    return false;
                }
                if (DataSet.BitsStored > compressor.MaximumBits)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Determines whether the image is not an encapsulated document such
        /// as an encapsulated PDF or CDA (Clinical Document Architecture XML).
        /// </summary>
        private bool IsDocumentClass()
        {
            string sopClass = SOPClass;

            return sopClass != DicomUIDs.SOPClasses.EncapsulatedPDF && sopClass != DicomUIDs.SOPClasses.EncapsulatedCDA;
        }

        



        internal byte[] GetPixelBytes(int Frame, PixelRequest Request)
        {
            byte[] pixelData = null;
            // A frame of -1 stands for the currently selected frame.
            if (Frame == -1)
                Frame = currentFrame;

            if (DataSet != null && DataSet.Pixels != null)
            {
                pixelData = DataSet.Pixels.d(Frame, DataSet, Request, true).x();
            }
            else
                throw new DicomException((ErrorContext)null, 85);

            // cachedFrame is set only the first time it is still -1, and it takes currentFrame
            // even when a different frame was requested.
            if (cachedFrame == -1)
                cachedFrame = currentFrame;

            return pixelData;
        }

        /// <summary>
        /// Gets or sets the gamma value
        /// </summary>
        public float Gamma
        {
            get
            {
                return gammaValue;
            }
            set
            {
                // Assigning the same value does nothing. A new value discards the render cache
                // and, unless the image is read-only, triggers a refresh.
                if (gammaValue != value)
                {
                    gammaValue = value;
                    InvalidateLookupTables();
                }
            }
        }

        internal ushort[] GetPixelUShorts(int Frame, PixelRequest Request)
        {
            ushort[] pixelData = null;
            if (Frame == -1)
                Frame = currentFrame;

            if (DataSet != null && DataSet.Pixels != null)
            {
                pixelData = DataSet.Pixels.e(Frame, DataSet, Request, true).y();
            }
            else
                throw new DicomException((ErrorContext)null, 85);

            if (cachedFrame == -1)
                cachedFrame = currentFrame;

            return pixelData;
        }

        internal uint[] GetPixelUInts(int Frame, PixelRequest Request)
        {
            uint[] pixelData = null;
            if (Frame == -1)
                Frame = currentFrame;

            if (DataSet != null && DataSet.Pixels != null)
            {
                pixelData = DataSet.Pixels.f(Frame, DataSet, Request, true).z();
            }
            else
                throw new DicomException((ErrorContext)null, 85);

            if (cachedFrame == -1)
                cachedFrame = currentFrame;

            return pixelData;
        }

        internal float GetPixelAspectRatio(bool UseCache, bool ScreenCalibration, Int32 frame)
        {
            SizeF physicalDelta;
            
            return GetPixelAspectRatio(UseCache, ScreenCalibration, frame, out physicalDelta);
        }

        internal float GetPixelAspectRatio(bool UseCache, bool ScreenCalibration, Int32 frame, out SizeF physicalDelta)
        {
            DicomDataSet ps;
            DicomDataSet aps;
            DicomAttribute param;
            DicomAttribute param2;

            float x;
            float y;
            float adblX;
            float adblY;
            string units;
            DicomAttribute param3;
            float tmp;

            // physicalDelta stays empty whenever the ratio falls back to 1 or comes from the Pixel
            // Aspect Ratio attribute.
            physicalDelta = SizeF.Empty;

            // Any frame of zero or below is replaced by the Frame property.
            if (frame <= 0)
                frame = Frame;

            // If a presentation state applies to the frame, its displayed-area values decide the
            // result and the image's own spacing is never consulted.
            ps = GetPresentationStateFor(frame);

            if (ps != null)
            {
                // The dataset is looked up in the Displayed Area Selection Sequence with the
                // negation of UseCache; when none is found the ratio is 1.
                aps = FindDataSet(ps.GetAttributeByKeyword(Keyword.DisplayedAreaSelectionSequence), !UseCache);

                if (aps == null)
                    return 1;

                param = aps.GetAttributeByKeyword(Keyword.PresentationPixelSpacing);

                if (param.ExistsWithValue)
                {
                    // Value 1 is taken as x and value 2 as y, and the ratio is x / y. For example,
                    // values 0.5 and 0.25 give 2, with physicalDelta width 0.25 and height 0.5.
                    x = ImageUtilities.ParseFloat(param.GetValueAt(1));
                    y = ImageUtilities.ParseFloat(param.GetValueAt(2));

                    if (y > 0 && x > 0)
                    {
                        physicalDelta = new SizeF(y, x);
                        return x / y;
                    }
                }

                // No usable presentation pixel spacing - use the presentation aspect ratio
                param2 = aps.GetAttributeByKeyword(Keyword.PresentationPixelAspectRatio);

                if (!param2.ExistsWithValue)
                    return 1;

                // For example, values 4 and 3 give about 1.333. Values of 12 and 1 exceed the 10:1
                // limit and give 1, with physicalDelta left empty.
                x = ImageUtilities.ParseFloat(param2.GetValueAt(1));
                y = ImageUtilities.ParseFloat(param2.GetValueAt(2));

                // Ignore invalid or extreme ratios
                if (y <= 0 || x <= 0 || x / y > 10 || y / x > 10)
                {
                    x = 1;
                    y = 1;
                }
                else
                {
                    physicalDelta = new SizeF(y, x);
                }

                return x / y;
            }

            try
            {
                // Spacing is used only when it is found and its units contain "mm". In that case
                // the result is adblY / adblX: for example, adblX 0.3 and adblY 0.6 give 2.
                if (DataSet.TryGetPixelSpacing(out adblX, out adblY, out units, RectangleF.Empty, frame) && units.Contains("mm"))
                {
                    physicalDelta = new SizeF(adblY, adblX);
                    tmp = adblY / adblX;
                }
                else
                {
                    // Fall back to the image's own Pixel Aspect Ratio (0028,0034)
                    param3 = DataSet.GetAttributeByKeyword(Keyword.PixelAspectRatio);

                    if (param3.ExistsWithValue)
                    {
                        x = ImageUtilities.ParseFloat(param3.GetValueAt(1));
                        y = ImageUtilities.ParseFloat(param3.GetValueAt(2));

                        // A zero component in Pixel Aspect Ratio gives 1 instead of a division by
                        // zero.
                        if (x == 0 || y == 0)
                            tmp = 1;
                        else
                            tmp = x / y;
                    }
                    else
                    {
                        tmp = 1;
                    }
                }
            }
            catch
            {
                // Any exception while reading spacing or attributes makes the ratio 1.
                tmp = 1;
            }

            return tmp;
        }

        /// <summary>
        /// Gets or sets the DICOM presentation state
        /// </summary>
        /// <remarks>
        /// Assigning the dataset causes all image presentation attributes 
        /// to be overwritten in the image object
        /// </remarks>
        public DicomDataSet PresentationState
        {
            get
            {
                return overlayDataSet;
            }
            set
            {
                overlayDataSet = value;
                // The caches are cleared on every assignment, even when the same dataset is
                // assigned again.
                ClearAllCaches();
            }
        }

        /// <summary>
        /// Gets or sets the collection of presentation states outside of the dataset
        /// </summary>
        public DicomDataSetCollection PresentationStates
        {
            get
            {
                return dataSetCollection;
            }
            set
            {
                // Caches are cleared only when a different collection instance is assigned;
                // changes to the contents of the same collection do not clear them.
                if (!ReferenceEquals(dataSetCollection, value))
                {
                    dataSetCollection = value;
                    ClearAllCaches();
                }
            }
        }

        internal DicomDataSetCollection GetPresentationStatesFor(int frame)
        {
            DicomDataSetCollection psdc;
            DicomDataSet ds;

            // A new collection is built on each call and is empty when no dataset matches;
            // datasets keep their original order.
            psdc = new DicomDataSetCollection();

            using (IEnumerator<DicomDataSet> enumerator = PresentationStates.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    ds = enumerator.Current;

                    if (ds.IsPresentationStateFor(this, frame))
                    {
                        psdc.Add(ds);
                    }
                }
            }

            return psdc;
        }

        internal DicomDataSetCollection GetCurrentPresentationStates()
        {
            return GetPresentationStatesFor(currentFrame);
        }

        internal DicomDataSet GetPresentationStateFor(int frame)
        {
            DicomDataSetCollection psdc;

            // The single PresentationState dataset takes precedence over the collection whenever
            // it applies to the frame.
            if (overlayDataSet != null && overlayDataSet.IsPresentationStateFor(this, frame))
            {
                return overlayDataSet;
            }

            psdc = GetPresentationStatesFor(frame);

            if (psdc.Count == 0)
                return null;
            else
            {
                // When several collection entries match, only the first one is used.
                return psdc[0];
            }
        }

        /// <summary>
        /// Returns a .NET Bitmap object from the current image
        /// </summary>
        /// <param name="Size"> size of the Bitmap that is generated
        /// calling this function is faster if the size matches the size of the image </param>
        /// <param name="Format"></param>
        /// <param name="Matrix"> matrix defining the orientation of the image, pass NULL for no orientation</param>
        public Bitmap Bitmap(Size Size, PixelFormat Format, Matrix Matrix)
        {
            // The bitmap is rendered for the frame currently selected through the Frame property.
            return Bitmap(Size, Format, Matrix, Frame);
        }
    }
}
