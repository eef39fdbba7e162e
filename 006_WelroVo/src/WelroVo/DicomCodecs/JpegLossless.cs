/*
 * Encodes and decodes lossless JPEG pixel data by handing the work to JpegLosslessCodec. When the
 * pixel array's element type matches the bytes per sample, the codec works on that array directly;
 * otherwise a temporary ushort buffer is filled or read with Buffer.BlockCopy. Decompress decides
 * whether a second pass applies and, if so, marks the data set's pixel data as cached. Compress
 * must apply the data set, pick a predictor selection and store one Huffman table per scan
 * component before it calls Initialize, and it pads the output stream to an even length.
 */
using System;
using WelroVo.Enums;

namespace WelroVo.DicomCodecs;

/// <summary>
///     The Jpeg Lossless codec.
/// </summary>
public class JpegLossless : SimpleCodec
{
    public static bool CheckForBadCompression;

    internal JpegLossless()
        : base(16, true)
    {
    }

    /// <summary>
    /// Returns true only for samples wider than 8 bits whose data set's effective validation set
    /// passes DicomDataSet.HasValidationType; 8-bit data never takes a second pass.
    /// </summary>
    private bool NeedsSecondPass(DecompressionArguments args)
    {
        if (args.BitsAllocated > 8)
        {
            return DicomDataSet.HasValidationType(args.DataSet.EffectiveValidationSet);
        }

        return false;
    }

    /// <summary>
    ///     Decompresses the specified args.
    /// </summary>
    public override void Decompress(DecompressionArguments args)
    {
        JpegLosslessCodec jpegLosslessHelper = null;
        Array array = args.DestinationArray;
        // Bytes per sample, rounded up: 8 bits gives 1, while 12 or 16 bits give (12+7)/8 = 2 and
        // (16+7)/8 = 2.
        uint num = (uint)((args.BitsAllocated + 7) / 8);
        // The array can be decoded in place only when its element width equals the sample width:
        // byte[] for 1 byte, ushort[] for 2.
        if ((num == 1u && array is byte[]) || (num == 2u && array is ushort[]))
        {
            jpegLosslessHelper = new JpegLosslessCodec(args.SourceStream, array, args.ReadBehaviour);
            // The flag is set before DecodeScan so the decoder knows about the second pass while
            // it reads the scan.
            jpegLosslessHelper.IsSecondPass = NeedsSecondPass(args);
            jpegLosslessHelper.DecodeScan();
        }
        else
        {
            // For example, a byte[] of 1000 bytes holding 16-bit samples gets a 500-element ushort
            // buffer, and BlockCopy then moves all 1000 bytes back into it.
            ushort[] array2 = ImageUtilities.NewUShortArray(
                (long)(array.Length / 2));
            jpegLosslessHelper = new JpegLosslessCodec(
                args.SourceStream,
                array2,
                args.ReadBehaviour);
            jpegLosslessHelper.IsSecondPass = NeedsSecondPass(args);
            jpegLosslessHelper.DecodeScan();
            Buffer.BlockCopy(array2, 0, array, 0, array.Length);
        }

        // Marks the pixel data as cached once a second pass has run; this cast expects the data
        // set's Pixels to be a PixelDataCodec.
        if (jpegLosslessHelper.IsSecondPass)
        {
            (args.DataSet.Pixels as PixelDataCodec).IsCached = true;
        }
    }

    /// <summary>
    ///     Compresses the specified args.
    /// </summary>
    public override void Compress(CompressionArguments args)
    {
        JpegLosslessCodec jpegLosslessHelper = null;
        Array array = args.SourceArray;
        uint num = (uint)((args.BitsAllocated + 7) / 8);
        if ((num == 1u && array is byte[]) || (num == 2u && array is ushort[]))
        {
            jpegLosslessHelper = new JpegLosslessCodec(
                array,
                args.DestinationStream,
                args.WriteBehaviour);
        }
        else
        {
            ushort[] array4 = ImageUtilities.NewUShortArray(
                (long)(array.Length / 2));
            Buffer.BlockCopy(array, 0, array4, 0, array.Length);
            jpegLosslessHelper = new JpegLosslessCodec(
                array4,
                args.DestinationStream,
                args.WriteBehaviour);
        }

        // The data set is applied before any predictor or table is chosen, and a comment naming
        // the library version is queued for the output.
        jpegLosslessHelper.ApplyDataSet(args.DataSet);
        jpegLosslessHelper.comments.Add("Compressed by WelroVo: " + DicomGlobal.FileVersion);
        // The first-order transfer syntax forces predictor 1. Otherwise a Quality from 1 to 7 is
        // used as the predictor itself, and a value outside that range lets SelectBestTable
        // choose: Quality 5 gives 5, while 0 or 9 defer to SelectBestTable.
        byte selection = 0;
        if (args.OutputTransferSyntax == DicomUIDs.TransferSyntaxes.JPEGLosslessFirstOrder)
        {
            selection = 1;
        }
        else if (System.Convert.ToByte(args.Quality) < 1)
        {
            selection = jpegLosslessHelper.SelectBestTable();
        }
        else if (System.Convert.ToByte(args.Quality) > 7)
        {
            selection = jpegLosslessHelper.SelectBestTable();
        }
        else
        {
            selection = System.Convert.ToByte(args.Quality);
        }

        jpegLosslessHelper.Selection = selection;
        // Builds one histogram for each scan component from the chosen predictor, turns each into
        // Huffman code lengths and values, and stores the table under that component's index.
        int[][] histograms = jpegLosslessHelper.CreateHistograms(selection);
        for (byte num2 = 0; num2 < jpegLosslessHelper.scanComponentCount; num2++)
        {
            HuffmanTable.BuildCodes(histograms[num2], out var bits, out var values);
            jpegLosslessHelper.StoreTable(true, num2, bits, values);
        }

        // Called only after every table has been stored.
        jpegLosslessHelper.Initialize();

        // DICOM values must have an even length, so a zero byte is added when the stream is odd,
        // for example 1001 bytes becoming 1002; the check covers the whole stream length, not only
        // the bytes just written.
        if ((args.DestinationStream.Length & 1) == 1)
        {
            args.DestinationStream.WriteByte(0);
        }
    }
}
