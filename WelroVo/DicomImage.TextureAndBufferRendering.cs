/*
 * Renders the image either as a GPU texture through a curved-MPR renderer, or by drawing onto a
 * transparent 32-bit GDI bitmap and alpha-blending that drawing into a caller-supplied raw pixel
 * buffer. The texture path picks a render mode and bit depth, chooses a pixel format from them and
 * passes a view state and frame request to the pixel renderer. The buffer path converts each drawn
 * pixel to the buffer's layout (RGB, 8-bit grey or 16-bit grey) and mixes it in by its alpha.
 */
using System;
using System.Runtime.InteropServices;

namespace WelroVo
{
    /// <summary>
    /// Represents a Dicom Image instance.
    /// </summary>
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// A mode of 0 means choose automatically, and a bitsStored of 0 means read it from the
        /// data set. Mode 1 renders to a 16-bit single-channel texture and mode 3 to the display
        /// format; any other mode raises an error carrying the mode.
        /// </summary>
        private TextureWrapper RenderFrame(CurvedMprRenderer context, DeviceRenderContext device, int bitsStored, int mode, System.Drawing.Drawing2D.Matrix transform, System.Drawing.Rectangle bounds)
        {
            if (Frame <= 0)
                Frame = Frame;

            // Without pixel data nothing can be rendered, so this fails before any view state is
            // built.
            if (DataSet.Pixels == null)
                throw new DicomException(null, 488);

            if (bitsStored == 0)
                bitsStored = DataSet.GetAttributeByKeyword(WelroVo.Enums.Keyword.BitsStored).AsInt();

            // When ShouldRender(false) holds, the display path is chosen and bitsStored is forced
            // to 8 so the check below passes; otherwise the 16-bit path is used.
            if (mode == 0)
            {
                if (ShouldRender(false))
                {
                    mode = 3;
                    bitsStored = 8;
                }
                else
                {
                    mode = 1;
                }
            }

            if (mode == 3 && bitsStored != 8)
                throw new DicomException(null, 403);

            ViewState state = new ViewState(device, transform, bounds, bounds, CaptureBackColour, Frame, 0, null, 1f, RenderOptions.All, false);
            state.SetIsLocked(false);

            switch (mode)
            {
                case 1:
                    state.SetPixelFormat(SharpDX.DXGI.Format.R16_UNorm);
                    break;

                case 3:
                    state.SetPixelFormat(GraphicsDevice.GetDisplayFormat());
                    break;

                default:
                    throw new DicomException(571, mode);
            }

            // The request carries the view state's border width.
            ImageFrame request = new ImageFrame(this, state.GetBorderWidth(), null);

            return RenderPixels(context, request, state);
        }

        private void RenderToBuffer(int bitsStored, int samplesPerPixel, System.Drawing.Drawing2D.Matrix transform, System.Drawing.Rectangle area, int frame, byte[] buffer, int bytesPerSample, bool signed, bool invert = false)
        {
            // A new bitmap starts fully transparent, so pixels the drawing leaves untouched keep
            // alpha 0 and are skipped by the blend loops.
            var bitmap = new System.Drawing.Bitmap(area.Width, area.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            var graphics = new GdiRenderer(System.Drawing.Graphics.FromImage(bitmap));

            RenderFrame(graphics, area, transform, frame, false);

            int firstRow = 0;
            int rows = area.Height;

            int firstColumn = 0;
            int columns = area.Width;
            // Destination rows are packed: a 512-wide area with 2 bytes and 1 sample gives
            // 1024-byte rows, while source rows advance by the bitmap stride.
            int rowLength = area.Width * bytesPerSample * samplesPerPixel;

            // The locked rectangle covers the whole bitmap, which is area-sized.
            var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, area.Width, area.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            // Each 32bpp ARGB pixel sits in memory as blue, green, red, alpha, which is why red is
            // read at offset 2.
            byte[] argb = DicomHelpers.CreateByteArray(data.Stride * data.Height);

            Marshal.Copy(data.Scan0, argb, 0, data.Stride * data.Height);

            if (samplesPerPixel == 3)
            {
                for (int y = firstRow; y < rows; y++)
                {
                    int destination = y * rowLength; // Destination rows
                    int source = y * data.Stride;

                    for (int x = firstColumn; x < columns; x++)
                    {
                        byte alpha = argb[source + x * 4 + 3];

                        if (alpha > 0)
                        {
                            // Blend is (old × (255 − alpha) + new × alpha) / 255; old 100, new
                            // 200, alpha 128 gives 38300 / 255 = 150.
                            buffer[destination + x * 3] = (byte)((buffer[destination + x * 3] * (255 - alpha) + argb[source + x * 4 + 2] * alpha) / 255);
                            buffer[destination + x * 3 + 1] = (byte)((buffer[destination + x * 3 + 1] * (255 - alpha) + argb[source + x * 4 + 1] * alpha) / 255);
                            buffer[destination + x * 3 + 2] = (byte)((buffer[destination + x * 3 + 2] * (255 - alpha) + argb[source + x * 4] * alpha) / 255);
                        }
                    }
                }
            }
            else if (bytesPerSample == 1)
            {
                for (int y = firstRow; y < rows; y++)
                {
                    int destination = y * rowLength; // Destination rows
                    int source = y * data.Stride;

                    for (int x = firstColumn; x < columns; x++)
                    {
                        byte alpha = argb[source + x * 4 + 3];

                        if (alpha > 0)
                        {
                            byte grey = DicomHelpers.Luma8(argb[source + x * 4 + 2], argb[source + x * 4 + 1], argb[source + x * 4]);

                            buffer[destination + x] = (byte)((buffer[destination + x] * (255 - alpha) + grey * alpha) / 255);
                        }
                    }
                }
            }
            else if (bytesPerSample == 2)
            {
                // Subtraction binds before the shift, so bitsStored 12 gives (1 << 4) − 1 = 15,
                // which maps an 8-bit grey onto the stored range.
                int scale = (1 << bitsStored - 8) - 1;

                for (int y = firstRow; y < rows; y++)
                {
                    int destination = y * rowLength; // Destination rows
                    int source = y * data.Stride;

                    for (int x = firstColumn; x < columns; x++)
                    {
                        byte alpha = argb[source + x * 4 + 3];

                        if (alpha > 0)
                        {
                            byte grey = DicomHelpers.Luma8(argb[source + x * 4 + 2], argb[source + x * 4 + 1], argb[source + x * 4]);

                            // The existing sample is read low byte first; with old value 0, alpha
                            // 255, grey 200 and scale 15 the result is 3000.
                            ushort value = (ushort)(((buffer[destination + x * 2] + buffer[destination + x * 2 + 1] * 0x100) * (0xff - alpha) + grey * scale * alpha) / 0xff);

                            // Subtraction on a ushort wraps modulo 65536, so 3000 becomes 35768.
                            if (signed)
                                value -= 32768;

                            byte[] bytes = BitConverter.GetBytes(value);

                            if (invert)
                            {
                                bytes = BitConverter.GetBytes((ushort)(value / 2));
                                bytes[0] = (byte)(255 - bytes[0]);
                                bytes[1] = (byte)(255 - bytes[1]);
                            }

                            Array.Copy(bytes, 0, buffer, y * rowLength + x * 2, 2);
                        }
                    }
                }
            }

            bitmap.UnlockBits(data);
        }
    }
}
