/*
 * Keeps per-image display state for DicomImage and links it to the pixel data, the plane geometry
 * and progressive JPIP download. Geometry comes from the data set's orientation, position and
 * spacing attributes through CalculatePosInfo. GetPositionInfo caches the resulting mapping by
 * size and frame, and ImagePlane turns it into a 3D plane. Setting an explicit LUT clears the
 * cached lookup tables, and setting the presentation features calls Update, so later rendering
 * sees the change. Download status and explicit requests go to the data set's decompressor for the
 * frame; explicit requests are queued on JpipScheduler.
 */
using WelroVo.DicomCodecs;
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using WelroVo.Internal;
using System.Drawing;
using Matrix = System.Drawing.Drawing2D.Matrix;

using Color4 = SharpDX.Color4;
using DeviceContext = SharpDX.Direct3D11.DeviceContext;
using PixelShader = SharpDX.Direct3D11.PixelShader;
using Format = SharpDX.DXGI.Format;
using WelroVo.Delegates;
using WelroVo.Enums;

namespace WelroVo
{
	public partial class DicomImage : IDisposable
	{        
		private readonly bool isInitialized;

		private static int defaultCacheCount;

		private int instanceId;

		/// <summary>
		/// Cached result of CalculatePosInfo. It stays valid only while cachedSize and cachedFrame
		/// match the arguments given to GetPositionInfo.
		/// </summary>
		private DicomImage.ImagePlaneMapping positionInfo;

		private Size cachedSize;

		private LookupTable explicitModalityLut;

		private LookupTable explicitVoiLut;

		private LookupTable explicitPresentationLut;

		private static int defaultCacheSize;

		private DrawCacheMode drawCache;

		private VoiLUTFunction voiLutFunction;

		private DisplayState lutCache;

		internal DicomMaskRange[] maskRanges;

		private RotationBehaviour rotationMode;

		private object tagValue;

		internal const float BaseOffset = 0f;

		internal const int PrefetchDepth = 5;

		private bool cineSmoothingEnabled;

		private DicomDataSet sourceDataSet;

		private DicomDataSet originalDataSet;

		internal IList<Color> colourTableCache;

		private float downSampleRatio;

		private FilterMode filterMode;

		private FilterMode filterMode2;

		private int filterLength;

		private PointF panOffset;

		private FlipState flipState;

		private RotateState rotateState;

		private bool isDirty;

		private bool hideAnnotations;

		private static float[] lookupTable;

		private CineMode cineMode;

		private bool cineReversing;

		private DateTime cineStartTime;

		private bool hasUserSmoothing;

		private DicomImage.CineClock ColorConverter;

		private PositionChangedHandler positionChanged;

		private Matrix transformMatrix;

		private UserSmoothingHandler userSmoothing;

		private static CacheTypes cacheModeValue;

		private static short defaultFilter;

		private static short defaultModalityLutValue;

		private static short defaultPresentationLutValue;

		private float levelShiftValue;

		private float angle;

		internal static string[] KnownCodes;

		private static readonly byte[] emptyBytes;

		private bool hasPendingRequest;

		private int[] cineFrames;

		private int cineIndex;

		private IEnumerable<float> cineFrameRates;

		private float baseScale;

		private BitmapImage Logger;

		internal PixelShader externalShader;

		public PresentationStateFeatures PresentationStateFeaturesUsed
		{
			get
			{
				return this.presentationFeatures;
			}
			set
			{
				this.presentationFeatures = value;
				// Update runs after the field is stored, so it sees the new feature set.
				this.Update();
			}
		}

		internal DicomImage.ImagePlaneMapping GetPositionInfo(Size size, int frame)
		{
			// The mapping is rebuilt when the size or frame differs from the cached key, or when
			// nothing is cached yet. ImagePlane passes Size.Empty, so alternating it with calls
			// that pass a real size forces a recalculation each time.
			if (this.cachedSize != size || this.positionInfo == null || frame != this.cachedFrame)
			{
				this.positionInfo = this.CalculatePosInfo(size, frame);
				this.cachedSize = size;
				this.cachedFrame = frame;
			}
			return this.positionInfo;
		}

