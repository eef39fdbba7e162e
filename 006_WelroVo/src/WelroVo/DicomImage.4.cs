/*
 * Renders one frame of the DICOM image to a GDI+ bitmap or a Direct3D texture, with the path
 * picked by the capture mode. Bitmap builds a zoomed pixel request and then either draws through
 * GDI+ or, in DirectX mode with an initialized context, renders texture tiles to a surface. That
 * surface is read back either by copying it row by row (RenderToBitmap) or by encoding it as BMP
 * through WIC (EncodeToBitmap). The surface methods return staging copies that the caller owns and
 * must dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using WelroVo.Enums;
using WelroVo.Internal;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.WIC;
using Bitmap = System.Drawing.Bitmap;
using Color = System.Drawing.Color;
using Matrix = System.Drawing.Drawing2D.Matrix;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using PixelFormatGuids = SharpDX.WIC.PixelFormat;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        #region Internals

        internal virtual ViewerMode CaptureMode()
        {
            // A per-dataset entry under "CaptureMode" takes precedence over the global mode, and
            // it is cast directly, so it must hold a ViewerMode value.
            return DataSet.Overrides.ContainsKey("CaptureMode") ? (ViewerMode)DataSet.Overrides["CaptureMode"] : DicomGlobal.usedBitmapMode;
        }

        #endregion

        /// <summary>
        /// Renders the image with the supplied matrix and the frame in focus.
        /// </summary>
        /// <param name="Size">The desired size of the image.</param>
        /// <param name="Format">The pixel format of the bitmap drawn through GDI+.</param>
        /// <param name="Matrix">Viewer transformation matrix to apply to the base transformation.</param>
        /// <param name="frame">The frame to render.</param>
        /// <returns>A bitmap, or null if the capture mode is not supported.</returns>
        public Bitmap Bitmap(Size Size, PixelFormat Format, Matrix Matrix, int frame)
        {
            // Error 520 is raised whenever the dataset has no pixel data, and the surface methods
            // below apply the same check.
            if (DataSet.Pixels == null) throw new DicomException(520);

            PixelRequest request = DataSet.CreateZoomedPixelRequest(Matrix, frame, RequestType.Synchronous);
            // The request is mapped from the image's own size (this.Size) to the requested output
            // size before either render path runs.
            request.ApplyTransform(this.Size, Size, Matrix);
            ViewerMode mode = CaptureMode();
            // Direct mode, and DirectX mode while the context is not initialized, both fall
            // through to the GDI+ path below. Every other mode returns null.
            if (mode != ViewerMode.Direct)
            {
                if (mode != ViewerMode.DirectX) return null;
                if (DirectXContext.IsInitialized())
                {
                    DrawList drawList;
                    // The tiles are disposed when the using block ends, so a duplicate is kept for
                    // the render calls that follow.
                    using (DrawList tiles = ImageRenderer.BuildTextureTiles(new ImageFrame(this, frame, null), false))
                    {
                        drawList = tiles.Duplicate();
                    }
                    // Any positive registry value selects WIC encoding, and the default of 0
                    // selects direct texture readback.
                    if (DicomGlobal.GetRegWord("UseWicForBitmaps", 0) > 0)
                    {
                        return EncodeToBitmap(Size, Matrix, frame, request, drawList);
                    }
                    return RenderToBitmap(Size, Matrix, frame, request, drawList);
                }
            }
            // The rectangle sits at the origin and is used as both viewport rectangles, so the
            // whole bitmap is the drawing area.
            Rectangle dr = new Rectangle(new Point(0, 0), Size);
            Bitmap r = new Bitmap(dr.Width, dr.Height, Format);
            using (Graphics gr = Graphics.FromImage(r))
            {
                // The frame is drawn on a black background with every view flag set, at a scale of
                // 1.
                DrawGdi(new PageViewport(new GdiRenderer(gr), Matrix, dr, dr, Color.Black, frame, 0, null, 1f, ViewFlags.All), new ImageRenderer2());
            }
            return r;
        }

        /// <summary>
        /// The frame is rendered into a WIC bitmap, encoded as BMP into an in-memory stream, and
        /// then loaded back as a GDI+ bitmap.
        /// </summary>
        private Bitmap EncodeToBitmap(Size size, Matrix bitmapTransform, int frameIndex, PixelRequest requestParameters, DrawList drawList)
        {
            MemoryStream stream = new MemoryStream();
            using (BitmapEncoder encoder = new BitmapEncoder(DirectXContext.GetInstance().ImagingFactory, ContainerFormatGuids.Bmp))
            using (WICStream stream1 = new WICStream(DirectXContext.GetInstance().ImagingFactory, stream))
            {
            encoder.Initialize(stream1);
            using (BitmapFrameEncode frame = new BitmapFrameEncode(encoder))
            {
                frame.Initialize();
                frame.SetSize(size.Width, size.Height);
                // The format is passed by reference because WIC may replace it with the closest
                // format the encoder supports.
                Guid v = PixelFormatGuids.Format32bppPRGBA;
                frame.SetPixelFormat(ref v);
                using (SharpDX.WIC.Bitmap bitmap = RenderToWicBitmap(size, bitmapTransform, frameIndex, requestParameters, drawList))
                    frame.WriteSource(bitmap);
                // WIC requires the frame to be committed before the encoder itself.
                frame.Commit();
                encoder.Commit();
            }
            // The stream is rewound, since after encoding its position is at the end and loading
            // would find no data.
            stream.Position = 0;
            return ImageUtilities.LoadBitmap(stream);
            }
        }

        /// <summary>
        /// Renders the frame into a texture using the supplied renderer and draw list.
        /// </summary>
        /// <param name="size">The desired size of the image.</param>
        /// <param name="bitmapTransform">Viewer transformation matrix to apply to the base transformation.</param>
        /// <param name="frameIndex">The frame in focus.</param>
        /// <param name="requestParameters">The pixel request to apply.</param>
        /// <param name="renderer">The renderer that owns the device.</param>
        /// <param name="drawList">The prepared draw list.</param>
        /// <returns>A copy of the rendered texture.</returns>
        internal Texture2DResource RenderToSurface(Size size, Matrix bitmapTransform, int frameIndex, PixelRequest requestParameters, ImageRenderer renderer, DrawList drawList)
        {
            if (DataSet.Pixels == null) throw new DicomException(520);

            Rectangle rectangle = new Rectangle(Point.Empty, size);
            using (DeviceScope scope = new DeviceScope(renderer))
            {
                PageViewport parameters = new PageViewport(scope, bitmapTransform, rectangle, rectangle, Color.Black, frameIndex, 0, null, 1f, ViewFlags.All);
                // Handing the draw list to the viewport makes the render use the prepared texture
                // tiles.
                parameters.Context(drawList);
                using (Texture2DResource result = RenderFrame(renderer, new ImageFrame(this, frameIndex, requestParameters), parameters))
                {
                    // The rendered texture and its staging copy are both disposed on return, so
                    // the clone is the only surviving resource, and the caller must dispose it.
                    using (Texture2DResource staging = renderer.CreateStagingCopy(result, SharpDX.DXGI.Format.Unknown))
                        return staging.Clone();
                }
            }
        }

        /// <summary>
        /// Renders the frame into a single-channel 32-bit float surface with the Visible flag only,
        /// visibility switched off and an optional overlay transform. No draw list is supplied, and
        /// the returned staging copy belongs to the caller.
        /// </summary>
        internal Texture2DResource RenderToSurfaceTransformed(Size size, Matrix bitmapTransform, int frameIndex, PixelRequest requestParameters, ImageRenderer renderer, SharpDX.Matrix? overrideMatrix)
        {
            if (DataSet.Pixels == null) throw new DicomException(520);

            Rectangle rectangle = new Rectangle(Point.Empty, size);
            using (DeviceScope scope = new DeviceScope(renderer))
            {
                PageViewport parameters = new PageViewport(scope, bitmapTransform, rectangle, rectangle, Color.Black, frameIndex, 0, null, 1f, ViewFlags.Visible);
                parameters.PixelFormat(SharpDX.DXGI.Format.R32_Float);
                parameters.IsVisible(false);
                parameters.OverlayTransform(overrideMatrix);
                using (Texture2DResource result = RenderFrame(renderer, new ImageFrame(this, frameIndex, requestParameters), parameters))
                {
                    return renderer.CreateStagingCopy(result, SharpDX.DXGI.Format.R32_Float);
                }
            }
        }

        /// <summary>
        /// Renders the image with the supplied matrix and the frame in focus, reading the rendered texture back into a GDI+ bitmap.
        /// </summary>
        /// <param name="outputSize">The desired size of the image.</param>
        /// <param name="bitmapTransform">Viewer transformation matrix to apply to the base transformation.</param>
        /// <returns>A 32 bit ARGB bitmap.</returns>
        private Bitmap RenderToBitmap(Size outputSize, Matrix bitmapTransform, int frameIndex, PixelRequest requestParameters, DrawList drawList)
        {
            // The bitmap stays locked for writing during the whole render and readback, and is
            // unlocked only after the renderer has been disposed.
            Bitmap bitmap = new Bitmap(outputSize.Width, outputSize.Height, PixelFormat.Format32bppArgb);
            BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
            ImageLockMode.WriteOnly, bitmap.PixelFormat);
            using (ImageRenderer renderer = new ImageRenderer())
            using (Texture2DResource texture = RenderToSurface(outputSize, bitmapTransform, frameIndex, requestParameters, renderer, drawList))
            {
                // read from texture and write to Bitmap
                DataBox dataBox;
                using (RenderContext context = renderer.Owner())
                {
                    // The texture is mapped for reading, which works because RenderToSurface
                    // returns a staging copy that the CPU can read.
                    dataBox = context.d3dContext.MapSubresource(Texture2DResource.ToTexture2D(texture), 0, MapMode.Read, MapFlags.None);
                }
                // Texture row pitch and bitmap stride can differ because of alignment. For
                // example, a 100-pixel-wide image has a stride of 400 bytes but might have a row
                // pitch of 512. The buffer is then 512 bytes: 512 bytes are read per row and the
                // first 400 are written.
                byte[] reusableRowBuffer = new byte[Math.Max(dataBox.RowPitch, bitmapData.Stride)];
                for (int y = 0; y < bitmap.Height; ++y)
                {
                    // read row from Dx
                    Marshal.Copy(IntPtr.Add(dataBox.DataPointer, y * dataBox.RowPitch), reusableRowBuffer, 0, dataBox.RowPitch);
                    // write row to Bitmap
                    var dest = IntPtr.Add(bitmapData.Scan0, y * bitmapData.Stride);
                    Marshal.Copy(reusableRowBuffer, 0, dest, bitmapData.Stride);
                }
                using (RenderContext context = renderer.Owner())
                {
                    // The mapped pointer is valid only until this unmap, so every row must be
                    // copied before it.
                    context.d3dContext.UnmapSubresource(Texture2DResource.ToTexture2D(texture), 0);
                }
            }
            bitmap.UnlockBits(bitmapData);
            return bitmap;
        }

        /// <summary>
        /// The texture is mapped, a WIC bitmap is built over the mapped rows using their row pitch,
        /// and the texture is unmapped before the WIC bitmap is returned to the caller, who
        /// disposes it.
        /// </summary>
        internal SharpDX.WIC.Bitmap RenderToWicBitmap(Size outputSize, Matrix bitmapTransform, int frameIndex, PixelRequest requestParameters, DrawList drawList)
        {
            SharpDX.WIC.Bitmap wicBitmap = null;
            using (ImageRenderer renderer = new ImageRenderer())
            using (Texture2DResource texture = RenderToSurface(outputSize, bitmapTransform, frameIndex, requestParameters, renderer, drawList))
            using (RenderContext context = renderer.Owner())
            {
                // read from texture and write to Bitmap
                DataBox dataBox = context.d3dContext.MapSubresource(Texture2DResource.ToTexture2D(texture), 0, MapMode.Read, MapFlags.None);
                var dataBoxPointer = new DataRectangle(dataBox.DataPointer, dataBox.RowPitch);
                // The WIC memory constructor copies the pixels, so the bitmap stays valid after
                // the unmap on the next line.
                wicBitmap = new SharpDX.WIC.Bitmap(DirectXContext.GetInstance().ImagingFactory, outputSize.Width, outputSize.Height, PixelFormatGuids.Format32bppPBGRA, dataBoxPointer, 0);
                context.d3dContext.UnmapSubresource(Texture2DResource.ToTexture2D(texture), 0);
            }
            return wicBitmap;
        }

        /// <summary>
        /// Maps a file extension to a WIC container format after lowercasing it and trimming dots
        /// and commas from both ends. For example, ".PNG" becomes "png" and yields the PNG
        /// container, while unknown extensions throw NotSupportedException.
        /// </summary>
        private static Guid GetContainerFormat(string A_0)
        {
            switch (A_0.ToLower().Trim(new[] { '.', ',' }))
            {
                case "bmp":
                    return ContainerFormatGuids.Bmp;
                case "jpeg":
                case "jpg":
                    return ContainerFormatGuids.Jpeg;
                case "gif":
                    return ContainerFormatGuids.Gif;
                case "wmp":
                    return ContainerFormatGuids.Wmp;
                case "ico":
                    return ContainerFormatGuids.Ico;
                case "png":
                    return ContainerFormatGuids.Png;
                case "tiff":
                case "tif":
                    return ContainerFormatGuids.Tiff;
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// The dataset is held under a read lock only while the renderer builds the texture, and
        /// the lock is released before the result is returned.
        /// </summary>
        internal virtual Texture2DResource MainDxRender(ImageRenderer Renderer, ImageFrame iaf, PageViewport DrawParams)
        {
            Texture2DResource renderResult;
            using (ReadLockScope scope = new ReadLockScope(DataSet))
            {
                renderResult = Renderer.CreateRenderedBitmap(iaf, DrawParams);
            }
            return renderResult;
        }

        /// <summary>
        /// Delegates to the frame overload, passing the frame currently in focus.
        /// </summary>
        public Bitmap Bitmap()
        {
            return Bitmap(Frame);
        }
    }
}
