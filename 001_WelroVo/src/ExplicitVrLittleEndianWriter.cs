/*
 * Set up for the explicit VR little endian transfer syntax but holds no data: length is zero,
 * Allocate does nothing, and OpenStream and Seek throw NotImplementedException.
 */
using System;
using System.IO;
using WelroVo;
using DicomUIDs = WelroVo.DicomUIDs;

internal class ExplicitVrLittleEndianWriter : StoreMessageBase
{
	internal override long GetLength()
	{
		return 0L;
	}

	internal override void Allocate(ReadOptions A_0, uint A_1)
	{
	}

	internal override void CloseSlot(ReadOptions A_0)
	{
		// Closing a slot still passes zero to BufferHelper.WriteUInt32.
		BufferHelper.WriteUInt32(A_0, 0U);
	}

	internal ExplicitVrLittleEndianWriter() : base(ScanMode.Small)
	{
		this.isExplicitVr = true;
		this.transferSyntax2 = (string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian;
	}

	internal override Stream OpenStream()
	{
		throw new NotImplementedException("Internal Error - StreamCopy");
	}

	internal override void Seek(long A_0, ScanMode A_1)
	{
		throw new NotImplementedException("Internal Error - Seek");
	}
}
