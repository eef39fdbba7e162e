/*
 * Looks up attributes by tag, keyword or position, finds the reader for the pixel data, and picks
 * and caches a decompressor for each frame. It also writes the data set to a stream, a byte buffer
 * or a file. Every Write overload ends in WriteToStream, which validates the transfer syntax and
 * checks the licence before handing the data set to a StreamBackedSource. Decompressor creation
 * and caching run under a lock on the data set, so concurrent callers share one cache slot per
 * frame.
 */
using System;
using System.IO;
using WelroVo.Enums;
using System.Collections.Generic;
using WelroVo.DicomCodecs;

namespace WelroVo
{
    public partial class DicomDataSet: IEnumerable<DicomAttribute>, IDisposable
    {
        internal string EffectivePhotometricInterpretation
        {
            get
            {
                // When the attribute is missing or empty, MONOCHROME2 is used as the default, so
                // callers always get a string.
                var photometric = this.GetAttributeByKeyword(Keyword.PhotometricInterpretation);
                if (photometric.ExistsWithValue) return photometric.String;
                return "MONOCHROME2";
            }
        }

        /// <summary>
        /// When the pixel reader supplies its own options, the whole choice is handed to it and
        /// nothing is cached here. Otherwise the frame picks a cache slot. For example, frame 3
        /// under a normal syntax uses slot 3 (array element 2). Under a special syntax every frame
        /// shares slot 1, and frame 0 also maps to slot 1. A frame greater than FrameCount falls
        /// outside the array and throws.
        /// </summary>
        internal IDecompressor GetDecompressor(string transferSyntax, int frame, bool flag)
        {
            if (Pixels is PixelDataReader.IPixelOptionsProvider) return (Pixels as PixelDataReader.IPixelOptionsProvider).GetOptions().g.a(transferSyntax, frame, flag);

            int index = DicomUtilities.IsSpecialTransferSyntax(transferSyntax) ? 1 : (frame == 0 ? 1 : frame);

            lock (this)
            {
                // The cache array is sized from FrameCount on first use and is not resized later.
                if (Decompressors == null) Decompressors = new IDecompressor[FrameCount];
                // A frame number of 0 is treated as frame 1 when the fragment stream is opened,
                // as it already was for the cache slot index.
                if (frame == 0) frame = 1;
                if (Decompressors[index - 1] != null) return Decompressors[index - 1];

                IDecompressor res;
                FragmentCodec fragments = Pixels as FragmentCodec;
                Stream frameStream = null;
                if (fragments != null) frameStream = fragments.OpenFrameStream(frame, this);

                // A seekable frame stream whose length equals one uncompressed frame already holds
                // raw pixels, so a pass-through decompressor is used instead of a codec.
                if (frameStream != null && frameStream.CanSeek && frameStream.Length == NativeFrameLength)
                {
                    res = new PassThroughDecompressor();
                }
                else
                {
                    res = CodecGlobal.GetDecompressor(CodecOperation.Decompress, transferSyntax, flag, frameStream, this, index);
                }

                if (res != null)
                {
                    // The cached frame count is capped by NumberOfFrames. For example, if the
                    // codec finds 12 frames but the attribute says 10, the result is 10.
                    if (this[Keyword.NumberOfFrames].ExistsWithValue)
                    {
                        CachedFrameCount = Math.Min(res.CalculatedFrameCount(), int.Parse(this[Keyword.NumberOfFrames].String));
                    }
                    else
                    {
                        CachedFrameCount = CachedFrameCount;
                    }
                }

                // The decompressor is cached only when the DiscardCodecs registry word is zero or
                // below and the data set is not in NonCached mode. In that case the frame stream
                // is left open, because the cached decompressor may still read it. On the uncached
                // path the stream is closed before returning.
                if (DicomGlobal.GetRegWord("DiscardCodecs", 0) <= 0 && CacheMode != CacheTypes.NonCached)
                {
                    Decompressors[index - 1] = res;
                    return Decompressors[index - 1];
                }

                if (frameStream != null)
                {
                    frameStream.Close();
                    frameStream = null;
                }
                return res;
            }
        }

        internal DicomAttribute GetAttributeByTag(ushort group, ushort element)
        {
            return this[(int)group, (int)element];
        }

