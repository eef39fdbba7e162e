/*
 * Turns one image frame into a DrawList of GPU textures, each covering one rectangle of the frame.
 * A cached DrawList in the data set's Frames is reused when all its items are unflagged. Otherwise
 * the frame's pixels are fetched, split into a grid of tiles, and each tile is uploaded as a
 * texture and added with its rectangle. The new list can be stored back into the data set, and the
 * pixel buffer is disposed on every exit.
 */
using System;
using System.Drawing;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;
using DXG = SharpDX.DXGI.Format;
using Rectangle = System.Drawing.Rectangle;

#pragma warning disable CS1591
internal partial class ImageRenderer : Component, IViewerRenderer, IDisposable
{
    #region Bitmap

    internal static DrawList BuildTextureTiles(ImageFrame info, bool cacheTexture)
    {
        DrawList bitmap = null;
        var image = info.image;
        var dataset = image.DataSet;
        var request = info.request;
        var frame = info.frame;
        if (dataset.Frames != null)
        {
            // Frame numbers are 1-based here, so frame 1 reads slot 0.
            bitmap = dataset.Frames[frame - 1];
            if (bitmap != null)
            {
                if (bitmap.AreAllUnflagged())
                {
                    // The caller gets the result of Duplicate, not the stored list itself.
                    return bitmap.Duplicate();
                }
            }
        }
        var pixels = dataset.Pixels.GetPixels(frame, dataset, request, !image.UsesTextureCache());
        try
        {
            var size = pixels.DisplaySize;
            var bp = dataset.BitsAllocated;
            var sign = dataset.PixelRepresentation;
            var planes = dataset.Planes;
            var width = size.Width;
            var height = size.Height;
            // PlanarConfig 1 stacks three colour planes vertically in each texture; otherwise
            // samples are interleaved across the width. With 3 interleaved planes, depth is 1 and
            // count is 3, so chunk is 2048 and hades is 8192. With planar data, depth is 3 and
            // count is 1, so chunk is 8192 and hades is 2048.
            var depth = dataset.PlanarConfig == 1 ? 3 : 1;
            var count = planes / depth;
            var chunk = 8192 / (count == 1 ? 1 : 4);
            var hades = 8192 / (depth == 1 ? 1 : 4);
            // This is ceiling division. A width of 10000 with chunk 8192 gives 2 columns, and the
            // last column is 1808 pixels wide.
            var wide = (width + chunk - 1) / chunk;
            var tall = (height + hades - 1) / hades;
            bitmap = new DrawList();
            for (int j = 0; j < tall; j++)
            {
                var pheight = Math.Min(hades, height - j * hades);
                for (int i = 0; i < wide; i++)
                {
                    var pwidth = Math.Min(chunk, width - i * chunk);
                    DXG format;
                    // Only 8-bit or 16-bit samples are handled, so a 12-bit data set throws here.
                    if (bp <= 8 && sign == 0) format = DXG.R8_UInt;
                    else if (bp <= 8 && sign == 1) format = DXG.R8_SInt;
                    else if (bp == 16 && sign == 0) format = DXG.R16_UInt;
                    else if (bp == 16 && sign == 1) format = DXG.R16_SInt;
                    else throw new Exception("Unsupported format");
                    // bytes is the row pitch of the whole frame. total is the byte offset of the
                    // tile's top-left corner, for example 8192 for the tile at j=0, i=1 with
                    // 1-byte mono samples.
                    var bytes = width * dataset.Bytes * count;
                    var total = bytes * j * hades + chunk * dataset.Bytes * count * i;
                    Array input = pixels.RawArray();
                    if (wide * tall > 1)
                    {
                        // Planar data stores each plane of width*height values one after another.
                        // The tile's block is therefore copied from each plane into a packed
                        // buffer, and the pitch becomes pwidth.
                        if (dataset.PlanarConfig == 1)
                        {
                            var index = 0;
                            var src = input as byte[];
                            var mem = new byte[pheight * pwidth * 3];

                            for (int plane = 0; plane < 3; plane++)
                            {
                                var planestart = total + plane * width * height;
                                for (int row = 0; row < pheight; row++)
                                {
                                    for (int col = 0; col < pwidth; col++)
                                        mem[index++] = src[planestart + row * bytes + col];
                                }
                            }
                            input = mem;
                            bytes = pwidth;
                            total = 0;
                        }
                    }
                    // For a single tile, or for interleaved tiles, the stream reads straight from
                    // the raw array at offset total.
                    using (var data = ImageUtilities.CreateDataStream(input, total))
                    {
                        var handle = new Texture2DDescription
                        {
                            Height = pheight * depth,
                            Width = pwidth * count,
                            Format = format,
                            MipLevels = 1,
                            SampleDescription = new SampleDescription(1, 0),
                            Usage = ResourceUsage.Default,
                            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
                            CpuAccessFlags = CpuAccessFlags.None,
                            OptionFlags = ResourceOptionFlags.GenerateMipMaps,
                            ArraySize = 1,
                        };
                        using (var texture = new Texture2DResource(DirectXContext.GetInstance().D3DDevice, handle, new DataRectangle(data.DataPointer, bytes)))
                        {
                            bitmap.AddItem(texture, new Rectangle(i * chunk, j * hades, pwidth, pheight));
                        }
                    }
                }
            }
            // The frame is stored only when the caller requests it and the image's cache mode
            // includes Texture.
            if (cacheTexture && EnumHelper.HasFlag(image.CacheMode, CacheTypes.Texture))
                image.DataSet.StoreFrame(bitmap, frame);
            return bitmap;
        }
        finally
        {
            pixels?.Dispose();
        }
    }
    #endregion
}
#pragma warning restore CS1591
