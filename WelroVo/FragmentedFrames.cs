/*
 * Turns the encapsulated (fragmented) pixel data of a DICOM data set into per-frame lists of
 * stream segments, and uses those lists to size the element, copy it between streams, and decode
 * single frames. Fragments is the shared state: AddFragment groups incoming segments into frames,
 * either by the basic offset table in Offsets or by asking the codec whether a segment can start a
 * frame. ComputeFragmentLength and ComputeDataLength walk the table and then the fragments to
 * total the bytes for a scan. CreateFrame opens a FragmentStream over one frame's segments,
 * decompresses it, and reshapes the samples where the photometric layout requires it.
 */
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Internal;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

internal abstract class FragmentedFrames : PixelDataProvider
{
    internal bool IsLoaded;
    /// <summary>
    /// Basic offset table entries, one per frame, as byte offsets relative to the first fragment
    /// item; set to null whenever the table is discarded.
    /// </summary>
    protected uint[] Offsets;
    /// <summary>
    /// Maps a frame number to its position in Fragments; ComputeDataLength and LoadOffsets pass
    /// frame + 1 when they want list position frame.
    /// </summary>
    internal abstract int GetFrameIndex(int frame);
    /// <summary>
    /// The outer list holds one entry per frame, and each inner list holds that frame's segments in
    /// stream order.
    /// </summary>
    protected List<List<StreamSegment>> Fragments = new List<List<StreamSegment>>();

    protected FragmentedFrames(UidString transferSyntax)
    {
        this.TransferSyntax = UidString.ToStringValue(transferSyntax);
    }

    /// <summary>
    /// An empty base stream, or one the codec recognises as a decodable source, is treated as the
    /// start of a new frame when there is no offset table to go by.
    /// </summary>
    internal virtual bool IsCodecCompatible(StreamSegment segment) =>
        (segment.BaseStream.Length == 0L) || CodecGlobal.CanDecompressSource(segment, this.GetTransferSyntax());

    /// <summary>
    /// With a usable offset table, a fragment starts a new frame once its position reaches the next
    /// table entry. For example, with Offsets {0, 1000}, fragments at 0, 500, 1000 and 1500 yield
    /// frame 0 = {0, 500} and frame 1 = {1000, 1500}. Without a table, the first fragment and every
    /// codec-compatible fragment open a frame, and any other fragment is appended to the previous
    /// frame.
    /// </summary>
    protected void AddFragment(StreamSegment segment, long position)
    {
        int last = this.Fragments.Count - 1;
        if ((this.Offsets != null) && (this.Offsets.Length != 0) && (this.Offsets.Length >= last))
        {
            if ((last + 1 < this.Offsets.Length) && (position >= this.Offsets[last + 1]))
            {
                this.Fragments.Add(new List<StreamSegment> { segment });
                return;
            }
            if (this.Fragments.Count <= last)
            {
                this.Fragments.Add(new List<StreamSegment> { segment });
                return;
            }
            this.Fragments[last].Add(segment);
            return;
        }
        // Without an offset table, the first segment must always open a frame because there is no
        // previous list to append to.
        if ((last < 0) || this.IsCodecCompatible(segment))
        {
            this.Fragments.Add(new List<StreamSegment> { segment });
        }
        else
        {
            this.Fragments[last].Add(segment);
        }
    }

    /// <summary>
    /// Sums the measured bytes of every segment of every frame, then adds the closing sequence
    /// delimiter tag. A transfer syntax that needs pixel transcoding is counted as a single frame.
    /// </summary>
    protected uint ComputeDataLength(DataElementCodec codec, ScanMode mode, DicomDataSet dataSet)
    {
        uint total = 0;
        int frameCount = DicomHelpers.NeedsPixelTranscoding(codec.transferSyntaxUid) ? 1 : dataSet.FrameCount;
        for (int frame = 0; frame < frameCount; frame++)
        {
            int next = frame + 1;
            // GetFrameIndex is called here only for its side effect, because the indexing below
            // requires Fragments to already hold this frame.
            if (this.Fragments.Count < next)
            {
                this.GetFrameIndex(next);
            }
            foreach (StreamSegment segment in this.Fragments[frame])
            {
                total += PixelDataProvider.MeasureBytes(codec, mode, segment);
            }
        }
        total += codec.WriteUInt16(mode, 0xE0DD);
        return total;
    }