        internal DicomAttribute GetAttributeByKeyword(WelroVo.Enums.Keyword keyword)
        {
            return this[keyword];
        }
        
         public virtual DicomAttribute this[int group, int element]
         {
            get
            {
                // CombineTag packs group and element into one key. A missing tag returns the
                // shared DicomAttribute.CachedAttribute rather than null, so callers test
                // ExistsWithValue instead of checking for null.
                if (this.attributes.Keys.Contains(DicomAttribute.CombineTag((ushort)group, (ushort)element)))
                {
                    return this.attributes[DicomAttribute.CombineTag((ushort)group, (ushort)element)];
                }
                else
                {
                    return DicomAttribute.CachedAttribute;
                }
            }
         }

        public object Value(int group, int element)
        {
            // The value is resolved in the context of this data set, so it can depend on other
            // attributes here.
            return this.GetAttributeByTag((ushort)group, (ushort)element).ValueInContext(this);
        }

         public object Value(Keyword Keyword)
         {
            // A Keyword value holds the group in its high 16 bits and the element in its low 16.
            // The left-then-right shift clears the high half. For example, 0x00100020 gives group
            // 0x0010 and element 0x0020.
            return this.GetAttributeByTag((ushort)((uint)(Keyword) >> 0x10), (ushort)((uint)(Keyword) << 0x10 >> 0x10)).ValueInContext(this);
        }

        public object Value(string Keyword)
        {
            // Parsing ignores case. An unknown keyword name makes Enum.Parse throw instead of
            // returning an empty attribute.
            Keyword Key = (Keyword)Enum.Parse(typeof(Keyword), Keyword, true);
            return Value(Key);
        }


         public DicomAttribute this[int index]
         {
             get
             {
                 // This is a positional index into the stored attribute values, not a tag. An
                 // out-of-range index throws.
                 return this.attributes.Values[index];
             }
         }

        public DicomAttribute this[Keyword Keyword]
         {
             get
             {
                 return this[(int)((uint)(Keyword) >> 0x10), (int)((uint)(Keyword) << 0x10 >> 0x10)];
             }
         }


        public DicomAttribute this[string Keyword]
        {
            get
            {
                Keyword Key = (Keyword)Enum.Parse(typeof(Keyword), Keyword, true);
                return this[Key];
            }
        }


        internal PixelDataReader Pixels 
        {
            get
            {
                // Pixel data held in the data set itself always wins over any frame source.
                var pixelData = this.GetAttributeByKeyword(Keyword.PixelData);
                if (pixelData.ExistsWithValue) return pixelData.pixels;

                // During shutdown the existing frame source is returned as it is, possibly null,
                // and no new one is created.
                if (DicomGlobal.ShuttingDown) return frameSource;

                // A frame source is built only for a deflated original syntax that also has a
                // PixelDataProviderURL. It is created once and then reused.
                if (!DicomUtilities.IsDeflatedSyntax(this.OriginalTS)) return null;
                if (!this.GetAttributeByKeyword(Keyword.PixelDataProviderURL).ExistsWithValue) return null;

                if (frameSource == null) frameSource = new FrameSource(this);
                return frameSource;
            }
        }

        internal void WriteToStream(System.IO.Stream stream, bool isPart10, string transferSyntax, object quality, DicomDataSet metaHeader, WriteBehaviours behaviours)
        {
            // A directory may be written only as Explicit VR Little Endian. This check runs before
            // the syntax UID is validated.
            if (this.IsDirectory(Priority2.Low) && transferSyntax != DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian) throw new DicomException(519);

            if (DicomUtilities.IsUidValid(DicomUid.b(transferSyntax)))
            {
                StreamBackedSource output;

                Logger.Log(null, LogLevel.L_DEBUG, "Pre-permission check");
                // The licence check comes before the output object is created, so nothing is
                // written to the stream when it fails.
                LicenseGuard.EnsureWriteLicensed(); // throws an exception if the client does not have permission
                Logger.Log(null, LogLevel.L_DEBUG, "Post-permission check");

                output = new StreamBackedSource(stream, true, Priority2.Low, true, CompressedFrameStream);
                Logger.Log(output, LogLevel.L_DEBUG, "Post-CAssociationFile");

                // Write options are replaced only when behaviours are given; otherwise the output
                // keeps its defaults.
                if (behaviours != null) output.WriteOptions = behaviours;

                output.StoreMessage(Priority2.Low, this, isPart10, transferSyntax, quality, metaHeader);
            }
            else throw new DicomException(529, transferSyntax);
        }

