/*
 * Renders one frame of this image into a new DicomImage meant for printing, either with the
 * DirectX renderer or by drawing with GDI+ into a bitmap. Bits and Planes are settled and checked
 * first: zero values are filled from BitsStored and from ShouldRender. On the DirectX path the
 * rendered textures go to ConvertToDicom, and that branch always returns or throws. The GDI path
 * draws with DrawGdi, reads the bitmap bytes back, and repacks them as RGB or as little-endian
 * grey samples scaled to Bits. It then fills the dataset from CreateBasic with size, pixel and
 * identity attributes and wraps it in a new image with a full-range window.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Bits or Planes of 0 mean "choose automatically", and Frame counts from 1. FinalArea is a
        /// struct passed by value, so resizing it below affects only this call.
        /// </summary>
        public DicomImage PrinterImage(int Bits, int Planes, bool ShowAnnotations, Matrix Matrix, Rectangle FinalArea, int Frame,  int PlanarConfig)
        {
            if (Frame == 0)
            {
                throw new DicomException(999, "'Frame' parameter is 1-index not 0, first frame number should be 1");
            }

            // When this is true, the GDI code after the DirectX block never runs, because every
            // case in that block returns or throws.
            bool directX = CaptureMode() == ViewerMode.DirectX;

            if (DataSet.Pixels == null)  
            {
                throw new DicomException(null, 488);
            }

            if (Bits == 0)
            {
                // Zero takes the source's stored depth; for example, a BitsStored of 12 gives Bits
                // = 12.
                Bits = DataSet.GetAttributeByKeyword(Keyword.BitsStored).ReadUInt16();
            }
            
            if (Planes == 0)
            {
                // When ShouldRender(false) is true, the output is forced to 8-bit RGB even if a
                // Bits value was passed in, because colour output only accepts 8 bits.
                if (ShouldRender(false))
                {
                    Planes = 3;
                    Bits = 8;
                } 
                else Planes = 1;
            }

            // Colour output is one byte per channel. This check also catches Planes = 3 passed in
            // with Bits left at 0, where BitsStored is not 8.
            if (Planes == 3 && Bits != 8)
            {
                throw new DicomException(null, 403);
            }

            DicomDataSet ds = DicomDataSet.CreateBasic();

            if (directX)
            {
                // The renderer and context are disposed on every exit from the switch, whether it
                // returns or throws.
                using (CurvedMprRenderer renderer = new CurvedMprRenderer())
                using (DeviceRenderContext context = new DeviceRenderContext(renderer))
                {
                    switch (Planes)
                    {
                        case 1:
                        {
                            // The size is adjusted to what the renderer's feature level allows,
                            // and the adjusted FinalArea then feeds the view state and the combine
                            // step.
                            FinalArea.Size = DicomHelpers.FitToFeatureLevel(renderer, FinalArea.Size);
                            ViewState state = new ViewState(context, Matrix, FinalArea, FinalArea, CaptureBackColour, Frame, 0, null, 1f, RenderOptions.All, false);
                            state.SetIsLocked(false);
                            // Grey pixels are first rendered into one 16-bit normalised channel.
                            // Annotations, if wanted, are rendered in a second pass and merged
                            // afterwards.
                            state.SetPixelFormat(SharpDX.DXGI.Format.R16_UNorm);
                            ImageFrame request = new ImageFrame(this, state.GetBorderWidth(), null);
                            using (TextureWrapper pixels = RenderPixels(renderer, request, state))
                            {
                                if (ShowAnnotations)
                                {
                                    // The annotation pass reuses the same request in display
                                    // format, locked, with no overlay and the full layout, so it
                                    // can be combined with the grey texture using black as the
                                    // colour argument.
                                    state.SetPixelFormat(GraphicsDevice.GetDisplayFormat());
                                    state.SetIsLocked(true);
                                    state.SetHasOverlay(false);
                                    state.SetViewLayout(RenderOptions.All);
                                    using (TextureWrapper annotations = RenderPixels(renderer, request, state))
                                    using (TextureWrapper combined = renderer.CombineColour(FinalArea.Size, pixels, annotations, 1f, SharpDX.Color4.Black))
                                    using (TextureWrapper texture = renderer.CopyTexture(combined, SharpDX.DXGI.Format.Unknown))
                                    {
                                        return ConvertToDicom(texture, Bits, renderer, Matrix);
                                    }
                                }

                                // Without annotations, the 16-bit grey render is copied and
                                // converted as it is.
                                using (TextureWrapper texture = renderer.CopyTexture(pixels, SharpDX.DXGI.Format.Unknown))
                                {
                                    return ConvertToDicom(texture, Bits, renderer, Matrix);
                                }
                            }
                        }
                        case 3:
                        {
                            if (Bits > 8)
                            {
                                throw new DicomException(570);
                            }

                            FinalArea.Size = DicomHelpers.FitToFeatureLevel(renderer, FinalArea.Size);
                            ViewState state = new ViewState(context, Matrix, FinalArea, FinalArea, CaptureBackColour, Frame, 0, null, 1f, RenderOptions.All, false);
                            // Colour output is rendered in one pass in display format, with the
                            // lock flag following ShowAnnotations.
                            state.SetIsLocked(ShowAnnotations);
                            state.SetPixelFormat(GraphicsDevice.GetDisplayFormat());
                            ImageFrame request = new ImageFrame(this, state.GetBorderWidth(), null);
                            using (TextureWrapper pixels = RenderPixels(renderer, request, state))
                            using (TextureWrapper texture = renderer.CopyTexture(pixels, SharpDX.DXGI.Format.Unknown))
                            {
                                return ConvertToDicom(texture, Bits, renderer, Matrix);
                            }
                        }
                        // This path supports only 1 and 3 planes.
                        default:
                            throw new DicomException(571, Planes);
                    }
                }
            }


            PixelFormat pixelFormat;
            int pixelSize;

            // pixelSize is the number of output bytes per pixel. The bitmap is 24-bit BGR except
            // above 16 bits, where it is 32 bits per pixel and the loop below reads four bytes per
            // pixel.
            if (Planes == 3)
            {
                pixelFormat = PixelFormat.Format24bppRgb;
                pixelSize = 3;
            }

            else if (Bits <= 8)
            {
                pixelFormat = PixelFormat.Format24bppRgb;
                pixelSize = 1;
            }

            else if (Bits <= 16)
            {
                pixelFormat = PixelFormat.Format24bppRgb;
                pixelSize = 2;
            }

            else
            {
                pixelFormat = PixelFormat.Format32bppRgb;
                pixelSize = 4;
            }

            // Whole bytes per sample, rounded up, with anything above 16 bits held in 4 bytes.
            // For example, Bits = 12 gives 2 bytes, so BitsAllocated is 16.
            int pixelBytes = Bits > 16 ? 4 : (Bits + 7) / 8;

            // For Planes = 3, Bits is always 8 here, so BitsAllocated is 8.
            ds.AddUShortAttribute(Keyword.BitsAllocated, (ushort)(pixelBytes * 8));

            ds.SetFrameAttributes(Bits, Planes, Matrix, FinalArea.Size, 1f);

            // Drawing starts at the bitmap origin, so only the size of FinalArea matters on this
            // path.
            Rectangle drawArea = new Rectangle(new Point(0, 0), FinalArea.Size);
            Bitmap image = new Bitmap(drawArea.Width, drawArea.Height, pixelFormat);
            
            Graphics graphics = Graphics.FromImage(image);

            try
            {
                GdiViewerPanel panel = new GdiViewerPanel();
                DrawGdi(new ViewState(new GdiRenderer(graphics), Matrix, drawArea, drawArea, CaptureBackColour, Frame, 0, null, 1f, RenderOptions.All, false), panel);
            }

            finally
            {
                graphics.Dispose();
            }


            // The whole locked buffer is copied, stride padding included, so rows are then
            // addressed as scanLine * Stride.
            BitmapData bmd = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, image.PixelFormat);
            byte[] sourceBytes = new byte[bmd.Stride * bmd.Height];
            Marshal.Copy(bmd.Scan0, sourceBytes, 0, sourceBytes.Length);
            image.UnlockBits(bmd);


            // The output is tightly packed with no row padding; for example, 100 x 50 pixels at 2
            // bytes each gives 10000 bytes.
            byte[] output = new byte[bmd.Width * bmd.Height * pixelSize];

            if (Planes == 3)   // swap the blue and red bytes
            {
                int outputIndex = 0;

                // GDI+ stores 24-bit pixels as B, G, R, so bytes 2, 1 and 0 of each source pixel
                // become R, G and B. The padding at the end of each row is skipped.
                for (int scanLine = 0; scanLine < bmd.Height; scanLine++)
                {
                    int sourceIndex = scanLine * bmd.Stride;

                    for (int x = 0; x < bmd.Width; x++)
                    {
                        output[outputIndex++] = sourceBytes[sourceIndex + 2];
                        output[outputIndex++] = sourceBytes[sourceIndex + 1];
                        output[outputIndex++] = sourceBytes[sourceIndex];
                        sourceIndex += 3;
                    }
                }
            }
            else
            {
                // This row copy drops the stride padding. For one-plane output up to 16 bits, the
                // grey loops below then overwrite every output byte.
                for (int scanLine = 0; scanLine < bmd.Height; scanLine++)
                {
                    Array.Copy(sourceBytes, scanLine * bmd.Stride, output, scanLine * bmd.Width * pixelSize, bmd.Width * pixelSize);
                }
            }

            if (Planes == 1 && Bits <= 8)   // resample the grey scale
            {
                for (int scanLine = 0; scanLine < bmd.Height; scanLine++)
                {
                    int sourceIndex = scanLine * bmd.Stride;
                    int outputIndex = scanLine * bmd.Width;

                    for (int x = 0; x < bmd.Width; x++)
                    {
                        // The bitmap still holds 3 bytes per pixel even though the output holds 1,
                        // so the source steps by 3. The weights 0.299, 0.587 and 0.114 on R, G and
                        // B give luminance, so R = G = B = 128 gives about 128.
                        int index = sourceIndex + x * 3;
                        byte value = (byte)(0.299 * sourceBytes[index + 2] + 0.587 * sourceBytes[index + 1] + 0.114 * sourceBytes[index]);
                        output[outputIndex + x] = value;
                    }
                }
            }
            else if (Planes == 1 && Bits <= 16)
            {
                // The mask scales luminance from 0..255 to 0..2^Bits-1. For example, Bits = 12
                // gives a mask of 4095, and grey 128 becomes 128 * 4095 / 255 ≈ 2055.5, truncated
                // to 2055.
                ushort bitMask = (ushort)((1 << Bits) - 1);
                for (int scanLine = 0; scanLine < bmd.Height; scanLine++)
                {
                    int sourceIndex = scanLine * bmd.Stride;
                    int outputIndex = scanLine * bmd.Width * 2;

                    for (int x = 0; x < bmd.Width; x++)
                    {
                        int index = sourceIndex + x * 3;
                        ushort value = (ushort)((0.299 * sourceBytes[index + 2] + 0.587 * sourceBytes[index + 1] + 0.114 * sourceBytes[index]) * bitMask / 255d);
                        // Each sample is stored little-endian, low byte first.
                        output[outputIndex + x * 2] = (byte)(value & 0xFF);
                        output[outputIndex + x * 2 + 1] = (byte)((value >> 8) & 0xFF);
                    }
                }
            }
            else if (Bits > 16)
            {
                // The mask is computed in ulong, so Bits = 32 still yields 2^32-1. Source pixels
                // are four bytes apart here because the bitmap is 32 bits per pixel.
                ulong bitMask = (1ul << Bits) - 1ul;
                for (int scanLine = 0; scanLine < bmd.Height; scanLine++)
                {
                    int sourceIndex = scanLine * bmd.Stride;
                    int outputIndex = scanLine * bmd.Width * 4;

                    for (int x = 0; x < bmd.Width; x++)
                    {
                        int index = sourceIndex + x * pixelSize;
                        byte r = sourceBytes[index + 2];
                        byte g = sourceBytes[index + 1];
                        byte b = sourceBytes[index];

                        // Luminance uses slightly different weights here. The three low bytes are
                        // written little-endian and the fourth output byte is set to 0.
                        uint value = (uint)((0.3 * r + 0.59 * g + 0.11 * b) * bitMask / 255d);
                        output[outputIndex + x * 4] = (byte)(value & 0xFF);
                        output[outputIndex + x * 4 + 1] = (byte)((value >> 8) & 0xFF);
                        output[outputIndex + x * 4 + 2] = (byte)((value >> 16) & 0xFF);
                        output[outputIndex + x * 4 + 3] = 0;
                    }
                }
            }

            ds.Add(Keyword.Rows, image.Height);
            ds.Add(Keyword.Columns, image.Width);
            ds.Add(new DicomAttribute(Keyword.PixelData, output, ds));
            // A fresh UID makes the result its own instance; the source image sequence and the
            // groups for the requested Frame are then added.
            ds.AddStringAttribute(Keyword.SOPInstanceUID, DicomGlobal.NewUID());
            ds.AddSourceImageSequence();
            ds.CopyFrameGroups(Frame);
            DicomImage newImage = new DicomImage(ds);

            newImage.ClearCaches();

            // This sets a window over the full range: Bits = 8 gives Width 255 and Level 128. The
            // guard keeps the int shift below 32, since C# masks the shift count and 1 << 32 would
            // give 1.
            if (Bits < 32)
            {
                newImage.Width = (1 << Bits) - 1;
                newImage.Level = 1 << (Bits - 1);
            }

            return newImage;
        }
    }
}
