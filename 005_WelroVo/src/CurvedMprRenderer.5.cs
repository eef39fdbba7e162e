/*
 * Renders textures with Direct3D 11 through SharpDX. RenderLayer wraps one source texture in a
 * FrameList and hands it to RenderItemsToTexture, which creates a render target, sets the 2D input
 * layout and shaders, and draws one quad per frame item. RenderVolume draws a 3D image into a new
 * texture with a pixel shader chosen by render mode. When the viewport's pixel format asks for it,
 * ApplyColourLookup or ApplyRescale then re-render that texture through RenderLayer and replace it
 * in place through ref. RenderSmoothed instead draws an existing texture onto the renderer's
 * current target with the smoothing shader.
 */
using System;
using System.Drawing;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using WelroVo;
using WelroVo.Enums;
using Matrix = System.Drawing.Drawing2D.Matrix;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

internal partial class CurvedMprRenderer : Component, IRenderer, IDisposable
{
    private Texture2DHandle RenderLayer(Size? size, PixelShader shader, Texture2DHandle source, ImageLayout layout, Format renderTargetFormat, Matrix transform = null, bool renderTextureFormat = false, int zoomX = 1, int zoomY = 1, bool generateMipMaps = false)
    {
        FrameList frames = new FrameList();
        try
        {
            Rectangle value;
            // With no source, size must be supplied, because size.Value is read here and throws
            // when size is null.
            if (source == null)
            {
                value = new Rectangle(0, 0, size.Value.Width, size.Value.Height);
            }
            else
            {
                value = new Rectangle(0, 0, source.Description().Width, source.Description().Height);
            }
            frames.AddItem(source, value);
            // The handle passed in is disposed here, so callers must not use it afterwards; the
            // ref callers below overwrite their variable with the returned texture.
            if (source != null)
            {
                source.Dispose();
            }
            // The output size defaults to the source's own dimensions when no size is given.
            return RenderItemsToTexture(size ?? value.Size, shader, frames, layout, renderTargetFormat, transform, renderTextureFormat, zoomX, zoomY, generateMipMaps);
        }
        finally
        {
            if (frames != null)
            {
                frames.Dispose();
            }
        }
    }

    private Texture2DHandle RenderItemsToTexture(Size size, PixelShader shader, FrameList frames, ImageLayout layout, Format renderTargetFormat, Matrix transform = null, bool renderTextureFormat = false, int zoomX = 1, int zoomY = 1, bool generateMipMaps = false)
    {
        // The flag records whether the caller supplied a transform. When none is given, an
        // identity matrix is used and the target is a plain texture instead of one from
        // CreateColourLayer.
        bool flag = true;
        if (transform == null)
        {
            transform = new Matrix();
            flag = false;
        }
        Texture2DDescription texture2DDescription = new Texture2DDescription();
        texture2DDescription.Format = renderTargetFormat;
        texture2DDescription.BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource;
        texture2DDescription.Width = size.Width;
        texture2DDescription.Height = size.Height;
        // With renderTextureFormat the texture has one mip level and no option flags. Otherwise it
        // gets GenerateMipMaps with MipLevels 0, which in Direct3D 11 asks for a full mip chain.
        // generateMipMaps only adds the Shared flag.
        texture2DDescription.OptionFlags = (renderTextureFormat ? ResourceOptionFlags.None : ResourceOptionFlags.GenerateMipMaps) | (generateMipMaps ? ResourceOptionFlags.Shared : ResourceOptionFlags.None);
        texture2DDescription.MipLevels = (renderTextureFormat ? 1 : 0);
        texture2DDescription.ArraySize = 1;
        texture2DDescription.Usage = ResourceUsage.Default;
        texture2DDescription.CpuAccessFlags = CpuAccessFlags.None;
        texture2DDescription.SampleDescription = new SampleDescription(1, 0);
        Texture2DHandle texture2D;
        if (flag)
        {
            // A caller-supplied transform gets its target from CreateColourLayer, which is passed
            // layout.Background.
            texture2D = this.CreateColourLayer(size, renderTargetFormat, renderTextureFormat, layout.Background, generateMipMaps);
        }
        else
        {
            texture2D = this.CreateTexture(texture2DDescription);
        }
        using (RenderContexts contexts = this.CreateRenderContext())
        {
            DeviceContext1 deviceContext = contexts.Context3D;
            this.AttachBitmap(contexts);
            deviceContext.InputAssembler.InputLayout = this.Backend().xt;
            deviceContext.VertexShader.Set(this.Backend().vertexShader2D);
            deviceContext.PixelShader.Set(shader);
            using (RenderTargetView renderTargetView = new RenderTargetView(this.Device(), Texture2DHandle.ToTexture(texture2D)))
            {
                // Every item is drawn into the same render target view, so later items draw over
                // earlier ones where they overlap.
                foreach (ScopedRegion item in frames)
                {
                    Texture2DHandle original = item.GetSource();
                    try
                    {
                        Size itemSize = item.bounds.Size;
                        // Items without a source draw with no texture bound at slot 0 by this
                        // loop.
                        if (original != null)
                        {
                            this.BindShaderResource(original, 0, contexts);
                        }
                        // Integer division: a 512-pixel-wide item with zoomX 2 gives a layout
                        // width of 256, and a zoom of 0 throws DivideByZeroException.
                        layout.Width = itemSize.Width / zoomX;
                        layout.Height = itemSize.Height / zoomY;
                        PointF[] point_array = this.BuildQuadCorners(ref layout, item.bounds, transform);
                        this.BindQuadVertices(1f, deviceContext, point_array, texture2DDescription);
                        // The viewport always covers the whole target; where each item lands comes
                        // from its transformed quad corners.
                        Rectangle rectangle = new Rectangle(0, 0, size.Width, size.Height);
                        this.DrawQuad(rectangle, ref layout, renderTargetView, DrawingExtensions.ToRectangle(rectangle));
                    }
                    finally
                    {
                        // Each handle from GetSource is disposed after its draw, even if the draw
                        // throws.
                        if (original != null)
                        {
                            original.Dispose();
                        }
                    }
                }
            }
        }
        frames.Dispose();
        return texture2D;
    }

