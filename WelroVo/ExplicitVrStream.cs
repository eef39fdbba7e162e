/*
 * Sets up a DicomReaderBase for explicit-VR little-endian data in large scan mode. It reports a
 * length of zero, accepts segment reservations without recording them, and resets a segment's
 * write offset when that segment is finished.
 */
using System;
using System.IO;
using WelroVo;
using DicomUIDs = WelroVo.DicomUIDs;

internal class ExplicitVrStream : DicomReaderBase
{
	internal ExplicitVrStream() : base(ScanMode.Large)
	{
		IsExplicit = true;
		this.TransferSyntax = DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian;
	}

	/// <summary>
	/// The length stays zero whatever sizes were passed to ReserveSegment.
	/// </summary>
	internal override long ComputeLength()
	{
		return 0L;
	}

	internal override void ReserveSegment(TagKind segment, uint size)
	{
	}

	internal override void FinishSegment(TagKind segment)
	{
		// Finishing always resets the write offset to zero, whatever segment was reserved.
		segments.SetWriteOffset(segment, 0U);
	}

	internal override Stream OpenStream()
	{
		throw new NotImplementedException("Internal Error - StreamCopy");
	}

	internal override void ReadFrom(long limit, ScanMode mode)
	{
		throw new NotImplementedException("Internal Error - Seek");
	}

	internal override void SetLength(long length)
	{
		throw new NotImplementedException();
	}
}
