/*
 * Part of an image class that wraps a DICOM data set and tracks its display state: zoom area,
 * border, LUT choices, overlays, labels and the current frame. Constructors call Initialise first,
 * which installs a fresh data set through the DataSet property, so the image's update handler is
 * always attached to whichever data set it holds. Property setters act only when the value
 * actually changes, then clear caches or raise the Invalidate event so viewers redraw. Events use
 * lock-free add/remove, and GDI+ pen copies are made while holding a shared sync root.
 */
namespace WelroVo
{
    using WelroVo.Delegates;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Threading;
    using System.Windows.Forms;
    using System.Xml;

    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Only read and written in other parts of the class; the listed defaults take effect when
        /// the instance is created.
        /// </summary>
        private WelroVo.Enums.PresentationStateFeatures presentationFeatures = WelroVo.Enums.PresentationStateFeatures.All;
        private int lastFrameIndex = -1;
        internal List<CacheEntry> cacheEntries = new List<CacheEntry>();
        private WelroVo.Enums.DisplayMode displayMode = WelroVo.Enums.DisplayMode.RGB;
        private bool realTimeCineEnabled = DefaultRealTimeCine;
        private DicomDataSetCollection dataSetCollection = new DicomDataSetCollection();
        private DicomLabelCollection labels = new DicomLabelCollection();
        private float cubicSplineAlphaValue = -0.75f;
        private int overlayCount = 5;
        private float rescaleSlope = 1f;
        private short modalityLut = DefaultModalityLUT;
        private short modalityLutIndex = DefaultVoiLUT;
        private short presentationLut = DefaultPresentationLUT;
        /// <summary>
        /// Frame numbers are 1-based, so the valid range is 1 through FrameCount.
        /// </summary>
        private int currentFrame = 1;
        private WelroVo.Enums.StretchModes stretchMode = WelroVo.Enums.StretchModes.StretchCentred;
        private float scaleFactor = 128f;
        private float windowWidth = 256f;
        private bool labelsVisible = true;
        private bool showShutterFlag = true;
        private int cachedFrame = -1;
        private readonly Dictionary<DicomViewer, Control> viewerControls = new Dictionary<DicomViewer, Control>();
        private string cdaStyleSheet = "";
        private bool showLabels = true;
        private float gammaValue = 1f;
        private RectangleF displayArea = RectangleF.Empty;
        private Pen borderPen = new Pen(Color.Transparent, 0f);
        private float ColorPresets = 1f;
        private float opacityValue = 1f;
        /// <summary>
        /// Sixteen slots, matching the sixteen entries of the colour array below, so the two can be
        /// indexed in step.
        /// </summary>
        private bool[] overlayVisibility = new bool[16];
        private Color[] colors = new Color[]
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

        /// <summary>
        /// Parses the EncapsulatedDocument bytes as XML, optionally adds a stylesheet, writes the
        /// result to a new temp file and points a CdaViewer at that file. The temp path is stored
        /// on the viewer, so the file on disk belongs to the returned control.
        /// </summary>
        private Control CreateDocumentViewer(DicomViewer viewer)
        {
            byte[] documentBytes;
            string tempPath;
            XmlDocument document;
            XmlProcessingInstruction styleSheet;
            CdaViewer cdaViewer;
            cdaViewer = new CdaViewer();
            documentBytes = this[WelroVo.Enums.Keyword.EncapsulatedDocument].ByteArrayData;
            tempPath = Path.GetTempFileName();
            document = new XmlDocument();
            // With a null resolver, external entities and DTDs named in the document are not
            // fetched while it loads.
            document.XmlResolver = null;
            document.Load(new MemoryStream(documentBytes));
            // An empty or null stylesheet leaves the document unchanged, and the viewer shows the
            // raw XML as saved.
            if (!string.IsNullOrEmpty(this.CDAStyleSheet))
            {
                styleSheet = document.CreateProcessingInstruction("xml-stylesheet", "type=\"text/xsl\" href=\"" + this.CDAStyleSheet + "\"");
                // The processing instruction has to come before the root element so that a browser
                // applies the XSL when it renders the file.
                document.InsertBefore(styleSheet, document.DocumentElement);
            }
            document.Save(tempPath);
            cdaViewer.TempFilePath = tempPath;
            cdaViewer.Navigate(tempPath);
            return cdaViewer;
        }

        public string CDAStyleSheet
        {
            get
            {
                return this.cdaStyleSheet;
            }
            set
            {
                this.cdaStyleSheet = value;
            }
        }

        /// <summary>
        /// Converting a null image throws, because the conversion reads a field of the instance. A
        /// non-null image yields its own data set, not a copy.
        /// </summary>
        public static implicit operator WelroVo.DicomDataSet(WelroVo.DicomImage im)
        {
            return im.baseDataSet;
        }

