/*
 * Finds the JPEG 2000 codestream inside JP2 boxes and hands it to DicomImage for import into the
 * argument data set. FindCodestream reads boxes starting at the source stream's current position
 * and moves that position as it goes. It returns a SubStream over the jp2c payload, or null for a
 * malformed or missing box, which Import reports as false.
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
        DicomDataSet dataSet = args.DataSet;
        Stream stream = FindCodestream(args.SourceStream);
        if (stream == null)
        {
            return false;
        }

        DicomImage dicomImage = new DicomImage(dataSet);
        dicomImage.Import(stream, "JPC");
        return true;
    }

    internal static uint ReadUInt32BigEndian(Stream stream)
    {
        // Combines four bytes, most significant first: bytes 00 00 00 16 give 22.
        return (uint)((stream.ReadByte() << 24) + (stream.ReadByte() << 16) + (stream.ReadByte() << 8) + stream.ReadByte());
    }

    internal static uint ReadUInt16BigEndian(Stream stream)
    {
        return (uint)((stream.ReadByte() << 8) + stream.ReadByte());
    }

    public static Stream FindCodestream(Stream source)
    {
        Stream stream = source;
        bool found = false;
        uint boxLength = 0u;

        while (stream.Position < stream.Length && !found)
        {
            boxLength = ReadUInt32BigEndian(stream);
            byte[] typeBytes = DicomUtilities.AllocateBytes(4L);
            stream.Read(typeBytes, 0, 4);
            string boxType = Encoding.ASCII.GetString(typeBytes);

            // A length of 0 means the box runs to the end of the stream; any other value under 8
            // cannot hold the 8-byte length and type header.
            if (boxLength != 0u && boxLength < 8u)
            {
                return null;
            }

            if (boxType == "jp2h")
            {
                // jp2h only holds other boxes, so its body is not skipped and the next pass reads
                // its first child box.
                continue;
            }

            if (boxType == "jp2c")
            {
                found = true;
            }
            else if (boxType == "ihdr")
            {
                // The 8-byte header plus the four fields read below come to 19 bytes; their values
                // are discarded and the rest, for example 3 bytes for a length of 22, is skipped.
                if (boxLength < 19u)
                {
                    return null;
                }

                ReadUInt32BigEndian(stream);
                ReadUInt32BigEndian(stream);
                ReadUInt16BigEndian(stream);
                stream.ReadByte();
                stream.Position += boxLength - 19u;
            }
            else
            {
                if (boxLength == 0u)
                {
                    return null;
                }

                stream.Position += boxLength - 8u;
            }
        }

        if (!found)
        {
            return null;
        }

        if (boxLength == 0u)
        {
            // For a jp2c box of length 0, the payload is everything left: at position 100 in a
            // 1000-byte stream this gives 908, so the SubStream spans 900 bytes.
            boxLength = (uint)(stream.Length - stream.Position) + 8u;
        }

        return new SubStream(stream, stream.Position, boxLength - 8u);
    }
}
