/*
 * Builds a response body from a collection of DICOM data sets in a requested media type, either as
 * one payload or as a multipart/related container whose Parts each carry their own writer and
 * type. The public constructor first optionally replaces bulk attributes with URIs through the
 * caller's callback and records each URI with its attribute. It then creates one child per data
 * set, or one JSON part for the whole collection, and can append one octet-stream part per
 * recorded URI. DICOM, XML, JSON and bulk bytes are produced only when WriteData runs, but JPEG,
 * PNG and GIF images are encoded during construction.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;
using System.Drawing.Imaging;
using System.Web;
using WelroVo.DicomWeb.Internal;
using WelroVo;
using System.Web.Http;

namespace WelroVo.DicomWeb
{
    public class WebContent
    {
        /// <summary>
        /// WebContent constructor 
        /// </summary>
        public WebContent(DicomDataSetCollection DataSets, string ContentMainType, string ContentSubType, string TransferSyntax, bool MakeBulkData, Func<SequencePath, Uri> GetBulkDataUri)
            : this()
        {
            this.ContentType = ContentMainType;

            // Maps each URI handed out by the callback to the attribute it replaced. A URI
            // returned twice keeps only the last attribute, and the map stays empty when no
            // rewrite runs.
            Dictionary<Uri, DicomAttribute> BulkDataElements = new Dictionary<Uri, DicomAttribute>();

            // Rewriting is skipped when either type is application/dicom or no callback is given,
            // which leaves the data sets untouched.
            if (ContentMainType != "application/dicom" && ContentSubType != "application/dicom" && GetBulkDataUri != null)
            {
                foreach (DicomDataSet dataSet in DataSets)
                {
                    BulkDataUriRewriter.RewriteBulkDataUris(dataSet, (path) =>
                    {
                        Uri uri = GetBulkDataUri(path);
                        // A null URI leaves the attribute unrecorded, so no bulk part is made for
                        // it.
                        if (uri != null)
                        {
                            BulkDataElements[uri] = path.TargetAttribute;
                        }

                        return uri;
                    });
                }
            }

            // Only the exact string multipart/related selects multipart mode. The subtype then
            // picks the part format and is also stored as the type parameter.
            MultiPart = this.ContentType == "multipart/related";
            if (MultiPart)
            {
                this.ContentParameters.Add("type", ContentSubType);
            }

            string contentType;
            if (MultiPart)
            {
                contentType = ContentSubType;
            }
            else
            {
                contentType = ContentMainType;
            }
            // For example, multipart/related with subtype application/dicom+xml and two data sets
            // gives two XML parts. Plain application/dicom with the same input also gives two
            // parts, but only the first becomes WriteData below.
            switch (contentType)
            {
                case "application/dicom":
                    foreach (DicomDataSet dataSet in DataSets)
                    {
                        // The foreach variable is fresh on each iteration, so each lambda writes
                        // its own data set in the given transfer syntax.
                        WebContent content = new WebContent { WriteData = (stream) => dataSet.Write(stream, TransferSyntax), ContentType = contentType };
                        Parts.Add(content);
                    }
                    break;

                case "application/dicom+xml":
                    foreach (DicomDataSet dataSet in DataSets)
                    {
                        WebContent content = new WebContent { WriteData = (stream) => dataSet.WriteXml(stream), ContentType = contentType };
                        Parts.Add(content);
                    }
                    break;

                case "application/json":
                    // JSON writes the whole collection through one writer, so it yields one part
                    // in multipart mode and no part otherwise.
                    if (MultiPart)
                    {
                        WebContent part = new WebContent();
                        Parts.Add(part);
                        part.WriteData = (stream) => DataSets.WriteJson(stream);
                        part.ContentType = contentType;
                    }
                    else
                    {
                        WriteData = (stream) => DataSets.WriteJson(stream);
                    }
                    break;

                case "image/jpeg":
                case "image/png":
                    foreach (DicomDataSet dataSet in DataSets)
                    {
                        ImageFormat format = contentType == "image/jpeg" ? ImageFormat.Jpeg : ImageFormat.Png;
                        DicomImage image = new DicomImage(dataSet);
                        // The image is encoded into memory now. WriteTo later copies the whole
                        // buffer whatever the stream position, so the part can be written more
                        // than once.
                        MemoryStream stream = new MemoryStream();
                        image.Bitmap().Save(stream, format);
                        WebContent content = new WebContent { WriteData = (outputStream) => stream.WriteTo(outputStream), ContentType = contentType };
                        Parts.Add(content);
                    }
                    break;

                case "image/gif":
                    foreach (DicomDataSet dataSet in DataSets)
                    {
                        DicomImage image = new DicomImage(dataSet);
                        MemoryStream stream = new MemoryStream();
                        image.Export(stream, ImageFormat.Gif, 100);
                        WebContent content = new WebContent { WriteData = (outputStream) => stream.WriteTo(outputStream), ContentType = contentType };
                        Parts.Add(content);
                    }
                    break;

                case "application/octet-stream":
                    // Octet-stream adds no data set parts, so the result holds only the bulk parts
                    // added below.
                    break;

                default:
                    throw new Exception("Unknown type");
            }

            if (MakeBulkData)
            {
                foreach (KeyValuePair<Uri, DicomAttribute> item in BulkDataElements)
                {
                    WebContent content = new WebContent
                    {
                        WriteData = (stream) =>
                        {
                            // The bytes are read from the attribute when the part is written, not
                            // when it is built.
                            byte[] data = item.Value.ByteArrayData;
                            stream.Write(data, 0, data.Length);
                        },
                        ContentType = "application/octet-stream",
                        ContentLocation = item.Key,
                        IsBulkData = true
                    };
                    Parts.Add(content);
                }
            }

            // In single-part mode the body is the first part's writer. Any later parts stay in
            // Parts but are not written by WriteData.
            if (!MultiPart && Parts.Count > 0)
            {
                WriteData = Parts[0].WriteData;
            }
        }

        /// <summary>
        /// Gives every instance, including parts built with initializers above, an empty part list
        /// and an empty parameter map.
        /// </summary>
        private WebContent()
        {
            MultiPart = false;
            Parts = new List<WebContent>();
            ContentParameters = new Dictionary<string, string>();
        }

        // Whether this item has multiple parts
        public bool MultiPart { get; private set; }

        // A method to write the data into a stream
        public Action<Stream> WriteData { get; private set; }

        // The mime-type
        public string ContentType { get; private set; }

        // Any parameters for the content, ie those typically used with a multipart request
        public Dictionary<string, string> ContentParameters { get; private set; }

        // The location of the content for a multi-part item
        public Uri ContentLocation { get; set; }

        // Content parts
        public List<WebContent> Parts { get; private set; }

        // Whether this portion of the content is bulk data
        public bool IsBulkData { get; set; }
    }
}
