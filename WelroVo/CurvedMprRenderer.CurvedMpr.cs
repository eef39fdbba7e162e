/*
 * Renders a curved multiplanar reformat into an offscreen float texture with Direct3D 11, and
 * tabulates cubic filter weights. RenderCurvedMpr sizes the texture to the view's local bounds and
 * turns the VOI window into a scale and an offset. It then binds the curved-MPR shader, the curve
 * and the volume textures, draws an aspect-corrected quad into the texture and passes the texture
 * to RenderImage.
 */
using WelroVo;
using WelroVo.Enums;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System;
using System.Drawing;

#nullable disable
internal partial class CurvedMprRenderer : DisposeCollector, IViewerSurface, IDisposable
{
  /// <summary>
  /// Samples t evenly from 0 to 1 over count entries, each holding four tap weights in X..W. With
  /// count 1, t is 0/0 and becomes NaN. With count 0 the loop never runs and offset stays -0.5.
  /// </summary>
  internal Vector4[] ComputeFilterWeights(
    int count,
    FilterMode mode,
    float sharpness,
    out Vector2 offset)
  {
    Vector4[] weights = new Vector4[count];
    offset = new Vector2(-0.5f, -0.5f);
    for (int i = 0; i < count; ++i)
    {
      float t = i / (float) (count - 1);
      float t2 = t * t;
      float t3 = t * t2;
      switch (mode)
      {
        case FilterMode.BSpline:
          // Cubic B-spline basis, with X as the remainder so that each row sums to 1. t = 0 gives
          // (1/6, 2/3, 1/6, 0) and t = 1 gives (0, 1/6, 2/3, 1/6).
          weights[i].W = t3 / 6f;
          weights[i].Z = (float) (DicomHelpers.Cube((double) (t + 1f)) / 6.0 - t3 * 2f / 3f);
          weights[i].Y = (float) (DicomHelpers.Cube((double) (t - 1f)) * 2.0 / 3.0 + DicomHelpers.Cube((double) (2f - t)) / 6.0);
          weights[i].X = 1f - weights[i].W - weights[i].Y - weights[i].Z;
          break;
        case FilterMode.CubicSpline:
          // Sharpness is the free parameter a. For any a, t = 0 gives (0, 1, 0, 0) and t = 1 gives
          // (0, 0, 1, 0).
          float a = sharpness;
          weights[i].W = -a * t3 + a * t2;
          weights[i].Z = (-a - 2f) * t3 + (2f * a + 3f) * t2 - a * t;
          weights[i].Y = (a + 2f) * t3 - (a + 3f) * t2 + 1f;
          weights[i].X = 1f - weights[i].W - weights[i].Y - weights[i].Z;
          break;
        case FilterMode.MovingAverage:
          weights[i].X = 0.25f;
          weights[i].Y = 0.25f;
          weights[i].Z = 0.25f;
          weights[i].W = 0.25f;
          break;
        case FilterMode.BSpline2:
          // These four polynomials sum to exactly 1 for every t, so no remainder term is needed.
          weights[i].X = (-t3 + 2f * t2 - t) / 2f;
          weights[i].Y = (3f * t3 - 5f * t2 + 2f) / 2f;
          weights[i].Z = (-3f * t3 + 4f * t2 + t) / 2f;
          weights[i].W = (t3 - t2) / 2f;
          break;
        default:
          offset = Vector2.Zero;
          weights[i] = new Vector4(0.0f, 1f, 0.0f, 0.0f);
          break;
      }
    }
    return weights;
  }

