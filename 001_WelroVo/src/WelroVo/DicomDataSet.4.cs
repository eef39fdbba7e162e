/*
 * Serialises the data set to a stream or byte array, moves elements between the set and a codec,
 * and analyses pixel layout and values. The public Write overloads only fill in defaults and hand
 * off to WriteStreamCore or WriteToBytes. WriteElements runs in both directions: mode 0 rebuilds
 * the attribute list from the codec, and any other mode sends attributes out. Codecs flagged
 * isLossy go through a deflate stream. GetDrawType combines the photometric interpretation with
 * Bytes and Bits Allocated. The pixel-request helpers pick a zoom and frame, and BuildHistogram
 * uses them to read one frame when no request is supplied.
 */
using WelroVo.Enums;
using System;
using System.IO;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using WelroVo.Internal;
using System.IO.Compression;
using WelroVo.DicomCodecs;

namespace WelroVo
{
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
    {
        #region "NEW code 27.06.08"

        /// <summary>
        /// Writes to a stream with the given transfer syntax and an optional meta header, passing
        /// true for the second WriteStreamCore argument as every stream overload here does.
        /// </summary>
        public void Write(Stream Stream, string TransferSyntax, DicomDataSet MetaHeader)
        {
            WriteStreamCore(Stream, true, TransferSyntax, null, MetaHeader, null);
        }

        /// <summary>
        /// Writes to a stream with the fixed default transfer syntax UID and no meta header.
        /// </summary>
        public void Write(Stream Stream)
        {
            WriteStreamCore(Stream, true, "1.2.840.10008.1.2.1", null, null, null);
        }

        /// <summary>
        /// Serialises into a new byte array, passing Quality through unchanged to WriteToBytes
        /// along with the chosen transfer syntax.
        /// </summary>
        public void Write(out byte[] Array, string TransferSyntax, object Quality)
        {
            WriteToBytes(out Array, true, TransferSyntax, Quality, null, "", null);
        }

        /// <summary>
        /// Serialises with the default transfer syntax UID, forwarding isPart10 where the other
        /// byte-array overloads always pass true.
        /// </summary>
        public void Write(out byte[] Array, bool isPart10)
        {
            WriteToBytes(out Array, isPart10, "1.2.840.10008.1.2.1", null, null, "", null);
        }

        /// <summary>
        /// Serialises into a byte array with the given transfer syntax and no quality setting.
        /// </summary>
        public void Write(out byte[] Array, string TransferSyntax)
        {
            WriteToBytes(out Array, true, TransferSyntax, null, null, "", null);
        }
        /// <summary>
        /// Byte-array form with every argument at its default.
        /// </summary>
        public void Write(out byte[] Array)
        {
            WriteToBytes(out Array, true, "1.2.840.10008.1.2.1", null, null, "", null);
        }
        #endregion


        #region "Internal Code"

        /// <summary>
        /// Transfers all elements of this data set through the codec, wrapping it in a deflate stream where required.
        /// </summary>
        internal uint WriteElements(DicomCodec Record, LogCategory TransferMode)
        {
            // The flag is true only for the first element read; the read loop clears it after each
            // element.
            Record.isFinalized = true;
            // For isLossy codecs, the elements travel through a deflate layer and a
            // FileStoreStream whose transfer syntax is the inflated form. The method then recurses
            // on that wrapper.
            if (Record.isLossy)
            {
                ElementStream elementStream = new ElementStream(Record, TransferMode);
                DeflateStream deflateStream;
                // A non-zero mode compresses outgoing data, and mode 0 decompresses incoming data.
                if (TransferMode != 0)
                {
                    deflateStream = new DeflateStream(elementStream, CompressionMode.Compress);
                }
                else
                {
                    deflateStream = new DeflateStream(elementStream, CompressionMode.Decompress);
                }
                FileStoreStream inflated = new FileStoreStream(deflateStream, false, TransferMode, false);
                inflated.SetTransferSyntax(DicomUtilities.GetInflatedSyntax(Record.transferSyntax));
                uint result = WriteElements(inflated, TransferMode);
                // When writing, the inner stream is processed first. The deflate stream is then
                // flushed and closed so its compressed output reaches the outer codec before that
                // codec is processed.
                if (TransferMode == LogCategory.Write)
                {
                    inflated.ProcessSlot(global::ReadOptions.Default, TransferMode, false);
                    deflateStream.Flush();
                    deflateStream.Close();
                    Record.ProcessSlot(global::ReadOptions.Default, TransferMode, false);
                }
                return result;
            }

            // Reading starts from an empty set in the codec's transfer syntax, so the attributes
            // read replace any existing ones instead of merging with them.
            if (TransferMode == 0)
            {
                SetTransferSyntax(Record.transferSyntax);
                attributes.Clear();
            }

            uint num = 0u;
            // Writing sends the attributes of a data set derived from the codec's registry after
            // Prepare has seen the pixel source. The per-attribute counts are summed into the
            // result.
            if (TransferMode != 0)
            {
                Record.registry.Prepare(Pixels, Record, this);
                DicomDataSet source = DeriveLossyDataSet(Record.registry);
                foreach (DicomAttribute attribute in source)
                {
                    num += attribute.ReadElement(Record, TransferMode, source);
                }
                return num;
            }

            try
            {
                // Reads attributes until the codec reports no more data. Each attribute is parsed
                // before it is filtered, so skipped elements still count toward the returned
                // total.
                while (Record.HasData())
                {
                    DicomAttribute current = new DicomAttribute(this);
                    num += current.ReadElement(Record, TransferMode, this);
                    Record.isFinalized = false;
                    // Elements numbered 0 are not kept, because they are DICOM group length
                    // elements.
                    if (current.Element2 == 0)
                    {
                        continue;
                    }
                    // Element 1 in groups 0 and 8 is also dropped.
                    if (((current.Group2 == 0) || (current.Group2 == 8)) && (current.Element2 == 1))
                    {
                        continue;
                    }
                    if (current.Element2 == 0xfffc)
                    {
                        continue;
                    }
                    // Attributes that ReadElement left uninitialised are not added.
                    if (!current.IsInitialized)
                    {
                        continue;
                    }
                    Add(current);
                }
            }
            catch (DicomException exception)
            {
                // Error 0x3a is tolerated when the codec supports partial reads or Pixel Data
                // already holds a value. Error 0x1bc is tolerated only when HasIgnorableTrailer
                // agrees. Any other code is rethrown.
                bool ignorable = (exception.errorCode == 0x3a)
                    && (Record.SupportsPartialRead() || LookupAttribute(Keyword.PixelData).ExistsWithValue);
                if (!ignorable && ((exception.errorCode != 0x1bc) || !HasIgnorableTrailer(Record)))
                {
                    throw;
                }
                // A tolerated failure marks the codec dirty, and the method returns the attributes
                // and byte count gathered up to that point.
                Record.MarkDirty();
            }
            catch (Exception)
            {
                // Any non-DICOM exception is also swallowed once pixel data has been read and the
                // read behaviours ignore what follows it.
                if (!HasIgnorableTrailer(Record))
                {
                    throw;
                }
                Record.MarkDirty();
            }
            return num;
        }

        /// <summary>
        /// Identifies whether an exception should be swallowed by the Read Behaviours.
        /// </summary>
        private bool HasIgnorableTrailer(DicomCodec Record)
        {
            // Trailing errors can only be ignored after Pixel Data has a value, and then only when
            // IgnoreAfterPixels is set.
            if (LookupAttribute(Keyword.PixelData).ExistsWithValue)
            {
                return Record.readBehaviours.IgnoreAfterPixels;
            }
            return false;
        }

        /// <summary>
        /// True when Bits Allocated is none of 8, 16 or 32.
        /// </summary>
        internal bool NeedsWordPixels()
        {
            // For example, Bits Allocated of 1, 12 or 24 returns true, while 8, 16 and 32 return
            // false.
            if (BitsAllocated == 8)
            {
                return false;
            }
            if (BitsAllocated == 16)
            {
                return false;
            }
            return !(BitsAllocated == 32);
        }

        /// <summary>
        /// Identifies the drawType from the photometric interpretation and the bytes per pixel.
        /// </summary>
        internal DrawType GetDrawType()
        {
            string str = UncompressedPI;
            int num = Bytes;
            // RGB maps by bytes per pixel: 1 gives RGB, 2 gives RGB16, and any other value gives
            // UNCHANGED.
            if (str == "RGB")
            {
                if (num == 1)
                {
                    return DrawType.RGB;
                }
                if (num == 2)
                {
                    return DrawType.RGB16;
                }
                return DrawType.UNCHANGED;
            }
            if (str == "BGR")
            {
                return DrawType.BGR;
            }
            // The exact YBR_RCT and YBR_ICT matches must come before the StartsWith("YBR") test,
            // or that test would capture them.
            if (str == "YBR_RCT")
            {
                return DrawType.YBR_RCT;
            }
            if (str == "YBR_ICT")
            {
                return DrawType.YBR_ICT;
            }
            if (str.StartsWith("YBR"))
            {
                return DrawType.YBR;
            }
            if (str == "PALETTE COLOR")
            {
                if (num == 1)
                {
                    return DrawType.PALETTE8;
                }
                if (num == 2)
                {
                    return DrawType.PALETTE16;
                }
                return DrawType.UNCHANGED;
            }
            if (!IsMonochrome())
            {
                return DrawType.UNCHANGED;
            }
            // Monochrome data with unusual Bits Allocated is chosen by bit depth instead of byte
            // count. A value of 1 gives MONO8, and anything else, such as 12, gives MONO32.
            if (NeedsWordPixels())
            {
                if (BitsAllocated != 1)
                {
                    return DrawType.MONO32;
                }
                return DrawType.MONO8;
            }
            switch (num)
            {
                case 1:
                    return DrawType.MONO8;
                case 2:
                    return DrawType.MONO16;
                case 4:
                    return DrawType.MONO32;
            }
            return DrawType.UNCHANGED;
        }

        #endregion "Internal Code"


        // --------------------------------------
        // Pixel Extraction for this DicomDataSet
        // --------------------------------------

        #region "Pixel Extraction"

        /// <summary>
        /// Pixel request for the given zoom factor and frame.
        /// </summary>
        /// <param name="Factor">The zoom factor.</param>
        /// <param name="PlaneNo">Identifies which frame is needed.</param>
        /// <param name="PreReqType"></param>
        /// <returns></returns>
        internal PixelRequest CreatePixelRequest(float Factor, int PlaneNo, RequestType PreReqType)
        {
            // If a decompressor exists for the original transfer syntax, it picks the request for
            // this factor and frame. Otherwise the request uses the default arrays at factor 1,
            // meaning full size.
            IDecompressor uncompressor = GetDecompressor(OriginalTS, PlaneNo, false);
            if (uncompressor != null)
            {
                return uncompressor.BestRequest(Factor, PreReqType, this, PlaneNo);
            }
            return new PixelRequest(PixelRequest.DefaultArrays, 1f, PreReqType, PlaneNo, Planes);
        }
        /// <summary>
        /// Pixel request for the zoom implied by a transformation matrix.
        /// </summary>
        /// <param name="Matrix">The Transformation Matrix object.</param>
        /// <param name="PlaneNo">Identifies which frame is needed.</param>
        /// <param name="PreReqType"></param>
        /// <returns></returns>
        internal PixelRequest CreatePixelRequest(Matrix Matrix, int PlaneNo, RequestType PreReqType)
        {
            return CreatePixelRequest(DicomGlobal.Zoom(Matrix), PlaneNo, PreReqType);
        }

        /// <summary>
        /// Counts of pixel values (histogram).
        /// </summary>
        internal int[] CountPixelValues(int minimum, int maximum, int binWidth, DicomDataSet dataSet, PixelRequest request)
        {
            return BuildHistogram(minimum, maximum, binWidth, dataSet, request);
        }

        /// <summary>
        /// Which pixel request suits a thumbnail-sized view.
        /// </summary>
        internal PixelRequest CreatePixelRequest(RequestType PreReqType)
        {
            // Picks the zoom that fits the image inside 100 by 100. For a 512 by 256 image, this
            // is min(0.195, 0.39) = 0.195.
            float zoom = Math.Min(100f / Size.Width, 100f / Size.Height);
            int num2 = 1;
            // Frame 1 is used unless the registry word AutoWindowFrame is 1, which selects the
            // middle frame, e.g. frame 3 of 5 or frame 2 of 4.
            if (DicomGlobal.GetRegWord("AutoWindowFrame", 0) == 1)
            {
                num2 = (FrameCount + 1) / 2;
            }
            return CreatePixelRequest(zoom, num2, PreReqType);
        }

        /// <summary>
        /// Builds a histogram of the pixel values of a frame.
        /// </summary>
        internal int[] BuildHistogram(int minimum, int maximum, int binWidth, DicomDataSet dataSet, PixelRequest request)
        {
            PixelDataSource ab = Pixels;
            // Number of bins. For a minimum of 0, a maximum of 4095 and a width of 16, this is
            // 4095 / 16 + 1 = 256.
            int size = (maximum - minimum) / binWidth + 1;
            int[] hvals = DicomUtilities.AllocateInts(size);
            for (int i = 0; i < size; i++)
            {
                hvals[i] = 0;
            }

            int bytesAllocated = Bytes;
            int packing = GetIntValue(Keyword.BitsStored, 8);
            int bitfield = GetIntValue(Keyword.HighBit, 7);

            // The shifts isolate the stored bits. shift2 = 31 - HighBit moves the high bit to bit
            // 31, the mask keeps the top BitsStored bits, and shifting right by shift brings them
            // back to bit 0. With BitsStored 12 and HighBit 11, both shifts are 20.
            int shift = 32 - packing;
            int mask = ((1 << packing) - 1) << shift;
            int shift2 = 32 - bitfield - 1;

            // Without a request, the frame is read at the thumbnail-sized zoom.
            if (request == null)
            {
                request = CreatePixelRequest(RequestType.Synchronous);
            }

            if (bytesAllocated == 1)
            {
                byte[] data = ab.ReadFrameAsUInt16(request.Frame, dataSet, request).ToByteArray();
                // The mask is 2^(HighBit + 1) - 1, e.g. 255 for HighBit 7. A negative difference
                // becomes a large ushort after the cast, so the size test rejects it unless size
                // is larger.
                int TwoToBitsStored2 = (1 << GetIntValue(Keyword.HighBit, 8) + 1) - 1;
                for (int j = 0; j < data.Length; j++)
                {
                    ushort PixelValue = (ushort)(((data[j] & TwoToBitsStored2) - minimum) / binWidth);
                    if (PixelValue < size)
                    {
                        hvals[PixelValue]++;
                    }
                }
            }
            else if (bytesAllocated == 2)
            {
                ushort[] Values = ab.ReadFrameAsByte(request.Frame, dataSet, request).ToUInt16Array();
                // For signed data, the right shift on int is arithmetic and extends the sign. A
                // 12-bit value of 0xFFF becomes 0xFFF00000 and then -1.
                if (PixelRepresentation > 0)
                {
                    for (int j = 0; j < Values.Length; j++)
                    {
                        int PixelValue = ((((((short)Values[j]) << shift2) & mask) >> shift) - minimum) / binWidth;
                        if (PixelValue >= 0)
                        {
                            if (PixelValue < size)
                            {
                                hvals[PixelValue]++;
                            }
                        }
                    }
                }
                else
                {
                    // For unsigned data, the cast to uint makes the shift logical, so 0xFFF stays
                    // 4095. Bins below 0 or at or above size are discarded.
                    for (int j = 0; j < Values.Length; j++)
                    {
                        int PixelValue = (int)(((long)((uint)((Values[j] << shift2) & mask) >> shift) - minimum) / binWidth);
                        if (PixelValue >= 0)
                        {
                            if (PixelValue < size)
                            {
                                hvals[PixelValue]++;
                            }
                        }
                    }
                }
            }
            // When Bytes is neither 1 nor 2, no pixels are read and every bin stays zero.
            return hvals;
        }

        #endregion "Pixel Extraction"
    }
}
