/*
 * Imports a JPEG 2000 file into a DICOM data set by walking its boxes to the "jp2c" codestream
 * box. FindCodestream reads each box header (a big-endian length, then four ASCII type letters)
 * and stops with the stream at the codestream's first byte. Import passes just that range, as a
 * SubStream, to DicomImage as "JPC".
 */
using WelroVo.DicomCodecs;
using WelroVo;
using WelroVo.Enums;
using System.Text;
using System.IO;

namespace WelroVo.DicomCodecs
{
    // JPC importer
    internal class Jpeg2000Importer : IImporter, ICodecBase
    {
        public object LockObject()
        {
            return this;
        }

        public bool Import(ImportArguments args)
        {
            DicomDataSet dataSet = args.DataSet;
            // A null result means no "jp2c" box was found, so Import returns false and leaves the
            // data set untouched.
            Stream codestream = FindCodestream(args.SourceStream);

            if (codestream == null)
                return false;

            new DicomImage(dataSet).Import(codestream, "JPC");
            return true;
        }


        #region Deimport

        static internal uint ReadUInt32BigEndian(Stream stream)
        {
            return (uint)((stream.ReadByte() << 24) + (stream.ReadByte() << 16) + (stream.ReadByte() << 8) + stream.ReadByte());
        }
        static internal uint ReadUInt16BigEndian(Stream stream)
        {
            return (uint)((stream.ReadByte() << 8) + stream.ReadByte());
        }
        static public Stream FindCodestream(Stream stream)
        {
            string boxName;
            bool found = false;
            uint boxLength = 0;
            byte[] buffer;

            while (stream.Position < stream.Length && !found)
            {
                boxLength = ReadUInt32BigEndian(stream);
                buffer = new byte[4];
                stream.Read(buffer, 0, 4);
                boxName = Encoding.ASCII.GetString(buffer);
                // "jp2h" is a superbox holding other boxes, so the loop reads its first child
                // header, such as "ihdr", instead of skipping its contents.
                if (boxName == "jp2h")
                {
                    continue;
                }
                else if (boxName == "jp2c")
                {
                    found = true;
                }
                else if (boxName == "ihdr")
                {
                    ReadUInt32BigEndian(stream);
                    ReadUInt32BigEndian(stream);
                    ReadUInt16BigEndian(stream);
                    stream.ReadByte();
                    // The 11 bytes just read plus the 8-byte header make 19, so this skips the
                    // rest of the header box.
                    stream.Position += boxLength - 19;
                }
                else
                {
                    stream.Position += boxLength - 8;
                }
            }

            if (!found)
                return null;

            // A length of zero marks a box running to the end of the file, so the length is
            // rebuilt from the remaining bytes plus the 8 header bytes subtracted below.
            if (boxLength == 0)
            {
                boxLength = (uint)(stream.Length - stream.Position) + 8;
            }

            // 8 is the box header size (boxLength + boxName)
            return new SubStream(stream, stream.Position, boxLength - 8);
        }
        #endregion
    }
}