        public float CubicSplineAlpha
        {
            get
            {
                return this.cubicSplineAlphaValue;
            }
            set
            {
                // Update runs only on an actual change, so setting the same alpha again costs
                // nothing.
                if (this.cubicSplineAlphaValue != value)
                {
                    this.cubicSplineAlphaValue = value;
                    this.Update();
                }
            }
        }

        /// <summary>
        /// Allocates a new float array and also stores it in the static lookupTable field, which
        /// every instance shares. Each call replaces the table that all images see.
        /// </summary>
        private static float[] BuildLookupTable(int size)
        {
            return WelroVo.DicomImage.lookupTable = ImageUtilities.NewFloatArray(size);
        }

        public bool Invert
        {
            get
            {
                return this.invertFlag;
            }
            set
            {
                // Lookup tables are invalidated only when the flag flips, which keeps repeated
                // assignments cheap.
                if (this.invertFlag != value)
                {
                    this.invertFlag = value;
                    this.InvalidateLookupTables();
                }
            }
        }

        public int Send(string Node, int Port, string CallingAE, string CalledAE)
        {
            return this.DataSet.Send(Node, Port, CallingAE, CalledAE);
        }

        public int Send(string Node, int Port, string CallingAE, string CalledAE, IEnumerable<string> OfferedTS)
        {
            return this.DataSet.Send(Node, Port, CallingAE, CalledAE, OfferedTS);
        }

        /// <summary>
        /// MemberwiseClone shares every reference field with the source, including the data set,
        /// labels, pen, arrays and event delegate fields. A shallow copy therefore fires the same
        /// subscribers, and edits to shared objects show in both. Deep clones then replace the
        /// shareable parts through CopyState.
        /// </summary>
        public virtual object Clone(bool Deep)
        {
            WelroVo.DicomImage copy;
            copy = this.MemberwiseClone() as DicomImage;
            if (Deep)
            {
                this.CopyState(this, copy);
            }
            return copy;
        }

        public virtual object Clone()
        {
            return this.Clone(false);
        }

        public DicomDataSet DataSet
        {
            get
            {
                return this.baseDataSet;
            }
            // The handler is detached from the old data set before attaching to the new one.
            // Without this, a replaced data set would keep clearing this image's pixel cache.
            // Assigning null just detaches.
            set
            {
                if (this.baseDataSet != null)
                {
                    this.baseDataSet.OnUpdate -= new DicomDataSet.AttributeLoader(this.OnDataSetUpdate);
                }
                this.baseDataSet = value;
                if (this.baseDataSet != null)
                {
                    this.baseDataSet.OnUpdate += new DicomDataSet.AttributeLoader(this.OnDataSetUpdate);
                }
            }
        }

        /// <summary>
        /// Any change reported by the data set drops only the pixel-data caches, so the pixels are
        /// rebuilt from the new attributes on next use.
        /// </summary>
        private void OnDataSetUpdate()
        {
            this.ClearCaches(WelroVo.Enums.CacheTypes.PixelData);
        }

        public virtual System.Drawing.RectangleF Area
        {
            get
            {
                return this.displayArea;
            }
            set
            {
                // The old rectangle is invalidated before the field changes, so viewers also
                // repaint the region the image is leaving, not only the new one.
                if (this.displayArea != value)
                {
                    this.RaiseAreaInvalidate(this.displayArea);
                    this.displayArea = value;
                    this.InvalidateDisplayA();
                }
            }
        }

        public System.Drawing.Pen BorderPen
        {
            get
            {
                return this.borderPen;
            }
            set
            {
                // A reference comparison: assigning a different Pen object with identical settings
                // still triggers a redraw. Null is stored as Pens.Transparent, so the setter never
                // stores null.
                if ((object)this.borderPen != (object)value)
                {
                    this.borderPen = value != null ? value : Pens.Transparent;
                    this.InvalidateDisplayB();
                }
            }
        }

        public bool CineSmoothing
        {
            get
            {
                return this.cineSmoothingEnabled;
            }
            set
            {
                if (this.cineSmoothingEnabled != value)
                {
                    this.cineSmoothingEnabled = value;
                    this.InvalidateDisplayB();
                }
            }
        }

        private void Initialise()
        {
            // The data set is assigned through the property so that OnDataSetUpdate is subscribed
            // from the start.
            this.DataSet = new DicomDataSet(WelroVo.Enums.ValidationTypes.Basic | WelroVo.Enums.ValidationTypes.CharacterSet);
            this.Labels = new DicomLabelCollection();
            // The atomic increment of the shared counter gives each instance a distinct id, even
            // when images are created on several threads at once.
            this.instanceId = Interlocked.Increment(ref WelroVo.DicomImage.instanceCounter);
            this.RotationBehaviour = WelroVo.Enums.RotationBehaviour.FixedCentrePoint;
        }

