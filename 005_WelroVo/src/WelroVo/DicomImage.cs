/*
 * Wraps a DICOM dataset as a displayable image. Every constructor first runs Initialize, which
 * installs an empty dataset, a label collection and an instance number, and then loads content
 * from a bitmap, file, stream, byte array or existing dataset. Assigning DataSet moves the
 * OnUpdate subscription to the new dataset, so attribute changes clear this image's pixel cache.
 * The shown setters compare against the stored value and clear caches or raise invalidation only
 * on a change. Viewers listen through the Invalidate and PositionChanged events, and encapsulated
 * PDF and CDA documents are shown through hosted controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using WelroVo.Enums;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Stylesheet reference for CDA rendering; an empty value means CreateCdaViewer adds no
        /// xml-stylesheet instruction.
        /// </summary>
        private string styleSheet = "";

        public string CDAStyleSheet
        {
            get { return styleSheet; }
            set { styleSheet = value; }
        }

        public DicomImage()
        {
            Initialize();
        }

        /// <summary>
        /// Initialize installs an empty dataset with Basic and CharacterSet validation, which is
        /// replaced here by one validated only with ValidationTypes.Basic before the bitmap is
        /// imported.
        /// </summary>
        public DicomImage(Bitmap Bitmap)
        {
            Initialize();

            DataSet = new DicomDataSet(ValidationTypes.Basic);

            // Import
            Import(Bitmap);
        }

        /// <summary>
        /// Chained through the dataset constructor, so the new image shares the source's
        /// DicomDataSet object rather than cloning it, and subscribes its own pixel-cache handler
        /// to that dataset. Pen, labels and overlay arrays are duplicated, while presentation
        /// states are assigned by reference.
        /// </summary>
        public DicomImage(DicomImage img) : this(img.DataSet)
        {
            // The pen is cloned under the shared BufferAllocator lock, the same lock CopyState
            // takes for this step.
            lock (BufferAllocator.GetLock())
            {
                BorderPen = img.BorderPen.Clone() as Pen;
            }

            PresentationState = img.PresentationState;
            PresentationStates = img.PresentationStates;

            Labels = img.Labels.Clone(true) as DicomLabelCollection;
            OverlayVisible = img.OverlayVisible.Clone() as bool[];
            OverlayColour = img.OverlayColour.Clone() as Color[];

            if (colourTable != null)
            {
                colourTable = img.ColourTable;
            }

            // Individual values
            Zoom = img.Zoom;
            ModalityLUT = img.ModalityLUT;
            VoiLUT = img.VoiLUT;
            PresentationLUT = img.PresentationLUT;
            Frame = img.Frame;
            StretchMode = img.StretchMode;
            Scroll = img.Scroll;
            Level = img.Level;
            Width = img.Width;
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
        }

        // Deep copy of the reference-type state from one image into another
        private void CopyState(DicomImage source, DicomImage target)
        {
            // After MemberwiseClone the target still holds the source's dataset, so cloning it
            // yields an independent copy; it is set through the DataSet setter so updates to the
            // copy clear the target's pixel cache.
            target.DataSet = target.DataSet.Clone(true) as DicomDataSet;

            lock (BufferAllocator.GetLock())
            {
                target.BorderPen = source.BorderPen.Clone() as Pen;
            }

            // Null presentation states are skipped, so Clone is never called on a missing value.
            if (source.PresentationState != null)
            {
                target.PresentationState = source.PresentationState.Clone(true) as DicomDataSet;
            }

            if (source.PresentationStates != null)
            {
                target.PresentationStates = source.PresentationStates.Clone(true) as DicomDataSetCollection;
            }

            if (target.colourTable != null)
            {
                target.colourTable = source.ColourTable;
            }

            // Array Clone copies the elements, and since bool and Color are value types, the
            // copy's overlay settings are fully independent of the source's.
            target.Labels = source.Labels.Clone(true) as DicomLabelCollection;
            target.OverlayVisible = source.OverlayVisible.Clone() as bool[];
            target.OverlayColour = source.OverlayColour.Clone() as Color[];
        }

        /// <summary>
        /// This constructor and the stream and byte-array ones run Initialize before Read, so Read
        /// always finds a dataset and a label collection already in place.
        /// </summary>
        public DicomImage(string FileName)
        {
            Initialize();

            Read(FileName);
        }

        public DicomImage(Stream Stream)
        {
            Initialize();

            Read(Stream);
        }

        public DicomImage(byte[] Array)
        {
            Initialize();

            Read(Array);
        }

        /// <summary>
        /// The dataset is used as given, not copied. The empty dataset from Initialize is dropped,
        /// and the DataSet setter removes this image's handler from it.
        /// </summary>
        public DicomImage(DicomDataSet Data)
        {
            Initialize();

            DataSet = Data;
        }

        private PresentationStateFeatures presentationStateFeatures = PresentationStateFeatures.All;

        private int lastFrame = -1;

        internal List<DicomImage.CachedRender> mappingCache = new List<DicomImage.CachedRender>();

        private WelroVo.Enums.DisplayMode displayFormat = WelroVo.Enums.DisplayMode.RGB;

        private bool realTimeCine = DefaultRealTimeCine;

        private DicomDataSetCollection dataSetCollection = new DicomDataSetCollection();
        private DicomLabelCollection labels = new DicomLabelCollection();

        /// <summary>
        /// Backing value for CubicSplineAlpha, starting at -0.75.
        /// </summary>
        private float sampleRateValue = -0.75f;

        private int unsharpLength = 5;
        private float zoom = 1f;

        private short modalityLut = DefaultModalityLUT;
        private short cachedLutIndex = DefaultVoiLUT;
        private short presentationLut = DefaultPresentationLUT;
        private int frameIndex = 1;
        private StretchModes stretchMode = StretchModes.StretchCentred;

        private float level = 128f;

        private float savedWidth = 256f;

        private bool showUpdates = true;
        private bool labelsEnabled = true;
        private int cachedFrameIndex = -1;
        private readonly Dictionary<DicomViewer, Control> viewerControls = new Dictionary<DicomViewer, Control>();
        private bool showLabels = true;
        private float gammaValue = 1f;
        private RectangleF imageArea = RectangleF.Empty;
        /// <summary>
        /// A zero-width transparent pen by default, so the border is invisible until BorderPen is
        /// set.
        /// </summary>
        private Pen borderPen = new Pen(Color.Transparent, 0f);
        private float GraphicsContext = 1f;
        private float widthMultiplier = 1f;
        /// <summary>
        /// Sixteen entries, one per overlay, all false by default, matching the sixteen colours in
        /// colorTable.
        /// </summary>
        private bool[] overlayVisibility = new bool[16];
        private Color[] colorTable = new Color[]
        {
            Color.White, Color.White, Color.White, Color.White,
            Color.White, Color.White, Color.White, Color.White,
            Color.White, Color.White, Color.White, Color.White,
            Color.White, Color.White, Color.White, Color.White
        };

        // Private functions
        private Control CreateDocumentViewer(DicomViewer of)
        {
            // Hands the raw bytes of the EncapsulatedDocument attribute to PdfViewerFactory to
            // build the hosting control for the given viewer.
            return PdfViewerFactory.HostPdf(of, this[Keyword.EncapsulatedDocument].ByteArrayData);
        }

        /// <summary>
        /// Writes the encapsulated CDA XML to a temporary file and returns a browser control
        /// navigated to it. The path is kept on the control through TempFilePath.
        /// </summary>
        private Control CreateCdaViewer(DicomViewer of)
        {
            // Get XML data and save to temporary file
            var xml = this[Keyword.EncapsulatedDocument].ByteArrayData;
            // GetTempFileName creates an empty file with a unique name, which document.Save
            // overwrites below.
            var file = Path.GetTempFileName();

            // Open xml document
            var document = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the document are not
            // fetched during Load.
            document.XmlResolver = null;
            document.Load(new MemoryStream(xml));

            // Load style sheet if provided
            if (!string.IsNullOrEmpty(CDAStyleSheet))
            {
                // xml-stylesheet type="text/xsl" href="CDA.xsl"
                XmlProcessingInstruction xslt = document.CreateProcessingInstruction("xml-stylesheet",
                    "type=\"text/xsl\" href=\"" + CDAStyleSheet + "\"");
                // Inserting before DocumentElement puts the processing instruction ahead of the
                // root element. For example, CDAStyleSheet "CDA.xsl" yields href="CDA.xsl".
                document.InsertBefore(xslt, document.DocumentElement);
            }

            document.Save(file);

            var navigable = new DicomImage.TempFileBrowser() {TempFilePath = file};
            navigable.Navigate(file);

            return navigable;
        }

        // Implicit conversion to DICOM data
        public static implicit operator DicomDataSet(DicomImage im)
        {
            // Returns the field directly, so the image and the result share one dataset; a null
            // image throws NullReferenceException.
            return im.dataSet;
        }

        // Cubic spline filter value
        public float CubicSplineAlpha
        {
            get { return sampleRateValue; }
            set
            {
                // Update runs only when the value actually changes, so assigning -0.75 to a fresh
                // image does nothing.
                if (sampleRateValue != value)
                {
                    sampleRateValue = value;
                    Update();
                }
            }
        }

        private static float[] LoadSamples(int count)
        {
            // Being static, the method stores the new buffer in the static frameDelays field as
            // well as returning it, so each call replaces the array seen by every instance.
            frameDelays = BufferAllocator.AllocateFloats(count);
            return frameDelays;
        }

        // Invert monochrome image
        public bool Invert
        {
            get { return invert; }
            set
            {
                // Only a real change clears the lookup-table caches, so they are rebuilt rather
                // than reused with the old setting.
                if (invert != value)
                {
                    invert = value;
                    ClearLookupTableCaches();
                }
            }
        }
        
        // Call image send
        public int Send(string Node, int Port, string CallingAE, string CalledAE)
        {
            // Sends the whole dataset and returns whatever DataSet.Send returns. The next overload
            // also passes the transfer syntaxes to offer.
            return DataSet.Send(Node, Port, CallingAE, CalledAE);
        }

        public int Send(string Node, int Port, string CallingAE, string CalledAE, IEnumerable<string> OfferedTS)
        {
            return DataSet.Send(Node, Port, CallingAE, CalledAE, OfferedTS);
        }

        // Copy the image object, deeply if requested
        public virtual object Clone(bool Deep)
        {
            // MemberwiseClone copies every field, so a shallow copy shares the dataset, pen,
            // labels and arrays. It also copies the event delegate fields, so handlers registered
            // on this image also receive events the copy raises. The copy's own ClearPixelCache is
            // never subscribed to the dataset.
            DicomImage im = (this.MemberwiseClone() as DicomImage);

            if (Deep)
            {
                CopyState(this, im);
            }

            return im;
        }

        public virtual object Clone()
        {
            return Clone(false);
        }

        // Dataset content to display
        public DicomDataSet DataSet
        {
            get { return dataSet; }
            set
            {
                // The handler is detached from the old dataset first, so a replaced dataset no
                // longer clears this image's pixel cache. Assigning null leaves no subscription.
                if (dataSet != null)
                {
                    dataSet.OnUpdate -= ClearPixelCache;
                }
                dataSet = value;
                if (dataSet != null)
                {
                    dataSet.OnUpdate += new DicomDataSet.AttributeEnumerator(ClearPixelCache);
                }
            }
        }

        private void ClearPixelCache()
        {
            ClearCaches(CacheTypes.PixelData);
        }

        // Area of interest
        public virtual RectangleF Area
        {
            get { return imageArea; }
            set
            {
                // The old rectangle is invalidated before the new one is stored, so viewers can
                // repaint the region the image used to cover. Equal rectangles skip both steps.
                if (imageArea != value)
                {
                    RaiseInvalidateArea(imageArea);
                    imageArea = value;
                    ClearDisplayCaches();
                }
            }
        }

        // Border pen parameters
        public Pen BorderPen
        {
            get { return borderPen; }
            set
            {
                // The comparison is by reference, so assigning a different Pen with identical
                // settings still resets the display.
                if (borderPen != value)
                {
                    // Null becomes Pens.Transparent, so the getter does not return null after a
                    // set.
                    borderPen = (value != null) ? value : Pens.Transparent;
                    ResetDisplay();
                }
            }
        }

        // Whether cine smoothing is used
        public bool CineSmoothing
        {
            get { return cineSmoothing; }
            set
            {
                if (cineSmoothing != value)
                {
                    cineSmoothing = value;
                    ResetDisplay();
                }
            }
        }
        
        // General initialisation for all constructors
        private void Initialize()
        {
            // Create empty dataset
            DataSet = new DicomDataSet(ValidationTypes.Basic | ValidationTypes.CharacterSet);

            // Create label collection
            Labels = new DicomLabelCollection();

            // Create a unique id
            frameIndex2 = System.Threading.Interlocked.Increment(ref instanceCount);

            // Rotation behaviour
            RotationBehaviour = RotationBehaviour.FixedCentrePoint;
        }

        /// <summary>
        /// The handler is added or removed without locking. The current delegate is combined with
        /// the handler, or stripped of it, and written back with CompareExchange only if no other
        /// thread changed the field in between. Otherwise the loop retries with the value it
        /// observed.
        /// </summary>
        internal event DicomImage.LabelDrawHandler Invalidate
        {
            add
            {
                DicomImage.LabelDrawHandler @delegate = Invalidated;
                DicomImage.LabelDrawHandler previous;

                do
                {
                    previous = @delegate;
                    DicomImage.LabelDrawHandler value2 = (DicomImage.LabelDrawHandler) Delegate.Combine(previous, value);
                    @delegate = Interlocked.CompareExchange<DicomImage.LabelDrawHandler>(
                            ref Invalidated, value2, previous);
                }

                while ((object) @delegate != (object) previous);
            }
            remove
            {
                DicomImage.LabelDrawHandler @delegate = Invalidated;
                DicomImage.LabelDrawHandler previous;

                do
                {
                    previous = @delegate;
                    DicomImage.LabelDrawHandler value2 = (DicomImage.LabelDrawHandler) Delegate.Remove(previous, value);
                    @delegate = Interlocked.CompareExchange<DicomImage.LabelDrawHandler>(
                            ref Invalidated, value2, previous);
                }

                while ((object) @delegate != (object) previous);
            }
        }

        /// <summary>
        /// The same compare-and-swap loop as Invalidate, applied to the positionChangedHandler
        /// field.
        /// </summary>
        public event WelroVo.Delegates.PositionChangedHandler PositionChanged
        {
            add
            {
                WelroVo.Delegates.PositionChangedHandler @delegate = positionChangedHandler;
                WelroVo.Delegates.PositionChangedHandler previous;

                do
                {
                    previous = @delegate;
                    WelroVo.Delegates.PositionChangedHandler value2 = (WelroVo.Delegates.PositionChangedHandler) Delegate.Combine(
                            previous, value);
                    @delegate = Interlocked.CompareExchange<WelroVo.Delegates.PositionChangedHandler>(
                            ref positionChangedHandler, value2, previous);
                }

                while ((object) @delegate != (object) previous);
            }
            remove
            {
                WelroVo.Delegates.PositionChangedHandler @delegate = positionChangedHandler;
                WelroVo.Delegates.PositionChangedHandler previous;

                do
                {
                    previous = @delegate;
                    WelroVo.Delegates.PositionChangedHandler value2 = (WelroVo.Delegates.PositionChangedHandler) Delegate.Remove(
                            previous, value);
                    @delegate = Interlocked.CompareExchange<WelroVo.Delegates.PositionChangedHandler>(
                            ref positionChangedHandler, value2, previous);
                }

                while ((object) @delegate != (object) previous);
            }
        }

        // Position change has occurred
        protected void OnPositionChanged()
        {
            // Passes this image as both sender and argument; with no subscribers nothing runs.
            positionChangedHandler?.Invoke(this, this);
        }

        // Call when display parameters may have changed
        internal void RaiseInvalidate(bool pixelsChanged, bool layoutChanged)
        {
            // This method and the raisers below share one delegate, passing an empty rectangle and
            // a null label when no region or label is involved. Only this one forwards the pixel
            // and layout flags.
            Invalidated?.Invoke(this, this, RectangleF.Empty, null, pixelsChanged, layoutChanged);
        }

        internal void RaiseRepaint()
        {
            Invalidated?.Invoke(this, this, RectangleF.Empty, null, false, false);
        }

        // Call when bounding rectangle changes
        internal void RaiseInvalidateArea(RectangleF area)
        {
            // Passes the given rectangle with both change flags false; Area calls this with the
            // old bounds.
            Invalidated?.Invoke(this, this, area, null, false, false);
        }

        // Call when label parameters change
        internal void RaiseLabelInvalidate(DicomLabel label)
        {
            // Names the changed label, so viewers can redraw that label alone.
            Invalidated?.Invoke(this, this, RectangleF.Empty, label, false, false);
        }

        // Invalidate the display cache
        private void ClearDisplayCache()
        {
            // Passes only CacheTypes.Display, unlike ClearPixelCache, which passes
            // CacheTypes.PixelData.
            ClearCaches(CacheTypes.Display);
        }

        // Invalidate the label on viewers
        private void RefreshLabel(DicomLabel label)
        {
            RaiseLabelInvalidate(label);
        }
    }
}
