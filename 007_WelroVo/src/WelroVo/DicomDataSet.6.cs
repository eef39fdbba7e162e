using System;
using System.Collections.Generic;
using System.IO.Compression;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
    {
        /// <summary>
        ///     Writes a DicomDataSet to a stream using the Part10 file format
        /// </summary>
        /// <param name="Stream">The stream to write the file to</param>
        /// <param name="isPart10">True, output dataset as used for advanced media (like CD), False, output dataset as received on an association.</param>
        public void Write(System.IO.Stream Stream, bool isPart10)
        {
            // The boolean overload keeps Explicit VR Little Endian and lets the caller choose the
            // Part10 framing.
            WriteToStream(Stream, isPart10, DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian, null, null, null);
        }

        /// <summary>
        ///     Writes a DicomDataSet to a stream using the Part10 file format
        /// </summary>
        /// <param name="Stream">The stream to write the file to</param>
        /// <param name="TransferSyntax">Transfer syntax to write the file using</param>
        public void Write(System.IO.Stream Stream, string TransferSyntax)
        {
            WriteToStream(Stream, true, TransferSyntax, null, null, null);
        }

        /// <summary>
        ///     Writes a DicomDataSet to a stream using the Part10 file format
        /// </summary>
        /// <param name="Stream">The stream to write the file to</param>
        /// <param name="TransferSyntax">Transfer syntax to write the file using</param>
        /// <param name="MetaHeader">Pre-existing data set containing the MetaHeader</param>
        public void Write(System.IO.Stream Stream, string TransferSyntax, DicomDataSet MetaHeader)
        {
            WriteToStream(Stream, true, TransferSyntax, null, MetaHeader, null);
        }

        /// <summary>
        ///     Writes a DicomDataSet to a stream using the Part10 file format and Explicit VR Little Endian
        /// </summary>
        /// <param name="Stream">The stream to write the file to</param>
        public void Write(System.IO.Stream Stream)
        {
            // Same as the boolean overload with isPart10 true.
            WriteToStream(Stream, true, DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian, null, null, null);
        }

        /// <summary>
        ///     Encode DicomDataSet to an array using the Part10 file format
        /// </summary>
        /// <param name="Array">Returns the encoded data as an array</param>
        /// <param name="TransferSyntax">Transfer syntax to write the file using</param>
        /// <param name="Quality">The compression quality</param>
        public void Write(out byte[] Array, string TransferSyntax, object Quality)
        {
            WriteToBuffer(out Array, true, TransferSyntax, Quality, null, null);
        }

        /// <summary>
        ///     Encode DicomDataSet to an array using the Part10 file format
        /// </summary>
        /// <param name="Array">Returns the encoded data as an array</param>
        /// <param name="isPart10">True, output dataset as used for advanced media (like CD), False, output dataset as received on an association.</param>
        public void Write(out byte[] Array, bool isPart10)
        {
            // Unlike the other array overloads, this one lets the caller turn off the Part10
            // framing.
            WriteToBuffer(out Array, isPart10, DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian, null, null, null);
        }

        /// <summary>
        ///     Encode DicomDataSet to an array using the Part10 file format
        /// </summary>
        /// <param name="Array">Returns the encoded data as an array</param>
        /// <param name="TransferSyntax">Transfer syntax to write the file using</param>
        public void Write(out byte[] Array, string TransferSyntax)
        {
            WriteToBuffer(out Array, true, TransferSyntax, null, null, null);
        }

        /// <summary>
        ///     Writes a DicomDataSet as an Array using the Part10 file format and Explicit VR Little Endian
        /// </summary>
        /// <param name="Array">Output array</param>
        public void Write(out byte[] Array)
        {
            WriteToBuffer(out Array, true, DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian, null, null, null);
        }

        #region Private methods

        /// <summary>
        /// Returns the number of bytes consumed. Status Lowest reads into this dataset; any other
        /// Status goes through the compressed-copy path or the compress side of the deflate
        /// wrapper.
        /// </summary>
        internal uint ReadAttributes(DicomDataCodec Stream, Priority2 Status)
        {
            uint bytes = 0;
            DicomAttribute attr;

            Stream.IsDirty = true;
            // An undefined-length source is wrapped in a deflate stream, and attributes are read
            // from the inflated or deflated view instead of the raw codec.
            if (Stream.IsUndefinedLength)
            {
                var source = new AttributeStream(Stream, Status);
                DeflateStream dstream;
                if (Status != Priority2.Lowest)
                    dstream = new DeflateStream(source, CompressionMode.Compress);
                else
                    dstream = new DeflateStream(source, CompressionMode.Decompress);

                // The inner source is given the non-deflated syntax so that the recursive call
                // does not wrap it in deflate again.
                var dest = new StreamBackedSource(dstream, false, Status, false, CompressedFrameStream);
                dest.SetTransferSyntax(DicomUtilities.GetNonDeflatedSyntax(Stream.TransferSyntax));
                var result = ReadAttributes(dest, Status);
                // With Low, the deflate stream is flushed and closed before the outer element is
                // written, so that all compressed bytes reach the underlying codec first.
                if (Status == Priority2.Low)
                {
                    dest.WriteElement(ReadOptions.Default, Status, false);
                    dstream.Flush();
                    dstream.Close();
                    Stream.WriteElement(ReadOptions.Default, Status, false);
                }
                return result;
            }

            // A Lowest read replaces the current contents: the transfer syntax is taken from the
            // stream and existing attributes are cleared.
            if (Status == Priority2.Lowest)
            {
                SetTransferSyntax(Stream.TransferSyntax);
                attributes.Clear();
            }

            if (Status != Priority2.Lowest)
            {
                // The tracker must be attached to the pixels before the compressed copy is made
                // from it.
                Stream.Tracker.Attach(Pixels, Stream, this);
                var frag = CreateCompressedCopy(Stream.Tracker);
                foreach (var item in frag)
                    bytes += item.ReadElement(Stream, Status, frag);
                return bytes;
            }

            try
            {
                // IsDirty is cleared after each element, so only a failure before the first
                // element sees the stream as dirty.
                while (Stream.HasPendingData())
                {
                    attr = new DicomAttribute(this);
                    bytes += attr.ReadElement(Stream, Status, this);
                    Stream.IsDirty = false;

                    // Skips zero elements, element 1 in groups 0 and 8, encoded element 65532, and
                    // anything read after the stream has closed. These are still counted in the
                    // byte total.
                    if (attr.Element2 != 0
                        && !((attr.Group2 == 0 || attr.Group2 == 8) && attr.Element2 == 1)
                        && !(attr.Element2 == 65532 && attr.IsEncoded)
                        && Stream.IsOpen)
                    {
                        Add(attr);
                    }

                    // Zero means no stop tag. When the configured tag is reached, reading stops
                    // after keeping that attribute.
                    var ignoreAfter = Stream.GetReadBehaviours().IgnoreAfterTag;
                    if (ignoreAfter != 0 && ignoreAfter == attr.GetTagValue())
                        Stream.MarkFinished();
                }
            }
            catch (Exception W)
            {
                // Ignored exceptions end the read quietly and keep the attributes added so far.
                // Any other exception propagates.
                if (ShouldIgnoreException(Stream, W))
                    Stream.MarkFinished();
                else
                    throw;
            }

            return bytes;
        }

        #endregion
    }
}
