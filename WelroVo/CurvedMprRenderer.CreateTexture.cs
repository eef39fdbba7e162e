/*
 * Builds Direct3D 11 textures for one frame of an image. If the data set holds a clear cached
 * RenderItemList for the frame, a clone of it is returned. Otherwise the frame's pixels are
 * fetched and their minimum and maximum are stored on the data set. When an external shader is
 * set, the pixels are first cropped to the visible viewport. They are then cut into tiles and each
 * tile is uploaded as a texture with its source rectangle. The frame source is disposed in the
 * finally block whether the method returns or throws.
 */
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

using System;
using System.Linq;
using System.Threading.Tasks;

using SdxGi = SharpDX.DXGI;
using System.Drawing;
using SharpDX.Direct3D11;

internal partial class CurvedMprRenderer : SharpDX.DisposeCollector, IViewerSurface, IDisposable
{
    internal static RenderItemList CreateTexture(ImageFrame request, bool cache, ViewState viewState)
    {
        ArrayCopyContext context = new ArrayCopyContext();
        DicomImage image = request.Image;
        DicomDataSet dataSet = image.DataSet;
        PixelRequest pixelRequest = request.Request;
        int frame = request.FrameIndex;

        // Frame numbers are 1-based, so frame N is read from DataBlocks[N - 1]. A cached list is
        // reused only when IsClear is set, and the caller gets a clone rather than the stored
        // list.
        if (image.DataSet.DataBlocks != null && image.DataSet.DataBlocks[frame - 1] != null)
        {
            RenderItemList cached = image.DataSet.DataBlocks[frame - 1];
            if (cached.IsClear)
                return cached.Clone();
        }

        context.Source = dataSet.Pixels.CreateFrame(frame, dataSet, pixelRequest, !image.IsTextureCached());

        try
        {
            PixelData2 pixels = context.Source;
            // For element types other than byte, ushort or uint, both limits stay 0. An empty
            // array would make LINQ's Max throw InvalidOperationException.
            long maxValue = 0;
            long minValue = 0;
            Array values = pixels.Pixels;

            byte[] byteValues = values as byte[];
            if (byteValues != null)
            {
                maxValue = byteValues.AsParallel().Max();
                minValue = byteValues.AsParallel().Min();
            }
            else
            {
                ushort[] ushortValues = values as ushort[];
                if (ushortValues != null)
                {
                    maxValue = ushortValues.AsParallel().Max();
                    minValue = ushortValues.AsParallel().Min();
                }
                else
                {
                    uint[] uintValues = values as uint[];
                    if (uintValues != null)
                    {
                        maxValue = uintValues.AsParallel().Max();
                        minValue = uintValues.AsParallel().Min();
                    }
                }
            }

            dataSet.GetRescaleSlopeAndIntercept(out _, out _, false, frame);
            dataSet.MaxAdjustedPixelValue = maxValue;
            dataSet.MinAdjustedPixelValue = minValue;

            // Cropping happens only when an external shader and a view state are both present and
            // the frame is wider or taller than the view bounds.
            if (image.externalShader != null && viewState != null
                && (context.Source.Dimensions.Width > viewState.GetBounds().Size.Width
                    || context.Source.Dimensions.Height > viewState.GetBounds().Size.Height))
            {
                // The crop is the overlap of frame and view. For example, a 4000x3000 frame in a
                // 1920x1080 view gives Stride 1920 and croppedHeight 1080.
                context.Stride = Math.Min(context.Source.Dimensions.Width, viewState.GetBounds().Size.Width);
                int croppedHeight = Math.Min(context.Source.Dimensions.Height, viewState.GetBounds().Size.Height);
                // Scroll is in zoomed units, so it is divided by Zoom and clamped at 0. For
                // example, Scroll.X 500 at Zoom 2 gives OffsetX 250.
                context.OffsetX = Math.Max(0, (int)(image.Scroll.X / image.Zoom));
                context.OffsetY = Math.Max(0, (int)(image.Scroll.Y / image.Zoom));
                // RowCount multiplies the buffer length: 1 for monochrome data and 3 for any other
                // photometric interpretation.
                context.RowCount = 1;
                if (!image.PhotometricInterpretation.StartsWith("MONO"))
                    context.RowCount = 3;

                Array source = context.Source.Pixels;
                dynamic cropped;
                // The buffer is typed dynamic so one copy path serves all three element types, and
                // it keeps the element type of the source.
                if (source is byte[])
                    cropped = new byte[context.Stride * croppedHeight * context.RowCount];
                else if (source is ushort[])
                    cropped = new ushort[context.Stride * croppedHeight * context.RowCount];
                else if (source is uint[])
                    cropped = new uint[context.Stride * croppedHeight * context.RowCount];
                else
                    throw new DicomException(999, "Unexpected Pixel type");

                context.Buffer = cropped;
                // Each cropped row index from 0 to croppedHeight - 1 is handed to context.CopyRow
                // in parallel, and the rows fill context.Buffer.
                Parallel.For(0, croppedHeight, context.CopyRow);

                dynamic pooled;
                if (context.Buffer is byte[])
                    pooled = new PooledArray<byte>((byte[])context.Buffer);
                else if (context.Buffer is ushort[])
                    pooled = new PooledArray<ushort>((ushort[])context.Buffer);
                else if (context.Buffer is uint[])
                    pooled = new PooledArray<uint>((uint[])context.Buffer);
                else
                    throw new DicomException(999, "Unexpected Pixel type");

                // The cropped copy replaces pixels for the rest of the method. Caching is turned
                // off because the result depends on the current scroll, zoom and view size.
                PixelData2 croppedPixels = new PixelData2(pooled, dataSet);
                croppedPixels.Dimensions = new Size(context.Stride, croppedHeight);
                pixels = croppedPixels;
                cache = false;
            }

            Size size = pixels.Dimensions;
            int bitsAllocated = dataSet.BitsAllocated;
            int pixelRepresentation = dataSet.PixelRepresentation;
            int planes = dataSet.Planes;
            int width = size.Width;
            int height = size.Height;
            // CroppedPixelSize is set even when no crop took place; it then equals the full frame
            // size.
            image.CroppedPixelSize = size;
            // With PlanarConfig 1, each plane is stored separately and its rows are stacked
            // vertically in the texture. Otherwise the samples are interleaved across each row.
            // For example, 3 planes with PlanarConfig 0 give samplesPerColumn 3.
            int planeRows = dataSet.PlanarConfig == 1 ? 3 : 1;
            int samplesPerColumn = planes / planeRows;
            // When samples are interleaved or planes are stacked, the tile side is cut to 2048 in
            // that direction. Example: a width of 10000 with 1 sample gives tileWidth 8192 and
            // tilesX 2, and the second tile has 1808 columns.
            int tileWidth = 8192 / (samplesPerColumn == 1 ? 1 : 4);
            int tileHeight = 8192 / (planeRows == 1 ? 1 : 4);
            int tilesX = (width + tileWidth - 1) / tileWidth;
            int tilesY = (height + tileHeight - 1) / tileHeight;
            RenderItemList items = new RenderItemList();

            for (int tileY = 0; tileY < tilesY; tileY++)
            {
                int rows = Math.Min(tileHeight, height - tileY * tileHeight);
                for (int tileX = 0; tileX < tilesX; tileX++)
                {
                    int columns = Math.Min(tileWidth, width - tileX * tileWidth);

                    SdxGi.Format format;
                    // Pixel representation follows DICOM: 0 means unsigned and 1 means signed. The
                    // format is single-channel, so interleaved samples widen the texture instead
                    // of adding channels.
                    if (bitsAllocated <= 8 && pixelRepresentation == 0)
                        format = SdxGi.Format.R8_UInt;
                    else if (bitsAllocated <= 8 && pixelRepresentation == 1)
                        format = SdxGi.Format.R8_SInt;
                    else if (bitsAllocated == 16 && pixelRepresentation == 0)
                        format = SdxGi.Format.R16_UInt;
                    else if (bitsAllocated == 16 && pixelRepresentation == 1)
                        format = SdxGi.Format.R16_SInt;
                    else if (bitsAllocated == 32 && pixelRepresentation == 0)
                        format = SdxGi.Format.R32_UInt;
                    else if (bitsAllocated == 32 && pixelRepresentation == 1)
                        format = SdxGi.Format.R32_SInt;
                    else
                        throw new DicomException(999, string.Format("Unsupported format BitsAllocated={0}, PixelRepresentation={1}", bitsAllocated, pixelRepresentation));

                    // Pitch is the number of bytes in one full source row, and offset is the byte
                    // where the tile starts. Example: width 10000 with 2 bytes per sample gives
                    // pitch 20000, and tile (1,0) starts at 16384.
                    int pitch = width * dataSet.Bytes * samplesPerColumn;
                    int offset = pitch * tileY * tileHeight + tileWidth * dataSet.Bytes * samplesPerColumn * tileX;
                    Array data = pixels.Pixels;

                    // With planar data in several tiles, the three planes of a tile are not
                    // contiguous in the source. The loop gathers them byte by byte into one buffer
                    // that holds the planes one after another.
                    if (tilesX * tilesY > 1 && dataSet.PlanarConfig == 1)
                    {
                        int index = 0;
                        byte[] sourceBytes = data as byte[];
                        byte[] planarBytes = new byte[rows * columns * 3];
                        for (int plane = 0; plane < 3; plane++)
                        {
                            // Planes lie width*height bytes apart, and each one is read at the
                            // same tile offset within its plane.
                            int planeOffset = offset + plane * width * height;
                            for (int row = 0; row < rows; row++)
                            {
                                for (int column = 0; column < columns; column++)
                                    planarBytes[index++] = sourceBytes[planeOffset + row * pitch + column];
                            }
                        }
                        // The gathered buffer starts at byte 0 and holds one byte per column,
                        // which gives its row pitch.
                        data = planarBytes;
                        pitch = columns;
                        offset = 0;
                    }

                    // D3D11 requires both the ShaderResource and RenderTarget bind flags when the
                    // GenerateMipMaps option is set.
                    Texture2DDescription description = new Texture2DDescription
                    {
                        Height = rows * planeRows,
                        Width = columns * samplesPerColumn,
                        Format = format,
                        MipLevels = 1,
                        SampleDescription = new SdxGi.SampleDescription(1, 0),
                        Usage = ResourceUsage.Default,
                        BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
                        CpuAccessFlags = CpuAccessFlags.None,
                        OptionFlags = ResourceOptionFlags.GenerateMipMaps,
                        ArraySize = 1
                    };

                    try
                    {
                        // The stream exposes the array starting at offset, and pitch tells
                        // Direct3D how far apart the source rows are. The using blocks dispose the
                        // stream and the wrapper once the item has been added.
                        using (SharpDX.DataStream stream = DicomHelpers.CreateDataStream(data, offset))
                        using (TextureWrapper texture = new TextureWrapper(GraphicsDevice.Instance().D3dDevice, description, new SharpDX.DataRectangle(stream.DataPointer, pitch)))
                        {
                            // The rectangle places the tile in pixel coordinates of the frame, or
                            // of the crop when one was made.
                            items.AddItem(texture, new Rectangle(tileX * tileWidth, tileY * tileHeight, columns, rows));
                        }
                    }
                    catch (SharpDX.SharpDXException ex)
                    {
                        // A SharpDX failure is logged with the device-removed reason, the texture
                        // size and format, and the preferred bitmap mode, then rethrown with its
                        // stack trace kept.
                        string message = Environment.NewLine + new string('*', 90) + Environment.NewLine
                            + "SharpDx exception when creating new Texture: " + ex.Message + "\t" + ex.InnerException?.Message
                            + Environment.NewLine
                            + string.Format("Reason: {0}{1}", GraphicsDevice.Instance().D3dDevice.DeviceRemovedReason, Environment.NewLine)
                            + string.Format("Params: {0} x {1} [{2}]{3}", description.Height, description.Width, description.Format, Environment.NewLine)
                            + string.Format("Preferred: {0}{1}", DicomGlobal.PreferredBitmapMode, Environment.NewLine)
                            + ex.StackTrace + Environment.NewLine
                            + new string('*', 90) + Environment.NewLine;
                        Logger.LogMessage(null, LogLevel.L_ERROR, message);
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is logged more briefly and rethrown in the same way.
                        string message = "Exception when creating new Texture: " + ex.Message + "\t" + ex.InnerException?.Message
                            + Environment.NewLine + ex.StackTrace;
                        Logger.LogMessage(null, LogLevel.L_ERROR, message);
                        throw;
                    }
                }
            }

            // The list is stored only if caching is still requested and the image's cache mode
            // includes textures.
            if (cache && (image.CacheMode & CacheTypes.Texture) != 0)
                image.DataSet.SetFrame(items, frame);

            // Pixels is the cropped copy when a crop was made and otherwise the same object as
            // context.Source.
            if (pixels != null)
                pixels.Dispose();

            return items;
        }
        finally
        {
            // This runs on every exit after the source was created, including the exceptions
            // rethrown above.
            if (context.Source != null)
                context.Source.Dispose();
        }
    }
}
