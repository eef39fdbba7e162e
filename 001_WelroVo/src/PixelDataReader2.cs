/*
 * Reads uncompressed pixel frames from a stream, where each frame sits in a fixed-length slot
 * after a base offset, and caches the decoded frames. Open sets the stream, data offset and frame
 * length that ReadFrame and WriteElement use, and OpenFile opens a file read-only for it.
 * Configure clones the reader and, when sharing, retains the stream for the clone. Closing the
 * stream is guarded by a monitor lock.
 */
using System;
using System.IO;
using System.Threading;
using WelroVo;
using WelroVo.Internal;

internal class PixelDataReader2 : PixelDataCodec {
  long frameLength;

  long dataOffset;

  SynchronizedStream stream;

  internal override PixelDataSource Configure(bool share) {
    // MemberwiseClone copies field references, so the clone points at the same stream object
    // unless the share branch retains it.
    PixelDataReader2 clone = this.MemberwiseClone() as PixelDataReader2;
    if (share) {
      if (this.stream != null) {
        clone.stream = this.stream.Retain();
      }
      PixelDataSource.ReleaseCache(clone);
    }
    return clone;
  }

  internal void OpenFile(string fileName, long offset, long length, string transferSyntax) {
    this.Open(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read), offset, length);
  }

  internal override DecodedFrame ReadFrame(int frameNumber, DicomDataSet dataSet, PixelRequest request) {
    DecodedFrame frame;
    Array pixels;
    PixelDataSource.ValidateFrameNumber(frameNumber, dataSet);
    if (this.TryGetCachedFrame(frameNumber, out frame, request, dataSet)) {
      return frame;
    }
    // A frame length of zero, as set by WriteElement's Open call, falls back to the data set's
    // native frame length.
    if (this.frameLength == 0L) {
      this.frameLength = dataSet.NativeFrameLength;
    }
    if (dataSet.BitsAllocated <= 8) {
      // Frame n starts at dataOffset + (n - 1) * frameLength. For example, offset 100 and length
      // 512 put frame 3 at 1124.
      pixels = this.stream.ReadBytes(this.dataOffset + (frameNumber - 1) * this.frameLength, dataSet.NativeFrameLength);
    } else if (dataSet.BitsAllocated <= 16) {
      pixels = this.stream.ReadUInt16Array(this.dataOffset + (frameNumber - 1) * this.frameLength, dataSet.NativeFrameLength / 2u);
    } else {
      pixels = this.stream.ReadUInt32Array(this.dataOffset + (frameNumber - 1) * this.frameLength, dataSet.NativeFrameLength / 4u);
    }
    if (dataSet.ShouldBe422) {
      // Byte reordering only handles byte arrays, so samples wider than 8 bits throw.
      if (!(pixels is byte[])) {
        throw new Exception(dataSet.EffectivePhotometricInterpretation + " Image of over 8 bit is currently not supported.");
      }
      pixels = this.ReorderPixelBytes((byte[])pixels, dataSet);
    }
    frame = new DecodedFrame(pixels, dataSet);
    this.EnsureFrameCache(frame, frameNumber, dataSet.FrameCount, dataSet);
    return frame;
  }

  internal override uint WriteElement(DicomCodec codec, ScanMode category, DicomDataSet dataSet, uint length) {
    uint written = 0u;
    // An odd length gets one pad byte, so 7 becomes 8.
    if ((length & 1u) > 0u) {
      ++length;
    }
    if (category == ScanMode.Default) {
      StoreMessageBase message = codec as StoreMessageBase;
      // The message's offset at this point becomes the data offset, and the offset is then
      // advanced by the padded length.
      this.Open(message.OpenStream(), message.offset, 0L);
      uint size = length;
      message.offset += size;
      if (message.HasData()) {
        message.Seek(this.dataOffset + size, category);
        message.Allocate(ReadOptions.a, 16u);
      }
      written += size;
    } else if ((category == ScanMode.Small) || (category == ScanMode.Large)) {
      written += this.WriteEncapsulatedFrames(codec, category, dataSet);
    } else {
      written += length;
    }
    return written;
  }

  internal void Open(Stream source, long offset, long length) {
    this.stream = new SynchronizedStream(source);
    this.dataOffset = offset;
    this.frameLength = length;
  }

  void CloseStream() {
    PixelDataReader2 lockTarget = this;
    bool lockTaken = false;
    try {
      // The lock makes closing the stream and clearing the field happen together, so the stream is
      // closed at most once.
      Monitor.Enter(lockTarget, ref lockTaken);
      if (this.stream != null) {
        this.stream.Close();
        this.stream = null;
      }
    } finally {
      if (lockTaken) {
        Monitor.Exit(lockTarget);
      }
    }
  }

  protected override void DisposeResources(bool disposing) {
    if (disposing) {
      this.CloseStream();
    }
    base.DisposeResources(disposing);
  }

  public void Release() {
    this.DisposeResources(true);
  }
}
