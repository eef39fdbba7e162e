/*
 * Adapts a caller-supplied Stream as a reader source: positioning calls first run WriteElement
 * with default options and then seek or report the stream position, while buffer calls move blocks
 * through BlockIO. The isFirstPass flag set in the constructor decides which position
 * GetStreamPosition reports.
 */
using System;
using System.IO;

internal class StreamBackedSource : Part10StreamReader {
    private bool option;
    private readonly Stream stream;

    internal StreamBackedSource(Stream stream, bool option, Priority2 priority, bool isFirstPass, Func<int, Stream> streamCreator = null)
        : base(priority) {
        this.stream = stream;
        this.option = option;
        this.isFirstPass = isFirstPass;
        this.Tracker.SetStreamCreator(streamCreator);
    }

    internal override long GetStreamPosition() {
        // On the first pass the full length is reported, so a 4096-byte stream gives 4096;
        // otherwise the position is 0.
        return this.isFirstPass ? stream.Length : 0L;
    }

    internal override Stream GetStream() {
        return DicomUtilities.ReopenFileStream(stream);
    }

    internal override void ReadFrom(long position, Priority2 priority) {
        this.WriteElement(ReadOptions.Default, priority, true);
        stream.Seek(position, SeekOrigin.Begin);
    }

    internal override ulong GetValueLength(Priority2 priority) {
        this.WriteElement(ReadOptions.Default, priority, true);
        return (ulong)stream.Position;
    }

    internal override bool HasTrailingPadding() {
        // True only for a seekable FileStream that stays open after reading and whose read limit
        // is zero.
        if (!(this.stream is FileStream))
            return false;
        if (!this.stream.CanSeek)
            return false;
        if (this.GetReadBehaviours().CloseFilesAfterReading)
            return false;
        return this.GetReadLimit() == 0;
    }

    internal override void FillBuffer(ReadOptions options, uint count) {
        // uint.MaxValue requests one default-size block rather than a literal count.
        if (count == uint.MaxValue)
            count = DicomDataCodec.BlockSize;
        BlockIO.Transfer(this.stream, count, options, false);
        // The source is marked finished once a transfer leaves nothing available in options.
        if (BlockIO.GetAvailable(options) == 0)
            this.IsFinished = true;
    }

    internal override void FlushState(ReadOptions options) {
        BlockIO.Transfer(this.stream, (int)BlockIO.GetPending(options));
        // The pending count is cleared after the transfer, so a later flush does not move the same
        // bytes again.
        BlockIO.SetPending(options, 0U);
    }
}
