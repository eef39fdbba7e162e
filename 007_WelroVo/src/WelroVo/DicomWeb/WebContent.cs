/*
 * Builds DICOMweb HTTP response content as an ordered list of parts. Each part pairs a content
 * type with a writer delegate that produces its bytes later, plus an optional location and a
 * bulk-data flag. AddDataSetParts renders each data set as an image, video or encapsulated
 * document. The static Create negotiates single-part and multipart types, optionally assigns bulk
 * data URIs, then adds metadata and bulk data parts; the public constructor does similar work from
 * one type already chosen. AddFrame and AddAttributePart append frame and attribute parts to the
 * same list, and unsupported types end in 406 Not Acceptable, except in the public constructor,
 * which throws a plain Exception.
 */
using WelroVo.Enums;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Http;

namespace WelroVo.DicomWeb
{
    /// <summary>
    /// multiPart, ContentType and WriteData are set only by the public constructor, so an instance
    /// from Create or the internal constructor reports MultiPart false and leaves both properties
    /// null.
    /// </summary>
    public class WebContent
    {
        /// <summary>
        /// True only when the public constructor received a multipart/related content type.
        /// </summary>
        private readonly bool multiPart;
        public bool MultiPart => multiPart;
        /// <summary>
        /// Parts returns this same list, so parts added through it or through AddSingle share one
        /// insertion order.
        /// </summary>
        private readonly List<ContentPart> content = new List<ContentPart>();
        internal List<ContentPart> Parts => content;
        /// <summary>
        /// For single-part content the public constructor ends by pointing this at the first part's
        /// writer; for multipart it keeps whatever the last loop pass assigned.
        /// </summary>
        public Action<Stream> WriteData { get; private set; }
        public ContentType ContentType { get; private set; }
        public Dictionary<string, string> ContentParameters { get; }
        public Uri ContentLocation { get; set; }
        public bool IsBulkData { get; set; }

        /// <summary>
        /// One part per data set, typed by selectContent; rendering happens inside the writer
        /// delegates, so image or video conversion runs only when the content is written, and runs
        /// again on each write.
        /// </summary>
        internal void AddDataSetParts(IEnumerable<DicomDataSet> dataSets, Func<DicomDataSet, ContentType> selectContent)
        {
            foreach (var ds in dataSets)
            {
                var cont = selectContent(ds);
                switch (cont.Type)
                {
                    case "image/gif":
                        // GIF goes through Export with a format string, while PNG and JPEG save
                        // the rendered bitmap.
                        AddSingle(cont, new Action<Stream>(delegate (Stream s)
                        {
                            var image = new DicomImage(ds);
                            var stream = new MemoryStream();
                            image.Export(stream, "v-gif", null);
                            stream.WriteTo(s);
                        }));
                        break;

                    case "image/png":
                    case "image/jpeg":
                        AddSingle(cont, new Action<Stream>(delegate (Stream s)
                        {
                            // cont is captured, so this test runs at write time against the same
                            // ContentType chosen for this data set.
                            var format = cont.Type == "image/jpeg" ? ImageFormat.Jpeg : ImageFormat.Png;
                            var image = new DicomImage(ds);
                            var stream = new MemoryStream();
                            image.Bitmap().Save(stream, format);
                            stream.WriteTo(s);
                        }));
                        break;

                    case "video/mpeg":
                    case "video/mp4":
                        AddSingle(cont, new Action<Stream>(delegate (Stream s)
                        {
                            string format = cont.Type == "video/mpeg" ? "MPG" : "MP4";
                            var image = new DicomImage(ds);
                            var stream = new MemoryStream();
                            image.Export(stream, format, null);
                            stream.WriteTo(s);
                        }));
                        break;

                    case "application/pdf":
                    case "text/xml":
                        {
                            // The attribute is looked up now, so a data set without a value fails
                            // with 406 while parts are built rather than while writing; the bytes
                            // are read at write time.
                            var document = ds[Keyword.EncapsulatedDocument];
                            if (!document.ExistsWithValue)
                            {
                                throw new HttpResponseException(HttpStatusCode.NotAcceptable);
                            }
                            AddSingle(cont, new Action<Stream>(delegate (Stream s)
                            {
                                var data = document.Value as byte[];
                                s.Write(data, 0, data.Length);
                            }));
                        }
                        break;

                    // Any other type aborts the whole response, even if earlier data sets already
                    // produced parts.
                    default:
                        throw new HttpResponseException(HttpStatusCode.NotAcceptable);
                }
            }
        }

