/*
 * Configures a Part10Reader for explicit VR little endian data that has no meta header, reporting
 * a meta length of zero and doing nothing when a segment starts.
 */
using System;
using System.IO;
using WelroVo.DirectAccess.Utilities;
using WelroVo.DirectAccess.Pixels;
using WelroVo.DirectAccess.PixelProcessing;
using WelroVo.Internal;


class ExplicitLittleEndianStream : Part10Reader
{ internal ExplicitLittleEndianStream():base(Phase.Last)
   { ExplicitVr = true;
     TransferSyntax2 = WelroVo.DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian;
   }

  internal override long GetMetaLength() { return 0L; }

  internal override void PrepareSegment(TagKind kind, uint length) {  }

  internal override void FinishSegment(TagKind kind) { Fragments.b(kind,0); }


  /// <summary>
  /// Streaming and seeking are not supported here; both throw NotImplementedException.
  /// </summary>
  internal override Stream OpenStream()
   { throw new NotImplementedException("Internal Error - StreamCopy"); }

  internal override void Seek(long offset, Phase phase)
   { throw new NotImplementedException("Internal Error - Seek"); }


}
