/*
 * Builds and draws DICOM image layers through a chain of Direct3D 11 pixel-shader passes on the
 * renderer's device. Layer buffers are first filled with a background colour. Each mask range
 * entry then renders a mask frame into pixel shader slot 4 and replaces the layers with a masked
 * result. The remaining helpers convert integer pixels to float, upload a gamma lookup table, a
 * matrix and the render parameters as shader inputs, and draw the final quad. Render parameters go
 * into constant buffer slot 2 for both the vertex and pixel stages, so any pass reads whatever was
 * bound there most recently.
 */
using System;
using System.Linq;

using WelroVo;
using WelroVo.Enums;

using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

using Buffer = SharpDX.Direct3D11.Buffer;

using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

using DeviceContext1 = SharpDX.Direct3D11.DeviceContext1;

internal partial class DicomPixelRenderer : DisposeCollector, IRenderTarget, IDisposable
{
    /// <summary>
    /// Masks every layer in place: the layers start as background tiles, and each mask range entry
    /// re-renders the source image and runs one mask shader over the current layers.
    /// </summary>
    private void RenderTextureToTexture(ImageFrame frame, RenderParams parameters, ViewportState window, bool alphaAdjust, AttributeBuffer layers, DeviceContext1 context, DicomMaskRange maskRange, Format bpp)
    {
        bool uncompressed = frame.Image.IsUncompressed();

        // Uncompressed images keep the caller's pixel format, while compressed colour images are
        // masked in the renderer's float format.
        Format layerFormat = uncompressed ? bpp : DirectXRenderer.FloatFormat;

        // a minimum mask starts from the largest possible value
        Color4 background = maskRange.Mode == MaskMode.Minimum
                                ? new Color4(float.MaxValue, float.MaxValue, float.MaxValue, 0f)
                                : Color4.Black;

        RenderColourTextureToTexture(layers, layerFormat, background);

        using (var iterator = maskRange.d().GetEnumerator())
        {
            while (iterator.MoveNext())
            {
                var r = iterator.Current;

                // Each entry's a field selects the frame to render, b becomes the gain and c the
                // origin, and all three feed the mask render below.
                var maskFrame = new ImageFrame(frame.Image, r.a, null);

                parameters.Gain = r.b;
                parameters.Origin = r.c;

                using (AttributeBuffer mask = RenderPresentation(maskFrame, parameters, RenderFlags.b, false, null, true))
                using (Texture2DWrapper maskTexture = mask.Single().TakeInner())
                using (var srv = new ShaderResourceView(Device(), Texture2DWrapper.ToTexture(maskTexture)))
                {
                    // The mask shaders applied below read this entry's mask from slot 4.
                    context.PixelShader.SetShaderResource(4, srv);
                }

                if (maskRange.Mode == MaskMode.Minimum || maskRange.Mode == MaskMode.Maximum)
                {
                    // The entry's gain is overwritten so the shader's sign picks the operation: +1
                    // keeps the maximum and -1 the minimum, matching the starting background
                    // chosen above.
                    parameters.Gain = maskRange.Mode == MaskMode.Maximum ? 1 : -1;

                    // Minimum and maximum masking exist only for uncompressed images, so a colour
                    // image stops here with an exception.
                    if (!uncompressed)
                    {
                        throw new NotImplementedException(string.Format("Invalid MaskMode {0} for Colour Images", maskRange.Mode));
                    }

                    layers = ApplyPixelShader(Config().psMaskMinMax, layers, null, parameters, bpp, null, false, 1, 1, false);
                }
                else if (uncompressed)
                {
                    layers = ApplyPixelShader(Config().psMaskFloat, layers, null, parameters, bpp, null, false, 1, 1, false);
                }
                else
                {
                    layers = ApplyPixelShader(Config().psMaskColour, layers, null, parameters, DirectXRenderer.FloatFormat, null, false, 1, 1, false);
                }
            }
        }
    }

    private void RenderColourTextureToTexture(AttributeBuffer shaderResource, Format outputFormat, Color4 background)
    {
        foreach (var item in shaderResource)
        {
            using (Texture2DWrapper texture = CreateColourToBackground(item.Bounds.Size, outputFormat, false, (Vector4)background, false))
                item.SetInner(texture);
        }
    }

    /// <summary>
    /// Binds each layer's texture to slot 0 and builds its mip chain, then disposes the taken
    /// texture and its view.
    /// </summary>
    private void RenderTextureToTexture(DeviceContext1 context, AttributeBuffer shaderResource)
    {
        foreach (var item in shaderResource)
        {
            using (Texture2DWrapper i1 = item.TakeInner())
            using (var srv = new ShaderResourceView(Device(), Texture2DWrapper.ToTexture(i1)))
            {
                context.PixelShader.SetShaderResource(0, srv);
                context.GenerateMips(srv);
            }
        }
    }

    /// <summary>
    /// Fills a 256-entry gamma lookup table and binds it to slot 5, where entry i is (i / 255)
    /// raised to gamma. With gamma 2.2, entry 0 is 0, entry 128 is about 0.22 and entry 255 is 1.
    /// </summary>
    private void RenderTextureToTexture(float gamma, PixelShaderStage pixelShaderStage)
    {
        float[] pixelShaderData = DicomUtilities.CreateFloatArray(256);

        for (int i = 0; i < 256; ++i)
        {
            pixelShaderData[i] = (float)Math.Pow(i / 255f, gamma);
        }

        SetShaderResourceFromData(pixelShaderData, 5, Format.R32_Float, pixelShaderStage);
    }