    internal PointF[] BuildQuadCorners(ref ImageLayout layout, Rectangle bounds, Matrix transform)
    {
        // Corners are in top-left, top-right, bottom-left, bottom-right order.
        PointF[] pointF_array = new PointF[4]
        {
            new PointF(
                (float)bounds.X,
                (float)bounds.Y),
            new PointF(
                (float)bounds.Right,
                (float)bounds.Y),
            new PointF(
                (float)bounds.X,
                (float)bounds.Bottom), new PointF((float) bounds.Right,
                (float) bounds.Bottom)
        };
        ArrayFactory.b(transform, pointF_array);
        return pointF_array;
    }

    internal Texture2DHandle RenderVolume(ImageFrame frame, ViewportState viewport)
    {
        DicomImage3D dicomImage3D = frame.AsImage3D();
        ImageLayout transformData = ImageLayout.FromImage(frame.Image, null);
        transformData.Background = (Vector4)DrawingExtensions.ToColor4(viewport.BackColor());
        // Channel is read as a percentage, so 150 becomes a factor of 1.5 for
        // UpdateOverlayGeometry.
        float num = viewport.Channel() / 100f;
        Rectangle screenBounds = new Rectangle(Point.Empty, viewport.ImageSize());
        // With an identity matrix these are simply the corners of the image-size rectangle.
        PointF[] destinationPoints = BuildQuadCorners(ref transformData, screenBounds, new Matrix());
        Texture2DDescription texture2DDescription = default(Texture2DDescription);
        // VR renders straight to OverlayFormat; the other modes use the selected texture format,
        // unless the viewport asks for R32_Float below.
        texture2DDescription.Format = ((dicomImage3D.RenderMode == RenderMode3D.VR) ? DirectXContext.OverlayFormat : DirectXContext.SelectTextureFormat());
        texture2DDescription.BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget;
        texture2DDescription.Width = screenBounds.Width;
        texture2DDescription.Height = screenBounds.Height;
        texture2DDescription.OptionFlags = ResourceOptionFlags.None;
        texture2DDescription.MipLevels = 1;
        texture2DDescription.ArraySize = 1;
        texture2DDescription.SampleDescription = new SampleDescription(1, 0);
        Texture2DDescription description = texture2DDescription;
        if (viewport.PixelFormat() == Format.R32_Float)
        {
            description.Format = viewport.PixelFormat();
        }
        Texture2DHandle boostedBitmap = this.CreateTexture(description);
        // With Flag8 the VOI window becomes a linear map whose numbers satisfy centre * Scale +
        // Offset = 0.5. For example, a width of 400 and centre 40 give Scale 0.0025 and Offset
        // 0.4. Invert negates the width, which reverses the ramp.
        if (viewport.Overlay().HasFlag(ComponentFlags.Flag8))
        {
            dicomImage3D.BuildVoiTransform((DicomDataSet)null, 0f, 255f, out float num2, out float centre, out VoiLUTFunction function);
            if (dicomImage3D.Invert)
            {
                num2 *= -1f;
            }
            transformData.Scale = 1f / num2;
            transformData.Offset = 0.5f - centre / num2;
        }
        else
        {
            transformData.Scale = 1f;
            transformData.Offset = 0f;
        }
        // The transposed copy of the volume matrix goes to the layout.
        transformData.Transform = dicomImage3D.Volume.i;
        transformData.Transform.Transpose();
        Vector3 vector2 = dicomImage3D.ScreenNormal();
        // The screen normal is scaled to one ray step, the smallest voxel size times Step, and its
        // length becomes MaxWindow.
        vector2 *= dicomImage3D.Volume.MinVoxelSize * dicomImage3D.Step;
        transformData.MaxWindow = vector2.Length();
        transformData.Origin = Vector3.TransformNormal(vector2, dicomImage3D.Volume.i);
        transformData.Axis = Vector3.TransformNormal(dicomImage3D.LightDirection, dicomImage3D.DisplayToWorld);
        transformData.Axis.Normalize();
        Vector3 vector = transformData.Origin;
        vector.Normalize();
        // Adding the unit light axis and the unit step direction and normalising gives the vector
        // half-way between them.
        transformData.Normal = transformData.Axis + vector;
        transformData.Normal.Normalize();
        // The lighting values are carried in these layout fields: intensity in Rotation, diffuse
        // in MinWindow, specular intensity in Opacity and specular exponent in Zoom.
        transformData.Rotation = dicomImage3D.LightIntensity;
        transformData.MinWindow = dicomImage3D.DiffuseReflection;
        transformData.Opacity = dicomImage3D.SpecularIntensity;
        transformData.Zoom = dicomImage3D.SpecularExponent;
        // Without a pixel padding value, Stride becomes int.MinValue. Without a range limit,
        // Padding repeats Stride, so a single padding value gives a range of one value.
        transformData.Stride = dicomImage3D.DataSet[Keyword.PixelPaddingValue].ExistsWithValue ? dicomImage3D.DataSet[Keyword.PixelPaddingValue].n() : int.MinValue;
        transformData.Padding = dicomImage3D.DataSet[Keyword.PixelPaddingRangeLimit].ExistsWithValue ? dicomImage3D.DataSet[Keyword.PixelPaddingRangeLimit].n() : transformData.Stride;
        using (RenderContexts contexts = this.CreateRenderContext())
        {
            DeviceContext1 m_content = contexts.Context3D;
            this.AttachBitmap(contexts);
            m_content.InputAssembler.InputLayout = this.Backend().c;
            m_content.VertexShader.Set(this.Backend().vertexShader3D);
            this.UpdateClipPlanes(frame);
            switch (dicomImage3D.RenderMode)
            {
                case RenderMode3D.MPR:
                    m_content.PixelShader.Set(this.Backend().psMPR);
                    break;
                case RenderMode3D.Maximum:
                    m_content.PixelShader.Set(Backend().psMaximum);
                    break;
                case RenderMode3D.Minimum:
                    m_content.PixelShader.Set(this.Backend().psMinimum);
                    break;
                case RenderMode3D.VR:
                    m_content.PixelShader.Set(Backend().psVR);
                    if (dicomImage3D.o == null)
                    {
                        dicomImage3D.e();
                    }
                    this.BindSequenceTexture1D<SharpDX.Color>(dicomImage3D.o, 10, Format.R8G8B8A8_UNorm, m_content.PixelShader);
                    // VR replaces any VOI scale set above. Under value * Scale + Offset, m maps to
                    // 0 and n maps to 1.
                    transformData.Scale = 1f / (dicomImage3D.n - dicomImage3D.m);
                    transformData.Offset = -dicomImage3D.m * transformData.Scale;
                    break;
                case RenderMode3D.Average:
                    m_content.PixelShader.Set(this.Backend().psAverage);
                    break;
            }

            this.BindVolumeResource(dicomImage3D.Volume.beq, contexts);
            // A pending transform on the viewport takes precedence over the image's own
            // DisplayToWorld.
            this.UpdateOverlayGeometry(frame, num, screenBounds.Size, destinationPoints, vector2, viewport.PendingTransform() ?? frame.AsImage3D().DisplayToWorld);
            using (RenderTargetView rv = new RenderTargetView(this.Device(), Texture2DHandle.ToTexture(boostedBitmap)))
            {
                this.DrawQuad(screenBounds, ref transformData,
                    rv,
                    new SharpDX.Rectangle(0, 0,
                        screenBounds.Width, screenBounds.Height));
            }
            // Both post-passes return at once when the texture is already in OverlayFormat, as VR
            // output is. An R32_Float viewport matches neither check and keeps the raw float
            // texture.
            if (viewport.PixelFormat() == DirectXContext.OverlayFormat)
            {
                this.ApplyColourLookup(viewport, dicomImage3D, ref transformData, ref boostedBitmap);
            }
            if (viewport.PixelFormat() == Format.R16_UNorm)
            {
                this.ApplyRescale(viewport, dicomImage3D, ref transformData, ref boostedBitmap);
            }
        }
        return boostedBitmap;
    }

