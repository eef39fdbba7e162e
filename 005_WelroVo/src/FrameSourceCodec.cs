/*
 * Adapts an external frame source to the pixel decoding path. DecodeFrame allocates buffers for
 * the request, has the source fill the byte buffer, and wraps the result in a PixelSurface. The
 * colour model is fixed to RGB, and no raw frame stream is offered.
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
using WelroVo.Internal;

internal class FrameSourceCodec : EncapsulatedFrameSource
{
  private readonly IFrameSource source;

  internal FrameSourceCodec(WelroVo.IFrameSource source) : base(AeTitle.FromString("IMPORT"))
  {
    this.source = source;
  }

  internal override PixelSurface DecodeFrame(Int32 frame, DicomDataSet ds, PixelRequest request, Boolean fast)
  {
    BufferSet buffers = this.AllocateBuffers(ds, request);
    // The source is indexed from zero, while frame numbers here start at 1.
    this.source.ReadFrame(frame - 1, buffers.byteBuffer.Bytes);
    return new PixelSurface(buffers.byteBuffer, ds, request);
  }

  internal override String GetColorModel(DicomDataSet np)
  {
    return "RGB";
  }

  internal override Int32 GetFragmentIndex(Int32 frame)
  {
    return frame - 1;
  }

  internal override PixelDataSource Clone3(Boolean deep)
  {
    // Both shallow and deep clones get a new codec over a cloned source.
    return new FrameSourceCodec(this.source.Clone());
  }

  internal override Stream OpenFrameStream(Int32 frameNum, DicomDataSet ds)
  {
    return null;
  }
}