    private AttributeBuffer RenderFloatTexture(RenderParams parameters, DicomImage image, bool smooth, AttributeBuffer layers, Format format)
    {
        // Per DICOM, a pixel representation of 0 means unsigned samples, and any other value is
        // treated here as signed two's complement.
        if (image.DataSet.PixelRepresentation == 0)
        {
            layers = ApplyPixelShader(Config().psUintToFloat, layers, null, parameters, format, null, smooth, 1, 1, false);
        }
        else
        {
            layers = ApplyPixelShader(Config().psSintToFloat, layers, null, parameters, format, null, smooth, 1, 1, false);
        }

        return layers;
    }

    private void SetPixelShaderMatrix(Matrix matrix)
    {
        // A default-usage constant buffer cannot be mapped, so the matrix is copied in with
        // UpdateSubresource after the buffer is bound to slot 4.
        using (var buffer = new Buffer(Device(), Utilities.SizeOf<Matrix>(), ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0))
        using (DeviceContextPair context = GetRenderContext())
        {
            context.Context3D.PixelShader.SetConstantBuffer(4, buffer);
            context.Context3D.UpdateSubresource(ref matrix, buffer);
        }
    }

    private void RenderTextureToTarget(Rectangle targetWindow, ref RenderParams parameters, RenderTargetView renderTarget, SharpDX.Rectangle viewport)
    {
        using (DeviceContextPair contextPair = GetRenderContext())
        {
            DeviceContext1 context = contextPair.Context3D;

            // The parameters are visible to both shader stages through slot 2 during the draw
            // below.
            using (qv = Buffer.Create(Device(), BindFlags.ConstantBuffer, ref parameters, 0, ResourceUsage.Default, CpuAccessFlags.None, ResourceOptionFlags.None, 0))
            {
                context.PixelShader.SetConstantBuffer(2, qv);
                context.VertexShader.SetConstantBuffer(2, qv);
            }

            context.Rasterizer.SetViewport(new ViewportF(viewport.X, viewport.Y, viewport.Width, viewport.Height, 0f, 1f));
            context.OutputMerger.SetRenderTargets(renderTarget);

            SetOrthoProjection(viewport);

            // The scissor rectangle clips drawing to the target window inside the viewport. It
            // takes effect only if the rasterizer state enables scissoring.
            context.Rasterizer.SetScissorRectangle(targetWindow.Left, targetWindow.Top, targetWindow.Right, targetWindow.Bottom);
            // Draws four vertices with whatever shaders and inputs are currently bound.
            context.Draw(4, 0);

            // Input slots are cleared and targets released so these textures can be bound as
            // render targets in later passes without a read/write conflict.
            context.PixelShader.SetShaderResource(0, null);
            context.PixelShader.SetShaderResource(1, null);
            context.PixelShader.SetShaderResource(4, null);

            context.OutputMerger.ResetTargets();
        }
    }

    /// <summary>
    /// Uploads the parameters the same way as the draw path, for passes that bind their own
    /// context.
    /// </summary>
    internal void BindParameterBuffer(DeviceContext1 context, RenderParams parameters)
    {
        using (qv = Buffer.Create(Device(), BindFlags.ConstantBuffer, ref parameters, 0, ResourceUsage.Default, CpuAccessFlags.None, ResourceOptionFlags.None, 0))
        {
            context.PixelShader.SetConstantBuffer(2, qv);
            context.VertexShader.SetConstantBuffer(2, qv);
        }
    }

    internal Texture2DWrapper CreateColourToBackground(Size size, Format format, bool smooth, Vector4 background, bool final)
    {
        RenderParams parameters = RenderParams.FromSize(size);
        parameters.Background = background;

        // The two 8-bit normalized formats are filled by the colour shader, and every other format
        // goes through the float shader.
        if (format == DirectXRenderer.DisplayFormat || format == Format.R8G8B8A8_UNorm)
        {
            return ComposeTile(size, Config().psColourToBackground, null, parameters, format, null, smooth, 1, 1, final);
        }

        return ComposeTile(size, Config().psFloatToBackground, null, parameters, format, null, smooth, 1, 1, final);
    }

    /// <summary>
    /// Blends the overlay, bound to slot 4, into the texture using gain. The output tile keeps the
    /// base texture's format.
    /// </summary>
    internal Texture2DWrapper CombineColourLayers(Size size, Texture2DWrapper texture, Texture2DWrapper overlay, float gain, Color4 background)
    {
        RenderParams parameters = RenderParams.FromSize(size);
        parameters.Background = (Vector4)background;

        using (DeviceContextPair context = GetRenderContext())
        {
            BindShaderResource(overlay, 4, context);
            parameters.Gain = gain;

            // layers of different formats need the floating point combine
            if (texture.Description().Format != overlay.Description().Format)
            {
                return ComposeTile(size, Config().psFloatColourCombine, texture, parameters, texture.Description().Format, null, true, 1, 1, false);
            }

            return ComposeTile(size, Config().psColourAdd, texture, parameters, texture.Description().Format, null, true, 1, 1, false);
        }
    }
}
