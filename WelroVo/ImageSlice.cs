/*
 * Describes one image plane of a DICOM frame and orders planes by their distance along the plane
 * normal. Construction reads position, orientation and pixel spacing for the frame. It prefers the
 * patient attributes and falls back to the volume attributes, then derives the normal and Offset;
 * missing data throws. Pixel data is fetched from the stored image and frame only when asked for,
 * as an array, a stream or a typed array. CloneAt makes a shallow copy moved to another offset
 * that shares the same image and frame.
 */
using System;
using SharpDX;
using WelroVo;
using WelroVo.Enums;

internal class ImageSlice : IComparable<ImageSlice>
{
    public float Offset; // distance of the plane along its normal.
    /// <summary>
    /// Set only in Initialize as RowDirection × ColumnDirection; it is private, yet CloneAt reads
    /// it from another instance.
    /// </summary>
    private SharpDX.Vector3 normal;
    public int Height; // rows
    public int Width; // columns
    public int BitsStored; // bits stored
    public int PixelRepresentation; // pixel representation
    public SharpDX.Vector3 ImagePosition; // image position of first column/row - at top-left corner. 
    public SharpDX.Vector3 RowDirection;
    public SharpDX.Vector3 ColumnDirection;
    public float SpacingY;
    public float SpacingX;
    public DicomImage Image;
    public int FrameIndex;

    private Array GetPixels()
    {
        // FrameIndex is frame + 1 for multi-frame images and 1 otherwise. Nothing is cached, so
        // each call goes back to the data set.
        return Image.DataSet.Pixels.CreateFrame(FrameIndex, Image.DataSet, null, true).Pixels;
    }

    public void WritePixelData(DataStream stream)
    {
        DicomHelpers.WriteArray(stream, GetPixels());
    }


    public DataStream GetPixelStream()
    {
     return   DicomHelpers.CreateDataStream(GetPixels(), 0);
    }

    public ushort[] GetUShortPixels()
    {
        // GetPixels runs once for the type test and again for the result; any other array type,
        // such as a byte[] frame, throws.
        if (GetPixels() is ushort[])
            return GetPixels() as ushort[];
        else throw new DicomException(null, 725);
    }

    public byte[] GetBytePixels()
    {
        // Same pattern as GetUShortPixels, accepting only byte[] frames.
        if (GetPixels() is byte[])
            return GetPixels() as byte[];
        else throw new DicomException(null, 725);
    }

    public ImageSlice(DicomImage image, bool multiFrame, int frame) { Initialize(image, multiFrame, frame); }

    public ImageSlice CloneAt(ImageSlice source, float offset)
    {
        // The clone is shallow: it shares Image and copies this slice's vectors, sizes, spacing,
        // normal and FrameIndex, so it reads the same pixels.
        ImageSlice slice = this.MemberwiseClone() as ImageSlice;
        slice.Offset = offset;
        // Moves the source position along the source normal by the change in offset; with
        // source.Offset 10, offset 12.5, normal (0,0,1) and position (0,0,10), the result is
        // (0,0,12.5).
        slice.ImagePosition = source.ImagePosition + (offset - source.Offset) * source.normal;
        return slice; // fast clone
    }

