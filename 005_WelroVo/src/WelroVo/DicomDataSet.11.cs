/*
 * Nested helpers for DicomDataSet: a codec that copies one uncompressed frame from a stream into a
 * byte or UInt16 destination, small records for histogram state and keyword read modes, and a
 * routine that fills an attribute's value on demand. ResolveDelayedData prefers the attribute's
 * DelayedData callback and falls back to its bulk data URI.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;

using WelroVo.Enums;
using WelroVo.Exceptions;
using WelroVo.Color;
using WelroVo.VR;
using WelroVo.Internal;
using WelroVo.DicomCodecs;
using System.Collections.Concurrent;
using System.Xml.Serialization;
using System.Dynamic;

namespace WelroVo
{
	public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
	{
        /// <summary>
        /// No compression - just returns the pixel data
        /// </summary>
        internal class FrameDecompressor : SimpleCodec
        {
            public FrameDecompressor() : base(0x10, false)
            {
            }

            /// <summary>
            /// Only decompression is supported; compressing through this codec always throws.
            /// </summary>
            public override void Compress(CompressionArguments args)
            {
                throw new NotSupportedException();
            }

            public override void Decompress(DecompressionArguments args)
            {
                // Destination types other than byte[] and UInt16[] are left untouched.
                if (args.DestinationArray is byte[])
                {
                    args.SourceStream.Read(args.DestinationArray as byte[], 0, (Int32)args.DataSet.NativeFrameLength);
                }
                else if (args.DestinationArray is UInt16[])
                {
                    Byte[] tempBuffer = new byte[args.SourceStream.Length];
                    args.SourceStream.Read(tempBuffer, 0, (Int32)args.DataSet.NativeFrameLength);
                    // Buffer.BlockCopy counts bytes, so the stream length in bytes is copied into
                    // the UInt16 array, e.g. 512 bytes fill 256 elements.
                    Buffer.BlockCopy(tempBuffer, 0, args.DestinationArray, 0, (Int32)args.SourceStream.Length);
                }
            }
        }

        private class HistogramState
        {
            public int[] Values;
            public int Key;
            public int Signature;
            public int Width;
            public int Frame;
        }

        /// <summary>
        /// Pairs a keyword with its ReadMode; both fields are readonly, so an entry is fixed once
        /// built.
        /// </summary>
        private struct KeywordEntry
        {
            public readonly Keyword Keyword;
            public readonly ReadMode Mode;

            public KeywordEntry(Keyword keyword, ReadMode mode)
            {
                this.Keyword = keyword;
                this.Mode = mode;
            }
        }

        private enum ReadMode
        {
            Normal = 0,
            Deferred = 1,
            Skip = 2,
        }

        internal delegate void AttributeEnumerator();

        #region private
        private void ResolveDelayedData(SequencePath A_0)
        {
            DicomAttribute on = A_0.TargetAttribute;
            if (on.DelayedData != null)
            {
                Byte[] outData = on.DelayedData?.Invoke(this);
                if (outData != null)
                {
                    // The delegate is cleared only after bytes arrive, so a null result leaves it
                    // in place for a later call to try again.
                    on.SetBytes(outData, false);
                    on.DelayedData = null;
                }
                else
                {
                    LogWriter.LogMessage(null, LogLevel.L_WARN, $"No BulkData obtained from DelayedData for attribute ({on.group:X4},{on.Element2:X4})");
                }
            }
            else if (!string.IsNullOrEmpty(on.BulkDataUri))
            {
                // A callback takes priority; the URI is used only when no DelayedData is set.
                this.ResolveBulkData(on, this.DownloadBulkData, true);
            }
        }
        #endregion private
    }
}
