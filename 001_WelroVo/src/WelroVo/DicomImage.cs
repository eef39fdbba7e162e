/*
 * Holds part of a DICOM image object: frame geometry in patient space, explicit lookup-table
 * overrides, JPIP progressive download queries, AVI import and export, display and cine settings,
 * and detaching of viewer controls. Geometry flows from the data set's orientation, position and
 * spacing attributes into an ImagePosition, which ImagePlane turns into a 3D plane. The JPIP
 * methods each take a decompressor from the data set for the original transfer syntax and either
 * query its download status or queue a background request for it. ImportAVI fills the data set
 * with image attributes and hangs the AVI source on the pixel data, while ExportAVI reads frames
 * back out through Bitmap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using WelroVo;
using WelroVo.Delegates;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Internal;
using Size = System.Drawing.Size;
#pragma warning disable 1591, 1587
namespace WelroVo
{
  public partial class DicomImage : IDisposable
  {
    private object tag;
    private bool isCached2;
    private DicomDataSet sourceDataSet;
    internal System.Drawing.Color[] ColourBuffer;
    private DicomDataSet workingDataSet;
    internal string Name2;
    private float scale;
    private WelroVo.Enums.FilterMode filterMode;
    private WelroVo.Enums.FilterMode filterMode2;
    private int frameIndex;
    private bool isReady;
    private static int DefaultPriority;
    private int lastFrame;
    private System.Drawing.Point panOffset;
    private LookupTable explicitModalityLut;
    private LookupTable explicitVoiLut;
    private LookupTable explicitPresentationLut;
    private static int MaxCacheSize;
    private WelroVo.Enums.DrawCacheMode drawCacheMode;
    private WelroVo.Enums.VoiLUTFunction voiLutFunction;
    internal static int ActiveCount;
    internal DicomMaskRange[] MaskRanges2;
    private PixelRenderState cachedBuffer;
    private bool isInverted;
    private WelroVo.Enums.CineMode cineMode;
    private float frameRate;
    private static float[] zoomLevels;
    private AviExporter aviSource;
    private bool isPlaying;
    private DateTime cineStartTime;
    private FlipState flipState;
    private WelroVo.Enums.RotateState rotateState;
    private bool isDirty;
    private bool isMirrored;
    private CineSequence cineSequence;
    private PositionChangedHandler positionChangedHandler;
    private UserSmoothingHandler userSmoothingHandler;
    private static CacheTypes DefaultCacheTypes;
    private static short XScale;
    private static short YScale;
    private static short ZScale;
    private float levelShift;
    private float angle;
    internal static string[] FrameLabels;
    private static byte[] BitMasks;
    private int[] cineFrames;
    private int cineIndex;
    private int cineFrameIntervalMs;
    private int bucketCount;

    /// <summary>
    /// Overlay/annotation features to use with this image. The PresentationState and PresentationAnnotation must also be set with a Dicom file.
	/// </summary>
	public PresentationStateFeatures PresentationStateFeaturesUsed
		{
			get{return presentationFeatures;}
			set{presentationFeatures=value;Update();}
		}
    /// <summary>
    /// Returns the position of the top left corner of the provided Frame.
    /// </summary>
    internal virtual ImagePosition PosInfo(Size sz)
    {
      // Each lookup passes both the sequence and the plain attribute keyword with the current
      // Frame, so the value can come from either form of the data set.
      var planeOrientationSequence = DataSet.FindAttribute(Keyword.PlaneOrientationSequence, Keyword.ImageOrientationPatient, Frame);
      var planePositionSequence = DataSet.FindAttribute(Keyword.PlanePositionSequence, Keyword.ImagePositionPatient, Frame);
      var pixelMeasuresSequence = DataSet.FindAttribute(Keyword.PixelMeasuresSequence, Keyword.PixelSpacing, Frame);
      var result = new ImagePosition();
      // All three attributes must carry values; if any is missing, an invalid, all-zero position
      // is returned instead of a partial one.
      if (!planeOrientationSequence.ExistsWithValue || !planePositionSequence.ExistsWithValue || !pixelMeasuresSequence.ExistsWithValue)
      {
        result.IsValid = false;
        var vOid = new System.Windows.Media.Media3D.Vector3D();
        result.ColumnVector = vOid;
        result.RowVector = vOid;
        result.Origin = new System.Windows.Media.Media3D.Point3D();
        double num = 0.0;
        result.ScaleY = num;
        result.ScaleX = num;
      }
      else
      {
        // Pixel Spacing lists row spacing (vertical) first and column spacing (horizontal) second,
        // which is why value 2 feeds ScaleX and value 1 feeds ScaleY.
        result.ScaleX = DicomUtilities.ParseDouble(pixelMeasuresSequence.GetValueAt(2));
        result.ScaleY = DicomUtilities.ParseDouble(pixelMeasuresSequence.GetValueAt(1));
        // Image Orientation holds six numbers, so the row direction is read from position 1 and
        // the column direction from position 4.
        result.RowVector = planeOrientationSequence.GetVector3D(1);
        result.ColumnVector = planeOrientationSequence.GetVector3D(4);
        result.Origin = (System.Windows.Media.Media3D.Point3D) planePositionSequence.GetVector3D(1);
        // This is the physical extent of the whole image, not of one pixel: for example, 0.5
        // spacing times 512 columns gives a width of 256.
        result.PixelSpacing = new SizeF((float) result.ScaleX * (float) this.Size.Width, (float) result.ScaleY * (float) this.Size.Height);
        result.IsValid = true;
      }
      return result;
    }

    /// <summary>
    /// Returns the plane, in 3D space, of the current slice.
    /// </summary>
    protected internal virtual Plane3D? ImagePlane()
    {
      // Returns null when the geometry attributes are incomplete, so callers must check HasValue.
      var posInfo = PosInfo(Size.Empty);
      if (!posInfo.IsValid)
        return new Plane3D?();
      // The plane is stored as a normal plus a distance, where the distance is normal·origin; for
      // example, normal (0,0,1) and origin (10,20,35) give a distance of 35.
      var num = System.Windows.Media.Media3D.Vector3D.DotProduct(posInfo.Normal(), (System.Windows.Media.Media3D.Vector3D) posInfo.Origin);
      return new Plane3D?(new Plane3D(posInfo.Normal(), num));
    }

    /// <summary>
    /// Explicit Modality LUT to apply to next image.
    /// </summary>
    public LookupTable ExplicitModalityLUT
    {
      get
      {
        return explicitModalityLut;
      }
      set
      {
        explicitModalityLut = value;
        e();
      }
    }

    /// <summary>
    /// Explicit Windowing to apply to next image.
    /// </summary>
    public LookupTable ExplicitVOILUT
    {
      get
      {
        return explicitVoiLut;
      }
      set
      {
        explicitVoiLut = value;
        e();
      }
    }

    /// <summary>
    /// Explicit Presentation LUT to apply to next image.
    /// </summary>
    public LookupTable ExplicitPresentationLUT
    {
      get
      {
        return explicitPresentationLut;
      }
      set
      {
        explicitPresentationLut = value;
        e();
      }
    }

    /// <summary>
    /// Converts a pixel rectangle into one normalized against the image Size, then uses the
    /// RectangleF overload.
    /// </summary>
    public ProgressiveStatus DownloadStatus(Rectangle Area, float Zoom, int Frame)
    {
      var imageArea = DicomUtilities.ToNormalizedRectangle(Area, Size);
      return DownloadStatus(imageArea, Zoom, Frame);
    }

    public ProgressiveStatus DownloadStatus(RectangleF Area, float Zoom, int Frame)
    {
      // A null decompressor means the pixels are not streamed progressively, so the whole image is
      // reported as available.
      var decompressor = DataSet.GetDecompressor(DataSet.OriginalTS, Frame, true);
      if (decompressor == null)
        return ProgressiveStatus.WholeImage;
      return decompressor.DownloadStatus(new PixelRequest(Area, Zoom, RequestType.Synchronous, Frame, this.DataSet.Planes));
    }

    public void ExplicitJpipRequest(Rectangle Area, float Zoom, int Frame, int Priority)
    {
      var imageArea = DicomUtilities.ToNormalizedRectangle(Area, Size);
      ExplicitJpipRequest(imageArea, Zoom, Frame, Priority);
    }

    public void ExplicitJpipRequest(RectangleF Area, float Zoom, int Frame, int Priority)
    {
      var decompressor = DataSet.GetDecompressor(DataSet.OriginalTS, Frame, true);
      // Only a JPIP codec can take explicit requests; any other decompressor raises a
      // DicomException.
      if (!(decompressor is JpipCodec))
        throw new DicomException(543);
      (decompressor as JpipCodec).bi("ExplicitRequest received z=" + Zoom.ToString());
      var request = new PixelRequest(Area, Zoom, RequestType.Background, Frame, this.DataSet.Planes);
      // The request is queued rather than decoded here, and the caller's Priority goes with it to
      // DecodeHost.
      DecodeHost.Enqueue(new ExplicitRequestTask(this, request, Priority, true, false));
    }

    /// <summary>
    /// Initial size of JPIP request. Used in practice to specify the size of the smallest JPEG2000 layer sent for a metadata download.
    /// </summary>
    public static int JpipInitialSize
    {
      // Backed by a static field, so the value is shared by every DicomImage in the process.
      get
      {
        return DicomImage.MaxCacheSize;
      }
      set
      {
        DicomImage.MaxCacheSize = value;
      }
    }

    public int JpipRequestSize
    {
      get
      {
        // Stored on the data set rather than on the image, so images sharing a data set share this
        // size.
        return DataSet.bufferSize;
      }
      set
      {
        DataSet.bufferSize = value;
      }
    }

    /// <summary>
    /// Used to access the DisplayMode property before the image have been downloaded. 
    /// </summary>
    public WelroVo.Enums.DisplayMode DisplayMode
    {
      get
      {
        return displayMode;
      }
      set
      {
        displayMode = value;
      }
    }

    public WelroVo.Enums.DrawCacheMode DrawCacheMode
    {
      get
      {
        return drawCacheMode;
      }
      set
      {
        drawCacheMode = value;
      }
    }

    public VoiLUTFunction VOILUTFunction
    {
      get
      {
        return voiLutFunction;
      }
      set
      {
        voiLutFunction = value;
      }
    }

    public void ImportAVI(string FileName)
    {
      // The attributes added below describe 8-bit unsigned RGB frames, and their dimension values
      // come from the AVI series.
      this.aviSource = new AviExporter(FileName);
      this.DataSet.Add(40, 2, (object) 3);
      this.DataSet.Add(40, 4, (object) "RGB");
      this.DataSet.Add(40, 6, (object) 0);
      this.DataSet.Add(40, 8, (object) this.aviSource.Series.u());
      this.DataSet.Add(40, 16, (object) this.aviSource.Series.s());
      this.DataSet.Add(40, 17, (object) this.aviSource.Series.r());
      this.DataSet.Add(Keyword.BitsAllocated, (object) 8);
      this.DataSet.Add(Keyword.BitsStored, (object) 8);
      this.DataSet.Add(Keyword.HighBit, (object) 7);
      this.DataSet.Add(Keyword.PixelRepresentation, (object) 0);
      this.DataSet.Add(Keyword.DigitalImageFormatAcquired, (object) "Bitmap Import");
      this.DataSet.Add(8, 8516, (object) Convert.ToInt32(this.aviSource.Series.q()));
      DicomAttribute dicomAttribute = new DicomAttribute(Keyword.PixelData, this.DataSet);
      // The pixel data attribute gets the AVI source itself rather than decoded bytes, so frames
      // are read from the file when needed.
      dicomAttribute.pixels = this.aviSource;
      this.DataSet.Add(dicomAttribute);
    }

    public void ExportAVI(string FileName)
    {
      this.ExportAVI(FileName, "");
    }

    public void ExportAVI(string FileName, string FOURCC)
    {
      AviWriter writer = new AviWriter(FileName, false);
      FrameWriter frameWriter;
      // Frames are numbered from 1; the first frame is taken here because the writer needs a
      // sample bitmap to create its stream.
      Bitmap bitmap = this.Bitmap(1);
      try
      {
        // Defaults to 10 frames per second, taken from Recommended Display Frame Rate if present,
        // or else from Frame Time in milliseconds; for example, a Frame Time of 40 gives 1000/40 =
        // 25.
        double ifr = 10.0;
        if ((this.DataSet[Keyword.RecommendedDisplayFrameRate].ExistsWithValue))
          ifr = Math.Round(Convert.ToDouble(this.DataSet[Keyword.RecommendedDisplayFrameRate].Value), 2);
        else if ((this.DataSet[Keyword.FrameTime].ExistsWithValue))
          ifr = Math.Round(1000.0 / Convert.ToDouble(this.DataSet[Keyword.FrameTime].Value), 2);
        // With a FOURCC, a stream header naming that codec is built; without one, the writer's
        // other overload chooses the stream setup.
        if (!string.IsNullOrEmpty(FOURCC))
        {
          var strh = new AviCodes.AviStreamInfo()
          {
            a = (uint) AviCodes.xf,
            b = (uint) AviCodes.a(FOURCC, 0),
            d = 10000U,
            i = IntPtr.Zero,
            xr = IntPtr.Zero
          };
          frameWriter = writer.a(strh, ifr, bitmap);
        }
        else
          frameWriter = writer.a(true, ifr, bitmap);
      }
      finally
      {
        // The sample bitmap is disposed whether or not stream creation succeeds.
        if (bitmap != null)
          bitmap.Dispose();
      }
      // Appends the remaining frames in order, disposing each bitmap after writing it; with a
      // single frame this loop does not run.
      for (int index = 2; index <= this.FrameCount; ++index)
      {
        using (Bitmap Frame = this.Bitmap(index))
          frameWriter.m(Frame);
      }
      // Called after all frames are written, to finish the file.
      writer.c();
    }

    private void UpdateSynchronized()
    {
      WeakCache<PixelBuffer> obj = this.pixelQueue;
      bool lockTaken = false;
      try
      {
        // This is the expanded form of a lock statement: lockTaken ensures Monitor.Exit runs only
        // if the lock was actually acquired, so pixelQueue is never read while other code holds
        // the same lock.
        Monitor.Enter((object) obj, ref lockTaken);
        this.pixelQueue.GetTotalSize();
      }
      finally
      {
        if (lockTaken)
          Monitor.Exit((object) obj);
      }
    }

    /// <summary>
    /// Change this property to true to enable real-time cine. This setting controls whether the Dicom Image supplies you with pixels up to the point where you can keep up with the framerate. 
    /// <P>(0008,2144) Recommended Display Framerate</P>
    /// </summary>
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

    /// <summary>
    /// Change the default value for DicomImage.RealTimeCine. Note that this setting does not override manual changes, it simply determines what DicomImage will use as its default.
    /// </summary>
    public static bool DefaultRealTimeCine
    {
      get
      {
        // Persisted as a registry word, where any value above zero reads as true and a missing
        // entry reads as 0 (false).
        return DicomGlobal.GetRegWord("RealTimeCine", 0) > 0;
      }
      set
      {
        DicomGlobal.SetRegWord("RealTimeCine", value ? 1 : 0);
      }
    }

    /// <summary>
    /// Place to store some custom data with DicomImage class. Handy when shared control is used, like the one in COM wrappers
    /// </summary>
    public object Tag
    {
      get
      {
        return this.tag;
      }
      set
      {
        this.tag = value;
      }
    }

    /// <summary>
    /// Specifies wheter to cover the image according to US shuuter information
    /// </summary>
    public bool ShowShutter
    {
      get
      {
        // The shutter setting is held in isCached.
        return this.isCached;
      }
      set
      {
        this.isCached = value;
      }
    }

    /// <summary>
    /// Removes every viewer whose Images list contains this image when contained is true, or every
    /// viewer whose list does not contain it when contained is false.
    /// </summary>
    internal void DetachViewers(bool contained)
    {
      // Enumeration restarts after each removal because changing viewerControls inside a foreach
      // would invalidate the enumerator; the loop ends once a full pass removes nothing.
      bool removed = true;
      while (removed)
      {
        removed = false;
        foreach (KeyValuePair<DicomViewer, Control> keyValuePair in this.viewerControls)
        {
          if (contained == keyValuePair.Key.Images.Contains(this))
          {
            this.viewerControls.Remove(keyValuePair.Key);
            // The control is removed from the viewer's Controls before it is disposed, so the
            // viewer keeps no reference to a disposed control.
            keyValuePair.Key.Controls.Remove(keyValuePair.Value);
            keyValuePair.Value.Dispose();
            removed = true;
            break;
          }
        }
      }
    }
  }
}