        internal void WriteToBuffer(out Byte[] buffer, bool isPart10, string transferSyntax, object quality, DicomDataSet metaHeader, WriteBehaviours behaviours)
        {
            // The capacity is only a starting size for the MemoryStream, which grows as needed.
            // The estimate adds 100000 bytes to the pixel bytes. For example, 10 frames of 524288
            // bytes give 5342880.
            int capacity = 100000;

            if (Pixels != null)
            {
                long pixelLength = NativeFrameLength * FrameCount;
                // For non-standard syntaxes the pixel estimate is halved. The cap keeps the later
                // int cast from overflowing.
                if (DicomUtilities.IsNonStandardSyntax(transferSyntax)) pixelLength /= 2L;
                pixelLength = Math.Min(pixelLength, 536870911L);
                capacity += (int)pixelLength;
            }

            using (MemoryStream stream = new MemoryStream(capacity))
            {
                this.WriteToStream(stream, isPart10, transferSyntax, quality, metaHeader, behaviours);
                // ToArray returns just the bytes written, not the whole allocated capacity.
                buffer = stream.ToArray();
                stream.Close();
            }
        }

        internal void WriteToFile(string fileName, bool isPart10, string transferSyntax, object quality, DicomDataSet metaHeader, string framesPath, WriteBehaviours behaviours)
        {
            Logger.Log(null, LogLevel.L_LOG, "Writing to File:\t" + fileName);
            try
            { 
                // FileMode.Create truncates any existing file, and FileShare.None keeps other
                // handles out while writing.
                using (FileStream fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    this.WriteToStream(fileStream, isPart10, transferSyntax, quality, metaHeader, behaviours);
                }
            } catch {
                // On any failure the partial file is deleted and the original exception is
                // rethrown.
                File.Delete(fileName);
                throw;
            }
            
            return;
        }


        public void Write(string FileName, string TransferSyntax, object Quality)
        {
            // The file overloads all write with a Part 10 header, except Write(string, bool).
            // Missing arguments become null, and ExplicitVRLittleEndian is used when no syntax is
            // given.
            WriteToFile(FileName, true, TransferSyntax, Quality, null, "", null);  
        }

        public void Write(string FileName, string TransferSyntax, object Quality, DicomDataSet MetaHeader)
        {
            WriteToFile(FileName, true, TransferSyntax, Quality, MetaHeader, "", null);  
        }

        public void Write(string FileName, string TransferSyntax, object Quality, DicomDataSet MetaHeader, WriteBehaviours Behaviour)
        {
            WriteToFile(FileName, true, TransferSyntax, Quality, MetaHeader, "", Behaviour);  
        }

        public void Write(Stream Stream, string TransferSyntax, object Quality, DicomDataSet MetaHeader, WriteBehaviours Behaviour)
        {
            WriteToStream(Stream, true, TransferSyntax, Quality, MetaHeader, Behaviour);
        }

        /// <summary>
        /// This is the only overload that lets the caller write without the Part 10 header.
        /// </summary>
        public void Write(string FileName, bool isPart10)
        {
            WriteToFile(FileName, isPart10, DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian, null, null, "", null);
        }

        public void Write(string FileName, string TransferSyntax, DicomDataSet MetaHeader)
        {
            WriteToFile(FileName, true, TransferSyntax, null, MetaHeader, "", null);
        }

        public void Write(string FileName, string TransferSyntax)
        {
            WriteToFile(FileName, true, TransferSyntax, null, null, "", null);
        }

        public void Write(string FileName)
        {
            WriteToFile(FileName, true, DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian, null, null, "", null);
        }

        public void Write(string FileName, DicomDataSet MetaHeader)
        {
            WriteToFile(FileName, true, DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian, null, MetaHeader, "", null);
        }

        public void Write(Stream Stream, string TransferSyntax, object Quality)
        {
            // The stream overloads write with a Part 10 header, like the file ones.
            WriteToStream(Stream, true, TransferSyntax, Quality, null, null);  
        }
    }
}