        /// <summary>
        /// SelectMember gives the acceptable single-part types for a data set, ReadContentType
        /// picks one type from a list, and GetBulkDataUri maps an attribute path to a URI or null;
        /// ReadMember is asked with false only to decide whether bulk parts are wanted, and with
        /// true for the multipart type and for each bulk part's type.
        /// </summary>
        internal static WebContent Create(
            IEnumerable<DicomDataSet> DataSets,
            Func<DicomDataSet, ContentTypeList> SelectMember,
            Func<bool, string, ContentTypeList> ReadMember,
            Func<ContentTypeList, ContentType> ReadContentType,
            Func<SequencePath, string> GetBulkDataUri)
        {
            WebContent wc = new WebContent();

            // With none of these delegates supplied, both negotiated types come out null and the
            // call ends in 406.
            if (SelectMember == null)
            {
                SelectMember = delegate (DicomDataSet ds) { return new ContentTypeList(); };
            }
            if (ReadMember == null)
            {
                ReadMember = delegate (bool multi, string transferSyntax) { return new ContentTypeList(); };
            }
            if (ReadContentType == null)
            {
                ReadContentType = delegate (ContentTypeList list) { return list.FirstOrDefault(); };
            }

            bool includeBulkData = ReadMember(false, null).Count > 0;
            // Only the first data set decides the single-part type; with no data sets SelectMember
            // receives null, which the default delegate ignores.
            ContentType singleType = ReadContentType(SelectMember(DataSets.FirstOrDefault()));
            ContentType multiType = ReadContentType(ReadMember(true, null));

            if (singleType == null && multiType == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotAcceptable);
            }

            // URIs are assigned only when a resolver is supplied, and then when no single-part type
            // was negotiated or the body is not native DICOM. Native DICOM without a single type is still
            // given URIs because the bulk data must then travel as separate parts.
            bool assignUris = GetBulkDataUri != null && (singleType == null || singleType.Type != ContentTypes.NativeDicom.MainType);

            Dictionary<string, DicomAttribute> bulkData = new Dictionary<string, DicomAttribute>();
            DicomDataSetCollection output = new DicomDataSetCollection();

            // Without URIs the input data sets are written as they are and bulkData stays empty,
            // so no bulk data parts can follow.
            if (!assignUris)
            {
                output.Add(DataSets);
            }
            else
            {
                foreach (var ds in DataSets)
                {
                    DicomDataSet target = new DicomDataSet();
                    string transferSyntax;
                    // With a multipart type the data set is re-encoded through a memory stream
                    // into a new instance, so the URIs set below land on the copy; the single
                    // type's transfer syntax is used when present, otherwise the multipart type's.
                    if (multiType != null)
                    {
                        transferSyntax = (singleType != null ? singleType.TransferSyntax : null) ?? multiType.TransferSyntax;
                        using (var data = new MemoryStream())
                        {
                            ds.Write(data, transferSyntax);
                            data.Position = 0;
                            target.Read(data, (ReadBehaviours)null);
                        }
                    }
                    else
                    {
                        // Without a multipart type the caller's own data set is used, so its
                        // attributes receive the BulkDataUri values.
                        target = ds;
                        transferSyntax = ds.OriginalTS;
                    }

                    output.Add(target);
                    target.ForEachAttribute(new Action<SequencePath>(delegate (SequencePath path)
                    {
                        string uri = GetBulkDataUri(path);
                        // A null URI leaves the attribute inline and out of bulkData.
                        if (uri == null)
                        {
                            return;
                        }
                        path.TargetAttribute.BulkDataUri = uri;
                        // Multi-frame pixel data in a non-standard, non-MPEG syntax gets one entry
                        // per frame, all pointing at the same attribute; a base URI u with
                        // FrameCount 3 gives keys u/frames/1, u/frames/2 and u/frames/3.
                        if (path.TargetAttribute.KeywordCode == Keyword.PixelData
                            && DicomUtilities.IsNonStandardSyntax(transferSyntax)
                            && !DicomUtilities.IsMpegSyntax(transferSyntax)
                            && target.FrameCount > 1)
                        {
                            for (int frame = 1; frame <= target.FrameCount; frame++)
                            {
                                bulkData[uri + "/frames/" + frame.ToString()] = path.TargetAttribute;
                            }
                        }
                        else
                        {
                            // The indexer overwrites, so a URI returned twice keeps only the last
                            // attribute.
                            bulkData[uri] = path.TargetAttribute;
                        }
                    }));
                }
            }

