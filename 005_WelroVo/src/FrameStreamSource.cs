/*
 * Serves frames as streams returned by a callback that takes a 1-based frame number. The
 * constructor fetches frame 1 once and throws DicomException 709 if that stream's start does not
 * match the encoding. It keeps the stream as CurrentStream and reuses it for frame 1 until
 * DetachDataSet clears it. OpenFrameStream pads odd-length streams to an even length.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;
using WelroVo;
using WelroVo.DicomCodecs;

internal class FrameStreamSource : EncapsulatedFrameSource
{
  internal Func<int, Stream> FrameProvider;
  Stream fileNotNullStream;

  internal FrameStreamSource(String encoding, Func<int, Stream> Files)
    : base(AeTitle.FromString(encoding))
  {
    FrameProvider = Files;
    // The callback runs during construction, so it must already be able to supply frame 1.
    this.CurrentStream = FrameProvider(1);

    if (!(CodecGlobal.CheckStreamDecompressStart(this.CurrentStream, encoding)))
    {
      throw new DicomException(709, encoding);
    }

  }

  internal Stream CurrentStream
  {
    get { return fileNotNullStream; }

    set { fileNotNullStream = value; }
  }

  internal override Stream OpenFrameStream(Int32 frameNum, DicomDataSet ds)
  {
    Stream fileNotNull;

    // After a detach, frame 1 is requested from the provider again.
    if (frameNum == 1 && this.CurrentStream != null)
    {
      fileNotNull = this.CurrentStream;
    }
    else
    {
      fileNotNull = FrameProvider(frameNum);
    }

    // A 1001-byte stream is returned as a 1002-byte composite ending in one zero byte, and the
    // underlying stream is left unchanged.
    if (fileNotNull.Length % 2 == 1)
    {
      FragmentStream imageSource;
      imageSource = new FragmentStream();
      imageSource.AddSegment(fileNotNull);
      imageSource.AddSegment(new MemoryStream(new Byte[1]));
      return imageSource;
    }

    return fileNotNull;
  }

  internal override void DetachDataSet(DicomDataSet ds)
  {
    // Locking on the dataset serializes the detach with other code that locks the same dataset.
    lock (ds) { base.DetachDataSet(ds); this.CurrentStream = null; }
  }

  internal override Int32 GetFragmentIndex(Int32 frame)
  {
    return frame - 1;
  }
}
