/*
 * Holds helpers for the curved MPR renderer. UploadTexture packs a two-dimensional array into a
 * shader-resource texture and binds it to a pixel shader slot. CombineLayers renders a source
 * texture through psBltCombine, with an overlay bound on slot 4. Two context classes carry shared
 * inputs for per-index callbacks that render one image tile or copy one pixel row. The static
 * classes hold dynamic call sites that are null until assigned and then reused.
 */
using WelroVo;
using Microsoft.CSharp.RuntimeBinder;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Device = SharpDX.Direct3D11.Device;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

internal partial class CurvedMprRenderer : SharpDX.DisposeCollector, IViewerSurface, IDisposable
{
  /// <summary>
  /// The array is indexed [x, y], so dimension 0 is the width. Writing y in the outer loop keeps
  /// each row's x values contiguous. A 4 by 3 ushort array fills 24 bytes with a row pitch of 4 * 2
  /// = 8 bytes. The format has to describe one T per texel, because the pitch is computed from the
  /// size of T.
  /// </summary>
  private void UploadTexture<T>(T[,] values, int slot, Format format) where T : struct
  {
    using (DataStream dataStream = new DataStream(values.Length * Marshal.SizeOf(typeof (T)), true, true))
    {
      int width = values.GetLength(0);
      int height = values.GetLength(1);
      for (int y = 0; y < height; ++y)
      {
        for (int x = 0; x < width; ++x)
          dataStream.Write<T>(values[x, y]);
      }
      TextureWrapper texture = this.CreateTextureFromData(new Texture2DDescription()
      {
        ArraySize = 1,
        Format = format,
        Usage = ResourceUsage.Default,
        BindFlags = BindFlags.ShaderResource,
        Width = values.GetLength(0),
        Height = values.GetLength(1),
        CpuAccessFlags = CpuAccessFlags.None,
        MipLevels = 1,
        SampleDescription = new SampleDescription(1, 0)
      }, new DataRectangle(dataStream.DataPointer, values.GetLength(0) * Marshal.SizeOf(typeof (T))));
      // The Texture2D and view made here are disposed once the view has been set on the pixel
      // shader slot.
      using (Texture2D texture2D = TextureWrapper.ToTexture2D(texture))
      using (ShaderResourceView resourceView = new ShaderResourceView(this.GetDevice(), texture2D))
      {
        using (RenderContext context = this.State)
          context.d3dContext.PixelShader.SetShaderResource(slot, resourceView);
      }
    }
  }

  internal TextureWrapper CombineLayers(
    Rectangle bounds,
    TextureWrapper source,
    TextureWrapper overlay,
    float scale,
    Color4 background,
    System.Drawing.Drawing2D.Matrix transform)
  {
    RenderState state = RenderState.CreateFromSize(bounds.Size);
    state.BackgroundColour = (Vector4) background;
    using (RenderContext context = this.State)
    {
      // The overlay is bound to slot 4 before RenderToSize runs, while source goes in as the main
      // input. The output keeps the source texture's format.
      this.BindShaderResource(overlay, 4, context);
      state.Scale = scale;
      // ShadowColour is reused to pass the bounds as left, top, right, bottom. Bounds at (10, 20)
      // sized 100 by 50 arrive as (10, 20, 110, 70).
      state.ShadowColour = new Vector4(bounds.X, bounds.Y, bounds.Right, bounds.Bottom);
      return this.RenderToSize(new Size?(bounds.Size), this.GetDeviceState().psBltCombine, source, state, source.Description.Format, transform, true, 1, 1, false);
    }
  }

  private sealed class ImageRenderContext
  {
    public ViewState[] Tiles;
    public List<DicomImage> Images;
    public DicomViewer Viewer;

    public ImageRenderContext()
    {
    }

    /// <summary>
    /// Returns without changing the tile when the image is not visible, the clip has zero or
    /// negative width or height, there is no pixel data, or the image is a projection. Otherwise
    /// the tile stores a clone, because the original item list is disposed when the using block
    /// ends.
    /// </summary>
    internal void RenderImage(int index)
    {
      ViewState state = this.Tiles[index];
      DicomImage image = this.Images[index];
      if (!this.Viewer.IsImageVisible(index, new Rectangle?(), image))
        return;
      if (state.GetClipBounds().Width <= 0 || state.GetClipBounds().Height <= 0)
        return;
      if (image.DataSet.Pixels == null || image is IProjection)
        return;
      using (RenderItemList items = CurvedMprRenderer.CreateTexture(new ImageFrame(image), true, state))
        state.SetRenderOptions(items.Clone());
    }
  }

