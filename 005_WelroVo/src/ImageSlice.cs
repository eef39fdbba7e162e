/*
 * Describes one frame of a DICOM image as a plane in patient space, so that frames can be stacked
 * into a volume. The constructor reads size, bit depth, position, orientation and pixel spacing
 * from per-frame functional groups or the root data set. It then computes the slice normal and the
 * slice's distance along it. Slices sort by that distance, Interpolate makes a copy moved along a
 * reference normal, and the pixel accessors decode the stored frame on demand.
 */
using System;
using WelroVo;
using WelroVo.Enums;

internal class ImageSlice : IComparable<ImageSlice>
{
  /// <summary>
  /// Dot product of the normal and Position; this value alone decides sort order.
  /// </summary>
  public float Distance;
  /// <summary>
  /// Slice normal, the cross product of row and column orientation, used by Interpolate.
  /// </summary>
  private SharpDX.Vector3 cross;

  public int BitsStored;
  public int PixelRepresentation;
  public int Width;
  public int Height;
  public SharpDX.Vector3 Position;
  public SharpDX.Vector3 RowOrientation;
  public SharpDX.Vector3 ColumnOrientation;
  public float ColumnSpacing;
  public float RowSpacing;

  public DicomImage Image;
  /// <summary>
  /// One-based frame number passed to DecodeFrame.
  /// </summary>
  public int FrameIndex;

  private Array GetWrappedPixels()
  {
    // Each accessor calls DecodeFrame again with no request object and returns its raw Values
    // array.
    return Image.DataSet.Pixels.DecodeFrame(FrameIndex, Image.DataSet, null, true).Values;
  }

  public void WritePixels(SharpDX.DataStream d)
  {
    ArrayFactory.CopyToBuffer(d, GetWrappedPixels());
  }

  public SharpDX.DataStream ToDataStream()
  {
    return ArrayFactory.ToDataStream(GetWrappedPixels(), 0);
  }

  public ushort[] UShortPixels()
  {
    var o = GetWrappedPixels();
    // No conversion is done: any other element type throws error 725.
    if (o is ushort[]) return (ushort[])o;

    throw new DicomException((DicomElementCodec)null, 725);
  }

  public byte[] BytePixels()
  {
    var o = GetWrappedPixels();
    if (o is byte[]) return (byte[])o;

    throw new DicomException((DicomElementCodec)null, 725);
  }

  public ImageSlice(DicomImage o, bool stackOnFrames, int frame)
  {
    ApplyData(o, stackOnFrames, frame);
  }

  public ImageSlice Interpolate(ImageSlice reference, float distance)
  {
    // The copy is shallow, so it shares Image and keeps FrameIndex, orientation and spacing; only
    // Distance and Position change. Example: a reference with Distance 10, Position (0,0,10) and
    // normal (0,0,1) with distance 12.5 gives Position (0,0,12.5).
    var newObject = MemberwiseClone() as ImageSlice;
    newObject.Distance = distance;
    // calculate new position - we add the slice direction * offset...
    // (slice direction is defined as the cross product of row and column direction)
    newObject.Position =
      (reference.Position +
      (distance - reference.Distance) * reference.cross);

    return newObject;
  }

  private void ApplyData(DicomImage o, bool stackOnFrames, int frame)
  {
    var set = o.DataSet;
    BitsStored = o[Keyword.BitsStored].FirstUInt16();
    PixelRepresentation = o.PixelRepresentation;
    Width = o.Size.Width;
    Height = o.Size.Height;

    // get the necessary attributes
    var plan = set.FunctionalGroupOrRootLevelAttribute(
      Keyword.PlanePositionSequence, frame + 1,
      Keyword.ImagePositionPatient);

    // Lookups take one-based frame numbers, hence frame + 1. Patient position is tried first,
    // volume position is the fallback, and error 531 is thrown if neither exists.
    string[] stringData = plan != null ? (string[])plan.Value : null;

    if (stringData != null)
    {
      Position.X = ArrayFactory.ParseFloat(stringData[0]);
      Position.Y = ArrayFactory.ParseFloat(stringData[1]);
      Position.Z = ArrayFactory.ParseFloat(stringData[2]);
    }
    else
    {
      var planeVolume = set.FunctionalGroupOrRootLevelAttribute(
        Keyword.PlanePositionVolumeSequence, frame + 1,
        Keyword.ImagePositionVolume);

      double[] volumeData = planeVolume != null ? (double[])planeVolume.Value : null;

      if (volumeData == null)
      {
        throw new DicomException(531);
      }

      Position = new SharpDX.Vector3(
        (float)volumeData[0], (float)volumeData[1], (float)volumeData[2]);
    }

    var ior = set.FunctionalGroupOrRootLevelAttribute(
      Keyword.PlaneOrientationSequence, frame + 1,
      Keyword.ImageOrientationPatient);

    // Six values: row direction first, then column direction, with the same volume fallback and
    // error.
    stringData = ior != null ? (string[])ior.Value : null;

    if (stringData != null)
    {
      RowOrientation.X = ArrayFactory.ParseFloat(stringData[0]);
      RowOrientation.Y = ArrayFactory.ParseFloat(stringData[1]);
      RowOrientation.Z = ArrayFactory.ParseFloat(stringData[2]);

      ColumnOrientation.X = ArrayFactory.ParseFloat(stringData[3]);
      ColumnOrientation.Y = ArrayFactory.ParseFloat(stringData[4]);
      ColumnOrientation.Z = ArrayFactory.ParseFloat(stringData[5]);
    }
    else
    {
      var ios = set.FunctionalGroupOrRootLevelAttribute(
        Keyword.PlaneOrientationVolumeSequence, frame + 1,
        Keyword.ImageOrientationVolume);

      double[] orvalues = ios != null ? (double[])ios.Value : null;

      if (orvalues == null)
      {
        throw new DicomException(531);
      }

      RowOrientation = new SharpDX.Vector3(
        (float)orvalues[0], (float)orvalues[1], (float)orvalues[2]);
      ColumnOrientation = new SharpDX.Vector3(
        (float)orvalues[3], (float)orvalues[4], (float)orvalues[5]);
    }

    var pms = set.FunctionalGroupOrRootLevelAttribute(
      Keyword.PixelMeasuresSequence, frame + 1,
      Keyword.PixelSpacing);

    stringData = pms != null ? (string[])pms.Value : null;

    if (stringData == null)
    {
      throw new DicomException(531);
    }

    // The first spacing value goes to RowSpacing and the second to ColumnSpacing.
    RowSpacing = ArrayFactory.ParseFloat(stringData[0]);
    ColumnSpacing = ArrayFactory.ParseFloat(stringData[1]);

    cross = SharpDX.Vector3.Cross(RowOrientation, ColumnOrientation);
    // Example: normal (0,0,1) and Position (5,3,-42.5) give Distance -42.5.
    Distance = SharpDX.Vector3.Dot(cross, Position);
    Image = o;
    // Without frame stacking, every slice refers to frame 1.
    FrameIndex = stackOnFrames ? frame + 1 : 1;
  }

  public int CompareTo(ImageSlice other)
  {
    // Equal distances compare as 0, and the sign of the difference gives -1 or 1 otherwise.
    return Math.Sign(Distance - other.Distance);
  }
}
