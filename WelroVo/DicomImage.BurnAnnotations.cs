/*
 * Renders frames of a DICOM image in three ways: burning annotations into the stored pixel data,
 * producing GPU textures, and producing GDI+ bitmaps. BurnAnnotations walks the requested frames
 * and turns each RawPixels frame into a byte buffer. RenderToBuffer draws into that buffer, which
 * is written back and recached. The three RenderFrame variants each build a ViewState on a
 * DeviceRenderContext, call RenderPixels and return a copy of the resulting texture.
 * CopyPixelsToBitmap maps the texture from RenderFrame and copies it row by row into a locked
 * Bitmap. EncodeFrameBitmap instead encodes the bitmap from CreateWicBitmap as a BMP in memory and
 * loads that.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using WelroVo.Internal;

namespace WelroVo
{
	/// <summary>
	/// Represents a DICOM image.
	/// </summary>
	public partial class DicomImage : IDisposable
	{
        /// <summary>
        /// Returns the value stored under "CaptureMode" in DataSet.Overrides, unboxed to
        /// ViewerMode, or the global DicomGlobal.UsedBitmapMode when no override exists; a stored
        /// value of an incompatible type makes the unboxing cast throw.
        /// </summary>
        internal virtual WelroVo.Enums.ViewerMode CaptureMode()
        {
            if (DataSet.Overrides.ContainsKey("CaptureMode"))
            {
                return (WelroVo.Enums.ViewerMode)DataSet.Overrides["CaptureMode"];
            }
            else
            {
                return DicomGlobal.UsedBitmapMode;
            }
        }

        #region Burn void BurnAnnotations()

        public void BurnAnnotations(params int[] FrameNumbers)
        {
            int samplesPerPixel = HasUncompressedData() ? 1 : 3;
            int bitsAllocated   = DataSet.BitsAllocated;
            int bytesPerSample;

            // Three-sample data always uses one byte per sample; single-sample data uses one byte
            // only when 8 bits are allocated and two bytes for any other allocation.
            if (samplesPerPixel == 3)
                bytesPerSample = 1;
            else if (bitsAllocated == 8)
                bytesPerSample = 1;
            else
                bytesPerSample = 2;

            // An empty argument list means every frame. Frame numbers are 1-based, so FrameCount 3
            // gives {1, 2, 3}, and RawPixels is indexed with frame - 1.
            if (!FrameNumbers.Any())
                FrameNumbers = Enumerable.Range(1, FrameCount).ToArray();

            int[] frames = FrameNumbers;

            for (int k = 0; k < frames.Length; k++)
            {
                int frame = frames[k];
                // Validated before RawPixels is indexed, so a bad frame number fails here rather
                // than inside the array access.
                DicomHelpers.ValidateFrameIndex(frame, DataSet);

                object pixels     = RawPixels.GetValue(frame - 1);
                byte[] pixelData0 = null;
                byte[] pixelData1 = pixels as byte[];

                // A byte[] frame is used directly, so RenderToBuffer writes straight into the
                // stored array. Wider types are first copied into a new byte buffer.
                if (pixelData1 != null)
                {
                    pixelData0 = pixelData1;
                }
                else if (pixels is ushort[] us)
                {
                    pixelData0 = new byte[us.Length * 2]; // Two-byte integer for each pixel
                    // BlockCopy counts bytes, so a 512x512 ushort frame needs 262144 * 2 = 524288
                    // bytes.
                    Buffer.BlockCopy(us, 0, pixelData0, 0, us.Length * 2);
                }
                else if (pixels is uint[] ui)
                {
                    pixelData0 = new byte[ui.Length * 4]; // Four-byte integer for each pixel
                    Buffer.BlockCopy(ui, 0, pixelData0, 0, ui.Length * 4);
                }

                // The target covers the whole image from the origin and is passed with an identity
                // Matrix, so annotations land at image coordinates.
                var bounds = new Rectangle(new Point(0, 0), Size);
                // The last two flags mark signed pixels when PixelRepresentation is above zero and
                // inverted greyscale when the effective interpretation is MONOCHROME1.
                RenderToBuffer(bitsAllocated, samplesPerPixel, new Matrix(), bounds, frame, pixelData0, bytesPerSample, PixelRepresentation > 0, DataSet.EffectivePhotometricInterpretation == "MONOCHROME1");
                // A copied 16- or 32-bit frame is written back, so the frame held by RawPixels is burned too.
                if (pixelData0 != pixelData1)
                    Buffer.BlockCopy(pixelData0, 0, (Array)pixels, 0, pixelData0.Length);
                // The burned bytes are wrapped and cached for this frame, so later reads see the
                // annotated pixels.
                var p = new PixelData2(pixelData0, DataSet);
                DataSet.Pixels.CacheFrames(p, frame, FrameCount, DataSet, null, true);
            }
        }

        #endregion

        #region Bitmap EncodeFrameBitmap(...)

        /// <summary>
        /// Builds a BMP in a MemoryStream through WIC. One frame of ManagerSize in 32bpp
        /// premultiplied RGBA is written, with its source taken from CreateWicBitmap. The frame is
        /// committed before the encoder, which WIC requires. The stream is rewound at the end so
        /// LoadBitmap reads from its start.
        /// </summary>
        private Bitmap EncodeFrameBitmap(Size ManagerSize, Matrix RenderMatrix, int Frame, PixelRequest PixelRequest, RenderItemList Cache)
        {
            var stream    = new MemoryStream();
            using var encoder   = new SharpDX.WIC.BitmapEncoder(GraphicsDevice.Instance().WicFactory, SharpDX.WIC.ContainerFormatGuids.Bmp);
            using var wicStream = new SharpDX.WIC.WICStream(GraphicsDevice.Instance().WicFactory, stream);
            encoder.Initialize(wicStream);

            using (var frameEncode = new SharpDX.WIC.BitmapFrameEncode(encoder))
            {
                frameEncode.Initialize();
                frameEncode.SetSize(ManagerSize.Width, ManagerSize.Height);
                // SetPixelFormat takes the GUID by reference because the encoder may replace it
                // with the closest format it supports.
                Guid pixelFormat = SharpDX.WIC.PixelFormat.Format32bppPRGBA;
                frameEncode.SetPixelFormat(ref pixelFormat);

                using (SharpDX.WIC.Bitmap wicBitmap = CreateWicBitmap(ManagerSize, RenderMatrix, Frame, PixelRequest, Cache))
                {
                    frameEncode.WriteSource(wicBitmap);
                }

                frameEncode.Commit();
                encoder.Commit();
            }

            stream.Position = 0;
            return DicomHelpers.LoadBitmap(stream);
        }

        #endregion

        #region TextureWrapper RenderFrame(...)

        /// <summary>
        /// Throws DicomException 520 when the data set has no pixels. Source and destination
        /// rectangles both span ManagerSize, drawn over CaptureBackColour with all render options
        /// plus those from Cache. The rendered texture and its staging copy are both disposed by
        /// the using blocks, so the caller receives and owns only the clone.
        /// </summary>
        internal TextureWrapper RenderFrame(Size ManagerSize, Matrix RenderMatrix, int Frame, PixelRequest PixelRequest, CurvedMprRenderer Manager, RenderItemList Cache)
        {
            if (DataSet.Pixels == null)
                throw new DicomException(520);

            Rectangle SourceRectangle = new Rectangle(Point.Empty, ManagerSize);

            using (var context = new DeviceRenderContext(Manager))
            {
                ViewState state = new ViewState(context, RenderMatrix, SourceRectangle, SourceRectangle,
                    CaptureBackColour, Frame, 0, null, 1f, RenderOptions.All, false);
                state.SetRenderOptions(Cache);

                using (TextureWrapper Texture = RenderPixels(Manager, new ImageFrame(this, Frame, PixelRequest), state))
                {
                    using (TextureWrapper staging = Manager.CopyTexture(Texture, SharpDX.DXGI.Format.Unknown))
                        return staging.Clone();
                }
            }
        }

        #endregion

        #region TextureWrapper RenderFrameAtOffset(...)

        /// <summary>
        /// Same path as RenderFrame, but with a black background, RenderOptions.Left, an editable
        /// state and a clip matrix. The view is shifted by +translation and rendered as B8G8R8A8.
        /// The result is a copy in that format, and the rendered texture is disposed.
        /// </summary>
        internal TextureWrapper RenderFrameAtOffset(Size ManagerSize, Matrix RenderMatrix, int Frame, PixelRequest PixelRequest, CurvedMprRenderer Manager, SharpDX.Matrix? Transform, Point translation)
        {
            if (DataSet.Pixels == null)
                throw new DicomException(520);

            Rectangle SourceRectangle   = new Rectangle(Point.Empty, ManagerSize);

            using (var context = new DeviceRenderContext(Manager))
            {
                ViewState rendering = new ViewState(context, RenderMatrix, SourceRectangle, SourceRectangle,
                    Color.Black, Frame, 0, null, 1f, RenderOptions.Left, false);
                rendering.Translate2(translation.X, translation.Y);
                rendering.SetPixelFormat(SharpDX.DXGI.Format.B8G8R8A8_UNorm);
                rendering.SetIsLocked(false);
                rendering.SetClipMatrix(Transform);
                rendering.SetIsEditable(true);

                using (TextureWrapper texture = RenderPixels(Manager, new ImageFrame(this, Frame, PixelRequest), rendering))
                {
                    return Manager.CopyTexture(texture, SharpDX.DXGI.Format.B8G8R8A8_UNorm);
                }
            }
        }

        #endregion

        #region TextureWrapper RenderFrameAtNegativeOffset(...)

        /// <summary>
        /// Mirror of RenderFrameAtOffset with the translation negated, so a translation of (10, -4)
        /// shifts by (-10, 4). It renders a non-editable R32_Float texture and returns a copy in
        /// that single-channel float format.
        /// </summary>
        internal TextureWrapper RenderFrameAtNegativeOffset(Size ManagerSize, Matrix RenderMatrix, int Frame, PixelRequest PixelRequest, CurvedMprRenderer Manager, SharpDX.Matrix? Transform, Point translation)
        {
            if (DataSet.Pixels == null)
                throw new DicomException(520);

            Rectangle SourceRectangle = new Rectangle(Point.Empty, ManagerSize);

            using (var context = new DeviceRenderContext(Manager))
            {
                ViewState rendering = new ViewState(context, RenderMatrix, SourceRectangle, SourceRectangle,
                    Color.Black, Frame, 0, null, 1f, RenderOptions.Left, false);
                rendering.Translate2(-translation.X, -translation.Y);
                rendering.SetPixelFormat(SharpDX.DXGI.Format.R32_Float);
                rendering.SetIsLocked(false);
                rendering.SetClipMatrix(Transform);
                rendering.SetIsEditable(false);

                using (TextureWrapper texture = RenderPixels(Manager, new ImageFrame(this, Frame, PixelRequest), rendering))
                {
                    return Manager.CopyTexture(texture, SharpDX.DXGI.Format.R32_Float);
                }
            }
        }

        #endregion

        #region Bitmap CopyPixelsToBitmap(...)

        /// <summary>
        /// Uses its own CurvedMprRenderer, disposed on return. The size may be adjusted by
        /// FitToFeatureLevel before anything is allocated. The bitmap is always filled as 32bpp
        /// ARGB and is converted only at the end when another format is requested.
        /// </summary>
        private Bitmap CopyPixelsToBitmap(Size ManagerSize, Matrix RenderMatrix, int Frame, PixelRequest PixelRequest, PixelFormat PixelFormat, RenderItemList Cache)
        {
            using (var ManagedBitmap = new CurvedMprRenderer())
            {
                ManagerSize           = DicomHelpers.FitToFeatureLevel(ManagedBitmap, ManagerSize);
                var System_Bitmap     = new Bitmap(ManagerSize.Width, ManagerSize.Height, PixelFormat.Format32bppArgb);
                var System_BitMapData = System_Bitmap.LockBits(new Rectangle(0, 0, System_Bitmap.Width, System_Bitmap.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);

                using (TextureWrapper texture = RenderFrame(ManagerSize, RenderMatrix, Frame, PixelRequest, ManagedBitmap, Cache))
                {
                    SharpDX.DataBox ptr;

                    using (var mapContext = ManagedBitmap.State)
                    {
                        // The rendered texture is mapped for CPU reads; ptr holds its data pointer
                        // and row pitch until the unmap below.
                        ptr = mapContext.d3dContext.MapSubresource(TextureWrapper.ToTexture2D(texture), 0, SharpDX.Direct3D11.MapMode.Read, SharpDX.Direct3D11.MapFlags.None);
                    }

                    // Sized to the larger of texture row pitch and bitmap stride, so both per-row
                    // copies fit; for example, pitch 2048 and stride 2000 give 2048 bytes.
                    var buffer = new byte[Math.Max(ptr.RowPitch, System_BitMapData.Stride)];

                    for (int i = 0; i < System_Bitmap.Height; i++)
                    {
                        // GPU rows can be padded, so each row is addressed by i * RowPitch rather
                        // than by width * 4. RowPitch bytes are read, and Stride bytes are written
                        // to the bitmap row.
                        Marshal.Copy(DicomHelpers.AddOffset(ptr.DataPointer, i * ptr.RowPitch), buffer, 0, ptr.RowPitch);
                        var scan0 = DicomHelpers.AddOffset(System_BitMapData.Scan0, i * System_BitMapData.Stride);
                        Marshal.Copy(buffer, 0, scan0, System_BitMapData.Stride);
                    }

                    using (var unmapContext = ManagedBitmap.State)
                    {
                        // Unmapped after the copy loop and before the texture's using block
                        // disposes it.
                        unmapContext.d3dContext.UnmapSubresource(TextureWrapper.ToTexture2D(texture), 0);
                    }
                }

                // Unlocked before returning or cloning, since a locked Bitmap cannot be used by
                // GDI+.
                System_Bitmap.UnlockBits(System_BitMapData);

                if (PixelFormat == PixelFormat.Format32bppArgb)
                {
                    return System_Bitmap;
                }
                else
                {
                    // Clone with a different PixelFormat converts the ARGB pixels into the
                    // requested format.
                    return System_Bitmap.Clone(new Rectangle(0, 0, ManagerSize.Width, ManagerSize.Height), PixelFormat);
                }
            }
        }

        #endregion
    }
}