  private sealed class ArrayCopyContext
  {
    public PixelData2 Source;
    public int OffsetY;
    public int OffsetX;
    public object Buffer;
    public int Stride;
    public int RowCount;

    public ArrayCopyContext()
    {
    }

    /// <summary>
    /// The source start is row-major: width * (row + OffsetY) + OffsetX, and the destination starts
    /// at Stride * row. With a 512-wide source, OffsetY 10, OffsetX 4 and row 2, the copy begins at
    /// 512 * 12 + 4 = 6148; with Stride 100 it lands at 200. Array.Copy is bound dynamically
    /// because Buffer is typed as object.
    /// </summary>
    internal void CopyRow(int row)
    {
      // The call site is built on the first call and cached, so later rows reuse it.
      if (CurvedMprRenderer.BinderSites.CopyArraySite == null)
      {
        CurvedMprRenderer.BinderSites.CopyArraySite = CallSite<Action<CallSite, Type, Array, int, object, int, int>>.Create(Binder.InvokeMember(CSharpBinderFlags.ResultDiscarded, "Copy", null, typeof (CurvedMprRenderer), new CSharpArgumentInfo[6]
        {
          CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
          CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
          CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
          CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
          CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
          CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
        }));
      }
      CurvedMprRenderer.BinderSites.CopyArraySite.Target(CurvedMprRenderer.BinderSites.CopyArraySite, typeof (Array), this.Source.Pixels, this.Source.Dimensions.Width * (row + this.OffsetY) + this.OffsetX, this.Buffer, this.Stride * row, this.Stride * this.RowCount);
    }
  }

  /// <summary>
  /// Groups the view, projection, world and texture matrices as one value.
  /// </summary>
  private struct TransformMatrices
  {
    public Matrix ViewMatrix;
    public Matrix ProjectionMatrix;
    public Matrix WorldMatrix;
    public Matrix TextureMatrix;
  }

  /// <summary>
  /// Each field caches one dynamic operation and stays null until it is assigned.
  /// </summary>
  private static class DynamicCallSites
  {
    public static CallSite<Func<CallSite, object, int, object>> IndexGetSite;
    public static CallSite<Func<CallSite, object, bool>> ConditionSite;
    public static CallSite<Func<CallSite, object, int, object>> ElementSite;
    public static CallSite<Func<CallSite, bool, object, object>> SetMemberSite;
    public static CallSite<Func<CallSite, object, int, object>> IndexSite;
    public static CallSite<Func<CallSite, object, object, object>> BinaryOpSite;
    public static CallSite<Func<CallSite, object, bool>> TruthSite;
    public static CallSite<Func<CallSite, object, bool>> FalseSite;
  }

  private static class BinderSites
  {
    public static CallSite<Action<CallSite, Type, Array, int, object, int, int>> CopyArraySite;
    public static CallSite<Func<CallSite, Type, object, PooledArray<byte>>> ReadByteSite;
    public static CallSite<Func<CallSite, Type, object, PooledArray<ushort>>> ReadUShortSite;
    public static CallSite<Func<CallSite, Type, object, PooledArray<uint>>> ReadUIntSite;
    public static CallSite<Func<CallSite, Type, object, DicomDataSet, PixelData2>> ReadDicomSite;
  }

  private static class BinderCallSites
  {
    public static CallSite<Func<CallSite, object, int, object>> IndexGetSiteAlt;
    public static CallSite<Func<CallSite, object, bool>> ConditionSiteAlt;
    public static CallSite<Func<CallSite, object, int, object>> ElementSiteAlt;
    public static CallSite<Func<CallSite, bool, object, object>> SetMemberSiteAlt;
    public static CallSite<Func<CallSite, object, int, object>> IndexSiteAlt;
    public static CallSite<Func<CallSite, object, object, object>> BinaryOpSiteAlt;
    public static CallSite<Func<CallSite, object, bool>> TruthSiteAlt;
    public static CallSite<Func<CallSite, object, bool>> FalseSiteAlt;
  }

  private static class ComparisonCallSites
  {
    public static CallSite<Func<CallSite, object, int, object>> IndexGetSiteCmp;
    public static CallSite<Func<CallSite, bool, object, object>> ConditionSiteCmp;
    public static CallSite<Func<CallSite, object, int, object>> ElementSiteCmp;
    public static CallSite<Func<CallSite, object, object, object>> BinaryOpSiteCmp;
    public static CallSite<Func<CallSite, object, bool>> TruthSiteCmp;
    public static CallSite<Func<CallSite, object, bool>> FalseSiteCmp;
  }
}
