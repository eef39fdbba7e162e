/*
 * Binds Direct3D 11 textures to pixel-shader slots and renders an image frame into a texture. The
 * two bind methods create shader resource views on the device, set them on the pixel shader and
 * generate mipmaps when the texture asks for them. ConvertImage renders the frame, runs a
 * conversion pass if the requested pixel format differs, builds a transform and hands everything
 * to ApplyFilter.
 */
using System;
using System.Linq;

internal partial class CurvedMprRenderer : SharpDX.DisposeCollector, IViewerSurface, IDisposable
{
    internal void BindShaderResource(TextureWrapper texture, int slot, RenderContext context)
    {
        // The view is disposed when the using block ends, right after binding and mip generation.
        using (SharpDX.Direct3D11.ShaderResourceView view
                   = new SharpDX.Direct3D11.ShaderResourceView(this.GetDevice(), TextureWrapper.ToTexture2D(texture)))
        {
            context.d3dContext.PixelShader.SetShaderResource(slot, view);

            // Mips are generated only when the texture was created with the GenerateMipMaps
            // option.
            if ((texture.Description.OptionFlags & SharpDX.Direct3D11.ResourceOptionFlags.GenerateMipMaps)
                != SharpDX.Direct3D11.ResourceOptionFlags.None)
            {
                context.d3dContext.GenerateMips(view);
            }
        }
    }

    internal void BindVolumeTextures(RenderContext context, params SharpDX.Direct3D11.Texture3D[] textures)
    {
        SharpDX.Direct3D11.ShaderResourceView[] views = new SharpDX.Direct3D11.ShaderResourceView[textures.Length];
        for (int i = 0; i < textures.Length; i++)
        {
            views[i] = new SharpDX.Direct3D11.ShaderResourceView(this.GetDevice(), textures[i]);
        }

        // Views fill slots 0 onward in array order.
        context.d3dContext.PixelShader.SetShaderResources(0, views);

        // The first texture's flags alone decide mip generation for every view, and an empty array
        // makes First throw.
        if ((textures.First().Description.OptionFlags & SharpDX.Direct3D11.ResourceOptionFlags.GenerateMipMaps)
            != SharpDX.Direct3D11.ResourceOptionFlags.None)
        {
            foreach (SharpDX.Direct3D11.ShaderResourceView view in views)
            {
                context.d3dContext.GenerateMips(view);
            }
        }
    }

    internal TextureWrapper ConvertImage(ImageFrame request, ViewState state)
    {
        RenderState renderState = RenderState.CreateFromImage(request.Image, state);
        renderState.BackgroundColour = (SharpDX.Vector4)GraphicsExtensions.ToColor4(state.GetBackColor());
        RenderItemList items = this.RenderFrame(request, renderState, state.GetViewLayout(), true, state, true);

        // A conversion pass runs only for the display or Unorm16 formats; any other mismatch keeps
        // the rendered format.
        if (state.GetPixelFormat() != items.TextureDescription.Format)
        {
            if (state.GetPixelFormat() == GraphicsDevice.GetDisplayFormat())
            {
                items = this.RenderLayers(this.GetDeviceState().psFloatToRGBA, items, null, renderState,
                    state.GetPixelFormat(), null, false, 1, 1, false);
            }
            else if (state.GetPixelFormat() == GraphicsDevice.Unorm16Format)
            {
                items = this.RenderLayers(this.GetDeviceState().psRGBAToFloat, items, null, renderState,
                    state.GetPixelFormat(), null, false, 1, 1, false);
            }
        }

        // Cloned so the translation below leaves the state's own matrix unchanged.
        System.Drawing.Drawing2D.Matrix transform = state.GetTransform().Clone();
        System.Drawing.Rectangle bounds = state.GetBounds();
        // Appending the shift moves the bounds' top-left corner to the origin after the existing
        // transform.
        transform.Translate(-bounds.Left, -bounds.Top, System.Drawing.Drawing2D.MatrixOrder.Append);

        if (items.BoundsSize.Width != request.Image.Size.Width)
        {
            // For example, image width 1024 and rendered width 512 give scale 2, and Prepend
            // applies it before the existing transform.
            float scale = (float)request.Image.Size.Width / items.BoundsSize.Width;
            transform.Scale(scale, scale, System.Drawing.Drawing2D.MatrixOrder.Prepend);
        }

        return this.ApplyFilter(items, request, state.GetBounds().Size, renderState, transform, state.GetActive());
    }
}