            // A single-part type outside these three cases adds no metadata part and raises no
            // error.
            if (singleType != null)
            {
                switch (singleType.Type)
                {
                    case "application/dicom+json":
                        // All output data sets go into one JSON part.
                        wc.AddSingle(singleType, new Action<Stream>(delegate (Stream s) { output.WriteJson(s); }));
                        break;

                    case "application/dicom+xml":
                        foreach (var d in output)
                        {
                            // Each data set gets its own XML part, typed by asking SelectMember
                            // again for that data set rather than reusing singleType.
                            wc.AddSingle(ReadContentType(SelectMember(d)), new Action<Stream>(delegate (Stream s) { d.WriteXml(s); }));
                        }
                        break;

                    case "application/dicom":
                        // Native DICOM parts carry their bulk data inline, so separate bulk parts
                        // are turned off even when ReadMember(false, null) asked for them.
                        includeBulkData = false;
                        foreach (var d in output)
                        {
                            ContentType partType = ReadContentType(SelectMember(d));
                            // partType is captured per data set, so each part is written in its
                            // own negotiated transfer syntax.
                            wc.AddSingle(partType, new Action<Stream>(delegate (Stream s) { d.Write(s, partType.TransferSyntax); }));
                        }
                        break;
                }
            }

            if (includeBulkData)
            {
                foreach (var x in bulkData)
                {
                    // The bulk part type is negotiated per entry against the multipart transfer
                    // syntax; a null type makes AddAttributePart skip the entry, and binary false
                    // lets frame keys select a single frame.
                    wc.AddAttributePart(x.Value, x.Key, ReadContentType(ReadMember(true, multiType != null ? multiType.TransferSyntax : null)), false);
                }
            }
            return wc;
        }

        /// <summary>
        /// Adds a part for one already encoded frame, located at the URI the data set builds from
        /// its frame count and the frame number.
        /// </summary>
        internal void AddFrame(DicomDataSet ds, int frame, Stream stream, string mediaType)
        {
            var ct = ContentType.Parse(mediaType);
            AddSingle(ct, new Action<Stream>(delegate (Stream s)
            {
                // Rewinding before each copy lets the part be written more than once; the caller's
                // stream has to stay open until then.
                stream.Position = 0;
                stream.CopyTo(s);
            }), ds.GetFrameUri(ds.FrameCount, frame));
        }

