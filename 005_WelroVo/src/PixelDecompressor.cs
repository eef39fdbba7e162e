/*
 * Copies per-component integer samples read from an Archive, at a resolution level chosen from the
 * request's zoom, into a caller's pixel array, or replays a pixel buffer handed in earlier.
 * Decompress is the entry point: with a stored buffer it only copies it; otherwise, for
 * synchronous requests, it may call ResetState and CodecContext.w before CopyJ2kToPixels fills the
 * destination. CopyJ2kToPixels works out extents, level shifts and clamp limits, then dispatches
 * on the destination's element type, bytes per sample and plane count, writing either one plane or
 * interleaved three-sample pixels. BestRequest, SetPixelBuffer and Decompress share the
 * pixelBuffer and CodecContext state, and decodeMode is a single static value shared by every
 * instance.
 */
using System;

internal abstract class PixelDecompressor
{
    /// <summary>
    /// Archive that the decode paths read from; SetPixelBuffer sets it to null, after which only
    /// the pixelBuffer branches of Decompress and BestRequest avoid it.
    /// </summary>
    internal Archive CodecContext;
    /// <summary>
    /// When non-null, Decompress copies this array instead of decoding, and BestRequest asks for
    /// zoom 1.0.
    /// </summary>
    private Array pixelBuffer;
    /// <summary>
    /// Static, so SetDecodeMode changes the value seen by every instance; it starts at 2.
    /// </summary>
    private static int decodeMode = 2;

    internal abstract bool IsAvailable();
    public abstract WelroVo.Enums.DecompressStatus DecompressState(WelroVo.Internal.PixelRequest Request);

    public static int GetDecodeMode()
    {
        return decodeMode;
    }

    public static void SetDecodeMode(int mode)
    {
        decodeMode = mode;
    }

    /// <summary>
    /// Constant 16, independent of the data set or archive.
    /// </summary>
    public int MaximumBits
    {
        get
        {
            return 16;
        }
    }

    public bool NeedsPlanarConfigTransform
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// Returns "RGB" only when SamplesPerPixel is present and converts to 3; a missing tag or any
    /// other count gives an empty string.
    /// </summary>
    public string DecompressedPhotmetricInterpretation(WelroVo.DicomDataSet ds)
    {
        if (ds[WelroVo.Enums.Keyword.SamplesPerPixel].Exists)
        {
            if (System.Convert.ToInt32(ds[WelroVo.Enums.Keyword.SamplesPerPixel].Value) == 3)
            {
                return "RGB";
            }
        }
        return "";
    }

    public void Decompress(WelroVo.DicomCodecs.DecompressionArguments args)
    {
        // A stored buffer short-circuits decoding: its whole length is copied, so the destination
        // must be at least that long.
        if (this.pixelBuffer != null)
        {
            Array.Copy(this.pixelBuffer, args.DestinationArray, this.pixelBuffer.Length);
            return;
        }
        // Only synchronous requests refresh the archive; a JpipDecompressor whose
        // HasMatchingRequest accepts this request skips both ResetState and the w call, reusing
        // what it already holds.
        if (args.PixelRequest.Synchronous == WelroVo.Enums.RequestType.Synchronous)
        {
            if (!(this is JpipDecompressor) || !(this as JpipDecompressor).HasMatchingRequest(args.PixelRequest))
            {
                this.ResetState();
                CodecContext.w(false, args.PixelRequest);
            }
        }
        // Asynchronous requests reach here without any refresh and copy whatever the archive
        // currently holds.
        this.CopyJ2kToPixels(this.CodecContext, args, args.DestinationArray, args.PixelRequest);
    }

    /// <summary>
    /// Clearing CodecContext ties the instance to the given buffer from now on.
    /// </summary>
    public void SetPixelBuffer(Array buffer)
    {
        CodecContext = null;
        this.pixelBuffer = buffer;
    }

    protected virtual void ResetState()
    {
    }

