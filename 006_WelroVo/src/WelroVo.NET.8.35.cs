/*
 * Renders one frame of a DICOM image into a list of Direct3D 11 texture layers by chaining
 * pixel-shader passes. Each stage hands the current DrawList to ApplyShaderPass and keeps the list
 * it returns. Settings travel to each pass through the shared ImageParameters object, and lookup
 * tables are bound to pixel-shader slots 4 to 7 just before the pass that reads them. When
 * HasValidData is true, data goes through modality rescale or LUT, unsharp mask, a custom shader,
 * VOI windowing, gamma, presentation LUT and RGBA conversion; otherwise three-plane or palette
 * colour data goes through colour conversion or palette lookup, filtering, windowing and gamma.
 * Both paths can then add pixel padding and overlays, with checks on ViewFlags values deciding
 * which stages run.
 */
#pragma warning disable 108, 114, 618, 649, 660, 661, 1591
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;
using SharpDX.DXGI;

internal partial class ImageRenderer : SharpDX.Component, IViewerRenderer, IDisposable
{
    /// <summary>
    /// Returns the final DrawList; the caller owns it. The parameters object is changed along the
    /// way, including by the recursive calls made for mask frames, so its fields after the call
    /// reflect the last pass run.
    /// </summary>
    internal DrawList Render(ImageFrame frame, ImageParameters parameters, ViewFlags flags, bool generateMips, bool nested, PageViewport viewport, bool tiled)
    {
        DicomImage image = frame.image;
        int frameIndex = frame.frame;
        // The presentation state is looked up per frame and may be null; later stages test for
        // null before using it.
        DicomDataSet presentationState = image.GetPresentationStateFor(frameIndex);
        // Only an exact match with ViewFlags.Visible counts as modality-only. Combined flags run
        // the full pipeline. A modality-only call returns right after the modality stage.
        bool modalityOnly = flags == ViewFlags.Visible;

        // A viewport supplies its own layers. Without one, layers are built from the frame's pixel
        // data, split into tiles when tiled is true.
        DrawList layers = viewport != null ? viewport.Context() : null;
        if (layers == null)
            layers = BuildTextureTiles(frame, tiled);

        // Copies the layers before any pass so the pixel padding and overlay passes can still read
        // the unprocessed data. The copy is disposed when the method returns, including the early
        // modality-only return.
        using (DrawList original = layers.Duplicate())
        {
            using (RenderContext context = Owner())
            {
                SharpDX.Direct3D11.DeviceContext1 d3d = context.d3dContext;

                if (image.HasValidData())
                {
                    float minValue = 0f;
                    // The stored range starts as unsigned. For example, BitsStored 12 gives 0 to
                    // 4095; a nonzero PixelRepresentation shifts it by 2048 to -2048 to 2047.
                    float maxValue = (1 << image.DataSet.BitsStored) - 1;
                    if (image.DataSet.PixelRepresentation > 0)
                    {
                        minValue -= 1 << (image.DataSet.BitsStored - 1);
                        maxValue -= 1 << (image.DataSet.BitsStored - 1);
                    }

                    DicomMaskRange maskRange = image.FindMaskRange(frameIndex);
                    // Mask subtraction branch: layers are cleared to black and each mask sample is
                    // added in with its own weight and shift. This branch skips the modality
                    // stage, so minValue and maxValue keep the stored-value range.
                    if (maskRange != null && EnumHelper.a(flags, ViewFlags.Dirty))
                    {
                        RenderLayers(layers, DirectXContext.SelectTextureFormat(), SharpDX.Color4.Black);
                        foreach (DicomMaskRange.MaskSample sample in maskRange.EnumerateSamples())
                        {
                            ImageFrame maskFrame = new ImageFrame(image, sample.FrameIndex, null);
                            parameters.Scale = sample.Weight;
                            parameters.Center = sample.Shift;
                            // The recursive call passes only ViewFlags.Visible, so it stops after
                            // the modality stage. It has no viewport and is tiled. Its result must
                            // hold exactly one PageScope, otherwise Enumerable.Single throws.
                            using (DrawList maskLayers = Render(maskFrame, parameters, ViewFlags.Visible, false, true, null, true))
                            using (Texture2DResource maskTexture = Enumerable.Single<PageScope>(maskLayers).GetSource())
                            using (SharpDX.Direct3D11.ShaderResourceView maskView = new SharpDX.Direct3D11.ShaderResourceView(Device(), Texture2DResource.ToTexture2D(maskTexture)))
                            {
                                // The mask texture is bound to slot 4 for the psFloatAdd pass
                                // below. Scale carries the sample weight and Center the shift.
                                d3d.PixelShader.SetShaderResource(4, maskView);
                            }
                            layers = ApplyShaderPass(Context().psFloatAdd, layers, null, parameters, DirectXContext.SelectTextureFormat(), null, false, 1, 1, false);
                        }
                    }
                    else
                    {
                        bool hasModalityLut = false;
                        LutData modalityLut = null;
                        // Starts from identity, so ConvertToFloatLayers sees gain 1 and offset 0
                        // whenever the Visible check fails or a modality LUT is found.
                        parameters.Gain = 1f;
                        parameters.Offset = 0f;
                        if (EnumHelper.a(flags, ViewFlags.Visible))
                        {
                            float slope, intercept;
                            modalityLut = image.BuildModalityLut(presentationState, out slope, out intercept);
                            if (modalityLut != null)
                            {
                                hasModalityLut = true;
                            }
                            else
                            {
                                parameters.Gain = slope;
                                parameters.Offset = intercept;
                                minValue = minValue * slope + intercept;
                                maxValue = maxValue * slope + intercept;
                            }
                        }

                        layers = ConvertToFloatLayers(parameters, image, modalityOnly, layers);
                        if (hasModalityLut)
                        {
                            // The negated first index and the entry count go to the shader through
                            // Planes and Samples. The int LUT is bound to slot 5 as a 2D texture
                            // with rows 1024 wide.
                            parameters.Planes = -modalityLut.FirstIndex;
                            parameters.Samples = modalityLut.Values.Length;
                            BindTexture2DFromSequence<int>(modalityLut.Values, 5, Format.R32_SInt, 1024, d3d.PixelShader);
                            layers = ApplyShaderPass(Context().psModLut, layers, null, parameters, DirectXContext.SelectTextureFormat(), null, modalityOnly, 1, 1, false);
                            // After a LUT, the value range for windowing comes from the LUT's own
                            // output range, not from the stored bits.
                            minValue = modalityLut.MinValue;
                            maxValue = modalityLut.MaxValue;
                        }

                        if (modalityOnly)
                            return layers;
                    }

                    // The unsharp kernel has 2×UnsharpLength+1 taps and sums to 1. With length 2
                    // and enhancement 1, each of the 5 taps starts at -0.2 and the centre gets +2,
                    // reaching 1.8. Flat areas stay unchanged, and edges are boosted by separable
                    // X then Y passes.
                    if (EnumHelper.a(flags, ViewFlags.Enabled) && image.HasUnsharpMask())
                    {
                        int kernelLength = image.UnsharpLength * 2 + 1;
                        float[] kernel = new float[kernelLength];
                        for (int i = 0; i < kernelLength; i++)
                            kernel[i] = -image.UnsharpEnhancement / kernelLength;
                        kernel[image.UnsharpLength] += 1f + image.UnsharpEnhancement;
                        BindTexture1DFromSequence<float>(kernel, 5, Format.R32_Float, d3d.PixelShader);
                        layers = ApplyShaderPass(Context().psFilterXMono, layers, null, parameters, DirectXContext.SelectTextureFormat(), null, false, 1, 1, false);
                        layers = ApplyShaderPass(Context().psFilterYMono, layers, null, parameters, DirectXContext.SelectTextureFormat(), null, false, 1, 1, false);
                    }

                    // A custom shader runs only on layers[0], when a viewport exists. It samples
                    // through the viewport transform shifted so the image bounds' top-left becomes
                    // the origin. Its output then replaces the layer and takes the view size as
                    // its bounds and as the width and height in parameters.
                    if (image.pixelShader != null && viewport != null)
                    {
                        Matrix transform = viewport.Transform().Clone();
                        transform.Translate(-viewport.ImageBounds().Left, -viewport.ImageBounds().Top, MatrixOrder.Append);
                        // Background marks view pixels that fall outside the image with a value
                        // far below the usual windowed range.
                        parameters.Background = new SharpDX.Vector4(-1000f, -1000f, -1000f, 1f);
                        Texture2DResource shaded = CreateLayer(viewport.ViewBounds().Size, image.pixelShader, layers[0].GetSource(), parameters, DirectXContext.SelectTextureFormat(), transform, false, 1, 1, false);
                        layers[0].Attach(shaded);
                        PageScope scope = layers[0];
                        scope.Bounds = new Rectangle(Point.Empty, viewport.ViewBounds().Size);
                        parameters.Width = viewport.ViewBounds().Width;
                        parameters.Height = viewport.ViewBounds().Height;
                        viewport.IsSelected(true);
                    }

                    // Default window covering the full value range. For 0 to 4095 this gives width
                    // 4095 and centre (4095+0+2)/2 = 2048.5. BuildVoiLut overwrites all three
                    // outputs when the Selected check passes.
                    float windowWidth = maxValue - minValue;
                    float windowCenter = (maxValue + minValue + 2f) / 2f;
                    VoiLUTFunction voiFunction = VoiLUTFunction.Linear;
                    LutData voiLut = null;
                    if (EnumHelper.a(flags, ViewFlags.Selected))
                        voiLut = image.BuildVoiLut(presentationState, minValue, maxValue, out windowWidth, out windowCenter, out voiFunction);

                    if (voiLut != null)
                    {
                        // From this pass on, output goes to DirectXContext.TextureFormat instead
                        // of SelectTextureFormat().
                        parameters.Planes = -voiLut.FirstIndex;
                        parameters.Samples = voiLut.Values.Length;
                        BindTexture2DFromSequence<float>(voiLut.GetNormalizedValues(), 5, Format.R32_Float, 1024, d3d.PixelShader);
                        layers = ApplyShaderPass(Context().psVoiLut, layers, null, parameters, DirectXContext.TextureFormat, null, false, 1, 1, false);
                    }
                    else
                    {
                        // Maps value v to (v - centre)/width + 0.5, so the centre lands at 0.5 and
                        // centre ± width/2 at 0 and 1. For example, width 400 and centre 40 send
                        // 240 to 1.0. The sigmoid pass subtracts a further 0.5, so its centre
                        // lands at 0.
                        parameters.Gain = 1f / windowWidth;
                        parameters.Offset = 0.5f - windowCenter / windowWidth;
                        if (voiFunction != VoiLUTFunction.Linear)
                        {
                            parameters.Offset -= 0.5f;
                            layers = ApplyShaderPass(Context().psSigmoidWindowing, layers, null, parameters, DirectXContext.TextureFormat, null, false, 1, 1, false);
                        }
                        else
                        {
                            layers = ApplyShaderPass(Context().psWindowing, layers, null, parameters, DirectXContext.TextureFormat, null, false, 1, 1, false);
                        }
                    }

                    // Gamma here runs only when the image's Gamma is not 1 and either there is no
                    // presentation state or the image lacks the Gamma feature.
                    if ((presentationState == null || !image.HasFeature(PresentationStateFeatures.Gamma)) && image.Gamma != 1f)
                    {
                        UploadGammaTable(image.Gamma, d3d.PixelShader);
                        layers = ApplyShaderPass(Context().psGamma, layers, null, parameters, DirectXContext.TextureFormat, null, false, 1, 1, false);
                    }

                    if (EnumHelper.a(flags, ViewFlags.Locked))
                    {
                        bool invert;
                        // invert comes back from BuildPresentationLut even when no LUT is
                        // returned, so inversion can run on its own.
                        LutData presentationLut = image.BuildPresentationLut(presentationState, out invert);
                        if (presentationLut != null)
                        {
                            parameters.Samples = presentationLut.Values.Length;
                            BindTexture2DFromSequence<float>(presentationLut.GetNormalizedValues(), 5, Format.R32_Float, 1024, d3d.PixelShader);
                            layers = ApplyShaderPass(Context().psPresLut, layers, null, parameters, DirectXContext.TextureFormat, null, false, 1, 1, false);
                        }
                        if (invert)
                            layers = ApplyShaderPass(Context().psInvert, layers, null, parameters, DirectXContext.TextureFormat, null, false, 1, 1, false);
                    }

                    // Draws a texture grid only when the ShowtextureGrid setting is positive; it
                    // defaults to 0.
                    if (DicomGlobal.GetRegWord("ShowtextureGrid", 0) > 0)
                        layers = ApplyShaderPass(Context().psGrid, layers, null, parameters, DirectXContext.TextureFormat, null, false, 1, 1, false);

                    if (EnumHelper.a(flags, ViewFlags.Highlighted))
                    {
                        // The last greyscale step writes OverlayFormat RGBA, either through the
                        // image's colour table or by a plain float-to-RGBA conversion.
                        if (image.ColourTable != null)
                        {
                            image.RenderColourTable(this);
                            layers = ApplyShaderPass(Context().psColourTable, layers, null, parameters, DirectXContext.OverlayFormat, null, false, 1, 1, false);
                        }
                        else
                        {
                            layers = ApplyShaderPass(Context().psFloatToRGBA, layers, null, parameters, DirectXContext.OverlayFormat, null, false, 1, 1, false);
                        }
                    }
                }
                else
                {
                    int paletteScale;
                    // Three-plane data is scaled by 255 in the later colour windowing, while
                    // palette data is scaled by 1. Planar configuration 1 unpacks by plane, and
                    // any other value unpacks interleaved samples.
                    if (image.DataSet.Planes == 3)
                    {
                        paletteScale = 255;
                        layers = ConvertToFloatLayers(parameters, image, modalityOnly, layers);
                        if (image.DataSet.PlanarConfig != 1)
                            layers = ApplyShaderPass(Context().psR8_ByColour, layers, null, parameters, DirectXContext.IndexFormat, null, false, 3, 1, false);
                        else
                            layers = ApplyShaderPass(Context().psR8_ByPlane, layers, null, parameters, DirectXContext.IndexFormat, null, false, 1, 3, false);

                        // The photometric interpretation is compared after ToUpper. Values not
                        // listed, such as RGB, get no colour conversion pass.
                        switch (image.DataSet.UncompressedPI.ToUpper())
                        {
                            case "YBR_FULL_422":
                                c(YbrVariant.b);
                                layers = ApplyShaderPass(Context().psYBR_FULL_422ToRGB, layers, null, parameters, DirectXContext.IndexFormat, null, false, 1, 1, false);
                                break;
                            case "YBR_FULL":
                            case "YBR":
                                c(YbrVariant.vp);
                                layers = ApplyShaderPass(Context().psYBR_FULLToRGB, layers, null, parameters, DirectXContext.IndexFormat, null, false, 1, 1, false);
                                break;
                            case "YBR_PARTIAL_422":
                                c(YbrVariant.c);
                                layers = ApplyShaderPass(Context().psYBR_PARTIAL_422ToRGB, layers, null, parameters, DirectXContext.IndexFormat, null, false, 1, 1, false);
                                break;
                            case "YBR_PARTIAL_420":
                                c(YbrVariant.c);
                                layers = ApplyShaderPass(Context().psYBR_PARTIAL_420ToRGB, layers, null, parameters, DirectXContext.IndexFormat, null, false, 1, 1, false);
                                break;
                            case "YBR_RCT":
                                layers = ApplyShaderPass(Context().psYBR_RCTToRGB, layers, null, parameters, DirectXContext.IndexFormat, null, false, 1, 1, false);
                                break;
                            case "YBR_ICT":
                                c(YbrVariant.d);
                                layers = ApplyShaderPass(Context().psYBR_ICTToRGB, layers, null, parameters, DirectXContext.IndexFormat, null, false, 1, 1, false);
                                break;
                        }
                    }
                    else
                    {
                        // Any data that is not three-plane and not PALETTE COLOR is rejected with
                        // error 720.
                        if (image.DataSet.UncompressedPI != "PALETTE COLOR")
                            throw new DicomException((FragmentedValueCodec)null, 720);

                        paletteScale = 1;
                        // The red, green and blue tables go to slots 5, 6 and 7: as 8-bit UNorm
                        // from SplitPixelBytes for up to 8 allocated bits, and otherwise as 16-bit
                        // UNorm from BuildPaletteLookup. Samples holds the table length and Planes
                        // the zero offset.
                        if (image.DataSet.BitsAllocated <= 8)
                        {
                            byte[] red, green, blue;
                            image.SplitPixelBytes(out red, out green, out blue);
                            BindTexture2DFromSequence<byte>(red, 5, Format.R8_UNorm, 1024, d3d.PixelShader);
                            BindTexture2DFromSequence<byte>(green, 6, Format.R8_UNorm, 1024, d3d.PixelShader);
                            BindTexture2DFromSequence<byte>(blue, 7, Format.R8_UNorm, 1024, d3d.PixelShader);
                            parameters.Samples = red.Length;
                            parameters.Planes = 0;
                        }
                        else
                        {
                            ushort[] red, green, blue;
                            image.BuildPaletteLookup(out red, out green, out blue);
                            BindTexture2DFromSequence<ushort>(red, 5, Format.R16_UNorm, 1024, d3d.PixelShader);
                            BindTexture2DFromSequence<ushort>(green, 6, Format.R16_UNorm, 1024, d3d.PixelShader);
                            BindTexture2DFromSequence<ushort>(blue, 7, Format.R16_UNorm, 1024, d3d.PixelShader);
                            parameters.Samples = red.Length;
                            parameters.Planes = 0;
                        }
                        layers = ApplyShaderPass(Context().psColourPalette, layers, null, parameters, DirectXContext.IndexFormat, null, false, 1, 1, false);
                    }

                    if (EnumHelper.a(flags, ViewFlags.Enabled) && image.HasUnsharpMask())
                    {
                        int kernelLength = image.UnsharpLength * 2 + 1;
                        float[] kernel = new float[kernelLength];
                        for (int i = 0; i < kernelLength; i++)
                            kernel[i] = -image.UnsharpEnhancement / kernelLength;
                        kernel[image.UnsharpLength] += 1f + image.UnsharpEnhancement;
                        BindTexture1DFromSequence<float>(kernel, 5, Format.R32_Float, d3d.PixelShader);
                        layers = ApplyShaderPass(Context().psFilterXColour, layers, null, parameters, DirectXContext.IndexFormat, null, false, 1, 1, false);
                        layers = ApplyShaderPass(Context().psFilterYColour, layers, null, parameters, DirectXContext.IndexFormat, null, false, 1, 1, false);
                    }

                    if (EnumHelper.a(flags, ViewFlags.Selected))
                    {
                        float windowWidth, windowCenter;
                        VoiLUTFunction colourFunction;
                        bool invert;
                        // Colour windowing uses a fixed 0 to 255 input range. Inversion negates
                        // the width, which flips both gain and offset. For example, width 255 and
                        // centre 127.5 give offset 0, or offset 1 when inverted.
                        image.BuildVoiLut(presentationState, 0f, 255f, out windowWidth, out windowCenter, out colourFunction);
                        image.BuildPresentationLut(presentationState, out invert);
                        if (invert)
                            windowWidth = -windowWidth;
                        float fullScale = 255f;
                        // For three-plane data this reduces to 1/width. For palette data it is
                        // 255/width, because paletteScale is 1.
                        parameters.Gain = fullScale / paletteScale / windowWidth;
                        parameters.Offset = 0.5f - windowCenter / windowWidth;
                        layers = ApplyShaderPass(Context().psColourWindowing, layers, null, parameters, DirectXContext.OverlayFormat, null, false, 1, 1, false);
                    }

                    if ((presentationState == null || !image.HasFeature(PresentationStateFeatures.Gamma)) && image.Gamma != 1f)
                    {
                        UploadGammaTable(image.Gamma, d3d.PixelShader);
                        layers = ApplyShaderPass(Context().psGammaColour, layers, null, parameters, DirectXContext.OverlayFormat, null, false, 1, 1, false);
                    }
                }

                // Pixel padding runs only where HasValidData is true. The padding value goes in
                // Orientation and the range limit in Mirror; without a limit, the limit equals the
                // padding value. The untouched copy is passed as the pass's second input.
                if (image.HasValidData() && EnumHelper.a(flags, ViewFlags.Pinned) && image.DataSet[Keyword.PixelPaddingValue].ExistsWithValue)
                {
                    parameters.Orientation = image.DataSet[Keyword.PixelPaddingValue].GetFirstUInt16();
                    int paddingLimit;
                    if (image.DataSet[Keyword.PixelPaddingRangeLimit].ExistsWithValue)
                        paddingLimit = image.DataSet[Keyword.PixelPaddingRangeLimit].GetFirstUInt16();
                    else
                        paddingLimit = parameters.Orientation;
                    parameters.Mirror = paddingLimit;
                    layers = ApplyShaderPass(Context().psPixelPadding, layers, original, parameters, DirectXContext.OverlayFormat, null, false, 1, 1, false);
                }

                if (EnumHelper.a(flags, ViewFlags.Hidden))
                {
                    DicomDataSet overlaySource = image.ApplyPresentationState(presentationState, PresentationStateFeatures.Overlays);
                    // The overlay source counts as a presentation state only when
                    // ApplyPresentationState returns a dataset other than the image's own, by
                    // reference.
                    bool fromPresentationState = !ReferenceEquals(overlaySource, image.DataSet);
                    int shutterGroup = -1;
                    float shutterValue = 0f;
                    DicomAttribute shutterShape = overlaySource.GetAttributeByKeyword(Keyword.ShutterShape);
                    // A BITMAP shutter names the overlay group to draw as the shutter. Its 16-bit
                    // presentation value is scaled to a 0 to 1 grey level.
                    if (shutterShape.ExistsWithValue && shutterShape.String.IndexOf("BITMAP") > -1)
                    {
                        shutterGroup = overlaySource.GetAttributeByKeyword(Keyword.ShutterOverlayGroup).GetFirstUInt16();
                        shutterValue = overlaySource.GetAttributeByKeyword(Keyword.ShutterPresentationValue).GetFirstUInt16() / 65535f;
                    }

                    for (int overlay = 0; overlay < 16; overlay++)
                    {
                        // Overlay groups are even and start at 0x6000; for example, overlay 3 is
                        // group 0x6006.
                        int group = 0x6000 + overlay * 2;
                        // Without a presentation state, the image's own visibility and colour
                        // settings decide which overlays are drawn. Otherwise an overlay is drawn
                        // when its group's 0x0010 element exists, or its 0x1001 element exists in
                        // either case. It is drawn in white, or in shutter grey when it is the
                        // shutter group.
                        if (!fromPresentationState && image.OverlayVisible[overlay])
                        {
                            layers = BuildOverlayLayers(frame, image.DataSet, d3d, Device(), layers, parameters, overlay, GraphicsExtensions.ToColor4(image.OverlayColour[overlay]), original);
                        }
                        else if ((fromPresentationState && overlaySource[group, 0x0010].ExistsWithValue) || overlaySource[group, 0x1001].ExistsWithValue)
                        {
                            SharpDX.Color4 colour = group == shutterGroup
                                ? new SharpDX.Color4(new SharpDX.Color3(shutterValue), 1f)
                                : SharpDX.Color4.White;
                            layers = BuildOverlayLayers(frame, overlaySource, d3d, Device(), layers, parameters, overlay, colour, original);
                        }
                    }
                }

                // Mip levels are handled only when the caller asked for them and the final texture
                // was created with the GenerateMipMaps option.
                if (generateMips && EnumHelper.a(layers.GetDescription().OptionFlags, SharpDX.Direct3D11.ResourceOptionFlags.GenerateMipMaps))
                    BindLayerTextures(d3d, layers);
            }
            // The context and the unprocessed copy are disposed on the way out; the returned
            // layers are not.
            return layers;
        }
    }
}
