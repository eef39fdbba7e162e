/*
 * Runs one frame of a DICOM image through a chain of GPU pixel-shader passes and returns the
 * resulting tile buffer. Processing starts from tiles supplied by the viewport or loaded fresh,
 * then splits: when IsUncompressed() is true the values are treated as single-channel data and go
 * through modality rescale or LUT, sharpening, VOI windowing, gamma, presentation LUT and colour
 * mapping; otherwise three-plane or palette data is converted to RGB before sharpening, windowing
 * and gamma. Each pass replaces pImage, and most passes read their parameters from the shared
 * RenderParams, so its fields must be set just before the pass that uses them. Pixel padding,
 * overlays and optional mipmap binding then run after either path.
 */
using WelroVo;
using WelroVo.Enums;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

internal partial class DicomPixelRenderer : SharpDX.DisposeCollector, IRenderTarget, IDisposable
{

    /// <summary>
    /// Each RenderFlags bit tested below switches one stage on, and state is overwritten
    /// repeatedly, so its fields afterwards reflect only the last pass. When renderType equals
    /// Modality exactly, the method returns right after the modality stage, giving rescaled but
    /// unwindowed values.
    /// </summary>
    internal AttributeBuffer RenderPresentation(ImageFrame image, RenderParams state, RenderFlags renderType, bool inRange, ViewportState viewport, bool flipY)
    {

        // Holds the current tile set; every shader pass returns a new buffer that is assigned back
        // here, so stages run strictly in source order.
        AttributeBuffer pImage = null;
        Format dataFormat;

        DicomImage dicomImage = image.Image;
        int frameNo = image.FrameIndex;
        DicomMaskRange maskRange = dicomImage.GetMaskRange(frameNo);
        // May be null when the frame has no presentation state; the gamma checks further down test
        // for that.
        DicomDataSet frameeDataSet = dicomImage.GetPresentationStateFor(frameNo);
        bool modalityOnly = renderType == RenderFlags.Modality;
        // Stays 1 unless the external-shader branch derives it from the viewport transform; it is
        // passed on to overlay rendering.
        float zoom = 1f;

        if (viewport != null)
        {
            // A viewport buffer is preferred; LoadDicomTiles runs only when there is no viewport
            // or Options() returns null.
            pImage = viewport.Options();
        }

        if (pImage == null)
        {
            pImage = LoadDicomTiles(image, flipY);
        }

        // Stored depths above 16 bits get a 32-bit float intermediate, anything else a 16-bit
        // float one.
        if (dicomImage.DataSet.BitsStored > 16)
        {
            dataFormat = Format.R32_Float;
        }
        else
        {
            dataFormat = Format.R16_Float;
        }

        // The clone is taken before any pass, so pixel padding and overlays can still read the
        // original stored values; both resources are disposed on leaving the block, including the
        // early modality return.
        using (AttributeBuffer sourceImage = pImage.Clone())
        using (DeviceContextPair contexts = GetRenderContext())
        {
            DeviceContext1 context = contexts.Context3D;
            // Remains 0 on the single-channel path; the colour path sets it to 255 or 1 before it
            // is used as a divisor in colour windowing.
            int scale = 0;

            if (dicomImage.IsUncompressed())
            {
                float minPixel = 0f;
                // Full stored range for unsigned data, e.g. 12 bits stored gives 0 to 4095.
                float maxPixel = (1 << dicomImage.DataSet.BitsStored) - 1;

                // Signed data shifts the range down by half, so 12 bits becomes -2048 to 2047.
                if (dicomImage.DataSet.PixelRepresentation > 0)
                {
                    minPixel -= 1 << dicomImage.DataSet.BitsStored - 1;
                    maxPixel -= 1 << dicomImage.DataSet.BitsStored - 1;
                }

                // With an active mask range the modality LUT, rescale and representation
                // conversion are skipped, and the raw stored range feeds the default window below.
                if (maskRange != null && renderType.HasFlag(RenderFlags.MaskRange))
                {
                    ApplyMaskRanges(image, state, viewport, flipY, pImage, context, maskRange, dataFormat);
                }
                else
                {
                    bool hasModalityLut = false;
                    PixelDataLoader modalityLUT = null;
                    // Identity slope and intercept, kept when no modality stage runs.
                    state.Opacity = 1f;
                    state.Bias = 0f;

                    if (renderType.HasFlag(RenderFlags.Modality))
                    {
                        // Either a LUT is returned or the slope and intercept are used as a linear
                        // rescale, never both.
                        modalityLUT = dicomImage.BuildModalityLut(frameeDataSet, out float rescaleSlope, out float rescaleIntercept);
                        if (modalityLUT != null)
                        {
                            hasModalityLut = true;
                        }
                        else
                        {
                            state.Opacity = rescaleSlope;
                            state.Bias = rescaleIntercept;
                            // The pixel range is rescaled the same way, e.g. slope 1 and intercept
                            // -1024 turn -2048..2047 into -3072..3071.
                            minPixel = minPixel * rescaleSlope + rescaleIntercept;
                            maxPixel = maxPixel * rescaleSlope + rescaleIntercept;
                        }
                    }

                    pImage = ConvertPixelRepresentation(state, dicomImage, modalityOnly, pImage, dataFormat);

                    if (hasModalityLut)
                    {
                        // The LUT is described to the shader by the negated first mapped value as
                        // an offset and its entry count, e.g. a LUT starting at -1024 with 4096
                        // entries gives 1024 and 4096; the data goes into slot 5 as rows 1024
                        // wide.
                        state.ColorMode = -modalityLUT.FirstIndex;
                        state.Layout = modalityLUT.PixelBuffer.Length;
                        SetShaderResourceFromRows<int>(modalityLUT.PixelBuffer, 5, Format.R32_SInt, 1024, context.PixelShader);
                        pImage = ApplyPixelShader(Config().psModLut, pImage, null, state, dataFormat, null, modalityOnly, 1, 1, false);
                        // After a LUT the output range comes from the LUT's own minimum and
                        // maximum rather than the stored range.
                        minPixel = modalityLUT.MinimumValue;
                        maxPixel = modalityLUT.MaximumValue;
                    }

                    // Modality-only requests end here, before sharpening, windowing and colour
                    // mapping.
                    if (modalityOnly)
                    {
                        return pImage;
                    }
                }

                if (renderType.HasFlag(RenderFlags.Unsharp) && dicomImage.IsUnsharpActive())
                {
                    // Builds a 1D kernel of 2*UnsharpLength+1 taps: every tap gets an equal
                    // negative share and the centre tap adds 1 plus the enhancement. For length 2
                    // and enhancement 1.0, len is 5, each tap is -0.2 and the centre is 1.8, so
                    // the taps sum to 1 and flat areas keep their level.
                    int len = dicomImage.UnsharpLength * 2 + 1;
                    float[] fWeights = new float[len];

                    for (int index = 0; index < len; index++)
                    {
                        fWeights[index] = -dicomImage.UnsharpEnhancement / len;
                    }

                    fWeights[dicomImage.UnsharpLength] += 1f + dicomImage.UnsharpEnhancement;

                    SetShaderResourceFromData<float>(fWeights, 5, Format.R32_Float, context.PixelShader);
                    // The same kernel is applied as two separable passes, horizontal then
                    // vertical.
                    pImage = ApplyPixelShader(Config().psFilterXMono, pImage, null, state, dataFormat, null, false, 1, 1, false);
                    pImage = ApplyPixelShader(Config().psFilterYMono, pImage, null, state, dataFormat, null, false, 1, 1, false);
                }

                // The external shader is composed per tile at the viewport's zoom, so each tile is
                // resized to the zoomed frame size and its bounds reset to the origin.
                if (dicomImage.externalShader != null && viewport != null)
                {
                    Size tileSize = dicomImage.Size;
                    zoom = DicomGlobal.Zoom(viewport.Transform());
                    Matrix tileTransform = new Matrix();
                    tileTransform.Scale(zoom, zoom);
                    // Sizes are truncated, e.g. zoom 0.75 on a 333-pixel width gives 249.
                    tileSize.Width = (int)(tileSize.Width * zoom);
                    tileSize.Height = (int)(tileSize.Height * zoom);
                    state.Width = tileSize.Width;
                    state.Height = tileSize.Height;

                    for (int i = 0; i < pImage.Count; i++)
                    {
                        Texture2DWrapper tile = pImage[i].Clone();
                        tile = ComposeTile(tileSize, dicomImage.externalShader, tile, state, dataFormat, tileTransform, false, 1, 1, false);
                        pImage[i].Replace(tile);
                        pImage[i].Bounds = new Rectangle(Point.Empty, tileSize);
                    }
                }

                // Default window spans the whole pixel range, e.g. -2048..2047 gives width 4095
                // and centre -0.5; BuildVoiLut may replace these.
                float windowWidth = maxPixel - minPixel;
                float windowCentre = (maxPixel + minPixel) / 2f;
                VoiLUTFunction voiFunction = VoiLUTFunction.Linear;
                PixelDataLoader voiLut = null;

                if (renderType.HasFlag(RenderFlags.Windowing))
                {
                    voiLut = dicomImage.BuildVoiLut(frameeDataSet, minPixel, maxPixel, out windowWidth, out windowCentre, out voiFunction);
                }

                if (voiLut != null)
                {
                    // Same offset and length encoding as the modality LUT, but with normalised
                    // float values; output switches to DepthFormat from here on.
                    state.ColorMode = -voiLut.FirstIndex;
                    state.Layout = voiLut.PixelBuffer.Length;
                    SetShaderResourceFromRows<float>(voiLut.GetNormalizedValues(), 5, Format.R32_Float, 1024, context.PixelShader);
                    pImage = ApplyPixelShader(Config().psVoiLut, pImage, null, state, DirectXRenderer.DepthFormat, null, false, 1, 1, false);
                }
                else
                {
                    // With Opacity = 1/width and Bias = 0.5 - centre/width, the linear form
                    // value*Opacity+Bias maps the centre to 0.5 and centre±width/2 to 0 and 1;
                    // e.g. width 400, centre 40: value 240 gives 0.6+0.4 = 1.0.
                    state.Opacity = 1f / windowWidth;
                    state.Bias = 0.5f - windowCentre / windowWidth;

                    // Any VOI function other than the enum's zero value selects the sigmoid
                    // shader, and its bias is lowered by 0.5 so the centre maps to 0.
                    if (voiFunction != 0)
                    {
                        state.Bias -= 0.5f;
                        pImage = ApplyPixelShader(Config().psSigmoidWindowing, pImage, null, state, DirectXRenderer.DepthFormat, null, false, 1, 1, false);
                    }
                    else
                    {
                        pImage = ApplyPixelShader(Config().psWindowing, pImage, null, state, DirectXRenderer.DepthFormat, null, false, 1, 1, false);
                    }
                }

                // The image's own gamma is applied only when no presentation state exists or it
                // does not use the gamma feature, and only if gamma differs from 1.
                if (frameeDataSet == null || !dicomImage.IsPresentationFeatureUsed(PresentationStateFeatures.Gamma))
                {
                    if (dicomImage.Gamma != 1f)
                    {
                        UploadGammaTable(dicomImage.Gamma, context.PixelShader);
                        pImage = ApplyPixelShader(Config().psGamma, pImage, null, state, DirectXRenderer.DepthFormat, null, false, 1, 1, false);
                    }
                }

                if (renderType.HasFlag(RenderFlags.PresentationLut))
                {
                    // The inversion flag is acted on even when no presentation LUT is returned.
                    PixelDataLoader presentationLut = dicomImage.BuildPresentationLut(frameeDataSet, out bool inverted);
                    if (presentationLut != null)
                    {
                        state.Layout = presentationLut.PixelBuffer.Length;
                        SetShaderResourceFromRows<float>(presentationLut.GetNormalizedValues(), 5, Format.R32_Float, 1024, context.PixelShader);
                        pImage = ApplyPixelShader(Config().psPresLut, pImage, null, state, DirectXRenderer.DepthFormat, null, false, 1, 1, false);
                    }

                    if (inverted)
                    {
                        pImage = ApplyPixelShader(Config().psInvert, pImage, null, state, DirectXRenderer.DepthFormat, null, false, 1, 1, false);
                    }
                }

                // A grid pass is drawn over the tiles when this setting is positive.
                if (DicomGlobal.GetRegWord("ShowtextureGrid", 0) > 0)
                {
                    pImage = ApplyPixelShader(Config().psGrid, pImage, null, state, DirectXRenderer.DepthFormat, null, false, 1, 1, false);
                }

                // A colour table maps values through the uploaded table; without one the float
                // result is expanded to RGBA. Both write DisplayFormat.
                if (renderType.HasFlag(RenderFlags.ColourTable))
                {
                    if (dicomImage.ColourTable != null)
                    {
                        dicomImage.UploadColourTable(this);
                        pImage = ApplyPixelShader(Config().psColourTable, pImage, null, state, DirectXRenderer.DisplayFormat, null, false, 1, 1, false);
                    }
                    else
                    {
                        pImage = ApplyPixelShader(Config().psFloatToRGBA, pImage, null, state, DirectXRenderer.DisplayFormat, null, false, 1, 1, false);
                    }
                }
            }
            else
            {
                // Three-plane data is converted to RGB; other data must be palette colour.
                if (dicomImage.DataSet.Planes == 3)
                {
                    scale = 255;
                    pImage = ConvertPixelRepresentation(state, dicomImage, modalityOnly, pImage, dataFormat);

                    // Planar configuration 1 stores each colour as a separate plane, otherwise
                    // samples are interleaved per pixel, and each case has its own unpacking
                    // shader.
                    if (dicomImage.DataSet.PlanarConfig == 1)
                    {
                        pImage = ApplyPixelShader(Config().psR8_ByPlane, pImage, null, state, DirectXRenderer.FloatFormat, null, false, 1, 3, false);
                    }
                    else
                    {
                        pImage = ApplyPixelShader(Config().psR8_ByColour, pImage, null, state, DirectXRenderer.FloatFormat, null, false, 3, 1, false);
                    }

                    // Matching is case-insensitive; any value not listed, such as RGB, leaves the
                    // unpacked data unchanged.
                    string photometric = dicomImage.DataSet.UncompressedPI.ToUpper();
                    switch (photometric)
                    {
                        case "YBR":
                        case "YBR_FULL":
                            UpdateTransformBuffer(colorMatrices.Projection);
                            pImage = ApplyPixelShader(Config().psYBR_FULLToRGB, pImage, null, state, DirectXRenderer.FloatFormat, null, false, 1, 1, false);
                            break;
                        case "YBR_FULL_422":
                            UpdateTransformBuffer(colorMatrices.View);
                            pImage = ApplyPixelShader(Config().psYBR_FULL_422ToRGB, pImage, null, state, DirectXRenderer.FloatFormat, null, false, 1, 1, false);
                            break;
                        case "YBR_PARTIAL_422":
                            UpdateTransformBuffer(colorMatrices.World);
                            pImage = ApplyPixelShader(Config().psYBR_PARTIAL_422ToRGB, pImage, null, state, DirectXRenderer.FloatFormat, null, false, 1, 1, false);
                            break;
                        case "YBR_PARTIAL_420":
                            UpdateTransformBuffer(colorMatrices.World);
                            pImage = ApplyPixelShader(Config().psYBR_PARTIAL_420ToRGB, pImage, null, state, DirectXRenderer.FloatFormat, null, false, 1, 1, false);
                            break;
                        case "YBR_ICT":
                            UpdateTransformBuffer(colorMatrices.Transform);
                            pImage = ApplyPixelShader(Config().psYBR_ICTToRGB, pImage, null, state, DirectXRenderer.FloatFormat, null, false, 1, 1, false);
                            break;
                        // The RCT conversion uploads no matrix, unlike the other YBR variants.
                        case "YBR_RCT":
                            pImage = ApplyPixelShader(Config().psYBR_RCTToRGB, pImage, null, state, DirectXRenderer.FloatFormat, null, false, 1, 1, false);
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    // Non-three-plane data that is not palette colour cannot be rendered and
                    // raises an exception.
                    if (!(dicomImage.DataSet.UncompressedPI == "PALETTE COLOR"))
                    {
                        throw new DicomException((DicomDataCodec)null, 720);
                    }

                    scale = 1;

                    // Palette LUTs go into slots 5 to 7 as 8-bit normalised bytes when 8 or fewer
                    // bits are allocated, otherwise as 16-bit normalised values; Layout carries
                    // the entry count.
                    if (dicomImage.DataSet.BitsAllocated <= 8)
                    {
                        dicomImage.ExtractByteChannels(out byte[] red8, out byte[] green8, out byte[] blue8);
                        SetShaderResourceFromRows<byte>(red8, 5, Format.R8_UNorm, 1024, context.PixelShader);
                        SetShaderResourceFromRows<byte>(green8, 6, Format.R8_UNorm, 1024, context.PixelShader);
                        SetShaderResourceFromRows<byte>(blue8, 7, Format.R8_UNorm, 1024, context.PixelShader);
                        state.Layout = red8.Length;
                        state.ColorMode = 0;
                    }
                    else
                    {
                        dicomImage.GetPaletteColorLuts(out ushort[] red16, out ushort[] green16, out ushort[] blue16);
                        SetShaderResourceFromRows<ushort>(red16, 5, Format.R16_UNorm, 1024, context.PixelShader);
                        SetShaderResourceFromRows<ushort>(green16, 6, Format.R16_UNorm, 1024, context.PixelShader);
                        SetShaderResourceFromRows<ushort>(blue16, 7, Format.R16_UNorm, 1024, context.PixelShader);
                        state.Layout = red16.Length;
                        state.ColorMode = 0;
                    }

                    pImage = ApplyPixelShader(Config().psColourPalette, pImage, null, state, DirectXRenderer.FloatFormat, null, false, 1, 1, false);
                }

                // Same kernel construction as the single-channel path, applied with the colour
                // filter shaders.
                if (renderType.HasFlag(RenderFlags.Unsharp) && dicomImage.IsUnsharpActive())
                {
                    int len = dicomImage.UnsharpLength * 2 + 1;
                    float[] weights = new float[len];

                    for (int index = 0; index < len; index++)
                    {
                        weights[index] = -dicomImage.UnsharpEnhancement / len;
                    }

                    weights[dicomImage.UnsharpLength] += 1f + dicomImage.UnsharpEnhancement;

                    SetShaderResourceFromData<float>(weights, 5, Format.R32_Float, context.PixelShader);
                    pImage = ApplyPixelShader(Config().psFilterXColour, pImage, null, state, DirectXRenderer.FloatFormat, null, false, 1, 1, false);
                    pImage = ApplyPixelShader(Config().psFilterYColour, pImage, null, state, DirectXRenderer.FloatFormat, null, false, 1, 1, false);
                }

                // On this path mask ranges are applied after the RGB conversion and sharpening.
                if (maskRange != null && renderType.HasFlag(RenderFlags.MaskRange))
                {
                    ApplyMaskRanges(image, state, viewport, flipY, pImage, context, maskRange, dataFormat);
                }

                if (renderType.HasFlag(RenderFlags.Windowing))
                {
                    // Only the window values and the inversion flag are used here; the returned
                    // LUTs are ignored and the window is computed over 0..255.
                    dicomImage.BuildVoiLut(frameeDataSet, 0f, 255f, out float windowWidth, out float windowCentre, out VoiLUTFunction voiFunction);
                    dicomImage.BuildPresentationLut(frameeDataSet, out bool inverted);

                    if (inverted)
                    {
                        // A negative width flips the slope, and since Bias also divides by it,
                        // bright and dark swap.
                        windowWidth = -windowWidth;
                    }

                    float maxValue = 255f;
                    // E.g. three-plane data (scale 255) with width 256 and centre 128 gives
                    // Opacity 1/256 and Bias 0; inverted it gives -1/256 and 1. Palette data
                    // (scale 1) gives 255/width.
                    state.Opacity = maxValue / scale / windowWidth;
                    state.Bias = 0.5f - windowCentre / windowWidth;
                    pImage = ApplyPixelShader(Config().psColourWindowing, pImage, null, state, DirectXRenderer.DisplayFormat, null, false, 1, 1, false);
                }

                if (frameeDataSet == null || !dicomImage.IsPresentationFeatureUsed(PresentationStateFeatures.Gamma))
                {
                    if (dicomImage.Gamma != 1f)
                    {
                        UploadGammaTable(dicomImage.Gamma, context.PixelShader);
                        pImage = ApplyPixelShader(Config().psGammaColour, pImage, null, state, DirectXRenderer.DisplayFormat, null, false, 1, 1, false);
                    }
                }
            }

            // Padding is masked only for single-channel data without an external shader; the
            // shader compares against sourceImage, which still holds the unprocessed values.
            if (dicomImage.externalShader == null && dicomImage.IsUncompressed() && renderType.HasFlag(RenderFlags.PixelPadding)
                && dicomImage.DataSet[Keyword.PixelPaddingValue].ExistsWithValue)
            {
                state.Quality = dicomImage.DataSet[Keyword.PixelPaddingValue].GetFirstUInt16();

                if (dicomImage.DataSet[Keyword.PixelPaddingRangeLimit].ExistsWithValue)
                {
                    state.Steps = dicomImage.DataSet[Keyword.PixelPaddingRangeLimit].GetFirstUInt16();
                }
                else
                {
                    // Without a range limit the padding covers just the single padding value.
                    state.Steps = state.Quality;
                }

                pImage = ApplyPixelShader(Config().psPixelPadding, pImage, sourceImage, state, DirectXRenderer.DisplayFormat, null, false, 1, 1, false);
            }

            if (renderType.HasFlag(RenderFlags.Overlays))
            {
                // Overlays come from the presentation state when one provides them; otherwise the
                // image's own dataset is used together with its per-overlay visibility and colour
                // settings.
                DicomDataSet overlaySource = dicomImage.GetPresentationState(frameeDataSet, PresentationStateFeatures.Overlays);
                bool separateSource = !ReferenceEquals(overlaySource, dicomImage.DataSet);
                int shutterGroup = -1;
                float shutterValue = 0f;
                DicomAttribute shutterShape = overlaySource.GetAttributeByKeyword(Keyword.ShutterShape);

                // The shape is searched for BITMAP anywhere in its value, so multi-valued shapes
                // such as a rectangle plus bitmap still match.
                if (shutterShape.ExistsWithValue && shutterShape.String.IndexOf("BITMAP") > -1)
                {
                    shutterGroup = overlaySource.GetAttributeByKeyword(Keyword.ShutterOverlayGroup).GetFirstUInt16();
                    // The 16-bit presentation value becomes a grey level from 0 to 1, e.g. 65535
                    // gives white.
                    shutterValue = overlaySource.GetAttributeByKeyword(Keyword.ShutterPresentationValue).GetFirstUInt16() / 65535f;
                }

                // Walks the 16 repeating overlay groups from 6000 to 601E, two group numbers
                // apart.
                for (int overlay = 0; overlay < 16; overlay++)
                {
                    ushort group = (ushort)(0x6000 + overlay * 2);

                    if (!separateSource && dicomImage.OverlayVisible[overlay])
                    {
                        pImage = Render(image, dicomImage.DataSet, context, Device(), pImage, state, overlay, VectorConverter.ToColor4(dicomImage.OverlayColour[overlay]), sourceImage, zoom);
                    }
                    else if (separateSource && (overlaySource[group, 0x0010].ExistsWithValue || overlaySource[group, 0x1001].ExistsWithValue))
                    {
                        SharpDX.Color4 overlayColour;
                        // shutterGroup stays -1 unless a bitmap shutter was found, and -1 never
                        // equals a group number, so then every overlay is drawn in white.
                        if (group == shutterGroup)
                        {
                            overlayColour = new SharpDX.Color4(new SharpDX.Color3(shutterValue), 1f);
                        }
                        else
                        {
                            overlayColour = SharpDX.Color4.White;
                        }

                        pImage = Render(image, overlaySource, context, Device(), pImage, state, overlay, overlayColour, sourceImage, zoom);
                    }
                }
            }

            // Layer textures are bound only for in-range requests whose final tiles were created
            // with mipmap generation enabled.
            if (inRange && pImage.Description().OptionFlags.HasFlag(ResourceOptionFlags.GenerateMipMaps))
            {
                BindLayerTextures(context, pImage);
            }
        }

        return pImage;
    }
}