        public DicomImage()
        {
            this.Initialise();
        }

        public DicomImage(System.Drawing.Bitmap Bitmap)
        {
            this.Initialise();
            // Replaces the data set made by Initialise with one that uses Basic validation only.
            // The property setter moves the update subscription to the new set before Import fills
            // it.
            this.DataSet = new DicomDataSet(WelroVo.Enums.ValidationTypes.Basic);
            this.Import(Bitmap);
        }

        /// <summary>
        /// Chains to the data-set constructor, so the new image shares img's data set object rather
        /// than copying it. Labels, overlay arrays and the pen are copied, while presentation
        /// states and the colour table are assigned by reference.
        /// </summary>
        public DicomImage(WelroVo.DicomImage img) : this(img.DataSet)
        {
            // The pen is cloned while holding the shared sync root, so the copy cannot run
            // alongside other code that locks the same object.
            object syncRoot = ImageUtilities.GetSyncRoot();
            Monitor.Enter(syncRoot);
            try
            {
                this.BorderPen = img.BorderPen.Clone() as System.Drawing.Pen;
            }
            finally
            {
                Monitor.Exit(syncRoot);
            }
            this.PresentationState = img.PresentationState;
            this.PresentationStates = img.PresentationStates;
            this.Labels = img.Labels.Clone(true) as DicomLabelCollection;
            this.OverlayVisible = img.OverlayVisible.Clone() as bool[];
            this.OverlayColour = img.OverlayColour.Clone() as System.Drawing.Color[];
            if (this.colourTable != null)
            {
                this.colourTable = img.ColourTable;
            }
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
            this.ColourTable = img.ColourTable;
            this.RotateState = img.RotateState;
            this.ShowUpdates = img.ShowUpdates;
            this.ShowLabels = img.ShowLabels;
            this.Gamma = img.Gamma;
            this.Area = img.Area;
            this.CineRate = img.CineRate;
            this.CineMode = img.CineMode;
            this.Invert = img.Invert;
        }

        /// <summary>
        /// Called on a fresh MemberwiseClone. Its target therefore still points at the source's
        /// data set, which is why the data set is deep-cloned from target.DataSet. Presentation
        /// states are deep-cloned only when present, and labels and overlay arrays are copied so
        /// that edits to the clone do not reach the source.
        /// </summary>
        private void CopyState(WelroVo.DicomImage source, WelroVo.DicomImage target)
        {
            target.DataSet = target.DataSet.Clone(true) as WelroVo.DicomDataSet;
            object syncRoot = ImageUtilities.GetSyncRoot();
            Monitor.Enter(syncRoot);
            try
            {
                target.BorderPen = source.BorderPen.Clone() as Pen;
            }
            finally
            {
                Monitor.Exit(syncRoot);
            }
            if (source.PresentationState != null)
            {
                target.PresentationState = source.PresentationState.Clone(true) as WelroVo.DicomDataSet;
            }
            if (source.PresentationStates != null)
            {
                target.PresentationStates = source.PresentationStates.Clone(true) as WelroVo.DicomDataSetCollection;
            }
            if (target.colourTable != null)
            {
                target.colourTable = source.ColourTable;
            }
            target.Labels = source.Labels.Clone(true) as WelroVo.DicomLabelCollection;
            target.OverlayVisible = source.OverlayVisible.Clone() as bool[];
            target.OverlayColour = source.OverlayColour.Clone() as System.Drawing.Color[];
        }

        public DicomImage(string FileName)
        {
            this.Initialise();
            this.Read(FileName);
        }

        public DicomImage(Stream Stream)
        {
            this.Initialise();
            this.Read(Stream);
        }

        public DicomImage(byte[] Array)
        {
            this.Initialise();
            this.Read(Array);
        }

        public DicomImage(WelroVo.DicomDataSet Data)
        {
            this.Initialise();
            this.DataSet = Data;
        }

        /// <summary>
        /// The Invalidate event is stored in the ColourConverter field. Add and remove build the
        /// new delegate list, then swap it in with CompareExchange. If another thread changed the
        /// field in between, the loop retries with the value it observed, so concurrent
        /// subscriptions are not lost.
        /// </summary>
        internal event CineTimerHandle Invalidate
        {
            add
            {
                CineTimerHandle current = this.ColourConverter;
                CineTimerHandle previous;
                do
                {
                    previous = current;
                    CineTimerHandle combined = (CineTimerHandle)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange<CineTimerHandle>(ref this.ColourConverter, combined, previous);
                }
                while (current != previous);
            }
            remove
            {
                CineTimerHandle current = this.ColourConverter;
                CineTimerHandle previous;
                do
                {
                    previous = current;
                    CineTimerHandle reduced = (CineTimerHandle)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange<CineTimerHandle>(ref this.ColourConverter, reduced, previous);
                }
                while (current != previous);
            }
        }