    /// <summary>
    /// Handles the basic offset table item. Outside Default mode, a table is either generated from
    /// the fragments by LoadOffsets or left empty, depending on the codec's offset table handling,
    /// and is then passed to ReadOffsets. In Default mode the table is taken from the codec and
    /// kept in Offsets only if it has one entry per frame, strictly increasing values, and
    /// IgnoreBOT is off. Otherwise length and Offsets are cleared, so AddFragment falls back to
    /// codec detection.
    /// </summary>
    protected uint ComputeFragmentLength(DataElementCodec codec, ScanMode mode, DicomDataSet dataSet, ref uint length)
    {
        uint total = 0;
        uint[] offsets = null;
        if (mode != ScanMode.Default)
        {
            if (codec.GetBasicOffsetTableHandling() != 0)
            {
                length = this.LoadOffsets(ref offsets, codec.transferSyntaxUid, dataSet);
            }
            else
            {
                length = 0;
            }
            total += ReadOffsets(codec, mode, offsets, length);
            return total;
        }

        total += codec.WriteUInt32(mode, ref length);
        // The table holds 4-byte entries, so for example a length of 12 gives 3 entries.
        uint entryCount = length / 4;
        if (codec.GetReadBehaviours().IgnoreBOT || (entryCount != dataSet.FrameCount))
        {
            uint discarded = 0;
            // A rejected table still has its entries consumed, so that the codec ends up
            // positioned after the table.
            for (uint i = 0; i < entryCount; i++)
            {
                total += codec.WriteItem<uint>(mode, ref discarded, TagKind.Default2, 0u);
            }
            length = 0;
            this.Offsets = null;
            return total;
        }

        this.Offsets = DicomHelpers.CreateUIntArray(entryCount);
        for (int i = 0; i < (length / 4); i++)
        {
            total += codec.WriteItem<uint>(mode, ref this.Offsets[i], TagKind.Default2, 0u);
        }

        // When the BOTHandling registry value is 2, entries are rebased onto the first one, so
        // {100, 600, 1100} becomes {0, 500, 1000}.
        if ((DicomGlobal.GetRegWord("BOTHandling", 0) == 2) && (this.Offsets.Length > 0))
        {
            uint first = this.Offsets[0];
            for (int i = 0; i < (length / 4); i++)
            {
                this.Offsets[i] -= first;
            }
        }

        // Equal or decreasing entries cannot mark distinct frame starts, so the whole table is
        // dropped.
        for (int i = 1; i < (length / 4); i++)
        {
            if (this.Offsets[i] <= this.Offsets[i - 1])
            {
                length = 0;
                this.Offsets = null;
                return total;
            }
        }

        if (codec.GetReadBehaviours().IgnoreBOT || (this.Offsets.Length != dataSet.FrameCount))
        {
            length = 0;
            this.Offsets = null;
        }
        return total;
    }

    /// <summary>
    /// Writes the offset table and the fragments of every frame; the readers of encapsulated data
    /// override this to read them.
    /// </summary>
    internal override uint ReadFrame(DataElementCodec codec, ScanMode mode, DicomDataSet dataSet, uint length)
    {
        // The table must be handled before the fragment data, because ComputeFragmentLength sets
        // Offsets and the fragment grouping depends on it.
        uint offsetTableLength = 0;
        return ComputeFragmentLength(codec, mode, dataSet, ref offsetTableLength) + ComputeDataLength(codec, mode, dataSet);
    }

    /// <summary>
    /// Skips in a single step everything up to the last frame's offset and counts those bytes
    /// directly. It then walks the remaining items tag by tag, transferring each item that has a
    /// non-zero length, and stops at the first tag that is not an item tag or when the source runs
    /// out.
    /// </summary>
    internal uint ComputeStreamLength(StreamSourceEntry source, ScanMode mode, DicomDataSet dataSet)
    {
        uint total = 0;
        uint tableLength = 0;
        source.offset = source.bytesRead;
        this.ComputeFragmentLength(source, mode, dataSet, ref tableLength);
        long end = 0L;
        uint[] offsets = this.Offsets;
        if ((offsets != null) && (offsets.Length != 0))
        {
            end = this.Offsets[this.Offsets.Length - 1];
        }
        long start = source.bytesRead;
        end = source.bytesRead + end;
        if (end > start)
        {
            long skipped = end - start;
            source.ReadFrom(end, mode);
            total += (uint)skipped;
            source.bytesRead += skipped;
        }

        // Starting at 0xE000 lets the loop run at least once; the loop ends as soon as a tag other
        // than an item tag, such as the 0xE0DD delimiter, is read.
        ushort tag = 0xE000;
        while ((tag == 0xE000) && source.HasMoreData())
        {
            uint itemLength = 0;
            total += source.EncodeTagPair(mode, ref tag, ref itemLength);
            if ((tag == 0xE000) && (itemLength > 0))
            {
                total += TransferFragmentBytes(source, mode, 0u, itemLength);
            }
        }
        return total;
    }

