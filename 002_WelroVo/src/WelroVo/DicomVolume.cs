/*
 * Builds a 3D voxel volume from DICOM data, taking either the frames of one multi-frame image or
 * one slice per image. Each constructor first runs Construct, which creates and sorts ImageSlice
 * objects, can resample them to even spacing, and checks that they agree. It then runs
 * CreateDataTransformationMatrices to derive the voxel scale, the voxel-to-world matrix and its
 * inverse, the centre and the extent, and finally calls LoadTo3DTexture. The slices list is the
 * state these steps share, so Construct must fill it before the matrices are derived.
 */
namespace WelroVo;

using Media3D = System.Windows.Media.Media3D;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

public class DicomVolume : SharpDX.DisposeCollector
{
    public DicomVolume(DicomImage Image) : this(Image, 1)
    {
    }

    internal SharpDX.Vector3 VoxelScale;

    /// <include file='.\WelroVo.net.xml' path='//NewInV8.41[@name="DicomVolume-DicomVolume(IEnumerable-Boolean-Single)"]/*'/>
    public DicomVolume(IEnumerable<DicomImage> Images, bool EvenSpacing, float Spacing)
    {
        // First throws on an empty sequence, and Images is enumerated again by Count and by
        // Construct.
        PrimaryImage = Images.First();
        if(Images.Count() == 1)
        {
            // A single image contributes its frames as slices, so the slice count is its
            // FrameCount.
            Construct(PrimaryImage.FrameCount, true, PrimaryImage, null, 1, EvenSpacing, Spacing);
        }
        else
        {
            Construct(Images.Count(), false, null, Images, 1, EvenSpacing, Spacing);
        }
        CreateDataTransformationMatrices();
        LoadTo3DTexture();
    }

    internal int workerCount = DicomGlobal.NextIdentifier();
    /// <summary>
    /// Filled by Construct in parallel and then sorted; it may be replaced by an evenly spaced
    /// resampled list.
    /// </summary>
    internal List<ImageSlice> slices = new List<ImageSlice>();
    private Media3D.Point3D _BoundingBox;

    /// <exclude />
    internal DicomVolume(DicomImage Image, int ImagesToReconstruct)
    {
        Construct(Image.FrameCount, true, Image, null, ImagesToReconstruct, false, 0);
        PrimaryImage = Image;
        CreateDataTransformationMatrices();
        LoadTo3DTexture();
    }

    /// <include file='.\WelroVo.net.xml' path='//NewInV8.41[@name="DicomVolume-DicomVolume(IEnumerable)"]/*'/>
    public DicomVolume(IEnumerable<DicomImage> Images) : this(Images, 1)
    {
    }

    /// <exclude />
    internal DicomVolume(IEnumerable<DicomImage> Images, int ImagesToReconstruct)
    {
        PrimaryImage = Images.First();
        if(Images.Count() == 1)
        {
            Construct(PrimaryImage.FrameCount, true, PrimaryImage, null, ImagesToReconstruct, false, 0);
        }
        else
        {
            Construct(Images.Count(), false, null, Images, ImagesToReconstruct, false, 0);
        }
        CreateDataTransformationMatrices();
        LoadTo3DTexture();
    }

    #region HTML documentation
    /// <summary>Represents the X,Y,Z extents from the centre.</summary>
    /// 
    /// <dominoapi/>
    /// <csmember> 
    /// <attribution>
    /// <para> Public Property Extent As Media3D.Point3D
    /// </para>
    /// </attribution> 
    /// <para> [C#] public Media3D.Point3D Extent {get; set;}
    /// </para>
    /// <para>
    /// </para>
    /// </csmember>
    #endregion
    public Media3D.Point3D Extent
    {
        get { return _BoundingBox; }
        set { _BoundingBox = value; }
    }

    #region HTML documentation
    /// <summary>After building data volume, this is the minimum size of a voxel.</summary>
    /// 
    /// <dominoapi/>
    /// <internalmember> 
    /// </internalmember>
    #endregion
    internal float MinVoxelSize
    {
        get
        {
            return Math.Min(VoxelScale[0],
                            Math.Min(VoxelScale[1], VoxelScale[2]));
        }
    }

