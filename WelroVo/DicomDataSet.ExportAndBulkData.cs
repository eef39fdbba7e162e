using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using WelroVo.DicomCodecs;
using WelroVo.DicomUIDs;
using WelroVo.Enums;
using WelroVo.Internal;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Security;

namespace WelroVo
{
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
    {
        /// <summary>Export the first image frame to a bitmap format supported by the ImageFormat enumeration</summary>
        public void Export(string Filename, System.Drawing.Imaging.ImageFormat Format, int Quality)
        {
            var parameters = new EncoderParameters();
            parameters.Param[0] = new EncoderParameter(Encoder.Quality, Quality);

            using (DicomImage image = new DicomImage(this))
            {
                image.Bitmap().Save(Filename, FindEncoder(Format), parameters);
            }
        }

        /// <summary>Export the first image frame to a bitmap format supported by the ImageFormat enumeration.</summary>
        public void Export(Stream Stream, System.Drawing.Imaging.ImageFormat Format, int Quality)
        {
            var parameters = new EncoderParameters();
            parameters.Param[0] = new EncoderParameter(Encoder.Quality, Quality);

            using (DicomImage image = new DicomImage(this))
            {
                image.Bitmap().Save(Stream, FindEncoder(Format), parameters);
            }
        }

        /// <summary>
        /// Saves the contents of this DicomDataSet to a file in the given format.
        /// </summary>
        /// <param name="FileName">the file to write; if no format is given, its extension selects the format
        ///</param>
        public void Export(string FileName, string Format = null, object Quality = null)
        {
            // With no format given, the extension including its dot, such as ".png", selects the
            // format.
            if (string.IsNullOrEmpty(Format))
                Format = Path.GetExtension(FileName);

            using (FileStream file = new FileStream(FileName, FileMode.Create))
            {
                using (DicomImage image = new DicomImage(this))
                {
                    image.Export(file, Format, Quality);
                    return;
                }
            }
        }

        private static ImageCodecInfo FindEncoder(ImageFormat Format)
        {
            ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();

            for (int j = 0; j < encoders.Length; ++j)
                if (encoders[j].FormatID.Equals(Format.Guid))
                    return encoders[j];

            // When no installed encoder matches, null is returned and passed to Bitmap.Save.
            return null;
        }

        private void AddLossyCompressionInfo(string Method, long CompressedSize)
        {
            // Nothing is recorded when the method is empty or the compressed size is zero, which
            // also avoids dividing by zero in the ratio.
            if (!string.IsNullOrEmpty(Method) && CompressedSize != 0)
            {
                Add(Keyword.LossyImageCompressionMethod, Method);
                Add(Keyword.LossyImageCompression, "01");
                // The ratio is expanded over compressed size, so a 1,000,000 byte frame compressed
                // to 100,000 bytes records 10.
                Add(Keyword.LossyImageCompressionRatio, ExpandedFrameLength / (float)CompressedSize);
            }
        }

        internal HttpContent FetchBulkData(Uri URI, string Type)
        {
            HttpContent content = null;
            MultipartMemoryStreamProvider multiPart = null;

            // A null type yields null, which ResolveBulkData treats as no data obtained.
            if (Type == null)
                return null;

            // A handler is built only for https addresses; it restricts the connection to TLS 1.2
            // and accepts only certificates with no policy errors. Plain http uses a default
            // client.
            using (HttpClientHandler clientHandler = URI.AbsoluteUri.StartsWith("https") ?
                    new HttpClientHandler()
                    {
                        SslProtocols = System.Security.Authentication.SslProtocols.Tls12,
                        ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) => errors == SslPolicyErrors.None
                    }
                : null)
            using (HttpClient client = (clientHandler != null) ? new HttpClient(handler: clientHandler) : new HttpClient())
            {
                MediaTypeWithQualityHeaderValue acceptType = new MediaTypeWithQualityHeaderValue("multipart/related");
                // The media type parameters are quoted, so the Accept header reads
                // multipart/related; type="..."; transfer-syntax="...".
                acceptType.Parameters.Add(new NameValueHeaderValue("type", "\"" + Type + "\""));
                acceptType.Parameters.Add(new NameValueHeaderValue("transfer-syntax", "\"" + OriginalTS + "\""));

                client.DefaultRequestHeaders.Accept.Add(acceptType);

                DicomGlobal.Log(string.Format("Get {0} Bulk Data from Uri: {1}", Type, URI));

                // The request blocks until the response arrives; an error status gives null, which
                // ResolveBulkData treats as no data obtained.
                HttpResponseMessage response = client.GetAsync(URI).Result;

                if (!response.IsSuccessStatusCode)
                    return null;

                content = response.Content;

                if (content.IsMimeMultipartContent())
                {
                    multiPart = null;
                    // The multipart read runs on a dedicated long-running task and is waited on,
                    // so the blocking Result does not wait on the caller's own thread.
                    System.Threading.Tasks.Task.Factory.StartNew(
                        () => { return multiPart = content.ReadAsMultipartAsync().Result; },
                        CancellationToken.None,
                        TaskCreationOptions.LongRunning,
                        TaskScheduler.Default
                        ).Wait();

                    // Only the first part of a multipart response is returned; any further parts
                    // are dropped.
                    content = multiPart.Contents.First();
                }

                return content;
            }
        }

