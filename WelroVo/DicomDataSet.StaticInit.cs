/*
 * Sets static defaults for DicomDataSet and adds small helpers: two methods that forward to pixel
 * frame import and bulk data fetch, a codec that copies frame bytes unchanged, and holders for
 * binning state and keyword handlers.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.RegularExpressions;

using WelroVo.Enums;
using WelroVo.DicomCodecs;

namespace WelroVo
{
	public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
    {
        static DicomDataSet()
        {
            Empty = null;
            // Matches one to eight values of one to eight digits, capitals, spaces or underscores,
            // joined by backslashes; "AB\C_1" matches, lowercase text does not.
            ValuePattern = new Regex(@"^([0-9A-Z _]{1,8}\\){0,7}[0-9A-Z _]{1,8}$");
            defaultValidationTypes = ValidationTypes.Basic | ValidationTypes.CharacterSet;
            defaultValidationOptions = ValidationOptions.Basic;
        }

        void ApplyTag(ushort value)
        {
            DicomHelpers.ImportPixelFrames(value, this);
        }

        HttpContent FetchContent(Uri uri, string accept) => FetchBulkData(uri, accept);

        /// <summary>
        /// Copies frame data as stored; Compress always throws NotSupportedException.
        /// </summary>
        internal class PassthroughDecompressor : SimpleCodec
        {
            public PassthroughDecompressor()
                : base(16, false)
            {
            }

            public override void Compress(CompressionArguments args) => throw new NotSupportedException();

            public override void Decompress(DecompressionArguments args)
            {
                byte[] data;

                // A byte array gets NativeFrameLength bytes read straight in; a ushort array goes
                // through a scratch buffer sized to the stream, block-copied so two bytes fill
                // each element. Other array types are left untouched.
                switch (args.DestinationArray)
                {
                    case byte[] bytes:
                        args.SourceStream.Read(bytes, 0, (int)args.DataSet.NativeFrameLength);
                        break;
                    case ushort[] _:
                        data = new byte[args.SourceStream.Length];
                        args.SourceStream.Read(data, 0, (int)args.DataSet.NativeFrameLength);
                        Buffer.BlockCopy(data, 0, args.DestinationArray, 0, (int)args.SourceStream.Length);
                        break;
                }
            }
        }

        class BinState
        {
            public int[] Values;
            public int Width;
            public int Offset;
            public int Depth;
            public int Frame;
            public BinState()
            {
            }
        }

        /// <summary>
        /// Pairs a keyword with its handler, both fixed at construction.
        /// </summary>
        struct ElementEntry
        {
            public readonly Keyword Key;
            public readonly KeywordAction Handler;

            public ElementEntry(Keyword key, KeywordAction handler)
            {
                this.Key = key;
                this.Handler = handler;
            }
        }
    }
}
