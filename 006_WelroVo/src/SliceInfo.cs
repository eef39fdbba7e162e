/*
 * Describes one image plane of a volume, built from a DICOM image and frame number. It reads
 * position, orientation and pixel spacing from the frame's functional group or the root level.
 * From these it derives a plane normal and a scalar SliceLocation along that normal. CompareTo
 * orders slices by that location for sorting into a stack. InterpolateTo makes shifted copies for
 * in-between positions. Pixel accessors decode the frame again on every read.
 */
using System;

using SharpDX;

using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

internal class SliceInfo : IComparable<SliceInfo>
{
    public float SliceLocation;

    /// <summary>
    /// Set to RowDirection × ColumnDirection without normalizing, so SliceLocation is in patient
    /// units only when the two directions are unit length and perpendicular.
    /// </summary>
    private Vector3 normal;

    public int BitsStored;

    public int PixelRepresentation;

    public int Width;

    public int Height;

    public Vector3 ImagePosition;

    public Vector3 RowDirection;

    public Vector3 ColumnDirection;

    public float PixelSpacingY;

    public float PixelSpacingX;

    public DicomImage Image;

    public int FrameIndex;

    /// <summary>
    /// Nothing is cached; each get calls DecodeFrame with FrameIndex.
    /// </summary>
    private Array Pixels
    {
        get
        {
            return Image.DataSet.Pixels.DecodeFrame(FrameIndex, Image.DataSet, null, true).v();
        }
    }

    public void WritePixels(SharpDX.DataStream stream)
    {
        ImageUtilities.a(stream, Pixels);
    }

    public SharpDX.DataStream ToDataStream()
    {
        return ImageUtilities.a(Pixels, 0);
    }

    /// <summary>
    /// Throws DicomException 725 when the decoded frame is a different element type, such as
    /// byte[].
    /// </summary>
    public ushort[] UInt16Pixels
    {
        get
        {
            if (!(Pixels is ushort[]))
            {
                throw new DicomException((FragmentedValueCodec)null, 725);
            }
            return Pixels as ushort[];
        }
    }

    public byte[] BytePixels
    {
        get
        {
            if (!(Pixels is byte[]))
            {
                throw new DicomException((FragmentedValueCodec)null, 725);
            }
            return Pixels as byte[];
        }
    }

    public SliceInfo(DicomImage image, bool multiFrame, int frame)
    {
        Initialize(image, multiFrame, frame);
    }

    /// <summary>
    /// MemberwiseClone copies every field, so the copy still points at this slice's Image and
    /// FrameIndex and keeps its directions and spacing. Only the location and position change.
    /// Example: reference at location 10, position (0,0,10), normal (0,0,1), location 12.5 gives
    /// position (0,0,12.5).
    /// </summary>
    public SliceInfo InterpolateTo(SliceInfo reference, float location)
    {
        SliceInfo slice = MemberwiseClone() as SliceInfo;
        slice.SliceLocation = location;
        slice.ImagePosition = reference.ImagePosition + (location - reference.SliceLocation) * reference.normal;
        return slice;
    }