		internal void UploadColourTable(DicomPixelRenderer renderer)
		{
			// The array has one Color4 per colour-table entry, filled in order through
			// VectorConverter.b.
			Color4[] color = new Color4[this.ColourTable.Count];
			int num = 0;
			foreach (Color colourTable in this.ColourTable)
			{
				color[num++] = VectorConverter.b(colourTable);
			}
			// The render context is disposed when the using block ends, right after the table is
			// bound.
			using (DeviceContextPair deviceContext = renderer.GetRenderContext())
			{
				// The converted table is bound to the pixel shader at slot 8 as R32G32B32A32_Float
				// data.
				renderer.SetShaderResourceFromData<Color4>(color, 8, Format.R32G32B32A32_Float, ((DeviceContext)deviceContext.Context3D).PixelShader);
			}
		}

		internal virtual DicomImage.ImagePlaneMapping CalculatePosInfo(Size sz, int Frame1)
		{
			DicomAttribute dicomAttribute = this.DataSet.FindAttribute(Keyword.PlaneOrientationSequence, Keyword.ImageOrientationPatient, Frame1);
			DicomAttribute dicomAttribute1 = this.DataSet.FindAttribute(Keyword.PlanePositionSequence, Keyword.ImagePositionPatient, Frame1);
			DicomAttribute dicomAttribute2 = this.DataSet.FindAttribute(Keyword.PixelMeasuresSequence, Keyword.PixelSpacing, Frame1);
			DicomImage.ImagePlaneMapping mapping = new DicomImage.ImagePlaneMapping();
			// A mapping is built only when orientation, position and spacing are all present for
			// the frame. If any is missing, the mapping has zero vectors, a zero origin and
			// IsFlipped false.
			if (dicomAttribute.ExistsWithValue && dicomAttribute1.ExistsWithValue && dicomAttribute2.ExistsWithValue)
			{
				mapping.Angle2 = DicomUtilities.ParseDouble(dicomAttribute2.GetValueAt(2));
				mapping.Distance = DicomUtilities.ParseDouble(dicomAttribute2.GetValueAt(1));
				mapping.Axis1 = (Vector3D)dicomAttribute.GetVector(1);
				mapping.Axis2 = (Vector3D)dicomAttribute.GetVector(4);
				mapping.Origin = (Point3D)dicomAttribute1.GetVector(1);
				Size size = this.Size;
				// The extent is scaled from this.Size, not from sz. For example, spacing values
				// 0.7 at index 2 and 0.5 at index 1 with a 512x400 image give a PlaneSize of 358.4
				// by 200.
				mapping.PlaneSize = new SizeF((float)mapping.Angle2 * size.Width, (float)mapping.Distance * size.Height);
				// IsFlipped true marks the mapping as having real geometry, which ImagePlane
				// checks.
				mapping.IsFlipped = true;
			}
			else
			{
				mapping.IsFlipped = false;
				mapping.Axis2 = mapping.Axis1 = new Vector3D();
				mapping.Origin = new Point3D();
				mapping.Distance = mapping.Angle2 = 0;
			}
			return mapping;
		}

		public byte[] GetRawFrame(int Frame, bool cache)
		{
			return this.DataSet.Pixels.d(Frame, this.DataSet, null, cache).v() as byte[];
		}

		public virtual Plane3D? ImagePlane(int Frame1)
		{
			DicomImage.ImagePlaneMapping mapping = this.GetPositionInfo(Size.Empty, Frame1);
			// Without orientation, position and spacing there is no plane, so the method returns
			// null.
			if (!mapping.IsFlipped)
			{
				return new Plane3D?();
			}
			// The plane offset is the dot product of the normal with the origin treated as a
			// vector, giving the plane's distance along that normal.
			double num = Vector3D.DotProduct(mapping.SurfaceNormal(), (Vector3D)mapping.Origin);
			return new Plane3D?(new Plane3D(mapping.SurfaceNormal(), num));
		}

		public LookupTable ExplicitModalityLUT
		{
			get
			{
				return this.explicitModalityLut;
			}
			set
			{
				this.explicitModalityLut = value;
				// Clearing the cached tables makes the next render rebuild them with the new LUT.
				// The VOI and presentation setters below do the same.
				this.ClearLookupTables();
			}
		}

