/*
 * Fills render layers with solid colours, builds masks from weighted frame samples, and draws
 * full-screen quads for this renderer. RenderMask first fills every layer with a start colour
 * chosen by the mask mode. Then, for each mask sample, it renders that frame, binds it to pixel
 * shader slot 4 and runs a mask shader over the layers. The helpers share fixed binding slots:
 * slot 2 holds per-draw constants for both shader stages and slot 5 holds lookup tables. DrawQuad
 * unbinds resource slots 0, 1 and 4 after drawing, because Direct3D 11 cannot bind a texture as an
 * input while it is a render target.
 */
#pragma warning disable 1591
using System;
using System.Linq;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using WelroVo.Internal;
using WelroVo.Enums;
using System.IO;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Xml.Serialization;
using System.Collections.Concurrent;

internal partial class CurvedMprRenderer : SharpDX.DisposeCollector, IViewerSurface, System.IDisposable
{
    void RenderMask(ImageFrame request, RenderState state, RenderItemList layers, SharpDX.Direct3D11.DeviceContext1 context, WelroVo.DicomMaskRange range, SharpDX.DXGI.Format format)
    {
        bool hasUncompressedData = request.Image.HasUncompressedData();
        // Uncompressed images keep the caller's format; colour images are filled and combined in
        // half float.
        SharpDX.DXGI.Format fillFormat = hasUncompressedData ? format : GraphicsDevice.HalfFloatFormat;

        SharpDX.Color4 fillColour;
        // Minimum mode seeds the RGB channels with float.MaxValue so the first sample is always
        // lower; the other modes start from black.
        if (range.Mode == WelroVo.Enums.MaskMode.Minimum)
            fillColour = new SharpDX.Color4(float.MaxValue, float.MaxValue, float.MaxValue, 0);
        else
            fillColour = SharpDX.Color4.Black;
        this.FillLayers(layers, fillFormat, fillColour);

        foreach (var sample in range.GetMaskSamples())
        {
            var frameRequest = new ImageFrame(request.Image, sample.FrameIndex, null);
            // Each sample's weight and 2D shift go into the state before its frame is rendered and
            // combined.
            state.Scale = sample.Weight;
            state.Offset2D = sample.Shift;

            // Single throws unless the sample frame renders to exactly one layer, which then feeds
            // the mask shader at slot 4.
            using (var maskLayers = this.RenderFrame(frameRequest, state, RenderOptions.Left, false, null, true))
            using (var texture = System.Linq.Enumerable.Single(maskLayers).GetInner())
            using (SharpDX.Direct3D11.ShaderResourceView view = new SharpDX.Direct3D11.ShaderResourceView(this.GetDevice(), TextureWrapper.ToTexture2D(texture)))
                context.PixelShader.SetShaderResource(4, view);

            if (range.Mode == WelroVo.Enums.MaskMode.Minimum || range.Mode == WelroVo.Enums.MaskMode.Maximum)
            {
                // Scale now carries a sign instead of the sample weight: Maximum gives +1, Minimum
                // gives -1.
                int direction = range.Mode == WelroVo.Enums.MaskMode.Maximum ? 1 : -1;
                state.Scale = direction;
                // Min/max masking needs uncompressed data, so colour images throw here.
                if (!hasUncompressedData)
                    throw new NotImplementedException(string.Format("Invalid MaskMode {0} for Colour Images", range.Mode));
                // Layers are reassigned on every pass, so each sample combines with the result of
                // the previous ones.
                layers = this.RenderLayers(GetDeviceState().psMaskMinMax, layers, null, state, format, null, false, 1, 1, false);
            }
            else if (hasUncompressedData)
            {
                layers = this.RenderLayers(GetDeviceState().psMaskFloat, layers, null, state, format, null, false, 1, 1, false);
            }
            else
            {
                // The colour path renders in half float, the same format the layers were filled
                // with.
                layers = this.RenderLayers(GetDeviceState().psMaskColour, layers, null, state, GraphicsDevice.HalfFloatFormat, null, false, 1, 1, false);
            }
        }
    }