        private void ResolveBulkData(DicomAttribute Attribute, System.Func<Uri, string, HttpContent> Get, bool Clear)
        {
            HttpContent content = Get(new Uri(Attribute.BulkDataUri), "application/octet-stream");

            if (content != null)
            {
                byte[] data = content.ReadAsByteArrayAsync().Result;
                // Once the bytes are stored the URI is cleared so the attribute is not fetched
                // again.
                Attribute.SetBytes(data, false);
                Attribute.BulkDataUri = null;
            }
            else
            {
                string message = string.Format("No BulkData obtained from {0} for attribute ({1},{2})"
                    , Attribute.BulkDataUri, Attribute._Group.ToString("X4"), Attribute._Element.ToString("X4"));

                Logger.LogMessage(null, LogLevel.L_WARN, message);

                // A missing result is only a warning unless Clear is set, in which case it stops
                // with error 714.
                if (Clear)
                    throw new DicomException(714, Attribute.BulkDataUri, Attribute._Group.ToString("X4")
                        , Attribute._Element.ToString("X4")); //no bulk data
            }
        }

        /// <summary>
        /// Get from the DICOM server all attributes that contain a reference to BulkData
        /// Get the BulkData that was in the attribute(s) BulkDataUri property as a byte array and set the attribute(s) value using this new byte array.
        /// </summary>
        public void GetAllBulkData()
        {
            ForEachAttribute(ResolveDelayedData);
            MergeBulkData(FetchContent, true);
        }

        // Values whose loading was deferred (e.g. MINT binary items) are fetched through their loader.
        private void ResolveDelayedData(SequencePath Path)
        {
            DicomAttribute attribute = Path.TargetAttribute;
            if (attribute.DelayedData == null)
                return;
            byte[] data = attribute.DelayedData(this);
            if (data != null)
            {
                attribute.SetBytes(data, false);
                attribute.DelayedData = null;
                return;
            }
            Logger.LogMessage(null, LogLevel.L_WARN, string.Format("No BulkData obtained from DelayedData for attribute ({0},{1})", attribute._Group.ToString("X4"), attribute._Element.ToString("X4")));
        }

        /// <summary>
        /// Get from the DICOM server all URI BulkData attributes
        /// Get the BulkData that was in the attribute(s) BulkDataUri property as a HTTP content.
        /// </summary>
        public void GetAllURIBulkData()
        {
            MergeBulkData(FetchBulkData, true);
        }

        /// <summary>
        /// Set the Pixeldata attribute to the DICOM image encapsulated data
        /// There is no validation of the correctness of this content
        /// </summary>
        public void SetDicomCodec(UID TS, IDecompressor dec, Stream Stream)
        {
            // The transfer syntax is set before the pixel attribute is built so the attribute is
            // read with the new syntax.
            SetTransferSyntax((string)TS);

            // The decompressor array is sized by the frame count only when first created; only
            // frame 0 is set here.
            if (Decompressors == null)
                Decompressors = new IDecompressor[this.FrameCount];

            Decompressors[0] = dec;

            FrameReader frames = new FrameReader((string)TS);

            frames.AddFragmentStream(Stream);

            DicomAttribute attribute = new DicomAttribute(Keyword.PixelData, this)
            {
                pixels = frames
            };

            this.Add(attribute);
        }

        /// <summary>
        /// Set the Pixeldata attribute to the non-DICOM codec
        /// There is no validation of the supported codec for the source
        /// </summary>
        public void SetNonDicomCodec(IFrameSource source)
        {
            SetTransferSyntax("NON-DICOM");

            ImportedRgbSource stream = new ImportedRgbSource(source);

            DicomAttribute attribute = new DicomAttribute(Keyword.PixelData, this)
            {
                pixels = stream
            };

            this.Add(attribute);
        }

