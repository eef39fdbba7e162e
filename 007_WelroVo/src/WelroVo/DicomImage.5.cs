/*
 * Renders a DICOM image's frames into System.Drawing bitmaps or Direct3D textures, and writes
 * rendered regions back into the stored frame pixels. Bitmap picks a capture mode from a
 * per-dataset override or the global setting. In GDI mode it draws onto a new bitmap. In DirectX
 * mode it copies the loaded tile state and either round-trips through a WIC BMP encode (EncodeBmp)
 * or copies a mapped staging texture row by row (CopyToBitmap). Both DirectX paths draw inside a
 * BltSession into a surface and return a staging copy. BurnAnnotations goes through the requested
 * frames, renders into each frame's raw bytes and stores them back.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Direct3D11 = SharpDX.Direct3D11;
using WIC = SharpDX.WIC;
using DXGI = SharpDX.DXGI;
using WelroVo.Internal;
using WelroVo.Enums;

namespace WelroVo
{
    ///  <summary>Returns information related to the image and performs image manipulations</summary>
    public partial class DicomImage : IDisposable
    {
        ///  <summary>Returns a .NET drawing Bitmap rendered from the image</summary>
        public Bitmap Bitmap(Size Size, System.Drawing.Imaging.PixelFormat Format, System.Drawing.Drawing2D.Matrix Matrix, int frame)
        {
            // Missing pixel data fails with error 520 before any size, request or renderer work is
            // done.
            if (DataSet.Pixels == null)
                throw new DicomException(520);
            // An empty size means render at the image's own size, so Size.Empty on a 512x512 image
            // yields a 512x512 bitmap.
            if (Size == System.Drawing.Size.Empty)
                Size = this.Size;

            PixelRequest request = DataSet.CreatePixelRequest(Matrix, frame, RequestType.Synchronous);
            // The request receives both the image's native size and the output size, together with
            // the same matrix used to create it.
            request.SetDrawParameters(this.Size, Size, Matrix);
            ViewerMode captureMode = CaptureMode();


            // Gdi leaves the switch and runs the GDI drawing below. DirectX returns early, but
            // falls through to GDI if the DirectX renderer is not initialized. Any other mode
            // returns null instead of a bitmap.
            switch (captureMode)
            {
                case ViewerMode.Gdi:
                    break;

                case ViewerMode.DirectX:
                    {
                        if (!DirectXRenderer.IsInitialized())
                            break;
                        AttributeBuffer state;
                        using (AttributeBuffer tiles = DicomPixelRenderer.LoadDicomTiles(new ImageFrame(this, frame, null), false))
                        {
                            // The tile state is copied so it stays usable after the loaded buffer
                            // is disposed at the end of the using block.
                            state = tiles.Copy();
                        }
                        // A registry word above zero selects the WIC encode path. With the default
                        // of 0, the texture-mapping copy is used.
                        if (DicomGlobal.GetRegWord("UseWicForBitmaps", 0) > 0)
                            return EncodeBmp(Size, Matrix, frame, request, Format, state);
                        return CopyToBitmap(Size, Matrix, frame, request, Format, state);
                    }
                default:
                    return null;

            }

            Rectangle rect = new Rectangle(new Point(0, 0), Size);
            // The caller owns the returned bitmap. Only the Graphics is disposed here, in the
            // finally block, even if drawing throws.
            Bitmap output = new Bitmap((int)rect.Width, (int)rect.Height, Format);
            Graphics gr = Graphics.FromImage(output);
            try
            {
                GdiViewerPanel device = new GdiViewerPanel();
                // The same rectangle serves as both source and destination, with scale 1.0 and
                // standard render flags.
                DrawGdi(new ViewportState(new GdiCanvas(gr), Matrix, rect, rect, CaptureBackColour, frame, 0, null, 1.0f, RenderFlags.Standard), device);
            }
            finally
            {
                if (gr != null)
                    gr.Dispose();
            }
            return output;
        }


        /// <summary>Renders graphic annotations and overlays into the image</summary>
        /// <param name="FrameNumbers">Frames to apply to (or none for all frames)</param>
        public void BurnAnnotations(params int[] FrameNumbers)
        {
            // Samples is 1 when IsUncompressed is true and 3 otherwise.
            int samples = IsUncompressed() ? 1 : 3;
            int bitsAllocated = DataSet.BitsAllocated;

            int burnCount;
            // For example, 1 sample with 16 bits allocated gives burnCount 2, while 3 samples or
            // 8-bit data gives 1.
            if (samples == 3)
                burnCount = 1;
            else if (bitsAllocated == 8)
                burnCount = 1;
            else
                burnCount = 2;

            // An empty argument list means every frame, so FrameCount 3 becomes {1, 2, 3}.
            if (!FrameNumbers.Any())
                FrameNumbers = Enumerable.Range(1, this.FrameCount).ToArray();

            for (int burnloop = 0; burnloop < FrameNumbers.Length; burnloop++)
            {

                int frameno = FrameNumbers[burnloop];
                DicomUtilities.SelectFrame(frameno, (DicomDataSet)this);
                // Frame numbers are 1-based, while the RawPixels array is indexed from 0.
                object pixels = RawPixels.GetValue(frameno - 1);
                byte[] pixelData = null;
                // A byte[] is used directly, so rendering writes into that same array. ushort[]
                // and uint[] data are copied into new byte arrays twice or four times their
                // length, in the machine's byte order. Any other type leaves pixelData null.
                if (pixels is byte[])
                {
                    pixelData = (byte[])pixels;
                }
                else if (pixels is ushort[] ints)
                {
                    pixelData = new byte[ints.Length * 2];
                    Buffer.BlockCopy(ints, 0, pixelData, 0, ints.Length * 2);
                }
                else if (pixels is uint[] uints)
                {
                    pixelData = new byte[uints.Length * 4];
                    Buffer.BlockCopy(uints, 0, pixelData, 0, uints.Length * 4);
                }
                Rectangle rect = new Rectangle(new Point(0, 0), Size);
                // Renders with an identity matrix over the full image. Pixels are treated as
                // signed when PixelRepresentation is above zero, and the effective photometric
                // interpretation is checked for MONOCHROME1.
                RenderRegion(bitsAllocated, samples, new System.Drawing.Drawing2D.Matrix(), rect, frameno, pixelData, burnCount, PixelRepresentation > 0, DataSet.EffectivePhotometricInterpretation == "MONOCHROME1");

                PixelFrame pdata = new PixelFrame(pixelData, DataSet);
                // The rendered bytes replace the stored pixels of this frame.
                DataSet.Pixels.SetPixels(
                    pdata,
                    frameno,
                    FrameCount,
                    (DicomDataSet)this,
                    null,
                    true
                );
            }
        }
          /// <summary>Returns recommended capture mode</summary>
        internal virtual ViewerMode CaptureMode()
        {
            // A "CaptureMode" entry in the dataset overrides takes precedence over the global
            // bitmap mode.
            if (DataSet.Overrides.ContainsKey("CaptureMode"))
            {
                return (ViewerMode)DataSet.Overrides["CaptureMode"];
            }
            else
            {
                return DicomGlobal.usedBitmapMode;
            }
        }
        Bitmap EncodeBmp(Size Size, System.Drawing.Drawing2D.Matrix Matrix, int frame, PixelRequest request, PixelFormat Format, AttributeBuffer state)
        {

            // The BMP is encoded into memory and then reloaded as a GDI bitmap, so the pixels pass
            // through a full encode and decode.
            MemoryStream ms = new MemoryStream();
            var encoder = new WIC.BitmapEncoder(DirectXRenderer.GetInstance().ImagingFactory, WIC.ContainerFormatGuids.Bmp);
            var stream = new WIC.WICStream(DirectXRenderer.GetInstance().ImagingFactory, ms);
            encoder.Initialize(stream);
            using (var frameEncode = new WIC.BitmapFrameEncode(encoder))
            {
                frameEncode.Initialize();
                frameEncode.SetSize(Size.Width, Size.Height);
                // WIC frames are encoded as 32bpp premultiplied RGBA.
                var format = WIC.PixelFormat.Format32bppPRGBA;
                frameEncode.SetPixelFormat(ref format);
                using (var tx = RenderToWicBitmap(Size, Matrix, frame, request, state))
                {
                    frameEncode.WriteSource(tx); // this writes the image into the bitmap
                }
                // The frame must be committed before the encoder, so the BMP stream is complete
                // before the position is rewound and the stream is loaded.
                frameEncode.Commit();
                encoder.Commit();
            }
            ms.Position = 0;
            return DicomUtilities.LoadBitmap(ms);

        }
        /// <summary>Create a 2d Image that can be processed/drawn</summary>
        /// <param name="size">size of image to create</param>
        /// <param name="transform">transform to be applied</param>
        /// <param name="frame">frame to create image from</param>
        internal Texture2DWrapper RenderFrame(Size size, System.Drawing.Drawing2D.Matrix transform, int frame, PixelRequest request, DicomPixelRenderer renderer, AttributeBuffer options)
        {
            if (DataSet.Pixels == null)
                throw new DicomException(520);
            // The bounds start at the origin and serve as both source and destination rectangles.
            Rectangle bounds = new Rectangle(Point.Empty, size);

            using (BltSession session = new BltSession(renderer))
            {
                ViewportState graphicsContext = new ViewportState(session, transform, bounds, bounds, CaptureBackColour, frame, 0, null, 1.0f, RenderFlags.Standard);
                graphicsContext.Options = options;
                using (var captureTarget = RenderToSurface(renderer, new ImageFrame(this, frame, request), graphicsContext))
                {
                    // The staging copy is disposed when the using block ends, so a clone is
                    // returned. The caller owns and must dispose that clone.
                    using (var staging = renderer.CreateStagingCopy(captureTarget, DXGI.Format.Unknown))
                        return staging.Clone();
                }
            }
        }

        internal Texture2DWrapper RenderTransformed(Size size, System.Drawing.Drawing2D.Matrix transform, int frame, PixelRequest request, DicomPixelRenderer renderer, SharpDX.Matrix? overlayTransform, Point offset)
        {
            if (DataSet.Pixels == null)
                throw new DicomException(520);
            Rectangle bounds = new Rectangle(Point.Empty, size);

            using (BltSession session = new BltSession(renderer))
            {
                // Uses a black background and Region flags, then pans by the given offset. The
                // target is a single-channel 32-bit float format rather than the default.
                ViewportState graphicsContext = new ViewportState(session, transform, bounds, bounds, Color.Black, frame, 0, null, 1.0f, RenderFlags.Region);
                graphicsContext.Pan(offset.X, offset.Y);
                graphicsContext.PixelFormat = DXGI.Format.R32_Float;
                graphicsContext.IsLocked = false;
                graphicsContext.OverlayTransform = overlayTransform;
                using (var captureTarget = RenderToSurface(renderer, new ImageFrame(this, frame, request), graphicsContext))
                {
                    // Unlike RenderFrame, the staging copy itself is returned without cloning. The
                    // caller disposes it.
                    return renderer.CreateStagingCopy(captureTarget, DXGI.Format.R32_Float);
                }
            }
        }


        Bitmap CopyToBitmap(Size Size, System.Drawing.Drawing2D.Matrix Matrix, int frame, PixelRequest request, PixelFormat Format, AttributeBuffer state)
        {
            Bitmap bitmap = new Bitmap(Size.Width, Size.Height, Format);
            // The whole bitmap is locked write-only and is unlocked only after the renderer and
            // texture are disposed.
            var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            using (DicomPixelRenderer renderer = new DicomPixelRenderer())
            using (var tx = RenderFrame(Size, Matrix, frame, request, renderer, state))
            {
                SharpDX.DataBox dataSource;
                using (DeviceContextPair context = renderer.GetRenderContext())
                {
                    // The texture is mapped for CPU reading. Its RowPitch can exceed the bitmap
                    // stride because of GPU row alignment.
                    dataSource = context.Context3D.MapSubresource(Texture2DWrapper.ToTexture(tx), 0, Direct3D11.MapMode.Read, Direct3D11.MapFlags.None);
                }

                // The buffer is sized to the larger of row pitch and stride, so both copies fit.
                // For a 100-pixel 32bpp row with a 512-byte pitch, stride is 400 and the buffer is
                // 512. Each row reads RowPitch bytes and writes the first Stride bytes.
                byte[] targetData = new byte[Math.Max(dataSource.RowPitch, data.Stride)];
                // Copy pixels from Texture to GDI bitmap
                for (int y = 0; y < bitmap.Height; y++)
                {
                    Marshal.Copy(DicomUtilities.OffsetPointer(dataSource.DataPointer, y * dataSource.RowPitch), targetData, 0, dataSource.RowPitch);
                    IntPtr targetStart = DicomUtilities.OffsetPointer(data.Scan0, y * data.Stride);
                    Marshal.Copy(
                        targetData,
                        0,
                        targetStart,
                        data.Stride);

                }

                using (DeviceContextPair context = renderer.GetRenderContext())
                {
                    // The texture is unmapped only after every row has been copied out of the
                    // mapped pointer.
                    context.Context3D.UnmapSubresource(Texture2DWrapper.ToTexture(tx), 0);
                }
            }
            bitmap.UnlockBits(data);
            return bitmap;
        }
    }

}
