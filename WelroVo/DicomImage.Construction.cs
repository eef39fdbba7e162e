/*
 * Sets up a DicomImage: its default display state, its events, the helpers that clear caches or
 * ask viewers to redraw, frame selection, and the constructors. Every constructor runs Initialize
 * first, either directly or, for the copy constructor, through the DicomDataSet constructor it
 * chains to. It then loads or copies its content. Setters that change what is drawn call
 * ClearCaches with a CacheTypes value. Viewers learn of changes through the Invalidate event,
 * raised by the RaiseInvalidate methods. SetFrame wraps the requested frame number into range,
 * raises PositionChanged, and then clears the frame-dependent caches.
 */
namespace WelroVo
{
    using WelroVo.Delegates;
    using WelroVo.Enums;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Threading;
    using System.Windows.Forms;

    public partial class DicomImage : IDisposable
    {
        private PresentationStateFeatures presentationFeatures = PresentationStateFeatures.All;
        /// <summary>
        /// Starts at -1, which lies outside the 1-based range that SetFrame stores in currentFrame,
        /// so it never matches a real frame at first.
        /// </summary>
        private int cachedFrame = -1;

        /// <summary>
        /// Internal so that other parts of the class and assembly can read and prune the cache
        /// entries directly.
        /// </summary>
        internal List<CacheEntry> cacheEntries = new List<CacheEntry>();

        private DisplayMode displayMode = DisplayMode.RGB;

        private bool realTimeCine = DefaultRealTimeCine;

        private DicomDataSetCollection dataSetCollection = new DicomDataSetCollection();

        private DicomLabelCollection labelCollection = new DicomLabelCollection();
        private float brightnessLevel = -0.75f;
        private int bitDepth = 5;
        private float cineRateValue2 = 1f;
        private short modalityLut = DefaultModalityLUT;
        private short voiLut = DefaultVoiLUT;
        private short presentationLut = DefaultPresentationLUT;
        /// <summary>
        /// Frames are numbered from 1; SetFrame keeps this between 1 and FrameCount.
        /// </summary>
        private int currentFrame = 1;
        private StretchModes stretchMode = StretchModes.StretchCentred;
        private float levelValue = 128f;
        private float zoomFactor = 256f;

        public bool CineSmoothing
        {
            get
            {
                return this.cineSmoothing;
            }
            set
            {
                // Returns early when the value is unchanged, so setting the same value does not
                // throw away the display cache.
                if (this.cineSmoothing == value)
                {
                    return;
                }
                this.cineSmoothing = value;
                // The display cache holds frames rendered with the old setting, so it must be
                // cleared before the next draw.
                this.ResetDisplayCache();
            }
        }

        /// <summary>
        /// Each of these three flags is true when DicomGlobal.GetRegWord returns above zero for the
        /// named setting, with 1 as the default passed in.
        /// </summary>
        private bool isLoaded = DicomGlobal.GetRegWord("ShowUpdates", 1) > 0;
        private bool isVisible = DicomGlobal.GetRegWord("ShowShutter", 1) > 0;
        /// <summary>
        /// Same -1 start value as cachedFrame, so it cannot equal any frame number that SetFrame
        /// produces.
        /// </summary>
        private int lastFrame = -1;
        /// <summary>
        /// Readonly, so the dictionary itself is never replaced; only its entries change.
        /// </summary>
        private readonly Dictionary<DicomViewer, Control> viewerControls = new Dictionary<DicomViewer, Control>();
        private string cacheKey = "";

        private bool hasShutter = DicomGlobal.GetRegWord("ShowLabels", 1) > 0;
        private float gammaValue = 1f;
        private RectangleF ClipBounds = RectangleF.Empty;
        /// <summary>
        /// Zero width and transparent, so no border shows until BorderPen is set.
        /// </summary>
        private Pen borderPen = new Pen(Color.Transparent, 0);
        private float cineRateValue = 1f;
        private float ratioValue = 1f;
        private float aspectValue = 1f;
        /// <summary>
        /// Both overlay arrays hold 16 entries; the colours all start as white.
        /// </summary>
        private bool[] overlayFlags = new bool[16];
        private Color[] overlayColour =
        {
            Color.White,
            Color.White,
            Color.White,
            Color.White,
            Color.White,
            Color.White,
            Color.White,
            Color.White,
            Color.White,
            Color.White,
            Color.White,
            Color.White,
            Color.White,
            Color.White,
            Color.White,
            Color.White
        };
        private Color backColour = Color.Black;
        private float frameDelay = 1;

