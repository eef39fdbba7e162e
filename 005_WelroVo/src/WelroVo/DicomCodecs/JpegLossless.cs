/*
 * Decodes and encodes lossless JPEG pixel data by driving a JpegLosslessDecoder in both
 * directions. When the caller's array element type does not match the sample width from
 * BitsAllocated, both paths pass through a temporary ushort buffer. Encoding loads settings from
 * the data set, picks a predictor and builds per-component Huffman tables from histograms. It then
 * runs the coder and pads the output to an even length.
 */
using System;

namespace WelroVo.DicomCodecs
{
    /// <summary>
    /// A codec for lossless jpeg transfer syntax
    /// </summary>
    public class JpegLossless : SimpleCodec
    {
        public static bool CheckForBadCompression;
        /// <summary>
        /// True only for samples wider than 8 bits whose effective validation set passes
        /// HasValidationType; the result seeds the decoder's Flushed flag.
        /// </summary>
        private bool ConvertLUTCheck(DecompressionArguments args)
        {
            if(args.BitsAllocated > 8)
                return DicomDataSet.HasValidationType(args.DataSet.EffectiveValidationSet);
            else
                return false;
        }
        internal JpegLossless()
            : base(16, true)
        {
        }

        /// <summary>
        /// Decompress fmethod
        /// </summary>
        public override void Decompress(DecompressionArguments args)
        {
            Array destArray = args.DestinationArray;
            // Rounds up to whole bytes: 8 bits gives 1, and 12 or 16 bits give 2.
            uint bytesPerEntry = (uint)((args.BitsAllocated + 7) / 8);
            JpegLosslessDecoder jlDecode;
            if((bytesPerEntry == 1 && destArray is byte[]) || (bytesPerEntry == 2 && destArray is ushort[]))
            {
                jlDecode = new JpegLosslessDecoder(args.SourceStream, destArray, args.ReadBehaviour);
                jlDecode.Flushed = ConvertLUTCheck(args);
                jlDecode.TryDecode();
            }
            else
            {
                // Buffer.BlockCopy counts bytes, so a 1024-entry byte array gets a 512-entry
                // ushort buffer and 1024 bytes are copied back.
                ushort[] tmp = ArrayFactory.CreateUShortArray(destArray.Length / 2);
                jlDecode = new JpegLosslessDecoder(args.SourceStream, tmp, args.ReadBehaviour);
                jlDecode.Flushed = ConvertLUTCheck(args);
                jlDecode.TryDecode();
                Buffer.BlockCopy(tmp, 0, destArray, 0, destArray.Length);
            }
            // Flushed is read after TryDecode, so the decoder's final value decides whether the
            // encapsulated pixel source is marked cached.
            if(jlDecode.Flushed)
            {
                EncapsulatedFrameSource pix = args.DataSet.Pixels as EncapsulatedFrameSource;
                pix.IsCached = true;
            }
        }

        /// <summary>
        /// Compress method
        /// </summary>
        public override void Compress(CompressionArguments args)
        {
            Array orgArray = args.SourceArray;
            uint orgBytesPerEntry = (uint)((args.BitsAllocated + 7) / 8);
            JpegLosslessDecoder jlEncode;
            byte pred;
            int[][] histoTab;
            if((orgBytesPerEntry == 1 && orgArray is byte[]) || (orgBytesPerEntry == 2 && orgArray is ushort[]))
            {
                jlEncode = new JpegLosslessDecoder(orgArray, args.DestinationStream, args.WriteBehaviour);
            }
            else
            {
                ushort[] tmp = ArrayFactory.CreateUShortArray(orgArray.Length / 2);
                Buffer.BlockCopy(orgArray, 0, tmp, 0, orgArray.Length);
                jlEncode = new JpegLosslessDecoder(tmp, args.DestinationStream, args.WriteBehaviour);
            }
            jlEncode.LoadFromDataSet(args.DataSet);
            jlEncode.comments.Add("Compressed by WelroVo: " + DicomGlobal.FileVersion);

            // The first-order syntax forces predictor 1; a Quality from 1 to 7 is used as given,
            // so 5 gives 5; anything else, such as 0, falls back to GetCodeLength.
            if(args.OutputTransferSyntax == DicomUIDs.TransferSyntaxes.JPEGLosslessFirstOrder)
            {
                pred = 1;
            }
            else if(Convert.ToByte(args.Quality) < 1 || Convert.ToByte(args.Quality) > 7)
            {
                pred = jlEncode.GetCodeLength();
            }
            else
            {
                pred = Convert.ToByte(args.Quality);
            }

            // CreateHistograms takes the same predictor, and the tables for every scan component
            // must be set before BeginDecode runs.
            jlEncode.SetPrecision(pred);
            histoTab = jlEncode.CreateHistograms(pred);
            for(int i = 0; i < jlEncode.scanComponentCount; i++)
            {
                byte[] tableSpecMin;
                byte[] tableSpecMax;
                HuffmanTable.BuildDecodeTables(histoTab[i], out tableSpecMin, out tableSpecMax);
                jlEncode.setHuffmanTableSpecification(true, i, tableSpecMin, tableSpecMax);
            }
            jlEncode.BeginDecode();

            // A 1001-byte output gets one zero byte and ends at 1002 bytes.
            if((args.DestinationStream.Length & 1) == 1)
            {  //jpeg needs an even number of bytes
                args.DestinationStream.WriteByte((byte)0); // pad a byte if needed
            }
        }
    }
}
