using System.IO;

/// <summary>
/// Implements the DICOM input based on a stream of bytes (System.IO.Stream).
/// </summary>
internal class StreamSegment : Part10Reader
{
    /// <summary>
    /// Flag given at construction.
    /// </summary>
    bool autoFinal;

    /// <summary>
    /// The underlying input stream.
    /// </summary>
    readonly Stream stream;

    /// <summary>
    /// Creates a new DICOM input based on the specified stream of bytes.
    /// </summary>
    /// <param name="stream">The input stream.</param>
    /// <param name="autoFinal">Flag kept by this reader.</param>
    /// <param name="phase">The phase passed to the base reader.</param>
    /// <param name="isActive">Whether the stream length is reported.</param>
    internal StreamSegment(Stream stream, bool autoFinal, Phase phase,
            bool isActive)
        : base(phase)
    {
        this.stream = stream;
        this.autoFinal = autoFinal;
        this.IsActive = isActive;
    }

    /// <summary>
    /// Gets the current length of the stream.
    /// </summary>
    /// <returns>Length of the stream, or 0 when not active.</returns>
    internal override long GetMetaLength()
    {
        // When inactive the length reads as 0 and the stream is not queried.
        return this.IsActive ? stream.Length : 0;
    }

    /// <summary>
    /// Gets the stream to read from.
    /// </summary>
    /// <returns>The stream object.</returns>
    internal override Stream OpenStream()
    {
        return ImageUtilities.ToFileStream(stream);
    }

    /// <summary>
    /// Sets the current stream position to the given value.
    /// </summary>
    /// <param name="position">A new position within the stream.</param>
    internal override void Seek(long position, Phase phase)
    {
        // The WriteValue call is made before the position changes, for the same phase as the move.
        this.WriteValue(TagKind.Default2, phase, true);
        stream.Seek(position, SeekOrigin.Begin);
    }

    /// <summary>
    /// Returns the current stream position.
    /// </summary>
    /// <returns>The current stream position.</returns>
    internal override ulong GetFixedSize(Phase phase)
    {
        // The position is cast to ulong, which is lossless because a stream position is never
        // negative.
        this.WriteValue(TagKind.Default2, phase, true);
        return (ulong) stream.Position;
    }

    /// <summary>
    /// Determines whether the basic offset table may be left out.
    /// </summary>
    /// <returns>True for a seekable file stream that stays open and is at offset 0.</returns>
    internal override bool ShouldOmitBot()
    {
        // Each check below must hold, and any failing one keeps the offset table: the stream must
        // be a seekable FileStream that stays open after reading and sits at offset 0.
        if (!(stream is FileStream))
            return false;
        if (!stream.CanSeek)
            return false;
        if (this.GetReadBehaviours().CloseFilesAfterReading)
            return false;
        return this.GetStreamOffset() == 0;
    }

    /// <summary>
    /// Reads the next segment of a value from the stream.
    /// </summary>
    /// <param name="length">The number of bytes to read; undefined length reads a block.</param>
    internal override void PrepareSegment(TagKind kind, uint length)
    {
        // A length of uint.MaxValue is the undefined-length marker, so a fixed block of BlockSize
        // bytes is read in its place rather than that many bytes.
        if (length == uint.MaxValue)
            length = BlockSize;
        PduBuffer.yg(this.stream, length, kind, false);
        // When nothing remains for this kind after the read, the reader is marked complete.
        if (PduBuffer.g(kind) == 0u)
            this.IsComplete = true;
    }

    /// <summary>
    /// Skips the remainder of the current segment.
    /// </summary>
    internal override void FinishSegment(TagKind kind)
    {
        PduBuffer.yg(this.stream, (int) PduBuffer.d(kind));
        // After the skip, the stored count for this kind is reset to zero.
        PduBuffer.b(kind, 0u);
    }
}