        public event PositionChangedHandler PositionChanged
        {
            // Subscribes without a lock. It combines the new handler with the delegate last read
            // and publishes the result with CompareExchange. If another thread replaced the field
            // meanwhile, the loop retries from the value that thread stored, so neither change is
            // lost.
            add
            {
                PositionChangedHandler handler2 = this.positionChangedCallback;
                while (true)
                {
                    PositionChangedHandler source = handler2;
                    PositionChangedHandler value2 = (PositionChangedHandler)Delegate.Combine(source, value);
                    PositionChangedHandler handler3 = Interlocked.CompareExchange(ref this.positionChangedCallback, value2, source);
                    if (object.ReferenceEquals(handler3, source))
                    {
                        break;
                    }
                    handler2 = handler3;
                }
            }
            // Same retry loop as add. Delegate.Remove returns the list unchanged when the handler
            // is not in it, so removing an unknown handler does nothing.
            remove
            {
                PositionChangedHandler handler2 = this.positionChangedCallback;
                while (true)
                {
                    PositionChangedHandler source = handler2;
                    PositionChangedHandler value2 = (PositionChangedHandler)Delegate.Remove(source, value);
                    PositionChangedHandler handler3 = Interlocked.CompareExchange(ref this.positionChangedCallback, value2, source);
                    if (object.ReferenceEquals(handler3, source))
                    {
                        break;
                    }
                    handler2 = handler3;
                }
            }
        }

        protected void OnPositionChanged()
        {
            // Copied to a local so that a concurrent unsubscribe cannot empty the field between
            // the null check and the call.
            PositionChangedHandler positionChangedHandler = this.positionChangedCallback;
            // The image is passed both as sender and as the image argument.
            positionChangedHandler?.Invoke(this, this);
        }

        public event CustomFormatLabelTextDelegate OnGettingCustomFormatLabelText
        {
            add
            {
                CustomFormatLabelTextDelegate handler2 = this.customFormatLabelTextHandler;
                while (true)
                {
                    CustomFormatLabelTextDelegate source = handler2;
                    CustomFormatLabelTextDelegate value2 = (CustomFormatLabelTextDelegate)Delegate.Combine(source, value);
                    CustomFormatLabelTextDelegate handler3 = Interlocked.CompareExchange(ref this.customFormatLabelTextHandler, value2, source);
                    if (object.ReferenceEquals(handler3, source))
                    {
                        break;
                    }
                    handler2 = handler3;
                }
            }
            remove
            {
                CustomFormatLabelTextDelegate handler2 = this.customFormatLabelTextHandler;
                while (true)
                {
                    CustomFormatLabelTextDelegate source = handler2;
                    CustomFormatLabelTextDelegate value2 = (CustomFormatLabelTextDelegate)Delegate.Remove(source, value);
                    CustomFormatLabelTextDelegate handler3 = Interlocked.CompareExchange(ref this.customFormatLabelTextHandler, value2, source);
                    if (object.ReferenceEquals(handler3, source))
                    {
                        break;
                    }
                    handler2 = handler3;
                }
            }
        }

        /// <summary>
        /// Invokes every subscriber with the same args object, so each handler sees any text the
        /// earlier ones set.
        /// </summary>
        internal void RaiseCustomFormatLabelText(CustomFormatLabelTextEventArgs args)
        {
            CustomFormatLabelTextDelegate customFormatLabelTextDelegate = this.customFormatLabelTextHandler;
            customFormatLabelTextDelegate?.Invoke(args);
        }

        private bool defaultEnabled = true;

        internal event DrawCallback Invalidate
        {
            add
            {
                // Same lock-free combine-and-retry pattern as the public events, here on the
                // cacheStore field.
                DrawCallback callback2 = this.cacheStore;
                while (true)
                {
                    DrawCallback source = callback2;
                    DrawCallback value2 = (DrawCallback)Delegate.Combine(source, value);
                    DrawCallback callback3 = Interlocked.CompareExchange(ref this.cacheStore, value2, source);
                    if (object.ReferenceEquals(callback3, source))
                    {
                        break;
                    }
                    callback2 = callback3;
                }
            }
            remove
            {
                DrawCallback callback2 = this.cacheStore;
                while (true)
                {
                    DrawCallback source = callback2;
                    DrawCallback value2 = (DrawCallback)Delegate.Remove(source, value);
                    DrawCallback callback3 = Interlocked.CompareExchange(ref this.cacheStore, value2, source);
                    if (object.ReferenceEquals(callback3, source))
                    {
                        break;
                    }
                    callback2 = callback3;
                }
            }
        }

