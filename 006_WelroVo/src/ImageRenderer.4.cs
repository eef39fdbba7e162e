/*
 * Runs Direct3D 11 passes (through SharpDX) that draw textured quads into new or existing render
 * targets. CreateLayer wraps one source texture, or just a size, in a one-item DrawList, disposes
 * that source, and hands off to CreateLayerPass. CreateLayerPass makes a fresh target and draws
 * every list item through the given pixel shader. RenderVolume fills ImageParameters from the 3D
 * image's windowing, lighting and padding values and picks a pixel shader by render mode. It draws
 * the volume into a new texture, then may replace it through ApplyColourTable or ApplyRescale,
 * which chain back into CreateLayer. Each pass takes its device context from Owner() inside a
 * using block and sets layout, shaders and resources before DrawQuad.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo;
using WelroVo.Enums;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Color = SharpDX.Color;
using DeviceContext1 = SharpDX.Direct3D11.DeviceContext1;
using Matrix = System.Drawing.Drawing2D.Matrix;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

internal partial class ImageRenderer : Component, IViewerRenderer, IDisposable
{
    private Texture2DResource CreateLayer(
        Size? backgroundSize, PixelShader pixelShader, Texture2DResource destination,
        ImageParameters colourSettings, Format format,
        Matrix transform = null, bool singleMipLevel = false,
        int parallelLines = 1, int parallelSegments = 1, bool shared = false)
    {
        using (var d = new DrawList())
        {
            // When destination is null the size comes from backgroundSize, so a call with both
            // null throws InvalidOperationException on .Value.
            var rect = destination == null
                ? new Rectangle(0, 0, backgroundSize.Value.Width, backgroundSize.Value.Height)
                : new Rectangle(0, 0, destination.Description().Width, destination.Description().Height);
            d.AddItem(destination, rect);
            if (destination != null)
            {
                // The caller's texture is disposed here, so callers must drop their reference and
                // use only the returned texture, as the ref parameters of ApplyColourTable and
                // ApplyRescale do.
                destination.Dispose();
            }

            // With backgroundSize null the output matches the source, e.g. a 512x512 destination
            // yields a 512x512 layer.
            return CreateLayerPass(backgroundSize ?? rect.Size, pixelShader, d, colourSettings, format,
                transform, singleMipLevel, parallelLines, parallelSegments, shared);
        }
    }

    private Texture2DResource CreateLayerPass(
        Size backgroundSize, PixelShader pixelShader, DrawList d,
        ImageParameters colourSettings, Format format,
        Matrix transform = null, bool singleMipLevel = false,
        int parallelLines = 1, int parallelSegments = 1, bool shared = false)
    {
        // A caller-supplied transform selects a surface pre-filled with the background colour,
        // since transformed quads may not cover every pixel; without one, an identity Matrix is
        // used and the target starts blank.
        var hasTransform = true;
        if (transform == null)
        {
            transform = new Matrix();
            hasTransform = false;
        }

        var description = new Texture2DDescription();
        description.Format = format;
        description.BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource;
        description.Width = backgroundSize.Width;
        description.Height = backgroundSize.Height;
        // MipLevels 0 with GenerateMipMaps asks Direct3D for the full chain, e.g. 11 levels for
        // 1024x768; singleMipLevel gives exactly one level and no generation flag.
        description.OptionFlags = (singleMipLevel ? ResourceOptionFlags.None : ResourceOptionFlags.GenerateMipMaps)
                                  | (shared ? ResourceOptionFlags.Shared : ResourceOptionFlags.None);
        description.MipLevels = singleMipLevel ? 1 : 0;
        description.ArraySize = 1;
        description.Usage = ResourceUsage.Default;
        description.CpuAccessFlags = CpuAccessFlags.None;
        description.SampleDescription = new SampleDescription(1, 0);

        var source = hasTransform
            ? CreateBackgroundSurface(backgroundSize, format, singleMipLevel, colourSettings.Background, shared)
            : CreateTexture(description);

        using (var renderContext = Owner())
        {
            var context = renderContext.d3dContext;
            AttachBitmap(renderContext);
            context.InputAssembler.InputLayout = Context().inputLayout2D;
            context.VertexShader.Set(Context().vertexShader2D);
            context.PixelShader.Set(pixelShader);
            using (var renderTargetView = new RenderTargetView(Device(), Texture2DResource.ToTexture2D(source)))
            {
                foreach (var el in d)
                {
                    using (var shaderResource = el.GetSource())
                    {
                        var size2 = el.Bounds.Size;
                        if (shaderResource != null)
                        {
                            BindShaderResource(shaderResource, 0, renderContext);
                        }

                        // Integer division splits each item's bounds by the parallel counts, e.g.
                        // 1000 wide over 3 lines gives 333; a count of zero throws
                        // DivideByZeroException.
                        colourSettings.Width = size2.Width/parallelLines;
                        colourSettings.Height = size2.Height/parallelSegments;
                        var points = ComputeQuadPoints(ref colourSettings, el.Bounds, transform);
                        BindQuadVertices(1, context, points, description);
                        // Every item is drawn against the full background rectangle, so items
                        // overlap on one target.
                        var rect = new Rectangle(0, 0, backgroundSize.Width, backgroundSize.Height);
                        DrawQuad(rect, ref colourSettings, renderTargetView, GraphicsExtensions.ToRectangle(rect));
                    }
                }
            }
        }

        d.Dispose();
        return source;
    }

    internal PointF[] ComputeQuadPoints(ref ImageParameters colourSettings, Rectangle rect, Matrix transform)
    {
        // Corners are ordered top-left, top-right, bottom-left, bottom-right before the transform
        // maps them into target space.
        var quad = new[]
        {
            new PointF(rect.X, rect.Y),
            new PointF(rect.Right, rect.Y),
            new PointF(rect.X, rect.Bottom),
            new PointF(rect.Right, rect.Bottom)
        };
        ImageUtilities.TransformPoints(transform, quad);
        return quad;
    }

    internal Texture2DResource RenderVolume(ImageFrame renderOperation, PageViewport image)
    {
        var dicomImage3d = renderOperation.Image3D();
        var colourSettings = ImageParameters.Create(renderOperation.image, (PageViewport)null);
        colourSettings.Background = (Vector4)GraphicsExtensions.ToColor4(image.Background());
        // A page index of 50 gives a level of 0.5, which is passed to SetCornerVertices.
        var level = image.PageIndex()/100f;
        var rect = new Rectangle(Point.Empty, image.ViewSize());
        var quad = ComputeQuadPoints(ref colourSettings, rect, new Matrix());
        var temporaryTextureDescription = new Texture2DDescription();
        temporaryTextureDescription.Format = dicomImage3d.RenderMode == RenderMode3D.VR
            ? DirectXContext.OverlayFormat
            : DirectXContext.SelectTextureFormat();
        temporaryTextureDescription.BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource;
        temporaryTextureDescription.Width = rect.Width;
        temporaryTextureDescription.Height = rect.Height;
        temporaryTextureDescription.OptionFlags = ResourceOptionFlags.None;
        temporaryTextureDescription.MipLevels = 1;
        temporaryTextureDescription.ArraySize = 1;
        temporaryTextureDescription.SampleDescription = new SampleDescription(1, 0);
        // An R32_Float view overrides the mode-based choice so the result keeps full float
        // precision.
        if (image.PixelFormat() == Format.R32_Float)
        {
            temporaryTextureDescription.Format = image.PixelFormat();
        }

        var resultTexture = CreateTexture(temporaryTextureDescription);

        if (EnumHelper.HasFlag(image.Layer(), ViewFlags.Selected))
        {
            float rescaleSlope, rescaleIntercept;
            VoiLUTFunction voiLutFunction;
            // The VOI LUT maps stored values to 0..255; Gain and Offset invert that mapping, e.g.
            // slope 2, intercept 100 gives Gain 0.5 and Offset -49.5, and with Invert set Gain
            // -0.5 and Offset 50.5. A zero slope yields infinities rather than an exception.
            dicomImage3d.BuildVoiLut(null, 0, 255, out rescaleSlope, out rescaleIntercept, out voiLutFunction);
            if (dicomImage3d.Invert)
            {
                rescaleSlope *= -1;
            }
            colourSettings.Gain = 1/rescaleSlope;
            colourSettings.Offset = (0.5f - rescaleIntercept/rescaleSlope);
        }
        else
        {
            // Without the Selected flag the identity mapping passes values through unchanged.
            colourSettings.Gain = 1;
            colourSettings.Offset = 0;
        }

        colourSettings.Transform = dicomImage3d.Volume.WorldTransform;
        // The world transform is transposed in place before reaching the shader constants.
        colourSettings.Transform.Transpose();
        // The ray step is the screen normal scaled by the smallest voxel size times the step
        // factor, e.g. a unit normal, 0.5 voxels and Step 2 give a length of 1, kept in
        // Brightness.
        var step = dicomImage3d.ScreenNormal();
        step *= dicomImage3d.Volume.MinVoxelSize*dicomImage3d.Step;
        colourSettings.Brightness = step.Length();
        colourSettings.Origin = Vector3.TransformNormal(step, dicomImage3d.Volume.WorldTransform);
        colourSettings.Normal = Vector3.TransformNormal(dicomImage3d.LightDirection, dicomImage3d.DisplayToWorld);
        colourSettings.Normal.Normalize();
        var viewDirection = colourSettings.Origin;
        viewDirection.Normalize();
        // Normalising the sum of light and view directions gives the half vector used for
        // Blinn-Phong specular lighting.
        colourSettings.Direction = colourSettings.Normal + viewDirection;
        colourSettings.Direction.Normalize();
        // These fields carry light intensity, diffuse reflection, specular intensity and specular
        // exponent to the shader under reused names.
        colourSettings.Elevation = dicomImage3d.LightIntensity;
        colourSettings.Contrast = dicomImage3d.DiffuseReflection;
        colourSettings.Gamma = dicomImage3d.SpecularIntensity;
        colourSettings.Threshold = dicomImage3d.SpecularExponent;

        // Orientation holds the pixel padding value, or int.MinValue when absent; Mirror holds the
        // padding range limit and falls back to the same value, so a lone padding value gives a
        // one-value range.
        colourSettings.Orientation = dicomImage3d.DataSet[Keyword.PixelPaddingValue].ExistsWithValue
            ? dicomImage3d.DataSet[Keyword.PixelPaddingValue].IntValue()
            : int.MinValue;
        colourSettings.Mirror = dicomImage3d.DataSet[Keyword.PixelPaddingRangeLimit].ExistsWithValue
            ? dicomImage3d.DataSet[Keyword.PixelPaddingRangeLimit].IntValue()
            : colourSettings.Orientation;

        using (var renderContext = Owner())
        {
            var context = renderContext.d3dContext;
            AttachBitmap(renderContext);

            // Input assembler
            context.InputAssembler.InputLayout = Context().inputLayout3D;

            // Shaders
            context.VertexShader.Set(Context().vertexShader3D);
            UploadCutPlanes(renderOperation);

            // A render mode not listed here leaves the pixel shader that was already bound.
            switch (dicomImage3d.RenderMode)
            {
                case RenderMode3D.MPR:
                    context.PixelShader.Set(Context().psMPR);
                    break;

                case RenderMode3D.Maximum:
                    context.PixelShader.Set(Context().psMaximum);
                    break;

                case RenderMode3D.Minimum:
                    context.PixelShader.Set(Context().psMinimum);
                    break;

                case RenderMode3D.Average:
                    context.PixelShader.Set(Context().psAverage);
                    break;

                case RenderMode3D.VR:
                    context.PixelShader.Set(Context().psVR);
                    // Transfer colours are built once and cached on the image, then bound as a 1D
                    // texture at slot 10.
                    if (dicomImage3d.transferColours == null)
                    {
                        dicomImage3d.BuildTransferColours();
                    }
                    BindTexture1DFromSequence<Color>(dicomImage3d.transferColours, 10, Format.R8G8B8A8_UNorm, context.PixelShader);
                    // VR replaces the windowing above, mapping transferMin..transferMax to 0..1,
                    // e.g. -1000..3000 gives Gain 0.00025 and Offset 0.25.
                    colourSettings.Gain = 1f/(dicomImage3d.transferMax - dicomImage3d.transferMin);
                    colourSettings.Offset = -dicomImage3d.transferMin*colourSettings.Gain;
                    break;
            }

            BindVolumeTexture(dicomImage3d.Volume.Texture, renderContext);
            var overlayTransform = image.OverlayTransform();
            // An overlay transform on the view takes precedence over the image's own
            // display-to-world transform.
            var displayToWorld = overlayTransform.HasValue
                ? overlayTransform.GetValueOrDefault()
                : renderOperation.Image3D().DisplayToWorld;
            SetCornerVertices(renderOperation, level, rect.Size, quad, step, displayToWorld);
            using (var rtv = new RenderTargetView(Device(), Texture2DResource.ToTexture2D(resultTexture)))
            {
                DrawQuad(rect, ref colourSettings, rtv, new SharpDX.Rectangle(0, 0, image.ViewBounds().Width, image.ViewBounds().Height));
            }

            // Post passes are chosen by the view's pixel format, and each may swap resultTexture
            // for a new one.
            if (image.PixelFormat() == DirectXContext.OverlayFormat)
            {
                ApplyColourTable(image, dicomImage3d, ref colourSettings, ref resultTexture);
            }

            if (image.PixelFormat() == Format.R16_UNorm)
            {
                ApplyRescale(image, dicomImage3d, ref colourSettings, ref resultTexture);
            }
        }

        return resultTexture;
    }

    internal void ApplyColourTable(PageViewport D2DOperation, DicomImage dicomImage3d, ref ImageParameters colourSettings, ref Texture2DResource texture2D)
    {
        // A texture already in OverlayFormat, as produced in VR mode, is left untouched.
        if (texture2D.Description().Format == DirectXContext.OverlayFormat)
        {
            return;
        }

        if (dicomImage3d.ColourTable != null)
        {
            // The colour table is rendered before the pass so psColourTable can read it.
            dicomImage3d.RenderColourTable(this);
            // Both branches produce a single-mip OverlayFormat texture and dispose the input
            // through CreateLayer.
            texture2D = CreateLayer(D2DOperation.ViewSize(), Context().psColourTable, texture2D, colourSettings,
                DirectXContext.OverlayFormat, null, true);
        }
        else
        {
            texture2D = CreateLayer(D2DOperation.ViewSize(), Context().psFloatToRGBA, texture2D, colourSettings,
                DirectXContext.OverlayFormat, null, true);
        }
    }

    internal void ApplyRescale(PageViewport image, DicomImage dicomImage3d, ref ImageParameters colourSettings, ref Texture2DResource texture2D)
    {
        // Gain 1 and Offset 0 make the pass a straight copy into the view's pixel format;
        // OverlayFormat input is skipped.
        if (texture2D.Description().Format != DirectXContext.OverlayFormat)
        {
            colourSettings.Gain = 1;
            colourSettings.Offset = 0;
            texture2D = CreateLayer(image.ViewSize(), Context().psFloatRescale, texture2D, colourSettings,
                image.PixelFormat(), null, true);
        }
    }

    /// <summary>
    /// Textures are created on the shared graphics device so they can be bound to the contexts
    /// returned by Owner().
    /// </summary>
    private Texture2DResource CreateTexture(Texture2DDescription description)
    {
        return new Texture2DResource(Graphics().D3DDevice, description);
    }

    private Texture2DResource CreateTextureFromData(Texture2DDescription description, DataRectangle data)
    {
        return new Texture2DResource(Graphics().D3DDevice, description, data);
    }

    /// <summary>
    /// Draws an existing canvas onto the current render target with the GPU smoothing shader rather
    /// than creating a new texture.
    /// </summary>
    internal void ApplySmoothing(Texture2DResource destinationCanvas, ImageFrame renderOperation, PageViewport image)
    {
        var colourSettings = ImageParameters.Create(renderOperation.image, image);
        var level = image.PageIndex()/100f;
        var rect = image.ViewBounds();
        var transform = new Matrix();
        // Translating by the view's top-left places the canvas quad, built at the origin, at the
        // view's position.
        transform.Translate(rect.Left, rect.Top);
        var rect2 = new Rectangle(0, 0, destinationCanvas.Description().Width, destinationCanvas.Description().Height);

        // Range is cleared to zero before the draw.
        colourSettings.Range = Vector2.Zero;

        using (var renderContext = Owner())
        {
            var context = renderContext.d3dContext;
            context.PixelShader.Set(Context().ps2DGPUSmoothing);
            BindShaderResource(destinationCanvas, 0, renderContext);
            var quad = ComputeQuadPoints(ref colourSettings, rect2, transform);
            BindQuadVertices(level, context, quad, destinationCanvas.Description());

            // Layout
            context.InputAssembler.InputLayout = Context().inputLayout2D;

            // Shaders
            context.VertexShader.Set(Context().vertexShader2D);

            // All pipeline state is set before this call, because Direct3D applies it only when
            // the draw is issued.
            DrawQuad(image.ImageBounds(), ref colourSettings, RenderTarget(), DirtyArea());
        }
    }

    internal void SetBlendState(DeviceContext1 immediateContext)
    {
        // A null blend factor and a sample mask of -1, which sets every bit, leave all samples
        // written under the shared blend state.
        immediateContext.OutputMerger.SetBlendState(Graphics().BlendState, null, -1);
    }
}