        /// <summary>
        /// Adds a bulk data part for one attribute at the given location, which new Uri requires to
        /// be an absolute URI string.
        /// </summary>
        internal void AddAttributePart(DicomAttribute attribute, string location, ContentType content, bool binary)
        {
            // No part is added when no type was negotiated, or for pixel data with no pixels
            // loaded.
            if (content == null)
            {
                return;
            }
            if (attribute.KeywordCode == Keyword.PixelData && attribute.pixels == null)
            {
                return;
            }

            // Pixel data in a non-standard syntax is served from a copy of the whole data set
            // re-encoded into that syntax now, when the part is added, so later writes only open
            // the frame stream.
            if (attribute.KeywordCode == Keyword.PixelData && DicomUtilities.IsNonStandardSyntax(content.TransferSyntax))
            {
                DicomDataSet converted = new DicomDataSet();
                using (var stream = new MemoryStream())
                {
                    attribute.DataSet.Write(stream, content.TransferSyntax);
                    stream.Position = 0;
                    converted.Read(stream, (ReadBehaviours)null);
                }

                var pixels = converted.Pixels as FragmentedPixelData;
                int frame = 1;
                // With binary false a location containing /frames/N selects frame N; the offset 8
                // is the length of "/frames/", so ".../frames/12" parses to 12. Otherwise frame 1
                // is used.
                if (location.Contains("/frames/") && !binary)
                {
                    var colonIndex = location.IndexOf("/frames/");
                    frame = int.Parse(location.Substring(colonIndex + 8));
                }

                AddSingle(content, new Action<Stream>(delegate (Stream s)
                {
                    Stream frameStream = pixels.OpenFrameStream(frame, converted);
                    frameStream.Position = 0;
                    frameStream.CopyTo(s);
                }), new Uri(location), true);
                return;
            }

            // Other attributes write their raw bytes, read at write time rather than captured now.
            AddSingle(content, new Action<Stream>(delegate (Stream s)
            {
                byte[] data = attribute.ByteArrayData;
                s.Write(data, 0, data.Length);
            }), new Uri(location), true);
        }

        /// <summary>
        /// Parts added here keep call order.
        /// </summary>
        private void AddSingle(ContentType content, Action<Stream> writeData, Uri location = null, bool isBulkData = false)
        {
            Parts.Add(new ContentPart(content, writeData, location, isBulkData));
        }

        /// <summary>
        /// Used by Create and chained by the public constructor, so ContentParameters always
        /// exists.
        /// </summary>
        internal WebContent()
        {
            ContentParameters = new Dictionary<string, string>();
        }

