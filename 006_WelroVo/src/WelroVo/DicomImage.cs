/*
 * Holds the display state of one DICOM image and turns its data set into patient-space geometry, a
 * GPU colour table, viewer controls and progressive-download requests. Geometry is computed from
 * per-frame attributes and cached by size and frame, and ImagePlane builds on that cache. Setting
 * any explicit LUT calls InvalidateLookupTables, and setting the presentation-state features calls
 * Update. Progressive status and JPIP requests go through the data set's decompressor for its
 * original transfer syntax, and explicit requests are queued on a worker pool. Viewer controls are
 * kept per viewer in a map, created on demand and pruned by RefreshViewers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using WelroVo.Delegates;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Internal;
using Color4 = SharpDX.Color4;
using DeviceContext = SharpDX.Direct3D11.DeviceContext;
using PixelShader = SharpDX.Direct3D11.PixelShader;
using Format = SharpDX.DXGI.Format;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        private readonly bool isReadOnly;
        private static int instanceCounter;
        private int instanceId;
        /// <summary>
        /// Last result of CalculatePosInfo, reused by ResolvePositionInfo while the requested size
        /// and frame match cachedSize and lastFrameIndex.
        /// </summary>
        private ImageGeometry positionInfo;
        private Size cachedSize;
        private LookupTable modalityLut2;
        private LookupTable voiLut;
        private LookupTable presentationLut2;
        /// <summary>
        /// Static, so one value is shared by every instance; it is read and written only through
        /// JpipInitialSize.
        /// </summary>
        private static int CacheLimit;
        private DrawCacheMode cacheModeSetting;
        private VoiLUTFunction voiFunctionSetting;
        private LutState cache;
        internal DicomMaskRange[] maskRangeArray;
        private RotationBehaviour rotationSetting;
        private object tagValue;
        internal const float defaultOffset = 0f;
        internal const int defaultRetryCount = 5;
        private bool cineSmoothingEnabled;
        private DicomDataSet baseDataSet;
        private DicomDataSet overlayDataSet;
        internal IList<Color> colourTable;
        private float zoomFactor;
        private FilterMode magnificationFilter;
        private FilterMode filterMode;
        private int extraFlags;
        private PointF panOffset;
        private FlipState flipState;
        private RotateState rotateState;
        private bool hasLevelOverride;
        private bool defaultsApplied;
        private static float[] lookupTable;
        private CineMode cineMode;
        private bool cineEnabled;
        private DateTime cineStartTime;
        private bool invertFlag;
        private CineTimerHandle ColourConverter;
        private PositionChangedHandler positionChangedHandler;
        private Matrix transformMatrix;
        private UserSmoothingHandler smoothingHandler;
        private static CacheTypes defaultCacheMode;
        private static short defaultOffsetX;
        private static short defaultModalityLut;
        private static short defaultOffsetZ;
        private float levelShift;
        private float angle;
        internal static string[] ModalityCodes;
        private static readonly byte[] BitMasks;
        private bool disposed;
        private int[] cineFrames;
        private int cineIndex;
        private IEnumerable<float> frameIntervals;
        private float cineElapsed;
        private BitmapImage bitmapCache;
        internal PixelShader pixelShader;

        public PresentationStateFeatures PresentationStateFeaturesUsed
        {
            get
            {
                return this.presentationFeatures;
            }
            set
            {
                // Update runs on every set, even when the value is unchanged.
                this.presentationFeatures = value;
                this.Update();
            }
        }

        internal ImageGeometry ResolvePositionInfo(Size size, int frame)
        {
            // Recompute when the size differs, nothing is cached yet, or another frame is asked
            // for; otherwise the same geometry object is returned again. For example, two calls
            // for frame 3 at the same size compute once, and a following call for frame 4
            // recomputes and replaces the cache.
            if (cachedSize != size || positionInfo == null || frame != lastFrameIndex)
            {
                positionInfo = CalculatePosInfo(size, frame);
                // The key is stored together with the value so the next comparison matches what
                // was actually computed.
                cachedSize = size;
                lastFrameIndex = frame;
            }
            return this.positionInfo;
        }

        internal void RenderColourTable(ImageRenderer renderer)
        {
            // One Color4 per entry, in the enumeration order of ColourTable, so texture index i
            // holds table entry i.
            Color4[] array = new Color4[ColourTable.Count];
            int num = 0;
            foreach (Color current in ColourTable)
            {
                array[num++] = GraphicsExtensions.ToColor4(current);
            }

            // The render context is disposed right after binding, and the texture is bound to the
            // pixel shader of the context obtained here.
            using (RenderContext context = renderer.Owner())
            {
                renderer.BindTexture1DFromSequence(array, 8, Format.R32G32B32A32_Float, ((DeviceContext)context.d3dContext).PixelShader);
            }
        }

        internal virtual ImageGeometry CalculatePosInfo(Size sz, int Frame1)
        {
            // Orientation, position and spacing are each fetched for the requested frame; geometry
            // is filled in only when all three have values.
            DicomAttribute orientation = DataSet.FindAttribute(Keyword.PlaneOrientationSequence, Keyword.ImageOrientationPatient, Frame1);
            DicomAttribute position = DataSet.FindAttribute(Keyword.PlanePositionSequence, Keyword.ImagePositionPatient, Frame1);
            DicomAttribute spacing = DataSet.FindAttribute(Keyword.PixelMeasuresSequence, Keyword.PixelSpacing, Frame1);
            ImageGeometry posInfo = new ImageGeometry();

            // If any of the three is missing, the image is marked not visible and every vector,
            // point and length is zeroed, which ImagePlane treats as having no plane.
            if (orientation.ExistsWithValue && position.ExistsWithValue && spacing.ExistsWithValue)
            {
                posInfo.Spacing2 = ImageUtilities.ParseDouble(spacing.GetValueAt(2));
                posInfo.Thickness = ImageUtilities.ParseDouble(spacing.GetValueAt(1));
                // Axis and Direction are read from the orientation attribute at positions 1 and 4.
                posInfo.Axis = orientation.GetVector3D(1);
                posInfo.Direction = orientation.GetVector3D(4);
                posInfo.Origin = (Point3D)position.GetVector3D(1);
                // The extent multiplies Spacing2 by the width and Thickness by the height of the
                // image's Size property; for example, 0.5 and 0.8 on a 512 by 256 image give 256
                // by 204.8.
                posInfo.Size3 = new SizeF((float)posInfo.Spacing2 * Size.Width, (float)posInfo.Thickness * Size.Height);
                posInfo.IsVisible = true;
            }
            else
            {
                posInfo.IsVisible = false;
                posInfo.Direction = posInfo.Axis = default(Vector3D);
                posInfo.Origin = default(Point3D);
                posInfo.Thickness = posInfo.Spacing2 = 0d;
            }
            return posInfo;
        }

        public byte[] GetRawFrame(int Frame, bool cache)
        {
            // The as cast yields null when the frame's raw array is not a byte array.
            return DataSet.Pixels.GetFrameData(Frame, DataSet, null, cache).RawArray() as byte[];
        }

        public virtual Plane3D? ImagePlane(int Frame1)
        {
            // Size.Empty is the size key, so repeated plane queries for one frame reuse the cache,
            // but a call after one made with a real size recomputes.
            ImageGeometry posInfo = ResolvePositionInfo(Size.Empty, Frame1);
            if (!posInfo.IsVisible)
            {
                return null;
            }

            // The plane distance is the normal dotted with the origin, so the plane passes through
            // the origin point; a normal of (0,0,1) and an origin of (10,20,30) give a distance of
            // 30.
            double num = Vector3D.DotProduct(posInfo.ComputeNormal(), (Vector3D)posInfo.Origin);
            return new Plane3D(posInfo.ComputeNormal(), num);
        }

        public LookupTable ExplicitModalityLUT
        {
            get
            {
                return this.modalityLut2;
            }
            set
            {
                this.modalityLut2 = value;
                // InvalidateLookupTables runs on every set, including a set to null; the same
                // holds for the VOI and presentation LUT setters.
                this.InvalidateLookupTables();
            }
        }

        public LookupTable ExplicitVOILUT
        {
            get
            {
                return this.voiLut;
            }
            set
            {
                this.voiLut = value;
                this.InvalidateLookupTables();
            }
        }

        public LookupTable ExplicitPresentationLUT
        {
            get
            {
                return this.presentationLut2;
            }
            set
            {
                this.presentationLut2 = value;
                this.InvalidateLookupTables();
            }
        }

        public ProgressiveStatus DownloadStatus(Rectangle Area, float Zoom, int Frame)
        {
            // The pixel rectangle is converted to one relative to Size and then handled by the
            // RectangleF overload.
            return this.DownloadStatus(ImageUtilities.ToRelativeRectangle(Area, this.Size), Zoom, Frame);
        }

        public ProgressiveStatus DownloadStatus(RectangleF Area, float Zoom, int Frame)
        {
            IDecompressor decompressor = this.DataSet.GetDecompressor(this.DataSet.OriginalTS, Frame, true);
            // With no decompressor for the original transfer syntax, the image is reported as
            // WholeImage.
            if (decompressor == null)
            {
                return ProgressiveStatus.WholeImage;
            }
            // Status is asked for synchronously, for the given area, zoom and frame and the data
            // set's planes.
            return decompressor.DownloadStatus(new PixelRequest(Area, Zoom, RequestType.Synchronous, Frame, this.DataSet.Planes));
        }

        public void ExplicitJpipRequest(Rectangle Area, float Zoom, int Frame, int Priority)
        {
            this.ExplicitJpipRequest(ImageUtilities.ToRelativeRectangle(Area, this.Size), Zoom, Frame, Priority);
        }

        public void ExplicitJpipRequest(RectangleF Area, float Zoom, int Frame, int Priority)
        {
            PixelRequest pixelRequest;
            IDecompressor decompressor = this.DataSet.GetDecompressor(this.DataSet.OriginalTS, Frame, true);
            // Only decompressors that are IDecodeSession can take explicit requests; any other,
            // including null, raises DicomException.
            if (!(decompressor is IDecodeSession))
            {
                throw new DicomException(543);
            }
            (decompressor as IDecodeSession).SetSyntax("ExplicitRequest received z=" + Zoom);
            // The request is built as Background and queued with the caller's priority, so this
            // method returns without waiting for the pixels.
            pixelRequest = new PixelRequest(Area, Zoom, RequestType.Background, Frame, this.DataSet.Planes);
            JpipWorkerPool.EnqueueItem(new PixelFrameSource(this, pixelRequest, Priority, true, false));
        }

        public static int JpipInitialSize
        {
            get
            {
                return CacheLimit;
            }
            set
            {
                CacheLimit = value;
            }
        }

        public int JpipRequestSize
        {
            get
            {
                // Stored on the data set itself, so the value is shared with anything else that
                // reads that data set's chunkSize.
                return this.DataSet.chunkSize;
            }
            set
            {
                this.DataSet.chunkSize = value;
            }
        }

        public DisplayMode DisplayMode
        {
            get
            {
                return this.displayMode;
            }
            set
            {
                this.displayMode = value;
            }
        }

        public DrawCacheMode DrawCacheMode
        {
            get
            {
                return this.cacheModeSetting;
            }
            set
            {
                this.cacheModeSetting = value;
            }
        }

        public VoiLUTFunction VOILUTFunction
        {
            get
            {
                return this.voiFunctionSetting;
            }
            set
            {
                this.voiFunctionSetting = value;
            }
        }

        public bool RealTimeCine
        {
            get
            {
                return this.realTimeCineEnabled;
            }
            set
            {
                this.realTimeCineEnabled = value;
            }
        }

        public static bool DefaultRealTimeCine
        {
            get
            {
                // Stored as a registry word written as 1 or 0; any positive value reads as true,
                // and the fallback of 0 reads as false.
                return DicomGlobal.GetRegWord("RealTimeCine", 0) > 0;
            }
            set
            {
                DicomGlobal.SetRegWord("RealTimeCine", value ? 1 : 0);
            }
        }

        public RotationBehaviour RotationBehaviour
        {
            get
            {
                return this.rotationSetting;
            }
            set
            {
                this.rotationSetting = value;
            }
        }

        public object Tag
        {
            get
            {
                return this.tagValue;
            }
            set
            {
                this.tagValue = value;
            }
        }

        public bool ShowShutter
        {
            get
            {
                return this.showShutterFlag;
            }
            set
            {
                this.showShutterFlag = value;
            }
        }

        internal void RefreshViewers(bool whenShown)
        {
            // After each removal the scan restarts, because removing from viewerControls during
            // the foreach would invalidate the enumerator; the loop ends after a full pass removes
            // nothing.
            bool removed = true;
            while (removed)
            {
                removed = false;
                foreach (KeyValuePair<DicomViewer, Control> keyValuePair in this.viewerControls)
                {
                    // When whenShown is true, entries whose viewer shows this image are removed,
                    // and when it is false, entries whose viewer does not show it; each control is
                    // detached from its viewer and disposed.
                    if (whenShown == keyValuePair.Key.Images.Contains(this))
                    {
                        this.viewerControls.Remove(keyValuePair.Key);
                        keyValuePair.Key.Controls.Remove(keyValuePair.Value);
                        keyValuePair.Value.Dispose();
                        removed = true;
                        break;
                    }
                }
            }
        }

        internal Control GetOrCreateViewerControl(DicomViewer control, bool pane)
        {
            // Lookup and insertion happen under one lock, so concurrent callers for the same
            // viewer see a single control.
            lock (this.viewerControls)
            {
                if (this.viewerControls.ContainsKey(control))
                {
                    return this.viewerControls[control];
                }
                // Without pane, only an existing control is returned and none is created.
                if (!pane)
                {
                    return null;
                }

                Control result = control.CreatePane(this);
                // When the viewer creates no pane, encapsulated PDF and CDA documents get a
                // document control, and any other SOP class yields null.
                if (result == null)
                {
                    if (this.SOPClass == DicomUIDs.SOPClasses.EncapsulatedPDF)
                    {
                        result = this.CreateDocumentControl(control);
                    }
                    else if (this.SOPClass == DicomUIDs.SOPClasses.EncapsulatedCDA)
                    {
                        result = this.CreateDocumentViewer(control);
                    }
                }

                // Only non-null results are cached, so a failed creation is tried again on the
                // next call; the control is added to the viewer only if it is not already there.
                if (result != null)
                {
                    this.viewerControls.Add(control, result);
                    if (!control.Controls.Contains(result))
                    {
                        control.Controls.Add(result);
                    }
                }
                return result;
            }
        }

        private Control CreateDocumentControl(DicomViewer viewer)
        {
            // The bytes of the encapsulated document attribute are handed to the PDF loader
            // together with the viewer.
            return PdfViewerLoader.LoadPdfViewer(viewer, this[Keyword.EncapsulatedDocument].ByteArrayData);
        }
    }
}
