/*
 * Describes one image frame as a slice in 3D space: its position, row and column direction
 * cosines, pixel spacing, bit depth and size, all read from the data set at construction. The
 * plane normal is the cross product of the two cosines. The slice's distance along that normal is
 * the dot product of the normal with the position, and CompareTo uses it to sort slices into
 * stacking order. InterpolateTo derives an extra slice at a chosen distance from a neighbour's
 * geometry, and the pixel accessors read the frame's pixels on each use.
 */
using WelroVo;
using WelroVo.Enums;
using System;
using SharpDX;
using SharpDX.Direct3D11;
using WelroVo.Internal;


internal class SliceInfo : IComparable<SliceInfo>
{
    /// <summary>
    /// Signed distance of the slice along the plane normal; set by GetInformation and overwritten
    /// by InterpolateTo.
    /// </summary>
    public float DistanceAlongNormal;
    /// <summary>
    /// Plane normal, RowCosine cross ColumnCosine; it is not normalised here, so it is a unit
    /// vector only when the cosines are orthogonal unit vectors.
    /// </summary>
    private Vector3 _orientation;
    public int BitsStored;
    public int PixelRepresentation;
    public int Width;
    public int Height;
    public Vector3 ImagePosition;
    public Vector3 RowCosine;
    public Vector3 ColumnCosine;
    public float ColumnSpacing;
    public float RowSpacing;

    public DicomImage Image;
    /// <summary>
    /// One-based frame number passed to ReadFrame; it is always 1 for single-frame images.
    /// </summary>
    public int FrameIndex;

    /// <summary>
    /// Each access reads the frame from the data set again; no copy of the array is kept.
    /// </summary>
    private Array PixelData
    {
        get { return Image.DataSet.Pixels.ReadFrame(FrameIndex, Image.DataSet, null, true).GetArray(); }
    }

    public void WritePixels(DataStream d)
    {
        DicomUtilities.WriteArray(d, PixelData);
        return;
    }

    public DataStream ToDataStream()
    {
        return DicomUtilities.CreateDataStream(PixelData, 0);
    }

    public ushort[] GetUInt16Pixels
    {
        get
        {
            // Only unsigned 16-bit arrays are accepted; any other element type, including short[],
            // throws UnsupportedPixelType.
            if (PixelData is ushort[]) return PixelData as ushort[];
            throw new DicomException((DicomDataCodec)null, WelroVo.DicomMessages.Exception.UnsupportedPixelType);
        }
    }
    public byte[] GetBytePixels
    {
        get
        {
            if (PixelData is byte[]) return PixelData as byte[];
            throw new DicomException((DicomDataCodec)null, WelroVo.DicomMessages.Exception.UnsupportedPixelType);
        }
    }

    public SliceInfo(DicomImage im, bool s, int f)
    {
        GetInformation(im, s, f);
    }
    /// <summary>
    /// The shallow copy keeps this slice's size, spacing, cosines, Image and FrameIndex, so its
    /// pixels still come from this frame; only distance and position change. Example: p at distance
    /// 10 with position (0,0,10) and normal (0,0,1), with offset 12.5, gives (0,0,10) + 2.5 ×
    /// (0,0,1) = (0,0,12.5).
    /// </summary>
    public SliceInfo InterpolateTo(SliceInfo p, float offset)
    {
        SliceInfo pnew = this.MemberwiseClone() as SliceInfo;
        pnew.DistanceAlongNormal = offset;
        pnew.ImagePosition = p.ImagePosition + (offset - p.DistanceAlongNormal) * p._orientation;

        return pnew;
    }

