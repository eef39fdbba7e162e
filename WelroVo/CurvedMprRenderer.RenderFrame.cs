/*
 * Renders one frame of a DICOM image into a list of GPU texture layers by running a chain of
 * pixel-shader passes. Each `RenderLayers` call takes the current `layers` and returns a new list,
 * so the order of passes sets the pixel pipeline: pixel conversion, modality rescale or LUT,
 * unsharp filter, external shader, VOI windowing, gamma, presentation LUT and inversion, then
 * colour mapping. When `HasUncompressedData` is false, the frame goes through a colour path
 * instead: planar or interleaved unpacking, YBR-to-RGB or palette lookup, filter, mask, colour
 * windowing and gamma. Both paths end with pixel-padding masking, overlay and shutter compositing,
 * and optional texture binding. `RenderOptions` bits gate each stage, and the shared `state`
 * object carries per-pass shader constants.
 */
using WelroVo;
using WelroVo.Enums;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System;
using System.Drawing;

internal partial class CurvedMprRenderer : DisposeCollector, IViewerSurface
{
    /// <summary>
    /// Returns the finished layers for display, or only the rescaled layers when `options` is
    /// exactly `RenderOptions.Left`. Lookup tables and kernels are uploaded to pixel-shader slots 5
    /// to 7 just before the pass that reads them, so each upload must stay directly ahead of its
    /// own pass.
    /// </summary>
    internal RenderItemList RenderFrame(ImageFrame request, RenderState state, RenderOptions options, bool bindTextures, ViewState view, bool reload)
    {
        DicomImage image = request.Image;
        int frame = request.FrameIndex;
        DicomMaskRange maskRange = image.GetMaskRangeForFrame(frame);
        DicomDataSet presentationState = image.GetPresentationStateFor(frame);
        // Only an exact match counts, so Left combined with any other flag runs the full pipeline.
        bool rescaleOnly = options == RenderOptions.Left;
        // Stays 1 unless the external-shader stage enlarges the tiles; overlays receive it so they
        // line up with the resized image.
        float scale = 1f;

        // A view's own render list is reused if it has one; otherwise textures are created from
        // the request.
        RenderItemList layers = (view != null ? view.GetRenderOptions() : null) ?? CreateTexture(request, reload, view);

        // Picks a 16-bit float target only when the adjusted pixel range fits: half floats reach
        // ±65504. Signed data is limited to 65504 and unsigned data to 65535. Data with more than
        // 16 stored bits always takes the 32-bit float format.
        int maxHalfValue = (image.DataSet.MinAdjustedPixelValue < 0) ? 65504 : 65535;
        bool wideBits = image.DataSet.BitsStored > 16;
        Format format = (wideBits || image.DataSet.MinAdjustedPixelValue < -65504 || image.DataSet.MaxAdjustedPixelValue > maxHalfValue)
            ? Format.R32_Float
            : Format.R16_Float;

        // Keeps an untouched copy of the starting layers; the padding and overlay passes read it
        // as a second input. Both the copy and the context are disposed when rendering ends.
        using (RenderItemList original = layers.Clone())
        using (RenderContext context = this.State)
        {
            DeviceContext1 deviceContext = context.d3dContext;

            if (image.HasUncompressedData())
            {
                float low = 0f;
                // Sets the raw stored-value range, e.g. 12 bits unsigned gives 0..4095, and signed
                // shifts it by 2048 to -2048..2047. These bounds become the default window when no
                // VOI is applied.
                float high = (1 << image.DataSet.BitsStored) - 1;
                if (image.DataSet.PixelRepresentation > 0)
                {
                    low -= 1 << image.DataSet.BitsStored - 1;
                    high -= 1 << image.DataSet.BitsStored - 1;
                }

                // A mask frame range with the Right flag takes the place of the modality stage in
                // this path.
                if (maskRange != null && (options & RenderOptions.Right) != 0)
                {
                    this.RenderMask(request, state, layers, deviceContext, maskRange, format);
                }
                else
                {
                    SampleBuffer modalityLut = null;
                    // Resets the linear rescale to identity, so `ApplyPixelConversion` leaves
                    // values unchanged unless a slope and intercept are set below.
                    state.Opacity = 1f;
                    state.Offset = 0f;
                    if ((options & RenderOptions.Left) != 0)
                    {
                        modalityLut = image.BuildModalityLut(presentationState, out float slope, out float intercept);
                        if (modalityLut == null)
                        {
                            state.Opacity = slope;
                            state.Offset = intercept;
                            low = low * slope + intercept;
                            high = high * slope + intercept;
                        }
                    }
                    layers = this.ApplyPixelConversion(state, image, rescaleOnly, layers, format);
                    if (modalityLut != null)
                    {
                        // Index shifts stored values so that the LUT's first entry lands at texel
                        // 0, e.g. FirstIndex -1024 gives Index 1024. Channel holds the entry
                        // count.
                        state.Index = -modalityLut.FirstIndex;
                        state.Channel = modalityLut.Values.Length;
                        this.UploadTexture2D<int>(modalityLut.Values, 5, Format.R32_SInt, 1024, deviceContext.PixelShader);
                        layers = this.RenderLayers(this.GetDeviceState().psModLut, layers, null, state, format, null, rescaleOnly, 1, 1, false);
                        // After a LUT, the output range is the LUT's own min and max rather than
                        // the rescaled stored range.
                        low = modalityLut.Minimum;
                        high = modalityLut.Maximum;
                    }
                    if (rescaleOnly)
                    {
                        return layers;
                    }
                }

                if ((options & RenderOptions.Top) != 0 && image.IsUnsharpActive())
                {
                    // Builds an unsharp kernel of 2L+1 taps that sums to 1, so flat areas keep
                    // their value. For L=1 and enhancement 0.3, the taps are -0.1, 1.2, -0.1. It
                    // is applied as separate X then Y passes.
                    int length = image.UnsharpLength * 2 + 1;
                    float[] kernel = new float[length];
                    for (int i = 0; i < length; i++)
                    {
                        kernel[i] = -image.UnsharpEnhancement / length;
                    }
                    kernel[image.UnsharpLength] += 1f + image.UnsharpEnhancement;
                    this.UploadLookupTable<float>(kernel, 5, Format.R32_Float, deviceContext.PixelShader);
                    layers = this.RenderLayers(this.GetDeviceState().psFilterXMono, layers, null, state, format, null, false, 1, 1, false);
                    layers = this.RenderLayers(this.GetDeviceState().psFilterYMono, layers, null, state, format, null, false, 1, 1, false);
                }

                if (image.externalShader != null && view != null)
                {
                    Size size = request.Image.CroppedPixelSize;
                    // The size limit from `GetFeatureFlags` is divided by each dimension with
                    // integer division. The scale is therefore a whole number, capped at 5 and at
                    // the fit of the larger side.
                    int maxSize = DicomHelpers.GetFeatureFlags(this);
                    scale = Math.Min(5, Math.Min(maxSize / size.Width, maxSize / size.Height));
                    System.Drawing.Drawing2D.Matrix scaleMatrix = new System.Drawing.Drawing2D.Matrix();
                    scaleMatrix.Scale(scale, scale);
                    size.Width = (int)(size.Width * scale);
                    size.Height = (int)(size.Height * scale);
                    state.Width = size.Width;
                    state.Height = size.Height;
                    // Each tile is redrawn at the scaled size through the image's external shader
                    // and swapped in place inside its handle.
                    foreach (RectangleHandle tile in layers)
                    {
                        TextureWrapper texture = tile.GetInner();
                        texture = this.RenderToSize(size, image.externalShader, texture, state, format, scaleMatrix, false, 1, 1, false);
                        tile.ReplaceInner(texture);
                    }
                }

                // When no VOI window is requested, the full value range becomes the window, e.g.
                // -1024..3071 gives width 4095 and centre 1023.5.
                float windowWidth = high - low;
                float windowCentre = (high + low) / 2f;
                VoiLUTFunction windowFunction = VoiLUTFunction.Linear;
                SampleBuffer voiLut = null;
                if ((options & RenderOptions.Bottom) != 0)
                {
                    // May return a VOI LUT, or else write a width, centre and function that
                    // replace the defaults.
                    voiLut = image.ApplyVoiWindow(presentationState, low, high, out windowWidth, out windowCentre, out windowFunction);
                }
                if (voiLut != null)
                {
                    state.Index = -voiLut.FirstIndex;
                    state.Channel = voiLut.Values.Length;
                    this.UploadTexture2D<float>(voiLut.GetNormalizedValues(), 5, Format.R32_Float, 1024, deviceContext.PixelShader);
                    // VOI and later grey stages write unsigned-normalised 16-bit targets, since
                    // values are now display levels between 0 and 1.
                    layers = this.RenderLayers(this.GetDeviceState().psVoiLut, layers, null, state, GraphicsDevice.Unorm16Format, null, false, 1, 1, false);
                }
                else
                {
                    // Maps v to (v - centre) / width + 0.5, so the centre goes to 0.5 and centre ±
                    // width/2 go to 0 and 1. The sigmoid pass lowers the offset by 0.5 so the
                    // centre maps to 0 instead.
                    state.Opacity = 1f / windowWidth;
                    state.Offset = 0.5f - windowCentre / windowWidth;
                    if (windowFunction != VoiLUTFunction.Linear)
                    {
                        state.Offset -= 0.5f;
                        layers = this.RenderLayers(this.GetDeviceState().psSigmoidWindowing, layers, null, state, GraphicsDevice.Unorm16Format, null, false, 1, 1, false);
                    }
                    else
                    {
                        layers = this.RenderLayers(this.GetDeviceState().psWindowing, layers, null, state, GraphicsDevice.Unorm16Format, null, false, 1, 1, false);
                    }
                }

                // Gamma here is skipped when a presentation state supplies its own gamma feature.
                // A gamma of exactly 1 also skips the pass.
                if ((presentationState == null || !image.IsFeatureUsed(PresentationStateFeatures.Gamma)) && image.Gamma != 1f)
                {
                    this.UploadGammaTable(image.Gamma, deviceContext.PixelShader);
                    layers = this.RenderLayers(this.GetDeviceState().psGamma, layers, null, state, GraphicsDevice.Unorm16Format, null, false, 1, 1, false);
                }

                if ((options & RenderOptions.Center) != 0)
                {
                    // The inverted flag is honoured even when no presentation LUT is returned.
                    SampleBuffer presentationLut = image.BuildPresentationLut(presentationState, out bool inverted);
                    if (presentationLut != null)
                    {
                        state.Channel = presentationLut.Values.Length;
                        this.UploadTexture2D<float>(presentationLut.GetNormalizedValues(), 5, Format.R32_Float, 1024, deviceContext.PixelShader);
                        layers = this.RenderLayers(this.GetDeviceState().psPresLut, layers, null, state, GraphicsDevice.Unorm16Format, null, false, 1, 1, false);
                    }
                    if (inverted)
                    {
                        layers = this.RenderLayers(this.GetDeviceState().psInvert, layers, null, state, GraphicsDevice.Unorm16Format, null, false, 1, 1, false);
                    }
                }

                // A registry word above 0 overlays a grid pass on the texture tiles.
                if (DicomGlobal.GetRegWord("ShowtextureGrid", 0) > 0)
                {
                    layers = this.RenderLayers(this.GetDeviceState().psGrid, layers, null, state, GraphicsDevice.Unorm16Format, null, false, 1, 1, false);
                }

                // Converts the single-channel result to the display format, through the image's
                // colour table when one is set.
                if ((options & RenderOptions.Stretch) != 0)
                {
                    if (image.ColourTable != null)
                    {
                        image.UploadColourTable(this);
                        layers = this.RenderLayers(this.GetDeviceState().psColourTable, layers, null, state, GraphicsDevice.GetDisplayFormat(), null, false, 1, 1, false);
                    }
                    else
                    {
                        layers = this.RenderLayers(this.GetDeviceState().psFloatToRGBA, layers, null, state, GraphicsDevice.GetDisplayFormat(), null, false, 1, 1, false);
                    }
                }
            }
            else
            {
                int valueScale;
                // Three-plane data is unpacked to half-float RGB. A valueScale of 255 later tells
                // colour windowing that samples are already normalised.
                if (image.DataSet.Planes == 3)
                {
                    valueScale = 255;
                    layers = this.ApplyPixelConversion(state, image, rescaleOnly, layers, format);
                    // Planar configuration 1 stores each colour as a separate plane; otherwise
                    // samples are interleaved per pixel. The two unpack shaders get the 1,3 and
                    // 3,1 arguments to match.
                    if (image.DataSet.PlanarConfig == 1)
                    {
                        layers = this.RenderLayers(this.GetDeviceState().psR8_ByPlane, layers, null, state, GraphicsDevice.HalfFloatFormat, null, false, 1, 3, false);
                    }
                    else
                    {
                        layers = this.RenderLayers(this.GetDeviceState().psR8_ByColour, layers, null, state, GraphicsDevice.HalfFloatFormat, null, false, 3, 1, false);
                    }

                    // Upper-casing makes the match case-insensitive. Interpretations not listed,
                    // such as RGB, pass through with no colour conversion. The two PARTIAL forms
                    // share one uploaded matrix, and YBR_RCT uploads none.
                    switch (image.DataSet.UncompressedPI.ToUpper())
                    {
                        case "YBR":
                        case "YBR_FULL":
                            this.UploadTransform(ColorMatrices.ViewMatrix);
                            layers = this.RenderLayers(this.GetDeviceState().psYBR_FULLToRGB, layers, null, state, GraphicsDevice.HalfFloatFormat, null, false, 1, 1, false);
                            break;
                        case "YBR_FULL_422":
                            this.UploadTransform(ColorMatrices.ProjectionMatrix);
                            layers = this.RenderLayers(this.GetDeviceState().psYBR_FULL_422ToRGB, layers, null, state, GraphicsDevice.HalfFloatFormat, null, false, 1, 1, false);
                            break;
                        case "YBR_PARTIAL_420":
                            this.UploadTransform(ColorMatrices.WorldMatrix);
                            layers = this.RenderLayers(this.GetDeviceState().psYBR_PARTIAL_420ToRGB, layers, null, state, GraphicsDevice.HalfFloatFormat, null, false, 1, 1, false);
                            break;
                        case "YBR_PARTIAL_422":
                            this.UploadTransform(ColorMatrices.WorldMatrix);
                            layers = this.RenderLayers(this.GetDeviceState().psYBR_PARTIAL_422ToRGB, layers, null, state, GraphicsDevice.HalfFloatFormat, null, false, 1, 1, false);
                            break;
                        case "YBR_ICT":
                            this.UploadTransform(ColorMatrices.TextureMatrix);
                            layers = this.RenderLayers(this.GetDeviceState().psYBR_ICTToRGB, layers, null, state, GraphicsDevice.HalfFloatFormat, null, false, 1, 1, false);
                            break;
                        case "YBR_RCT":
                            layers = this.RenderLayers(this.GetDeviceState().psYBR_RCTToRGB, layers, null, state, GraphicsDevice.HalfFloatFormat, null, false, 1, 1, false);
                            break;
                    }
                }
                else if (image.DataSet.UncompressedPI == "PALETTE COLOR")
                {
                    // Palette lookups give values in the 0..1 range, so valueScale 1 makes colour
                    // windowing multiply by 255 to match the 0..255 window.
                    valueScale = 1;
                    // Palettes of up to 8 bits are uploaded as R8 tables; wider ones as R16. Red,
                    // green and blue go to slots 5, 6 and 7, with Channel as the entry count and
                    // no index offset.
                    if (image.DataSet.BitsAllocated <= 8)
                    {
                        image.SplitPaletteChannels(out byte[] red, out byte[] green, out byte[] blue);
                        this.UploadTexture2D<byte>(red, 5, Format.R8_UNorm, 1024, deviceContext.PixelShader);
                        this.UploadTexture2D<byte>(green, 6, Format.R8_UNorm, 1024, deviceContext.PixelShader);
                        this.UploadTexture2D<byte>(blue, 7, Format.R8_UNorm, 1024, deviceContext.PixelShader);
                        state.Channel = red.Length;
                        state.Index = 0;
                    }
                    else
                    {
                        image.GetPaletteColorLookup(out ushort[] red, out ushort[] green, out ushort[] blue);
                        this.UploadTexture2D<ushort>(red, 5, Format.R16_UNorm, 1024, deviceContext.PixelShader);
                        this.UploadTexture2D<ushort>(green, 6, Format.R16_UNorm, 1024, deviceContext.PixelShader);
                        this.UploadTexture2D<ushort>(blue, 7, Format.R16_UNorm, 1024, deviceContext.PixelShader);
                        state.Channel = red.Length;
                        state.Index = 0;
                    }
                    layers = this.RenderLayers(this.GetDeviceState().psColourPalette, layers, null, state, GraphicsDevice.HalfFloatFormat, null, false, 1, 1, false);
                }
                else
                {
                    // Colour data that is neither three-plane nor PALETTE COLOR stops rendering
                    // with this exception.
                    throw new DicomException(null, 720);
                }

                if ((options & RenderOptions.Top) != 0 && image.IsUnsharpActive())
                {
                    int length = image.UnsharpLength * 2 + 1;
                    float[] kernel = new float[length];
                    for (int i = 0; i < length; i++)
                    {
                        kernel[i] = -image.UnsharpEnhancement / length;
                    }
                    kernel[image.UnsharpLength] += 1f + image.UnsharpEnhancement;
                    this.UploadLookupTable<float>(kernel, 5, Format.R32_Float, deviceContext.PixelShader);
                    layers = this.RenderLayers(this.GetDeviceState().psFilterXColour, layers, null, state, GraphicsDevice.HalfFloatFormat, null, false, 1, 1, false);
                    layers = this.RenderLayers(this.GetDeviceState().psFilterYColour, layers, null, state, GraphicsDevice.HalfFloatFormat, null, false, 1, 1, false);
                }

                // In the colour path, the mask is applied after filtering rather than replacing a
                // rescale stage.
                if (maskRange != null && (options & RenderOptions.Right) != 0)
                {
                    this.RenderMask(request, state, layers, deviceContext, maskRange, format);
                }

                if ((options & RenderOptions.Bottom) != 0)
                {
                    // Colour windowing uses a 0..255 default range; a returned VOI LUT is ignored
                    // here. An inverted presentation LUT is folded in by negating the width, which
                    // flips the slope.
                    image.ApplyVoiWindow(presentationState, 0f, 255f, out float windowWidth, out float windowCentre, out VoiLUTFunction windowFunction);
                    image.BuildPresentationLut(presentationState, out bool inverted);
                    if (inverted)
                    {
                        windowWidth = -windowWidth;
                    }
                    // For RGB (valueScale 255) the slope is 1/width; for palette data (valueScale
                    // 1) it is 255/width.
                    state.Opacity = 255f / valueScale / windowWidth;
                    state.Offset = 0.5f - windowCentre / windowWidth;
                    layers = this.RenderLayers(this.GetDeviceState().psColourWindowing, layers, null, state, GraphicsDevice.GetDisplayFormat(), null, false, 1, 1, false);
                }

                if ((presentationState == null || !image.IsFeatureUsed(PresentationStateFeatures.Gamma)) && image.Gamma != 1f)
                {
                    this.UploadGammaTable(image.Gamma, deviceContext.PixelShader);
                    layers = this.RenderLayers(this.GetDeviceState().psGammaColour, layers, null, state, GraphicsDevice.GetDisplayFormat(), null, false, 1, 1, false);
                }
            }

            // Padding is masked only on the single-channel path without an external shader, and
            // only when Pixel Padding Value is present. The unprocessed `original` layers are
            // passed in alongside the current ones.
            if (image.externalShader == null && image.HasUncompressedData() && (options & RenderOptions.Fill) != 0
                && image.DataSet[Keyword.PixelPaddingValue].ExistsWithValue)
            {
                state.Sample = image.DataSet[Keyword.PixelPaddingValue].ReadUInt16();
                int rangeLimit;
                if (image.DataSet[Keyword.PixelPaddingRangeLimit].ExistsWithValue)
                {
                    rangeLimit = image.DataSet[Keyword.PixelPaddingRangeLimit].ReadUInt16();
                }
                else
                {
                    // With no range limit, the padding range collapses to the single padding
                    // value.
                    rangeLimit = state.Sample;
                }
                state.Pass = rangeLimit;
                layers = this.RenderLayers(this.GetDeviceState().psPixelPadding, layers, original, state, GraphicsDevice.GetDisplayFormat(), null, false, 1, 1, false);
            }

            if ((options & RenderOptions.Middle) != 0)
            {
                // Overlays and shutters come from the presentation state when it applies one. A
                // returned dataset other than the image's own marks this case.
                DicomDataSet overlaySource = image.ApplyPresentationState(presentationState, PresentationStateFeatures.Overlays);
                bool fromPresentationState = !ReferenceEquals(overlaySource, image.DataSet);
                int shutterGroup = -1;
                float shutterGrey = 0f;
                DicomAttribute shutterShape = overlaySource.GetAttributeByKeyword(Keyword.ShutterShape);
                // Only a BITMAP shutter names an overlay group; its grey level is scaled from
                // 0..65535 to 0..1 for drawing that group.
                if (shutterShape.ExistsWithValue && shutterShape.String.IndexOf("BITMAP") > -1)
                {
                    shutterGroup = overlaySource.GetAttributeByKeyword(Keyword.ShutterOverlayGroup).ReadUInt16();
                    shutterGrey = overlaySource.GetAttributeByKeyword(Keyword.ShutterPresentationValue).ReadUInt16() / 65535f;
                }

                for (int overlay = 0; overlay < 16; overlay++)
                {
                    // Checks the 16 overlay repeating groups 0x6000 to 0x601E, in steps of 2.
                    ushort group = (ushort)(0x6000 + overlay * 2);
                    // Image overlays are drawn only if marked visible, in their set colour.
                    // Presentation-state overlays are drawn when element 0x0010 or 0x1001 exists
                    // in the group, in white, or in the shutter grey for the shutter group.
                    if (!fromPresentationState && image.OverlayVisible[overlay])
                    {
                        layers = this.BuildOverlay(request, image.DataSet, deviceContext, this.GetDevice(), layers, state, overlay, GraphicsExtensions.ToColor4(image.OverlayColour[overlay]), original, scale);
                    }
                    else if (fromPresentationState && (overlaySource[group, 0x0010].ExistsWithValue || overlaySource[group, 0x1001].ExistsWithValue))
                    {
                        Color4 colour = group == shutterGroup ? new Color4(new Color3(shutterGrey), 1f) : Color4.White;
                        layers = this.BuildOverlay(request, overlaySource, deviceContext, this.GetDevice(), layers, state, overlay, colour, original, scale);
                    }
                }
            }

            // Textures are bound only when asked and when the layer textures were created with
            // mipmap generation enabled.
            if (bindTextures && (layers.TextureDescription.OptionFlags & ResourceOptionFlags.GenerateMipMaps) != 0)
            {
                this.BindLayerTextures(deviceContext, layers);
            }

            return layers;
        }
    }
}