        internal void SetFrameAttributes(int Bits, int SamplesPerPixel, Matrix Transform, Size imageSize, float scale)
        {
            // One sample per pixel is treated as greyscale, any other count as RGB, so callers
            // must pass 1 or 3.
            AddStringAttribute(Keyword.PhotometricInterpretation, (SamplesPerPixel == 1) ? "MONOCHROME2" : "RGB");
            AddUShortAttribute(Keyword.Rows, (ushort)imageSize.Height);
            AddUShortAttribute(Keyword.Columns, (ushort)imageSize.Width);

            Add(Keyword.SamplesPerPixel, SamplesPerPixel);
            // Window centre and width span the full unsigned range of the stored bits; for 8 bits
            // that is centre 128 and width 255.
            Add(Keyword.WindowCenter, 1 << (Bits - 1));
            Add(Keyword.WindowWidth, (1 << Bits) - 1);
            AddUShortAttribute(Keyword.BitsStored, (ushort)Bits);
            AddUShortAttribute(Keyword.HighBit, (ushort)(Bits - 1));
            AddUShortAttribute(Keyword.PixelRepresentation, 0);
            SetPlanarConfiguration(0);

            // An unscaled image has square pixels and needs no PixelAspectRatio attribute.
            if (scale == 1)
                return;

            // Only the horizontal scale differs from 1 here, so the transformed size's width over
            // height gives the pixel aspect ratio after rotation or flipping.
            SizeF size = MatrixExtensions.AbsoluteTransformSize(Transform, new SizeF(scale, 1));

            float aspectratio = size.Width / size.Height;

            // The ratio is written as an integer pair over 2520, rounded to nearest; a scale
            // giving aspect 0.75 yields "1890\2520". Ratios within 1% of square are left
            // unwritten.
            if (aspectratio < 0.99)
                AddStringAttribute(Keyword.PixelAspectRatio, string.Format("{0}\\{1}", (int)(2520f * aspectratio + 0.5f), 2520));
            else
                if (aspectratio > 1.01)
                      AddStringAttribute(Keyword.PixelAspectRatio, string.Format("{0}\\{1}", (int)(2520f * aspectratio + 0.5f), 2520));
        }

        /// <summary>
        /// Gets the actual byte array from the pixel data stream for the frame and the entire dataset.
        /// The DicomDataSet will retain a pointer to the codec if cache is set to true, don't on low-memory systems
        /// </summary>
        /// <param name="Frame"></param>
        /// <param name="cache"></param>
        /// <returns></returns>
        public byte[] GetRawFrame(int Frame, bool cache)
        {
            return Pixels.DecodeMixedWidth(Frame, this, null, cache).Pixels as byte[];
        }

        /// <summary>
        /// Returns the pixel values of the given frame, optionally with the modality transform applied
        /// </summary>
        public Array PixelValuesByFrameGeneric(int frame, bool modalityTransform)
        {
            using (DicomImage image = new DicomImage(this))
                return image.ConvertPixelArray(image.RawPixelValuesByFrame(frame), frame, modalityTransform);
        }

        /// <summary>Removes all attributes from the data set that match the specified predicate</summary>
        public void Remove(Predicate<DicomAttribute> selector)
        {
            // Tags are gathered first and removed afterwards, because removing while indexing
            // would shift later attributes and skip some.
            var selectedAttributes = new List<uint>();

            for (int index = 0; index < Count; index++)
            {
                var attribute = this[index];

                if (!selector(attribute))
                    continue;

                selectedAttributes.Add(DicomAttribute.MakeTag((ushort)attribute.Group, (ushort)attribute.Element));
            }

            foreach (uint key in selectedAttributes)
                attributes.Remove(key);
        }

        internal long ReadDataSet(Stream stream)
        {
            LicenseEnforcer.EnsureReadLicensed();

            // Existing attributes are cleared so the read replaces rather than merges with current
            // content.
            if (attributes != null)
                attributes.Clear();

            StreamSourceEntry reader = new StreamSourceEntry(stream, false, ScanMode.Default, stream.CanSeek, null, 0L)
            {
                ReadOptionsCache = new ReadBehaviours
                {
                    IgnorePrivateSequences = true,
                    DelayedSequenceLoad = true,
                    DontReadPixels = true
                }
            };

            // The reader leaves the stream open; it is disposed below only when the read options
            // ask for files to be closed.
            reader.SetLeaveOpen(true);
            reader.ReadFrom(this, ScanMode.Default);

            if (reader.GetReadBehaviours().CloseFilesAfterReading)
                stream?.Dispose();

            // The returned offset is where the reader met the pixel data: the start of a native
            // value, or the first item after the header of an encapsulated one.
            return reader.offset;
        }
    }
}
