/*
 * On input, reads one fragment, trims its wrapping bytes, and picks the transfer syntax from the
 * opening markers before storing the data. Other directions use the base behaviour.
 */
using System;
using WelroVo;

internal class JpegFrameReader : EncapsulatedPixelCodec
{
	internal JpegFrameReader(string transferSyntax)
				: base(transferSyntax)
	{
	}

	internal override uint GetDataLength(DicomElementCodec codec, Alignment2 direction, DicomDataSet dataSet, uint length)
	{
		if (direction != Alignment2.Left)
		{
			return base.GetDataLength(codec, direction, dataSet, length);
		}
		byte[] data = ArrayFactory.g(length);
		uint result = codec.TransferBytesAuto(direction, ref data, length, ByteOrder.a, GetFragmentCount(dataSet));
		// Strips leading 8-byte headers that begin 254, 255. The uint at offset 4 is also skipped
		// only when it is at most 4: a value of 4 drops 12 bytes, a value of 100 drops 8.
		while (data.Length >= 8 && data[0] == 254 && data[1] == 255)
		{
			uint itemLength = BitConverter.ToUInt32(data, 4);
			uint skip = 8u;
			if (itemLength <= 4u)
			{
				skip += itemLength;
			}
			byte[] trimmed = new byte[data.Length - (long)skip];
			Array.Copy(data, skip, trimmed, 0L, data.Length - skip);
			data = trimmed;
		}
		// A second byte of 255 without a first one is taken as pairwise-swapped data, so each pair
		// is swapped back.
		if (data.Length >= 2 && data[0] != 255 && data[1] == 255)
		{
			for (int index = 0; index < data.Length; index += 2)
			{
				ArrayFactory.a<byte>(ref data[index], ref data[index + 1]);
			}
		}
		if (data.Length >= 8 && data[data.Length - 8] == 254 && data[data.Length - 7] == 255)
		{
			Array.Resize(ref data, data.Length - 8);
		}
		if (data.Length >= 2 && data[0] == 255 && data[1] == 79)
		{
			TransferSyntaxName = DicomUIDs.TransferSyntaxes.JPEG2000Lossy;
		}
		else
		{
			DicomPixelCodec2.ColourSpace? marker = DicomPixelCodec2.ReadMarker(data);
			// With no recognised marker the name is left alone and Cached is set. Markers other
			// than the three below also leave the name unchanged.
			if (!marker.HasValue)
			{
				Cached = true;
			}
			else
			{
				switch (marker.Value)
				{
				case DicomPixelCodec2.ColourSpace.BaselineFrame:
					TransferSyntaxName = DicomUIDs.TransferSyntaxes.JPEGBaseline;
					break;
				case DicomPixelCodec2.ColourSpace.ExtendedSequentialFrame:
					TransferSyntaxName = DicomUIDs.TransferSyntaxes.JPEGExtended;
					break;
				case DicomPixelCodec2.ColourSpace.LosslessFrame:
					TransferSyntaxName = DicomUIDs.TransferSyntaxes.JPEGLossless;
					break;
				}
			}
		}
		AddFragment(data);
		return result;
	}
}