    /// <summary>
    /// Swaps each layer's texture for a solid texture of that layer's size, with no mips and no
    /// kept target.
    /// </summary>
    void FillLayers(RenderItemList layers, SharpDX.DXGI.Format format, SharpDX.Color4 colour)
    {
        foreach (var handle in layers)
        {
            using (var background = this.ConvertToBackground(handle.Bounds.Size, format, false, (SharpDX.Vector4)colour, false))
                handle.ReplaceInner(background);
        }
    }

    /// <summary>
    /// Each layer is bound to slot 0 and gets its mip chain generated; later layers overwrite slot
    /// 0.
    /// </summary>
    void BindLayerTextures(SharpDX.Direct3D11.DeviceContext1 context, RenderItemList layers)
    {
        foreach (var handle in layers)
        {
            using (var texture = handle.GetInner())
            using (SharpDX.Direct3D11.ShaderResourceView view = new SharpDX.Direct3D11.ShaderResourceView(this.GetDevice(), TextureWrapper.ToTexture2D(texture)))
            {
                context.PixelShader.SetShaderResource(0, view);
                context.GenerateMips(view);
            }
        }
    }

    /// <summary>
    /// Builds 256 entries where entry i is (i/255)^gamma; for example, gamma 2 gives entry 128 ≈
    /// 0.252. The table goes to slot 5 as R32_Float.
    /// </summary>
    void UploadGammaTable(float gamma, SharpDX.Direct3D11.PixelShaderStage stage)
    {
        float[] table = DicomHelpers.CreateFloatArray(256);
        for (int index = 0; index < 256; index++)
            table[index] = (float)Math.Pow(((float)(index / 255f)), gamma);

        this.UploadLookupTable(table, 5, SharpDX.DXGI.Format.R32_Float, stage);
    }

    RenderItemList ApplyPixelConversion(RenderState state, WelroVo.DicomImage image, bool generateMips,
        RenderItemList layers, SharpDX.DXGI.Format format)
    {
        // A DICOM PixelRepresentation of 0 means unsigned samples; any other value selects the
        // signed conversion shader.
        if (image.DataSet.PixelRepresentation == 0)
            layers = this.RenderLayers(GetDeviceState().psUintToFloat, layers, null, state, format, null, generateMips, 1, 1, false);
        else
            layers = this.RenderLayers(GetDeviceState().psSintToFloat, layers, null, state, format, null, generateMips, 1, 1, false);

        return layers;
    }

    /// <summary>
    /// The constant buffer holds one matrix; it is bound to pixel slot 4 and then filled with
    /// UpdateSubresource.
    /// </summary>
    void UploadTransform(SharpDX.Matrix transform)
    {
        using (var buffer = new SharpDX.Direct3D11.Buffer(GetDevice(), SharpDX.Utilities.SizeOf<SharpDX.Matrix>(), SharpDX.Direct3D11.ResourceUsage.Default, SharpDX.Direct3D11.BindFlags.ConstantBuffer, SharpDX.Direct3D11.CpuAccessFlags.None, SharpDX.Direct3D11.ResourceOptionFlags.None, 0))
        using (var renderContext = State)
        {
            renderContext.d3dContext.PixelShader.SetConstantBuffer(4, buffer);
            renderContext.d3dContext.UpdateSubresource(ref transform, buffer, 0);
        }
    }