    /// <summary>
    /// Moves length bytes in chunks of at most 0xFFFFFFF bytes through one reused buffer. The last
    /// chunk is the remainder, so a length of 1000 gives one chunk of 1000 bytes.
    /// </summary>
    private static uint TransferFragmentBytes(DataElementCodec codec, ScanMode mode, uint total, long length)
    {
        uint chunk = 0xFFFFFFF;
        long chunks = (length / chunk) + (((length % chunk) > 0L) ? 1 : 0);
        byte[] buffer = DicomHelpers.CreateByteArray(Math.Min(chunk, length));
        for (int i = 0; i < chunks; i++)
        {
            if (i == (chunks - 1))
            {
                chunk = (uint)(length % chunk);
            }
            int offset = 0;
            codec.WriteArray(mode, buffer, ref offset, chunk, TagKind.Default2, 0u);
            total += (uint)length;
        }
        return total;
    }

    /// <summary>
    /// Emits the table length and then length / 4 entries taken from offsets. When length is 0 the
    /// offsets array is never touched.
    /// </summary>
    protected static uint ReadOffsets(DataElementCodec codec, ScanMode mode, uint[] offsets, uint length)
    {
        uint total = codec.WriteUInt32(mode, ref length);
        for (int i = 0; i < (length / 4); i++)
        {
            total += codec.WriteItem<uint>(mode, ref offsets[i], TagKind.Default2, 0u);
        }
        return total;
    }

    /// <summary>
    /// The new reader gets the same inner list objects rather than copies, so it shares segments
    /// with this instance until CloneFragments is called on it. It gets no Offsets, so its frame
    /// count comes from Fragments.Count.
    /// </summary>
    internal override PixelDataProvider Subset(IEnumerable<uint> frames, DicomDataSet dataSet)
    {
        FragmentReaderBase subset = new FragmentReaderBase(this.GetTransferSyntax());
        foreach (uint frame in frames)
        {
            int index = this.GetFrameIndex((int)frame);
            subset.Fragments.Add(this.Fragments[index]);
        }
        return subset;
    }

    /// <summary>
    /// Joins the frame's segments, each read from offset 0 of its base stream for segment.Length
    /// bytes, into one stream. That stream is wrapped in a BufferedStream.
    /// </summary>
    internal virtual Stream OpenFrameStream(int frame, DicomDataSet dataSet)
    {
        int index = this.GetFrameIndex(frame);
        FragmentStream stream = new FragmentStream();
        foreach (StreamSegment segment in this.Fragments[index])
        {
            stream.AddSegmentRange(segment.BaseStream, 0L, segment.Length);
        }
        return new BufferedStream(stream);
    }

    /// <summary>
    /// Always reports uint.MaxValue for encapsulated data.
    /// </summary>
    internal override uint GetFrameOffset(DicomDataSet dataSet, string transferSyntax) =>
        uint.MaxValue;

    /// <summary>
    /// Replaces every frame list with a new list of cloned segments, so that later edits no longer
    /// reach lists shared with another provider.
    /// </summary>
    internal virtual void CloneFragments()
    {
        List<List<StreamSegment>> list = new List<List<StreamSegment>>();
        foreach (List<StreamSegment> frame in this.Fragments)
        {
            list.Add(new List<StreamSegment>(frame.Select(segment => segment.Clone())));
        }
        this.Fragments = list;
    }

