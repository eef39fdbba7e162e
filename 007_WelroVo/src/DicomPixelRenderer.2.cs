/*
 * Turns DICOM frame pixel data into Direct3D textures and renders a frame into a texture sized for
 * a viewport. LoadDicomTiles reuses a cached tile set for the frame or reads the pixels, splits
 * them into textures no larger than 8192 texels per side, and can store the result back in the
 * data set. ConvertSurface renders the frame's presentation, converts its pixel format through a
 * pixel shader when the viewport needs another format, and builds the matrix that maps the surface
 * into viewport-local coordinates. The two Bind methods attach a texture to the pixel shader
 * stage.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

using Matrix = System.Drawing.Drawing2D.Matrix;
using Rectangle = System.Drawing.Rectangle;

internal partial class DicomPixelRenderer
    : DisposeCollector, IRenderTarget
{
    #region Methods

    /// <summary>
    /// Wraps the texture in a view, binds it to the given pixel shader slot, and fills its mip
    /// chain when the texture was created with mip generation enabled.
    /// </summary>
    internal void BindShaderResource(
        Texture2DWrapper texture,
        int slot,
        DeviceContextPair contexts)
    {
        using (var imageResource = new ShaderResourceView(
            this.Device(),
            Texture2DWrapper.ToTexture(texture)))
        {
            contexts.Context3D.PixelShader.SetShaderResource(
                slot,
                imageResource);

            if (texture.Description().OptionFlags.HasFlag(
                ResourceOptionFlags.GenerateMipMaps))
            {
                contexts.Context3D.GenerateMips(imageResource);
            }
        }
    }

    /// <summary>
    /// Works like BindShaderResource for a 3D volume, but always binds it to slot 0.
    /// </summary>
    internal void BindVolumeResource(
        Texture3D image,
        DeviceContextPair contexts)
    {
        using (var shaderResource = new ShaderResourceView(
            this.Device(),
            image))
        {
            contexts.Context3D.PixelShader.SetShaderResource(
                0,
                shaderResource);

            if (image.Description.OptionFlags.HasFlag(
                ResourceOptionFlags.GenerateMipMaps))
            {
                contexts.Context3D.GenerateMips(shaderResource);
            }
        }
    }

    /// <summary>
    /// Renders a frame and converts the result to the pixel format and size of the viewport.
    /// </summary>
    /// <param name="frame">The frame.</param>
    /// <param name="viewport">The viewport state.</param>
    /// <returns>The rendered texture.</returns>
    internal Texture2DWrapper ConvertSurface(
        ImageFrame frame,
        ViewportState viewport)
    {
        // The background is taken from the viewport's back colour and overrides whatever
        // FromDicomImage set.
        var renderParams = RenderParams.FromDicomImage(frame.Image, viewport);
        renderParams.Background = VectorConverter.ToVector4(viewport.BackColor());

        AttributeBuffer surface = this.RenderPresentation(
            frame,
            renderParams,
            viewport.Tool(),
            true,
            viewport,
            true);

        // Only the display and depth formats are handled; any other mismatch leaves the surface in
        // its rendered format.
        if (viewport.PixelFormat() != surface.Description().Format)
        {
            if (viewport.PixelFormat() == DirectXRenderer.DisplayFormat)
            {
                surface = this.ApplyPixelShader(
                    this.Config().psFloatToRGBA,
                    surface,
                    null,
                    renderParams,
                    viewport.PixelFormat(),
                    null,
                    false,
                    1,
                    1,
                    false);
            }
            else if (viewport.PixelFormat() == DirectXRenderer.DepthFormat)
            {
                surface = this.ApplyPixelShader(
                    this.Config().psRGBAToFloat,
                    surface,
                    null,
                    renderParams,
                    viewport.PixelFormat(),
                    null,
                    false,
                    1,
                    1,
                    false);
            }
        }

        // The clone keeps the viewport's own matrix unchanged. Appending the translation shifts
        // the final result so the viewport's top-left corner becomes the origin.
        Matrix transform = viewport.Transform().Clone();
        transform.Translate(
            -viewport.Bounds().Left,
            -viewport.Bounds().Top,
            MatrixOrder.Append);

        Size surfaceSize = surface.Size();
        // When the surface was rendered at a different width from the image, a prepended scale
        // maps surface pixels back to image pixels before the viewport transform runs. For
        // example, a 512-wide image rendered to a 256-wide surface gives a scale of 2.
        if (surfaceSize.Width != frame.Image.Size.Width)
        {
            float scale = (float)frame.Image.Size.Width / surface.Size().Width;
            transform.Scale(scale, scale, MatrixOrder.Prepend);
        }

        // The output is sized to the viewport bounds, not to the image.
        return this.RenderImage(
            surface,
            frame,
            viewport.Bounds().Size,
            renderParams,
            transform,
            viewport.IsActive());
    }

    /// <summary>
    /// Loads the pixel data of a frame into tiled textures.
    /// </summary>
    /// <param name="frame">The frame.</param>
    /// <param name="cacheTexture">if set to <c>true</c> the textures may be cached in the data set.</param>
    /// <returns>The texture tiles.</returns>
    internal static AttributeBuffer LoadDicomTiles(
        ImageFrame frame,
        bool cacheTexture)
    {
        DicomImage dicomImage = frame.Image;
        DicomDataSet format = dicomImage.DataSet;
        PixelRequest pixelRequest = frame.Request;
        int frameIndex = frame.FrameIndex;

        // Frame indices are 1-based, so slot frameIndex - 1 holds the cached tiles. A valid entry
        // is returned with an added reference instead of reading the pixels again.
        if (dicomImage.DataSet.Frames != null && dicomImage.DataSet.Frames[frameIndex - 1] != null)
        {
            AttributeBuffer cached = dicomImage.DataSet.Frames[frameIndex - 1];
            if (cached.IsValid())
            {
                return cached.AddReference();
            }
        }

        // The final argument asks for the frame only when the image has no texture cache.
        using (PixelFrame pixelData = format.Pixels.ReadFrame(
            frameIndex,
            format,
            pixelRequest,
            !dicomImage.HasTextureCache()))
        {
            Size size = pixelData.Size;
            int bitsAllocated = format.BitsAllocated;
            int pixelRepresentation = format.PixelRepresentation;

            int planes = format.Planes;
            int width = size.Width;
            int height = size.Height;
            // w is 3 for planar colour data, whose planes are stacked vertically in one texture.
            // d1 is the number of samples interleaved per pixel, which are laid side by side
            // horizontally. Grey data gives w = d1 = 1.
            int w = format.PlanarConfig == 1 ? 3 : 1;
            int d1 = planes / w;

            // The dimension that gets multiplied by 3 is capped at 2048 so that tripling it stays
            // within 8192. For example, interleaved RGB gives 2048 × 8192 tiles, planar RGB gives
            // 8192 × 2048, and grey gives 8192 × 8192.
            int maxTextureWidth = 8192 / (d1 == 1 ? 1 : 4);
            int maxTextureHeight = 8192 / (w == 1 ? 1 : 4);

            // Ceiling division gives the number of tiles. A grey image 10000 wide gives two
            // columns: 8192 and 1808 pixels wide.
            int wCount = (width + maxTextureWidth - 1) / maxTextureWidth;
            int hCount = (height + maxTextureHeight - 1) / maxTextureHeight;
            var tiles = new AttributeBuffer();

            for (int h = 0; h < hCount; h++)
            {
                int sHeight = Math.Min(maxTextureHeight, height - (h * maxTextureHeight));
                for (int pWidth = 0; pWidth < wCount; pWidth++)
                {
                    int sWidth = Math.Min(maxTextureWidth, width - (pWidth * maxTextureWidth));

                    Format textureFormat;

                    // Pixel representation 0 selects unsigned integer formats and 1 selects signed
                    // ones. Any other combination of bits and representation throws.
                    if (bitsAllocated <= 8 && pixelRepresentation == 0)
                    {
                        textureFormat = Format.R8_UInt;
                    }
                    else if (bitsAllocated <= 8 && pixelRepresentation == 1)
                    {
                        textureFormat = Format.R8_SInt;
                    }
                    else if (bitsAllocated == 16 && pixelRepresentation == 0)
                    {
                        textureFormat = Format.R16_UInt;
                    }
                    else if (bitsAllocated == 16 && pixelRepresentation == 1)
                    {
                        textureFormat = Format.R16_SInt;
                    }
                    else if (bitsAllocated == 32 && pixelRepresentation == 0)
                    {
                        textureFormat = Format.R32_UInt;
                    }
                    else if (bitsAllocated == 32 && pixelRepresentation == 1)
                    {
                        textureFormat = Format.R32_SInt;
                    }
                    else
                    {
                        throw new Exception("Unsupported format");
                    }

                    // stride is the byte length of one full image row. region is the byte offset
                    // of this tile's top-left sample: the rows of the tiles above plus the columns
                    // of the tiles to the left.
                    int stride = width * format.Bytes * d1;
                    int region = (stride * h * maxTextureHeight) + (maxTextureWidth * format.Bytes * d1 * pWidth);
                    Array value = pixelData.GetArray();

                    // Planar data that is split into tiles must be regathered, because each
                    // plane's tile rows lie apart in the source. A single planar tile already has
                    // its planes stacked and needs no copy.
                    if (wCount * hCount > 1 && format.PlanarConfig == 1)
                    {
                        int ptr = 0;
                        var bytes = value as byte[];
                        var convertedPixels = new byte[sHeight * sWidth * 3];
                        for (int plane = 0; plane < 3; plane++)
                        {
                            // Each plane starts width*height bytes after the previous one. The
                            // copy writes sHeight rows of sWidth for each plane in turn, which
                            // matches the texture height of sHeight*3.
                            int rgbOffset = region + (plane * width * height);
                            for (int y = 0; y < sHeight; y++)
                            {
                                for (int x = 0; x < sWidth; x++)
                                {
                                    convertedPixels[ptr++] = bytes[rgbOffset + (y * stride) + x];
                                }
                            }
                        }

                        // The gathered buffer is tightly packed, so its row pitch is sWidth and
                        // reading starts at its beginning.
                        value = convertedPixels;
                        stride = sWidth;
                        region = 0;
                    }

                    // The data rectangle's pitch is stride. Rows are therefore read from the full
                    // image in place, starting at the region offset, except after a planar
                    // regather.
                    using (DataStream pixelValues = DicomUtilities.CreateDataStream(value, region))
                    using (
                        var resource = new Texture2DWrapper(
                            DirectXRenderer.GetInstance().D3DDevice,
                            new Texture2DDescription
                            {
                                Height = sHeight * w,
                                Width = sWidth * d1,
                                Format = textureFormat,
                                MipLevels = 1,
                                SampleDescription = new SampleDescription(1, 0),
                                Usage = ResourceUsage.Default,
                                BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
                                CpuAccessFlags = CpuAccessFlags.None,
                                OptionFlags = ResourceOptionFlags.GenerateMipMaps,
                                ArraySize = 1
                            },
                            new DataRectangle(
                                pixelValues.DataPointer,
                                stride)))
                    {
                        // The tile rectangle is in image pixel coordinates, not texel coordinates,
                        // so interleaved or stacked samples do not widen it.
                        tiles.AddTile(
                            resource,
                            new Rectangle(
                                pWidth * maxTextureWidth,
                                h * maxTextureHeight,
                                sWidth,
                                sHeight));
                    }
                }
            }

            // The tiles are stored in the data set only when the caller allows it and the image's
            // cache mode includes textures.
            if (cacheTexture && dicomImage.CacheMode.HasFlag(CacheTypes.Texture))
            {
                dicomImage.DataSet.SetFrame(tiles, frameIndex);
            }

            return tiles;
        }
    }

    #endregion Methods
}
