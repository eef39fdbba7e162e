/*
 * Base pixel codec that reports implicit VR little endian as its transfer syntax. It gathers the
 * frames read at the given offsets into a frame collection, widens packed 4-byte groups to 6
 * bytes, and sizes values from the dataset's frame lengths.
 */
using System;
using WelroVo;
using WelroVo.Internal;
using WelroVo.DicomUIDs;

internal abstract class PixelDataCodec : PixelDataSource
{
	internal override string GetTransferSyntax()
	{
		return TransferSyntaxes.ImplicitVRLittleEndian;
	}

	internal override PixelDataSource WithFrames(System.Collections.Generic.IEnumerable<uint> fragments, DicomDataSet ds)
	{
		FrameCollection encapsulated = new FrameCollection();
		System.Collections.Generic.List<Array> list = new System.Collections.Generic.List<Array>();
		foreach (uint offset in fragments)
			list.Add(ReadFrame((int)offset, ds, null).yd);
		encapsulated.c = list.ToArray();
		return encapsulated;
	}

	/// <summary>
	/// Each 4-byte input group [a,b,c,d] becomes [a,c,d,b,c,d], repeated for ExpandedFrameLength/6
	/// groups. Output bytes past the last full group are not written by the loop, and the input
	/// must hold at least 4 bytes per group.
	/// </summary>
	protected byte[] ReorderPixelBytes(byte[] bytes, DicomDataSet ds)
	{
		int frameLength = (int)ds.ExpandedFrameLength;
		int source = 0;
		int target = 0;
		byte[] buffer = DicomUtilities.AllocateBytes(frameLength);
		for (uint index = 0; index < (long)frameLength/6; ++index)
		{
			buffer[target++] = bytes[source];
			buffer[target++] = bytes[source + 2];
			buffer[target++] = bytes[source + 3];
			buffer[target++] = bytes[source + 1];
			buffer[target++] = bytes[source + 2];
			buffer[target++] = bytes[source + 3];
			source += 4;
		}
		return buffer;
	}

	internal override uint ComputeFrameLength(DicomDataSet ds)
	{
		if (ds.BitsAllocated <= 8)
			return 1U;
		return 2U;
	}

	internal override uint ComputeSyntaxLength(DicomDataSet ds, string value)
	{
		// Native frame length times frame count, rounded up to even, so 3 frames of 5 bytes give
		// 16.
		return (uint)((ds.NativeFrameLength * (long)ds.FrameCount + 1L) & -2L);
	}
}