  internal TextureWrapper RenderCurvedMpr(ImageFrame request, ViewState viewState)
  {
    // For any other image type the cast yields null and the BuildMatrix call throws.
    DicomImageCurvedMPR curvedImage = request.Image as DicomImageCurvedMPR;
    RenderState state = RenderState.CreateFromImage(request.Image, viewState);
    float depth = viewState.GetFrameCount() / 100f;
    System.Drawing.Rectangle bounds = viewState.GetLocalBounds();
    System.Drawing.Drawing2D.Matrix matrix = curvedImage.BuildMatrix((SizeF) bounds.Size, true, null);
    PointF[] corners = this.TransformPoints(ref state, bounds, matrix);
    // R16_Float is chosen only when the data fits these limits; 65504 is the largest finite
    // half-precision value.
    int maxValue = request.Image.DataSet.MinAdjustedPixelValue < 0 ? 65504 : 65535;
    Format format = request.Image.DataSet.BitsStored > 16 || request.Image.DataSet.MinAdjustedPixelValue < -65504 || request.Image.DataSet.MaxAdjustedPixelValue > maxValue ? Format.R32_Float : Format.R16_Float;
    Texture2DDescription description = new Texture2DDescription()
    {
      Format = format,
      BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
      Width = bounds.Width,
      Height = bounds.Height,
      OptionFlags = ResourceOptionFlags.None,
      MipLevels = 1,
      ArraySize = 1,
      SampleDescription = new SampleDescription(1, 0)
    };
    TextureWrapper texture = this.CreateTexture(description);
    float windowWidth;
    float windowCenter;
    VoiLUTFunction voiFunction;
    curvedImage.ApplyVoiWindow(null, 0f, 255f, out windowWidth, out windowCenter, out voiFunction);
    // value * Opacity + Offset maps the window onto 0..1. Center 40 and width 400 give 0.0025 and
    // 0.4, which send -160 to 0 and 240 to 1.
    state.Opacity = 1f / windowWidth;
    state.Offset = 0.5f - windowCenter / windowWidth;
    state.Transform = curvedImage.Volume.WorldToVoxel;
    state.Transform.Transpose();
    using (RenderContext context = this.State)
    {
      DeviceContext1 deviceContext = context.d3dContext;
      this.PrepareContext(context);
      deviceContext.InputAssembler.InputLayout = this.GetDeviceState().Layout3D;
      deviceContext.VertexShader.Set(this.GetDeviceState().vertexShader3D);
      deviceContext.PixelShader.Set(this.GetDeviceState().psCurvedMPR);
      this.UploadTexture<Vector4>(curvedImage.Curve, 10, Format.R32G32B32A32_Float);
      this.BindVolumeTextures(context, curvedImage.Volume.Textures);
      float top = 0f;
      float left = 0f;
      float bottom = 1f;
      float right = 1f;
      System.Drawing.Size renderedSize = curvedImage.RenderedSize;
      // Rendered aspect over view aspect. Above 1 the vertical texture range widens past 0..1,
      // otherwise the horizontal range does. Rendered 200x100 in a 100x100 view gives 2, so top is
      // -0.5 and bottom is 1.5.
      float aspect = renderedSize.Width / (float) renderedSize.Height / bounds.Width * bounds.Height;
      if (aspect > 1f)
      {
        top = (1f - aspect) / 2f;
        bottom = 1f - top;
      }
      else
      {
        left = (1f - 1f / aspect) / 2f;
        right = 1f - left;
      }
      this.RemoveAndDispose(ref this.vertexBuffer);
      // Each vertex is 12 floats: position (x, y, depth, 1), texcoord (u, v, 0, 1) and four zeros,
      // matching the stride below.
      this.vertexBuffer = this.Collect(SharpDX.Direct3D11.Buffer.Create<float>(this.GetDevice(), BindFlags.VertexBuffer, new float[48]
      {
        corners[0].X, corners[0].Y, depth, 1f, left, top, 0f, 1f, 0f, 0f, 0f, 0f,
        corners[1].X, corners[1].Y, depth, 1f, right, top, 0f, 1f, 0f, 0f, 0f, 0f,
        corners[2].X, corners[2].Y, depth, 1f, left, bottom, 0f, 1f, 0f, 0f, 0f, 0f,
        corners[3].X, corners[3].Y, depth, 1f, right, bottom, 0f, 1f, 0f, 0f, 0f, 0f
      }, 0, ResourceUsage.Default, CpuAccessFlags.None, ResourceOptionFlags.None, 0));
      {
        VertexBufferBinding binding = new VertexBufferBinding(this.vertexBuffer, Utilities.SizeOf<float>() * 12, 0);
        deviceContext.InputAssembler.SetVertexBuffers(0, binding);
      }
    }
    using (RenderTargetView renderTarget = new RenderTargetView(this.GetDevice(), TextureWrapper.ToTexture2D(texture)))
    {
      this.DrawQuad(bounds, ref state, renderTarget, new SharpDX.Rectangle(0, 0, viewState.GetBounds().Width, viewState.GetBounds().Height), null);
    }
    // texture is passed by ref, so the method returns whatever RenderImage leaves in it.
    this.RenderImage(viewState, request.Image, ref state, ref texture);
    return texture;
  }
}
