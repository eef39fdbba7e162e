/// <summary>
/// Compresses and decompresses pixel data as JPEG-LS through the CharLS encoder and decoder, on top
/// of a base codec that supplies fixed answers for whole-image requests. Compress flattens the
/// typed source array to bytes, encodes it, and writes the result to the destination stream.
/// Decompress reads the whole source stream, decodes it into the destination array, and then may
/// adjust 16-bit samples depending on the data set's implementation version name.
/// </summary>
internal class JpegLsCodec : WelroVo.DicomCodecs.SimpleCodec
{
    public JpegLsCodec()
        : base(16, true)
    {
    }

    public override void Compress(WelroVo.DicomCodecs.CompressionArguments args)
    {
        // The byte count depends on the element type: a ushort[] of 512 by 512 samples gives
        // 524288 bytes. Any other array type leaves the length at 0.
        int length = 0;
        if (args.SourceArray is byte[])
        {
            length = args.SourceArray.Length;
        }
        else if (args.SourceArray is ushort[])
        {
            length = args.SourceArray.Length * 2;
        }
        else if (args.SourceArray is uint[])
        {
            length = args.SourceArray.Length * 4;
        }

        byte[] source = new byte[length];
        System.Buffer.BlockCopy(args.SourceArray, 0, source, 0, length);
        System.Drawing.Size size = args.Size;
        using (CharLS.Native.JpegLSEncoder encoder = new CharLS.Native.JpegLSEncoder(new CharLS.Native.FrameInfo(size.Width, size.Height, args.BitsAllocated, args.Planes), true, 0))
        {
            encoder.WriteComment("Compressed using charls [version-number] in " + WelroVo.DicomGlobal.FileVersion);
            encoder.Encode(new System.ReadOnlySpan<byte>(source), 0);
            System.ArraySegment<byte> segment;
            // When the encoded memory is backed by an array, its segment is written directly;
            // otherwise ToArray copies it first.
            if (System.Runtime.InteropServices.MemoryMarshal.TryGetArray<byte>(encoder.EncodedData, out segment))
            {
                args.DestinationStream.Write(segment.Array, segment.Offset, segment.Count);
            }
            else
            {
                System.ReadOnlyMemory<byte> encoded = encoder.EncodedData;
                byte[] data = encoded.ToArray();
                args.DestinationStream.Write(data, 0, data.Length);
            }
        }
    }

    public override void Decompress(WelroVo.DicomCodecs.DecompressionArguments args)
    {
        byte[] source = new byte[args.SourceStream.Length];
        args.SourceStream.Read(source, 0, source.Length);
        using (CharLS.Native.JpegLSDecoder decoder = new CharLS.Native.JpegLSDecoder((System.ReadOnlyMemory<byte>)source, true))
        {
            byte[] decoded = decoder.Decode(0);
            // BlockCopy throws if the destination array is smaller than the decoded byte count.
            System.Buffer.BlockCopy(decoded, 0, args.DestinationArray, 0, decoded.Length);

            object version = null;
            WelroVo.DicomDataSet dataSet = args.DataSet;
            if (dataSet != null)
            {
                WelroVo.DicomDataSet command = dataSet.Command;
                if (command != null)
                {
                    WelroVo.DicomAttribute attribute = command[WelroVo.Enums.Keyword.ImplementationVersionName];
                    if (attribute != null)
                    {
                        version = attribute.Value;
                    }
                }
            }

            // The sample adjustment below runs only when the command set's implementation version
            // name equals this exact string. A missing data set, command set or attribute leaves
            // the version null, and decoding ends here.
            if ((string)version != "ITLDICOM3R1")
            {
                return;
            }

            ushort[] words = args.DestinationArray as ushort[];
            if (words == null)
            {
                return;
            }

            // Only the first sample is tested: the adjustment applies only when its top bit
            // (32768) is set.
            if (((ushort)args.DestinationArray.GetValue(0) & 32768) <= 0)
            {
                return;
            }

            for (int i = 0; i < words.Length; i++)
            {
                // The cast wraps modulo 65536, so 32773 becomes 5, and 100 becomes 32868.
                words[i] = (ushort)(words[i] - 32768);
            }
        }
    }
}

namespace WelroVo.DicomCodecs
{
    public abstract class SimpleCodec : WelroVo.DicomCodecs.ICompressor, WelroVo.DicomCodecs.ICodecBase, WelroVo.DicomCodecs.IDecompressor
    {
        /// <summary>
        /// Reported unchanged through MaximumBits.
        /// </summary>
        private readonly int maxBits;

        private readonly bool needsPlanarConfigTransform;

        public abstract void Compress(CompressionArguments args);

        public abstract void Decompress(DecompressionArguments args);

        protected SimpleCodec(int MaxBits, bool NeedsPlanarConfigTransform)
        {
            this.maxBits = MaxBits;
            this.needsPlanarConfigTransform = NeedsPlanarConfigTransform;
        }

        public virtual void PrepareFunction(ModificationArguments args)
        {
        }

        public virtual int MaximumBits
        {
            get
            {
                return this.maxBits;
            }
        }

        public virtual bool NeedsPlanarConfigTransform
        {
            get
            {
                return this.needsPlanarConfigTransform;
            }
        }

        /// <summary>
        /// Returns the codec instance itself as the object that callers lock on.
        /// </summary>
        public object LockObject()
        {
            return this;
        }

        public object Quality(string TransferSyntax, System.Collections.Generic.Dictionary<string, object> qmap, WelroVo.DicomDataSet dataset)
        {
            // Null is returned when qmap is null or has no entry for the transfer syntax.
            object quality = null;
            if (qmap != null)
            {
                qmap.TryGetValue(TransferSyntax, out quality);
            }

            return quality;
        }

        public virtual string DecompressedPhotmetricInterpretation(WelroVo.DicomDataSet parent)
        {
            return parent.EffectivePhotometricInterpretation;
        }

        public WelroVo.Internal.PixelRequest BestRequest(float Zoom, WelroVo.Enums.RequestType Sync, WelroVo.DicomDataSet parent, int Frame)
        {
            // Whatever the Zoom argument is, this always requests the unit bounds at scale 1, with
            // every plane of parent and the given frame.
            return new WelroVo.Internal.PixelRequest(WelroVo.Internal.PixelRequest.UnitBounds, 1f, Sync, Frame, parent.Planes);
        }

        public WelroVo.Enums.ProgressiveStatus DownloadStatus(WelroVo.Internal.PixelRequest Request)
        {
            return WelroVo.Enums.ProgressiveStatus.WholeImage;
        }

        public WelroVo.Enums.DecompressStatus DecompressState(WelroVo.Internal.PixelRequest Request)
        {
            return Enums.DecompressStatus.None;
        }

        public virtual int CalculatedFrameCount()
        {
            // int.MaxValue is returned here in place of an actual frame count.
            return int.MaxValue;
        }
    }
}
