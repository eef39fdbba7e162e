/*
 * Finds the JPEG 2000 codestream inside a JP2 box file and passes it to DicomImage.Import as "JPC"
 * data. Import returns false when no jp2c box is found. FindCodestream reads big-endian box
 * headers from the caller's stream and leaves it at the codestream start, where the returned
 * SubStream begins.
 */
using System.IO;
using System.Text;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;

internal class Jpeg2000Importer : IImporter
{
	public object LockObject()
	{
		return this;
	}

	public bool Import(ImportArguments args)
	{
		DicomDataSet dataSet = args.DataSet;
		Stream stream = FindCodestream(args.SourceStream);
		if (stream == null)
		{
			return false;
		}
		new DicomImage(dataSet).Import(stream, "JPC");
		return true;
	}

	internal static uint ReadUInt32(Stream source)
	{
		return (uint)((source.ReadByte() << 24) + (source.ReadByte() << 16) + (source.ReadByte() << 8) + source.ReadByte());
	}

	internal static uint ReadUInt16(Stream source)
	{
		return (uint)((source.ReadByte() << 8) + source.ReadByte());
	}

	public static Stream FindCodestream(Stream source)
	{
		Stream stream = source;
		bool found = false;
		uint boxLength = 0u;
		while (stream.Position < stream.Length && !found)
		{
			boxLength = ReadUInt32(stream);
			byte[] typeBytes = ImageUtilities.NewByteArray(4L);
			stream.Read(typeBytes, 0, 4);
			string boxType = Encoding.ASCII.GetString(typeBytes);
			// jp2h holds child boxes, so only its 8-byte header is consumed and the loop steps
			// into its children instead of skipping them.
			if (boxType == "jp2h")
			{
				continue;
			}
			if (boxType == "jp2c")
			{
				found = true;
			}
			else if (boxType == "ihdr")
			{
				ReadUInt32(stream);
				ReadUInt32(stream);
				ReadUInt16(stream);
				stream.ReadByte();
				// The 8-byte header plus the 11 payload bytes just read make 19, so this skips the
				// rest of the box.
				stream.Position += boxLength - 19u;
			}
			else
			{
				stream.Position += boxLength - 8u;
			}
		}
		if (!found)
		{
			return null;
		}
		// A zero length means the box runs to the end of the stream: with Position 100 and Length
		// 1100 this gives 1008, so the SubStream covers the last 1000 bytes.
		if (boxLength == 0)
		{
			boxLength = (uint)(stream.Length - stream.Position) + 8;
		}
		return new SubStream(stream, stream.Position, boxLength - 8u);
	}

	public Jpeg2000Importer()
	{
	}
}
