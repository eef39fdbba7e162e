namespace WelroVo;

using Media3D = System.Windows.Media.Media3D;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

public class DicomVolume : SharpDX.DisposeCollector
{
    private const int MaxTextureSize = 2048;
    private static readonly object LockObject = new object();

    public DicomVolume(DicomImage Image) : this(Image, 1)
    {
    }

    internal SharpDX.Vector3 VoxelScale;
    internal SharpDX.Direct3D11.Texture3D[] VolumeTextures;
    internal SharpDX.Matrix VoxelToWorld;
    internal int ColumnCount;
    internal int RowCount;
    internal int SliceCount;
    internal SharpDX.Matrix WorldToVoxel;

    /// <include file='.\WelroVo.net.xml' path='//NewInV8.41[@name="DicomVolume-DicomVolume(IEnumerable-Boolean-Single)"]/*'/>
    public DicomVolume(IEnumerable<DicomImage> Images, bool EvenSpacing, float Spacing)
    {
        PrimaryImage = Images.First();
        // A single image is treated as multi-frame, with one slice per frame.
        if(Images.Count() == 1)
        {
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
    internal List<ImageSlice> slices = new List<ImageSlice>();
    private Media3D.Point3D _Centre;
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
    /// <summary>Indicates the centre point of the volume.</summary>
    /// 
    /// <dominoapi/>
    /// <csmember> 
    /// <attribution>
    /// <para> Public Property Centre As Media3D.Point3D
    /// </para>
    /// </attribution> 
    /// <para> [C#] public Media3D.Point3D Centre {get; set;}
    /// </para>
    /// <para>
    /// </para>
    /// </csmember>
    #endregion
    public Media3D.Point3D Centre
    {
        get { return _Centre; }
        set { _Centre = value; }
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
    /// <summary>Specifies the colouring to use for each border of the volume.</summary>
    /// <param name="Top">Top colour.</param>
    /// <param name="Bottom">Bottom colour.</param>
    /// <param name="Left">Left colour.</param>
    /// <param name="Right">Right colour.</param>
    /// <remarks>
    ///     <para>Please see <see cref="WelroVo.DicomVolume"/> for additional information.
    ///     </para>
    /// </remarks>
    /// 
    /// <dominoapi/>
    /// <csmember> 
    /// <attribution>
    /// <para> Public Function SetBorderColour(Top As Color, Bottom As Color, Left As Color, Right As Color) As Void
    /// </para>
    /// </attribution> 
    /// <para> [C#] public void SetBorderColour(Color Top, Color Bottom, Color Left, Color Right);
    /// </para>
    /// <para>
    /// </para>
    /// </csmember>
    #endregion
    public void SetBorderColour(Color Top, Color Bottom, Color Left, Color Right)
    {
        VolumeTopColour = Top;
        VolumeBottomColour = Bottom;
        VolumeLeftColour = Left;
        VolumeRightColour = Right;
    }

    #region HTML documentation
    /// <summary>With optional parameters set, represents colour to draw volume border.</summary>
    /// 
    /// <dominoapi/>
    /// <internalmember> 
    /// </internalmember>
    #endregion
    internal Color? VolumeTopColour { get; set; }

    #region HTML documentation
    /// <summary>With optional parameters set, represents colour to draw volume border.</summary>
    /// 
    /// <dominoapi/>
    /// <internalmember> 
    /// </internalmember>
    #endregion
    internal Color? VolumeBottomColour { get; set; }

    #region HTML documentation
    /// <summary>With optional parameters set, represents colour to draw volume border.</summary>
    /// 
    /// <dominoapi/>
    /// <internalmember> 
    /// </internalmember>
    #endregion
    internal Color? VolumeLeftColour { get; set; }

    #region HTML documentation
    /// <summary>With optional parameters set, represents colour to draw volume border.</summary>
    /// 
    /// <dominoapi/>
    /// <internalmember> 
    /// </internalmember>
    #endregion
    internal Color? VolumeRightColour { get; set; }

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
            // This is the smallest of the three voxel dimensions.
            return Math.Min(VoxelScale[0],
                            Math.Min(VoxelScale[1], VoxelScale[2]));
        }
    }

    internal DicomImage PrimaryImage { get; private set; }

    internal float MaxExtent
    {
        get { return (float)Math.Max(Extent.X, Math.Max(Extent.Y, Extent.Z)); }
    }

    void LoadTo3DTexture()
    {
        using(var renderer = new CurvedMprRenderer())
        {
            // Error 719 is raised when the renderer is not attached.
            if(!renderer.IsAttached(null))
                throw new DicomException((DataElementCodec)null, 719);

            // Ceiling division gives the number of texture blocks needed along each axis. For
            // example, 3000 columns need 2 blocks because each texture is at most 2048 wide.
            int nX = (ColumnCount + MaxTextureSize - 1) / MaxTextureSize;
            int nY = (RowCount + MaxTextureSize - 1) / MaxTextureSize;
            int nZ = (SliceCount + MaxTextureSize - 1) / MaxTextureSize;
            int n3DTextures = nX * nY * nZ;
            VolumeTextures = new SharpDX.Direct3D11.Texture3D[n3DTextures];
            var sliceTextures = new TextureWrapper[SliceCount];

            // The first slice is rendered once here to find the pixel format that every volume
            // texture must share.
            var request = new ImageFrame(slices[0].Image, slices[0].FrameIndex, null);
            var sampler = RenderState.CreateFromImage(request.Image, null);

            int Height = Math.Min(RowCount, MaxTextureSize);
            int Width = Math.Min(ColumnCount, MaxTextureSize);
            int slicesPerChunk = Math.Min(SliceCount, MaxTextureSize);

            using(var items = renderer.RenderFrame(request, sampler, RenderOptions.Left, false, null, false))
            {
                sliceTextures[0] = ((IEnumerable<RectangleHandle>)items).Single().GetInner();
                for(int i = 0; i < VolumeTextures.Length; ++i)
                {
                    // Collect registers each texture with the DisposeCollector base. Dispose below
                    // also releases them.
                    VolumeTextures[i] = Collect(new SharpDX.Direct3D11.Texture3D((SharpDX.Direct3D11.Device)renderer.GetDevice(), new SharpDX.Direct3D11.Texture3DDescription
                    {
                        Height = Height,
                        Width = Width,
                        Depth = slicesPerChunk,
                        Format = sliceTextures[0].Description().Format,
                        MipLevels = 0,
                        Usage = SharpDX.Direct3D11.ResourceUsage.Default,
                        BindFlags = SharpDX.Direct3D11.BindFlags.ShaderResource | SharpDX.Direct3D11.BindFlags.RenderTarget,
                        CpuAccessFlags = SharpDX.Direct3D11.CpuAccessFlags.None,
                        OptionFlags = SharpDX.Direct3D11.ResourceOptionFlags.GenerateMipMaps
                    }));
                }
            }

            // This scales source pixels to the target texture size used by the filter when frames
            // are larger than the texture limit.
            var transform = new System.Drawing.Drawing2D.Matrix((float)ColumnCount / Width, 0f, 0f, (float)Height / RowCount, 0f, 0f);
            // Resampling happens only when a frame exceeds the texture limit in either direction.
            // In that case slice 0 must also go through the filter, so its unfiltered texture is
            // released and the loop starts at 0.
            bool resample = Height != RowCount || Width != ColumnCount;
            // Without resampling, slice 0 reuses the texture rendered above to find the format, so
            // it is not rendered twice.
            int firstSlice = 1;
            if(resample)
            {
                firstSlice = 0;
                sliceTextures[0].Dispose();
            }

            // Each iteration writes only its own index of sliceTextures, so no locking is needed
            // here.
            Parallel.For(firstSlice, SliceCount, new ParallelOptions { MaxDegreeOfParallelism = DicomGlobal.ThreadCount }, i =>
            {
                var sliceRequest = new ImageFrame(slices[i].Image, slices[i].FrameIndex, null);
                var sliceState = RenderState.CreateFromImage(sliceRequest.Image, null);
                using(var sliceItems = renderer.RenderFrame(sliceRequest, sliceState, RenderOptions.Left, false, null, false))
                {
                    if(resample)
                        sliceTextures[i] = renderer.ApplyFilter(sliceItems, sliceRequest, new Size(Width, Height), sampler, transform, false);
                    else
                        sliceTextures[i] = ((IEnumerable<RectangleHandle>)sliceItems).Single().GetInner();
                }
            });

            using(var context = renderer.State())
            {
                int textureIndex = -1;
                int depthIndex = 0;
                for(int slice = 0; slice < SliceCount; ++slice)
                {
                    // Every 2048 slices, copying moves on to the next volume texture and restarts
                    // at depth 0.
                    if(slice % MaxTextureSize == 0)
                    {
                        textureIndex++;
                        depthIndex = 0;
                    }
                    ((SharpDX.Direct3D11.DeviceContext)context.Context).CopySubresourceRegion(
                        TextureWrapper.ToTexture2D(sliceTextures[slice]), 0, null,
                        VolumeTextures[textureIndex], 0, 0, 0, depthIndex++);
                    // Each slice texture is released as soon as it has been copied into the
                    // volume, so only one full copy is kept.
                    sliceTextures[slice].Dispose();
                }
                renderer.BindVolumeTextures(context, VolumeTextures);
            }
        }
    }

    void CreateDataTransformationMatrices()
    {
        ColumnCount = slices[0].Width;
        RowCount = slices[0].Height;
        SliceCount = slices.Count;
        // The cross product of the row and column directions is the slice normal.
        var cross = SharpDX.Vector3.Cross(slices[0].RowDirection, slices[0].ColumnDirection);
        cross.Normalize();

        SharpDX.Vector3 iop_dir_depth;
        // A single slice has no neighbour, so a depth step along z equal to SpacingY is assumed.
        if(slices.Count != 1)
            iop_dir_depth = slices[1].ImagePosition - slices[0].ImagePosition;
        else
            iop_dir_depth = new SharpDX.Vector3(0, 0, slices[0].SpacingY);

        // Projecting the step between slices onto the normal gives the signed slice spacing. Its
        // absolute value becomes the z voxel size.
        var pixel_spacing_z = SharpDX.Vector3.Dot(cross, iop_dir_depth);

        VoxelScale.X = slices[0].SpacingY;
        VoxelScale.Y = slices[0].SpacingX;
        VoxelScale.Z = Math.Abs(pixel_spacing_z);

        // These rows map the unit cube onto the whole volume. Row3 stretches the first-to-last
        // distance by SliceCount/(SliceCount-1) so it covers whole slices. With 11 slices and 10
        // units from first to last, each step is 1 and the row is 11 long.
        VoxelToWorld = new SharpDX.Matrix
        {
            Row1 = new SharpDX.Vector4(slices[0].RowDirection * VoxelScale.X * ColumnCount, 0),
            Row2 = new SharpDX.Vector4(slices[0].ColumnDirection * VoxelScale.Y * RowCount, 0),
            Row3 = new SharpDX.Vector4((slices[slices.Count - 1].ImagePosition - slices[0].ImagePosition) * SliceCount / (SliceCount - 1), 0),
            Row4 = new SharpDX.Vector4(slices[0].ImagePosition, 1)
        };
        // This shifts by half a voxel in unit-cube coordinates, so each voxel centre ((i+0.5)/N)
        // lands on its image position. With 512 columns, x = 0.5/512 maps to the centre of the
        // first pixel.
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

        // The eight corners of the unit cube are passed through VoxelToWorld and an axis-aligned
        // box is taken around them. This holds for oblique volumes too.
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
        // Extent is the full span of that box on each axis.
        Extent = new Media3D.Point3D(x_max - x_min, y_max - y_min, z_max - z_min);
    }

    private void Construct(int ImageCount, bool FromSingleImage, DicomImage FirstImage, IEnumerable<DicomImage> Images, int ImagesToReconstruct, bool EvenSpacing, float Spacing)
    {
        List<DicomImage> imageList = Images != null ? Images.ToList() : null;

        // Slices are built in parallel and added in any order. The lock is needed because List is
        // not thread-safe. The Sort below restores a defined order.
        Parallel.For(0, ImageCount, i =>
        {
            var slice = new ImageSlice(FromSingleImage ? FirstImage : imageList[i], FromSingleImage, i);
            lock(slices)
                slices.Add(slice);
        });
        slices.Sort();

        if(EvenSpacing && slices.Count > 1)
        {
            // A Spacing of 0 means using the smallest non-zero gap between neighbours. Duplicate
            // positions are ignored, so offsets 0, 2, 3 give a spacing of 1.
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
            // The loop bound runs half a step past the last offset. This keeps float rounding from
            // dropping the final slice.
            for(float expected_next_location = slices[0].Offset;
                expected_next_location <= slices[ImageCount - 1].Offset + Spacing / 2;
                expected_next_location += Spacing)
            {
                // This picks the nearest existing slice by offset. On a tie the earlier slice is
                // kept, because the test uses a strict less-than.
                ImageSlice nearest = slices[0];
                foreach(ImageSlice slice in slices)
                    if(Math.Abs(slice.Offset - expected_next_location) < Math.Abs(nearest.Offset - expected_next_location))
                        nearest = slice;
                // The chosen slice is cloned and placed at the expected location, so the output is
                // evenly spaced even when the input is not.
                separatedSlices.Add(nearest.CloneAt(slices[0], expected_next_location));
            }
            slices = separatedSlices;
        }

        VerifyDataConsistency();
    }

    private void VerifyDataConsistency()
    {
        int count = slices.Count;
        // With fewer than two slices there is nothing to compare.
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
                // Each slice must lie on the straight line from the first slice to the last, to
                // within 1 unit on each axis. The expected point is a weighted mix of the two
                // ends. For 5 slices at idx 2 it is (first*2 + last*2)/4, the midpoint.
                if(Math.Abs((slices[0].ImagePosition[k] * (count - idx - 1) + slices[count - 1].ImagePosition[k] * idx) / (count - 1) - slices[idx].ImagePosition[k]) > 1)
                    throw new DicomException(533);
            }
            // Pixel spacing, bits stored and frame size must match the first slice, or the slices
            // cannot share one texture.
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

    internal IEnumerable<Media3D.Point3D> Points()
    {
        var transform = VoxelToWorld;
        for(int col = 0; col < 2; ++col)
            for(int row = 0; row < 2; ++row)
                for(int slice = 0; slice < 2; ++slice)
                {
                    var corner = SharpDX.Vector3.TransformCoordinate(new SharpDX.Vector3(col, row, slice), transform);
                    yield return new Media3D.Point3D(corner.X, corner.Y, corner.Z);
                }
    }

    #region HTML documentation
    /// <exclude/>
    #endregion
    protected override void Dispose(bool disposing)
    {
        // The lock is static, so texture release is serialised across all volumes.
        lock(LockObject)
        {
            if(VolumeTextures != null)
                foreach(var i in VolumeTextures)
                    i.Dispose();
        }
        base.Dispose(disposing);
    }

    #region HTML documentation
    /// <exclude />
    #endregion
    ~DicomVolume()
    {
        // The finalizer passes false, so the base class knows this call comes from finalization.
        Dispose(false);
    }
}
