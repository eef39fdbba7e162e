/*
 * Two StreamSourceBase implementations supply data and length fields to a ByteWriter.
 * ExplicitLittleEndianSource reports zero length, writes no chunk data and writes a zero 32-bit
 * length. WrappedStreamSource reads from a caller's stream through StreamHelper, and it calls
 * ForwardSeek with the target syntax before reading or moving the stream position.
 */
using System;
using System.IO;
using System.IO.Compression;

internal partial class ExplicitLittleEndianSource : StreamSourceBase
{
  /// <summary>
  /// The base gets TransferSyntax.Dataset, and the body then marks the source as explicit VR with
  /// the explicit little endian UID.
  /// </summary>
  internal ExplicitLittleEndianSource() : base(TransferSyntax.Dataset)
  {
    IsExplicitVr = true;
    TransferSyntaxUid = WelroVo.DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian;
  }

  internal override long GetLength()
  {
    return 0;
  }

  internal override void WriteChunk(ByteWriter writer, uint length)
  {
  }

  internal override void WriteLength(ByteWriter writer)
  {
    StreamHelper.WriteUInt32(writer, 0u);
  }

  internal override Stream GetStream()
  {
    throw new NotImplementedException("Internal Error - StreamCopy");
  }

  internal override void SeekTo(long position, TransferSyntax target)
  {
    throw new NotImplementedException("Internal Error - Seek");
  }

  internal override void Reposition(long length)
  {
    throw new NotImplementedException();
  }
}

internal partial class WrappedStreamSource : StreamSourceBase
{
  internal WrappedStreamSource(Stream stream, bool sequential, TransferSyntax target, bool delayed, Func<int, System.IO.Stream> streamFactory = null) : base(target)
  {
    this.sourceStream = stream;
    // The delayed flag becomes HasKnownLength, so GetLength returns sourceStream.Length only when
    // delayed was true and returns 0 otherwise.
    this.HasKnownLength = delayed;
    dicomFile.SetStreamFactory(streamFactory);
  }

  internal override long GetLength()
  {
    if (HasKnownLength)
    {
      return sourceStream.Length;
    }
    return 0;
  }

  internal override Stream GetStream()
  {
    return StreamWrapper.ReadStream(sourceStream);
  }

  internal override void SeekTo(long position, TransferSyntax target)
  {
    // ForwardSeek runs first, and the seek then goes to an absolute position measured from the
    // start of the stream.
    ForwardSeek(ByteWriter.Default, target, true);

    sourceStream.Seek(position, SeekOrigin.Begin);
  }

  internal override void Reposition(long length)
  {
    sourceStream.Seek(length, SeekOrigin.Begin);
  }

  internal override ulong GetPosition(TransferSyntax target)
  {
    ForwardSeek(ByteWriter.Default, target, true);
    return (ulong)sourceStream.Position;
  }

  internal override bool CanSeekWithoutCopy()
  {
    // In-place seeking needs all four checks to pass, ending with no outstanding references.
    if (!(sourceStream is FileStream)) { return false; }
    if (!sourceStream.CanSeek) { return false; }
    if (GetDicomFile().CloseFilesAfterReading) { return false; }
    return (GetReferenceCount() == 0);
  }

  internal override void WriteChunk(ByteWriter writer, uint length)
  {
    // uint.MaxValue means no explicit size, so DefaultLength is copied instead.
    if (length == uint.MaxValue) { length = FragmentSourceBase.DefaultLength; }

    StreamHelper.Copy(sourceStream, length, writer, false);

    // isImplicit is set only when the writer's nesting level is zero after the copy.
    if (StreamHelper.GetNestingLevel(writer) == 0)
    {
      isImplicit = true;
    }
  }

  internal override void WriteLength(ByteWriter writer)
  {
    // The pending length is cast to int for the copy, and a zero 32-bit value follows it.
    StreamHelper.Copy(sourceStream, (int)StreamHelper.GetPendingLength(writer));
    StreamHelper.WriteUInt32(writer, 0u);
  }

  public bool IsDeflated()
  {
    // This is true only when the wrapped stream itself is a DeflateStream.
    return sourceStream is DeflateStream;
  }
}
