/*
 * Abstract base for pixel data decoders. Subclasses supply per-frame decoding and size
 * calculations, and the base turns each decoded frame into byte, ushort or uint arrays to match
 * BitsAllocated. Decoded frames are kept in weak caches indexed by request level and then by
 * frame. The base also writes pixel data to a FragmentedValueCodec, either as a header and padded
 * fragments or as a sequence of frames decoded in parallel tasks and written in frame order. The
 * frame caches and the memoised photometric interpretation are shared between threads, and every
 * change to the caches happens under a lock on the decoder instance. Static factories choose a
 * concrete decoder from the data set, the codec state and global settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WelroVo;
using DicomUIDs = WelroVo.DicomUIDs;
using WelroVo.Enums;
using WelroVo.Internal;

/// <summary>
/// Frame numbers passed to the public frame methods are 1-based; CheckFrameNumber enforces
/// 1..FrameCount before decoding.
/// </summary>
internal abstract class PixelDataDecoder : IDisposable
{
    internal abstract PixelImageData DecodeFrame(int frame, DicomDataSet dataSet, PixelRequest request, bool cache);

    internal abstract PixelDataDecoder Duplicate(bool deep);

    internal abstract uint GetComponentCount(DicomDataSet dataSet);

    internal abstract uint GetStoredLength(DicomDataSet dataSet, string transferSyntax);

    internal abstract uint GetEncodedLength(FragmentedValueCodec codec, Phase phase, DicomDataSet dataSet, uint length);

    internal abstract PixelDataDecoder SelectFrames(IEnumerable<uint> frames, DicomDataSet dataSet);

    /// <summary>
    /// Two-byte static buffer allocated once in the static constructor and shared by every
    /// instance.
    /// </summary>
    private static byte[] scratchBytes;

    static PixelDataDecoder() { scratchBytes = ImageUtilities.NewByteArray(2L); }

    /// <summary>
    /// Memoised result of GetPhotometric; once it holds a value, later calls return it without
    /// asking a decompressor again.
    /// </summary>
    private string photometric;

    internal bool isLoaded;

    protected string transferSyntax;
    /// <summary>
    /// Outer index is the request level (0 when there is no request); each WeakCache holds one
    /// entry per frame, at frame - 1.
    /// </summary>
    protected WeakCache<PixelImageData>[] frameCaches;

    private CVRType valueRepresentation = (CVRType)0x2020;

    /// <summary>
    /// Streams closed and cleared by Dispose before the Dispose4 hook runs.
    /// </summary>
    internal List<Stream> pendingStreams = new List<Stream>();

    protected PixelDataDecoder() { }

    internal virtual CVRType ValueRepresentation() { return valueRepresentation; }
    internal virtual void SetValueRepresentation(CVRType value) { valueRepresentation = value; }
    internal virtual string TransferSyntaxUid() { return transferSyntax; }

    /// <summary>
    /// Closes pending streams first, then runs the Dispose4 override hook, then suppresses
    /// finalisation.
    /// </summary>
    public void Dispose()
    {
        if (pendingStreams != null)
        {
            pendingStreams.ForEach(stream => stream.Close());
            pendingStreams.Clear();
        }

        Dispose4(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Picks the element width from BitsAllocated: 1..8 goes to GetFrame8, 9..16 to GetFrame16, and
    /// anything larger to GetFrame32. For example, BitsAllocated 12 returns ushort data.
    /// </summary>
    internal virtual PixelImageData GetFrame(int frame, DicomDataSet dataSet, PixelRequest request, bool cache) { return dataSet.BitsAllocated <= 8 ? GetFrame8(frame, dataSet, request, cache) : (dataSet.BitsAllocated <= 16 ? GetFrame16(frame, dataSet, request, cache) : GetFrame32(frame, dataSet, request, cache)); }

    /// <summary>
    /// Writes the Pixel Data tag as group 0x7FE0 and element 0x0010, then the 32-bit length. When
    /// the codec has an offset table, the OB VR code and a zero 16-bit field sit between the tag
    /// and the length. The return value is the sum of the counts each codec call reports.
    /// </summary>
    protected static uint WritePixelDataHeader(FragmentedValueCodec codec, uint length)
    {
        uint result = 0u;
        result += codec.WriteUInt16Value(Phase.Second, (ushort)0x7FE0, TagKind.Default2);
        result += codec.WriteUInt16Value(Phase.Second, (ushort)0x0010, TagKind.Default2);
        if (codec.HasOffsetTable)
        {
            var vr = CVRType.OB;
            result += codec.ReadVrCode(Phase.Second, ref vr, TagKind.Default2);
            result += codec.WriteUInt16Value(Phase.Second, (ushort)0, TagKind.Default2);
        }
        result += codec.WriteUInt32Value(Phase.Second, length, TagKind.Default2);
        return result;
    }

    /// <summary>
    /// Drops the data set's decompressor for the given slot. When this decoder also implements
    /// IDecoderOptions, it forwards the release to the codec named in its request options, for that
    /// codec's source data set.
    /// </summary>
    protected void ReleaseFrame(DicomDataSet dataSet, int frame)
    {
        if (dataSet.Decompressors != null)
        {
            dataSet.Decompressors[frame] = null;
        }
        if (!(this is IDecoderOptions)) return;
        (this as IDecoderOptions).GetRequestOptions().Codec.ReleaseFrame((this as IDecoderOptions).GetRequestOptions().Source, frame);
    }

    /// <summary>
    /// With no draw mode and an identity transform (scale 1, offset 0), the codec's own decoded
    /// frame is returned unchanged. Otherwise each stored value becomes value * Scale + Offset,
    /// truncated to the element type; for example, byte 50 with scale 2 and offset 10 gives 110.
    /// With a draw mode set, the frame is rendered to 8-bit output instead.
    /// </summary>
    protected PixelImageData ApplyRescale(int frame, DicomDataSet dataSet, PixelRequest request, RequestOptions options)
    {
        if (options.DrawMode == default(DrawType))
        {
            if (options.Scale == 1d && options.Offset == 0d)
            {
                return options.Codec.DecodeFrame(frame, options.Source, request, true);
            }

            DicomAttribute paddingValue = options.Source[Keyword.PixelPaddingValue];
            DicomAttribute paddingLimit = options.Source[Keyword.PixelPaddingRangeLimit];
            // Offsets within 1e-06 of zero are snapped to exactly zero before use.
            if (Math.Abs(options.Offset) < 1e-06)
            {
                options.Offset = 0f;
            }

            // For data of 8 bits or less, each byte is rescaled directly, with no padding
            // handling.
            if (options.Source.BitsAllocated <= 8)
            {
                var bytes = new PooledArray<byte>(dataSet.ExpandedFrameLength);
                var input = options.Codec.GetFrame8(frame, dataSet, request, true).ByteData();
                for (var index = 0; index < dataSet.ExpandedFrameLength; index++)
                {
                    bytes.Buffer[index] = (byte)(input[index] * options.Scale + options.Offset);
                }
                return new PixelImageData(bytes, dataSet);
            }

            var words = options.Codec.GetFrame16(frame, dataSet, request, true).UShortData();
            var output = new PooledArray<ushort>(words.Length);
            // Element count is half the expanded frame length in bytes, so a 1024-byte frame gives
            // 512 values.
            uint count = dataSet.ExpandedFrameLength / 2u;

            if (!paddingValue.Exists)
            {
                // Signed data is read as short before scaling, so 0xFFFF scales as -1 rather than
                // 65535.
                if (options.Source.PixelRepresentation > 0)
                {
                    for (var index = 0u; index < count; index++)
                    {
                        output.Buffer[(int)index] = (ushort)((short)words[(int)index] * options.Scale + options.Offset);
                    }
                }
                else
                {
                    for (var index = 0u; index < count; index++)
                    {
                        output.Buffer[(int)index] = (ushort)(words[(int)index] * options.Scale + options.Offset);
                    }
                }
                return new PixelImageData(output, dataSet);
            }

            // Padding covers the inclusive range from PixelPaddingValue to PixelPaddingRangeLimit.
            // When no limit is present the range is the single padding value. For example, padding
            // -2000 with no limit replaces only -2000, and every other value is rescaled.
            if (options.Source.PixelRepresentation > 0)
            {
                short paddingStart = paddingValue.ReadInt16();
                short paddingEnd = paddingLimit.ExistsWithValue ? paddingLimit.ReadInt16() : paddingStart;
                // The scaled output is unsigned (the caller sets PixelRepresentation 0), so padding
                // becomes 0, or 2^BitsStored - 1 under MONOCHROME1, as for unsigned data.
                ushort replacement = dataSet.EffectivePhotometricInterpretation == "MONOCHROME1"
                    ? (ushort)(Math.Pow(2d, options.Source.BitsStored) - 1d)
                    : (ushort)0;
                for (var index = 0u; index < count; index++)
                {
                    var value = (short)words[(int)index];
                    if (value < paddingStart || value > paddingEnd)
                    {
                        output.Buffer[(int)index] = (ushort)(value * options.Scale + options.Offset);
                    }
                    else
                    {
                        output.Buffer[(int)index] = replacement;
                    }
                }
            }
            else
            {
                // Same padding rule for unsigned data, with the padding bounds read as ushort.
                ushort paddingStart = paddingValue.ReadUInt16();
                ushort paddingEnd = paddingLimit.ExistsWithValue ? paddingLimit.ReadUInt16() : paddingStart;
                ushort replacement = dataSet.EffectivePhotometricInterpretation == "MONOCHROME1"
                    ? (ushort)(Math.Pow(2d, options.Source.BitsStored) - 1d)
                    : (ushort)0;
                for (var index = 0u; index < count; index++)
                {
                    var value = words[(int)index];
                    if (value < paddingStart || value > paddingEnd)
                    {
                        output.Buffer[(int)index] = (ushort)(value * options.Scale + options.Offset);
                    }
                    else
                    {
                        output.Buffer[(int)index] = replacement;
                    }
                }
            }
            return new PixelImageData(output, dataSet);
        }

        // Renders the whole image through DicomImage using the requested draw mode and an identity
        // matrix, into a buffer of ExpandedFrameLength bytes. The stride is Width * Planes bytes.
        var rendered = new PooledArray<byte>(dataSet.ExpandedFrameLength);
        using (var image = new DicomImage(options.Source))
        {
            var bounds = new Rectangle(new Point(0, 0), image.Size);
            image.RenderPixels(rendered.Buffer, null,
                bounds, options.DrawMode, new Matrix(), bounds,
                dataSet.Size.Width * dataSet.Planes, 3, 8, null, false,
                DicomImage.DrawOptions.Level3, frame, true, false, false);
        }
        return new PixelImageData(rendered, dataSet);
    }

    /// <summary>
    /// OB data is written in 1-byte units and every other VR in 2-byte units; ReadPixels passes
    /// this to each codec write.
    /// </summary>
    internal uint WordSize(DicomDataSet dataSet)
    {
        if (ValueRepresentation() == CVRType.OB)
        {
            return 1u;
        }
        return 2u;
    }

    /// <summary>
    /// The buffer size in bytes comes from the request when there is one, otherwise from the full
    /// expanded frame. It is then divided into elements, so a 1024-byte frame gives 1024 bytes, 512
    /// ushorts or 256 uints depending on BitsAllocated.
    /// </summary>
    protected BufferSet AllocateBuffers(DicomDataSet dataSet, PixelRequest request)
    {
        uint length = request != null ? dataSet.MeasureFrameLength(request) : dataSet.ExpandedFrameLength;
        return dataSet.BitsAllocated <= 8 ? (new BufferSet
        {
            ByteBuffer = new PooledArray<byte>(length)
        }) : (dataSet.BitsAllocated <= 16 ? new BufferSet
        {
            UShortBuffer = new PooledArray<ushort>(length / 2u)
        } : new BufferSet
        {
            UIntBuffer = new PooledArray<uint>(length / 4u)
        });
    }

    /// <summary>
    /// Decodes the frame and narrows ushort or integer arrays to a byte buffer, disposing the wider
    /// intermediate. Byte data passes through unchanged. The final result is offered to CacheFrame.
    /// </summary>
    internal PixelImageData GetFrame8(int frame, DicomDataSet dataSet, PixelRequest request, bool cache)
    {
        PixelImageData result;

        CheckFrameNumber(frame, dataSet);
        var decoded = DecodeFrame(frame, dataSet, request, cache);
        if (decoded.RawArray() is ushort[])
        {
            result = new PixelImageData(ImageUtilities.UShortsToByteBuffer(decoded.RawArray() as ushort[]), dataSet);
            decoded.Dispose();
        }
        else if (decoded.RawArray() is int[])
        {
            result = new PixelImageData(ImageUtilities.UIntsToByteBuffer(decoded.RawArray() as uint[]), dataSet);
            decoded.Dispose();
        }
        else
        {
            result = decoded;
        }
        CacheFrame(result, frame, dataSet.FrameCount, dataSet, request, cache);
        return result;
    }

    /// <summary>
    /// Decodes the frame and converts byte or uint arrays to ushort. The two checks run in
    /// sequence, so at most one conversion applies to any given array type.
    /// </summary>
    internal PixelImageData GetFrame16(int frame, DicomDataSet dataSet, PixelRequest request, bool cache)
    {
        CheckFrameNumber(frame, dataSet);
        PixelImageData result = DecodeFrame(frame, dataSet, request, cache);
        if (result.RawArray() is byte[])
        {
            result = new PixelImageData(ImageUtilities.BytesToUShortBuffer(result.RawArray() as byte[]), dataSet);
        }
        if (result.RawArray() is uint[])
        {
            result = new PixelImageData(ImageUtilities.UIntsToUShortBuffer(result.RawArray() as uint[]), dataSet);
        }
        CacheFrame(result, frame, dataSet.FrameCount, dataSet, request, cache);
        return result;
    }

    /// <summary>
    /// Widens byte or ushort results to uint so callers always receive 32-bit elements.
    /// </summary>
    internal PixelImageData GetFrame32(int frame, DicomDataSet dataSet, PixelRequest request, bool cache)
    {
        CheckFrameNumber(frame, dataSet);
        PixelImageData result = DecodeFrame(frame, dataSet, request, cache);
        if (result.RawArray() is byte[])
        {
            result = new PixelImageData(ImageUtilities.BytesToUIntBuffer(result.RawArray() as byte[]), dataSet);
        }
        if (result.RawArray() is ushort[])
        {
            result = new PixelImageData(ImageUtilities.UShortsToUIntBuffer(result.RawArray() as ushort[]), dataSet);
        }
        CacheFrame(result, frame, dataSet.FrameCount, dataSet, request, cache);
        return result;
    }

    /// <summary>
    /// Writes one fragment as a 32-bit length followed by its bytes. An odd-length fragment is
    /// padded to even: 1001 bytes are declared as 1002 and followed by one zero byte.
    /// </summary>
    protected static uint WriteFragment(FragmentedValueCodec codec, Phase phase, ChunkReader fragment)
    {
        uint result = 0u;
        uint padding = (uint)(fragment.Length % 2L);
        uint length = (uint)fragment.Length;
        uint paddedLength = length + padding;
        result += codec.WriteUInt32Ref(phase, ref paddedLength);
        fragment.BaseStream.Position = 0L;
        // Outside Phase.Second, the fragment bytes are only counted and not streamed, so the
        // return value still includes them.
        if (phase != Phase.Second)
        {
            result += length;
        }
        else
        {
            result += codec.ReadStreamValue(phase, fragment.BaseStream, length, TagKind.Default2);
        }
        if (padding > 0u)
        {
            var pad = new byte[1];
            result += codec.ReadByteArrayValue(phase, ref pad, 1u, TagKind.Default2);
        }
        return result;
    }

    /// <summary>
    /// Phase.Third only reports the stored length without writing anything. In Phase.Second each
    /// frame is produced by its own task and written strictly in frame order.
    /// </summary>
    protected virtual uint ReadPixels(FragmentedValueCodec codec, Phase source, DicomDataSet dataSet)
    {
        uint frameLength = dataSet.NativeFrameLength;
        var frameCount = dataSet.FrameCount;
        int progress = 0;
        PooledArray<byte> packed = null;
        // The stored length comes from the subclass for the codec's transfer syntax and is also
        // the size of the shared buffer PackBits builds.
        uint expandedLength = GetStoredLength(dataSet, codec.TransferSyntax);
        if (source == Phase.Third)
        {
            return expandedLength;
        }

        uint written = 0u;
        bool shouldBe422 = dataSet.ShouldBe422;
        Logger.LogDirection(codec, Phase.Second, LogLevel.L_DEBUG, "Frame Length = " + frameLength);
        var size = dataSet.Size;
        // True only when width, height, plane count and byte depth are all odd and the codec uses
        // fragments. In that case frames are written back to back with a carried byte so that each
        // write stays even.
        bool padFrames = size.Width % 2 > 0 && dataSet.Size.Height % 2 > 0 && dataSet.Planes % 2 > 0 && dataSet.Bytes % 2 > 0 && codec.UsesFragments;
        byte carry = 0;
        bool paddedLast = false;
        // The thread count is capped at the frame count. It is forced to 1 for original transfer
        // syntaxes that ImageUtilities reports as needing sequential decoding.
        var threadCount = Math.Min(frameCount, DicomGlobal.ThreadCount);
        if (ImageUtilities.RequiresSequentialDecode(dataSet.OriginalTS))
        {
            threadCount = 1;
        }

        // One task is created per frame. Only the first threadCount are started here; the rest are
        // started from the write loop.
        var tasks = new Task<PixelImageData>[frameCount];
        for (var index = 0; index < frameCount; index++)
        {
            var frameIndex = index;
            tasks[frameIndex] = new Task<PixelImageData>(() =>
            {
                PixelImageData result = null;
                if (source != Phase.Second)
                {
                    return result;
                }
                // YBR 4:2:2 output is built from the 8-bit full frame. Byte-aligned bit depths
                // decode directly with a full-bounds synchronous request that is not cached. Other
                // bit depths are packed into a shared bit buffer.
                if (shouldBe422)
                {
                    using (var full = GetFrame8(frameIndex + 1, dataSet, null, true))
                    {
                        result = ConvertToYbr422(frameLength, full, dataSet);
                    }
                }
                else if ((dataSet.BitsAllocated & 7) == 0)
                {
                    var request = new PixelRequest(PixelRequest.UnitBounds, 1f, RequestType.Synchronous, frameIndex + 1, dataSet.Planes);
                    result = DecodeFrame(frameIndex + 1, dataSet, request, false);
                }
                else
                {
                    using (var unpacked = GetFrame8(frameIndex + 1, dataSet, null, true))
                    {
                        result = PackBits(frameIndex + 1, expandedLength, unpacked, dataSet, ref progress, ref packed);
                    }
                }
                return result;
            });
        }

        for (var index = 0; index < threadCount; index++)
        {
            tasks[index].Start();
        }

        // Waits for frames in order. As frame index is consumed, the task for index + threadCount
        // is started, so at most threadCount frames are decoding or waiting at once.
        for (var index = 0; index < frameCount; index++)
        {
            Logger.LogDirection(codec, Phase.Second, LogLevel.L_DEBUG, string.Format("Starting to Transfer Frame {0}", index + 1));
            tasks[index].Wait();
            var frame = tasks[index].Result;
            using (frame)
            {
                Array data = frame.RawArray();
                // The frame length is refreshed from the decoded frame's actual size, so the
                // writes and the final odd-length check use the last frame's size.
                frameLength = (uint)frame.GetSize();
                if (index + threadCount < frameCount)
                {
                    tasks[index + threadCount].Start();
                }

                if (!padFrames)
                {
                    written += codec.ReadArrayValue(source, ref data, frameLength, TagKind.Default2, WordSize(dataSet));
                }
                else if (frameLength % 2u == 0u || (index + 1) % 2 != 1)
                {
                    var shifted = ImageUtilities.NewByteArray(frameLength + 1u);
                    shifted[0] = carry;
                    ImageUtilities.CopyArrayToBytes(data, 0, shifted, 1, frameLength);
                    written += codec.ReadByteArrayDispatch(source, ref shifted, frameLength + 1u, TagKind.Default2, WordSize(dataSet));
                }
                else
                {
                    // An odd-length, odd-numbered frame is written without its last byte, and that
                    // byte is kept as the carry for the next frame. With 15-byte frames, frame 1
                    // writes 14 bytes.
                    var trimmed = ImageUtilities.NewByteArray(frameLength - 1u);
                    ImageUtilities.CopyArrayToBytes(data, 0, trimmed, 0, frameLength - 1u);
                    carry = (byte)data.GetValue((int)frameLength - 1);
                    written += codec.ReadByteArrayDispatch(source, ref trimmed, frameLength - 1u, TagKind.Default2, WordSize(dataSet));
                    // When the last frame is odd-numbered, its carry has no following frame, so it
                    // is written with a zero pad byte and the extra trailing pad is skipped.
                    if (index == frameCount - 1)
                    {
                        var tail = new byte[] { carry, 0 };
                        written += codec.ReadByteArrayDispatch(source, ref tail, 2u, TagKind.Default2, WordSize(dataSet));
                        paddedLast = true;
                    }
                }

                // Each task and its frame are disposed before moving on, so only the tasks in
                // flight hold pixel memory.
                tasks[index].Dispose();
                tasks[index] = null;
            }
            ReleaseFrame(dataSet, index);
        }

        // When both the last frame length and the frame count are odd and no pad has been written
        // yet, one zero byte makes the total length even.
        if (!paddedLast && (frameLength & frameCount & 1) > 0)
        {
            byte pad = 0;
            written += codec.ReadByteValue(source, ref pad, TagKind.Default2);
        }
        return written;
    }

    /// <summary>
    /// Each group of 6 source bytes (Y1 Cb Cr Y2 Cb Cr) becomes 4 output bytes in the order Y1, Y2,
    /// Cb, Cr; the second pixel's chroma is dropped. An 8-byte output reads 2 groups, or 12 source
    /// bytes.
    /// </summary>
    internal static PixelImageData ConvertToYbr422(uint length, PixelImageData frame, DicomDataSet dataSet)
    {
        var source = frame.ByteData();
        var output = new PooledArray<byte>(length);
        var target = output.Buffer;
        var sourceIndex = 0;
        var targetIndex = 0;
        for (var group = 0u; group < length / 4u; group++)
        {
            target[targetIndex++] = source[sourceIndex];
            target[targetIndex++] = source[sourceIndex + 3];
            target[targetIndex++] = source[sourceIndex + 1];
            target[targetIndex++] = source[sourceIndex + 2];
            sourceIndex += 6;
        }
        return new PixelImageData(output, dataSet);
    }

    /// <summary>
    /// Per-request settings used by ApplyRescale: draw mode, linear scale and offset, the codec
    /// that decodes frames, and the source data set.
    /// </summary>
    internal class RequestOptions
    {
        public DrawType DrawMode;
        public uint MaxLength = uint.MaxValue;
        public bool UseNamedMode;
        public float Scale = 1f;
        public float Offset;
        public PixelDataDecoder Codec;
        public DicomDataSet Source;

        /// <summary>
        /// When UseNamedMode is set, the draw mode's name is used as the interpretation. Otherwise
        /// the codec's photometric interpretation for Source is used.
        /// </summary>
        internal string ResolveInterpretation(DicomDataSet dataSet)
        {
            if (UseNamedMode)
            {
                return DrawMode.ToString();
            }
            return Codec.GetPhotometric(Source);
        }
    }

    internal interface IDecoderOptions
    {
        RequestOptions GetRequestOptions();
    }

    /// <summary>
    /// Frames share one packed buffer, created once under the instance lock. Each frame ORs its
    /// bits in under a lock on that buffer, starting at bit offset (frame - 1) * pixelCount *
    /// BitsAllocated.
    /// </summary>
    internal PixelImageData PackBits(int frame, uint length, PixelImageData unpacked, DicomDataSet dataSet, ref int completed, ref PooledArray<byte> packed)
    {
        var source = unpacked.ByteData();

        lock (this)
        {
            if (packed == null)
            {
                packed = new PooledArray<byte>(length);
            }
        }

        var target = packed.Buffer;
        var mask = (byte)(1 << dataSet.BitsAllocated - 1);
        var bitsAllocated = dataSet.BitsAllocated;
        var pixelCount = dataSet.Size.Width * dataSet.Size.Height;
        // For 1-bit data, frame 2 of 64x64 starts at bit 4096. Pixel 10 then lands in byte 4106 /
        // 8 = 513 at shift 4106 - 4104 = 2.
        var offset = (frame - 1) * pixelCount * bitsAllocated;
        lock (target)
        {
            for (var index = 0; index < pixelCount; index++)
            {
                var byteIndex = (offset + index) * bitsAllocated / 8;
                var shift = offset + index - byteIndex * 8;
                target[byteIndex] |= (byte)((source[index] & mask) << shift);
            }
        }
        // Only the call whose increment reaches FrameCount returns the complete packed buffer.
        // Every earlier call returns an empty array, so the writer emits nothing for those frames.
        if (Interlocked.Increment(ref completed) != dataSet.FrameCount)
        {
            return new PixelImageData(new byte[0], dataSet);
        }
        return new PixelImageData(packed, dataSet);
    }

    /// <summary>
    /// Attaching to a data set discards every cached frame at every level.
    /// </summary>
    internal virtual void Attach(DicomDataSet dataSet)
    {
        lock (this)
        {
            frameCaches = null;
        }
    }

    /// <summary>
    /// Clears entry `plane` in every level's cache, under the instance lock. It does nothing when
    /// no caches exist yet.
    /// </summary>
    internal virtual void SetPlane(int plane, DicomDataSet dataSet)
    {
        lock (this)
        {
            if (frameCaches == null)
            {
                return;
            }
            foreach (var cache in frameCaches)
            {
                if (cache == null)
                {
                    continue;
                }
                cache.SetEntry(plane, null);
            }
        }
    }

    /// <summary>
    /// For encapsulated transfer syntaxes, the first frame's decompressor reports the decompressed
    /// interpretation. When there is no decompressor or the result is empty, the data set's
    /// effective interpretation is used instead.
    /// </summary>
    internal virtual string GetPhotometric(DicomDataSet dataSet)
    {
        if (photometric != null) return photometric;
        if (ImageUtilities.IsEncapsulatedSyntax(TransferSyntaxUid()))
        {
            var decompressor = dataSet.GetDecompressor(TransferSyntaxUid(), 1, false);
            if (decompressor != null)
            {
                photometric = decompressor.DecompressedPhotmetricInterpretation(dataSet);
            }
        }
        if (string.IsNullOrEmpty(photometric))
        {
            photometric = dataSet.EffectivePhotometricInterpretation;
        }
        return photometric;
    }

    protected virtual void Dispose4(bool disposing) { }

    /// <summary>
    /// Caching is skipped for RawPixelDecoder instances, when the data set's cache mode lacks the
    /// PixelData flag, or when the caller passes cache = false.
    /// </summary>
    internal virtual void CacheFrame(PixelImageData data, int frame, int frameCount, DicomDataSet dataSet, PixelRequest request, bool cache)
    {
        if (this is RawPixelDecoder)
        {
            return;
        }
        if (!EnumHelper.HasAllFlags(dataSet.CacheMode, CacheTypes.PixelData))
        {
            return;
        }
        if (!cache)
        {
            return;
        }
        int level = data.Request == null ? 0 : data.Request.Level;
        try
        {
            lock (this)
            {
                // The level array grows as needed, and only the new slots get fresh caches. For
                // example, with length 1 and level 2, the array is resized to 3 and slots 1 and 2
                // are filled.
                if (frameCaches == null || level >= frameCaches.Length)
                {
                    int start;
                    int newLength = level + 1;
                    if (frameCaches == null)
                    {
                        start = 0;
                        frameCaches = new WeakCache<PixelImageData>[newLength];
                    }
                    else
                    {
                        start = frameCaches.Length;
                        newLength = Math.Max(newLength, frameCaches.Length);
                        Array.Resize(ref frameCaches, newLength);
                    }
                    for (int index = start; index < newLength; index++)
                    {
                        frameCaches[index] = new WeakCache<PixelImageData>(frameCount);
                    }
                }
                if (level >= frameCaches.Length)
                {
                    return;
                }
                frameCaches[level].SetEntry(frame - 1, data);
                // Once stored, the frame data is marked as owning its pixels.
                data.OwnsPixels = true;
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A cached frame counts as a hit only if its area contains the requested area.
    /// </summary>
    internal virtual bool TryGetFrame(int frame, out PixelImageData result, PixelRequest request, DicomDataSet dataSet)
    {
        lock (this)
        {
            int level = request != null ? request.Level : 0;
            if (frameCaches == null || frameCaches.Length <= level || frameCaches[level] == null || frameCaches[level].GetEntry(frame - 1) == null)
            {
                result = null;
                return false;
            }
            result = frameCaches[level].GetEntry(frame - 1);
            // The requested area is clipped to the unit bounds and shrunk by 0.0001 on each side,
            // so rounding at the edges does not turn an exact match into a miss.
            RectangleF requested = request == null ? PixelRequest.UnitBounds : request.Area;
            requested.Intersect(PixelRequest.UnitBounds);
            requested.Inflate(new SizeF(-0.0001f, -0.0001f));
            RectangleF cached = result.Request.Area;
            if (!cached.Contains(requested))
            {
                result = null;
            }
            return result != null;
        }
    }

    /// <summary>
    /// Frames are 1-based. Frame 0, a negative frame, or one above FrameCount throws DicomException
    /// with code 82.
    /// </summary>
    protected static void CheckFrameNumber(int frame, DicomDataSet dataSet) { if (frame < 1 || frame > dataSet.FrameCount) { throw new DicomException((FragmentedValueCodec)null, 82); } }

    /// <summary>
    /// Decodes every frame in parallel with caching enabled. Slot i of the result holds the raw
    /// array of frame i + 1.
    /// </summary>
    internal virtual Array GetFrames(DicomDataSet dataSet)
    {
        var frameCount = dataSet.FrameCount;
        var results = new Array[frameCount];

        Parallel.For(0, frameCount, index => results[index] = DecodeFrame(index + 1, dataSet, null, true).RawArray());
        return results;
    }

    /// <summary>
    /// Decodes every frame in turn at full bounds with caching on and discards the arrays, so that
    /// later requests can be served from the caches.
    /// </summary>
    internal virtual void LoadAllFrames(DicomDataSet dataSet) { for (var frame = 1; frame <= dataSet.FrameCount; frame++) { var pixelRequest = new PixelRequest(PixelRequest.UnitBounds, 1f, RequestType.Synchronous, frame, dataSet.Planes); DecodeFrame(frame, dataSet, pixelRequest, true).RawArray(); } }

    /// <summary>
    /// Clears a decoder's frame caches under that decoder's own lock.
    /// </summary>
    protected static void ClearCache(PixelDataDecoder decoder) { lock (decoder) { decoder.frameCaches = null; } }

    /// <summary>
    /// A data set backed by a file stream gets a stream decoder, whose type depends on whether the
    /// original syntax is encapsulated. Otherwise the choice depends on the length compared with
    /// FrameCount * NativeFrameLength, the codec state and global settings.
    /// </summary>
    internal static PixelDataDecoder Create(FragmentedValueCodec codec, uint length, DicomDataSet dataSet)
    {
        if (dataSet.FileStream != null)
        {
            if (!ImageUtilities.IsEncapsulatedSyntax(dataSet.OriginalTS)) return new StreamPixelSource(dataSet.FileStream);
            return new StreamPixelReader(dataSet.FileStream, dataSet.OriginalTS);
        }

        // When the length is one third of the three-plane total and SamplesPerPixel has 1 in its
        // low four bits, the photometric interpretation is set to MONOCHROME2.
        if (length == (uint)(dataSet.FrameCount * dataSet.NativeFrameLength) / 3u
            && (dataSet.GetIntValue(Keyword.SamplesPerPixel, 1) & 15) == 1
            && dataSet.Planes == 3)
        {
            dataSet.Add(Keyword.PhotometricInterpretation, "MONOCHROME2");
        }

        // A length shorter than the native total, read at a stream offset above 0, is handled by a
        // JPEG baseline reader unless the FailOnBadIcons setting is non-zero.
        if (length < (uint)(dataSet.FrameCount * dataSet.NativeFrameLength)
            && codec.GetStreamOffset() > 0
            && DicomGlobal.GetRegWord("FailOnBadIcons", 0) == 0)
        {
            return new JpegPixelDataReader(DicomUIDs.TransferSyntaxes.JPEGBaseline);
        }

        // The data is treated as fragmented when the codec reports explicit length or the length
        // is undefined (0xFFFFFFFF). A defined length that covers every native frame, read at a
        // stream offset above 0, is treated as native instead.
        bool fragmented = codec.IsExplicitLength || length == uint.MaxValue;
        if (codec.GetStreamOffset() > 0 && length != uint.MaxValue && length >= (long)dataSet.NativeFrameLength * dataSet.FrameCount)
        {
            fragmented = false;
        }

        if (dataSet.HasNonStandardBitDepth() && !fragmented) return new PixelBuffer();

        if (fragmented)
        {
            if (!codec.ShouldOmitBot() || DicomGlobal.ValidateFragmentsSet) return new EncapsulatedPixelReader(codec.TransferSyntax);
            return new PixelDataReader(codec.TransferSyntax);
        }

        // Either global setting selects a single-array store. So does the all-odd geometry that
        // ReadPixels handles with carried bytes.
        if (DicomGlobal.GetRegWord("UseSinglePixelDataArray", 0) > 0) return new ArrayPixelData();
        if (DicomGlobal.UsePixelCache) return new ArrayPixelData();
        var size = dataSet.Size;
        if (size.Width % 2 > 0 && size.Height % 2 > 0 && dataSet.Planes % 2 > 0 && codec.UsesFragments)
        {
            return new ArrayPixelData();
        }
        // Remaining native data goes to a per-frame store, unless the codec omits the basic offset
        // table and does not use fragments.
        if (!codec.ShouldOmitBot() || codec.UsesFragments) return new FrameStore();

        return new StreamPixelDecoder();
    }

    internal static PixelDataDecoder CreateFromObject(object source, string transferSyntax, DicomDataSet dataSet, bool owned)
    {
        // The store type follows the UseSinglePixelDataArray setting: a per-frame store when it is
        // 0 or less, a single array otherwise. The store is then populated from the object.
        PixelDataDecoder2 decoder = DicomGlobal.GetRegWord("UseSinglePixelDataArray", 0) <= 0 ? (PixelDataDecoder2)new FrameStore() : new ArrayPixelData();
        decoder.Notify(source, transferSyntax, dataSet, false);
        return decoder;
    }

    internal virtual void Release()
    {
    }

    internal static PixelDataDecoder CreateTranscoder(PixelDataDecoder source, DicomDataSet dataSet, string sourceSyntax, string targetSyntax)
    {
        // An encapsulated target syntax needs an encoder that compresses frames from the source
        // decoder. Any other target reads through a composite decoder.
        if (ImageUtilities.IsEncapsulatedSyntax(targetSyntax)) return new FrameEncoder(source, dataSet, sourceSyntax, targetSyntax);
        return new CompositePixelDecoder(source, dataSet, sourceSyntax);
    }
}