    private void Initialize(DicomImage image, bool multiFrame, int frame)
    {
        DicomDataSet dataSet = image.DataSet;
        this.BitsStored = image[Keyword.BitsStored].ReadUInt16();
        this.PixelRepresentation = image.PixelRepresentation;
        this.Width = image.Size.Width;
        this.Height = image.Size.Height;

        // frame + 1 passes a one-based frame number. Patient position is stored as decimal
        // strings, so it arrives as string[]. The volume fallback holds doubles. If neither is
        // present, DicomException 531 is thrown.
        DicomAttribute positionAttribute = dataSet.FunctionalGroupOrRootLevelAttribute(Keyword.PlanePositionSequence, frame + 1, Keyword.ImagePositionPatient);
        string[] position = positionAttribute != null ? (string[])positionAttribute.Value : null;
        if (position != null)
        {
            this.ImagePosition.X = ImageUtilities.ParseFloat(position[0]);
            this.ImagePosition.Y = ImageUtilities.ParseFloat(position[1]);
            this.ImagePosition.Z = ImageUtilities.ParseFloat(position[2]);
        }
        else
        {
            DicomAttribute volumePositionAttribute = dataSet.FunctionalGroupOrRootLevelAttribute(Keyword.PlanePositionVolumeSequence, frame + 1,
                Keyword.ImagePositionVolume);
            double[] volumePosition = volumePositionAttribute != null ? (double[])volumePositionAttribute.Value : null;
            if (volumePosition == null)
            {
                throw new DicomException(531);
            }

            this.ImagePosition = new Vector3((float)volumePosition[0], (float)volumePosition[1], (float)volumePosition[2]);
        }

        DicomAttribute orientationAttribute = dataSet.FunctionalGroupOrRootLevelAttribute(Keyword.PlaneOrientationSequence, frame + 1,
            Keyword.ImageOrientationPatient);
        string[] orientation = orientationAttribute != null ? (string[])orientationAttribute.Value : null;
        // The six values are the row direction cosines followed by the column direction cosines.
        if (orientation != null)
        {
            this.RowDirection.X = ImageUtilities.ParseFloat(orientation[0]);
            this.RowDirection.Y = ImageUtilities.ParseFloat(orientation[1]);
            this.RowDirection.Z = ImageUtilities.ParseFloat(orientation[2]);
            this.ColumnDirection.X = ImageUtilities.ParseFloat(orientation[3]);
            this.ColumnDirection.Y = ImageUtilities.ParseFloat(orientation[4]);
            this.ColumnDirection.Z = ImageUtilities.ParseFloat(orientation[5]);
        }
        else
        {
            DicomAttribute volumeOrientationAttribute = dataSet.FunctionalGroupOrRootLevelAttribute(Keyword.PlaneOrientationVolumeSequence,
                frame + 1, Keyword.ImageOrientationVolume);
            double[] volumeOrientation = volumeOrientationAttribute != null ? (double[])volumeOrientationAttribute.Value : null;
            if (volumeOrientation == null)
            {
                throw new DicomException(531);
            }

            this.RowDirection = new Vector3((float)volumeOrientation[0], (float)volumeOrientation[1], (float)volumeOrientation[2]);
            this.ColumnDirection = new Vector3((float)volumeOrientation[3], (float)volumeOrientation[4], (float)volumeOrientation[5]);
        }

        DicomAttribute spacingAttribute = dataSet.FunctionalGroupOrRootLevelAttribute(Keyword.PixelMeasuresSequence, frame + 1,
            Keyword.PixelSpacing);
        string[] spacing = spacingAttribute != null ? (string[])spacingAttribute.Value : null;
        // Unlike position and orientation, spacing has no fallback. spacing[0] goes to X and
        // spacing[1] to Y.
        if (spacing == null)
        {
            throw new DicomException(531);
        }

        this.PixelSpacingX = ImageUtilities.ParseFloat(spacing[0]);
        this.PixelSpacingY = ImageUtilities.ParseFloat(spacing[1]);
        // Example: row (1,0,0) and column (0,1,0) give normal (0,0,1). A position of
        // (-120,-100,42.5) then gives SliceLocation 42.5.
        this.normal = Vector3.Cross(this.RowDirection, this.ColumnDirection);
        this.SliceLocation = Vector3.Dot(this.normal, this.ImagePosition);
        this.Image = image;
        // A single-frame image is always decoded as frame 1, whatever frame was passed.
        this.FrameIndex = (multiFrame ? (frame + 1) : 1);
    }

    /// <summary>
    /// Sorting with this comparison places lower locations first. For example, 3.0 against 5.5
    /// gives -1. Equal locations compare as 0. A null other throws.
    /// </summary>
    public int CompareTo(SliceInfo other)
    {
        return Math.Sign(this.SliceLocation - other.SliceLocation);
    }
}