    internal DicomImage PrimaryImage { get; private set; }

    void CreateDataTransformationMatrices()
    {
        ColumnCount = slices[0].Width;
        RowCount = slices[0].Height;
        SliceCount = slices.Count;
        // Row direction crossed with column direction gives the normal of the image plane, which
        // is the slice-stacking axis.
        var cross = SharpDX.Vector3.Cross(slices[0].RowDirection, slices[0].ColumnDirection);
        cross.Normalize();

        SharpDX.Vector3 iop_dir_depth;
        // A lone slice has no neighbour to measure, so its depth step falls back to SpacingY along
        // z.
        if(slices.Count != 1)
            iop_dir_depth = slices[1].ImagePosition - slices[0].ImagePosition;
        else
            iop_dir_depth = new SharpDX.Vector3(0, 0, slices[0].SpacingY);

        // Projecting the step between the first two slices onto the normal gives the slice
        // spacing; its sign depends on slice order, hence the Abs below.
        var pixel_spacing_z = SharpDX.Vector3.Dot(cross, iop_dir_depth);

        VoxelScale.X = slices[0].SpacingY;
        VoxelScale.Y = slices[0].SpacingX;
        VoxelScale.Z = Math.Abs(pixel_spacing_z);

        // Each row maps a unit texture axis onto the whole volume along that axis. Row3 stretches
        // the first-to-last distance by SliceCount/(SliceCount-1): for slices at z 0, 2 and 4 it
        // becomes 4*3/2 = 6, which is three slices of 2 each.
        VoxelToWorld = new SharpDX.Matrix
        {
            Row1 = new SharpDX.Vector4(slices[0].RowDirection * VoxelScale.X * ColumnCount, 0),
            Row2 = new SharpDX.Vector4(slices[0].ColumnDirection * VoxelScale.Y * RowCount, 0),
            Row3 = new SharpDX.Vector4((slices[slices.Count - 1].ImagePosition - slices[0].ImagePosition) * SliceCount / (SliceCount - 1), 0),
            Row4 = new SharpDX.Vector4(slices[0].ImagePosition, 1)
        };
        // With SharpDX row vectors the translation is applied first, so the coordinate 0.5/N maps
        // to the first slice's ImagePosition; for 512 columns, u = 0.5/512 lands on the centre of
        // voxel 0.
        VoxelToWorld =
            SharpDX.Matrix.Translation(
                -0.5f / ColumnCount, -0.5f / RowCount, -0.5f / SliceCount)
            * VoxelToWorld;
        WorldToVoxel = MatrixExtensions.Inverted(VoxelToWorld);

        var x_min = Single.MaxValue;
        var y_min = Single.MaxValue;
        var z_min = Single.MaxValue;
        var x_max = Single.MinValue;
        var y_max = Single.MinValue;
        var z_max = Single.MinValue;

        // The eight corners of the unit cube are transformed to find the world-space axis-aligned
        // bounds.
        for(int dz = 0; dz <= 1; ++dz)
            for(int dy = 0; dy <= 1; ++dy)
                for(int dx = 0; dx <= 1; ++dx)
                {
                    var corner = SharpDX.Vector3.TransformCoordinate(
                        new SharpDX.Vector3(dx, dy, dz),
                        VoxelToWorld);
                    x_min = Math.Min(x_min, corner.X);
                    x_max = Math.Max(x_max, corner.X);
                    y_min = Math.Min(y_min, corner.Y);
                    y_max = Math.Max(y_max, corner.Y);
                    z_min = Math.Min(z_min, corner.Z);
                    z_max = Math.Max(z_max, corner.Z);
                }

        Centre = new Media3D.Point3D((x_min + x_max) / 2, (y_min + y_max) / 2, (z_min + z_max) / 2);
        // Extent receives the full width on each axis (max minus min).
        Extent = new Media3D.Point3D(x_max - x_min, y_max - y_min, z_max - z_min);
    }

