/*
 * Finds the contiguous codestream box in a JPEG 2000 (JP2) file by walking its boxes, and imports
 * that box's payload into a DICOM data set as a raw JPC codestream. Import returns false when no
 * such box is found.
 */
using System.IO;
using System.Text;
using WelroVo;
using WelroVo.DicomCodecs;

class Jpeg2000Importer : IImporter, ICodecBase
{
    public object LockObject()
    {
        return (object)this;
    }

    /// <summary>
    /// Reads four bytes most significant first, so bytes 00 00 00 16 give 22.
    /// </summary>
    internal static uint ReadBigEndianUInt32(Stream psStream)
    {
        return (uint)((psStream.ReadByte() << 24) + (psStream.ReadByte() << 16) + (psStream.ReadByte() << 8) + psStream.ReadByte());
    }

    internal static uint ReadBigEndianUInt16(Stream psStream)
    {
        return (uint)((psStream.ReadByte() << 8) + psStream.ReadByte());
    }

    public bool Import(ImportArguments args)
    {
        DicomDataSet dataSet = args.DataSet;
        Stream jpc = FindCodestream(args.SourceStream);
        if (jpc == null)
            return false;
        new DicomImage(dataSet).Import(jpc, "JPC");
        return true;
    }

    public static Stream FindCodestream(Stream psStream)
    {
        Stream stream = psStream;
        bool found = false;
        uint boxLength = 0U;
        // Each box starts with a 4-byte big-endian length that includes its own 8-byte header,
        // followed by a 4-byte ASCII type.
        while (stream.Position < stream.Length & !found)
        {
            boxLength = ReadBigEndianUInt32(stream);
            byte[] typeBytes = DicomUtilities.AllocateBytes(4L);
            stream.Read(typeBytes, 0, 4);
            string boxType = Encoding.ASCII.GetString(typeBytes);
            // jp2h is a superbox, so only its header is consumed and its child boxes are read next
            // instead of being skipped.
            if (boxType == "jp2h")
                continue;
            if (boxType == "jp2c")
            {
                found = true;
            }
            else if (boxType == "ihdr")
            {
                ReadBigEndianUInt32(stream);
                ReadBigEndianUInt32(stream);
                ReadBigEndianUInt16(stream);
                stream.ReadByte();
                // The eleven bytes read above plus the 8-byte header make 19, so a standard
                // 22-byte ihdr leaves 3 more to skip.
                stream.Position += boxLength - 19U;
            }
            else
            {
                stream.Position += boxLength - 8U;
            }
        }

        if (!found)
            return (Stream)null;
        // A length of zero means the box runs to the end of the stream, and adding 8 keeps the
        // payload length passed below correct.
        if (boxLength == 0U)
            boxLength = (uint)(stream.Length - stream.Position) + 8U;
        return new OffsetStream(stream, stream.Position, boxLength - 8U);
    }
}
