/*
 * Reads encapsulated pixel data from a stream, either walking every fragment on the first phase
 * or, when a quick read is possible, leaving frames to be grouped later on demand.
 * GetEncodedLength opens the stream and either stops early or records each fragment.
 * ResolveFragmentIndex then builds a frame's fragment group from FrameOffsets plus dataOffset, or
 * resumes from the cached scan point. Clones hold the stream through Retain, and Close or disposal
 * releases it.
 */
using WelroVo;

using System;
using System.Collections.Generic;
using System.IO;

internal class PixelDataReader : PixelDataCodec
{
    protected ReopenableStream cacheStream;

    /// <summary>
    /// cachedIndex and cachedPosition mark where sequential scanning resumes for frames past the
    /// offset table.
    /// </summary>
    private int cachedIndex;

    private long cachedPosition;

    /// <summary>
    /// Stream position where the data begins; FrameOffsets are relative to it.
    /// </summary>
    protected long dataOffset;

    internal PixelDataReader(string uid)
        : base(DicomUid.FromString(uid))
    {
    }

    internal void Open(Stream stream, long offset, long length)
    {
        cacheStream = new ReopenableStream(stream);
        dataOffset = offset;
        cachedPosition = dataOffset;
    }

    internal override PixelDataDecoder Duplicate(bool copyState)
    {
        // MemberwiseClone is shallow, so without copyState the clone holds the same stream
        // reference.
        PixelDataReader clone = MemberwiseClone() as PixelDataReader;
        if (copyState)
        {
            CopyStateFrom(clone);
            if (cacheStream != null)
            {
                clone.cacheStream = cacheStream.Retain();
            }
            PixelDataDecoder.TrackInstance(clone);
        }
        return clone;
    }

    internal override uint GetEncodedLength(FragmentedValueCodec codec, Phase phase, DicomDataSet dataSet, uint length)
    {
        bool quickRead;
        // Quick read is tried only when ShouldOmitBot is true, the stream offset is 0 and the
        // DisableQuickRead setting is 0, which is also its default. It is dropped if ReadPixelData
        // reports an empty offset table.
        if (!codec.ShouldOmitBot() || codec.GetStreamOffset() > 0)
        {
            quickRead = false;
        }
        else
        {
            quickRead = (DicomGlobal.GetRegWord("DisableQuickRead", 0) == 0);
        }

        uint offsetTableLength = 0U;
        uint total = ReadPixelData(codec, phase, dataSet, ref offsetTableLength);
        if (offsetTableLength == 0U)
        {
            quickRead = false;
        }

        if (phase != Phase.First)
        {
            total += SumFragmentLengths(codec, phase, dataSet);
            return total;
        }

        StreamSegment segment = null;
        if (codec.ShouldOmitBot())
        {
            segment = codec as StreamSegment;
            Open(segment.OpenStream(), segment.ByteCount, 0L);
            if (quickRead)
            {
                dataOffset = segment.ByteCount;
                if (offsetTableLength > 4U)
                {
                    // Reads the 32-bit length at dataOffset + 4. If the second frame offset is
                    // smaller than that length, the table is discarded and quick read is
                    // abandoned.
                    uint itemLength = BitConverter.ToUInt32(ImageUtilities.ReadBytesLocked(cacheStream, dataOffset + 4L, 4U), 0);
                    if (FrameOffsets[1] < itemLength)
                    {
                        FrameOffsets = null;
                        offsetTableLength = 0U;
                        quickRead = false;
                    }
                }
                if (quickRead)
                {
                    // On a quick read no fragments are loaded here, and 0 is returned.
                    segment.MarkComplete();
                    return 0U;
                }
            }
        }

        bool finished = false;
        while (!finished && codec.IsEncapsulatedValue())
        {
            // Each ChunkReader advances position past one chunk and sets finished at the end. Only
            // chunks read before finished is set are added, at offsets relative to dataOffset.
            long position = segment.ByteCount;
            ChunkReader chunk = new ChunkReader(cacheStream, ref position, ref finished);
            if (!finished)
            {
                AddFragmentAt(chunk, segment.ByteCount - dataOffset);
            }
            segment.ByteCount = position;
            segment.Seek(segment.ByteCount, phase);
        }
        return total;
    }

    internal override int ResolveFragmentIndex(int frame)
    {
        // Frames are 1-based, and video syntaxes keep everything in fragment 0.
        int fragment = frame - 1;
        if (ImageUtilities.IsVideoSyntax(TransferSyntaxUid()))
        {
            fragment = 0;
        }

        lock (this)
        {
            if (FragmentGroups.Count > fragment && FragmentGroups[fragment].Count > 0)
            {
                return fragment;
            }

            if (FrameOffsets == null)
            {
                throw new DicomException(708, frame.ToString());
            }

            int index;
            long position;
            // For example, with FrameOffsets {0, 5000}, dataOffset 200 and frame 1, the fragment
            // is 0, scanning starts at 200 and the limit is 5200, so chunks are read until
            // position reaches 5200 or finished is set.
            if (fragment >= 0 && FrameOffsets.Length > fragment)
            {
                index = fragment;
                position = FrameOffsets[fragment] + dataOffset;
            }
            else
            {
                index = cachedIndex;
                position = cachedPosition;
            }

            while (index < fragment + 1)
            {
                bool finished = false;
                List<ChunkReader> group = new List<ChunkReader>();
                long limit;
                if (FrameOffsets != null && FrameOffsets.Length > index + 1)
                {
                    limit = FrameOffsets[index + 1] + dataOffset;
                }
                else
                {
                    limit = long.MaxValue;
                }

                while (!finished && position < limit)
                {
                    ChunkReader chunk = new ChunkReader(cacheStream, ref position, ref finished);
                    if (!finished)
                    {
                        group.Add(chunk);
                    }
                }

                while (FragmentGroups.Count <= index)
                {
                    FragmentGroups.Add(new List<ChunkReader>());
                }
                FragmentGroups[index] = group;
                index++;
            }

            cachedPosition = position;
            // For non-video syntaxes, frame equals the next index to build.
            cachedIndex = frame;
            return fragment;
        }
    }

    private void CloseStream()
    {
        // Locks on this, as ResolveFragmentIndex does, so the stream cannot be closed during a
        // scan.
        lock (this)
        {
            if (cacheStream != null)
            {
                cacheStream.Close();
                cacheStream = null;
            }
        }
    }

    protected override void Dispose4(bool disposing)
    {
        if (disposing)
        {
            CloseStream();
        }
        base.Dispose4(disposing);
    }

    public void Close()
    {
        Dispose4(true);
    }
}
