/*
 * Indexes the fragments of encapsulated pixel data in a stream so that each frame's fragments can
 * be found. When a usable basic offset table exists, ReadFrame only attaches the stream, and
 * GetFrameIndex later reads frames on demand under a lock. Otherwise ReadFrame walks every
 * fragment up front and records each fragment's offset from the data start. Both methods share the
 * reader, data start, last frame and last position, so ReadFrame must attach the stream before any
 * frame is indexed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WelroVo;

internal class FrameIndexReader : FragmentedFrames, IImageReceiver
    {
        protected SynchronizedStream Reader;

        /// <summary>
        /// The 1-based number of the last frame indexed and the stream position after it, used to
        /// resume reading for frames past the offset table.
        /// </summary>
        private int lastFrame;

        private long lastPosition;

        private long dataStart;

        public FrameIndexReader(UidString transferSyntax) : base(transferSyntax)
        {
        }

        internal override PixelDataProvider Wrap(bool copy)
        {
            FrameIndexReader clone = MemberwiseClone() as FrameIndexReader;
            if (!copy)
            {
                return clone;
            }
            // A deep copy takes its own retained reference to the shared reader, and the clone's
            // slots are cleared.
            CopyFrom(clone);
            if (Reader != null && clone != null)
            {
                clone.Reader = Reader.Retain();
            }
            PixelDataProvider.ClearSlots(clone);
            return clone;
        }

        internal override uint ReadFrame(DataElementCodec codec, ScanMode mode, DicomDataSet dataSet, uint length)
        {
            bool quickRead;
            // Quick read needs a basic offset table at the top nesting level, and stays on unless
            // the DisableQuickRead setting is non-zero (default 0).
            if (codec.HasBasicOffsetTable() && codec.GetNestingLevel() <= 0)
            {
                quickRead = DicomGlobal.GetRegWord("DisableQuickRead", 0) == 0;
            }
            else
            {
                quickRead = false;
            }

            uint offsetTableLength = 0u;
            uint total = ComputeFragmentLength(codec, mode, dataSet, ref offsetTableLength);
            // An empty offset table gives no frame positions, so the fragments must be scanned.
            if (offsetTableLength == 0u)
            {
                quickRead = false;
            }

            // Scan modes other than Default only add up the length and return without opening a
            // stream.
            if (mode != ScanMode.Default)
            {
                total += ComputeDataLength(codec, mode, dataSet);
                return total;
            }

            StreamSourceEntry entry = codec as StreamSourceEntry;
            Stream stream = dataSet.OurFileStream;
            if (stream == null)
            {
                stream = entry.OpenStream();
            }
            AttachStream(stream, entry.bytesRead);

            if (quickRead)
            {
                dataStart = entry.bytesRead;
                // With more than one 4-byte entry, the value 4 bytes past the data start is read
                // as the first fragment's length. A second offset smaller than that value cannot
                // start a frame, so the table is dropped and a full scan is done.
                if (offsetTableLength > 4u)
                {
                    uint firstFragmentLength = BitConverter.ToUInt32(DicomHelpers.ReadBytes(Reader, dataStart + 4L, 4u), 0);
                    if (Offsets[1] < firstFragmentLength)
                    {
                        Offsets = null;
                        quickRead = false;
                    }
                }
                if (quickRead)
                {
                    // Returning 0 leaves the fragments unread; GetFrameIndex reads them when a
                    // frame is asked for.
                    entry.MarkComplete();
                    return 0u;
                }
            }

            bool finished = false;
            while (!finished)
            {
                if (!codec.HasMoreData())
                {
                    return total;
                }
                long position = entry.bytesRead;
                // The segment advances position; once finished is set, that segment is not added
                // as a fragment.
                StreamSegment segment = new StreamSegment(Reader, ref position, ref finished);
                if (!finished)
                {
                    AddFragment(segment, entry.bytesRead - dataStart);
                }
                entry.bytesRead = position;
                entry.ReadFrom(entry.bytesRead, mode);
            }
            return total;
        }

        private void AttachStream(Stream stream, long offset)
        {
            Reader = new SynchronizedStream(stream);
            dataStart = offset;
            lastPosition = dataStart;
        }

        internal override int GetFrameIndex(int frameNumber)
        {
            int index = frameNumber - 1;
            // For these transfer syntaxes every frame maps to index 0.
            if (DicomHelpers.NeedsPixelTranscoding(GetTransferSyntax()))
            {
                index = 0;
            }
            lock (this)
            {
                if (Fragments.Count > index && Fragments[index].Count > 0)
                {
                    return index;
                }
                if (Offsets == null)
                {
                    // Without an offset table, a frame that is not yet indexed cannot be located.
                    throw new DicomException(708, frameNumber.ToString());
                }
                int current;
                long position;
                // A frame covered by the offset table is read from the offset of the first frame
                // not yet indexed, as frames decoded in parallel may ask for frame 3 before frame
                // 2. Otherwise scanning resumes from the last frame read.
                if (index >= 0 && Offsets.Length > index)
                {
                    current = Math.Min(index, Fragments.Count);
                    position = Offsets[current] + dataStart;
                }
                else
                {
                    current = lastFrame;
                    position = lastPosition;
                }
                // For frame 3 with five offsets and one frame indexed, index is 2 and current is
                // min(2, 1) = 1. Frames at indices 1 and 2 are read, and Fragments.Count becomes
                // 3.
                while (current < index + 1)
                {
                    bool finished = false;
                    List<StreamSegment> segments = new List<StreamSegment>();
                    long end;
                    if (Offsets.Length > current + 1)
                    {
                        end = Offsets[current + 1] + dataStart;
                    }
                    else
                    {
                        // The last offset table entry has no successor, so that frame is read
                        // until finished is set.
                        end = long.MaxValue;
                    }
                    while (!finished && position < end)
                    {
                        StreamSegment segment = new StreamSegment(Reader, ref position, ref finished);
                        if (!finished)
                        {
                            segments.Add(segment);
                        }
                    }
                    // Frames are appended in read order, which is frame order.
                    Fragments.Add(segments);
                    current++;
                }
                lastPosition = position;
                // Because lastFrame is 1-based, it equals the 0-based index of the next frame to
                // read when scanning resumes.
                lastFrame = frameNumber;
            }
            return index;
        }
    }
