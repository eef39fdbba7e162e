/*
 * Pulls the raw JPEG 2000 codestream out of a JP2 box container and imports it as "JPC" into the
 * arguments' DICOM dataset. ExtractCodestream walks boxes, each headed by a big-endian length and
 * a four-character ASCII type, skipping bodies until the "jp2c" box. It returns a SubStream over
 * that box's payload, or null, which makes Import return false.
 */
using System.IO;
using System.Text;
using WelroVo;
using WelroVo.DicomCodecs;

internal class Jpeg2000Importer : IImporter, ICodecBase
{
	public object LockObject()
	{
		return this;
	}

	public bool Import(ImportArguments args)
	{
		DicomDataSet dataSet;
		Stream codestream;
		dataSet = args.DataSet;
		codestream = ExtractCodestream(args.SourceStream);
		if (codestream == null)
		{
			return false;
		}
		new DicomImage(dataSet).Import(codestream, "JPC");
		return true;
	}

	internal static uint ReadBigEndianUInt32(Stream stream)
	{
		return (uint)((stream.ReadByte() << 24) + (stream.ReadByte() << 16) + (stream.ReadByte() << 8) + stream.ReadByte());
	}

	internal static uint ReadBigEndianUInt16(Stream stream)
	{
		return (uint)((stream.ReadByte() << 8) + stream.ReadByte());
	}

	public static Stream ExtractCodestream(Stream stream)
	{
		string fourCC;
		Stream fullStream;
		fullStream = stream;
		var isCodestreamFound = false;
		uint boxLength = 0u;
		while (fullStream.Position < fullStream.Length && !isCodestreamFound)
		{
			boxLength = ReadBigEndianUInt32(fullStream);
			byte[] array = DicomHelpers.CreateByteArray(4L);
			fullStream.Read(array, 0, 4);
			fourCC = Encoding.ASCII.GetString(array);
			if (fourCC == "jp2h")
			{
				// "jp2h" is a container box, so continuing without skipping descends into its
				// child boxes.
				continue;
			}
			if (fourCC == "jp2c")
			{
				if (boxLength != 0 && boxLength < 8)
				{
					return null;
				}
				isCodestreamFound = true;
			}
			else if (fourCC == "ihdr")
			{
				if (boxLength < 19)
				{
					return null;
				}
				ReadBigEndianUInt32(fullStream);
				ReadBigEndianUInt32(fullStream);
				ReadBigEndianUInt16(fullStream);
				_ = (byte)fullStream.ReadByte();
				// 19 is the 8-byte header plus the 11 bytes just read.
				fullStream.Position += boxLength - 19;
			}
			else
			{
				if (boxLength < 8)
				{
					return null;
				}
				// The length includes the 8-byte header; length 20 skips 12 body bytes.
				fullStream.Position += boxLength - 8;
			}
		}
		if (!isCodestreamFound)
		{
			return null;
		}
		if (boxLength == 0)
		{
			// Length 0 means the box runs to stream end; adding 8 offsets the subtraction below.
			boxLength = (uint)(fullStream.Length - fullStream.Position) + 8;
		}
		return new SubStream(fullStream, fullStream.Position, boxLength - 8);
	}
}