    /// <summary>
    /// Replaces target's offset array and fragment lists with copies of themselves. The offset copy
    /// only happens when this instance has a table, and it requires target.Offsets to be non-null.
    /// </summary>
    protected void CopyFrom(FragmentedFrames target)
    {
        if (this.Offsets != null)
        {
            target.Offsets = target.Offsets.Clone() as uint[];
        }
        target.CloneFragments();
    }

    /// <summary>
    /// Each call appends exactly one new frame made of one segment.
    /// </summary>
    internal void AddFragmentBytes(byte[] data)
    {
        List<StreamSegment> item = new List<StreamSegment> {
            new StreamSegment(data)
        };
        this.Fragments.Add(item);
    }

    internal void AddFragmentStream(Stream stream)
    {
        List<StreamSegment> item = new List<StreamSegment> {
            new StreamSegment(stream, 0L, stream.Length)
        };
        this.Fragments.Add(item);
    }

    internal override uint GetFrameLength(DicomDataSet dataSet) =>
        1;

    /// <summary>
    /// Builds a table from the fragments themselves: each frame's offset is the running total of
    /// its preceding items. Every item costs its even-padded length plus 8 header bytes, so a frame
    /// with segments of 101 and 50 bytes moves the next offset by 102+8 + 50+8 = 168. Returns the
    /// byte size of the table, which is 0 when the syntax needs transcoding.
    /// </summary>
    protected uint LoadOffsets(ref uint[] offsets, string transferSyntax, DicomDataSet dataSet)
    {
        uint length = DicomHelpers.NeedsPixelTranscoding(transferSyntax) ? 0u : (uint)(dataSet.FrameCount * 4);
        offsets = new uint[length / 4];
        uint position = 0;
        for (int frame = 0; frame < (length / 4); frame++)
        {
            int index = this.GetFrameIndex(frame + 1);
            offsets[frame] = position;
            // When the HandleMissingFragment registry value is above 0, empty frame lists are
            // added so that the indexing below does not run past the end of Fragments.
            if ((this.Fragments.Count <= index) && (DicomGlobal.GetRegWord("HandleMissingFragment", 0) > 0))
            {
                int missing = index - this.Fragments.Count + 1;
                for (int i = 0; i < missing; i++)
                {
                    this.Fragments.Add(new List<StreamSegment>());
                }
            }
            foreach (StreamSegment segment in this.Fragments[index])
            {
                position += (uint)DicomHelpers.AlignToEven(segment.Length) + 8u;
            }
        }
        return length;
    }

    /// <summary>
    /// Returns a cached frame when one exists. Otherwise it decompresses the frame's fragment
    /// stream into pooled buffers, applies the clamping and layout fixes below, caches the result,
    /// and restores the stream position.
    /// </summary>
    internal override PixelData2 CreateFrame(int frame, DicomDataSet dataSet, PixelRequest request, bool cache)
    {
        PixelData2 cached;
        if (this.TryGetFrame(frame, out cached, request, dataSet))
        {
            return cached;
        }

        // Data that needs transcoding is read as frame 1 unless this provider is a StreamCache.
        int frameIndex = (DicomHelpers.NeedsPixelTranscoding(dataSet.OriginalTS) && !(this is StreamCache)) ? 1 : frame;
        DicomHelpers.ValidateFrameIndex(frameIndex, dataSet);
        this.GetFrameIndex(frameIndex);

        uint frameLength;
        if (request != null)
        {
            Size size = request.GetScaledSize(dataSet);
            frameLength = (uint)(size.Width * size.Height * request.Components);
        }
        else
        {
            frameLength = dataSet.ExpandedFrameLength;
        }
        int length = (int)frameLength;

        PooledBuffers buffers = this.CreateBuffer(dataSet, request);
        IDecompressor decompressor = dataSet.GetFrameDecompressor(this.GetTransferSyntax(), frameIndex, true);
        Stream stream = this.OpenFrameStream(frameIndex, dataSet);
        // The starting position is saved so the stream can be rewound after decoding.
        long position = stream.Position;
        DecompressionArguments arguments = new DecompressionArguments(dataSet, stream, buffers.GetArray(), this.GetTransferSyntax(), request, frame);
        decompressor.Decompress(arguments);

        // Lossy JPEG samples above 8 bits, except 12 bits, are clamped to the largest value
        // BitsStored can hold; for example, 10 bits gives a maximum of 1023.
        if (DicomHelpers.IsJpegSyntax(this.GetTransferSyntax()) && (dataSet.BitsStored > 8) && DicomHelpers.IsJpegLossy(this.GetTransferSyntax()) && (dataSet.BitsStored != 12))
        {
            ushort[] samples = buffers.UShortBuffer.Buffer;
            ushort maximum = (ushort)((1 << dataSet.BitsStored) - 1);
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = Math.Min(samples[i], maximum);
            }
        }