		public LookupTable ExplicitVOILUT
		{
			get
			{
				return this.explicitVoiLut;
			}
			set
			{
				this.explicitVoiLut = value;
				this.ClearLookupTables();
			}
		}

		public LookupTable ExplicitPresentationLUT
		{
			get
			{
				return this.explicitPresentationLut;
			}
			set
			{
				this.explicitPresentationLut = value;
				this.ClearLookupTables();
			}
		}

		public ProgressiveStatus DownloadStatus(Rectangle Area, float Zoom, int Frame)
		{
			// The integer rectangle is normalized against this.Size and passed to the RectangleF
			// overload.
			return this.DownloadStatus(DicomUtilities.NormalizeRectangle(Area, this.Size), Zoom, Frame);
		}

		public ProgressiveStatus DownloadStatus(RectangleF Area, float Zoom, int Frame)
		{
			IDecompressor decompressor = this.DataSet.GetDecompressor(this.DataSet.OriginalTS, Frame, true);
			if (decompressor == null)
			{
				// With no decompressor for the original transfer syntax, the whole image is
				// reported as available.
				return ProgressiveStatus.WholeImage;
			}
			return decompressor.DownloadStatus(new PixelRequest(Area, Zoom, RequestType.Synchronous, Frame, this.DataSet.Planes));
		}

		public void ExplicitJpipRequest(Rectangle Area, float Zoom, int Frame, int Priority)
		{
			this.ExplicitJpipRequest(DicomUtilities.NormalizeRectangle(Area, this.Size), Zoom, Frame, Priority);
		}

		public void ExplicitJpipRequest(RectangleF Area, float Zoom, int Frame, int Priority)
		{
			IDecompressor decompressor = DataSet.GetDecompressor(DataSet.OriginalTS, Frame, true);
			// Only a JpipDecompressor accepts explicit requests. Any other decompressor, or none
			// at all, throws DicomException 543.
			if (!(decompressor is JpipDecompressor decompressor1))
			{
				throw new DicomException(543);
			}
			decompressor1.cn(string.Concat("ExplicitRequest received z=", Zoom.ToString()));
			// The request is built as Background, unlike the Synchronous request in
			// DownloadStatus, and is queued with the caller's Priority.
			PixelRequest pixelRequest = new PixelRequest(Area, Zoom, RequestType.Background, Frame, DataSet.Planes);
			JpipScheduler.a(new JpipRequestTask(this, pixelRequest, Priority, true, false));
		}

		/// <summary>
		/// A static value, so it is shared by every DicomImage.
		/// </summary>
		public static int JpipInitialSize
		{
			get
			{
				return DicomImage.defaultCacheSize;
			}
			set
			{
				DicomImage.defaultCacheSize = value;
			}
		}

		public int JpipRequestSize
		{
			get
			{
				// The size is stored on the DataSet, so images that share a data set also share
				// this value.
				return this.DataSet.bufferSize;
			}
			set
			{
				this.DataSet.bufferSize = value;
			}
		}

		public DisplayMode DisplayMode
		{
			get
			{
				return this.currentDisplayMode;
			}
			set
			{
				this.currentDisplayMode = value;
			}
		}

		public DrawCacheMode DrawCacheMode
		{
			get
			{
				return this.drawCache;
			}
			set
			{
				this.drawCache = value;
			}
		}

		public VoiLUTFunction VOILUTFunction
		{
			get
			{
				return this.voiLutFunction;
			}
			set
			{
				this.voiLutFunction = value;
			}
		}

		public bool RealTimeCine
		{
			get
			{
				return this.realTimeCine;
			}
			set
			{
				this.realTimeCine = value;
			}
		}

		public static bool DefaultRealTimeCine
		{
			get
			{
				// The default is kept as a global "RealTimeCine" word read with a fallback of 0.
				// Any value above 0 reads as true, and setting it writes 1 or 0.
				return DicomGlobal.GetRegWord("RealTimeCine", 0) > 0;
			}
			set
			{
				DicomGlobal.SetRegWord("RealTimeCine", (value ? 1 : 0));
			}
		}

		public RotationBehaviour RotationBehaviour
		{
			get
			{
				return this.rotationMode;
			}
			set
			{
				this.rotationMode = value;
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
				return this.showShutter;
			}
			set
			{
				this.showShutter = value;
			}
		}

	}
}
