using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
    /// <summary>
    /// Represents the values and characteristics of a DICOM Data Set.
    /// </summary>
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
    {
        /// <summary>
        /// Writes this dataset to the specified file as explicit VR little endian, using the
        /// part 10 format if isPart10 is true.
        /// </summary>
        /// <param name="FileName">file path.</param>
        /// <param name="isPart10">is part10 format.</param>
        public void Write(string FileName, bool isPart10) { WriteToFile(FileName, isPart10, "1.2.840.10008.1.2.1", null, null, "", null); }

        /// <summary>
        /// Writes this dataset to the specified file using the specified metaheader and transfer syntax.
        /// </summary>
        /// <param name="FileName">file name.</param>
        /// <param name="TransferSyntax">transfer syntax.</param>
        /// <param name="MetaHeader">metaheader.</param>
        public void Write(string FileName, string TransferSyntax, DicomDataSet MetaHeader) { WriteToFile(FileName, true, TransferSyntax, null, MetaHeader, "", null); }

        /// <summary>
        /// Writes this dataset to the specified file using the specified transfer syntax.
        /// </summary>
        /// <param name="FileName">file name.</param>
        /// <param name="TransferSyntax">transfer syntax.</param>
        public void Write(string FileName, string TransferSyntax) { WriteToFile(FileName, true, TransferSyntax, null, null, "", null); }

        /// <summary>
        /// Writes this dataset to the given file path.
        /// </summary>
        /// <param name="FileName">file name.</param>
        public void Write(string FileName) { WriteToFile(FileName, true, "1.2.840.10008.1.2.1", null, null, "", null); }

        /// <summary>
        /// Writes this dataset to the specified file using the specified MetaHeader, as explicit VR little endian.
        /// </summary>
        /// <param name="FileName">file name.</param>
        /// <param name="MetaHeader">metaheader.</param>
        public void Write(string FileName, DicomDataSet MetaHeader) { WriteToFile(FileName, true, "1.2.840.10008.1.2.1", null, MetaHeader, "", null); }

        /// <summary>
        /// Will write to a stream in the provided tranfer syntax and with the given Quality metric i.e. 0-100.
        /// </summary>
        /// <param name="Stream">stream.</param>
        /// <param name="TransferSyntax">transfer syntax.</param>
        /// <param name="Quality">quality.</param>
        public void Write(Stream Stream, string TransferSyntax, object Quality) { WriteToStream(Stream, true, TransferSyntax, Quality, null, null); }

        /// <summary>
        /// Will write to a stream with the DICOM part 10 preamble if isPart10 is true.
        /// </summary>
        /// <param name="Stream">stream.</param>
        /// <param name="isPart10">is part 10 object.</param>
        public void Write(Stream Stream, bool isPart10) { WriteToStream(Stream, isPart10, "1.2.840.10008.1.2.1", null, null, null); }

        /// <summary>
        /// Will write to a stream in the provided tranfer syntax.
        /// </summary>
        /// <param name="Stream">stream.</param>
        /// <param name="TransferSyntax">transfer syntax.</param>
        public void Write(Stream Stream, string TransferSyntax) { WriteToStream(Stream, true, TransferSyntax, null, null, null); }

        /// <summary>
        /// Will write to a stream in the provided tranfer syntax with the metaheader provided.
        /// </summary>
        /// <param name="Stream">stream.</param>
        /// <param name="TransferSyntax">transfer syntax.</param>
        /// <param name="MetaHeader">metaheader.</param>
        public void Write(Stream Stream, string TransferSyntax, DicomDataSet MetaHeader) { WriteToStream(Stream, true, TransferSyntax, null, MetaHeader, null); }

        /// <summary>
        /// Will write to a stream.
        /// </summary>
        /// <param name="Stream">stream.</param>
        public void Write(Stream Stream) { WriteToStream(Stream, true, "1.2.840.10008.1.2.1", null, null, null); }

        /// <summary>
        /// Will write this dataset to the given byte array in the provided transfer syntax and a given quality.
        /// </summary>
        /// <param name="Array">array.</param>
        /// <param name="TransferSyntax">transfer syntax.</param>
        /// <param name="Quality">quality.</param>
        public void Write(out byte[] Array, string TransferSyntax, object Quality) { WriteToBytes(out Array, true, TransferSyntax, Quality, null, null); }

        /// <summary>
        /// Will write this dataset to the given byte array with a part10 header preamble if isPart10 is true.
        /// </summary>
        /// <param name="Array">array.</param>
        /// <param name="isPart10">is part 10 format.</param>
        public void Write(out byte[] Array, bool isPart10) { WriteToBytes(out Array, isPart10, "1.2.840.10008.1.2.1", null, null, null); }

        /// <summary>
        /// Will write this dataset to the given byte array in the provided transfer syntax.
        /// </summary>
        /// <param name="Array">array.</param>
        /// <param name="TransferSyntax">transfer syntax.</param>
        public void Write(out byte[] Array, string TransferSyntax) { WriteToBytes(out Array, true, TransferSyntax, null, null, null); }

        /// <summary>
        /// Will write this dataset to the given byte array.
        /// </summary>
        /// <param name="Array">array.</param>
        public void Write(out byte[] Array) { WriteToBytes(out Array, true, "1.2.840.10008.1.2.1", null, null, null); }

        /// <summary>
        /// Reads or writes the data elements of this dataset using the given codec.
        /// </summary>
        /// <param name="codec">element codec.</param>
        /// <param name="direction">transfer direction.</param>
        /// <returns> length transferred. </returns>
        internal uint WriteElements(DicomElementCodec codec, Alignment2 direction)
        {
            codec.IsSequence = true;
            // In native order the elements are carried through a deflate stream. The inner source
            // uses the base transfer syntax of the codec's syntax, so the elements inside are
            // coded without the deflate wrapper.
            if (codec.IsNativeOrder)
            {
                ContextStream context = new ContextStream(codec, direction);
                DeflateStream deflate;
                // Left is the reading direction, so it decompresses. Every other direction
                // compresses.
                if (direction != Alignment2.Left)
                    deflate = new DeflateStream(context, CompressionMode.Compress);
                else
                    deflate = new DeflateStream(context, CompressionMode.Decompress);
                StreamSource inner = new StreamSource(deflate, false, direction, false);
                inner.SetTransferSyntax(ArrayFactory.BaseTransferSyntax(codec.TransferSyntax));
                uint innerLength = WriteElements(inner, direction);
                // Only on Center is the deflate stream flushed and closed before the outer codec
                // writes its value. Closing pushes out the final compressed block, so the outer
                // value is complete only after it. For other directions the stream is left open.
                if (direction == Alignment2.Center)
                {
                    inner.WriteElementValue(ByteOrder.Default, direction, false);
                    deflate.Flush();
                    deflate.Close();
                    codec.WriteElementValue(ByteOrder.Default, direction, false);
                }
                // The length returned is the one counted on the uncompressed inner elements, not
                // the compressed byte count.
                return innerLength;
            }

            // A read replaces the whole content. The transfer syntax is taken from the codec and
            // existing attributes are dropped before any element is added.
            if (direction == Alignment2.Left)
            {
                SetTransferSyntax(codec.TransferSyntax);
                attributes.Clear();
            }

            uint length = 0;
            if (direction != Alignment2.Left)
            {
                // The pixels are prepared before the write. The attributes written then come from
                // the dataset PrepareForWrite returns, not directly from this one.
                codec.Tracker.PreparePixels(Pixels, codec, this);
                DicomDataSet source = PrepareForWrite(codec.Tracker);
                foreach (DicomAttribute attribute in source)
                {
                    length += attribute.ReadElementValue(codec, direction, source);
                }
                return length;
            }

            try
            {
                // Elements are read until the codec can no longer seek further. The sequence flag
                // is set only for the first element and cleared after it.
                while (codec.IsSeekable())
                {
                    DicomAttribute attribute = new DicomAttribute(this);
                    length += attribute.ReadElementValue(codec, direction, this);
                    codec.IsSequence = false;
                    // Elements numbered 0 are skipped. So is element 1 in groups 0 and 8, and an
                    // initialized element 65532. Their lengths still count in the total.
                    if (attribute.Element2 == 0)
                        continue;
                    if ((attribute.group == 0 || attribute.group == 8) && attribute.Element2 == 1)
                        continue;
                    if (attribute.Element2 == 65532 && attribute.isInitialized)
                        continue;
                    Add(attribute);
                }
            }
            catch (DicomException ex)
            {
                // A read ending in a DicomException still counts as a finished read in two cases.
                // For code 58 the codec must be able to skip the length, or pixel data must
                // already hold a value. For code 444 the read must be allowed to stop after the
                // pixels. Any other code is rethrown.
                bool finished = (ex.Code == 58 && (codec.CanSkipLength() || GetAttribute(Keyword.PixelData).ExistsWithValue))
                    || (ex.Code == 444 && StopsAfterPixels(codec));
                if (!finished)
                    throw;
                codec.MarkFinished();
                return length;
            }
            catch (Exception)
            {
                if (!StopsAfterPixels(codec))
                    throw;
                codec.MarkFinished();
                return length;
            }
            return length;
        }

        /// <summary>
        /// Determines whether the bits allocated are other than 8, 16 or 32.
        /// </summary>
        /// <returns><c>true</c> if bits allocated is not 8, 16 or 32; otherwise, <c>false</c>.</returns>
        internal bool IsHighBitDepth()
        {
            // Only 8, 16 and 32 bits count as standard depths. Every other value, including 1 and
            // 12, is treated as high bit depth.
            switch (BitsAllocated)
            {
                case 32:
                    {
                        return false;
                    }

                case 16:
                    {
                        return false;
                    }

                case 8:
                    {
                        return false;
                    }

                default:
                    {
                        return true;
                    }
            }
        }

        /// <summary>
        /// Calculates the type of drawing required to suit this image.
        /// </summary>
        /// <returns> DrawType. </returns>
        internal DrawType GetDrawType()
        {
            string photometric = UncompressedPI;
            int bytes = Bytes;

            // For RGB and palette colour, the choice depends on the byte count per sample. One
            // byte or two bytes each have their own draw type, and any other count leaves the
            // pixels unchanged.
            if (photometric == "RGB")
            {
                if (bytes == 1)
                    return DrawType.RGB;
                if (bytes == 2)
                    return DrawType.RGB16;
                return DrawType.UNCHANGED;
            }
            if (photometric == "BGR")
                return DrawType.BGR;
            if (photometric == "YBR_RCT")
                return DrawType.YBR_RCT;
            if (photometric == "YBR_ICT")
                return DrawType.YBR_ICT;
            // This check comes after the exact YBR_RCT and YBR_ICT matches. Any other photometric
            // name starting with YBR falls to the general YBR type.
            if (photometric.StartsWith("YBR"))
                return DrawType.YBR;
            if (photometric == "PALETTE COLOR")
            {
                if (bytes == 1)
                    return DrawType.PALETTE8;
                if (bytes == 2)
                    return DrawType.PALETTE16;
                return DrawType.UNCHANGED;
            }
            if (!IsMonochrome())
                return DrawType.UNCHANGED;
            // A monochrome depth that is not 8, 16 or 32 bits is drawn as MONO8 when it is 1 bit.
            // Any other such depth is drawn as MONO32.
            if (IsHighBitDepth())
            {
                if (BitsAllocated == 1)
                    return DrawType.MONO8;
                return DrawType.MONO32;
            }
            switch (bytes)
            {
                case 1:
                    return DrawType.MONO8;
                case 2:
                    return DrawType.MONO16;
                case 4:
                    return DrawType.MONO32;
                default:
                    return DrawType.UNCHANGED;
            }
        }

        /// <summary>
        /// Determine whether we can bail out early when reading.
        /// </summary>
        /// <param name="codec">transfer codec.</param>
        /// <returns> true if pixel data is present and reading may stop after the pixels. </returns>
        private bool StopsAfterPixels(DicomElementCodec codec)
        {
            // Stopping early needs pixel data that already holds a value, together with the
            // codec's IgnoreAfterPixels behaviour.
            if (!GetAttribute(Keyword.PixelData).ExistsWithValue)
                return false;
            return codec.GetReadBehaviours().IgnoreAfterPixels;
        }

        /// <summary>
        /// Gets the pixel request for a given matrix.
        /// </summary>
        /// <param name="matrix">matrix.</param>
        /// <param name="frame">frame number.</param>
        /// <param name="requestType">request type.</param>
        /// <returns> pixel request for a given matrix. </returns>
        internal PixelRequest BuildRequest(Matrix matrix, int frame, RequestType requestType)
        {
            return BuildRequest(DicomGlobal.Zoom(matrix), frame, requestType);
        }

        /// <summary>
        /// Gets the pixel request for a given zoom factor.
        /// </summary>
        /// <param name="zoom">zoom factor.</param>
        /// <param name="frame">frame number.</param>
        /// <param name="requestType">request type.</param>
        /// <returns> pixel request for a given zoom factor. </returns>
        internal PixelRequest BuildRequest(float zoom, int frame, RequestType requestType)
        {
            // When no decompressor exists for the original transfer syntax, the whole image is
            // requested at zoom 1. The zoom argument is then ignored.
            IDecompressor decompressor = GetDecompressor(OriginalTS, frame, false);
            if (decompressor == null)
                return new PixelRequest(PixelRequest.UnitArea, 1f, requestType, frame, Planes);
            return decompressor.BestRequest(zoom, requestType, this, frame);
        }

        /// <summary>
        /// Create a new DataSet in which only the selected frames are present.
        /// </summary>
        /// <param name="Frames">enumeration of frame numbers.</param>
        /// <returns> a new DataSet in which only the selected frames are present. </returns>
        public DicomDataSet FrameSubSet(IEnumerable<uint> Frames) { return ExtractFrames(Frames, null); }

        /// <summary>
        /// Creates a new DataSet holding the selected frames and, if a reference dataset is given,
        /// records it in the frame extraction sequence.
        /// </summary>
        /// <param name="frames">frame numbers.</param>
        /// <param name="source">reference dataset.</param>
        /// <returns> the new dataset. </returns>
        internal DicomDataSet ExtractFrames(IEnumerable<uint> frames, DicomDataSet source)
        {
            // The copy is taken without pixels. The frame count is set to the number of frames
            // given, and duplicates are counted too.
            DicomDataSet result = Clone(false) as DicomDataSet;
            result.Add(Keyword.NumberOfFrames, (object)frames.Count());

            if (result[Keyword.PerFrameFunctionalGroupsSequence].Exists)
            {
                DicomDataSetCollection perFrame = result[Keyword.PerFrameFunctionalGroupsSequence].Value as DicomDataSetCollection;
                DicomDataSetCollection selected = new DicomDataSetCollection();
                foreach (uint frame in frames)
                {
                    // Frame numbers are 1-based. Frame 3 selects item index 2 of the per-frame
                    // sequence. A frame of 0 or beyond the item count fails on indexing.
                    int index = (int)frame;
                    selected.Add(perFrame[index - 1]);
                }
                result.Add(Keyword.PerFrameFunctionalGroupsSequence, (object)selected);
            }

            // Private attributes are removed and a new instance UID is given. This keeps the
            // subset from carrying this record's identity.
            result.RemovePrivateAttributes();
            result.InstanceUID = DicomGlobal.NewUID();

            if (source != null)
            {
                // The reference dataset is modified. It receives this record's instance UID before
                // it is appended to, or starts, the frame extraction sequence of the new record.
                source.Add(Keyword.MultiFrameSourceSOPInstanceUID, (object)InstanceUID);
                if (result[Keyword.FrameExtractionSequence].Exists)
                    (result[Keyword.FrameExtractionSequence].Value as DicomDataSetCollection).Add(source);
                else
                    result.AddSequenceItem(Keyword.FrameExtractionSequence, source);
            }

            // A contributing equipment item is always added, either appended to an existing
            // sequence or starting a new one. Its purpose code item is built before it is
            // attached.
            DicomDataSet equipment = new DicomDataSet();
            equipment.Add(Keyword.Manufacturer, (object)"Example Imaging");
            equipment.Add(Keyword.ManufacturerModelName, (object)"WelroVo.NET");
            equipment.Add(Keyword.ContributionDateTime, (object)DateTime.Now);
            DicomDataSet purpose = new DicomDataSet();
            purpose.Add(Keyword.CodeValue, (object)"109105");
            purpose.Add(Keyword.CodingSchemeDesignator, (object)"DCM");
            purpose.Add(Keyword.CodeMeaning, (object)"Frame Extracting Equipment");
            equipment.AddSequenceItem(Keyword.PurposeOfReferenceCodeSequence, purpose);

            if (result[Keyword.ContributingEquipmentSequence].Exists)
                (result[Keyword.ContributingEquipmentSequence].Value as DicomDataSetCollection).Add(equipment);
            else
                result.AddSequenceItem(Keyword.ContributingEquipmentSequence, equipment);

            // The subset pixels are built from this record's pixels with the frames given. They
            // are then added as a new pixel attribute on the result.
            PixelDataSource pixels = Pixels.CreateSubset(frames, this);
            result.Add(new DicomAttribute(result, pixels));
            return result;
        }

        internal int[] MapFrames(int startX, int startY, int frame, DicomDataSet dataSet, PixelRequest request) { return FindSegment(startX, startY, frame, dataSet, request); }

        /// <summary>
        /// Returns a PixelRequest that fits the image into 100 by 100 pixels.
        /// </summary>
        /// <param name="requestType">request type.</param>
        /// <returns> the pixel request. </returns>
        internal PixelRequest CreateFitRequest(RequestType requestType)
        {
            // The smaller of the two scales keeps the whole image inside 100 by 100. For example,
            // 512 by 256 gives min(0.195, 0.39), which is 0.195, so the result is about 100 by 50.
            float zoom = Math.Min(100f / Size.Width, 100f / Size.Height);
            int frame = 1;
            // When the AutoWindowFrame setting is 1, the middle frame is used instead of the
            // first. With 9 frames that is (9 + 1) / 2 = 5, and with 10 frames it is 5 by integer
            // division.
            if (DicomGlobal.GetRegWord("AutoWindowFrame", 0) == 1)
            {
                frame = (FrameCount + 1) / 2;
            }
            return BuildRequest(zoom, frame, requestType);
        }
    }
}