    /// <summary>
    /// With a stored buffer, the request is the unit area at zoom 1.0 with the caller's Sync and
    /// parent's plane count. Otherwise CodecContext.v maps Zoom to a level and the zoom becomes
    /// 1/2^level, e.g. level 2 gives 0.25; that request is always Synchronous and takes its plane
    /// count from CodecContext.e.a.
    /// </summary>
    public virtual WelroVo.Internal.PixelRequest BestRequest(float Zoom, WelroVo.Enums.RequestType Sync, WelroVo.DicomDataSet parent, int Frame)
    {
        if (pixelBuffer != null)
        {
            return new WelroVo.Internal.PixelRequest(WelroVo.Internal.PixelRequest.UnitArea, 1.0F, Sync, Frame, parent.Planes);
        }
        else
        {
            int level = CodecContext.v(Zoom);
            return new WelroVo.Internal.PixelRequest(WelroVo.Internal.PixelRequest.UnitArea, 1.0F / (1 << level), WelroVo.Enums.RequestType.Synchronous, Frame, CodecContext.e.a);
        }
    }

    internal void CopyJ2kToPixels(Archive archive, WelroVo.DicomCodecs.DicomCodecBaseArguments args, Array destination, WelroVo.Internal.PixelRequest request)
    {
        // Level 0 is used when no request is given.
        int level = 0;
        if (request != null)
        {
            level = archive.v(request.Zoom);
        }
        if (this is JpipDecompressor)
        {
            (this as JpipDecompressor).LogMessage("CopyJ2KtoPixels r = " + level);
        }

        // Every extent below goes through Tile.i with this power of two, e.g. level 2 gives scale
        // 4.
        int scale = 1 << level;
        int left = Tile.i(archive.e.v(0), scale);
        int right = Tile.i(archive.e.x(0), scale);
        int top = Tile.i(archive.e.w(0), scale);
        int bottom = Tile.i(archive.e.y(0), scale);
        // Rounds bits up to whole bytes: 8 gives 1, 12 gives 2, 16 gives 2.
        uint bytesPerSample = (uint)((args.BitsAllocated + 7) / 8);
        // Width is also the row stride of every output layout below.
        int width = Tile.i((long)archive.e.h, scale) - Tile.i((long)archive.e.f, scale);
        int height = Tile.i((long)archive.e.m, scale) - Tile.i((long)archive.e.k, scale);
        int offset0 = 0;
        // Each component's bit depth is capped by BitsStored; with one plane, bits1 and bits2 stay
        // at BitsStored.
        int bits0 = Math.Min(archive.e.z(0), args.BitsStored);
        int bits1 = args.BitsStored;
        int bits2 = args.BitsStored;
        if (args.Planes == 3)
        {
            bits1 = Math.Min(archive.e.z(1), args.BitsStored);
            bits2 = Math.Min(archive.e.z(2), args.BitsStored);
        }

        int max0, min0;
        // When archive.e.aa(0) is true the range is signed with no shift, e.g. 8 bits gives
        // -128..127; otherwise values are shifted up by half the archive.e.z(0) range and kept in
        // 0..2^bits0-1, e.g. 8 bits gives +128 and 0..255.
        if (archive.e.aa(0))
        {
            offset0 = 0;
            max0 = (1 << (bits0 - 1)) - 1;
            min0 = -max0 - 1;
        }
        else
        {
            offset0 = 1 << (archive.e.z(0) - 1);
            max0 = (1 << bits0) - 1;
            min0 = 0;
        }

        // archive.q is handed to this call for every component at the chosen level, and every
        // branch below reads archive.q[component][level][0], so this loop must stay ahead of them.
        for (int component = 0; component < archive.ai(); component++)
        {
            archive.v<int>(component, level, archive.v(archive.l, component), archive.q);
        }

        // Dispatch order: byte[] with one byte per sample, byte[] with two, ushort[] with one
        // plane, ushort[] with three; anything else reaches the throw at the end.
        if (destination is byte[] && bytesPerSample == 1)
        {
            int subX0 = archive.e.g[0];
            int subY0 = archive.e.l[0];
            byte[] bytes = destination as byte[];

            // archive.e.a of 1 selects a single component written as one byte per pixel; any other
            // value goes to the three-component paths.
            if (archive.e.a == 1)
            {
                int[,] tile = archive.q[0][level][0];
                // This path's bounds come from dividing archive.e.f, h, k and m by scale directly,
                // and the tile is indexed relative to archive.e.v(0) and archive.e.w(0).
                uint startX = (uint)((long)archive.e.f / scale);
                uint endX = (uint)((long)archive.e.h / scale);
                uint startY = (uint)((long)archive.e.k / scale);
                uint endY = (uint)((long)archive.e.m / scale);
                int originX = archive.e.v(0);
                int originY = archive.e.w(0);

                // Without subsampling the tile is read one to one; the loop after this block
                // handles the general case.
                if (subX0 == 1 && subY0 == 1)
                {
                    for (uint x = startX; x < endX; x++)
                    {
                        for (uint y = startY; y < endY; y++)
                        {
                            // Output is row-major with stride width: pixel (x, y) lands at y *
                            // width + x.
                            int rowOffset = (int)(y * width);
                            int value = tile[x - originX, y - originY];
                            value += offset0;
                            if (value > max0) value = max0;
                            if (value < min0) value = min0;
                            bytes[rowOffset + x] = (byte)value;
                        }
                    }
                    return;
                }

                for (uint x = startX; x < endX; x++)
                {
                    for (uint y = startY; y < endY; y++)
                    {
                        int rowOffset = (int)(y * width);
                        // Dividing by subX0 and subY0 repeats each stored sample, e.g. with subX0
                        // = 2 offsets 4 and 5 both read column 2.
                        int value = tile[(x - originX) / subX0, (y - originY) / subY0];
                        value += offset0;
                        if (value > max0) value = max0;
                        if (value < min0) value = min0;
                        bytes[rowOffset + x] = (byte)value;
                    }
                }
                return;
            }

            // The second and third components get their own shift and upper limit by the same
            // signed/unsigned rule as the first; their lower clamp below is 0.
            int offset1 = 0;
            int offset2 = 0;
            int max1, max2;
            if (archive.e.aa(1))
            {
                offset1 = 0;
                max1 = (1 << (bits1 - 1)) - 1;
            }
            else
            {
                offset1 = 1 << (archive.e.z(1) - 1);
                max1 = (1 << bits1) - 1;
            }
            if (archive.e.aa(2))
            {
                offset2 = 0;
                max2 = (1 << (bits2 - 1)) - 1;
            }
            else
            {
                offset2 = 1 << (archive.e.z(2) - 1);
                max2 = (1 << bits2) - 1;
            }

            // When archive.f.aa() is Enabled the three components are combined by the transform
            // archive.f.ab() reports; a value other than Irreversible or Reversible writes nothing
            // and returns.
            if (archive.f.aa() == BinaryFlag.Enabled)
            {
                int subX1 = archive.e.g[1];
                int subY1 = archive.e.l[1];
                int subX2 = archive.e.g[2];
                int subY2 = archive.e.l[2];
                WelroVo.Enums.WaveletTransform transform = archive.f.ab();

                // Irreversible uses the floating YCbCr-to-RGB inverse with factors 1.402, 0.34413,
                // 0.71414 and 1.772, truncating to int before shifting and clamping each channel
                // to 0..its max.
                if (transform == WelroVo.Enums.WaveletTransform.Irreversible)
                {
                    for (int x = 0; x < width; x++)
                    {
                        for (int y = 0; y < height; y++)
                        {
                            // Three interleaved bytes per pixel: with width 4, pixel (1, 2) writes
                            // red at 2*4*3 + 3 = 27, green at 28, blue at 29.
                            int rowOffset = y * width * 3;
                            int luma = archive.q[0][level][0][x / subX0, y / subY0];
                            int cb = archive.q[1][level][0][x / subX1, y / subY1];
                            int cr = archive.q[2][level][0][x / subX2, y / subY2];
                            int red = (int)(luma + cr * 1.402);
                            int green = (int)(luma - cb * 0.34413 - cr * 0.71414);
                            int blue = (int)(luma + cb * 1.772);
                            red += offset0;
                            green += offset1;
                            blue += offset2;
                            if (red > max0) red = max0;
                            if (red < 0) red = 0;
                            if (green > max1) green = max1;
                            if (green < 0) green = 0;
                            if (blue > max2) blue = max2;
                            if (blue < 0) blue = 0;
                            bytes[rowOffset + 3 * x] = (byte)red;
                            bytes[rowOffset + 3 * x + 1] = (byte)green;
                            bytes[rowOffset + 3 * x + 2] = (byte)blue;
                        }
                    }
                    return;
                }

                // Reversible is the integer inverse: green = luma - floor((cb + cr) / 4), then red
                // and blue add cr and cb to green; e.g. luma 100, cb 8, cr 4 gives green 97, red
                // 101, blue 105 before the shift.
                if (transform == WelroVo.Enums.WaveletTransform.Reversible)
                {
                    for (int x = 0; x < width; x++)
                    {
                        for (int y = 0; y < height; y++)
                        {
                            int rowOffset = y * width * 3;
                            int luma = archive.q[0][level][0][x / subX0, y / subY0];
                            int cb = archive.q[1][level][0][x / subX1, y / subY1];
                            int cr = archive.q[2][level][0][x / subX2, y / subY2];
                            int green = luma - ((cb + cr) >> 2);
                            int red = green + cr;
                            int blue = green + cb;
                            red += offset0;
                            green += offset0;
                            blue += offset0;
                            if (red > max0) red = max0;
                            if (red < 0) red = 0;
                            if (green > max1) green = max1;
                            if (green < 0) green = 0;
                            if (blue > max2) blue = max2;
                            if (blue < 0) blue = 0;
                            bytes[rowOffset + 3 * x] = (byte)red;
                            bytes[rowOffset + 3 * x + 1] = (byte)green;
                            bytes[rowOffset + 3 * x + 2] = (byte)blue;
                        }
                    }
                }
                return;
            }

            // Without a component transform the three components go unchanged into the three
            // interleaved slots, each shifted and clamped to 0..its own max.
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    int rowOffset = y * width * 3;
                    int first = archive.q[0][level][0][x / archive.e.g[0], y / archive.e.l[0]];
                    int second = archive.q[1][level][0][x / archive.e.g[1], y / archive.e.l[1]];
                    int third = archive.q[2][level][0][x / archive.e.g[2], y / archive.e.l[2]];
                    first += offset0;
                    second += offset1;
                    third += offset2;
                    if (first > max0) first = max0;
                    if (first < 0) first = 0;
                    if (second > max1) second = max1;
                    if (second < 0) second = 0;
                    if (third > max2) third = max2;
                    if (third < 0) third = 0;
                    bytes[rowOffset + 3 * x] = (byte)first;
                    bytes[rowOffset + 3 * x + 1] = (byte)second;
                    bytes[rowOffset + 3 * x + 2] = (byte)third;
                }
            }
            return;
        }

        // Two bytes per sample into a byte array: only component 0 is read, indexed without
        // subsampling, and each value is stored low byte first.
        if (destination is byte[] && bytesPerSample == 2)
        {
            byte[] bytes = destination as byte[];
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    int rowOffset = y * width;
                    int value = archive.q[0][level][0][x, y];
                    value += offset0;
                    if (value > max0) value = max0;
                    if (value < min0) value = min0;
                    bytes[(rowOffset + x) * 2] = (byte)value;
                    bytes[(rowOffset + x) * 2 + 1] = (byte)(value >> 8);
                }
            }
            return;
        }

        // Iterates the absolute range left..right by top..bottom; index + x equals (y - top) *
        // width + (x - left), e.g. left 10, top 4, width 100 and (12, 5) give 102.
        if (destination is ushort[] && args.Planes == 1)
        {
            ushort[] words = destination as ushort[];
            for (int x = left; x < right; x++)
            {
                for (int y = top; y < bottom; y++)
                {
                    int index = (y - top) * width - left;
                    int value = archive.q[0][level][0][x, y];
                    value += offset0;
                    if (value > max0) value = max0;
                    if (value < min0) value = min0;
                    words[index + x] = (ushort)value;
                }
            }
            return;
        }

        // Repeats the byte path's three-component arithmetic with ushort output, so the two copies
        // must be changed together.
        if (destination is ushort[] && args.Planes == 3)
        {
            ushort[] words = destination as ushort[];
            int offset1 = 0;
            int offset2 = 0;
            int max1, max2;
            if (archive.e.aa(1))
            {
                offset1 = 0;
                max1 = (1 << (bits1 - 1)) - 1;
            }
            else
            {
                offset1 = 1 << (archive.e.z(1) - 1);
                max1 = (1 << bits1) - 1;
            }
            if (archive.e.aa(2))
            {
                offset2 = 0;
                max2 = (1 << (bits2 - 1)) - 1;
            }
            else
            {
                offset2 = 1 << (archive.e.z(2) - 1);
                max2 = (1 << bits2) - 1;
            }

            if (archive.f.aa() == BinaryFlag.Enabled)
            {
                int subX0 = archive.e.g[0];
                int subY0 = archive.e.l[0];
                int subX1 = archive.e.g[1];
                int subY1 = archive.e.l[1];
                int subX2 = archive.e.g[2];
                int subY2 = archive.e.l[2];
                WelroVo.Enums.WaveletTransform transform = archive.f.ab();

                if (transform == WelroVo.Enums.WaveletTransform.Irreversible)
                {
                    for (int x = 0; x < width; x++)
                    {
                        for (int y = 0; y < height; y++)
                        {
                            int rowOffset = y * width * 3;
                            int luma = archive.q[0][level][0][x / subX0, y / subY0];
                            int cb = archive.q[1][level][0][x / subX1, y / subY1];
                            int cr = archive.q[2][level][0][x / subX2, y / subY2];
                            int red = (int)(luma + cr * 1.402);
                            int green = (int)(luma - cb * 0.34413 - cr * 0.71414);
                            int blue = (int)(luma + cb * 1.772);
                            red += offset0;
                            green += offset1;
                            blue += offset2;
                            if (red > max0) red = max0;
                            if (red < 0) red = 0;
                            if (green > max1) green = max1;
                            if (green < 0) green = 0;
                            if (blue > max2) blue = max2;
                            if (blue < 0) blue = 0;
                            words[rowOffset + 3 * x] = (ushort)red;
                            words[rowOffset + 3 * x + 1] = (ushort)green;
                            words[rowOffset + 3 * x + 2] = (ushort)blue;
                        }
                    }
                    return;
                }

                if (transform == WelroVo.Enums.WaveletTransform.Reversible)
                {
                    for (int x = 0; x < width; x++)
                    {
                        for (int y = 0; y < height; y++)
                        {
                            int rowOffset = y * width * 3;
                            int luma = archive.q[0][level][0][x / subX0, y / subY0];
                            int cb = archive.q[1][level][0][x / subX1, y / subY1];
                            int cr = archive.q[2][level][0][x / subX2, y / subY2];
                            int green = luma - ((cb + cr) >> 2);
                            int red = green + cr;
                            int blue = green + cb;
                            red += offset0;
                            green += offset0;
                            blue += offset0;
                            if (red > max0) red = max0;
                            if (red < 0) red = 0;
                            if (green > max1) green = max1;
                            if (green < 0) green = 0;
                            if (blue > max2) blue = max2;
                            if (blue < 0) blue = 0;
                            words[rowOffset + 3 * x] = (ushort)red;
                            words[rowOffset + 3 * x + 1] = (ushort)green;
                            words[rowOffset + 3 * x + 2] = (ushort)blue;
                        }
                    }
                }
                return;
            }

            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    int rowOffset = y * width * 3;
                    int first = archive.q[0][level][0][x / archive.e.g[0], y / archive.e.l[0]];
                    int second = archive.q[1][level][0][x / archive.e.g[1], y / archive.e.l[1]];
                    int third = archive.q[2][level][0][x / archive.e.g[2], y / archive.e.l[2]];
                    first += offset0;
                    second += offset1;
                    third += offset2;
                    if (first > max0) first = max0;
                    if (first < 0) first = 0;
                    if (second > max1) second = max1;
                    if (second < 0) second = 0;
                    if (third > max2) third = max2;
                    if (third < 0) third = 0;
                    words[rowOffset + 3 * x] = (ushort)first;
                    words[rowOffset + 3 * x + 1] = (ushort)second;
                    words[rowOffset + 3 * x + 2] = (ushort)third;
                }
            }
            return;
        }

        // Reached for any other combination, e.g. ushort[] with two planes or a byte[] needing
        // three or more bytes per sample.
        throw new System.NotImplementedException("Unsupported combination of bits and planes for JPEG 2000");
    }

    /// <summary>
    /// Compared with archive.f.aa() to decide whether the three-component paths apply a color
    /// transform.
    /// </summary>
    public enum BinaryFlag : byte
    {
        Disabled = 0,
        Enabled = 1,
    }
}