    /// <summary>
    /// j is the zero-based frame index; the functional group lookups and FrameIndex both use j + 1.
    /// Position, orientation and spacing are each required, and a missing one throws
    /// ProjectionNotSupported.
    /// </summary>
    private void GetInformation(DicomImage im, bool multiFrame, int j)
    {
        var dataSet = im.DataSet;
        BitsStored = im[Keyword.BitsStored].GetFirstUInt16();
        PixelRepresentation = im.PixelRepresentation;

        Width = im.Size.Width;
        Height = im.Size.Height;

        // The patient-space position is tried first, with the volume-space position as fallback;
        // orientation below follows the same order.
        var patientposition = dataSet.FunctionalGroupOrRootLevelAttribute(Keyword.PlanePositionSequence, j + 1, Keyword.ImagePositionPatient);
        var position = patientposition != null ? (string[])patientposition.Value : null;
        if (position != null)
        {
            ImagePosition.X = DicomUtilities.ParseFloat(position[0]);
            ImagePosition.Y = DicomUtilities.ParseFloat(position[1]);
            ImagePosition.Z = DicomUtilities.ParseFloat(position[2]);
        }
        else
        {
            var volposition = dataSet.FunctionalGroupOrRootLevelAttribute(Keyword.PlanePositionVolumeSequence, j + 1, Keyword.ImagePositionVolume);
            var volumePosition = volposition != null ? (double[])volposition.Value : null;
            if (volumePosition == null)
                throw new DicomException(WelroVo.DicomMessages.Exception.ProjectionNotSupported);
            ImagePosition = new Vector3((float)volumePosition[0], (float)volumePosition[1], (float)volumePosition[2]);
        }

        // Six values: the first three form the row cosine and the last three the column cosine.
        var patientorientationsequence = dataSet.FunctionalGroupOrRootLevelAttribute(Keyword.PlaneOrientationSequence, j + 1, Keyword.ImageOrientationPatient);
        var orientation = patientorientationsequence != null ? (string[])patientorientationsequence.Value : null;
        if (orientation != null)
        {
            RowCosine.X = DicomUtilities.ParseFloat(orientation[0]);
            RowCosine.Y = DicomUtilities.ParseFloat(orientation[1]);
            RowCosine.Z = DicomUtilities.ParseFloat(orientation[2]);
            ColumnCosine.X = DicomUtilities.ParseFloat(orientation[3]);
            ColumnCosine.Y = DicomUtilities.ParseFloat(orientation[4]);
            ColumnCosine.Z = DicomUtilities.ParseFloat(orientation[5]);
        }
        else
        {
            var volorientationsequence = dataSet.FunctionalGroupOrRootLevelAttribute(Keyword.PlaneOrientationVolumeSequence, j + 1, Keyword.ImageOrientationVolume);
            var volumeOrientation = volorientationsequence != null ? (double[])volorientationsequence.Value : null;
            if (volumeOrientation == null)
                throw new DicomException(WelroVo.DicomMessages.Exception.ProjectionNotSupported);
            RowCosine = new Vector3((float)volumeOrientation[0], (float)volumeOrientation[1], (float)volumeOrientation[2]);
            ColumnCosine = new Vector3((float)volumeOrientation[3], (float)volumeOrientation[4], (float)volumeOrientation[5]);
        }

        var spacing = dataSet.FunctionalGroupOrRootLevelAttribute(Keyword.PixelMeasuresSequence, j + 1, Keyword.PixelSpacing);
        var spacingValues = spacing != null ? (string[])spacing.Value : null;
        if (spacingValues == null)
            throw new DicomException(WelroVo.DicomMessages.Exception.ProjectionNotSupported);
        // The first spacing value goes to RowSpacing and the second to ColumnSpacing.
        RowSpacing = DicomUtilities.ParseFloat(spacingValues[0]);
        ColumnSpacing = DicomUtilities.ParseFloat(spacingValues[1]);

        _orientation = Vector3.Cross(RowCosine, ColumnCosine);
        // Projecting the position onto the normal gives one scalar that orders parallel slices;
        // for example, normal (0,0,1) and position (5,3,42) give 42.
        DistanceAlongNormal = Vector3.Dot(_orientation, ImagePosition);

        Image = im;
        FrameIndex = multiFrame ? j + 1 : 1;
    }

    #region IComparable<SliceInfo> Members

    public int CompareTo(SliceInfo other)
    {
        // The sign of the float difference is -1, 0 or 1, so slices sort by ascending distance;
        // for example, 10.5 against 12 gives -1. Math.Sign throws ArithmeticException if the
        // difference is NaN.
        return Math.Sign(DistanceAlongNormal - other.DistanceAlongNormal);
    }

    #endregion
}
