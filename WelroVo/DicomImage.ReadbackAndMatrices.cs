/*
 * Reads a rendered Direct3D texture back into CPU memory and wraps it as a new single-frame
 * DicomImage. Colour formats become packed RGB bytes, and grey formats become 8-, 16- or 32-bit
 * sample arrays. ConvertToDicom writes the frame attributes and then calls ReadPixels, which maps
 * the texture, copies it row by row and unmaps it on each return path. The file also has helpers
 * that build a graphic layer item with RGB, grey and CIELab display values, and a test that
 * decides whether an image must be rendered rather than used as raw data. The remaining matrix
 * overloads all delegate to CoreMatrix with different argument sets.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using WelroVo.Enums;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

namespace WelroVo
{
    /// <summary>
    /// DicomImage Class
    /// </summary>
    public partial class DicomImage
        : IDisposable
    {
        /// <summary>
        /// Copies a rendered texture back into a new single-frame DicomImage: 3-sample RGB for the
        /// colour formats, one sample of bitsStored bits otherwise.
        /// </summary>
        private DicomImage ConvertToDicom(TextureWrapper texture, int bitsStored, CurvedMprRenderer renderer, System.Drawing.Drawing2D.Matrix transform)
        {
            var description = texture.Description;
            var format = description.Format;
            // Uses the same three-format test as ReadPixels, so SamplesPerPixel agrees with the
            // array that ReadPixels returns.
            int samples = format == Format.R10G10B10A2_UNorm || format == Format.B8G8R8A8_UNorm || format == Format.R8G8B8A8_UNorm ? 3 : 1;
            var dataSet = new DicomDataSet();
            // Rounds bitsStored up to whole bytes, with anything above 16 going to 32. For
            // example, 12 gives (12 + 7) / 8 * 8 = 16, 8 gives 8, and 20 gives 32.
            dataSet.AddUShortAttribute(Keyword.BitsAllocated, (ushort)(bitsStored > 16 ? 32 : (bitsStored + 7) / 8 * 8));
            dataSet.SetFrameAttributes(bitsStored, samples, transform, new Size(description.Width, description.Height), ComputeScaledSize(false, false, -1));
            // The pixel data's element type (byte, ushort or uint) comes from the branch that
            // ReadPixels takes.
            dataSet.Add(Keyword.PixelData, ReadPixels(texture, bitsStored, renderer, transform));
            return new DicomImage(dataSet);
        }

        /// <summary>
        /// Returns a row-major array with no padding between rows, while the mapped texture rows
        /// sit RowPitch bytes apart. Each grey branch reads 2 bytes per pixel, and the colour
        /// branches read 4.
        /// </summary>
        private object ReadPixels(TextureWrapper texture, int bitsStored, CurvedMprRenderer renderer, System.Drawing.Drawing2D.Matrix transform)
        {
            var description = texture.Description;
            var samples = 1;
            var swapChannels = false;
            var format = description.Format;
            // B8G8R8A8 holds its channels in an order that must be reversed, and R10G10B10A2 packs
            // 10-bit channels that must be unpacked, to give R, G, B output; R8G8B8A8 is already in
            // that order.
            if (format == Format.R10G10B10A2_UNorm || format == Format.B8G8R8A8_UNorm)
            {
                samples = 3;
                swapChannels = true;
            }
            else if (format == Format.R8G8B8A8_UNorm)
            {
                samples = 3;
            }

            // For example, bitsStored 8 gives 1 byte per sample and 12 gives 2. This value only
            // sizes the colour buffer.
            var bytesPerSample = (bitsStored + 7) / 8;
            SharpDX.DataBox box;
            // Direct3D allows MapMode.Read only on resources created with CPU read access. The
            // mapping outlives this renderer state scope and stays open until one of the later
            // UnmapSubresource calls.
            using (var state = renderer.State)
                box = state.d3dContext.MapSubresource(TextureWrapper.ToTexture2D(texture), 0, MapMode.Read, SharpDX.Direct3D11.MapFlags.None);

            if (samples == 3)
            {
                var colourBytes = new byte[description.Width * description.Height * samples * bytesPerSample];
                for (var row = 0; row < description.Height; row++)
                {
                    if (swapChannels)
                    {
                        for (var column = 0; column < description.Width; column++)
                        {
                            // Each source pixel is 4 bytes wide. RowPitch can exceed Width * 4, so
                            // rows are located by pitch rather than by width.
                            var pixel = DicomHelpers.AddOffset(box.DataPointer, row * box.RowPitch + column * 4);
                            // The output index is packed three bytes per pixel. For example, width
                            // 100, row 2, column 5 gives 2 * 100 * 3 + 15 = 615.
                            var index = row * description.Width * samples + column * 3;
                            if (format == Format.R10G10B10A2_UNorm)
                            {
                                // The top 8 bits of each 10-bit channel become output R, G, B; the
                                // 2-bit alpha is dropped.
                                var packed = (uint)Marshal.ReadInt32(pixel, 0);
                                // Red occupies bits 0–9, so shifting right by 2 keeps its upper 8
                                // bits; a red value of 1023 becomes 255. Green (bits 10–19) is
                                // shifted by 12 and blue (bits 20–29) by 22, and the byte cast
                                // drops everything above.
                                colourBytes[index] = (byte)(packed >> 2);
                                colourBytes[index + 1] = (byte)(packed >> 12);
                                colourBytes[index + 2] = (byte)(packed >> 22);
                                continue;
                            }
                            // In memory a B8G8R8A8 pixel is laid out as B, G, R, A, so byte 2 is
                            // red and byte 0 is blue.
                            colourBytes[index] = Marshal.ReadByte(pixel, 2);
                            colourBytes[index + 1] = Marshal.ReadByte(pixel, 1);
                            colourBytes[index + 2] = Marshal.ReadByte(pixel, 0);
                        }
                    }
                    else
                    {
                        for (var column = 0; column < description.Width; column++)
                        {
                            // Copies the first three bytes (R, G, B) of each 4-byte pixel and
                            // skips alpha.
                            Marshal.Copy(DicomHelpers.AddOffset(box.DataPointer, row * box.RowPitch + column * 4), colourBytes, row * description.Width * samples + column * 3, samples);
                        }
                    }
                }

                // Unmapping is needed before the texture can be used by the GPU again, so each
                // return branch performs it.
                using (var state = renderer.State)
                    state.d3dContext.UnmapSubresource(TextureWrapper.ToTexture2D(texture), 0);
                return colourBytes;
            }

            // The grey texture holds 16 bits per pixel. Shifting right by 16 - bitsStored keeps
            // the top bitsStored bits; for example, with bitsStored 8, a raw value of 0xABCD gives
            // 0xAB.
            if (bitsStored <= 8)
            {
                var bytes = new byte[description.Width * description.Height];
                for (var row = 0; row < description.Height; row++)
                {
                    for (var column = 0; column < description.Width; column++)
                    {
                        var pixel = DicomHelpers.AddOffset(box.DataPointer, row * box.RowPitch + column * 2);
                        // The value is cast to ushort before the shift so that raw values of
                        // 0x8000 and above are not sign-extended from the short that ReadInt16
                        // returns.
                        bytes[row * description.Width + column] = (byte)((ushort)Marshal.ReadInt16(pixel, 0) >> (16 - bitsStored));
                    }
                }

                using (var state = renderer.State)
                    state.d3dContext.UnmapSubresource(TextureWrapper.ToTexture2D(texture), 0);
                return bytes;
            }

            // With bitsStored 12 the shift is 4, so 0xABCD becomes 0xABC.
            if (bitsStored <= 16)
            {
                var words = new ushort[description.Width * description.Height];
                for (var row = 0; row < description.Height; row++)
                {
                    for (var column = 0; column < description.Width; column++)
                    {
                        var pixel = DicomHelpers.AddOffset(box.DataPointer, row * box.RowPitch + column * 2);
                        words[row * description.Width + column] = (ushort)((ushort)Marshal.ReadInt16(pixel, 0) >> (16 - bitsStored));
                    }
                }

                using (var state = renderer.State)
                    state.d3dContext.UnmapSubresource(TextureWrapper.ToTexture2D(texture), 0);
                return words;
            }

            // Above 16 bits, samples are widened into uint.
            var values = new uint[description.Width * description.Height];
            for (var row = 0; row < description.Height; row++)
            {
                for (var column = 0; column < description.Width; column++)
                {
                    var pixel = DicomHelpers.AddOffset(box.DataPointer, row * box.RowPitch + column * 2);
                    // The grey texture holds 16 bits per pixel, so the value read is shifted left
                    // by bitsStored - 16 to span the stored range.
                    values[row * description.Width + column] = (uint)(ushort)Marshal.ReadInt16(pixel, 0) << (bitsStored - 16);
                }
            }

            using (var state = renderer.State)
                state.d3dContext.UnmapSubresource(TextureWrapper.ToTexture2D(texture), 0);
            return values;
        }

        /// <summary>
        /// Takes 16-bit-scaled R, G, B values and encodes the result as three ushorts.
        /// </summary>
        internal static ushort[] ConvertRgbToCielab(int[] rgb)
        {
            float[] lab = DicomGlobal.ColourConverter.RGBToCIELab(rgb);
            var result = DicomHelpers.CreateUShortArray(3);
            // L* is scaled by 655.35, so 100 maps to 65535.
            result[0] = (ushort)(lab[0] * 655.35);
            // a* and b* are scaled by 32896 / 128 = 257 and offset by 32896. For example, 0 maps
            // to 32896, -128 maps to 0 and 127 maps to 65535.
            result[1] = (ushort)(lab[1] * 32896f / 128d + 32896d);
            result[2] = (ushort)(lab[2] * 32896f / 128d + 32896d);
            return result;
        }

        /// <summary>
        /// Builds a graphic layer item holding a name, an order and the same colour given three
        /// ways: 16-bit RGB, 16-bit grey and CIELab.
        /// </summary>
        internal static DicomDataSet CreateGraphicLayer(string layerName, int layerOrder, Color colour)
        {
            var layer = new DicomDataSet();
            layer.AddStringAttribute(Keyword.GraphicLayer, layerName);
            layer.AddStringAttribute(Keyword.GraphicLayerOrder, layerOrder.ToString());
            var rgb = DicomHelpers.CreateUShortArray(3);
            // Multiplying by 257 widens 8-bit channels to 16 bits, so 255 becomes 65535 and 128
            // becomes 32896.
            rgb[2] = (ushort)(colour.B * 257);
            rgb[1] = (ushort)(colour.G * 257);
            rgb[0] = (ushort)(colour.R * 257);
            layer.Add(Keyword.GraphicLayerRecommendedDisplayRGBValue, "US", rgb);
            layer.Add(Keyword.GraphicLayerRecommendedDisplayGrayscaleValue, DicomHelpers.ToGray16(colour));
            layer.Add(Keyword.GraphicLayerRecommendedDisplayCIELabValue, "US",
                                                                     ConvertRgbToCielab(new int[] { colour.R * 257, colour.G * 257, colour.B * 257 }));
            return layer;
        }

        /// <summary>
        /// Returns true as soon as any reason is found why the stored pixel data cannot be shown as
        /// is. The cheap checks come first, and the presentation-state scan comes last.
        /// </summary>
        private bool ShouldRender(bool includeLabels)
        {
            if (!HasUncompressedData())
                return true;
            if (ColourTable != null)
                return true;
            if (includeLabels && Labels.HasDrawableLabels(false))
                return true;
            if (BuildLabels(PresentationStateFeaturesUsed).HasDrawableLabels(true))
                return true;

            // Covers the sixteen overlay planes. A plane forces rendering only when it is both
            // visible and coloured.
            for (var overlay = 0; overlay < 16; overlay++)
            {
                if (OverlayVisible[overlay] && DicomHelpers.IsColored(OverlayColour[overlay]))
                    return true;
            }

            // Applies every presentation-state feature for the current frame, so that graphic
            // layers and overlay activation can be inspected.
            var state = ApplyPresentationState(GetPresentationStateFor(Frame), PresentationStateFeatures.All);
            var matcher = new DataSetReader(state);
            // For each layer the matcher finds, checks whether any overlay is activated on it
            // while that layer has a colour.
            while (matcher.FindTopLayer() != null)
            {
                // Steps through the sixteen even groups 0x6000 to 0x601E and reads element 0x1001
                // of each, comparing its text with the layer's name.
                for (ushort group = 24576; group < 24608; group += 2)
                {
                    var activationLayer = state.GetAttributeByTag(group, 4097);
                    if (activationLayer.ExistsWithValue && activationLayer.String == matcher.Name && DicomHelpers.IsColored(matcher.Color))
                        return true;
                }
            }

            return false;
        }

        internal Matrix CreateScrollMatrix(bool useAspect)
        {
            // Passes an empty output size, so only the aspect setting and the Scroll offset shape
            // the result.
            return CoreMatrix(Size.Empty, useAspect, null, null, null, Scroll, false, true);
        }

        /// <summary>
        /// Gets the Drawing2D.Matrix for the image. The matrix is suitable for rendering to any size target (including
        /// non-square). This matrix is an abstract matrix and requires subsequent transformations to present it
        /// properly.
        /// </summary>
        /// <param name="OutputSize">Sizeof of the output.</param>
        /// <returns>Matrix.</returns>
        public System.Drawing.Drawing2D.Matrix Matrix(SizeF OutputSize)
        {
            // Like the other public and internal overloads except MatrixBase, this keeps the
            // current Scroll as the pan.
            return CoreMatrix(OutputSize, true, null, null, null, Scroll, false, true);
        }

        internal Matrix CreateStretchedMatrix(SizeF outputSize, StretchModes stretchMode)
        {
            // Differs from Matrix(SizeF) only in passing an explicit stretch mode.
            return CoreMatrix(outputSize, true, stretchMode, null, null, Scroll, false, true);
        }

        internal Matrix CreateAspectStretchedMatrix(SizeF outputSize, bool useAspect, StretchModes stretchMode)
        {
            return CoreMatrix(outputSize, useAspect, stretchMode, null, null, Scroll, false, true);
        }

        /// <summary>
        /// Gets the Drawing2D.Matrix for the specified viewer. The matrix is suitable for
        /// rendering to the devices of that viewer.  This matrix is a concrete matrix and
        /// should simple be passed through to the viewer. This gives a more descriptive match.
        /// </summary>
        /// <param name="Viewer">The viewer.</param>
        /// <returns>Matrix.</returns>
        public System.Drawing.Drawing2D.Matrix Matrix(DicomViewer Viewer)
        {
            System.Drawing.Size outputSize;
            // With no Area set the viewer's cell size is used; otherwise the area on the viewer
            // sets the output size.
            if (Area == Rectangle.Empty)
            {
                outputSize = Viewer.GetCellSize();
            }
            else
            {
                var displayArea = Viewer.ToClientRectangle(Area);
                outputSize = displayArea.Size;
            }

            // Also passes the viewer's pixel size, which Matrix(SizeF) leaves null.
            return CoreMatrix(outputSize, true, null, null, Viewer.PixelSize, Scroll, false, true);
        }

        /// <summary>
        /// Gets the base matrix, containing no extra zoom and pan.
        /// </summary>
        /// <param name="UseAspect">if set to <c>true</c> [use aspect].</param>
        /// <returns>System.Drawing.Drawing2D.Matrix.</returns>
        public System.Drawing.Drawing2D.Matrix MatrixBase(bool UseAspect)
        {
            // Uses the image's own Size as the output, with no stretch, a zoom of 1 and an empty
            // pan. Unlike the other overloads, it passes true for the seventh argument.
            return CoreMatrix(Size, UseAspect, StretchModes.NoStretch, 1f, null, PointF.Empty, true, true);
        }
    }
}
