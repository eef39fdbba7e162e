namespace WelroVo;

using Media3D = System.Windows.Media.Media3D;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

// The Direct3D side of the volume: sizes, world/texture matrices and the 3-D textures that the
// GPU renderer (DicomImage3D, CurvedMprRenderer) draws from. The geometry comes from the fields
// that CreateDataTransformationMatrices fills (Dimensions, OrientationMatrix, InverseMatrix).
public partial class DicomVolume : SharpDX.DisposeCollector
{
    private const int MaxTextureSize = 2048;
    private static readonly object LockObject = new object();

    internal SharpDX.Direct3D11.Texture3D[] VolumeTextures;

    internal int ColumnCount
    {
        get { return Dimensions[0]; }
    }

    internal int RowCount
    {
        get { return Dimensions[1]; }
    }

    internal int SliceCount
    {
        get { return Dimensions[2]; }
    }

    /// <summary>
    /// Maps the unit cube of texture coordinates onto the volume. Each voxel centre ((i+0.5)/N)
    /// lands on its image position: with 512 columns, x = 0.5/512 is the centre of the first pixel.
    /// </summary>
    internal SharpDX.Matrix VoxelToWorld
    {
        get
        {
            return SharpDX.Matrix.Scaling(ColumnCount, RowCount, SliceCount)
                * SharpDX.Matrix.Translation(-0.5f, -0.5f, -0.5f)
                * new SharpDX.Matrix(OrientationMatrix);
        }
    }

    /// <summary>The inverse of VoxelToWorld: patient co-ordinates to texture co-ordinates.</summary>
    internal SharpDX.Matrix WorldToVoxel
    {
        get
        {
            return new SharpDX.Matrix(InverseMatrix)
                * SharpDX.Matrix.Translation(0.5f, 0.5f, 0.5f)
                * SharpDX.Matrix.Scaling(1f / ColumnCount, 1f / RowCount, 1f / SliceCount);
        }
    }

    /// <summary>The 3-D textures of the volume, made from the slices on first use.</summary>
    internal SharpDX.Direct3D11.Texture3D[] Textures
    {
        get
        {
            if(VolumeTextures == null)
                LoadTo3DTexture();
            return VolumeTextures;
        }
    }

    #region HTML documentation
    /// <summary>Indicates the centre point of the volume.</summary>
    /// 
    /// <dominoapi/>
    /// <csmember> 
    /// <attribution>
    /// <para> Public ReadOnly Property Centre As Media3D.Point3D
    /// </para>
    /// </attribution> 
    /// <para> [C#] public Media3D.Point3D Centre {get;}
    /// </para>
    /// <para>
    /// </para>
    /// </csmember>
    #endregion
    public Media3D.Point3D Centre
    {
        get
        {
            var centre = (Corners().Aggregate(SharpDX.Vector3.Min) + Corners().Aggregate(SharpDX.Vector3.Max)) / 2;
            return new Media3D.Point3D(centre.X, centre.Y, centre.Z);
        }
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

    /// <summary>The largest X, Y or Z span of the axis-aligned box around the volume.</summary>
    internal float MaxExtent
    {
        get
        {
            var extent = Corners().Aggregate(SharpDX.Vector3.Max) - Corners().Aggregate(SharpDX.Vector3.Min);
            return Math.Max(extent.X, Math.Max(extent.Y, extent.Z));
        }
    }

    void LoadTo3DTexture()
    {
        using(var renderer = new CurvedMprRenderer())
        {
            // Error 719 is raised when the renderer is not attached.
            if(!renderer.IsAttached(null))
                throw new DicomException(null, 719);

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
            var request = new ImageFrame(Slices[0].Image, Slices[0].FrameIndex, null);
            var sampler = RenderState.CreateFromImage(request.Image, null);

            int frameHeight, frameWidth, Height, Width;
            int slicesPerChunk = Math.Min(SliceCount, MaxTextureSize);

            using(var items = renderer.RenderFrame(request, sampler, RenderOptions.Left, false, null, false))
            {
                sliceTextures[0] = items.Single().GetInner();
                // Frames are rendered at the image size, which a decimated volume does not share.
                frameHeight = sliceTextures[0].Description.Height;
                frameWidth = sliceTextures[0].Description.Width;
                Height = Math.Min(frameHeight, MaxTextureSize);
                Width = Math.Min(frameWidth, MaxTextureSize);
                for(int i = 0; i < VolumeTextures.Length; ++i)
                {
                    // Collect registers each texture with the DisposeCollector base. Dispose below
                    // also releases them.
                    VolumeTextures[i] = Collect(new SharpDX.Direct3D11.Texture3D(renderer.GetDevice(), new SharpDX.Direct3D11.Texture3DDescription
                    {
                        Height = Height,
                        Width = Width,
                        Depth = slicesPerChunk,
                        Format = sliceTextures[0].Description.Format,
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
            var transform = new System.Drawing.Drawing2D.Matrix((float)Width / frameWidth, 0f, 0f, (float)Height / frameHeight, 0f, 0f);
            // Resampling happens only when a frame differs from the texture size in either
            // direction. In that case slice 0 must also go through the filter, so its unfiltered
            // texture is released and the loop starts at 0.
            bool resample = Height != frameHeight || Width != frameWidth;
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
                var sliceRequest = new ImageFrame(Slices[i].Image, Slices[i].FrameIndex, null);
                var sliceState = RenderState.CreateFromImage(sliceRequest.Image, null);
                using(var sliceItems = renderer.RenderFrame(sliceRequest, sliceState, RenderOptions.Left, false, null, false))
                {
                    if(resample)
                        sliceTextures[i] = renderer.ApplyFilter(sliceItems, sliceRequest, new Size(Width, Height), sampler, transform, false);
                    else
                        sliceTextures[i] = sliceItems.Single().GetInner();
                }
            });

            using(var context = renderer.State)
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
                    context.d3dContext.CopySubresourceRegion(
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

    // The eight corners of the unit cube, passed through VoxelToWorld.
    private IEnumerable<SharpDX.Vector3> Corners()
    {
        var transform = VoxelToWorld;
        for(int col = 0; col < 2; ++col)
            for(int row = 0; row < 2; ++row)
                for(int slice = 0; slice < 2; ++slice)
                    yield return SharpDX.Vector3.TransformCoordinate(new SharpDX.Vector3(col, row, slice), transform);
    }

    internal IEnumerable<Media3D.Point3D> Points()
    {
        return Corners().Select(corner => new Media3D.Point3D(corner.X, corner.Y, corner.Z));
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

    internal partial class Slice
    {
        // The image and 1-based frame the slice was read from; the GPU textures render them.
        internal DicomImage Image;
        internal int FrameIndex;
    }
}