    void DrawQuad(System.Drawing.Rectangle clip, ref RenderState state, SharpDX.Direct3D11.RenderTargetView target, SharpDX.Rectangle viewport, WelroVo.DicomImage3D image = null)
    {
        using (var renderContext = State)
        {
            var context = renderContext.d3dContext;

            // The constantBuffer field is rebuilt from the state on every draw and bound to slot 2
            // for both the pixel and vertex stages.
            constantBuffer = SharpDX.Direct3D11.Buffer.Create(GetDevice(), SharpDX.Direct3D11.BindFlags.ConstantBuffer, ref state);
            using (var buffer = constantBuffer)
            {
                context.PixelShader.SetConstantBuffer(2, constantBuffer);
                context.VertexShader.SetConstantBuffer(2, constantBuffer);
            }
            // The viewport covers the whole given rectangle, with depth from 0 to 1.
            var viewportF = new ViewportF(viewport.X, viewport.Y, viewport.Width, viewport.Height, 0.0f, 1.0f);
            context.Rasterizer.SetViewport(viewportF);

            context.OutputMerger.SetRenderTargets(target);

            SetOrthoProjection(viewport);

            // The scissor takes left, top, right and bottom edges, so only pixels inside the clip
            // are written.
            context.Rasterizer.SetScissorRectangle(clip.Left, clip.Top, clip.Right, clip.Bottom);

            // Four vertices make the quad.
            context.Draw(4, 0);

            context.PixelShader.SetShaderResource(0, null);
            context.PixelShader.SetShaderResource(1, null);
            context.PixelShader.SetShaderResource(4, null);

            context.OutputMerger.ResetTargets();
        }
    }

    internal void UploadConstants(SharpDX.Direct3D11.DeviceContext1 context, RenderState state)
    {
        // Binds the state constants the same way DrawQuad does, without drawing.
        constantBuffer = SharpDX.Direct3D11.Buffer.Create(GetDevice(), SharpDX.Direct3D11.BindFlags.ConstantBuffer, ref state);

        using (var buffer = constantBuffer)
        {
            context.PixelShader.SetConstantBuffer(2, constantBuffer);
            context.VertexShader.SetConstantBuffer(2, constantBuffer);
        }
    }

    /// <summary>
    /// Makes a texture of the given size filled with the background value. The display format and
    /// R8G8B8A8_UNorm use the colour shader; every other format uses the float shader.
    /// </summary>
    internal TextureWrapper ConvertToBackground(System.Drawing.Size size, SharpDX.DXGI.Format format, bool generateMips, SharpDX.Vector4 background, bool keepTarget)
    {
        var bck = RenderState.CreateFromSize(size);
        bck.BackgroundColour = background;
        if (format == GraphicsDevice.GetDisplayFormat() || format == SharpDX.DXGI.Format.R8G8B8A8_UNorm)
            return this.RenderToSize(new System.Drawing.Size(size.Width, size.Height),
                GetDeviceState().psColourToBackground, null, bck, format, null, generateMips, 1, 1, keepTarget);

        return this.RenderToSize(new System.Drawing.Size(size.Width, size.Height),
            GetDeviceState().psFloatToBackground, null, bck, format, null, generateMips, 1, 1, keepTarget);
    }

    /// <summary>
    /// Merges second into first: second is bound at slot 4 and first is the shader input. The
    /// output keeps first's format and gets mips.
    /// </summary>
    internal
        TextureWrapper CombineColour(System.Drawing.Size size, TextureWrapper first, TextureWrapper second, float scale,
        SharpDX.Color4 background)
    {
        TextureWrapper result = default(TextureWrapper);
        var renderState = RenderState.CreateFromSize(size);
        renderState.BackgroundColour = (SharpDX.Vector4)background;
        using (var renderContext = State)
        {
            this.BindShaderResource(second, 4, renderContext);
            renderState.Scale = scale;

            // When the formats match, the colours are added with scale; otherwise a float source
            // is combined with a colour one.
            if (first.Description.Format == second.Description.Format)
                result = this.RenderToSize(new System.Drawing.Size(size.Width, size.Height), GetDeviceState().psColourAdd, first, renderState, first.Description.Format, null, true, 1, 1, false);
            else
            {
                result = this.RenderToSize(new System.Drawing.Size(size.Width, size.Height), GetDeviceState().psFloatColourCombine, first, renderState, first.Description.Format, null, true, 1, 1, false);
            }
        }

        return result;
    }
}