        bool needsPlanarConfigTransform = decompressor.NeedsPlanarConfigTransform;
        // Converts interleaved samples into separate planes unless the FixBadPlanarConfig registry
        // value is set. With a length of 12 the plane size is 4, so source indices 0, 3, 6 and 9
        // form the first plane, and three planes are assumed.
        if ((dataSet.PlanarConfig == 1) && needsPlanarConfigTransform && (dataSet.Planes > 1) && (DicomGlobal.GetRegWord("FixBadPlanarConfig", 0) == 0))
        {
            if (buffers.ByteBuffer != null)
            {
                PooledArray<byte> planar = new PooledArray<byte>(length);
                byte[] source = buffers.ByteBuffer.Buffer;
                int planeSize = length / 3;
                for (int i = 0; i < planeSize; i++)
                {
                    planar.Buffer[i] = source[i * 3];
                    planar.Buffer[planeSize + i] = source[(i * 3) + 1];
                    planar.Buffer[(planeSize * 2) + i] = source[(i * 3) + 2];
                }
                buffers = new PooledBuffers { ByteBuffer = planar };
            }
            else if (buffers.UShortBuffer != null)
            {
                // The ushort path takes its length from the buffer rather than from frameLength.
                length = buffers.UShortBuffer.Buffer.Length;
                PooledArray<ushort> planar = new PooledArray<ushort>(length);
                ushort[] source = buffers.UShortBuffer.Buffer;
                int planeSize = length / 3;
                for (int i = 0; i < planeSize; i++)
                {
                    planar.Buffer[i] = source[i * 3];
                    planar.Buffer[planeSize + i] = source[(i * 3) + 1];
                    planar.Buffer[(planeSize * 2) + i] = source[(i * 3) + 2];
                }
                buffers = new PooledBuffers { UShortBuffer = planar };
            }
        }
        else if ((buffers.ByteBuffer != null) && needsPlanarConfigTransform && (dataSet.Planes == 3) && (dataSet.UncompressedPI == "YBR_FULL_422"))
        {
            byte[] source = buffers.ByteBuffer.Buffer;
            Size size = dataSet.Size;
            PooledArray<byte> expanded = new PooledArray<byte>(size.Width * size.Height * 3);
            byte[] target = expanded.Buffer;
            int sourceIndex = 0;
            int targetIndex = 0;
            // The condition sourceIndex + 3 < Length guarantees that all four bytes of a group
            // exist before any of them is read.
            while ((targetIndex < target.Length) && (sourceIndex + 3 < source.Length))
            {
                byte y1 = source[sourceIndex++];
                byte y2 = source[sourceIndex++];
                byte cb = source[sourceIndex++];
                byte cr = source[sourceIndex++];
                target[targetIndex++] = y1;
                target[targetIndex++] = cb;
                target[targetIndex++] = cr;
                // This check keeps the second pixel of a group from being written past the target
                // size of width * height * 3.
                if (targetIndex < target.Length)
                {
                    target[targetIndex++] = y2;
                    target[targetIndex++] = cb;
                    target[targetIndex++] = cr;
                }
            }
            buffers = new PooledBuffers { ByteBuffer = expanded };
        }

