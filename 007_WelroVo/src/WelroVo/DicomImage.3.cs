using System;
using System.Drawing;
using System.Collections.Generic;
using System.Drawing.Imaging;
#if WPF
using System.Windows;
using System.Windows.Media;
#else
using System.Windows.Forms;
#endif
using WelroVo;
using WelroVo.Enums;
using WelroVo.DicomCodecs;
using System.IO.Compression;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using System.Runtime.Serialization.Json;
using System.Linq;
using WelroVo.Delegates;
using Newtonsoft.Json;

namespace WelroVo
{
    /// <summary>
    /// Provides class that wraps a <see cref="System.Drawing.Bitmap"/> of a DICOM data set or stream. Also provides a composite object for handling specilised DICOM information such as Presentation State, Annotations, and Labels.
    /// </summary>
    /// <threadsafety static="true" instance="false"/>
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Occurs when the image is invalidated and a redraw is required.
        /// </summary>
        /// <remarks>
        /// The label argument is null if the invalidation is not related to a label, and the rectangle is <see cref="System.Drawing.RectangleF.Empty"/> when the full image is to be repainted.
        /// </remarks>
        internal event DicomImage.CineClock Invalidate
        {
            add
            {
                while (true)
                {
                    DicomImage.CineClock previous = ColorConverter;
                    DicomImage.CineClock combined = (DicomImage.CineClock)Delegate.Combine(previous, value);
                    if ((object)Interlocked.CompareExchange(ref ColorConverter, combined, previous) == (object)previous)
                    {
                        break;
                    }
                }
            }
            remove
            {
                while (true)
                {
                    DicomImage.CineClock previous = ColorConverter;
                    DicomImage.CineClock reduced = (DicomImage.CineClock)Delegate.Remove(previous, value);
                    if ((object)Interlocked.CompareExchange(ref ColorConverter, reduced, previous) == (object)previous)
                    {
                        break;
                    }
                }
            }
        }
        public event PositionChangedHandler PositionChanged
        {
            add
            {
                while (true)
                {
                    PositionChangedHandler previous = positionChanged;
                    PositionChangedHandler combined = (PositionChangedHandler)Delegate.Combine(previous, value);
                    if ((object)Interlocked.CompareExchange(ref positionChanged, combined, previous) == (object)previous)
                    {
                        break;
                    }
                }
            }
            remove
            {
                while (true)
                {
                    PositionChangedHandler previous = positionChanged;
                    PositionChangedHandler reduced = (PositionChangedHandler)Delegate.Remove(previous, value);
                    if ((object)Interlocked.CompareExchange(ref positionChanged, reduced, previous) == (object)previous)
                    {
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Raises a PositionChanged event
        /// </summary>
        /// <remarks>The purpose of the <see cref="PositionChanged"/> event is to alert the image loader that a page change has taken place in order to fill an
        /// internal image buffer. You will therefore not need to use this method.</remarks>
        protected void OnPositionChanged()
        {
            PositionChangedHandler handler = positionChanged;
            if (handler != null)
            {
                handler(this, this);
            }
        }


        internal void RaiseInvalidate(bool quick, bool immediate)
        {
            DicomImage.CineClock handler = ColorConverter;
            if (handler != null)
            {
                handler(this, this, RectangleF.Empty, null, quick, immediate);
            }
        }
        /// <summary>
        /// Invalidates all areas in the image, causing a redraw of the full image and all labels.
        /// </summary>
        /// <remarks>When your code changes any DicomImage property, you will only need to call this method if that change had no direct effect on the image visible, for example, changing <see cref="WelroVo.DicomImage.Level"/> will cause the <i>Invalidate</i> event to fire, and so does not need to be called manually.</remarks>
        public void Update()
        {
            UpdateIfNeeded(false, false);
        }
        internal void UpdateIfNeeded(bool quick, bool immediate)
        {
            if (showUpdates)
            {
                RaiseInvalidate(quick, immediate);
            }
        }
        /// <summary>
        /// Clears the cache objects to trigger a redraw of computed bitmaps.
        /// </summary>
        /// <remarks>
        /// Resets The bitmap cache. Call this method after setting multiple properties relating to pixel
        /// rendering that would otherwise cause the drawing area to redraw more than once (for example, 
        /// changing both the <see cref="WelroVo.DicomImage.Level"/> and <see cref="WelroVo.DicomImage.Width"/> properties for a grayscale image.
        /// </remarks>
        public void ClearCaches()
        {
            ClearCaches(CacheTypes.All);
        }
        internal void ClearPixelCache()
        {
            lock (DataSet)
            {
                lutCache = null;
            }
        }
        internal void ClearCacheTypes(CacheTypes types, bool quick, bool immediate)
        {
            if (DataSet != null && (types & CacheTypes.Pixels) > 0 && DataSet.Pixels != null)
                DataSet.ClearPixels();
            if ((types & CacheTypes.LookupTables) > 0)
                ClearPixelCache();
            if (types.HasFlag(CacheTypes.Texture))
                DataSet.DisposeFrames();
            if (!isInitialized)
                UpdateIfNeeded(quick, immediate);
        }
        internal void RaiseInvalidateDefault()
        {
            DicomImage.CineClock handler = ColorConverter;
            if (handler != null)
                handler(this, this, RectangleF.Empty, null, false, false);
        }
        internal void RaiseInvalidateArea(RectangleF area)
        {
            DicomImage.CineClock handler = ColorConverter;
            if (handler != null)
                handler(this, this, area, null, false, false);
        }
        internal void RaiseInvalidateLabel(DicomLabel label)
        {
            DicomImage.CineClock handler = ColorConverter;
            if (handler != null)
                handler(this, this, RectangleF.Empty, label, false, false);
        }
        public void ClearCaches(CacheTypes Types)
        {
            ClearCacheTypes(Types, false, false);
        }
        public CacheTypes CacheMode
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
        internal DicomDataSet GetPresentationState(DicomDataSet presentationState, PresentationStateFeatures features)
        {
            if (presentationState != null && IsPresentationFeatureUsed(features))
            {
                return presentationState;
            }
            return DataSet;
        }
        public bool CanConvertTo(string TransferSyntax)
        {
            WelroVo.DicomCodecs.ICompressor compressor;
            if (!DicomUtilities.IsNonStandardSyntax(TransferSyntax))
            { return true; }
            compressor = CodecGlobal.GetCompressor(CodecOperation.Compress, TransferSyntax, false);
            if (compressor != null)
            {
                if (DataSet.BitsStored <= compressor.MaximumBits)
                { return true; }
                else
                { return false; }

            }
            else { return false; }
        }

        private void SetFrame(int value, bool quick, bool immediate)
        {
            int frame = value - 1;
            if (frame <= 0)
            {
                frame += FrameCount * (2 - bitDepth / FrameCount);
            }
            frame = frame % FrameCount + 1;
            if (frame != bitDepth)
            {
                bitDepth = frame;
                CacheTypes types = quick ? default(CacheTypes) : CacheTypes.Texture;
                OnPositionChanged();
                ClearCacheTypes(types, quick, immediate);
            }
        }

        /// <summary>
        /// Creates a clone of an instance of Dicom image.
        /// </summary>
        /// <param name="img">Dicom image to clone</param>
        public DicomImage(DicomImage img) : this(img.DataSet)
        {
            lock (DicomUtilities.GetGdiLock())
            {
                BorderPen = img.BorderPen.Clone() as Pen;
            }

            PresentationState = img.PresentationState;
            PresentationStates = img.PresentationStates;
            Labels = img.Labels.Clone(true) as DicomLabelCollection;
            OverlayVisible = img.OverlayVisible.Clone() as bool[];
            OverlayColour = img.OverlayColour.Clone() as Color[];
            if (colourTableCache != null)
                colourTableCache = img.ColourTable;
            Zoom = img.Zoom;
            ModalityLUT = img.ModalityLUT;
            VoiLUT = img.VoiLUT;
            PresentationLUT = img.PresentationLUT;
            Frame = img.Frame;
            StretchMode = img.StretchMode;
            Scroll = img.Scroll;
            
            {
                Level = img.Level;
                Width = img.Width;
            }
            FlipState = img.FlipState;
            ColourTable = img.ColourTable;
            RotateState = img.RotateState;
            ShowUpdates = img.ShowUpdates;
            ShowLabels = img.ShowLabels;
            Gamma = img.Gamma;
            Area = img.Area;
            CineRate = img.CineRate;
            CineMode = img.CineMode;
            Invert = img.Invert;
            return;
        }
        /// <summary>
        /// Copies the state of an image to another image.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        private void CopyImageState(DicomImage source, DicomImage target)
        {
            target.sourceDataSet = target.DataSet.Clone(true) as DicomDataSet;
            lock (DicomUtilities.GetGdiLock())
            {
                target.BorderPen = source.BorderPen.Clone() as Pen;
            }
            if (source.PresentationState != null)
                target.PresentationState = source.PresentationState.Clone(true) as DicomDataSet;
            if (source.PresentationStates != null)
                target.PresentationStates = source.PresentationStates.Clone(true) as DicomDataSetCollection;
            if (target.colourTableCache != null)
                target.colourTableCache = source.ColourTable;
            target.Labels = source.Labels.Clone(true) as DicomLabelCollection;
            target.OverlayVisible = source.OverlayVisible.Clone() as bool[];
            target.OverlayColour = source.OverlayColour.Clone() as Color[];
        }
        /// <summary>
        /// Initialises an instance of <see cref="DicomImage"/> with a DICOM file name, with optionall behaviours.
        /// </summary>
        /// <param name="FileName"></param>
        /// <param name="ReadBehaviour">Optional technique for handling odd date formats, missing media information and any other things we haven't found yet.</param>
        public DicomImage(string FileName, ReadBehaviours ReadBehaviour = null)
        {
            this.DocumentControlFactory();
            Read(FileName, ReadBehaviour);
            return;
        }

        /// <summary>
        /// Initialises an instance of <see cref="DicomImage"/> with DICOM data contained in the given <see cref="Stream"/>.
        /// </summary>
        /// <param name="Stream"></param>
        /// <param name="ReadBehaviour">Optional technique for handling odd date formats, missing media information and any other things we haven't found yet.</param>
        public DicomImage(Stream Stream, ReadBehaviours ReadBehaviour = null)
        {
            this.DocumentControlFactory();
            Read(Stream, ReadBehaviour);
        }

        /// <summary>
        /// Initialises an instance of <see cref="DicomImage"/> with DICOM data.
        /// </summary>
        /// <param name="Array"></param>
        /// <param name="ReadBehaviour">Optional technique for handling odd date formats, missing media information and any other things we haven't found yet.</param>
        public DicomImage(byte[] Array, ReadBehaviours ReadBehaviour = null)
        {
            this.DocumentControlFactory();
            Read(Array, ReadBehaviour);
        }

        /// <summary>
        /// Initialises an instance of <see cref="DicomImage"/> without reading in DICOM structure.
        /// </summary>
        public DicomImage(DicomDataSet Data)
        {
            this.DocumentControlFactory();
            DataSet = Data;
        }

        internal void RefreshCaches()
        {
            ResetAllCaches();
        }

        private void ClearLookupTables()
        {
            ClearCaches(CacheTypes.LookupTables);
        }

        private void ClearDisplayCaches()
        {
            ClearCaches(CacheTypes.Display);
        }

        private void InvalidateLabel(DicomLabel label)
        {
            RaiseInvalidateLabel(label);
        }

        private void ResetAllCaches()
        {
            ClearCaches();
        }

        private void ClearDisplay()
        {
            ClearCaches(CacheTypes.Display);
        }

        private void ClearDisplayBuffers()
        {
            ClearCaches(CacheTypes.Display);
        }
    }

}