    internal void ApplyColourLookup(ViewportState viewport, DicomImage image, ref ImageLayout layout, ref Texture2DHandle texture)
    {
        // A texture already in the overlay format needs no colour pass.
        if (texture.Description().Format == DirectXContext.OverlayFormat)
        {
            return;
        }
        // Without a colour table the float values go through psFloatToRGBA; otherwise image.a is
        // called before the psColourTable pass. The old texture is disposed inside RenderLayer and
        // replaced through ref.
        if (image.ColourTable == null)
        {
            texture = this.RenderLayer(viewport.ImageSize(), this.Backend().psFloatToRGBA, texture, layout, DirectXContext.OverlayFormat, null, true, 1, 1, false);
            return;
        }
        image.a(this);
        texture = this.RenderLayer(viewport.ImageSize(), this.Backend().psColourTable, texture, layout, DirectXContext.OverlayFormat, null, true, 1, 1, false);
    }

    internal void ApplyRescale(ViewportState viewport, DicomImage image, ref ImageLayout layout, ref Texture2DHandle texture)
    {
        if (texture.Description().Format == DirectXContext.OverlayFormat)
        {
            return;
        }
        // Scale and Offset are reset on the caller's layout, so the rescale pass starts from 1 and
        // 0 and not from the values set for the volume pass.
        layout.Scale = 1f;
        layout.Offset = 0f;
        // The output keeps the viewport's pixel format, and a null transform means a plain
        // single-level target.
        texture = this.RenderLayer(viewport.ImageSize(), this.Backend().psFloatRescale, texture, layout, viewport.PixelFormat(), null, true, 1, 1, false);
    }

