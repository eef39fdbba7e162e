/*
 * Converts a GPU texture into a new DICOM image, builds graphic layer data sets with RGB,
 * grayscale and CIELab display values, tests whether an image has anything to render besides its
 * plain pixels, and offers matrix helpers. BuildImage maps the texture for reading through one
 * render context, copies each row into a pixel array shaped by the texture format and bit depth,
 * then unmaps the texture through a second context. CreateGraphicLayer uses ToCielabWords for its
 * Lab value. The three matrix methods all call CoreMatrix and differ only in the size, stretch,
 * scale and scroll arguments they pass.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using WelroVo.Enums;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// The texture format sets the channel count: R8G8B8A8 and B8G8R8A8 give 3 channels, and
        /// only B8G8R8A8 sets swapBytes. R16 and any other format keep 1 channel and are read as
        /// 16-bit words. Rows are addressed through RowPitch rather than Width, so padding at the
        /// end of each mapped row is skipped.
        /// </summary>
        private DicomImage BuildImage(Texture2DHandle texture, int bits, CurvedMprRenderer renderer, Matrix matrix)
        {
            int bytesPerSample;
            SharpDX.DataBox box;
            RenderContexts context;
            DicomDataSet dataSet;
            SharpDX.Direct3D11.Texture2DDescription description;
            int channels = 1;
            bool swapBytes = false;
            SharpDX.DXGI.Format format;
            IntPtr source;
            RenderContexts unmapContext;
            dataSet = new DicomDataSet();
            description = texture.Description();
            format = description.Format;
            if (format == SharpDX.DXGI.Format.R8G8B8A8_UNorm)
            {
                channels = 3;
            }
            else
            {
                if (format == SharpDX.DXGI.Format.R16_UNorm)
                {
                    channels = 1;
                }
                else
                {
                    if (format == SharpDX.DXGI.Format.B8G8R8A8_UNorm)
                    {
                        channels = 3;
                        swapBytes = true;
                    }
                }
            }

            // Rounds bits up to whole bytes, so 12 bits gives (12 + 7) / 8 = 2 and 8 bits gives 1.
            bytesPerSample = (bits + 7) / 8;
            dataSet.SetImageAttributes(bits, channels, matrix, new Size(description.Width, description.Height), this.a(false, false, -1));
            context = renderer.CreateRenderContext();
            try
            {
                box = ((SharpDX.Direct3D11.DeviceContext)context.Context3D).MapSubresource((SharpDX.Direct3D11.Resource)Texture2DHandle.ToTexture(texture), 0, SharpDX.Direct3D11.MapMode.Read, SharpDX.Direct3D11.MapFlags.None);
            }
            finally
            {
                if (context != null)
                {
                    ((IDisposable)context).Dispose();
                }
            }

            if (channels == 3)
            {
                // Each source texel takes 4 bytes but only 3 are written per pixel, so alpha is
                // dropped and the output is tightly packed RGB.
                byte[] colourPixels = new byte[description.Width * description.Height * channels * bytesPerSample];
                for (int row = 0; row < description.Height; row++)
                {
                    if (swapBytes)
                    {
                        for (int column = 0; column < description.Width; column++)
                        {
                            source = BufferAllocator.a(box.DataPointer, row * box.RowPitch + column * 4);
                            // In BGRA memory, byte 2 is red and byte 0 is blue, so reading them in
                            // reverse gives RGB order.
                            colourPixels[row * description.Width * channels + column * 3] = Marshal.ReadByte(source, 2);
                            colourPixels[row * description.Width * channels + column * 3 + 1] = Marshal.ReadByte(source, 1);
                            colourPixels[row * description.Width * channels + column * 3 + 2] = Marshal.ReadByte(source, 0);
                        }
                    }
                    else
                    {
                        for (int column = 0; column < description.Width; column++)
                        {
                            // RGBA texels already hold red, green and blue first, so the leading 3
                            // bytes are copied as they are.
                            Marshal.Copy(BufferAllocator.a(box.DataPointer, row * box.RowPitch + column * 4), colourPixels, row * description.Width * channels + column * 3, channels);
                        }
                    }
                }

                dataSet.Add(Keyword.PixelData, colourPixels);
            }
            else
            {
                if (bits <= 8)
                {
                    byte[] bytePixels = new byte[description.Width * description.Height];
                    for (int row = 0; row < description.Height; row++)
                    {
                        for (int column = 0; column < description.Width; column++)
                        {
                            source = BufferAllocator.a(box.DataPointer, row * box.RowPitch + column * 2);
                            // The read value is cast to ushort before the shift, so a high bit set
                            // does not sign-extend. Shifting by 16 - bits keeps the top bits: with
                            // bits 8, 0xABCD becomes 0xAB.
                            bytePixels[row * description.Width + column] = (byte)((ushort)Marshal.ReadInt16(source, 0) >> 16 - bits);
                        }
                    }

                    dataSet.Add(Keyword.PixelData, bytePixels);
                }
                else
                {
                    ushort[] wordPixels = new ushort[description.Width * description.Height];
                    for (int row = 0; row < description.Height; row++)
                    {
                        for (int column = 0; column < description.Width; column++)
                        {
                            source = BufferAllocator.a(box.DataPointer, row * box.RowPitch + column * 2);
                            // With bits 12, a texel of 0xABCD shifts right by 4 to give 0x0ABC.
                            wordPixels[row * description.Width + column] = (ushort)((ushort)Marshal.ReadInt16(source, 0) >> 16 - bits);
                        }
                    }

                    dataSet.Add(Keyword.PixelData, wordPixels);
                }
            }

            // Unmapping happens only after every copy, because DataPointer is valid only while the
            // subresource stays mapped.
            unmapContext = renderer.CreateRenderContext();
            try
            {
                ((SharpDX.Direct3D11.DeviceContext)unmapContext.Context3D).UnmapSubresource((SharpDX.Direct3D11.Resource)Texture2DHandle.ToTexture(texture), 0);
            }
            finally
            {
                if (unmapContext != null)
                {
                    ((IDisposable)unmapContext).Dispose();
                }
            }

            return new DicomImage(dataSet);
        }

        /// <summary>
        /// L is scaled by 655.35, so an L of 100 gives 65535. For a and b, 32896 / 128 is 257, so a
        /// = 0 gives 32896, -128 gives 0 and 127 gives 32639 + 32896 = 65535.
        /// </summary>
        internal static ushort[] ToCielabWords(int[] rgb)
        {
            float[] lab;
            lab = DicomGlobal.ColourConverter.RGBToCIELab(rgb);
            ushort[] words = BufferAllocator.e(3L);
            words[0] = (ushort)(lab[0] * 655.35);
            words[1] = (ushort)(lab[1] * 32896f / 128.0 + 32896.0);
            words[2] = (ushort)(lab[2] * 32896f / 128.0 + 32896.0);
            return words;
        }

        /// <summary>
        /// Each 8-bit colour component is multiplied by 257 to fill the 16-bit range: 255 gives
        /// 65535 and 0 gives 0. The same scaled values are stored as RGB words and passed to the
        /// Lab conversion.
        /// </summary>
        internal static DicomDataSet CreateGraphicLayer(string layerName, int order, System.Drawing.Color colour)
        {
            DicomDataSet layer;
            layer = new DicomDataSet(ValidationTypes.Basic);
            layer.AddString(Keyword.GraphicLayer, layerName);
            layer.AddString(Keyword.GraphicLayerOrder, order.ToString());
            ushort[] rgb;
            rgb = BufferAllocator.e(3L);
            rgb[2] = (ushort)(colour.B * 257);
            rgb[1] = (ushort)(colour.G * 257);
            rgb[0] = (ushort)(colour.R * 257);
            layer.Add(Keyword.GraphicLayerRecommendedDisplayRGBValue, "US", rgb);
            layer.Add(Keyword.GraphicLayerRecommendedDisplayGrayscaleValue, BufferAllocator.a(colour));
            layer.Add(Keyword.GraphicLayerRecommendedDisplayCIELabValue, "US", ToCielabWords(new int[] { (ushort)(colour.R * 257), (ushort)(colour.G * 257), (ushort)(colour.B * 257) }));
            return layer;
        }

        /// <summary>
        /// Returns true at the first test that succeeds, in this order: no pixel data, a colour
        /// table, visible labels when includeLabels is set, visible presentation labels, a visible
        /// overlay slot that passes the colour check, or an overlay group whose 0x1001 element
        /// matches the snapshot. Only when every test fails does it return false.
        /// </summary>
        private bool HasRenderableOverlay(bool includeLabels)
        {
            DicomDataSet dataSet;
            ImageSnapshot snapshot;
            ushort group;
            DicomAttribute attribute;
            if (!this.HasPixelData())
            {
                return true;
            }

            if (this.ColourTable != null)
            {
                return true;
            }

            if (includeLabels)
            {
                if (this.Labels.HasVisibleShapes(false))
                {
                    return true;
                }
            }

            if (this.BuildPresentationLabels(true, this.PresentationStateFeaturesUsed).HasVisibleShapes(true))
            {
                return true;
            }

            // Walks the 16 overlay slots, one for each overlay repeating group.
            for (int overlay = 0; overlay < 16; overlay++)
            {
                if (this.OverlayVisible[overlay] && BufferAllocator.c(this.OverlayColour[overlay]))
                {
                    return true;
                }
            }

            dataSet = this.a(this.f(this.Frame), PresentationStateFeatures.All);
            snapshot = new ImageSnapshot(dataSet);
            while (snapshot.b() != null)
            {
                // Groups run from 0x6000 to 0x601E in steps of 2, the 16 DICOM overlay repeating
                // groups, and 4097 is element 0x1001. A group is skipped when that element is
                // empty or its string differs from the snapshot's f value.
                for (group = 24576; group < 24608; group += 2)
                {
                    attribute = dataSet.GetAttributeByTag(group, (ushort)4097);
                    if (!attribute.ExistsWithValue)
                    {
                        continue;
                    }

                    if (!(attribute.String == snapshot.f))
                    {
                        continue;
                    }

                    if (BufferAllocator.c(snapshot.a))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        internal Matrix CreateScrollMatrix(bool UseAspect)
        {
            // Passes an empty size and the current Scroll offset, so only scroll and aspect shape
            // the result.
            return this.CoreMatrix(System.Drawing.Size.Empty, UseAspect, null, null, null, this.Scroll, false);
        }

        public Matrix Matrix(System.Drawing.SizeF OutputSize)
        {
            // Uses the caller's output size, keeps aspect and applies the current Scroll.
            return this.CoreMatrix(OutputSize, true, null, null, null, this.Scroll, false);
        }

        public Matrix MatrixBase(bool UseAspect)
        {
            // Uses the image's own Size with no stretch, a scale of 1 and no scroll offset, and
            // passes true for the final flag, unlike the two helpers above.
            return this.CoreMatrix(this.Size, UseAspect, StretchModes.NoStretch, 1.0f, null, Point.Empty, true);
        }
    }
}
