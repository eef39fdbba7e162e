/*
 * Builds the Direct3D 11 pixel pipeline for one image frame. A list of texture layers is passed
 * through a chain of pixel-shader passes, and each pass returns the layers that the next pass
 * reads. Greyscale data gets either mask-frame combination or modality rescaling, then optional
 * sharpening, curved resampling, VOI windowing, gamma, presentation LUT, inversion and colour
 * mapping. Colour data gets plane unpacking, YBR or palette conversion, sharpening, windowing and
 * gamma. Both paths then share pixel-padding and overlay passes against an unmodified copy of the
 * input. The shared layout object carries per-pass constants, so each pass reads the Scale,
 * Offset, Rank and Count values set just before it.
 */
using System.Linq;
using WelroVo;
using WelroVo.Enums;

internal partial class CurvedMprRenderer : SharpDX.Component, IRenderer, System.IDisposable {
    /// <summary>
    /// Flags choose which stages run, and the method returns the final layers. When flags is
    /// exactly Flag1 and no mask stage applies, it returns straight after the modality stage. The
    /// mask stage calls this method recursively in that mode for each mask frame. Because the
    /// layout is shared with that recursive call, its fields change during the call.
    /// </summary>
    internal FrameList RenderPixels(ImageFrame frame, ImageLayout layout, ComponentFlags flags, bool generateMipMaps, bool reserved, ViewportState viewport, bool tiled) {
        DicomImage image = frame.Image;
        int frameIndex = frame.Frame;
        DicomDataSet presentationState = image.f(frameIndex);
        // True only when Flag1 is the sole bit set. Combined flags such as Flag1|Flag8 leave it
        // false, so the rest of the pipeline still runs.
        bool modalityOnly = flags == ComponentFlags.Flag1;

        // Layers come from the viewport when one is given and it supplies them. Otherwise they are
        // created from the frame, tiled or not as requested.
        FrameList layers = viewport != null ? viewport.Source() : null;
        if (layers == null) {
            layers = CreateTiledTexture(frame, tiled);
        }

        // The copy is taken before any pass runs, so it keeps the input values. The padding and
        // overlay passes receive it as their second input, and the using block disposes it after
        // the method returns.
        using (FrameList original = layers.Copy()) {
            using (RenderContexts contexts = CreateRenderContext()) {
                SharpDX.Direct3D11.DeviceContext1 context = contexts.Context3D;

                if (image.HasPixelData()) {
                    float minimum = 0f;
                    // Derives the stored value range from BitsStored. For example, 12 bits gives
                    // 0..4095. When PixelRepresentation is above zero (signed data), both limits
                    // move down by 2048, giving -2048..2047.
                    float maximum = (1 << image.DataSet.BitsStored) - 1;
                    if (image.DataSet.PixelRepresentation > 0) {
                        minimum -= 1 << (image.DataSet.BitsStored - 1);
                        maximum -= 1 << (image.DataSet.BitsStored - 1);
                    }

                    DicomMaskRange mask = image.g(frameIndex);
                    // Mask combination runs only when the frame has a mask range and Flag4 is set.
                    // In that case the modality rescale below is skipped and minimum and maximum
                    // keep the stored range.
                    if (mask != null && flags.HasFlag(ComponentFlags.Flag4)) {
                        // Minimum mode clears the layers to float.MaxValue in RGB with zero alpha.
                        // That value is a neutral start for a running minimum. Every other mode
                        // clears to black.
                        SharpDX.Color4 initial = mask.Mode == MaskMode.Minimum
                            ? new SharpDX.Color4(float.MaxValue, float.MaxValue, float.MaxValue, 0f)
                            : SharpDX.Color4.Black;
                        RenderLayers(layers, DirectXContext.SelectTextureFormat(), initial);

                        // Each range sets Gain and Pan from its weight and shift. It then renders
                        // its own frame recursively with Flag1 only, no viewport and tiled layers,
                        // and binds the result to shader slot 4 for the combine pass that follows.
                        foreach (var range in mask.EnumerateFrameRanges()) {
                            var maskFrame = new ImageFrame(image, range.FrameIndex, (WelroVo.Internal.PixelRequest)null);
                            layout.Gain = range.Weight;
                            layout.Pan = range.Shift;
                            // Single throws unless the mask render yields exactly one layer. The
                            // texture and its view are disposed as soon as the binding is made.
                            using (FrameList maskLayers = RenderPixels(maskFrame, layout, ComponentFlags.Flag1, false, true, null, true))
                            using (Texture2DHandle maskTexture = maskLayers.Single<ScopedRegion>().GetSource())
                            using (var maskView = new SharpDX.Direct3D11.ShaderResourceView(Device(), Texture2DHandle.ToTexture(maskTexture))) {
                                context.PixelShader.SetShaderResource(4, maskView);
                            }

                            // For Minimum or Maximum the gain becomes a sign, -1 or +1, replacing
                            // the range weight. The additive pass instead keeps the weight set
                            // above as its gain.
                            if (mask.Mode == MaskMode.Minimum || mask.Mode == MaskMode.Maximum) {
                                layout.Gain = mask.Mode == MaskMode.Maximum ? 1 : -1;
                                layers = ApplyPixelShader(Backend().psMaskMinMax, layers, null, layout, DirectXContext.SelectTextureFormat(), null, false, 1, 1, false);
                            } else {
                                layers = ApplyPixelShader(Backend().psFloatAdd, layers, null, layout, DirectXContext.SelectTextureFormat(), null, false, 1, 1, false);
                            }
                        }
                    } else {
                        // Scale 1 and Offset 0 leave values unchanged when no linear rescale
                        // applies.
                        LookupTableBuffer modalityLut = null;
                        layout.Scale = 1f;
                        layout.Offset = 0f;
                        if (flags.HasFlag(ComponentFlags.Flag1)) {
                            float slope, intercept;
                            // When no modality LUT is returned, the slope and intercept are
                            // applied linearly and the range follows them. For example, 0..4095
                            // with slope 1 and intercept -1024 becomes -1024..3071.
                            modalityLut = image.BuildModalityTransform(presentationState, out slope, out intercept);
                            if (modalityLut == null) {
                                layout.Scale = slope;
                                layout.Offset = intercept;
                                minimum = minimum * slope + intercept;
                                maximum = maximum * slope + intercept;
                            }
                        }

                        layers = ConvertPixelLayer(layout, image, modalityOnly, layers);
                        if (modalityLut != null) {
                            // Rank is the negated first index, so the first LUT entry lands at
                            // texture index 0. The LUT is uploaded to slot 5 as 32-bit integers in
                            // a 1024-wide 2D texture. The LUT's own output limits then replace the
                            // range.
                            layout.Rank = -modalityLut.FirstIndex;
                            layout.Count = modalityLut.Values.Length;
                            BindSequenceTexture2D(modalityLut.Values, 5, SharpDX.DXGI.Format.R32_SInt, 1024, context.PixelShader);
                            layers = ApplyPixelShader(Backend().psModLut, layers, null, layout, DirectXContext.SelectTextureFormat(), null, modalityOnly, 1, 1, false);
                            minimum = modalityLut.Minimum;
                            maximum = modalityLut.Maximum;
                        }

                        // Returning here still disposes the original copy and the render contexts
                        // through their using blocks.
                        if (modalityOnly) {
                            return layers;
                        }
                    }

                    if (flags.HasFlag(ComponentFlags.Flag2) && image.o()) {
                        // Builds an unsharp kernel of length 2L+1. Every tap is -E/(2L+1) and the
                        // centre gets an extra 1+E, so the taps sum to 1 and flat areas stay
                        // unchanged. For L=1 and E=1.5 the kernel is -0.5, 2, -0.5. It is applied
                        // separably, first in X and then in Y.
                        int kernelLength = image.UnsharpLength * 2 + 1;
                        float[] kernel = new float[kernelLength];
                        for (int i = 0; i < kernelLength; i++) {
                            kernel[i] = -image.UnsharpEnhancement / kernelLength;
                        }
                        kernel[image.UnsharpLength] += 1f + image.UnsharpEnhancement;
                        BindSequenceTexture1D(kernel, 5, SharpDX.DXGI.Format.R32_Float, context.PixelShader);
                        layers = ApplyPixelShader(Backend().psFilterXMono, layers, null, layout, DirectXContext.SelectTextureFormat(), null, false, 1, 1, false);
                        layers = ApplyPixelShader(Backend().psFilterYMono, layers, null, layout, DirectXContext.SelectTextureFormat(), null, false, 1, 1, false);
                    }

                    // Curved resampling runs only when the image has a Logger and a viewport is
                    // given. The viewport transform is cloned so that the appended translation
                    // does not change the viewport's own matrix. The translation moves the output
                    // into clip-relative coordinates.
                    if (image.Logger != null && viewport != null) {
                        System.Drawing.Drawing2D.Matrix transform = viewport.Transform().Clone();
                        System.Drawing.Rectangle clip = viewport.ClipBounds();
                        transform.Translate(-clip.Left, -clip.Top, System.Drawing.Drawing2D.MatrixOrder.Append);
                        // Output pixels that the resampling does not cover get -1000 in RGB.
                        layout.Background = new SharpDX.Vector4(-1000f, -1000f, -1000f, 1f);
                        // Only layer 0 is resampled. It takes the new texture, sized to the screen
                        // bounds at origin zero. Width and Height are updated so later passes work
                        // at screen size.
                        Texture2DHandle curved = RenderLayer(viewport.ScreenBounds().Size, image.Logger, layers[0].GetSource(), layout, DirectXContext.SelectTextureFormat(), transform, false, 1, 1, false);
                        layers[0].Attach(curved);
                        layers[0].bounds = new System.Drawing.Rectangle(System.Drawing.Point.Empty, viewport.ScreenBounds().Size);
                        layout.Width = viewport.ScreenBounds().Width;
                        layout.Height = viewport.ScreenBounds().Height;
                        viewport.IsSelected(true);
                    }

                    // The default window spans the whole value range. For -2048..2047 this gives
                    // width 4095 and centre -0.5.
                    float windowWidth = maximum - minimum;
                    float windowCentre = (maximum + minimum) / 2f;
                    VoiLUTFunction function = VoiLUTFunction.Linear;
                    LookupTableBuffer voiLut = null;
                    // With Flag8 set, the out parameters replace the default width, centre and
                    // function. Without it, the full-range linear window stays.
                    if (flags.HasFlag(ComponentFlags.Flag8)) {
                        voiLut = image.BuildVoiTransform(presentationState, minimum, maximum, out windowWidth, out windowCentre, out function);
                    }

                    if (voiLut != null) {
                        // Uses the same Rank and Count indexing as the modality LUT, but with
                        // normalised float values.
                        layout.Rank = -voiLut.FirstIndex;
                        layout.Count = voiLut.Values.Length;
                        BindSequenceTexture2D(voiLut.GetNormalizedValues(), 5, SharpDX.DXGI.Format.R32_Float, 1024, context.PixelShader);
                        layers = ApplyPixelShader(Backend().psVoiLut, layers, null, layout, DirectXContext.TextureFormat, null, false, 1, 1, false);
                    } else {
                        // Maps a value v to (v - centre)/width + 0.5, so the centre lands on 0.5.
                        // For width 400 and centre 40, Scale is 0.0025 and Offset is 0.4, so v=240
                        // maps to 1.0 and v=-160 maps to 0.
                        layout.Scale = 1f / windowWidth;
                        layout.Offset = 0.5f - windowCentre / windowWidth;
                        if (function != VoiLUTFunction.Linear) {
                            // The sigmoid pass takes an offset lowered by 0.5, so the window
                            // centre maps to 0 instead.
                            layout.Offset -= 0.5f;
                            layers = ApplyPixelShader(Backend().psSigmoidWindowing, layers, null, layout, DirectXContext.TextureFormat, null, false, 1, 1, false);
                        } else {
                            layers = ApplyPixelShader(Backend().psWindowing, layers, null, layout, DirectXContext.TextureFormat, null, false, 1, 1, false);
                        }
                    }

                    // Gamma is applied when there is no presentation state or the image lacks the
                    // Gamma feature. A gamma of exactly 1 skips the pass.
                    if (presentationState == null || !image.HasFeature(PresentationStateFeatures.Gamma)) {
                        if (image.Gamma != 1f) {
                            UploadGammaTable(image.Gamma, context.PixelShader);
                            layers = ApplyPixelShader(Backend().psGamma, layers, null, layout, DirectXContext.TextureFormat, null, false, 1, 1, false);
                        }
                    }

                    if (flags.HasFlag(ComponentFlags.Flag16)) {
                        bool invert;
                        // The invert result is used whether or not a presentation LUT is returned.
                        LookupTableBuffer presentationLut = image.BuildPresentationTransform(presentationState, out invert);
                        if (presentationLut != null) {
                            layout.Count = presentationLut.Values.Length;
                            BindSequenceTexture2D(presentationLut.GetNormalizedValues(), 5, SharpDX.DXGI.Format.R32_Float, 1024, context.PixelShader);
                            layers = ApplyPixelShader(Backend().psPresLut, layers, null, layout, DirectXContext.TextureFormat, null, false, 1, 1, false);
                        }
                        if (invert) {
                            layers = ApplyPixelShader(Backend().psInvert, layers, null, layout, DirectXContext.TextureFormat, null, false, 1, 1, false);
                        }
                    }

                    // A global setting greater than zero adds the grid pass.
                    if (DicomGlobal.GetRegWord("ShowtextureGrid", 0) > 0) {
                        layers = ApplyPixelShader(Backend().psGrid, layers, null, layout, DirectXContext.TextureFormat, null, false, 1, 1, false);
                    }

                    // Flag128 converts the single-channel result into the overlay format. It uses
                    // the colour table when the image has one, and a plain float-to-RGBA pass
                    // otherwise.
                    if (flags.HasFlag(ComponentFlags.Flag128)) {
                        if (image.ColourTable != null) {
                            image.a(this);
                            layers = ApplyPixelShader(Backend().psColourTable, layers, null, layout, DirectXContext.OverlayFormat, null, false, 1, 1, false);
                        } else {
                            layers = ApplyPixelShader(Backend().psFloatToRGBA, layers, null, layout, DirectXContext.OverlayFormat, null, false, 1, 1, false);
                        }
                    }
                } else {
                    int colourRange;
                    // Three planes use a 0..255 colour range. The trailing arguments differ by
                    // planar configuration: 1 and 3 for planar data (config 1), 3 and 1 for
                    // interleaved data.
                    if (image.DataSet.Planes == 3) {
                        colourRange = 255;
                        layers = ConvertPixelLayer(layout, image, modalityOnly, layers);
                        if (image.DataSet.PlanarConfig == 1) {
                            layers = ApplyPixelShader(Backend().psR8_ByPlane, layers, null, layout, DirectXContext.IndexFormat, null, false, 1, 3, false);
                        } else {
                            layers = ApplyPixelShader(Backend().psR8_ByColour, layers, null, layout, DirectXContext.IndexFormat, null, false, 3, 1, false);
                        }

                        // Matching ignores case. Any interpretation not listed, such as RGB, gets
                        // no conversion pass. YBR_RCT is the only listed case that uploads no
                        // matrix, and both PARTIAL cases upload the same one.
                        switch (image.DataSet.UncompressedPI.ToUpper()) {
                            case "YBR_FULL":
                            case "YBR":
                                UploadTransform(colorMatrices.WorldMatrix);
                                layers = ApplyPixelShader(Backend().psYBR_FULLToRGB, layers, null, layout, DirectXContext.IndexFormat, null, false, 1, 1, false);
                                break;
                            case "YBR_FULL_422":
                                UploadTransform(colorMatrices.ViewMatrix);
                                layers = ApplyPixelShader(Backend().psYBR_FULL_422ToRGB, layers, null, layout, DirectXContext.IndexFormat, null, false, 1, 1, false);
                                break;
                            case "YBR_PARTIAL_422":
                                UploadTransform(colorMatrices.ProjectionMatrix);
                                layers = ApplyPixelShader(Backend().psYBR_PARTIAL_422ToRGB, layers, null, layout, DirectXContext.IndexFormat, null, false, 1, 1, false);
                                break;
                            case "YBR_PARTIAL_420":
                                UploadTransform(colorMatrices.ProjectionMatrix);
                                layers = ApplyPixelShader(Backend().psYBR_PARTIAL_420ToRGB, layers, null, layout, DirectXContext.IndexFormat, null, false, 1, 1, false);
                                break;
                            case "YBR_ICT":
                                UploadTransform(colorMatrices.OrthoMatrix);
                                layers = ApplyPixelShader(Backend().psYBR_ICTToRGB, layers, null, layout, DirectXContext.IndexFormat, null, false, 1, 1, false);
                                break;
                            case "YBR_RCT":
                                layers = ApplyPixelShader(Backend().psYBR_RCTToRGB, layers, null, layout, DirectXContext.IndexFormat, null, false, 1, 1, false);
                                break;
                        }
                    } else {
                        // Any data that is neither three-plane nor PALETTE COLOR throws with code
                        // 720.
                        if (image.DataSet.UncompressedPI != "PALETTE COLOR") {
                            throw new DicomException((DicomElementCodec)null, 720);
                        }
                        // Palette textures are UNorm, so lookups return 0..1, and the colour range
                        // is 1 rather than 255.
                        colourRange = 1;
                        // At 8 bits or fewer only the high bytes of each table are uploaded, as
                        // R8_UNorm. Wider data uses full 16-bit R16_UNorm tables. Red, green and
                        // blue go to slots 5, 6 and 7.
                        if (image.DataSet.BitsAllocated <= 8) {
                            byte[] red, green, blue;
                            image.ExtractHighByteLuts(out red, out green, out blue);
                            BindSequenceTexture2D(red, 5, SharpDX.DXGI.Format.R8_UNorm, 1024, context.PixelShader);
                            BindSequenceTexture2D(green, 6, SharpDX.DXGI.Format.R8_UNorm, 1024, context.PixelShader);
                            BindSequenceTexture2D(blue, 7, SharpDX.DXGI.Format.R8_UNorm, 1024, context.PixelShader);
                            layout.Count = red.Length;
                            layout.Rank = 0;
                        } else {
                            ushort[] red, green, blue;
                            image.LoadPaletteLuts(out red, out green, out blue);
                            BindSequenceTexture2D(red, 5, SharpDX.DXGI.Format.R16_UNorm, 1024, context.PixelShader);
                            BindSequenceTexture2D(green, 6, SharpDX.DXGI.Format.R16_UNorm, 1024, context.PixelShader);
                            BindSequenceTexture2D(blue, 7, SharpDX.DXGI.Format.R16_UNorm, 1024, context.PixelShader);
                            layout.Count = red.Length;
                            layout.Rank = 0;
                        }
                        layers = ApplyPixelShader(Backend().psColourPalette, layers, null, layout, DirectXContext.IndexFormat, null, false, 1, 1, false);
                    }

                    // Same sum-to-one kernel as the greyscale path, applied with the colour filter
                    // passes.
                    if (flags.HasFlag(ComponentFlags.Flag2) && image.o()) {
                        int kernelLength = image.UnsharpLength * 2 + 1;
                        float[] kernel = new float[kernelLength];
                        for (int i = 0; i < kernelLength; i++) {
                            kernel[i] = -image.UnsharpEnhancement / kernelLength;
                        }
                        kernel[image.UnsharpLength] += 1f + image.UnsharpEnhancement;
                        BindSequenceTexture1D(kernel, 5, SharpDX.DXGI.Format.R32_Float, context.PixelShader);
                        layers = ApplyPixelShader(Backend().psFilterXColour, layers, null, layout, DirectXContext.IndexFormat, null, false, 1, 1, false);
                        layers = ApplyPixelShader(Backend().psFilterYColour, layers, null, layout, DirectXContext.IndexFormat, null, false, 1, 1, false);
                    }

                    if (flags.HasFlag(ComponentFlags.Flag8)) {
                        float colourWidth, colourCentre;
                        VoiLUTFunction colourFunction;
                        bool colourInvert;
                        // The colour window is computed over 0..255. Inversion is expressed by
                        // negating the width, which flips the slope of the mapping.
                        image.BuildVoiTransform(presentationState, 0f, 255f, out colourWidth, out colourCentre, out colourFunction);
                        image.BuildPresentationTransform(presentationState, out colourInvert);
                        if (colourInvert) {
                            colourWidth = -colourWidth;
                        }
                        // Dividing by colourRange rescales each source to the 0..255 window. With
                        // RGB, width 256 and centre 128, Scale is 1/256 and Offset is 0. A palette
                        // source gets a Scale 255 times larger, because its values are 0..1.
                        layout.Scale = 255f / colourRange / colourWidth;
                        layout.Offset = 0.5f - colourCentre / colourWidth;
                        layers = ApplyPixelShader(Backend().psColourWindowing, layers, null, layout, DirectXContext.OverlayFormat, null, false, 1, 1, false);
                    }

                    if (presentationState == null || !image.HasFeature(PresentationStateFeatures.Gamma)) {
                        if (image.Gamma != 1f) {
                            UploadGammaTable(image.Gamma, context.PixelShader);
                            layers = ApplyPixelShader(Backend().psGammaColour, layers, null, layout, DirectXContext.OverlayFormat, null, false, 1, 1, false);
                        }
                    }
                }

                // Padding runs only with pixel data, Flag64 and a PixelPaddingValue present.
                // Stride holds the padding value. Padding holds the range limit, or the same value
                // when no limit is given, which makes a single-value range.
                if (image.HasPixelData() && flags.HasFlag(ComponentFlags.Flag64) && image.DataSet[Keyword.PixelPaddingValue].ExistsWithValue) {
                    layout.Stride = image.DataSet[Keyword.PixelPaddingValue].FirstUInt16();
                    if (image.DataSet[Keyword.PixelPaddingRangeLimit].ExistsWithValue) {
                        layout.Padding = image.DataSet[Keyword.PixelPaddingRangeLimit].FirstUInt16();
                    } else {
                        layout.Padding = layout.Stride;
                    }
                    // The original copy is passed in, so the pass can read the stored values
                    // instead of the windowed ones.
                    layers = ApplyPixelShader(Backend().psPixelPadding, layers, original, layout, DirectXContext.OverlayFormat, null, false, 1, 1, false);
                }

                if (flags.HasFlag(ComponentFlags.Flag32)) {
                    DicomDataSet overlaySource = image.a(presentationState, PresentationStateFeatures.Overlays);
                    // A reference check tells whether the overlays come from a presentation state
                    // rather than from the image's own data set.
                    bool fromPresentationState = !ReferenceEquals(overlaySource, image.DataSet);
                    int shutterGroup = -1;
                    float shutterValue = 0f;
                    DicomAttribute shutterShape = overlaySource.GetAttribute(Keyword.ShutterShape);
                    // A BITMAP shutter names the overlay group to draw in shutter colour. Its
                    // 16-bit presentation value is scaled to 0..1.
                    if (shutterShape.ExistsWithValue && shutterShape.String.IndexOf("BITMAP") > -1) {
                        shutterGroup = overlaySource.GetAttribute(Keyword.ShutterOverlayGroup).FirstUInt16();
                        shutterValue = overlaySource.GetAttribute(Keyword.ShutterPresentationValue).FirstUInt16() / 65535f;
                    }

                    // Covers the 16 overlay groups 0x6000 to 0x601E in steps of 2. For example,
                    // overlay 3 is group 0x6006.
                    for (int overlay = 0; overlay < 16; overlay++) {
                        int group = 0x6000 + overlay * 2;
                        // The image's own visible overlays use their configured colour. Otherwise
                        // a group is drawn if it has element 0x10 in a presentation-state source,
                        // or element 0x1001 in any source. It is drawn white, or in shutter grey
                        // when it is the shutter group.
                        if (!fromPresentationState && image.OverlayVisible[overlay]) {
                            layers = BuildOverlayLayer(frame, image.DataSet, context, Device(), layers, layout, overlay, DrawingExtensions.ToColor4(image.OverlayColour[overlay]), original);
                        } else if ((fromPresentationState && overlaySource[group, 0x10].ExistsWithValue) || overlaySource[group, 0x1001].ExistsWithValue) {
                            SharpDX.Color4 colour = group == shutterGroup
                                ? new SharpDX.Color4(new SharpDX.Color3(shutterValue), 1f)
                                : SharpDX.Color4.White;
                            layers = BuildOverlayLayer(frame, overlaySource, context, Device(), layers, layout, overlay, colour, original);
                        }
                    }
                }

                // Mipmap textures are bound only when requested and the layer texture was created
                // with the GenerateMipMaps option.
                if (generateMipMaps && layers.TextureDescription().OptionFlags.HasFlag(SharpDX.Direct3D11.ResourceOptionFlags.GenerateMipMaps)) {
                    BindLayerTextures(context, layers);
                }
            }

            // The returned layers are not disposed here. The recursive mask call, for example,
            // disposes its result with a using block.
            return layers;
        }
    }
}