        /// <summary>
        /// Builds content from one chosen type; for multipart/related the part type comes from
        /// Content.SubType, otherwise from Content.MainType, and Content itself becomes
        /// ContentType.
        /// </summary>
        public WebContent(DicomDataSetCollection DataSets, ContentType Content, string TransferSyntax, bool MakeBulkData, Func<SequencePath, Uri> GetBulkDataUri)
                    : this()
        {
            Dictionary<Uri, DicomAttribute> bulkData = new Dictionary<Uri, DicomAttribute>();
            ContentType = Content;

            // URIs are resolved only for non-DICOM types with a resolver; resolveUri records each
            // non-null location with its attribute so MakeBulkData can emit them below.
            if (Content.MainType != "application/dicom" && Content.SubType != "application/dicom" && GetBulkDataUri != null)
            {
                Func<SequencePath, Uri> resolveUri = delegate (SequencePath x)
                {
                    Uri loc = GetBulkDataUri(x);
                    if (loc != null)
                    {
                        bulkData[loc] = x.TargetAttribute;
                    }
                    return loc;
                };
                foreach (var ds in DataSets)
                {
                    BulkDataUriLinker.SetBulkDataUris(ds, resolveUri);
                }
            }

            multiPart = ContentType.MainType == "multipart/related";
            string type = MultiPart ? Content.SubType : Content.MainType;
            if (MultiPart)
            {
                ContentType.MainType = "multipart/related";
                // The subtype is also exposed as the type parameter of the multipart media type.
                ContentParameters.Add("type", Content.SubType);
            }

            switch (type)
            {
                case "application/dicom":
                    // One native DICOM part per data set, each written in the requested
                    // TransferSyntax; WriteData is overwritten on every pass.
                    foreach (var ds in DataSets)
                    {
                        WriteData = new Action<Stream>(delegate (Stream s) { ds.Write(s, TransferSyntax); });
                        Parts.Add(new ContentPart(ContentTypes.NativeDicom, WriteData));
                    }
                    break;

                case "image/png":
                case "image/jpeg":
                    foreach (var ds in DataSets)
                    {
                        var format = type == "image/jpeg" ? ImageFormat.Jpeg : ImageFormat.Png;
                        // Images are rendered and encoded here, at construction; the writer only
                        // copies the finished buffer, and MemoryStream.WriteTo writes the whole
                        // buffer regardless of position, so repeated writes give the same bytes.
                        DicomImage image = new DicomImage(ds);
                        var stream = new MemoryStream();
                        image.Bitmap().Save(stream, format);
                        WriteData = new Action<Stream>(delegate (Stream s) { stream.WriteTo(s); });
                        Parts.Add(new ContentPart(type == "image/jpeg" ? ContentTypes.Image_JPEG : ContentTypes.Image_PNG, WriteData));
                    }
                    break;

                case "image/gif":
                    foreach (var ds in DataSets)
                    {
                        DicomImage image = new DicomImage(ds);
                        var stream = new MemoryStream();
                        image.Export(stream, ImageFormat.Gif, 100);
                        WriteData = new Action<Stream>(delegate (Stream s) { stream.WriteTo(s); });
                        Parts.Add(new ContentPart(ContentTypes.Image_GIF, WriteData));
                    }
                    break;

                case "application/dicom+xml":
                    foreach (var ds in DataSets)
                    {
                        WriteData = new Action<Stream>(delegate (Stream s) { ds.WriteXml(s); });
                        Parts.Add(new ContentPart(ContentTypes.DicomXML, WriteData));
                    }
                    break;

                case "application/json":
                    {
                        ContentPart part;
                        if (MultiPart)
                        {
                            part = new ContentPart(new ContentType(ContentTypes.JsonSinglePart.MainType, null, ContentTypes.JsonSinglePart.TransferSyntax), new Action<Stream>(DataSets.WriteJson));
                            Parts.Add(part);
                        }
                        else
                        {
                            // A single-part JSON body holds one part with all data sets.
                            part = new ContentPart(new ContentType(ContentTypes.JsonSinglePart.MainType, null, ContentTypes.JsonSinglePart.TransferSyntax), new Action<Stream>(DataSets.WriteJson));
                            Parts.Add(part);
                        }
                        // The part holds this same ContentType object, so setting SubType after
                        // the part is added is still visible through Parts.
                        part.ContentType2.SubType = type;
                    }
                    break;

                // No metadata part is added, so any parts come only from MakeBulkData.
                case "application/octet-stream":
                    break;

                default:
                    throw new Exception("Unknown type");
            }

            // Each recorded attribute becomes an octet-stream bulk part at its URI, with bytes
            // read at write time; when DICOM was requested or no resolver was given, nothing was
            // recorded and this adds nothing.
            if (MakeBulkData)
            {
                foreach (var b in bulkData)
                {
                    var bulkPart = new ContentPart(ContentTypes.OctetStream, new Action<Stream>(delegate (Stream s)
                    {
                        byte[] data = b.Value.ByteArrayData;
                        s.Write(data, 0, data.Length);
                    }));
                    bulkPart.ContentLocation2 = b.Key;
                    bulkPart.IsBulkData2 = true;
                    Parts.Add(bulkPart);
                }
            }

            // With application/octet-stream and MakeBulkData the first part is a bulk part, so
            // that becomes the body; with no parts at all WriteData stays null.
            if (!MultiPart && Parts.Count > 0)
            {
                WriteData = Parts[0].WriteData2;
            }
        }

        /// <summary>
        /// One part of the body: its type, a deferred writer, an optional location and whether it
        /// is bulk data.
        /// </summary>
        internal class ContentPart
        {
            public ContentPart(ContentType contentType, Action<Stream> writeData, Uri contentLocation = null, bool isBulkData = false)
            {
                ContentType2 = contentType;
                WriteData2 = writeData;
                ContentLocation2 = contentLocation;
                IsBulkData2 = isBulkData;
            }

            public Action<Stream> WriteData2 { get; private set; }
            public ContentType ContentType2 { get; private set; }
            public Uri ContentLocation2 { get; set; }
            public bool IsBulkData2 { get; set; }
        }
    }
}
