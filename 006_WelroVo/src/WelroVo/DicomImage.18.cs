/*
 * Composites rendered annotations into raw pixel buffers, reads a GPU texture back into a new
 * DicomImage, and builds graphic layer data sets whose colour is given as RGB, grayscale and
 * CIELab. Blend draws through Render into a transparent 32bpp ARGB bitmap, then mixes each
 * non-transparent pixel into the caller's buffer according to its sample layout. ReadFromTexture
 * maps the texture for reading, copies its rows into a pixel array of a freshly configured data
 * set, and unmaps it only after every read. NeedsPresentationState runs an ordered series of
 * checks, and the Matrix methods are thin wrappers over CoreMatrix.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using WelroVo.Enums;
using static WelroVo.DicomGlobal;
using static WelroVo.Enums.Keyword;
using dx = SharpDX;
using dxd = SharpDX.Direct3D11;
using dxg = SharpDX.DXGI;

namespace WelroVo
{
    /// <summary>
    /// Dicom Image
    /// </summary>
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Pixels must be packed row-major with no row padding, Target.Width * bytesPerSample *
        /// samplesPerPixel bytes per row. The overlay bitmap starts fully transparent, so only
        /// pixels that Render actually drew have alpha above zero and change the buffer.
        /// </summary>
        void Blend(int bits, int samplesPerPixel, Matrix matrix, Rectangle Target, int frame, byte[] Pixels, int bytesPerSample)
        {
            var Blender16Destination = new Rectangle(new Point(0, 0), Target.Size);
            using (var Blender16Overlay = new Bitmap(Target.Width, Target.Height, PixelFormat.Format32bppArgb))
            {
                var Blender16Graphics = new GdiRenderer(Graphics.FromImage(Blender16Overlay));
                Render(Blender16Graphics, Target, matrix, frame);
                // Row length of the caller's buffer, e.g. width 512 with 2 bytes and 1 sample
                // gives 1024. It differs from BitmapData.Stride, which may include padding, so
                // each loop keeps two row offsets.
                int Stride = Target.Width * bytesPerSample * samplesPerPixel;
                BitmapData BitmapData = Blender16Overlay.LockBits(Blender16Destination, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                byte[] Overlay = ImageUtilities.NewByteArray(BitmapData.Stride * BitmapData.Height);
                // The blend reads this managed copy, so the bitmap itself is never written back.
                Marshal.Copy(BitmapData.Scan0, Overlay, 0, BitmapData.Stride * BitmapData.Height);
                if (samplesPerPixel == 3)
                {
                    for (int y = 0; y < Target.Height; ++y)
                    {
                        int Pos = y * Stride;
                        int Pos2 = y * BitmapData.Stride;
                        for (int x = 0; x < Target.Width; ++x)
                        {
                            // Format32bppArgb pixels sit in memory as blue, green, red, alpha, so
                            // offset 3 is alpha, 2 red, 1 green and 0 blue.
                            byte Alpha = Overlay[Pos2 + x * 4 + 3];
                            if (Alpha > 0)
                            {
                                int Pos3 = Pos + x * 3;
                                // Weighted average by alpha, e.g. old 100, overlay red 200, alpha
                                // 128 gives (100*127 + 200*128) / 255 = 150.
                                Pixels[Pos3] = (byte)((Pixels[Pos3] * (255 - Alpha) + Overlay[Pos2 + x * 4 + 2] * Alpha) / 255);
                                Pixels[Pos3 + 1] = (byte)((Pixels[Pos3 + 1] * (255 - Alpha) + Overlay[Pos2 + x * 4 + 1] * Alpha) / 255);
                                // The buffer is RGB while the overlay is BGR, so overlay blue at
                                // offset 0 goes to the third byte.
                                Pixels[Pos3 + 2] = (byte)((Pixels[Pos3 + 2] * (255 - Alpha) + Overlay[Pos2 + x * 4] * Alpha) / 255);
                            }
                        }
                    }
                }
                else if (bytesPerSample == 1)
                {
                    for (int y2 = 0; y2 < Target.Height; ++y2)
                    {
                        int Pos4 = y2 * Stride;
                        int Pos5 = y2 * BitmapData.Stride;
                        for (int x2 = 0; x2 < Target.Width; ++x2)
                        {
                            byte Alpha2 = Overlay[Pos5 + x2 * 4 + 3];
                            if (Alpha2 > 0)
                            {
                                // Single-byte grayscale: the overlay colour is reduced to one
                                // luminance byte before mixing.
                                byte New = ImageUtilities.LuminanceByte(Overlay[Pos5 + x2 * 4 + 2], Overlay[Pos5 + x2 * 4 + 1], Overlay[Pos5 + x2 * 4]);
                                Pixels[Pos4 + x2] = (byte)((Pixels[Pos4 + x2] * (255 - Alpha2) + New * Alpha2) / 255);
                            }
                        }
                    }
                }
                else if (bytesPerSample == 2)
                {
                    // Shift has lower precedence than minus, so this is (1 << (bits - 8)) - 1,
                    // e.g. bits 12 gives 15, the factor that scales an 8-bit luminance up toward
                    // the stored range.
                    int MaxValue = (1 << bits - 8) - 1;
                    for (int y3 = 0; y3 < Target.Height; ++y3)
                    {
                        int Pos7 = y3 * Stride;
                        int Pos8 = y3 * BitmapData.Stride;
                        for (int x3 = 0; x3 < Target.Width; ++x3)
                        {
                            byte Alpha3 = Overlay[Pos8 + x3 * 4 + 3];
                            if (Alpha3 > 0)
                            {
                                byte Luma = ImageUtilities.LuminanceByte(Overlay[Pos8 + x3 * 4 + 2], Overlay[Pos8 + x3 * 4 + 1], Overlay[Pos8 + x3 * 4]);
                                // Two-byte samples are read low byte first.
                                int Old = Pixels[Pos7 + x3 * 2] + Pixels[Pos7 + x3 * 2 + 1] * 256;
                                ushort NewValue = (ushort)((Old * (255 - Alpha3) + Luma * MaxValue * Alpha3) / 255);
                                // BitConverter.GetBytes uses machine byte order, which on
                                // little-endian hardware matches the low-byte-first read above.
                                Array.Copy(BitConverter.GetBytes(NewValue), 0, Pixels, Pos7 + x3 * 2, 2);
                            }
                        }
                    }
                }
                // Unlocking after the copy is enough because all blending happens in the managed
                // copy and Pixels.
                Blender16Overlay.UnlockBits(BitmapData);
            }
        }

        /// <summary>
        /// R8G8B8A8 and B8G8R8A8 become 3-sample RGB; R16 and any other format fall through to one
        /// sample read as 16-bit values.
        /// </summary>
        DicomImage ReadFromTexture(Texture2DResource texture, int bitsStored, ImageRenderer renderer, Matrix matrix)
        {
            var dicomDataSet = new DicomDataSet();
            dxd.Texture2DDescription description = texture.Description();
            int samplesPerPixel = 1;
            bool bgra = false;
            dxg.Format format = description.Format;
            if (format == dxg.Format.R8G8B8A8_UNorm)
            {
                samplesPerPixel = 3;
            }
            else if (format == dxg.Format.R16_UNorm)
            {
                samplesPerPixel = 1;
            }
            else if (format == dxg.Format.B8G8R8A8_UNorm)
            {
                samplesPerPixel = 3;
                bgra = true;
            }
            // Bytes per stored sample, rounded up: 8 gives 1, 12 gives 2.
            int bytes = (bitsStored + 7) / 8;
            dicomDataSet.ConfigureImageFormat(bitsStored, samplesPerPixel, matrix, new Size(description.Width, description.Height), GetPixelAspectRatio(false, false, -1));
            dx.DataBox box;
            // The render context is taken only for the map call; the mapped pointer is used after
            // it is disposed and released by a second context below.
            using (RenderContext Context = renderer.Owner())
            {
                // box.RowPitch may exceed Width * 4, so every offset uses it rather than the
                // width.
                box = Context.d3dContext.MapSubresource(Texture2DResource.ToTexture2D(texture), 0, dxd.MapMode.Read, dxd.MapFlags.None);
            }

            if (samplesPerPixel == 3)
            {
                byte[] Pixels = new byte[description.Width * description.Height * samplesPerPixel * bytes];
                for (int y2 = 0; y2 < description.Height; y2++)
                {
                    if (!bgra)
                    {
                        for (int x = 0; x < description.Width; x++)
                        {
                            // Copies the first three bytes of each 4-byte RGBA texel, dropping
                            // alpha.
                            Marshal.Copy(ImageUtilities.OffsetPointer(box.DataPointer, y2 * box.RowPitch + x * 4), Pixels, y2 * description.Width * samplesPerPixel + x * 3, samplesPerPixel);
                        }
                    }
                    else
                    {
                        for (int x2 = 0; x2 < description.Width; x2++)
                        {
                            IntPtr ptr2 = ImageUtilities.OffsetPointer(box.DataPointer, y2 * box.RowPitch + x2 * 4);
                            // Reorders BGRA to RGB: byte 2 of the texel is red and byte 0 is blue.
                            Pixels[y2 * description.Width * samplesPerPixel + x2 * 3] = Marshal.ReadByte(ptr2, 2);
                            Pixels[y2 * description.Width * samplesPerPixel + x2 * 3 + 1] = Marshal.ReadByte(ptr2, 1);
                            Pixels[y2 * description.Width * samplesPerPixel + x2 * 3 + 2] = Marshal.ReadByte(ptr2, 0);
                        }
                    }
                }
                dicomDataSet.Add(Keyword.PixelData, Pixels);
            }
            else if (bitsStored <= 8)
            {
                byte[] Pixels = new byte[description.Width * description.Height];
                for (int y = 0; y < description.Height; y++)
                {
                    for (int x = 0; x < description.Width; x++)
                    {
                        IntPtr ptr = ImageUtilities.OffsetPointer(box.DataPointer, y * box.RowPitch + x * 2);
                        // The shift is by (16 - bitsStored), keeping the top bits of the 16-bit
                        // texel, e.g. bitsStored 8 turns 0xABCD into 0xAB.
                        Pixels[y * description.Width + x] = (byte)((ushort)Marshal.ReadInt16(ptr, 0) >> 16 - bitsStored);
                    }
                }
                dicomDataSet.Add(Keyword.PixelData, Pixels);
            }
            else
            {
                ushort[] UShort = new ushort[description.Width * description.Height];
                for (int y3 = 0; y3 < description.Height; y3++)
                {
                    for (int x3 = 0; x3 < description.Width; x3++)
                    {
                        IntPtr ptr3 = ImageUtilities.OffsetPointer(box.DataPointer, y3 * box.RowPitch + x3 * 2);
                        // e.g. bitsStored 12 shifts right by 4, turning 0xFFF0 into 0x0FFF.
                        UShort[y3 * description.Width + x3] = (ushort)((ushort)Marshal.ReadInt16(ptr3, 0) >> 16 - bitsStored);
                    }
                }
                dicomDataSet.Add(Keyword.PixelData, UShort);
            }

            using (RenderContext Context = renderer.Owner())
            {
                // Unmapping must come after every read; DataPointer is no longer usable
                // afterwards.
                Context.d3dContext.UnmapSubresource(Texture2DResource.ToTexture2D(texture), 0);
            }
            return new DicomImage(dicomDataSet);
        }

        /// <summary>
        /// Scales the converter's floats to unsigned 16-bit: L is multiplied by 655.35 (100 maps to
        /// 65535), and a and b are multiplied by 257 and offset by 32896, so 0 maps to 32896 and
        /// 127 to 65535.
        /// </summary>
        internal static ushort[] ConvertRgbToCieLab(int[] RGB)
        {
            float[] CIELab = DicomGlobal.ColourConverter.RGBToCIELab(RGB);
            ushort[] lab = ImageUtilities.NewUShortArray(3);
            lab[0] = (ushort)(CIELab[0] * 655.35);
            lab[1] = (ushort)((CIELab[1] * 32896f / 128.0) + 32896);
            lab[2] = (ushort)((CIELab[2] * 32896f / 128.0) + 32896);
            return lab;
        }

        internal static DicomDataSet CreateGraphicLayer(string layer, int order, Color colour)
        {
            var layerDataSet = new DicomDataSet(ValidationTypes.Basic);
            layerDataSet.AddText(GraphicLayer, layer);
            layerDataSet.AddText(GraphicLayerOrder, order.ToString());
            ushort[] colouru16 = ImageUtilities.NewUShortArray(3);
            // Multiplying by 257 widens 8-bit to 16-bit exactly: 255 becomes 65535 and 128 becomes
            // 32896.
            colouru16[2] = (ushort)(colour.B * 257);
            colouru16[1] = (ushort)(colour.G * 257);
            colouru16[0] = (ushort)(colour.R * 257);
            layerDataSet.Add(GraphicLayerRecommendedDisplayRGBValue, "US", colouru16);
            layerDataSet.Add(GraphicLayerRecommendedDisplayGrayscaleValue, ImageUtilities.ToGrayUShort(colour));
            // CIELab is computed from the same 16-bit-widened RGB values stored above.
            layerDataSet.Add(GraphicLayerRecommendedDisplayCIELabValue, "US", ConvertRgbToCieLab(new int[]
            {
            (ushort)(colour.R * 257),
            (ushort)(colour.G * 257),
            (ushort)(colour.B * 257)
            }));
            return layerDataSet;
        }

        /// <summary>
        /// Returns true at the first check that holds, so the cheaper checks on data, colour table
        /// and labels run before the presentation state is built.
        /// </summary>
        private bool NeedsPresentationState(bool checkLabels)
        {
            if (!HasValidData())
                return true;
            if (ColourTable != null)
                return true;
            if (checkLabels && Labels.AllLabelsSolid(false))
                return true;
            if (BuildLabels(true, PresentationStateFeaturesUsed).AllLabelsSolid(true))
                return true;

            // Checks the 16 overlay planes for any visible one whose colour is grayish.
            for (int overlay = 0; overlay < 16; overlay++)
            {
                if (OverlayVisible[overlay] && ImageUtilities.IsGrayish(OverlayColour[overlay]))
                    return true;
            }

            // Builds the presentation state for the current Frame and walks its graphic layers.
            DicomDataSet presentationState = ApplyPresentationState(GetPresentationStateFor(Frame), PresentationStateFeatures.All);
            var layers = new DataSetHolder(presentationState);
            while (layers.Next() != null)
            {
                // Groups 0x6000 to 0x601E in steps of 2 are the 16 overlay repeating groups;
                // element 0x1001 is the overlay activation layer, compared with each layer's name.
                for (ushort group = 0x6000; group < 0x6020; group += 2)
                {
                    DicomAttribute activation = presentationState.GetAttribute(group, (ushort)0x1001);
                    if (activation.ExistsWithValue && activation.String == layers.LayerName && ImageUtilities.IsGrayish(layers.Colour))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Matrix
        /// </summary>
        /// <param name="OutputSize">Output size</param>
        /// <returns></returns>
        public Matrix Matrix(SizeF OutputSize)
        {
            // Uses the given output size with the current Scroll, passing null for the stretch
            // mode and the following two parameters.
            return CoreMatrix(OutputSize, true, null, null, null, Scroll, false);
        }

        /// <summary>
        /// Matrix base
        /// </summary>
        /// <param name="UseAspect">If set to true, UseAspect</param>
        /// <returns></returns>
        public Matrix MatrixBase(bool UseAspect)
        {
            // Fixed base transform: the image's own Size, NoStretch, 1f and no scroll, with the
            // last flag set to true.
            return CoreMatrix(Size, UseAspect, StretchModes.NoStretch, 1f, null, Point.Empty, true);
        }

        internal Matrix CreateScrollMatrix(bool UseAspect)
        {
            // Uses an empty output size with the current Scroll, as Matrix does but without a
            // target size.
            return CoreMatrix(SizeF.Empty, UseAspect, null, null, null, Scroll, false);
        }
    }
}