        /// <summary>
        /// The four Raise methods differ only in which of the area, label and two flags they fill
        /// in. The others pass RectangleF.Empty, a null label or false where they have nothing to
        /// give.
        /// </summary>
        internal void RaiseInvalidateFlags(bool fullRedraw, bool immediate)
        {
            this.cacheStore?.Invoke(this, this, RectangleF.Empty, null, fullRedraw, immediate);
        }

        internal void RaiseInvalidate()
        {
            this.cacheStore?.Invoke(this, this, RectangleF.Empty, null, false, false);
        }

        internal void RaiseInvalidateArea(RectangleF area)
        {
            this.cacheStore?.Invoke(this, this, area, null, false, false);
        }

        internal void RaiseInvalidateLabel(DicomLabel label)
        {
            this.cacheStore?.Invoke(this, this, RectangleF.Empty, label, false, false);
        }

        private void RefreshDisplayCache()
        {
            ClearCaches(CacheTypes.Display);
        }

        private void InvalidateLabel(DicomLabel dicomLabel)
        {
            this.RaiseInvalidateLabel(dicomLabel);
        }

        private void SetFrame(int frame, bool cine, bool force)
        {
            // Converts to 0-based, adds a positive multiple of FrameCount when the index is zero
            // or below, then reduces modulo FrameCount. FrameCount must be non-zero because it is
            // a divisor. Example with FrameCount 10 and currentFrame 3: frame 0 gives -1 + 20 =
            // 19, and 19 % 10 + 1 = 10, so it wraps to the last frame. Frame 12 gives 11 % 10 + 1
            // = 2.
            int index = frame - 1;
            if (index <= 0)
            {
                index += this.FrameCount * (2 - this.currentFrame / this.FrameCount);
            }
            index = index % this.FrameCount + 1;
            // Asking for the frame already shown raises no event and keeps the caches.
            if (index == this.currentFrame)
            {
                return;
            }
            // The frame is stored before the event, so handlers that read the image see the new
            // frame. The caches are cleared only after they return.
            this.currentFrame = index;
            // During cine playback only the cine display cache type is cleared.
            CacheTypes cacheType = cine ? CacheTypes.DisplayCine : CacheTypes.Display;
            this.OnPositionChanged();
            this.ClearSelectedCaches(cacheType, cine, force);
        }

        public Pen BorderPen
        {
            get
            {
                return this.borderPen;
            }
            set
            {
                // Pen does not overload ==, so this compares references. Assigning a clone of the
                // current pen still clears the cache.
                if (this.borderPen == value)
                {
                    return;
                }
                // A null value becomes the shared transparent pen, so the getter never returns
                // null.
                this.borderPen = (value ?? Pens.Transparent);
                this.ResetDisplayCache();
            }
        }

        internal void ResetCaches()
        {
            this.ClearAllCaches();
        }

        private void ResetDisplayCache()
        {
            this.ClearCaches(CacheTypes.Display);
        }

        private void RefreshDisplay()
        {
            this.ClearCaches(CacheTypes.Display);
        }

        private void ClearAllCaches()
        {
            // Calls the parameterless overload rather than naming a cache type.
            this.ClearCaches();
        }

        private void ResetLookupTableCache()
        {
            this.ClearCaches(CacheTypes.LookupTables);
        }

        public void Update()
        {
            // Both flags are passed as false.
            this.InvalidatePixelCaches(false, false);
        }

        private void Initialize()
        {
            // Pixel data is loaded with the data set rather than delayed, and validation covers
            // the basic and character-set checks.
            this.DataSet = new DicomDataSet(ValidationTypes.Basic | ValidationTypes.CharacterSet)
            {
                DelayedPixelData = false
            };
            this.Labels = new DicomLabelCollection();
            // Atomic, so images built on several threads at once are all counted.
            Interlocked.Increment(ref instanceCount);
            this.RotationBehaviour = RotationBehaviour.FixedCentrePoint;
        }

        public DicomImage()
        {
            this.Initialize();
        }
        public DicomImage(Bitmap Bitmap)
        {
            this.Initialize();
            // Replaces the empty data set from Initialize with a basic one before the bitmap is
            // imported into it.
            this.DataSet = DicomDataSet.CreateBasic();
            this.Import(Bitmap);
        }