        PixelData2 result = new PixelData2(buffers, dataSet, request);
        this.CacheFrames(result, frame, dataSet.FrameCount, dataSet, request, cache);
        if (stream.CanSeek)
        {
            stream.Position = position;
        }
        return result;
    }

    /// <summary>
    /// Returns a frame count, not a byte size: the number of table entries when a table exists, and
    /// the number of fragment lists otherwise.
    /// </summary>
    internal override long GetFrameSize(DicomDataSet dataSet) =>
        this.Offsets?.Length ?? this.Fragments.Count;

    /// <summary>
    /// Read-only seekable view over a sequence of byte ranges in other streams, presented as one
    /// continuous stream. All segments must be added before the first read, seek or length query,
    /// because the layout is computed only once.
    /// </summary>
    internal class FragmentStream : Stream
    {
        private long position = 0L;
        private long length = 0L;
        private bool needsLayout = true;
        private readonly List<long> starts = new List<long>();
        private readonly List<SegmentInfo> segments = new List<SegmentInfo>();
        private int current;

        internal void AddSegment(Stream stream)
        {
            SegmentInfo item = new SegmentInfo {
                Data = stream,
                Length2 = stream.Length,
                Offset = 0L
            };
            this.segments.Add(item);
        }

        internal void AddSegmentRange(Stream stream, long offset, long length)
        {
            SegmentInfo item = new SegmentInfo {
                Data = stream,
                Length2 = length,
                Offset = offset
            };
            this.segments.Add(item);
        }

        public override void Flush()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Records the cumulative start of each segment and the total length. Segments added after
        /// the first call are not included in this layout.
        /// </summary>
        private void EnsureLayout()
        {
            if (!this.needsLayout)
            {
                return;
            }
            this.needsLayout = false;
            this.current = 0;
            this.length = 0L;
            foreach (SegmentInfo segment in this.segments)
            {
                this.starts.Add(this.length);
                this.length += segment.Length2;
            }
        }

        /// <summary>
        /// Copies from the current segment until count is satisfied or the segments run out.
        /// Example: with segments of 100 and 50 bytes, position 120 and count 40, it reads 30 bytes
        /// starting at Offset + 20 of the second segment and then returns 30.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (this.current >= this.segments.Count)
            {
                return 0;
            }
            this.EnsureLayout();
            int total = 0;
            while (count > 0)
            {
                if ((this.starts[this.current] + this.CurrentLength()) == this.position)
                {
                    this.current++;
                    if (this.current >= this.segments.Count)
                    {
                        return total;
                    }
                    continue;
                }
                // The chunk is limited to the bytes left in the current segment, so a single call
                // never reads across a segment boundary.
                int chunk = Math.Max(0, (int)Math.Min(count, (this.starts[this.current] + this.CurrentLength()) - this.position));
                Stream stream = this.CurrentStream();
                // The base stream is locked because its Position is shared, and the seek followed
                // by the read must not interleave with other readers of the same stream.
                lock (stream)
                {
                    this.CurrentStream().Position = (this.CurrentOffset() - this.starts[this.current]) + this.position;
                    this.CurrentStream().Read(buffer, offset, chunk);
                    this.position += chunk;
                }
                count -= chunk;
                offset += chunk;
                total += chunk;
            }
            return total;
        }

        /// <summary>
        /// After moving the position, it finds the segment that contains it. A position at or past
        /// the end leaves current equal to the segment count and returns 0, and after that Read
        /// returns nothing.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            this.EnsureLayout();
            switch (origin)
            {
                case SeekOrigin.Begin:
                    this.position = offset;
                    break;

                case SeekOrigin.Current:
                    this.position += offset;
                    break;

                case SeekOrigin.End:
                    this.position = this.length + offset;
                    break;
            }

            long start = 0L;
            this.current = 0;
            foreach (SegmentInfo segment in this.segments)
            {
                if ((start + segment.Length2) > this.position)
                {
                    return this.position;
                }
                this.current++;
                start += segment.Length2;
            }
            return 0L;
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override bool CanRead =>
            true;

        public override bool CanSeek =>
            true;

        public override bool CanWrite =>
            false;

        public override long Length
        {
            get
            {
                this.EnsureLayout();
                return this.length;
            }
        }

        public override long Position
        {
            get
            {
                this.EnsureLayout();
                // Once current is past the last segment, the position is reported as the total
                // length.
                if (this.current < this.segments.Count)
                {
                    return this.position;
                }
                return this.length;
            }
            set
            {
                this.EnsureLayout();
                this.Seek(value, SeekOrigin.Begin);
            }
        }

        private Stream CurrentStream() =>
            this.segments[this.current].Data;

        private long CurrentLength() =>
            this.segments[this.current].Length2;

        private long CurrentOffset() =>
            this.segments[this.current].Offset;

        /// <summary>
        /// Describes one range: Length2 bytes starting at Offset within Data.
        /// </summary>
        private class SegmentInfo
        {
            public long Length2;
            public long Offset;
            public Stream Data;
        }
    }
}