    private void Initialize(DicomImage image, bool multiFrame, int frame)
    {
     string[] positionStrings;
     string[] orientationStrings;
     string[] spacingStrings;
     double[] volumePosition;
     double[] volumeOrientation;
        DicomDataSet ds = image.DataSet;
        BitsStored = image[Keyword.BitsStored].ReadUInt16();
        this.PixelRepresentation = image.PixelRepresentation;
        this.Width = image.Size.Width;
        this.Height = image.Size.Height;
        // Lookups pass frame + 1, a 1-based frame number, whatever multiFrame is.
        DicomAttribute positionAttribute = ds.FunctionalGroupOrRootLevelAttribute(Keyword.PlanePositionSequence, frame + 1, Keyword.ImagePositionPatient);
        object positionValue = positionAttribute == null ? null : positionAttribute.Value;
        // A value that is not string[] throws InvalidCastException; null means absent and leads to
        // the volume attribute instead.
        positionStrings = (string[])positionValue;
        if (positionStrings != null)
        {
            // At least three values are needed; fewer throws IndexOutOfRangeException.
            ImagePosition.X = DicomHelpers.ParseFloatInvariant(positionStrings[0]);
            ImagePosition.Y = DicomHelpers.ParseFloatInvariant(positionStrings[1]);
            ImagePosition.Z = DicomHelpers.ParseFloatInvariant(positionStrings[2]);
        }
        else
        {
            DicomAttribute volumePositionAttribute = ds.FunctionalGroupOrRootLevelAttribute(Keyword.PlanePositionVolumeSequence, frame + 1, Keyword.ImagePositionVolume);
            object volumePositionValue = volumePositionAttribute == null ? null : volumePositionAttribute.Value;
            volumePosition = (double[])volumePositionValue;
            // If neither position attribute is present, construction fails with DicomException.
            if (volumePosition != null)
                ImagePosition = new Vector3((float)volumePosition[0], (float)volumePosition[1], (float)volumePosition[2]);
            else throw new DicomException(531);
        }
        DicomAttribute orientationAttribute = ds.FunctionalGroupOrRootLevelAttribute(Keyword.PlaneOrientationSequence, frame + 1, Keyword.ImageOrientationPatient);
        object orientationValue = orientationAttribute == null ? null : orientationAttribute.Value;
        orientationStrings = (string[])orientationValue;
        if (orientationStrings != null)
        {
            // The first three values give the row direction and the next three the column
            // direction.
            RowDirection.X = DicomHelpers.ParseFloatInvariant(orientationStrings[0]);
            RowDirection.Y = DicomHelpers.ParseFloatInvariant(orientationStrings[1]);
            RowDirection.Z = DicomHelpers.ParseFloatInvariant(orientationStrings[2]);
            ColumnDirection.X = DicomHelpers.ParseFloatInvariant(orientationStrings[3]);
            ColumnDirection.Y = DicomHelpers.ParseFloatInvariant(orientationStrings[4]);
            ColumnDirection.Z = DicomHelpers.ParseFloatInvariant(orientationStrings[5]);
        }
        else
        {
            DicomAttribute volumeOrientationAttribute = ds.FunctionalGroupOrRootLevelAttribute(Keyword.PlaneOrientationVolumeSequence, frame + 1, Keyword.ImageOrientationVolume);
            object volumeOrientationValue = volumeOrientationAttribute == null ? null : volumeOrientationAttribute.Value;
            volumeOrientation = (double[])volumeOrientationValue;
            if (volumeOrientation != null)
            {
                RowDirection = new Vector3((float)volumeOrientation[0], (float)volumeOrientation[1], (float)volumeOrientation[2]);
                ColumnDirection = new Vector3((float)volumeOrientation[3], (float)volumeOrientation[4], (float)volumeOrientation[5]);
            }
            else throw new DicomException(531);
        }
        DicomAttribute spacingAttribute = ds.FunctionalGroupOrRootLevelAttribute(Keyword.PixelMeasuresSequence, frame + 1, Keyword.PixelSpacing);
        object spacingValue = spacingAttribute == null ? null : spacingAttribute.Value;
        spacingStrings = (string[])spacingValue;
        if (spacingStrings != null)
        {
            SpacingX = DicomHelpers.ParseFloatInvariant(spacingStrings[0]);
            SpacingY = DicomHelpers.ParseFloatInvariant(spacingStrings[1]);

            // The cross product gives the plane normal; row (1,0,0) and column (0,1,0) give
            // (0,0,1), and a position of (5,5,-40) then yields Offset -40.
            normal = Vector3.Cross(RowDirection, ColumnDirection);
            this.Offset = Vector3.Dot(normal, ImagePosition);
            // Image and FrameIndex are set only after spacing is found, because a missing spacing
            // throws first.
            this.Image = image;
            FrameIndex =  multiFrame ? frame + 1 : 1;
        }
        else 
            throw new DicomException(531);
    }

    public int CompareTo(ImageSlice other)
    {
        // Orders slices by Offset ascending; for example, 3.2 against 1.0 gives 1. A NaN
        // difference makes Math.Sign throw ArithmeticException.
        return Math.Sign(Offset - other.Offset);
    }
}
