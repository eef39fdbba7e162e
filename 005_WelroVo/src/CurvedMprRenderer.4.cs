internal partial class CurvedMprRenderer : SharpDX.Component, IRenderer, System.IDisposable {
    /// <summary>
    /// Gives each region in the list a fresh layer of its own bounds' size, filled with the
    /// background colour. The handle is attached to the region before the using block disposes this
    /// local reference.
    /// </summary>
    private void RenderLayers(FrameList layers, SharpDX.DXGI.Format format, SharpDX.Color4 background) {
        foreach (ScopedRegion region in layers) {
            using (Texture2DHandle created = CreateColourLayer(region.bounds.Size, format, false, (SharpDX.Vector4)background, false)) {
                region.Attach(created);
            }
        }
    }
    /// <summary>
    /// Pixel shader slot 0 is rebound for every region, so after the loop only the last region's
    /// view stays bound. Mip levels are generated from each region's current source texture.
    /// </summary>
    private void BindLayerTextures(SharpDX.Direct3D11.DeviceContext1 context, FrameList layers) {
        foreach (ScopedRegion region in layers) {
            using (Texture2DHandle source = region.GetSource()) {
                using (SharpDX.Direct3D11.ShaderResourceView view = new SharpDX.Direct3D11.ShaderResourceView(Device(), Texture2DHandle.ToTexture(source))) {
                    context.PixelShader.SetShaderResource(0, view);
                    context.GenerateMips(view);
                }
            }
        }
    }
    /// <summary>
    /// Builds a 256-entry lookup where entry i is (i/255)^gamma. For example, gamma 2 maps i=128 to
    /// about 0.252, while entries 0 and 255 stay 0 and 1 for any positive gamma. The table is bound
    /// as a one-dimensional R32_Float texture at slot 5.
    /// </summary>
    private void UploadGammaTable(float gamma, SharpDX.Direct3D11.PixelShaderStage stage) {
        float[] table = ArrayFactory.d(256);
        for (int i = 0; i < 256; i++) {
            table[i] = (float)System.Math.Pow(i / 255f, gamma);
        }
        BindSequenceTexture1D(table, 5, SharpDX.DXGI.Format.R32_Float, stage);
    }
    private Texture2DHandle ConvertPixelData(ImageLayout layout, WelroVo.DicomImage image, bool option, Texture2DHandle texture) {
        // PixelRepresentation 0 selects the unsigned-to-float shader; any other value selects the
        // signed one. The output uses the context's selected texture format.
        if (image.DataSet.PixelRepresentation == 0) {
            texture = RenderLayer(default(System.Nullable<System.Drawing.Size>), Backend().psUintToFloat, texture, layout, DirectXContext.SelectTextureFormat(), null, option);
        } else {
            texture = RenderLayer(default(System.Nullable<System.Drawing.Size>), Backend().psSintToFloat, texture, layout, DirectXContext.SelectTextureFormat(), null, option);
        }
        return texture;
    }
    private FrameList ConvertPixelLayer(ImageLayout layout, WelroVo.DicomImage image, bool option, FrameList layers) {
        // Same signed/unsigned choice as ConvertPixelData, but applied to every region of the list
        // through ApplyPixelShader.
        if (image.DataSet.PixelRepresentation == 0) {
            layers = ApplyPixelShader(Backend().psUintToFloat, layers, null, layout, DirectXContext.SelectTextureFormat(), null, option);
        } else {
            layers = ApplyPixelShader(Backend().psSintToFloat, layers, null, layout, DirectXContext.SelectTextureFormat(), null, option);
        }
        return layers;
    }
    private void UploadTransform(SharpDX.Matrix transform) {
        // The constant buffer is sized for exactly one Matrix and is bound at pixel shader slot 4
        // before its contents are written. The buffer is disposed when the method returns.
        using (SharpDX.Direct3D11.Buffer buffer = new SharpDX.Direct3D11.Buffer(Device(), SharpDX.Utilities.SizeOf<SharpDX.Matrix>(), SharpDX.Direct3D11.ResourceUsage.Default, SharpDX.Direct3D11.BindFlags.ConstantBuffer, SharpDX.Direct3D11.CpuAccessFlags.None, SharpDX.Direct3D11.ResourceOptionFlags.None, 0)) {
            using (RenderContexts contexts = CreateRenderContext()) {
                contexts.Context3D.PixelShader.SetConstantBuffer(4, buffer);
                contexts.Context3D.UpdateSubresource(ref transform, buffer);
            }
        }
    }
    private void DrawQuad(System.Drawing.Rectangle scissor, ref ImageLayout layout, SharpDX.Direct3D11.RenderTargetView target, SharpDX.Rectangle viewport) {
        using (RenderContexts contexts = CreateRenderContext()) {
            SharpDX.Direct3D11.DeviceContext1 context = contexts.Context3D;
            // The layout is copied into a new constant buffer that feeds both the pixel and vertex
            // stages at slot 2.
            constantBuffer = SharpDX.Direct3D11.Buffer.Create(Device(), SharpDX.Direct3D11.BindFlags.ConstantBuffer, ref layout, 0, SharpDX.Direct3D11.ResourceUsage.Default, SharpDX.Direct3D11.CpuAccessFlags.None, SharpDX.Direct3D11.ResourceOptionFlags.None, 0);
            using (SharpDX.Direct3D11.Buffer buffer = constantBuffer) {
                context.PixelShader.SetConstantBuffer(2, constantBuffer);
                context.VertexShader.SetConstantBuffer(2, constantBuffer);
            }
            SharpDX.ViewportF view = new SharpDX.ViewportF(viewport.X, viewport.Y, viewport.Width, viewport.Height, 0, 1);
            context.Rasterizer.SetViewport(view);
            context.OutputMerger.SetRenderTargets(target);
            UpdateTransform(viewport);
            // SharpDX takes the scissor as left, top, right and bottom edges, not as a width and
            // height.
            context.Rasterizer.SetScissorRectangle(scissor.Left, scissor.Top, scissor.Right, scissor.Bottom);
            context.Draw(4, 0);
            // Slots 0, 1 and 4 and the render targets are cleared after drawing, because Direct3D
            // 11 does not let one texture be bound as a shader input and a render target at once.
            context.PixelShader.SetShaderResource(0, null);
            context.PixelShader.SetShaderResource(1, null);
            context.PixelShader.SetShaderResource(4, null);
            context.OutputMerger.ResetTargets();
        }
    }
    internal Texture2DHandle CreateColourLayer(System.Drawing.Size size, SharpDX.DXGI.Format format, bool option, SharpDX.Vector4 background, bool extraOption) {
        ImageLayout layout = ImageLayout.FromSize(size);
        layout.Background = background;
        // Only the two 8-bit UNorm formats use the colour background shader; every other format
        // goes through the float background shader.
        if (format == SharpDX.DXGI.Format.B8G8R8A8_UNorm || format == SharpDX.DXGI.Format.R8G8B8A8_UNorm) {
            return RenderLayer(new System.Nullable<System.Drawing.Size>(size), Backend().psColourToBackground, null, layout, format, null, option, 1, 1, extraOption);
        }
        return RenderLayer(new System.Nullable<System.Drawing.Size>(size), Backend().psFloatToBackground, null, layout, format, null, option, 1, 1, extraOption);
    }
    internal Texture2DHandle CombineLayers(System.Drawing.Size size, Texture2DHandle first, Texture2DHandle second, float gain, SharpDX.Color4 background) {
        Texture2DHandle result;
        ImageLayout layout = ImageLayout.FromSize(size);
        layout.Background = (SharpDX.Vector4)background;
        using (RenderContexts contexts = CreateRenderContext()) {
            // The second texture is read from slot 4 while the first is the shader's main source.
            // The gain is carried to the shader in the layout.
            BindShaderResource(second, 4, contexts);
            layout.Gain = gain;
            // When the two formats differ, the combine shader is used; matching formats use the
            // plain add shader. The result always takes the first texture's format.
            if (first.Description().Format != second.Description().Format) {
                result = RenderLayer(new System.Nullable<System.Drawing.Size>(size), Backend().psFloatColourCombine, first, layout, first.Description().Format, null, true);
            } else {
                result = RenderLayer(new System.Nullable<System.Drawing.Size>(size), Backend().psColourAdd, first, layout, first.Description().Format, null, true);
            }
        }
        return result;
    }
    private FrameList BuildOverlayLayer(ImageFrame frame, WelroVo.DicomDataSet dataSet, SharpDX.Direct3D11.DeviceContext1 context, SharpDX.Direct3D11.Device1 device, FrameList layers, ImageLayout layout, int overlayIndex, SharpDX.Color4 colour, FrameList pixelLayers) {
        WelroVo.DicomImage image = frame.Image;
        _ = image.Size;
        // The group number is 24576 plus twice the index, so index 0 gives 24576 and index 1 gives
        // 24578.
        ushort group = (ushort)(24576 + overlayIndex * 2);
        FrameList overlayLayers = null;
        byte[] overlayData;
        // The element is looked up in the supplied data set first and then in the image. If
        // neither has it, overlayData is null and the bit-plane branch below is tried.
        if (dataSet[group, 12288].ExistsWithValue) {
            overlayData = dataSet[group, 12288].RawData as byte[];
        } else if (image[group, 12288].ExistsWithValue) {
            overlayData = image[group, 12288].RawData as byte[];
        } else {
            overlayData = null;
        }
        SharpDX.Direct3D11.PixelShader shader;
        if (overlayData != null) {
            // The raw bytes become an R8_UInt texture wrapped in a single region with an empty
            // rectangle.
            using (Texture2DHandle texture = CreateTextureFromBytes(overlayData, SharpDX.DXGI.Format.R8_UInt)) {
                overlayLayers = new FrameList {
                    new ScopedRegion(texture, System.Drawing.Rectangle.Empty)
                };
            }
            shader = Backend().psOverlayStandAlone;
            // When the bytes came from the image rather than the supplied data set, the remaining
            // element reads switch to image.DataSet.
            if (!dataSet[group, 12288].ExistsWithValue) {
                dataSet = image.DataSet;
            }
        } else if (image[group, 258].ExistsWithValue && image[group, 258].n() >= image.DataSet.BitsStored) {
            overlayLayers = pixelLayers.Copy();
            if (image.DataSet.PixelRepresentation == 0) {
                shader = Backend().psOverlayPixelUint;
            } else {
                shader = Backend().psOverlayPixelSint;
            }
            dataSet = image.DataSet;
        } else {
            // With no source for the overlay, the layers are returned unchanged and no constant
            // buffer is bound.
            return layers;
        }
        short[] origin;
        if (dataSet[group, 80].ExistsWithValue) {
            origin = dataSet[group, 80].Value as short[];
        } else {
            // Without element 80, the origin defaults to (1,1), which becomes (0,0) after the
            // subtraction below.
            origin = new short[] {
                1,
                1
            };
        }
        PixelRegion region = default(PixelRegion);
        // X is 2 raised to element 258's value, for example 1 << 12 = 4096, or 0 when the element
        // is absent.
        region.X = dataSet[group, 258].ExistsWithValue ? 1 << dataSet[group, 258].n() : 0;
        region.Y = dataSet[group, 258].n();
        region.Color = colour;
        region.Height = dataSet[group, 16].n();
        region.Width = dataSet[group, 17].n();
        // One is subtracted from each origin component to make it zero-based.
        region.Tag = origin[0] - 1;
        region.Depth = origin[1] - 1;
        PixelRegion parameters = region;
        using (SharpDX.Direct3D11.Buffer buffer = SharpDX.Direct3D11.Buffer.Create(device, SharpDX.Direct3D11.BindFlags.ConstantBuffer, ref parameters, 0, SharpDX.Direct3D11.ResourceUsage.Default, SharpDX.Direct3D11.CpuAccessFlags.None, SharpDX.Direct3D11.ResourceOptionFlags.None, 0)) {
            context.PixelShader.SetConstantBuffer(3, buffer);
        }
        // Surface i of the overlay list is bound at slot 4 while region i is rendered. The overlay
        // list is disposed afterwards, and in the bit-plane case that list is the copy.
        FrameList result = ApplyPixelShader(shader, layers, overlayLayers, layout, layers.TextureDescription().Format, null, false);
        overlayLayers?.Dispose();
        return result;
    }
    private FrameList ApplyPixelShader(SharpDX.Direct3D11.PixelShader shader, FrameList layers, FrameList extraLayers, ImageLayout layout, SharpDX.DXGI.Format format, System.Drawing.Drawing2D.Matrix transform = null, bool option = false, int widthDivisor = 1, int heightDivisor = 1, bool extraOption = false) {
        // Each region is rendered in place, and the same list object is returned.
        for (int i = 0; i < layers.Count; i++) {
            Texture2DHandle source = layers[i].GetSource();
            Texture2DHandle candidate;
            if (extraLayers == null) {
                candidate = null;
            } else {
                candidate = extraLayers.GetSurfaceAt(i);
            }
            Texture2DHandle extra = candidate;
            using (source) {
                using (extra) {
                    // The region's left and top bounds are passed to the shader as Frame and
                    // Index. This mutates the layout copy for each iteration.
                    layout.Frame = layers[i].bounds.Left;
                    layout.Index = layers[i].bounds.Top;
                    using (RenderContexts contexts = CreateRenderContext()) {
                        if (extra != null) {
                            BindShaderResource(extra, 4, contexts);
                        }
                        // Output size is the source size divided by the divisors using integer
                        // division; for example, 512x512 with divisors 2 and 1 gives 256x512.
                        using (Texture2DHandle rendered = RenderLayer(new System.Nullable<System.Drawing.Size>(new System.Drawing.Size(source.Description().Width / widthDivisor, source.Description().Height / heightDivisor)), shader, source, layout, format, transform, option, widthDivisor, heightDivisor, extraOption)) {
                            layers[i].Attach(rendered);
                        }
                    }
                }
            }
        }
        return layers;
    }
}