        /// <summary>
        /// Chains to the DicomDataSet constructor, so Initialize runs and img.DataSet is assigned
        /// before the state below is copied.
        /// </summary>
        public DicomImage(DicomImage img) : this(img.DataSet)
        {
            // The pen is cloned while holding DicomHelpers.GdiSyncRoot, which serialises it with
            // other code that takes the same lock. lockTaken ensures Monitor.Exit runs only if the
            // lock was acquired.
            object syncRoot = DicomHelpers.GdiSyncRoot;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(syncRoot, ref lockTaken);
                this.BorderPen = img.BorderPen.Clone() as Pen;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncRoot);
                }
            }
            // Takes img's presentation state objects as given, whereas CopyState passes clones.
            this.PresentationState = img.PresentationState;
            this.PresentationStates = img.PresentationStates;
            this.Labels = (img.Labels.Clone(true) as DicomLabelCollection);
            // Array.Clone copies the bool and Color values, so later edits to either image's
            // overlay arrays do not reach the other.
            this.OverlayVisible = (img.OverlayVisible.Clone() as bool[]);
            this.OverlayColour = (img.OverlayColour.Clone() as Color[]);
            if (this.colourTable != null)
            {
                this.colourTable = img.GetColourTable();
            }
            // Each value goes through its property setter, so any cache clearing those setters do
            // also happens here.
            this.Zoom = img.Zoom;
            this.ModalityLUT = img.ModalityLUT;
            this.VoiLUT = img.VoiLUT;
            this.PresentationLUT = img.PresentationLUT;
            this.Frame = img.Frame;
            this.StretchMode = img.StretchMode;
            this.Scroll = img.Scroll;
            this.Level = img.Level;
            this.Width = img.Width;
            this.FlipState = img.FlipState;
            this.SetColourTable(img.GetColourTable());
            this.RotateState = img.RotateState;
            this.ShowUpdates = img.ShowUpdates;
            this.ShowLabels = img.ShowLabels;
            this.Gamma = img.Gamma;
            this.Area = img.Area;
            this.CineRate = img.CineRate;
            this.CineMode = img.CineMode;
            this.Invert = img.Invert;
        }
        public DicomImage(string FileName, ReadBehaviours ReadBehaviour = null)
        {
            // Initialize must run first so the data set and labels exist before Read fills them. A
            // null ReadBehaviour is passed through to Read unchanged.
            this.Initialize();
            this.Read(FileName, ReadBehaviour);
        }
        public DicomImage(Stream Stream, ReadBehaviours ReadBehaviour = null)
        {
            this.Initialize();
            this.Read(Stream, ReadBehaviour);
        }
        public DicomImage(byte[] Array, ReadBehaviours ReadBehaviour = null)
        {
            this.Initialize();
            this.Read(Array, ReadBehaviour);
        }

        public DicomImage(DicomDataSet Data)
        {
            this.Initialize();
            // A null Data fails at Data.Tag, after the DataSet assignment has run.
            this.DataSet = Data;
            this.Tag = Data.Tag;
        }

        private static void CopyState(DicomImage source, DicomImage target)
        {
            // Set through the DataSet setter, so updates to the copy clear the target's pixel cache.
            target.DataSet = (target.DataSet.Clone(true) as DicomDataSet);
            object syncRoot = DicomHelpers.GdiSyncRoot;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(syncRoot, ref lockTaken);
                target.BorderPen = source.BorderPen.Clone() as Pen;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(syncRoot);
                }
            }
            // Each presentation state is cloned only when present, so a null stays null on the
            // target instead of failing at Clone.
            if (source.PresentationState != null)
            {
                target.PresentationState = (source.PresentationState.Clone(true) as DicomDataSet);
            }
            if (source.PresentationStates != null)
            {
                target.PresentationStates = (source.PresentationStates.Clone(true) as DicomDataSetCollection);
            }
            if (target.colourTable != null)
            {
                target.colourTable = source.GetColourTable();
            }
            // Labels and both overlay arrays are copied unconditionally, so the source must have
            // non-null values for all three.
            target.Labels = (source.Labels.Clone(true) as DicomLabelCollection);
            target.OverlayVisible = (source.OverlayVisible.Clone() as bool[]);
            target.OverlayColour = (source.OverlayColour.Clone() as Color[]);
        }
    }
}
