/*
 * Wraps a Stream as a DicomReaderBase source that reads and writes at explicit positions. The
 * constructor stores the stream and readiness flag, hands the optional stream factory to the
 * writer and records the total length. Segment data passes through the shared segments object:
 * ReserveSegment fills a segment from the stream, and FinishSegment writes it back and clears its
 * write offset.
 */
using System;
using System.IO;

internal class StreamSourceEntry : DicomReaderBase {
        private readonly Stream stream;
        private bool leaveOpen;
        internal StreamSourceEntry(Stream stream, bool option, ScanMode mode, 
            bool isReady, Func<int, Stream> streamFactory = null, long totalLength = 0L)
            : base(mode)
        {
            this.stream = stream;
            this.IsReady = isReady;
            this.writer.SetStreamFactory(streamFactory);
            this.TotalLength = totalLength;
        }
        internal bool GetBlockSize()
        {
            return this.leaveOpen;
        }
        internal void SetLeaveOpen(bool value)
        {
            this.leaveOpen = value;
        }
        internal override long ComputeLength()
        {
            // A source that is not ready reports zero instead of reading the stream's Length.
            if (!this.IsReady)
            {
                return 0L;
            }
            return this.stream.Length;
        }
        internal override Stream OpenStream()
        {
            return DicomHelpers.ReopenFileStream(this.stream);
        }
        internal override void ReadFrom(long position, ScanMode mode)
        {
            // The state is reset to Default2 before the position moves.
            this.WriteValue(TagKind.Default2, mode, true);
            this.stream.Position = position;
        }
        internal override void SetLength(long position)
        {
            this.stream.Position = position;
        }
        internal override ulong GetEncodedLength(ScanMode mode)
        {
            // As in ReadFrom, the Default2 state is written first, so the returned position
            // includes that write.
            this.WriteValue(TagKind.Default2, mode, true);
            return (ulong)this.stream.Position;
        }
        internal override bool HasBasicOffsetTable()
        {
            // Only a seekable FileStream whose files stay open after reading, at nesting level
            // zero, reports true; any other stream reports false.
            if (this.stream is FileStream && this.stream.CanSeek && !this.GetReadBehaviours().CloseFilesAfterReading)
            {
                return this.GetNestingLevel() == 0;
            }
            return false;
        }
        internal override void ReserveSegment(TagKind segment, uint length)
        {
            // uint.MaxValue stands for no explicit length, so the codec's block size is loaded
            // instead.
            if (length == uint.MaxValue)
            {
                length = DataElementCodec.GetBlockSize();
            }
            segments.LoadFromStream(this.stream, length, segment, false);
            // When nothing could be loaded into the segment, the source is marked complete.
            if (segments.GetSegmentLength(segment) == 0u)
            {
                this.isComplete = true;
            }
        }
        internal override void FinishSegment(TagKind segment)
        {
            // Saves the bytes up to the segment's write offset, then resets that offset to zero so
            // the next use starts empty.
            segments.SaveToStream(this.stream, (int)segments.GetWriteOffset(segment));
            segments.SetWriteOffset(segment, 0u);
        }
        public bool IsDeflateStream()
        {
            return this.stream is System.IO.Compression.DeflateStream;
        }
}
