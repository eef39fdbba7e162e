/*
 * Partial members of DicomDataSet that read the attributes describing an image (rescale, samples
 * per pixel, planar configuration, photometric interpretation), find the pixel data decoder, keep
 * one decompressor per frame, and write the data set to a stream, a byte array or a file. Every
 * attribute lookup ends in the group/element indexer, which splits a keyword into its group (upper
 * 16 bits) and element (lower 16 bits) and returns DicomAttribute.EmptyAttribute when the tag is
 * absent. All writing goes through WriteToStream: the public Write overloads reach it through
 * WriteToFile or call it directly, and WriteToBytes sizes a MemoryStream before calling it.
 * GetDecompressor shares the Decompressors array between calls under a lock on the instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
namespace WelroVo
{
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IEnumerable, IDisposable
    {
        /// <summary>
        /// Returns slope 1 and intercept 0 unless the photometric interpretation is grayscale
        /// (MONOCHROME1, or text starting with MONOCHROME2). Each value is looked up by passing the
        /// frame and PixelValueTransformationSequence to FindAttribute. Each lookup has its own
        /// try, so a failed parse of one value leaves it at its default without affecting the
        /// other.
        /// </summary>
        internal void GetRescale(out float slope, out float intercept, bool checkPet, int frame)
        {
            slope = 1F;
            intercept = 0F;
            if (!IsMonochrome1() && !EffectivePhotometricInterpretation.StartsWith("MONOCHROME2"))
                return;
            try
            {
                DicomAttribute interceptAttribute = FindAttribute(WelroVo.Enums.Keyword.PixelValueTransformationSequence, WelroVo.Enums.Keyword.RescaleIntercept, frame);
                if (interceptAttribute.ExistsWithValue)
                    intercept = ImageUtilities.ParseFloat(interceptAttribute.String);
            }
            catch
            {
            }
            try
            {
                DicomAttribute slopeAttribute = FindAttribute(WelroVo.Enums.Keyword.PixelValueTransformationSequence, WelroVo.Enums.Keyword.RescaleSlope, frame);
                if (slopeAttribute.ExistsWithValue)
                    slope = ImageUtilities.ParseFloat(slopeAttribute.String);
            }
            catch
            {
            }
            // A zero slope would map every stored value onto the intercept, so it is replaced by
            // the identity slope.
            if (slope == 0d)
                slope = 1F;
            // Only when the caller asks for the PET check, the slope is below 0.01, the SOP class
            // is PET and the ForcePetRescale setting is 0 (its default). For example, a slope of
            // 0.0005 becomes 1 with an intercept of 0.1.
            if (checkPet && slope < 0.01F && ImageUtilities.IsPetSopClass(SOPClass) && DicomGlobal.GetRegWord("ForcePetRescale", 0) == 0)
            {
                slope = 1F;
                intercept = 0.1F;
            }
        }
        internal int Planes
        {
            get
            {
                // Only the low four bits of SamplesPerPixel are kept, so a stored 19 reads as 3. A
                // missing value counts as 1.
                int planes = GetIntValue(WelroVo.Enums.Keyword.SamplesPerPixel, 1) & 15;
                // Colour interpretations always report 3 planes, whatever SamplesPerPixel says.
                if (EffectivePhotometricInterpretation.StartsWith("RGB") || EffectivePhotometricInterpretation.StartsWith("YBR"))
                {
                    if (planes != 3)
                        planes = 3;
                }
                return planes;
            }
        }
        internal int PixelRepresentation
        {
            get
            {
                return GetIntValue(WelroVo.Enums.Keyword.PixelRepresentation, 0);
            }
        }
        internal int PlanarConfig
        {
            get
            {
                // A single-plane image always reports 0. With several planes, any positive
                // PlanarConfiguration is reduced to 1.
                if (Planes != 1 && GetIntValue(WelroVo.Enums.Keyword.PlanarConfiguration, 0) > 0)
                    return 1;
                return 0;
            }
        }
        internal int GetIntValue(WelroVo.Enums.Keyword keyword, int defaultValue)
        {
            DicomAttribute attribute = GetAttributeByKeyword(keyword);
            // Only the first value is read, as an unsigned 16-bit number. The default is used only
            // when the attribute is absent or empty.
            if (attribute.ExistsWithValue)
                return attribute.GetFirstUInt16();
            return defaultValue;
        }
        // Pixel Operations
        public string UncompressedPI
        {
            get
            {
                // When a decoder exists, it reports the interpretation of the decoded pixels,
                // which can differ from the stored attribute.
                if (Pixels != null)
                    return Pixels.GetPhotometric(this);
                return EffectivePhotometricInterpretation;
            }
        }
        internal string EffectivePhotometricInterpretation
        {
            get
            {
                DicomAttribute attribute = GetAttributeByKeyword(WelroVo.Enums.Keyword.PhotometricInterpretation);
                if (attribute.ExistsWithValue)
                    return attribute.String;
                // A missing attribute counts as MONOCHROME2, so GetRescale and Planes treat such
                // data as single-plane grayscale.
                return "MONOCHROME2";
            }
        }
        internal WelroVo.DicomCodecs.IDecompressor GetDecompressor(string transferSyntax, int frame, bool strict)
        {
            // A decoder that carries request options sends the request to the data set held in
            // those options.
            if (Pixels is PixelDataDecoder.IDecoderOptions)
                return (Pixels as PixelDataDecoder.IDecoderOptions).GetRequestOptions().DataSet.GetDecompressor(transferSyntax, frame, strict);

            // Video syntaxes share one decompressor in slot 0 for all frames. Otherwise frame 0
            // means frame 1, so frame 3 uses slot 2.
            int frameIndex = ImageUtilities.IsVideoSyntax(transferSyntax) ? 1 : (frame == 0 ? 1 : frame);
            lock (this)
            {
                // The cache is created on first use, sized to FrameCount.
                if (Decompressors == null)
                    Decompressors = new WelroVo.DicomCodecs.IDecompressor[FrameCount];
                // The frame number itself is normalised here because GetFrameStream still receives
                // it; under a video syntax it keeps the caller's value while the slot stays at
                // index 1.
                if (frame == 0)
                    frame = 1;
                if (Decompressors[frameIndex - 1] != null)
                    return Decompressors[frameIndex - 1];

                PixelDataCodec codec = Pixels as PixelDataCodec;
                System.IO.Stream stream = null;
                if (codec != null)
                    stream = codec.GetFrameStream(frame, this);

                WelroVo.DicomCodecs.IDecompressor decompressor;
                // A seekable stream exactly one native frame long means that frame is stored
                // uncompressed, so ImageDecompressor handles it instead of a codec from
                // CodecGlobal.
                if (stream != null && stream.CanSeek && stream.Length == NativeFrameLength)
                    decompressor = new ImageDecompressor();
                else
                    decompressor = WelroVo.DicomCodecs.CodecGlobal.CreateDecompressor(WelroVo.Enums.CodecOperation.Decompress, transferSyntax, strict, stream, this, frameIndex);

                if (decompressor != null)
                {
                    // CachedFrameCount takes the smaller of the decompressor's count and
                    // NumberOfFrames: a stored "10" with 8 decodable frames gives 8.
                    if (this[WelroVo.Enums.Keyword.NumberOfFrames].ExistsWithValue)
                        CachedFrameCount = System.Math.Min(decompressor.CalculatedFrameCount(), int.Parse(this[WelroVo.Enums.Keyword.NumberOfFrames].String));
                }

                // When the DiscardCodecs setting is positive, nothing is cached, so every call
                // builds a new decompressor.
                if (DicomGlobal.GetRegWord("DiscardCodecs", 0) > 0)
                    return decompressor;
                Decompressors[frameIndex - 1] = decompressor;
                return Decompressors[frameIndex - 1];
            }
        }
        internal DicomAttribute GetAttribute(ushort group, ushort element)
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
                // A tag that is absent returns the shared empty attribute, not null, so callers
                // test ExistsWithValue instead of testing for null.
                uint tag = DicomAttribute.MakeTag((ushort)group, (ushort)element);
                if (attributes.Keys.Contains(tag))
                    return attributes[tag];
                return DicomAttribute.EmptyAttribute;
            }
        }
        public object Value(int group, int element)
        {
            return GetAttribute((ushort)group, (ushort)element).ValueInContext(this);
        }
        public object Value(WelroVo.Enums.Keyword Keyword)
        {
            // A keyword value of 0x00280010 gives group 0x0028. The left-then-right shift on a
            // uint clears the upper bits and leaves element 0x0010.
            uint group = (uint)Keyword >> 16;
            uint element = (uint)Keyword << 16 >> 16;
            return GetAttribute((ushort)group, (ushort)element).ValueInContext(this);
        }
        public object Value(string Keyword)
        {
            // The name is matched without regard to case. A name that is not a Keyword member
            // makes Enum.Parse throw ArgumentException.
            WelroVo.Enums.Keyword keyword = (WelroVo.Enums.Keyword)Enum.Parse(typeof(WelroVo.Enums.Keyword), Keyword, true);
            return Value(keyword);
        }
        public DicomAttribute this[int index]
        {
            get
            {
                // The index is a position in the collection's value order, not a tag.
                return attributes.Values[index];
            }
        }
        public DicomAttribute this[WelroVo.Enums.Keyword Keyword]
        {
            get
            {
                uint group = (uint)Keyword >> 16;
                uint element = (uint)Keyword << 16 >> 16;
                return this[(int)group, (int)element];
            }
        }
        public DicomAttribute this[string Keyword]
        {
            get
            {
                WelroVo.Enums.Keyword keyword = (WelroVo.Enums.Keyword)Enum.Parse(typeof(WelroVo.Enums.Keyword), Keyword, true);
                return this[keyword];
            }
        }
        internal PixelDataDecoder Pixels
        {
            get
            {
                // A present PixelData attribute supplies its own decoder. During shutdown only an
                // already cached decoder is returned and none is created. For JPIP deflate data
                // with a provider URL, a RawPixelDecoder is created once and reused.
                DicomAttribute pixelData = GetAttributeByKeyword(WelroVo.Enums.Keyword.PixelData);
                if (pixelData.ExistsWithValue)
                    return pixelData.pixels;
                if (DicomGlobal.isShuttingDown)
                    return codecOptions;
                if (ImageUtilities.IsJpipDeflate(OriginalTS) && GetAttributeByKeyword(WelroVo.Enums.Keyword.PixelDataProviderURL).ExistsWithValue)
                {
                    if (codecOptions == null)
                        codecOptions = new RawPixelDecoder(this);
                    return codecOptions;
                }
                return null;
            }
        }
        // DICOM File Operations

        internal void WriteToStream(System.IO.Stream stream, bool isPart10, string transferSyntax, object quality, DicomDataSet metaHeader, WriteBehaviours behaviour)
        {
            // A DICOMDIR may only be written as explicit VR little endian; otherwise
            // DicomException 519 is thrown before anything is written.
            if (IsDicomDirectory(Phase.Second) && transferSyntax != (string)WelroVo.DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian)
                throw new DicomException(519);
            if (!ImageUtilities.IsSameMetaUid(DicomUid.FromString(transferSyntax)))
                throw new DicomException(529, transferSyntax);

            Logger.LogMessage((WelroVo.Internal.Loggable)null, WelroVo.Enums.LogLevel.L_DEBUG, "Pre-permission check");
            // The license check happens before a writer is created, so a refused write leaves the
            // stream untouched.
            LicenseGuard.RequireWriteLicense();
            Logger.LogMessage((WelroVo.Internal.Loggable)null, WelroVo.Enums.LogLevel.L_DEBUG, "Post-permission check");
            DicomFileWriter writer = new DicomFileWriter(stream, true, Phase.Second, true);
            Logger.LogMessage((WelroVo.Internal.Loggable)writer, WelroVo.Enums.LogLevel.L_DEBUG, "Post-CAssociationFile");
            // A null behaviour keeps the writer's default behaviour.
            if (behaviour != null)
                writer.WriteBehaviour = behaviour;
            writer.StoreMessage(Phase.Second, this, isPart10, transferSyntax, quality, metaHeader);
        }
        internal void WriteToBytes(out byte[] bytes, bool isPart10, string transferSyntax, object quality, DicomDataSet metaHeader, WriteBehaviours behaviour)
        {
            // The initial capacity is a 100000-byte base plus an estimate of the pixel data. For
            // example, 524288 bytes per frame times 4 frames gives 2097152; an encapsulated syntax
            // halves that to 1048576, giving 1148576. The estimate is capped at 536870911 so the
            // int cast cannot overflow. The stream still grows beyond this capacity if needed.
            int capacity = 100000;
            if (Pixels != null)
            {
                long pixelLength = NativeFrameLength * FrameCount;
                if (ImageUtilities.IsEncapsulatedSyntax(transferSyntax))
                    pixelLength /= 2L;
                pixelLength = System.Math.Min(pixelLength, 536870911L);
                capacity += (int)pixelLength;
            }
            System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(capacity);
            WriteToStream(memoryStream, isPart10, transferSyntax, quality, metaHeader, behaviour);
            // ToArray returns only the written length, not the whole buffer.
            bytes = memoryStream.ToArray();
            memoryStream.Close();
        }
        internal void WriteToFile(string fileName, bool isPart10, string transferSyntax, object quality, DicomDataSet metaHeader, string reserved, WriteBehaviours behaviour)
        {
            Logger.LogMessage((WelroVo.Internal.Loggable)null, WelroVo.Enums.LogLevel.L_LOG, "Writing to File:\t" + fileName);

            // Do the write

            try
            {
                // FileMode.Create replaces any existing file, and FileShare.None keeps other
                // handles out while it is written.
                using (System.IO.FileStream fileStream = new System.IO.FileStream(fileName, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
                {
                    WriteToStream(fileStream, isPart10, transferSyntax, quality, metaHeader, behaviour);
                }
            }
            catch
            {
                // On any failure the partly written file is deleted and the original exception is
                // rethrown.
                System.IO.File.Delete(fileName);
                throw;
            }
        }
        // Write the file to a new file with new options
        public void Write(string FileName, string TransferSyntax, object Quality)
        {
            // Every overload except Write(FileName, isPart10) writes in Part 10 format.
            WriteToFile(FileName, true, TransferSyntax, Quality, (DicomDataSet)null, "", (WriteBehaviours)null);
        }
        // Write the file to a new file with new meta options
        public void Write(string FileName, string TransferSyntax, object Quality, DicomDataSet MetaHeader)
        {
            WriteToFile(FileName, true, TransferSyntax, Quality, MetaHeader, "", (WriteBehaviours)null);
        }
        // Write the file to a new file with new meta options and write behaviours
        public void Write(string FileName, string TransferSyntax, object Quality, DicomDataSet MetaHeader, WriteBehaviours Behaviour)
        {
            WriteToFile(FileName, true, TransferSyntax, Quality, MetaHeader, "", Behaviour);
        }
        // Write the file to an external stream with new meta options and write behaviours
        public void Write(System.IO.Stream Stream, string TransferSyntax, object Quality, DicomDataSet MetaHeader, WriteBehaviours Behaviour)
        {
            WriteToStream(Stream, true, TransferSyntax, Quality, MetaHeader, Behaviour);
        }
        // Write the file to a new file, choosing whether to write it in Part 10 format
        public void Write(string FileName, bool isPart10)
        {
            // 1.2.840.10008.1.2.1 is the explicit VR little endian UID, the same default used by
            // Write(FileName).
            WriteToFile(FileName, isPart10, "1.2.840.10008.1.2.1", null, null, "", null);
        }
        // Write the file to a new file with a meta header, specifiying the TransferSyntax to use
        public void Write(string FileName, string TransferSyntax, DicomDataSet MetaHeader)
        {
            WriteToFile(FileName, true, TransferSyntax, null, MetaHeader, "", null);
        }
        // Write the file to a new file, specifiying the TransferSyntax to use
        public void Write(string FileName, string TransferSyntax)
        {
            WriteToFile(FileName, true, TransferSyntax, null, null, "", null);
        }
        // Write the file to a new file
        public void Write(string FileName)
        {
            // Equivalent to Write(FileName, true): explicit VR little endian, no quality, meta
            // header or behaviour.
            WriteToFile(FileName, true, "1.2.840.10008.1.2.1", null, null, "", null);
        }
    }
}
