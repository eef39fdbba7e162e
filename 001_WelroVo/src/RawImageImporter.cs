/*
 * Parses a raw greyscale image whose text header line holds the tokens PG and ML, an optional
 * sign, a bit depth, a width and a height, then loads the pixel bytes that follow into the DICOM
 * data set of the import arguments. Import reads the header one byte at a time and derives the
 * image attributes and window settings from the bit depth. It swaps the two bytes of each two-byte
 * sample before storing the pixel data.
 */
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using System;
using System.Text;

internal class RawImageImporter : IImporter, ICodecBase {


    public object LockObject() => this;


    public bool Import(ImportArguments args) {
        StringBuilder header = new StringBuilder();
        int value;
        // Reading stops at the first line feed or at end of stream, where ReadByte returns -1; the
        // line feed itself is consumed.
        while ((value = args.SourceStream.ReadByte()) != 10 && value >= 0) {
            header.Append(Encoding.ASCII.GetString(new byte[] { (byte)value }));
        }
        string[] fields = header.ToString().Split(new char[]
        {
                ' ',
                '\t'
        });
        int index = 0;
        if (fields[index++] != "PG") {
            throw new DicomException(522);
        }
        if (fields[index++] != "ML") {
            throw new DicomException(523);
        }
        bool signed = false;
        // Doubled separators produce an empty token, so one empty token or a plus is skipped
        // before the optional minus is checked.
        if (fields[index] == "+" || fields[index] == "") {
            index++;
        }
        if (fields[index] == "-") {
            signed = true;
            index++;
        }
        int bitDepth = int.Parse(fields[index++]);
        if (bitDepth < 0) {
            bitDepth = -bitDepth;
            signed = true;
        }
        int width = int.Parse(fields[index++]);
        int height = int.Parse(fields[index++]);
        args.DataSet.Add(Keyword.SamplesPerPixel, 1);
        args.DataSet.Add(Keyword.PhotometricInterpretation, "MONOCHROME2");
        args.DataSet.Add(Keyword.Rows, height);
        args.DataSet.Add(Keyword.Columns, width);
        int bytesPerSample = (bitDepth + 7) / 8;
        args.DataSet.Add(Keyword.BitsAllocated, bytesPerSample * 8);
        args.DataSet.Add(Keyword.BitsStored, bitDepth);
        args.DataSet.Add(Keyword.HighBit, bitDepth - 1);
        args.DataSet.Add(Keyword.PixelRepresentation, signed ? 1 : 0);
        int length = height * width * bytesPerSample;
        // The length is rounded up to an even count, so 5 pixel bytes get a 6-byte buffer.
        byte[] pixels = DicomUtilities.AllocateBytes((long)(length + 1 & -2));
        args.SourceStream.Read(pixels, 0, length);
        // For example, 12 bits gives two bytes per sample, BitsAllocated 16, HighBit 11,
        // WindowWidth 4095 and, if unsigned, WindowCenter 2048.
        args.DataSet.Add(Keyword.WindowWidth, (1 << bitDepth) - 1);
        args.DataSet.Add(Keyword.WindowCenter, signed ? 0 : 1 << (bitDepth - 1));
        if (bytesPerSample == 2) {
            for (int i = 0; i < length / 2; i++) {
                byte b = pixels[i * 2];
                pixels[i * 2] = pixels[i * 2 + 1];
                pixels[i * 2 + 1] = b;
            }
        }
        args.DataSet.Add(Keyword.PixelData, pixels);
        return true;
    }
}
