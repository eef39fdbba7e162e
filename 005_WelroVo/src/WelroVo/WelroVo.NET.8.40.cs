/*
 * Part of DicomImage: it holds display state for one image and handles several jobs around it. It
 * works out slice geometry from the data set's orientation, position and spacing attributes,
 * caches it per frame and size, and turns it into a 3D plane. It keeps explicit modality, VOI and
 * presentation lookup tables whose setters clear derived caches. It checks and queues JPIP
 * progressive requests through the decompressor that the data set returns for each frame. It keeps
 * a per-viewer child control in viewerControls: controls are created on demand for encapsulated
 * PDF or CDA objects and detached again. Static fields such as defaultCacheLimit hold settings
 * shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using WelroVo.DicomCodecs;
using WelroVo.Delegates;
using WelroVo.Enums;
using WelroVo.Internal;
using DeviceContext = SharpDX.Direct3D11.DeviceContext;
using Format = SharpDX.DXGI.Format;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        private readonly bool isLocked;
        private static int instanceCount;
        private int frameIndex2;
        /// <summary>
        /// Result cache for GetPositionInfo, kept valid only while lastSize and lastFrame match the
        /// request.
        /// </summary>
        private SliceGeometry cachedPosInfo;
        private Size lastSize;

        // Presentation State Lookup Tables
        private LookupTable explicitModalityLut;
        private LookupTable explicitVoiLut;
        private LookupTable explicitPresentationLut;

        /// <summary>
        /// Static, so JpipInitialSize reads and writes one value shared by all DicomImage
        /// instances.
        /// </summary>
        private static int defaultCacheLimit;
        private WelroVo.Enums.DrawCacheMode drawCacheMode;
        private VoiLUTFunction voiLutFunction;
        private PixelBuffer cachedBuffer;
        internal DicomMaskRange[] MaskRangeStore;
        private WelroVo.Enums.RotationBehaviour rotationBehaviour;
        private object tag;
        internal const float defaultArea = 0f;
        internal const int initialFrameCount = 5;
        private bool cineSmoothing;
        private DicomDataSet dataSet;
        private DicomDataSet dataSetBacking;
        internal IList<Color> colourTable;
        private float cachedLevel;
        private FilterMode magnificationFilter;
        private FilterMode filterMode;
        private int cachedFrame;
        private PointF scrollOffset;
        private FlipState flipState;
        private RotateState rotateState;
        private bool levelChecked;
        private bool levelOverridden;
        private static float[] frameDelays;
        private CineMode cineMode;
        private bool cineEnabled;
        private DateTime lastFrameTime;
        private bool invert;
        private LabelDrawHandler Invalidated;
        private PositionChangedHandler positionChangedHandler;
        private Matrix transformMatrix;
        private UserSmoothingHandler userSmoothingHandler;
        private static CacheTypes defaultCacheType;
        private static short defaultModalityLut;
        private static short defaultModalityLut2;
        private static short defaultPresentationLut;
        private float levelShift;
        private float angle;
        internal static string[] ValueTokens;
        private static readonly byte[] bitMasks;
        private bool isLoaded;
        private int[] pixelBuffer;
        private int bufferLength;
        private IEnumerable<float> cineSequence;
        private float cineStartMillis;
        private BitmapImage cachedBitmap;
        internal SharpDX.Direct3D11.PixelShader Logger;

        /// <summary>
        /// Gets or sets the presentation state features used when displaying the image
        /// </summary>
        public PresentationStateFeatures PresentationStateFeaturesUsed
        {
            get
            {
                return presentationStateFeatures;
            }
            set
            {
                presentationStateFeatures = value;
                // Only this setter calls Update, so a change of features is applied at once, while
                // the other plain setters here only store the value.
                Update();
            }
        }

        /// <summary>
        /// Returns the cached geometry when size and frame match the last call; otherwise it
        /// recomputes the geometry and stores the new key, so calls that keep switching sizes or
        /// frames recompute every time.
        /// </summary>
        internal SliceGeometry GetPositionInfo(Size size, int frame)
        {
            // A null cache forces the first computation even when size and frame happen to equal
            // the stored defaults.
            if (lastSize != size || cachedPosInfo == null || frame != lastFrame)
            {
                cachedPosInfo = CalculatePosInfo(size, frame);
                lastSize = size;
                lastFrame = frame; // update member variables
            }
            return cachedPosInfo;
        }

        /// <summary>
        /// Copies ColourTable into a Color4 array in order and binds it as a one-dimensional float
        /// RGBA texture on the pixel shader of a new render context.
        /// </summary>
        internal void UploadColourTable(CurvedMprRenderer renderer)
        {
            SharpDX.Color4[] colours = new SharpDX.Color4[ColourTable.Count];
            int index = 0;
            foreach (Color colour in ColourTable)
                colours[index++] = DrawingExtensions.ToColor4(colour);
            // The render context is disposed right after the bind, so it only lives for this one
            // upload.
            using (RenderContexts context = renderer.CreateRenderContext())
                renderer.BindSequenceTexture1D(colours, 8, Format.R32G32B32A32_Float,
                    ((DeviceContext)context.Context3D).PixelShader);
        }

        /// <summary>
        /// Reads orientation, position and spacing for the frame by a sequence keyword plus an
        /// attribute keyword, and fills a SliceGeometry only when all three are present with
        /// values.
        /// </summary>
        internal virtual SliceGeometry CalculatePosInfo(Size sz, int Frame1)
        {
            DicomAttribute orientation = DataSet.FindAttribute(Keyword.PlaneOrientationSequence,
Keyword.ImageOrientationPatient, Frame1);
            DicomAttribute position = DataSet.FindAttribute(Keyword.PlanePositionSequence, Keyword.ImagePositionPatient, Frame1);
            DicomAttribute spacing = DataSet.FindAttribute(Keyword.PixelMeasuresSequence, Keyword.PixelSpacing, Frame1);
            SliceGeometry info = new SliceGeometry();
            if (orientation.ExistsWithValue && position.ExistsWithValue && spacing.ExistsWithValue)
            {
                // Depth comes from the second spacing value and Thickness from the first, each
                // passed through BufferAllocator.g.
                info.Depth = BufferAllocator.g(spacing.GetValueAt(2));
                info.Thickness = BufferAllocator.g(spacing.GetValueAt(1));
                // Row direction is read from orientation starting at position 1, column direction
                // starting at position 4, and the origin from position starting at position 1.
                info.RowDirection = orientation.GetVector3D(1);
                info.ColumnDirection = orientation.GetVector3D(4);
                info.Origin = (Point3D)position.GetVector3D(1);
                // Scaled by the image's Size property, not by the sz argument; for example Depth
                // 0.5 with width 512 gives 256.
                info.PixelSpacing = new SizeF((float)info.Depth * Size.Width, (float)info.Thickness * Size.Height);
                // IsFlipped true marks the geometry as known; ImagePlane returns null whenever it
                // is false.
                info.IsFlipped = true;
            }
            else
            {
                // When any attribute is missing, a zeroed geometry is returned rather than null,
                // so callers test IsFlipped instead of checking for null.
                info.IsFlipped = false;
                info.ColumnDirection = info.RowDirection = new Vector3D();
                info.Origin = new Point3D();
                info.Thickness = info.Depth = 0;
            }
            return info;
        }

        /// <summary>
        /// Get the raw contents of this frame without decompression
        /// </summary>
        /// <param name="Frame">Frame index (not necessarily the current frame)</param>
        /// <param name="cache">whether to cache pixeldata</param>
        /// <returns>Raw pixel contents</returns>
        public byte[] GetRawFrame(int Frame, bool cache)
        {
            // The `as` cast yields null when the pixel source returns something other than a byte
            // array.
            return DataSet.Pixels.d(Frame, DataSet, null, cache).v() as byte[];
        }

        /// <summary>
        /// Gets the plane of the given frame, or null if its geometry is not known
        /// </summary>
        public virtual Plane3D? ImagePlane(int Frame1)
        {
            // Size.Empty is used as the cache key, so a later call with a real size for the same
            // frame recomputes.
            SliceGeometry info = GetPositionInfo(Size.Empty, Frame1);
            if (!info.IsFlipped)
                return null;
            // Plane distance is normal·origin; for normal (0,0,1) and origin (10,20,5) the
            // distance is 5, so the plane is z = 5.
            double distance = Vector3D.DotProduct(info.NormalDirection(), (Vector3D)info.Origin);
            return new Plane3D(info.NormalDirection(), distance);
        }

        /// <summary>
        /// Gets ExplicitModalityLUT
        /// </summary>
        public LookupTable ExplicitModalityLUT
        {
            get { return explicitModalityLut; }
            set
            {
                explicitModalityLut = value;
                // Each assignment, even null or the same table, calls ClearLookupTableCaches.
                ClearLookupTableCaches();
            }
        }

        /// <summary>
        /// Gets ExplicitVOILUT
        /// </summary>
        public LookupTable ExplicitVOILUT
        {
            get { return explicitVoiLut; }
            set
            {
                explicitVoiLut = value;
                ClearLookupTableCaches();
            }
        }

        /// <summary>
        /// Gets ExplicitPresentationLUT
        /// </summary>
        public LookupTable ExplicitPresentationLUT
        {
            get { return explicitPresentationLut; }
            set
            {
                explicitPresentationLut = value;
                ClearLookupTableCaches();
            }
        }

        /// <summary>
        /// Gets the download status
        /// </summary>
        public ProgressiveStatus DownloadStatus(Rectangle Area, float Zoom, int Frame)
        {
            // Passes Area and the image Size through BufferAllocator.a, then uses the RectangleF
            // overload.
            return DownloadStatus(BufferAllocator.a(Area, Size), Zoom, Frame);
        }

        /// <summary>
        /// Gets the download status
        /// </summary>
        public ProgressiveStatus DownloadStatus(RectangleF Area, float Zoom, int Frame)
        {
            IDecompressor decompressor = DataSet.GetDecompressor(DataSet.OriginalTS, Frame, true);
            // With no decompressor for the original transfer syntax there is nothing progressive
            // to wait for, so the whole image counts as available.
            if (decompressor == null)
                return ProgressiveStatus.WholeImage;
            // Asks with a Synchronous request type across all of the data set's planes.
            return decompressor.DownloadStatus(new PixelRequest(Area, Zoom, RequestType.Synchronous, Frame, DataSet.Planes));
        }

        public void ExplicitJpipRequest(Rectangle Area, float Zoom, int Frame, int Priority)
        {
            // Converts the integer rectangle in the same way as DownloadStatus before queuing.
            ExplicitJpipRequest(BufferAllocator.a(Area, Size), Zoom, Frame, Priority);
        }

        public void ExplicitJpipRequest(RectangleF Area, float Zoom, int Frame, int Priority)
        {
            IDecompressor decompressor = DataSet.GetDecompressor(DataSet.OriginalTS, Frame, true);
            // The `is` test is also false for a null decompressor, so images that are not JPIP
            // always throw here.
            if (!(decompressor is JpipDecompressor))
                throw new DicomException(543);
            ((JpipDecompressor)decompressor).i6("ExplicitRequest received z=" + Zoom);
            // Background request type, unlike the Synchronous one DownloadStatus uses, and it
            // carries the caller's priority into the queued job.
            PixelRequest request = new PixelRequest(Area, Zoom, RequestType.Background, Frame, DataSet.Planes);
            PixelRequestQueue.a(new ExplicitRequestJob(this, request, Priority, true, false));
        }

        /// <summary>
        /// Gets or sets the initial size of JPIP requests
        /// </summary>
        public static int JpipInitialSize
        {
            get => defaultCacheLimit;
            set => defaultCacheLimit = value;
        }

        /// <summary>
        /// Gets or sets the JPIP request size of the data set
        /// </summary>
        public int JpipRequestSize
        {
            get
            {
                // Instance value kept on the data set, separate from the static JpipInitialSize.
                return DataSet.DefaultBufferSize;
            }
            set
            {
                DataSet.DefaultBufferSize = value;
            }
        }

        /// <summary>
        /// Removes, disposes and detaches every viewer control whose viewer's Images contains this
        /// image (matchDisplayed true) or does not contain it (false).
        /// </summary>
        internal void DetachViewers(bool matchDisplayed)
        {
            while (true)
            {
                bool removed = false;
                foreach (KeyValuePair<DicomViewer, Control> entry in viewerControls)
                {
                    // Entries whose display state differs from matchDisplayed are kept.
                    if (matchDisplayed != entry.Key.Images.Contains(this)) continue;
                    // Removing from the dictionary invalidates the enumerator, so the loop breaks
                    // after one removal and starts a new foreach.
                    viewerControls.Remove(entry.Key);
                    entry.Key.Controls.Remove(entry.Value);
                    entry.Value.Dispose();
                    removed = true;
                    break;
                }

                // A full pass with no removal means no matching entries remain, which ends the
                // outer loop.
                if (!removed)
                    break;
            }
        }

        /// <summary>
        /// Returns the existing control for the viewer, or creates one when create is true; the
        /// whole lookup and insert runs under a lock on viewerControls so two callers cannot add
        /// the same viewer.
        /// </summary>
        internal Control GetViewerControl(DicomViewer viewer, bool create)
        {
            lock (viewerControls)
            {
                if (viewerControls.ContainsKey(viewer))
                    return viewerControls[viewer];
                if (!create)
                    return null;
                // The viewer's own factory is tried first; the built-in PDF and CDA viewers are
                // only a fallback.
                Control control = viewer.c(this);
                if (control == null)
                {
                    if (SOPClass == DicomUIDs.SOPClasses.EncapsulatedPDF)
                        control = CreateDocumentViewer(viewer);
                    else if (SOPClass == DicomUIDs.SOPClasses.EncapsulatedCDA)
                        control = CreateCdaViewer(viewer);
                }
                // Other SOP classes give null and nothing is stored, so a later call tries to
                // create the control again.
                if (control != null)
                {
                    viewerControls.Add(viewer, control);
                    // Added to the viewer's Controls only when absent, so a control the factory
                    // already attached is not added twice.
                    if (!viewer.Controls.Contains(control))
                        viewer.Controls.Add(control);
                }
                return control;
            }
        }

        /// <summary>
        /// Gets or sets the display mode
        /// </summary>
        public DisplayMode DisplayMode
        {
            get { return displayFormat; }
            set { displayFormat = value; }
        }

        /// <summary>
        /// Gets or sets the draw cache mode
        /// </summary>
        public WelroVo.Enums.DrawCacheMode DrawCacheMode
        {
            get { return drawCacheMode; }
            set { drawCacheMode = value; }
        }

        /// <summary>
        /// Gets or sets the VOILUT function.
        /// </summary>
        public VoiLUTFunction VOILUTFunction
        {
            get => voiLutFunction;
            set => voiLutFunction = value;
        }

        /// <summary>
        /// Gets or sets whether cine runs in real time
        /// </summary>
        public bool RealTimeCine
        {
            get { return realTimeCine; }
            set { realTimeCine = value; }
        }

        /// <summary>
        /// Gets or sets the default for real time cine, kept in the registry
        /// </summary>
        public static bool DefaultRealTimeCine
        {
            // Any stored value above zero reads as true.
            get => DicomGlobal.GetRegWord("RealTimeCine", 0) > 0;
            // Stores 1 for true and 0 for false.
            set => DicomGlobal.SetRegWord("RealTimeCine", value ? 1 : 0);
        }

        /// <summary>
        /// Gets or sets the rotation behaviour
        /// </summary>
        public WelroVo.Enums.RotationBehaviour RotationBehaviour
        {
            get
            {
                return rotationBehaviour;
            }
            set
            {
                rotationBehaviour = value;
            }
        }

        /// <summary>
        /// Image extra data. Used by UI for application specific purposes.
        /// </summary>
        public object Tag
        {
            get { return tag; }
            set { tag = value; }
        }

        public bool ShowShutter
        {
            get
            {
                return labelsEnabled;
            }

            set
            {
                labelsEnabled = value;
            }
        }
    }
}