        /// <summary>
        /// Uses the same compare-and-swap retry pattern as Invalidate, on positionChangedHandler.
        /// </summary>
        public event PositionChangedHandler PositionChanged
        {
            add
            {
                PositionChangedHandler current = this.positionChangedHandler;
                PositionChangedHandler previous;
                do
                {
                    previous = current;
                    PositionChangedHandler combined = (PositionChangedHandler)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange<PositionChangedHandler>(ref this.positionChangedHandler, combined, previous);
                }
                while (current != previous);
            }
            remove
            {
                PositionChangedHandler current = this.positionChangedHandler;
                PositionChangedHandler previous;
                do
                {
                    previous = current;
                    PositionChangedHandler reduced = (PositionChangedHandler)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange<PositionChangedHandler>(ref this.positionChangedHandler, reduced, previous);
                }
                while (current != previous);
            }
        }

        /// <summary>
        /// The image passes itself as both the sender and the argument.
        /// </summary>
        protected void OnPositionChanged()
        {
            if (this.positionChangedHandler != null)
            {
                this.positionChangedHandler(this, (WelroVo.DicomImage)this);
            }
        }

        /// <summary>
        /// Each Raise method calls the same Invalidate delegate and differs only in its arguments.
        /// An empty rectangle and a null label mean no specific region or label, and the two flags
        /// are passed through unchanged.
        /// </summary>
        internal void RaiseInvalidate(bool invalidateAll, bool immediate)
        {
            if (this.ColourConverter != null)
            {
                this.ColourConverter(this, (WelroVo.DicomImage)this, RectangleF.Empty, (WelroVo.DicomLabel)null, invalidateAll, immediate);
            }
        }

        internal void RaiseRedraw()
        {
            if (this.ColourConverter != null)
            {
                this.ColourConverter(this, (WelroVo.DicomImage)this, RectangleF.Empty, (WelroVo.DicomLabel)null, false, false);
            }
        }

        /// <summary>
        /// Receives the area being vacated, as sent by the Area setter before the new value is
        /// stored.
        /// </summary>
        internal void RaiseAreaInvalidate(RectangleF area)
        {
            if (this.ColourConverter != null)
            {
                this.ColourConverter(this, (WelroVo.DicomImage)this, area, (WelroVo.DicomLabel)null, false, false);
            }
        }

        internal void RaiseLabelChanged(WelroVo.DicomLabel label)
        {
            if (this.ColourConverter != null)
            {
                this.ColourConverter(this, (WelroVo.DicomImage)this, RectangleF.Empty, label, false, false);
            }
        }

        private void ClearDisplayCaches()
        {
            this.ClearCaches(WelroVo.Enums.CacheTypes.Display);
        }

        private void HandleLabelChanged(WelroVo.DicomLabel label)
        {
            this.RaiseLabelChanged(label);
        }

        /// <summary>
        /// Maps any frame number into the range 1 through FrameCount. Example with FrameCount 10
        /// and currentFrame 3: 12 gives 11, then 11 % 10 + 1 = 2; 0 gives -1, then -1 + 10*(2-0) =
        /// 19, then 19 % 10 + 1 = 10, the last frame. A result equal to the current frame returns
        /// early, with no event and no cache work.
        /// </summary>
        private void AdvanceFrame(int frameNumber, bool cine, bool update)
        {
            int frame;
            WelroVo.Enums.CacheTypes cacheTypes;
            frame = frameNumber - 1;
            if (frame <= 0)
            {
                frame += this.FrameCount * (2 - this.currentFrame / this.FrameCount);
            }
            frame = frame % this.FrameCount + 1;
            if (frame == this.currentFrame)
            {
                return;
            }
            this.currentFrame = frame;
            // During cine playback no caches are cleared, so stepping frames avoids rebuilding
            // display caches. Outside cine, display caches are cleared for the new frame.
            cacheTypes = cine ? WelroVo.Enums.CacheTypes.None : WelroVo.Enums.CacheTypes.Display;
            // Listeners are told about the new position before caches are applied, and
            // currentFrame already holds the new value when they run.
            this.OnPositionChanged();
            this.ApplyCaches(cacheTypes, cine, update);
        }

        /// <summary>
        /// Clears every cache type through the parameterless ClearCaches.
        /// </summary>
        internal void RefreshCaches()
        {
            this.ClearAllCaches();
        }

        private void ClearAllCaches()
        {
            this.ClearCaches();
        }
    }
}