    private void Construct(int ImageCount, bool FromSingleImage, DicomImage FirstImage, IEnumerable<DicomImage> Images, int ImagesToReconstruct, bool EvenSpacing, float Spacing)
    {
        List<DicomImage> imageList = Images != null ? Images.ToList() : null;

        // Slices are built concurrently and added in arbitrary order, so adding to the list needs
        // the lock and the list needs the Sort after the loop.
        Parallel.For(0, ImageCount, i =>
        {
            var slice = new ImageSlice(FromSingleImage ? FirstImage : imageList[i], FromSingleImage, i);
            lock(slices)
                slices.Add(slice);
        });
        slices.Sort();

        if(EvenSpacing && slices.Count > 1)
        {
            // A Spacing of zero means the smallest nonzero gap between neighbouring offsets is
            // used, which skips duplicates; offsets 0, 0, 2.5 and 5 give 2.5.
            if(Spacing == 0)
            {
                Spacing = Single.MaxValue;
                for(int idx = 1; idx < slices.Count; ++idx)
                {
                    float zSpacing = Math.Abs(slices[idx].Offset - slices[idx - 1].Offset);
                    if(zSpacing != 0)
                        Spacing = Math.Min(Spacing, zSpacing);
                }
            }

            List<ImageSlice> separatedSlices = new List<ImageSlice>();
            // This steps from the first offset to the last plus half a step, cloning the nearest
            // slice at each target. Offsets 0, 3 and 5 with spacing 2 give targets 0, 2, 4 and 6,
            // filled from the slices at 0, 3, 3 and 5.
            for(float expected_next_location = slices[0].Offset;
                expected_next_location <= slices[ImageCount - 1].Offset + Spacing / 2;
                expected_next_location += Spacing)
            {
                // Because the comparison is strictly less-than, a tie keeps the earlier slice.
                ImageSlice nearest = slices[0];
                foreach(ImageSlice slice in slices)
                    if(Math.Abs(slice.Offset - expected_next_location) < Math.Abs(nearest.Offset - expected_next_location))
                        nearest = slice;
                separatedSlices.Add(nearest.CloneAt(slices[0], expected_next_location));
            }
            slices = separatedSlices;
        }

        VerifyDataConsistency();
    }

    /// <summary>
    /// Requires every slice to match the first in orientation, pixel spacing, BitsStored, height
    /// and width, each raising its own exception code; fewer than two slices pass unchecked.
    /// </summary>
    private void VerifyDataConsistency()
    {
        int count = slices.Count;
        if(count < 2)
            return;
        for(int idx = 1; idx < count; ++idx)
        {
            for(int k = 0; k < 3; ++k)
            {
                if(DicomHelpers.FloatsDiffer(slices[idx].RowDirection[k], slices[0].RowDirection[k]))
                    throw new DicomException(532);
                if(DicomHelpers.FloatsDiffer(slices[idx].ColumnDirection[k], slices[0].ColumnDirection[k]))
                    throw new DicomException(532);
                // Each position must lie within 1 of the linear interpolation between the first
                // and last slices; with count 3 and idx 1, the expected position is (p0 + p2) / 2.
                if(Math.Abs((slices[0].ImagePosition[k] * (count - idx - 1) + slices[count - 1].ImagePosition[k] * idx) / (count - 1) - slices[idx].ImagePosition[k]) > 1)
                    throw new DicomException(533);
            }
            if(DicomHelpers.FloatsDiffer(slices[idx].SpacingY, slices[0].SpacingY))
                throw new DicomException(534);
            if(DicomHelpers.FloatsDiffer(slices[idx].SpacingX, slices[0].SpacingX))
                throw new DicomException(534);
            if(DicomHelpers.FloatsDiffer((float)slices[idx].BitsStored, (float)slices[0].BitsStored))
                throw new DicomException(535);
            if(DicomHelpers.FloatsDiffer((float)slices[idx].Height, (float)slices[0].Height))
                throw new DicomException(536);
            if(DicomHelpers.FloatsDiffer((float)slices[idx].Width, (float)slices[0].Width))
                throw new DicomException(536);
        }
    }

    #region HTML documentation
    /// <exclude />
    #endregion
    ~DicomVolume()
    {
        // This is the finalizer path, so it passes false to Dispose.
        Dispose(false);
    }
}
