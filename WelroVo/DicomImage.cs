using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Internal;
using SharpDX.DXGI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

#pragma warning disable 1591

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        private readonly bool isCacheEnabled;

        /// <summary>
        /// Control which presentation state features are used when rendering this image. By default, all features are used.
        /// </summary>
        public PresentationStateFeatures PresentationStateFeaturesUsed
        {
            get
            {
                return this.presentationFeatures;
            }

            set
            {
                this.presentationFeatures = value;
                // Re-renders immediately so the new feature selection takes effect without a
                // separate refresh.
                this.Update();
            }
        }

        private static int instanceCount;
        private ImageGeometry cachedPosInfo;
        private Size cachedSize;
        private LookupTable modalityLut2;
        private LookupTable voiLut2;
        private LookupTable presentationLut2;

        private static int DefaultCacheSize;

        private DrawCacheMode drawCacheMode;

        private WelroVo.Enums.VoiLUTFunction voiLutFunction;
        private PresentationLutState pixelSource;
        internal DicomMaskRange[] maskRangeList;

        private WelroVo.Enums.RotationBehaviour rotationBehaviour;
        private object lockObject;
        internal const float defaultOffset = 0;
        internal const int defaultDepth = 5;
        private bool cineSmoothing;

        private DicomDataSet dataSet;
        private DicomDataSet presentationStateSet;

        internal IList<System.Drawing.Color> colourTable;

        private float zoomLevel;
        private FilterMode filterMode;
        private FilterMode filterMode2;
        private int frameIndex;
        private PointF panOffset;
        private FlipState flipState;
        private RotateState rotateState;
        private bool areaDirty;
        private bool hasExplicitLevel;
        private CineMode cineMode;
        private bool cineReversing;
        private DateTime cineStartTime;
        private bool cacheEnabled;
        private DrawCallback cacheStore;
        private Delegates.PositionChangedHandler positionChangedCallback;
        private Delegates.CustomFormatLabelTextDelegate customFormatLabelTextHandler;
        private Matrix transform;
        private Delegates.CustomSmoothingFunctionDelegate customSmoothingFunction;

        private Delegates.UserSmoothingHandler smoothingHandler;

        private Size imageSize;
        private static short ColourDefaults;
        private static short DefaultFrameStep;
        private static short ColorConverter;
        private float levelShiftValue;
        private float offsetY;

        internal static readonly string[] OrientationWords;
        private static readonly byte[] BitMasks;
        private bool disposed;

        private int[] frameIndices;
        private int currentIndex;

        private IEnumerable<float> axisValues;

        private List<float> floatValues;
        private float downSampleFactor;

        // A BitmapImage, held as object so that DicomImage also loads where WPF is missing (Mono).
        private object previewImage;
        internal SharpDX.Direct3D11.PixelShader externalShader;

        private WelroVo.Delegates.CustomPETWindowingFunctionDelegate customWindowingFunction;

        // An ImageGeometry object represents a frame's position and orientation
        internal ImageGeometry GetPosInfo(Size size, int frame)
        {
            // Single-entry cache: only the last size and frame are kept, so alternating between
            // two frames recalculates the geometry on every call.
            if (this.cachedPosInfo == null || this.cachedSize != size || this.cachedFrame != frame) // cache attributes -speed
            {
                this.cachedPosInfo = this.CalculatePosInfo(size, frame);
                this.cachedSize = size;
                this.cachedFrame = frame;
            }

            return this.cachedPosInfo;
        }

        internal void UploadColourTable(CurvedMprRenderer renderer)
        {
            // Each colour is converted to a float Color4 so the uploaded data matches the
            // R32G32B32A32_Float format given below.
            var ValueForLamda = this.ColourTable;
            var rgb = new SharpDX.Color4[ValueForLamda.Count];

            var idx = 0;
            foreach (var item in ValueForLamda)
            {
                rgb[idx++] = GraphicsExtensions.ToColor4(item);
            }

            // The device context is taken inside a using block so it is released even if the
            // upload throws.
            using (var devicecontext = renderer.State)
            {
                renderer.UploadLookupTable(rgb, 8, Format.R32G32B32A32_Float, devicecontext.d3dContext.PixelShader);
            }
        }

        internal virtual ImageGeometry CalculatePosInfo(Size sz, int Frame1)
        {
            // Each attribute is looked up per frame, through the functional group sequence named
            // first and then the plain attribute. All three must have values or the geometry is
            // disabled.
            var rr = this.DataSet.FindAttribute(WelroVo.Enums.Keyword.PlaneOrientationSequence, WelroVo.Enums.Keyword.ImageOrientationPatient, Frame1);
            var ppp = this.DataSet.FindAttribute(WelroVo.Enums.Keyword.PlanePositionSequence, WelroVo.Enums.Keyword.ImagePositionPatient, Frame1);
            var a1 = this.DataSet.FindAttribute(WelroVo.Enums.Keyword.PixelMeasuresSequence, WelroVo.Enums.Keyword.PixelSpacing, Frame1);
            var rv = new ImageGeometry();
            if (rr.ExistsWithValue && ppp.ExistsWithValue && a1.ExistsWithValue)
            {
                // Pixel Spacing holds the row spacing first and the column spacing second. Scale
                // takes the second value (horizontal mm per pixel) and Offset takes the first
                // (vertical mm per pixel).
                rv.Scale = DicomHelpers.ParseDoubleInvariant((a1.GetValueAt(2))); // pixel spacing - column
                rv.Offset = DicomHelpers.ParseDoubleInvariant((a1.GetValueAt(1)));
                rv.FirstVector = rr.ReadVector3D(1); // row
                rv.SecondVector = rr.ReadVector3D(4); // column
                rv.Origin = (Point3D)(ppp.ReadVector3D(1)); // first image position
                // For example, spacing "0.7\0.5" on a 512 x 400 image gives 0.5 * 512 = 256 mm
                // wide and 0.7 * 400 = 280 mm high.
                rv.Dimensions = new System.Drawing.SizeF((float)rv.Scale * Size.Width, (float)rv.Offset * Size.Height);
                rv.IsEnabled = true;
            }
            else
            {
                // A disabled geometry has zero vectors, origin and spacing, so callers must check
                // IsEnabled before using any of them.
                rv.IsEnabled = false;
                rv.SecondVector = rv.FirstVector = new Vector3D();
                rv.Origin = new Point3D();
                rv.Offset = rv.Scale = 0;
            }

            return rv;
        }

        /// <summary>
        /// Return image frame as DICOM bytes
        /// </summary>
        /// <param name="Frame">Frame number</param>
        /// <param name="cache">Cache decompressed bytes in this instance of the DicomDataSet</param>
        /// <returns></returns>
        public byte[] GetRawFrame(int Frame, bool cache)
        {
            return this.DataSet.GetRawFrame(Frame, cache);
        }
        
        /// <summary>
        /// Return image as uncompressed bytes with colour encoded as RGB
        ///
        /// We try to present the colour in RGB format, rather than the original format (i.e. YBR)
        /// You should check the PI to see if the colour is in YBR format already
        /// </summary>
        /// <param name="Frame">Frame number</param>
        /// <param name="cache">Cache decompressed bytes with DicomDataSet</param>
        /// <returns></returns>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public byte[] GetRawFrameAsRGB(int Frame, bool cache)
        {
            var f = GetRawFrame(Frame, cache);
            if (f == null)
                return null;
            var pi = DataSet.UncompressedPI;
            var sz = DataSet.Size;
            // Counts pixels, not bytes. The YBR and palette branches multiply by 3 for the RGB
            // output.
            var bytesPerFrame = sz.Width*sz.Height;
            // Only the uncompressed photometric interpretation is tested. Any value that is not
            // YBR_FULL* or PALETTE* is returned unchanged, like RGB.
            if (pi == "RGB")
                return f;
            if (pi.StartsWith("YBR_FULL"))
            {
                var bOut = new byte[bytesPerFrame*3];
                // The input is assumed to be interleaved, 8 bits per sample, three samples per
                // pixel.
                for (var n = 0; n < bytesPerFrame*3; n += 3)
                {
                    var y = (int)f[n + 0];
                    // Cb and Cr are stored offset by 128, so they are recentred on zero before
                    // conversion.
                    var cb = f[n + 1] - 128;
                    var cr = f[n + 2] - 128;

                    // For example, Y=100, Cb=128, Cr=200 gives cr=72, so r = round(100 + 100.944)
                    // = 201, g = round(100 - 51.42) = 49 and b = 100.
                    var r = (int)Math.Round(y + 1.402*cr);
                    var g = (int)Math.Round(y - 0.344136*cb - 0.714136*cr);
                    var b = (int)Math.Round(y + 1.772*cb);

                    // The conversion can produce values outside 0..255 for saturated colours, so
                    // each channel is clamped before it is narrowed to a byte.
                    r = r < 0 ? 0 : (r > 255 ? 255 : r);
                    g = g < 0 ? 0 : (g > 255 ? 255 : g);
                    b = b < 0 ? 0 : (b > 255 ? 255 : b);

                    bOut[n] = (byte)r;
                    bOut[n + 1] = (byte)g;
                    bOut[n + 2] = (byte)b;
                }
                return bOut;
            }
            if (!pi.StartsWith("PALETTE"))
                return f;
            Byte[] ro, go, bo;
            // Splits the palette into per-channel byte tables that are indexed directly by the
            // stored pixel value.
            SplitPaletteChannels(out ro, out go, out bo);
            var rgb = new byte[bytesPerFrame*3];
            // With 8 bits or fewer allocated, each pixel is one byte and is used directly as the
            // palette index.
            if (this.DataSet.BitsAllocated <= 8)
            {
                for (var n = 0; n < bytesPerFrame; n++)
                {
                    var v = f[n];
                    var o = n*3;
                    rgb[o] = ro[v];
                    rgb[o + 1] = go[v];
                    rgb[o + 2] = bo[v];
                }
                return rgb;
            }
            // Data wider than 16 bits is returned unconverted, still as palette indices.
            if (this.DataSet.BitsAllocated > 16)
                // 32 bit PR data - cannot support
                return f;
            for (var n = 0; n < bytesPerFrame; n++)
            {
                var m = n*2;
                // 16-bit indices are read little-endian from two bytes. The index can reach 65535,
                // so the channel tables must cover every value that occurs.
                var v = f[m] | (f[m + 1] << 8);
                var o = n*3;
                rgb[o] = ro[v];
                rgb[o + 1] = go[v];
                rgb[o + 2] = bo[v];
            }
            return rgb;
        }

        /// <summary>
        /// Advanced method returning an equation defining the imaging plane
        /// </summary>
        /// <param name="Frame1"></param>
        /// <returns></returns>
        public virtual System.Nullable<Plane3D> ImagePlane(int Frame1)
        {
            // Size.Empty is passed because only the vectors and origin are needed here, not
            // Dimensions.
            var v = this.GetPosInfo(Size.Empty, Frame1);
            if (v.IsEnabled == false)
                return null;
            // The normal is the cross product of the row and column vectors. Points p on the plane
            // satisfy normal · p = d, where d is taken from the first image position.
            double d = Vector3D.DotProduct(v.CrossProduct(), (Vector3D)(v.Origin));

            return new Plane3D(v.CrossProduct(), d);
        }

        /// <summary>
        /// Explicitly assign a ModalityLUT for this instance
        /// <remarks>
        /// ExplicitModalityLUT overrides the ModalityLUT property of the actual DicomDataset
        /// </remarks>
        /// </summary>
        public LookupTable ExplicitModalityLUT
        {
            get
            {
                return this.modalityLut2;
            }

            set
            {
                this.modalityLut2 = value;
                // Clears cached tables so the next render uses the new explicit table instead of a
                // stale one.
                this.ResetLookupTableCache();
            }
        }

        /// <summary>
        /// Explicitly assign a VoiLUT for this instance
        /// <remarks>
        /// ExplicitVOILUT overrides the VOILUT property of the actual DicomDataset
        /// </remarks>
        /// </summary>
        public LookupTable ExplicitVOILUT
        {
            get
            {
                return this.voiLut2;
            }

            set
            {
                this.voiLut2 = value;
                // Clears cached tables so the next render uses the new explicit table instead of a
                // stale one.
                this.ResetLookupTableCache();
            }
        }

        /// <summary>
        /// Explicitly assign a PresentationLUT for this instance
        /// <remarks>
        /// ExplicitPresentationLUT overrides the PresentationLUT property of the actual DicomDataset
        /// </remarks>
        /// </summary>
        public LookupTable ExplicitPresentationLUT
        {
            get
            {
                return this.presentationLut2;
            }

            set
            {
                this.presentationLut2 = value;
                // Clears cached tables so the next render uses the new explicit table instead of a
                // stale one.
                this.ResetLookupTableCache();
            }
        }

        /// <summary>
        /// Return current download status
        /// </summary>
        /// <param name="Area"></param>
        /// <param name="Zoom"></param>
        /// <param name="Frame"></param>
        /// <returns></returns>
        public WelroVo.Enums.ProgressiveStatus DownloadStatus(System.Drawing.Rectangle Area, float Zoom, int Frame)
        {
            // The integer rectangle is normalised against the image size and then handled by the
            // RectangleF overload.
            return this.DownloadStatus(DicomHelpers.NormalizeRectangle(Area, this.Size), Zoom, Frame);
        }

        /// <summary>
        /// Return current download status
        /// </summary>
        /// <param name="Area"></param>
        /// <param name="Zoom"></param>
        /// <param name="Frame"></param>
        /// <returns></returns>
        public WelroVo.Enums.ProgressiveStatus DownloadStatus(System.Drawing.RectangleF Area, float Zoom, int Frame)
        {
            // A null decompressor means the frame has no progressive source, so it is reported as
            // fully available.
            IDecompressor fd = this.DataSet.GetFrameDecompressor(this.DataSet.OriginalTS, Frame, true);
            if (fd == null)
                return WelroVo.Enums.ProgressiveStatus.WholeImage;
            // A Synchronous request is built only to query status. It is not registered with the
            // workers.
            return fd.DownloadStatus(new PixelRequest(Area, Zoom, WelroVo.Enums.RequestType.Synchronous,
Frame, this.DataSet.Planes));
        }

        /// <summary>
        /// Request that the background download engine should handle this request with the specified priority
        /// </summary>
        /// <param name="Area"></param>
        /// <param name="Zoom"></param>
        /// <param name="Frame"></param>
        /// <param name="Priority"></param>
        public void ExplicitJpipRequest(System.Drawing.Rectangle Area, float Zoom, int Frame, int Priority)
        {
            // The integer rectangle is normalised against the image size and then handled by the
            // RectangleF overload.
            this.ExplicitJpipRequest(DicomHelpers.NormalizeRectangle(Area, this.Size), Zoom, Frame, Priority);
        }

        /// <summary>
        /// Request that the background download engine should handle this request with the specified priority
        /// </summary>
        /// <param name="Area"></param>
        /// <param name="Zoom"></param>
        /// <param name="Frame"></param>
        /// <param name="Priority"></param>
        public void ExplicitJpipRequest(System.Drawing.RectangleF Area, float Zoom, int Frame, int Priority)
        {
            IDecompressor fd = this.DataSet.GetFrameDecompressor(this.DataSet.OriginalTS, Frame, true);
            // Only decompressors that implement IPixelDecoder can take background requests. Any
            // other kind throws.
            if (!(fd is IPixelDecoder))
                throw new DicomException(WelroVo.Exceptions.DicomExceptionCode.DataProviderDoesNotSupportJPIP);
            (fd as IPixelDecoder).SetTransferSyntax("ExplicitRequest received z=" + Zoom);
            var request = new PixelRequest(Area, Zoom, WelroVo.Enums.RequestType.Background, Frame, this.DataSet.Planes);
            // Queued as a Background request so the download engine handles it at the given
            // priority instead of blocking the caller.
            JpipWorkers.Register(new FrameRequest2(this, request, Priority, true, false));
        }

        /// <summary>
        /// Suggested initial amount to download (bytes)
        /// </summary>
        public static int JpipInitialSize
        {
            get
            {
                // Static, so this value is shared by every DicomImage in the process.
                return DefaultCacheSize;
            }

            set
            {
                DefaultCacheSize = value;
            }
        }

        /// <summary>
        /// Suggested amount to retrieve for each subsequent request
        /// </summary>
        public int JpipRequestSize
        {
            get
            {
                // Stored on the data set, so images sharing one data set share this value.
                return this.DataSet.bufferSize;
            }

            set
            {
                this.DataSet.bufferSize = value;
            }
        }
    }
}
