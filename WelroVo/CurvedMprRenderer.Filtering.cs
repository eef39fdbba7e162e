/*
 * Turns source textures into displayable or resampled textures by choosing a pixel shader and
 * passing it to RenderToSize or CreateOverlayTarget, and uploads voxel-space clipping planes for
 * 3D rendering. ApplySmoothing, ApplyFilter and BuildClipPlanes do their device-context work
 * through a RenderContext taken from State inside a using block. ApplyFilter decides between a GPU
 * smoothing shader and an explicit weighted filter whose weights it uploads first. BuildClipPlanes
 * fills pixel-shader lookup tables at slots 2, 11 and 12.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo;
using WelroVo.Enums;

internal partial class CurvedMprRenderer : SharpDX.DisposeCollector, IViewerSurface, IDisposable
{
  /// <summary>
  /// Converts the texture to display format, replacing the caller's texture through ref, with a
  /// colour-table shader when the image has a colour table and a float-to-RGBA shader otherwise.
  /// </summary>
  internal void RenderImage(ViewState view, DicomImage image, ref RenderState state, ref TextureWrapper texture)
  {
    // A texture already in display format has been converted, so a second pass is skipped.
    if (texture.Description.Format == GraphicsDevice.GetDisplayFormat())
      return;
    if (image.ColourTable == null)
    {
      texture = this.RenderToSize(new Size?(view.GetSize()), this.GetDeviceState().psFloatToRGBA, texture, state, GraphicsDevice.GetDisplayFormat(), null, true, 1, 1, false);
    }
    else
    {
      // The table is uploaded before the shader that reads it is bound for the render.
      image.UploadColourTable(this);
      texture = this.RenderToSize(new Size?(view.GetSize()), this.GetDeviceState().psColourTable, texture, state, GraphicsDevice.GetDisplayFormat(), null, true, 1, 1, false);
    }
  }

  /// <summary>
  /// Same early return as RenderImage, but the output uses the view's pixel format rather than the
  /// display format.
  /// </summary>
  internal void RenderRescaled(ViewState view, DicomImage image, ref RenderState state, ref TextureWrapper texture)
  {
    if (texture.Description.Format == GraphicsDevice.GetDisplayFormat())
      return;
    // Full opacity and zero offset are forced for the rescale pass, and because state is passed by
    // ref the caller sees these values afterwards.
    state.Opacity = 1f;
    state.Offset = 0.0f;
    texture = this.RenderToSize(new Size?(view.GetSize()), this.GetDeviceState().psFloatRescale, texture, state, view.GetPixelFormat(), null, true, 1, 1, false);
  }

  private TextureWrapper CreateTexture(SharpDX.Direct3D11.Texture2DDescription description)
  {
    return new TextureWrapper(this.GetRenderer().D3dDevice, description);
  }

  private TextureWrapper CreateTextureFromData(
    SharpDX.Direct3D11.Texture2DDescription description,
    SharpDX.DataRectangle data)
  {
    return new TextureWrapper(this.GetRenderer().D3dDevice, description, data);
  }

  /// <summary>
  /// Draws the texture as a quad at the view's top-left corner with the GPU smoothing shader.
  /// </summary>
  internal void ApplySmoothing(TextureWrapper texture, ImageFrame request, ViewState view)
  {
    RenderState state = RenderState.CreateFromImage(request.Image, view);
    // Quad scale comes from the frame count, so 50 frames gives 0.5.
    float scale = view.GetFrameCount() / 100f;
    Rectangle bounds = view.GetBounds();
    Matrix transform = new Matrix();
    transform.Translate(bounds.Left, bounds.Top);
    Rectangle sourceRect = new Rectangle(0, 0, texture.Description.Width, texture.Description.Height);
    // A zero Size2D matches the GPU smoothing path in ApplyFilter.
    state.Size2D = SharpDX.Vector2.Zero;
    using (RenderContext context = this.State)
    {
      SharpDX.Direct3D11.DeviceContext1 deviceContext = context.d3dContext;
      deviceContext.PixelShader.Set(this.GetDeviceState().ps2DGPUSmoothing);
      this.BindShaderResource(texture, 0, context);
      PointF[] corners = this.TransformPoints(ref state, sourceRect, transform);
      this.BindQuadVertices(scale, deviceContext, corners);
      deviceContext.InputAssembler.InputLayout = this.GetDeviceState().Layout2D;
      deviceContext.VertexShader.Set(this.GetDeviceState().vertexShader2D);
      // The 3D image is passed only when the request holds a DicomImage3D; other images pass null.
      this.DrawQuad(view.GetClipBounds(), ref state, this.GetRenderTargetView(), this.GetClipRectangle(), request.Image is DicomImage3D ? request.GetImage3D() : null);
    }
  }

  internal void EnableBlending(SharpDX.Direct3D11.DeviceContext1 deviceContext)
  {
    deviceContext.OutputMerger.SetBlendState(this.GetRenderer().BlendState, new SharpDX.Mathematics.Interop.RawColor4?(), -1);
  }

  internal void DisableBlending(SharpDX.Direct3D11.DeviceContext1 deviceContext)
  {
    deviceContext.OutputMerger.SetBlendState(null, new SharpDX.Mathematics.Interop.RawColor4?(), -1);
  }

  /// <summary>
  /// Wraps one texture in an item list covering its full size and filters it; the caller's texture
  /// is disposed here, so only the returned texture may be used afterwards.
  /// </summary>
  internal TextureWrapper FilterTexture(
    TextureWrapper texture,
    ImageFrame request,
    Size size,
    RenderState state,
    Matrix transform,
    bool mipmapped)
  {
    TextureWrapper result;
    using (RenderItemList items = new RenderItemList())
    {
      Rectangle bounds = new Rectangle(0, 0, texture.Description.Width, texture.Description.Height);
      items.AddItem(texture, bounds);
      if (texture != null)
        texture.Dispose();
      result = this.ApplyFilter(items, request, size, state, transform, mipmapped);
    }
    return result;
  }

  /// <summary>
  /// Picks a shader from the zoom and filter mode, uploads filter weights when needed, and renders
  /// the items into a new target at the given size.
  /// </summary>
  internal TextureWrapper ApplyFilter(
    RenderItemList items,
    ImageFrame request,
    Size size,
    RenderState state,
    Matrix transform,
    bool mipmapped)
  {
    // An R16_UNorm source always takes the GPU path through gpuPath below.
    bool isFloat = items.TextureDescription.Format == SharpDX.DXGI.Format.R16_UNorm;
    // Zoom above 1 uses the magnification mode; a zoom of exactly 1, such as 2 then 1, falls to
    // the minification mode.
    FilterMode filterMode = DicomGlobal.Zoom(transform) > 1f ? request.Image.MagnificationMode : request.Image.MinificationMode;
    bool useGpu;
    if (filterMode == FilterMode.MovingAverage || filterMode == default(FilterMode) || filterMode == FilterMode.Gpu)
      useGpu = true;
    else
      useGpu = DicomHelpers.IsIdentityMatrix(transform);
    bool gpuPath = useGpu | isFloat;
    // A registry word above 0 selects the colour-clamping variant of the explicit shader.
    bool colourClamping = DicomGlobal.GetRegWord("Shader2DColourClamping", 0) > 0;
    SharpDX.Direct3D11.PixelShader shader;
    if (gpuPath)
    {
      state.Size2D = SharpDX.Vector2.Zero;
      shader = isFloat ? this.GetDeviceState().ps2DGPUSmoothingFloat : this.GetDeviceState().ps2DGPUSmoothing;
    }
    else
    {
      SharpDX.Vector4[] weights;
      SharpDX.Vector2 size2D;
      // A custom smoothing function on the image replaces the built-in weights and also supplies
      // Size2D.
      if (request.Image.CustomSmoothingFunction != null)
        weights = request.Image.CustomSmoothingFunction(out size2D, filterMode, 256);
      else
        weights = this.ComputeFilterWeights(256, filterMode, request.Image.CubicSplineAlpha, out size2D);
      state.Size2D = size2D;
      // 256 Vector4 weights at 16 bytes each make a 4096-byte constant buffer, bound to
      // pixel-shader slot 1 before its contents are written.
      using (SharpDX.Direct3D11.Buffer buffer = new SharpDX.Direct3D11.Buffer(this.GetDevice(), SharpDX.Utilities.SizeOf<SharpDX.Vector4>() * 256, SharpDX.Direct3D11.ResourceUsage.Default, SharpDX.Direct3D11.BindFlags.ConstantBuffer, SharpDX.Direct3D11.CpuAccessFlags.None, SharpDX.Direct3D11.ResourceOptionFlags.None, 0))
      {
        using (RenderContext context = this.State)
        {
          context.d3dContext.PixelShader.SetConstantBuffer(1, buffer);
          context.d3dContext.UpdateSubresource<SharpDX.Vector4>(weights, buffer, 0, 0, 0, null);
        }
      }
      shader = colourClamping ? this.GetDeviceState().ps2DExplicitSmoothingColourClamping : this.GetDeviceState().ps2DExplicitSmoothing;
    }
    // Mipmapping is requested through the negated flag passed as the seventh argument.
    return this.CreateOverlayTarget(size, shader, items, state, items.TextureDescription.Format, transform, !mipmapped, 1, 1, false);
  }

  /// <summary>
  /// Resamples to the given size with an identity matrix, using the float smoothing shader for
  /// R16_UNorm and the regular one otherwise.
  /// </summary>
  internal TextureWrapper ResampleTexture(TextureWrapper texture, Size size, SharpDX.DXGI.Format format)
  {
    SharpDX.Direct3D11.PixelShader shader = format == SharpDX.DXGI.Format.R16_UNorm ? this.GetDeviceState().ps2DGPUSmoothingFloat : this.GetDeviceState().ps2DGPUSmoothing;
    RenderState state = RenderState.CreateFromSize(size);
    return this.RenderToSize(new Size?(size), shader, texture, state, format, new Matrix(), true, 1, 1, true);
  }

  private void BuildClipPlanes(ImageFrame request)
  {
    DicomImage3D image3D = request.GetImage3D();
    // Two opposite planes per axis, with offsets 1 and 0, come first; cut planes, slab planes and
    // the optional front plane follow in that order.
    List<SharpDX.Vector4> planes = new List<SharpDX.Vector4>()
    {
      new SharpDX.Vector4(1f, 0.0f, 0.0f, 1f),
      new SharpDX.Vector4(-1f, 0.0f, 0.0f, 0.0f),
      new SharpDX.Vector4(0.0f, 1f, 0.0f, 1f),
      new SharpDX.Vector4(0.0f, -1f, 0.0f, 0.0f),
      new SharpDX.Vector4(0.0f, 0.0f, 1f, 1f),
      new SharpDX.Vector4(0.0f, 0.0f, -1f, 0.0f)
    };
    foreach (SharpDX.Vector4 plane in image3D.CutPlanes)
      planes.Add(TransformPlane(plane, image3D.Volume.WorldToVoxel));
    // Slab planes are added as returned, without the world-to-voxel transform applied to cut
    // planes.
    planes.AddRange(image3D.GetSlabPlanes());
    float frontOffset = 50f;
    // Only perspective views get an extra front plane.
    if (!image3D.ParallelView)
    {
      SharpDX.Vector3 normal = -image3D.ScreenNormal();
      SharpDX.Vector4 origin = SharpDX.Vector3.Transform(SharpDX.Vector3.Zero, image3D.DisplayToWorld);
      // The plane passes through origin minus normal times 50, which lies 50 units from the
      // display origin when the normal has unit length.
      float distance = SharpDX.Vector3.Dot(normal, (SharpDX.Vector3) origin - normal * frontOffset);
      planes.Add(TransformPlane(new SharpDX.Vector4(normal, distance), image3D.Volume.WorldToVoxel));
    }
    using (RenderContext context = this.State)
    {
      this.UploadLookupTable<SharpDX.Vector4>(planes, 2, SharpDX.DXGI.Format.R32G32B32A32_Float, context.d3dContext.PixelShader);
      // The invert list always starts with three planes at offsets of 10000 before the image's own
      // invert planes.
      List<SharpDX.Vector4> invertPlanes = new List<SharpDX.Vector4>()
      {
        new SharpDX.Vector4(1f, 0.0f, 0.0f, 10000f),
        new SharpDX.Vector4(-1f, 0.0f, 0.0f, -10000f),
        new SharpDX.Vector4(0.0f, 1f, 0.0f, 10000f)
      };
      foreach (SharpDX.Vector4 plane in image3D.InvertPlanes)
        invertPlanes.Add(TransformPlane(plane, image3D.Volume.WorldToVoxel));
      this.UploadLookupTable<SharpDX.Vector4>(invertPlanes, 11, SharpDX.DXGI.Format.R32G32B32A32_Float, context.d3dContext.PixelShader);
      List<SharpDX.Vector4> polygonPlanes = new List<SharpDX.Vector4>();
      foreach (SharpDX.Vector4 plane in image3D.CutPolygon)
        polygonPlanes.Add(TransformPlane(plane, image3D.Volume.WorldToVoxel));
      this.UploadLookupTable<SharpDX.Vector4>(polygonPlanes, 12, SharpDX.DXGI.Format.R32G32B32A32_Float, context.d3dContext.PixelShader);
    }
  }

  /// <summary>
  /// Moves a plane (normal, d) through a matrix: the point normal*d is transformed directly and the
  /// normal by the inverse transpose, then renormalised; for example (1,0,0,2) under a translation
  /// of 3 along x becomes (1,0,0,5).
  /// </summary>
  private static SharpDX.Vector4 TransformPlane(SharpDX.Vector4 plane, SharpDX.Matrix matrix)
  {
    SharpDX.Vector4 point = new SharpDX.Vector4((SharpDX.Vector3) plane * plane.W, 1f);
    SharpDX.Vector4 normal = new SharpDX.Vector4((SharpDX.Vector3) plane, 0.0f);
    SharpDX.Vector3 transformedPoint = (SharpDX.Vector3) SharpDX.Vector4.Transform(point, matrix);
    SharpDX.Vector3 transformedNormal = (SharpDX.Vector3) SharpDX.Vector4.Transform(normal, SharpDX.Matrix.Transpose(SharpDX.Matrix.Invert(matrix)));
    transformedNormal.Normalize();
    return new SharpDX.Vector4(transformedNormal, SharpDX.Vector3.Dot(transformedNormal, transformedPoint));
  }
}