    private Texture2DHandle CreateTexture(Texture2DDescription description)
    {
        return new Texture2DHandle(this.GetDeviceManager().D3DDevice, description);
    }

    private Texture2DHandle CreateTextureWithData(Texture2DDescription description, DataRectangle data)
    {
        return new Texture2DHandle(this.GetDeviceManager().D3DDevice, description, data);
    }

    internal void RenderSmoothed(Texture2DHandle source, ImageFrame frame, ViewportState viewport)
    {
        // Unlike the methods above, this draws onto this.Target() and returns nothing. The source
        // is only bound, never disposed, so the caller keeps ownership.
        ImageLayout layout = ImageLayout.FromImage(frame.Image, viewport);
        float zoom = viewport.Channel() / 100f;
        Rectangle screenBounds = viewport.ScreenBounds();
        Matrix transform = new Matrix();
        // Translating by the screen bounds' top-left corner places the quad at the viewport's
        // on-screen position.
        transform.Translate((float)screenBounds.Left, (float)screenBounds.Top);
        Rectangle sourceBounds = new Rectangle(0, 0, source.Description().Width, source.Description().Height);
        // Scale2D is cleared to zero before drawing.
        layout.Scale2D = Vector2.Zero;
        using (RenderContexts contexts = this.CreateRenderContext())
        {
            DeviceContext1 deviceContext = contexts.Context3D;
            deviceContext.PixelShader.Set(this.Backend().ps2DGPUSmoothing);
            this.BindShaderResource(source, 0, contexts);
            PointF[] corners = this.BuildQuadCorners(ref layout, sourceBounds, transform);
            this.BindQuadVertices(zoom, deviceContext, corners, source.Description());
            deviceContext.InputAssembler.InputLayout = this.Backend().xt;
            deviceContext.VertexShader.Set(this.Backend().vertexShader2D);
            // Drawing is clipped to the viewport's clip bounds within the renderer's view bounds.
            this.DrawQuad(viewport.ClipBounds(), ref layout, this.Target(), this.ViewBounds());
        }
    }
}
