/*
 * Looks up attributes by tag, keyword or position, caches per-frame decompressors, and serialises
 * the dataset. Tag and keyword lookups return a shared default attribute instead of null when a
 * tag is absent. Decompressors are built lazily under syncRoot and kept in a per-frame array only
 * when the caching settings allow it. The file, buffer and chunk writers all funnel into
 * WriteToStream, which validates the transfer syntax, checks licensing and hands storage to a
 * StreamSourceEntry.
 */
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Internal;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections;
using WelroVo.DicomUIDs;

namespace WelroVo
{
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
    {
        /// <summary>
        /// Returns the decompressor for a 1-based frame, with 0 treated as frame 1. When the pixel
        /// source carries frame options, the call is forwarded to that provider's own dataset.
        /// Otherwise it is answered from, or stored into, the Decompressors cache.
        /// </summary>
        internal IDecompressor GetFrameDecompressor(string TransferSyntax, int Frame, bool FrameOnly = false)
        {
            if (Pixels is PixelDataProvider.IFrameOptionsProvider)
            {
                return (Pixels as PixelDataProvider.IFrameOptionsProvider).GetOptions().DataSet.GetFrameDecompressor(TransferSyntax, Frame, FrameOnly);
            }

            // The cache slot is f - 1. When pixel transcoding is needed, every frame shares slot
            // 0. Otherwise frame 3 uses slot 2, and frame 0 uses slot 0.
            var f = DicomHelpers.NeedsPixelTranscoding(TransferSyntax) ? 1 : (Frame == 0 ? 1 : Frame);

            lock (syncRoot)            
            {
                if (Decompressors == null)
                {
                    // The array is sized from FrameCount on first use. Later frame-count changes
                    // made below do not resize it.
                    Decompressors = new IDecompressor[FrameCount];
                }

                // A frame of 0 opens the first frame's stream. The cache index f also treats a
                // frame of 0 as the first frame.
                if (Frame == 0)
                {
                    Frame = 1;
                }

                if (Decompressors[f - 1] == null)
                {
                    var fmmc = Pixels as FragmentedFrames;
                    Stream str = null;

                    if (fmmc != null)
                    {
                        str = fmmc.OpenFrameStream(Frame, this);
                    }

                    IDecompressor dec;

                    // A seekable frame stream whose length is exactly one native frame is taken as
                    // already uncompressed, so it is passed through without a codec.
                    if (str != null && str.CanSeek && str.Length == NativeFrameLength)
                    {
                        dec = new PassthroughDecompressor();
                    }
                    else
                    {
                        dec = CodecGlobal.GetDecompressor(CodecOperation.Decompress, TransferSyntax, FrameOnly, str, this, f);
                    }

                    VideoCodec vc;

                    if ((vc = dec as VideoCodec) != null)
                    {
                        int fc = vc.CalculatedFrameCount();
                        // A mismatch is only logged. The count is overwritten below only in two
                        // cases: the codec finds fewer frames, or it finds more while the stated
                        // count is 1. For example, stated 1 and codec 40 gives 40; stated 10 and
                        // codec 40 stays 10.
                        if (fc != CachedFrameCount)
                        {
                            Logger.LogMessage(null, LogLevel.L_WARN, $"Codec frame count ({fc}) doesn't match stated frame count ({CachedFrameCount})");
                        }

                        if ((fc > CachedFrameCount && CachedFrameCount == 1) || fc < CachedFrameCount)
                        {
                            CachedFrameCount = fc;
                        }
                    }

                    // Caching requires delayed pixel data, or both DiscardCodecs at 0 or less and
                    // a CacheMode other than None. An uncached decoder is built again on every
                    // call.
                    if (DelayedPixelData || (DicomGlobal.GetRegWord("DiscardCodecs", 0) <= 0 && CacheMode != CacheTypes.None))
                    {
                        Decompressors[f - 1] = dec;
                        return Decompressors[f - 1];
                    }

                    //Dispose the frame stream when the codec is not kept
                    if (!(dec is VideoCodec) && str != null)
                    {
                        // Video codecs keep their stream open even when uncached, because they are
                        // returned still holding it.
                        str.Close();
                    }

                    return dec;
                }
                return Decompressors[f - 1];
            }
        }

        internal DicomAttribute GetAttributeByTag(ushort Group, ushort Element)
        {
            return this[Group, Element];
        }
        internal DicomAttribute GetAttributeByKeyword(Enums.Keyword Keyword)
        {
            return this[Keyword];
        }
        /// <summary>
        /// Absent tags yield DicomAttribute.DefaultAttribute, never null, so callers should test
        /// existence rather than null.
        /// </summary>
        public virtual DicomAttribute this[int group, int element]
        {
            get
            {
                DicomAttribute ret;
                lock (syncRoot)
                {
                    // Both ints are truncated to ushort before being packed into the 32-bit tag
                    // key, so values above 0xFFFF wrap.
                    uint key = DicomAttribute.MakeTag((ushort)group, (ushort)element);
                    if (attributes.Keys.Contains(key))
                    {
                        if (attributes.TryGetValue(key, out ret))
                        {
                            return ret;
                        }
                    }
                }
                return DicomAttribute.DefaultAttribute;
            }
        }
        public object Value(int group, int element)
        {
            return GetAttributeByTag((ushort)group, (ushort)element).ValueInContext(this);
        }

        public object Value(Keyword Keyword)
        {
            // The keyword's numeric value is the tag: the high 16 bits give the group and the low
            // 16 bits the element. For example, 0x00280010 gives group 0x0028 and element 0x0010.
            var gw = (uint)Keyword >> 16;
            var ele = ((uint)Keyword << 16) >> 16;
            return GetAttributeByTag((ushort)gw, (ushort)ele).ValueInContext(this);
        }
        public object Value(string Keyword)
        {
            // Parsing ignores case. A name that is not a Keyword member makes Enum.Parse throw
            // rather than return the default attribute.
            Keyword key = (Keyword)Enum.Parse(typeof(Keyword), Keyword, true);
            return Value(key);
        }
        public DicomAttribute this[int index]
        {
            get
            {
                // Positional access reads the collection directly without taking syncRoot, unlike
                // the tag indexer. An out-of-range index throws.
                return attributes.Values[index];
            }
        }

        public DicomAttribute this[Keyword Keyword]
        {
            get
            {
                var gw = (uint)Keyword >> 16;
                var ele = ((uint)Keyword << 16) >> 16;
                return this[(int)gw, (int)ele];
            }
        }

        public DicomAttribute this[string Keyword]
        {
            get
            {
                Keyword key = (Keyword)Enum.Parse(typeof(Keyword), Keyword, true);
                return this[key];
            }
        }

        /// <summary>
        /// Object that retrieves the pixel data (or a provider for pixel data referenced by URL)
        /// </summary>
        internal PixelDataProvider Pixels 
        {
            get
            {
                // The order of checks matters. Pixel data held in the dataset wins first. Next,
                // once DicomGlobal is initialised, the stored provider is returned as is, even if
                // null.
                DicomAttribute da = GetAttributeByKeyword(Keyword.PixelData);

                if (da.ExistsWithValue)
                {
                    return da.pixels;
                }

                if (DicomGlobal.Initialised)
                {
                    return pixelProvider;
                }

                // Before initialisation, a provider is created only for a JPIP-referenced original
                // transfer syntax that also has a non-empty provider URL.
                if (!DicomHelpers.IsJpipReferenced(OriginalTS) || !GetAttributeByKeyword(Keyword.PixelDataProviderURL).ExistsWithValue)
                {
                    return null;
                }

                if (pixelProvider == null)
                {
                    // The provider is created once and reused on later reads.
                    pixelProvider = new CompressedPixelData(this);
                }

                return pixelProvider;
            }
        }

        /// <summary>
        /// Writes the dataset to the given stream. 
        /// </summary>
        /// <param name="file_handle">Stream to write out dataset to.</param>
        /// <param name="TransferSyntax">Transfer syntax to write data set in.</param>
        /// <param name="Quality">Lossy image compression quality parameter.</param>
        /// <param name="WriteBehaviours">Additional write behaviours </param>
        internal void WriteToStream(Stream file_handle, bool explicitvr, string TransferSyntax, object Quality, DicomDataSet Pixels, WriteBehaviours WriteBehaviours)
        {
            // The transfer syntax must be a valid UID, else DicomException 529 is thrown before
            // anything is written.
            if (!DicomHelpers.TryValidateUid(UidString.FromString(TransferSyntax)))
            {
                throw new DicomException(529, TransferSyntax);
            }

            // Datasets with directory records may only be written as Explicit VR Little Endian,
            // else DicomException 519 is thrown.
            if (HasDirectoryRecords(global::ScanMode.Small) && TransferSyntax != (string)TransferSyntaxes.ExplicitVRLittleEndian)
            {
                throw new DicomException(519);
            }

            Logger.LogMessage(null, LogLevel.L_DEBUG, "Pre-permission check");
            LicenseEnforcer.EnsureWriteLicensed();
            Logger.LogMessage(null, LogLevel.L_DEBUG, "Post-permission check");
            StreamSourceEntry cfmmc = new StreamSourceEntry(file_handle, true, global::ScanMode.Small, true, CompressedFrameStream, 0L);
            Logger.LogMessage(cfmmc, LogLevel.L_DEBUG, "Post-CAssociationFile");

            if (WriteBehaviours != null)
            {
                // Without write behaviours, the entry's existing options cache is left in place.
                cfmmc.WriteOptionsCache = WriteBehaviours;
            }

            cfmmc.BeginStore(global::ScanMode.Small, this, explicitvr, TransferSyntax, Quality, Pixels);

            return;
        }
        
        internal void WriteToBuffer(out byte[] outputData, bool explicitvr, string TransferSyntax, object Quality, DicomDataSet Pixels, WriteBehaviours WriteBehaviours)
        {
            // The initial capacity is only a hint, and the MemoryStream grows if output is larger.
            // With 524288-byte frames, 10 frames and a non-native syntax, the estimate is 100000 +
            // 2621440 = 2721440.
            var length = 100000; //Some room for the header information

            if (this.Pixels!=null)
            {
                long pixelLength = NativeFrameLength * FrameCount;
                if (DicomHelpers.IsNonNativeSyntax(TransferSyntax))
                {
                    pixelLength /= 2;
                }
                // The cap of int.MaxValue / 4 keeps the cast to int in range, bounding the pixel
                // estimate at 536870911 bytes.
                length += (int)Math.Min(pixelLength, (long)int.MaxValue / 4);
            }
            var ms = new System.IO.MemoryStream(length);

            this.WriteToStream(ms, explicitvr, TransferSyntax, Quality, Pixels, WriteBehaviours);

            // ToArray copies only the bytes written, not the unused capacity.
            outputData = ms.ToArray();

            ms.Close();
        }
        /// <summary>
        /// Uses the same capacity estimate as WriteToBuffer but writes into a ValueBuffer that
        /// takes Size. Its data is collected before the buffer is disposed in finally.
        /// </summary>
        void WriteFrameChunks(out IEnumerable<byte[]> outputData, int Size, bool explicitvr, string TransferSyntax, object Quality, DicomDataSet Pixels, WriteBehaviours WriteBehaviours)
        {
            var length = 100000; //Some room for the header information

            if (this.Pixels != null)
            {
                long pixelLength = NativeFrameLength * FrameCount;
                if (DicomHelpers.IsNonNativeSyntax(TransferSyntax))
                {
                    pixelLength /= 2;
                }
                length += (int)Math.Min(pixelLength, (long)int.MaxValue / 4);
            }

            var ms = new ValueBuffer(length, Size);

            try
            {
                this.WriteToStream(ms, explicitvr, TransferSyntax, Quality, Pixels, WriteBehaviours);
                // GetData must run inside the try, before Dispose releases the buffer.
                outputData = ms.GetData();
            }
            finally
            {
                if (ms != null)
                {
                    ((IDisposable)ms).Dispose();
                }
            }

        }
        internal void WriteToFile(String FileName, bool explicitvr, string TransferSyntax, object Quality, DicomDataSet Pixels, String callingFunction, WriteBehaviours WriteBehaviours)
        {
            Logger.LogMessage(null, LogLevel.L_LOG, "Writing to File     :" + FileName);
            try
            {
                // FileMode.Create truncates an existing file, and FileShare.None blocks other
                // readers while writing.
                using (Stream stream = new FileStream(FileName, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    this.WriteToStream(stream, explicitvr, TransferSyntax, Quality, Pixels, WriteBehaviours);
                }
            }
            catch
            {
                //Delete the output file as there is no guarantee it is correct
                File.Delete(FileName);
                throw;
            }
        }

        /// <summary>
        /// Writes the dataset to the given file in the given transfer syntax.
        /// </summary>
        public void Write(string FileName, string TransferSyntax, object Quality)
        {
            // Always writes explicit VR, with no separate pixel dataset and no extra write
            // behaviours.
            this.WriteToFile(FileName, true, TransferSyntax, Quality, null, "", null);
        }
    }

}
