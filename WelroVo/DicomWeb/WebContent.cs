/*
 * Builds DICOMweb response bodies from DICOM data sets as a list of content parts. Each part pairs
 * a media type with a writer that puts native DICOM, JSON, XML, a rendered image or video, an
 * encapsulated document, a frame or a bulk attribute value into a destination stream. The public
 * constructor and the two CreateFrom factories pick the main media type and can replace attribute
 * values with bulk data URIs from a caller callback, recording each URI. They then append the main
 * parts and one bulk part per recorded URI. AddFrame, AddDataSetParts and AddAttribute append
 * further parts to an existing instance. MultiPart, ContentType, ContentParameters and WriteData
 * describe the outer body.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Http;
using WelroVo.Enums;

namespace WelroVo.DicomWeb
{
    /// <summary>
    /// Holds the ordered part list plus envelope metadata; instances start empty and are filled by
    /// the constructor, the factories or the Add methods.
    /// </summary>
    public class WebContent
    {
        /// <summary>
        /// Order matters here: bulk URIs are rewritten into the data sets first, so every
        /// serializer registered afterward sees the rewritten data sets, and the URI map filled
        /// during that rewrite drives the trailing octet-stream parts.
        /// </summary>
        public WebContent(DicomDataSetCollection DataSets, ContentType Content, string TransferSyntax, bool MakeBulkData,
            Func<SequencePath, Uri> GetBulkDataUri)
            : this()
        {
            ContentType = Content;

            // Maps each bulk data URI to the attribute whose bytes it stands for; only ResolveUri
            // fills it, so it stays empty when no rewrite runs, and a URI returned twice keeps the
            // last attribute.
            var BulkData = new Dictionary<Uri, DicomAttribute>();

            if (Content.MainType != "application/dicom" && Content.SubType != "application/dicom" && GetBulkDataUri != null)
            {
                // Wraps the caller's URI builder so each URI it hands out is also recorded; a null
                // return records nothing for that attribute.
                Func<SequencePath, Uri> ResolveUri = sp =>
                {
                    var Location = GetBulkDataUri(sp);
                    if (Location != null) BulkData[Location] = sp.TargetAttribute;
                    return Location;
                };

                foreach (var DicomDS in DataSets)
                {
                    BulkDataUriRewriter.SetBulkDataUris(DicomDS, ResolveUri);
                }
            }

            // Only a main type of exactly "multipart/related" counts as multipart, and then the
            // payload type comes from SubType; otherwise MainType itself is the payload type, e.g.
            // plain "application/dicom+xml" gives SubType "application/dicom+xml".
            multiPart = ContentType.MainType == "multipart/related";
            var SubType = MultiPart ? Content.SubType : Content.MainType;
            if (MultiPart)
            {
                Content.MainType = "multipart/related";
                // The payload type is published as the multipart "type" parameter, e.g.
                // type=application/dicom.
                ContentParameters.Add("type", Content.SubType);
            }

            switch (SubType)
            {
                case "application/dicom":
                    foreach (var DicomDS in DataSets)
                    {
                        // The loop variable is copied so each closure writes its own data set;
                        // each data set becomes one native part in the requested transfer syntax.
                        var DS = DicomDS;
                        Parts.Add(new ContentPart(ContentTypes.NativeDicom, WriteData = s => DS.Write(s, TransferSyntax)));
                    }
                    break;

                case "image/jpeg":
                case "image/png":
                    {
                        ImageFormat ImageType;

                        switch (SubType)
                        {
                            case "image/jpeg":
                                ImageType = ImageFormat.Jpeg;
                                break;
                            default:
                                ImageType = ImageFormat.Png;
                                break;
                        }

                        // Images are rendered now, one memory buffer per data set, and the writer
                        // only copies that buffer, so rendering errors surface during construction
                        // rather than while the response is written.
                        foreach (var DicomDS in DataSets)
                        {
                            var img = new DicomImage(DicomDS);

                            var ms = new MemoryStream();
                            img.Bitmap().Save(ms, ImageType);
                            Parts.Add(new ContentPart(SubType == "image/jpeg" ? ContentTypes.Image_JPEG : ContentTypes.Image_PNG, WriteData = s => { ms.WriteTo(s); }));
                        }
                    }
                    break;

                case "image/gif":
                    // GIF export also runs now, one buffer per data set.
                    foreach (var DicomDS in DataSets)
                    {
                        var img = new DicomImage(DicomDS);
                        var ms = new MemoryStream();
                        img.Export(ms, ImageFormat.Gif, 100);
                        Parts.Add(new ContentPart(ContentTypes.Image_GIF, WriteData = s => { ms.WriteTo(s); }));
                    }
                    break;

                case "application/json":
                    {
                        ContentPart Part;

                        if (!MultiPart)
                        {
                            // Non-multipart JSON writes the whole collection as one part.
                            Part = new ContentPart(new ContentType(ContentTypes.JsonSinglePart.MainType, null, ContentTypes.JsonSinglePart.TransferSyntax),
                                s => { DataSets.WriteJson(s, ParseOptions.ParseThrow); });
                            Parts.Add(Part);
                        }
                        else
                        {
                            Part = new ContentPart(new ContentType(ContentTypes.JsonSinglePart.MainType, null, ContentTypes.JsonSinglePart.TransferSyntax),
                                s => { DataSets.WriteJson(s, ParseOptions.ParseThrow); });
                            Parts.Add(Part);
                        }
                        // The part's media type is its own copy, so the shared ContentTypes
                        // instance stays unchanged for every later user.
                        Part.MediaType.SubType = SubType;
                    }
                    break;

                case "application/dicom+xml":
                    foreach (var d in DataSets)
                    {
                        var DS = d;

                        Parts.Add(new ContentPart(ContentTypes.DicomXML,
                            WriteData = s => { DS.WriteXml(s, ParseOptions.ParseThrow); }));
                    }
                    break;

                // Octet-stream adds no main parts, so the body holds only the bulk parts added
                // below, if any.
                case "application/octet-stream":
                    break;

                default:
                    // Any other payload type is rejected before any part could be written.
                    throw new Exception("Unknown type");
            }

            // One octet-stream part per recorded URI, tagged with that URI as its location and
            // flagged as bulk; ByteArrayData is read when the part is written, not here.
            if (MakeBulkData)
            {
                foreach (var b in BulkData)
                {
                    Parts.Add(new ContentPart(ContentTypes.OctetStream,
                        s => { var Bytes = b.Value.ByteArrayData; s.Write(Bytes, 0, Bytes.Length); })
                    {
                        Location = b.Key,
                        BulkData = true
                    }
                        );
                }
            }

            // A non-multipart body has a single writer, so the first part's writer becomes
            // WriteData and any later parts are not reached through it.
            if (!MultiPart && Parts.Count > 0)
            {
                WriteData = Parts[0].Writer;
            }
        }

        private readonly List<ContentPart> parts = new List<ContentPart>();

        internal List<ContentPart> Parts
        {
            get { return parts; }
        }

        /// <summary>
        /// Used by the factories and as the base of the public constructor; MultiPart stays false
        /// and ContentType stays null here.
        /// </summary>
        internal WebContent()
        {
            parts = new List<ContentPart>();
            contentParameters = new Dictionary<string, string>();
        }

        /// <summary>
        /// Picks one main type for all data sets from the types offered for the first data set,
        /// decides whether values become bulk URIs, then adds the main parts followed by one part
        /// per bulk URI. Throws 406 Not Acceptable when neither a main type nor a bulk type is
        /// selected.
        /// </summary>
        internal static WebContent CreateFromDataSets(IEnumerable<DicomDataSet> DataSets,
            Func<DicomDataSet, ContentTypeList> DataSetTypes, Func<bool, string, ContentTypeList> BulkDataTypes,
            Func<ContentTypeList, ContentType> SelectType, Func<SequencePath, string> GetBulkDataUri)
        {
            var Content = new WebContent();

            // Missing callbacks default to offering nothing and picking the first offer, so with
            // all three null both selected types are null and the call fails with 406 below.
            if (DataSetTypes == null) DataSetTypes = ds => new ContentTypeList();
            if (BulkDataTypes == null) BulkDataTypes = (bulk, syntax) => new ContentTypeList();
            if (SelectType == null) SelectType = types => types.FirstOrDefault();

            // Bulk parts are emitted only when bulk types are offered for the (false, null) query;
            // the native DICOM case below can still switch them off.
            var MakeBulkData = BulkDataTypes(false, null).Count > 0;
            var MainType = SelectType(DataSetTypes(DataSets.FirstOrDefault()));
            var BulkType = SelectType(BulkDataTypes(true, null));

            if (MainType == null && BulkType == null)
                throw new HttpResponseException(HttpStatusCode.NotAcceptable);

            // BulkType cannot be null here when MainType is null, because the check above has
            // already thrown in that case.
            var TransferSyntax = MainType?.TransferSyntax ?? BulkType.TransferSyntax;

            // Rewriting means bulk values are replaced with URIs, which needs a URI builder. With
            // no main type every value must go out as bulk, native DICOM never rewrites, and other
            // types rewrite only when a URI builder exists.
            bool Rewrite;
            if (MainType == null)
                Rewrite = GetBulkDataUri != null;
            else if (MainType.Type == ContentTypes.NativeDicom.MainType)
                Rewrite = false;
            else
                Rewrite = GetBulkDataUri != null;

            var BulkAttributes = new Dictionary<string, DicomAttribute>();
            var Output = new DicomDataSetCollection();

            if (Rewrite)
            {
                foreach (var Source in DataSets)
                {
                    var Target = new DicomDataSet();
                    Target.ValidationTypes = Source.ValidationTypes;

                    // With a bulk type, the source is written in the negotiated syntax ("*"
                    // meaning its own original syntax) and read back into a separate data set, so
                    // the URI assignments below change that copy and its values are in that
                    // syntax.
                    if (BulkType != null)
                    {
                        using (var ms = new MemoryStream())
                        {
                            Source.Write(ms, TransferSyntax.Equals("*") ? Source.OriginalTS : TransferSyntax);
                            ms.Position = 0;
                            Target.Read(ms);
                            Target.InstanceUID = Source.InstanceUID;
                        }
                    }
                    else
                    {
                        // Without a bulk type the source itself receives the URIs, and the syntax
                        // used by the frame test becomes the source's original syntax; that
                        // assignment carries over to the following data sets in the loop.
                        Target = Source;
                        TransferSyntax = Source.OriginalTS;
                    }

                    Output.Add(Target);
                    Target.ForEachAttribute(sp =>
                    {
                        // A null location keeps the attribute inline in the main part.
                        var Location = GetBulkDataUri(sp);
                        if (Location == null)
                            return;

                        sp.TargetAttribute.BulkDataUri = Location;

                        // Encapsulated multi-frame pixel data gets one bulk entry per frame, while
                        // MPEG syntaxes and single-frame data keep one entry. Example: Location
                        // "x/pixel" with FrameCount 3 gives keys "x/pixel/frames/1",
                        // "x/pixel/frames/2" and "x/pixel/frames/3", all pointing at the same
                        // attribute.
                        if (sp.TargetAttribute.KeywordCode == Keyword.PixelData
                            && DicomHelpers.IsNonNativeSyntax(TransferSyntax)
                            && !DicomHelpers.IsMpegSyntax(TransferSyntax)
                            && Target.FrameCount > 1)
                        {
                            for (int Frame = 1; Frame <= Target.FrameCount; Frame++)
                            {
                                BulkAttributes[Location + "/frames/" + Frame] = sp.TargetAttribute;
                            }
                        }
                        else
                        {
                            BulkAttributes[Location] = sp.TargetAttribute;
                        }
                    });
                }
            }
            else
            {
                // Without a rewrite the caller's data sets go out unchanged.
                Output.Add(DataSets);
            }

            if (MainType != null)
            {
                switch (MainType.Type)
                {
                    case "application/dicom+json":
                        // JSON is a single part that holds the whole collection.
                        Content.Add(MainType, s => { Output.WriteJson(s, ParseOptions.ParseThrow); });
                        break;

                    case "application/dicom+xml":
                        // XML gives one part per data set, each typed from that data set's own
                        // offers.
                        foreach (var DataSet in Output)
                        {
                            var d = DataSet;
                            Content.Add(SelectType(DataSetTypes(d)), s => { d.WriteXml(s, ParseOptions.ParseThrow); });
                        }
                        break;

                    case "application/dicom":
                        // Native DICOM carries its values inline, so no bulk parts are appended.
                        MakeBulkData = false;
                        foreach (var DataSet in Output)
                        {
                            var d = DataSet;
                            var type = SelectType(DataSetTypes(d));
                            // "*" resolves to this data set's original syntax, fixed when the part
                            // is added.
                            var Syntax = type.TransferSyntax.Equals("*") ? d.OriginalTS : type.TransferSyntax;
                            Content.Add(type, s => d.Write(s, Syntax));
                        }
                        break;
                }
            }

            if (MakeBulkData)
            {
                foreach (var Entry in BulkAttributes)
                {
                    // Passing false lets AddAttribute read the frame number from a "/frames/N"
                    // key.
                    Content.AddAttribute(Entry.Value, Entry.Key,
                        SelectType(BulkDataTypes(true, BulkType?.TransferSyntax)), false);
                }
            }

            return Content;
        }

        /// <summary>
        /// Does the same as CreateFromDataSets for one data set.
        /// </summary>
        internal static WebContent CreateFromDataSet(DicomDataSet DataSet,
            Func<DicomDataSet, ContentTypeList> DataSetTypes, Func<bool, string, ContentTypeList> BulkDataTypes,
            Func<ContentTypeList, ContentType> SelectType, Func<SequencePath, string> GetBulkDataUri)
        {
            // Follows the collection version step for step, but XML yields exactly one part, and
            // when a rewrite copy is made it replaces the data set for all later steps.
            var Content = new WebContent();

            if (DataSetTypes == null) DataSetTypes = ds => new ContentTypeList();
            if (BulkDataTypes == null) BulkDataTypes = (bulk, syntax) => new ContentTypeList();
            if (SelectType == null) SelectType = types => types.FirstOrDefault();

            var MakeBulkData = BulkDataTypes(false, null).Count > 0;
            var MainType = SelectType(DataSetTypes(DataSet));
            var BulkType = SelectType(BulkDataTypes(true, null));

            if (MainType == null && BulkType == null)
                throw new HttpResponseException(HttpStatusCode.NotAcceptable);

            var TransferSyntax = MainType?.TransferSyntax ?? BulkType.TransferSyntax;

            bool Rewrite;
            if (MainType == null)
                Rewrite = GetBulkDataUri != null;
            else if (MainType.Type == ContentTypes.NativeDicom.MainType)
                Rewrite = false;
            else
                Rewrite = GetBulkDataUri != null;

            var BulkAttributes = new Dictionary<string, DicomAttribute>();
            DicomDataSet Output;

            if (Rewrite)
            {
                Output = new DicomDataSet();
                Output.ValidationTypes = DataSet.ValidationTypes;

                if (BulkType != null)
                {
                    using (var ms = new MemoryStream())
                    {
                        DataSet.Write(ms, TransferSyntax.Equals("*") ? DataSet.OriginalTS : TransferSyntax);
                        ms.Position = 0;
                        Output.Read(ms);
                        Output.InstanceUID = DataSet.InstanceUID;
                    }
                }
                else
                {
                    Output = DataSet;
                    // This also changes the syntax used by the frame split test below.
                    TransferSyntax = DataSet.OriginalTS;
                }

                Output.ForEachAttribute(sp =>
                {
                    var Location = GetBulkDataUri(sp);
                    if (Location == null)
                        return;

                    sp.TargetAttribute.BulkDataUri = Location;

                    if (sp.TargetAttribute.KeywordCode == Keyword.PixelData
                        && DicomHelpers.IsNonNativeSyntax(TransferSyntax)
                        && !DicomHelpers.IsMpegSyntax(TransferSyntax)
                        && Output.FrameCount > 1)
                    {
                        for (int Frame = 1; Frame <= Output.FrameCount; Frame++)
                        {
                            BulkAttributes[Location + "/frames/" + Frame] = sp.TargetAttribute;
                        }
                    }
                    else
                    {
                        BulkAttributes[Location] = sp.TargetAttribute;
                    }
                });
            }
            else
            {
                Output = DataSet;
            }

            if (MainType != null)
            {
                switch (MainType.Type)
                {
                    case "application/dicom+json":
                        Content.Add(MainType, s => { Output.WriteJson(s, ParseOptions.ParseThrow); });
                        break;

                    case "application/dicom+xml":
                        Content.Add(SelectType(DataSetTypes(Output)), s => { Output.WriteXml(s, ParseOptions.ParseThrow); });
                        break;

                    case "application/dicom":
                        {
                            MakeBulkData = false;
                            var type = SelectType(DataSetTypes(Output));
                            // As in the collection path, a "*" transfer syntax resolves to the data
                            // set's original syntax.
                            Content.Add(type, s => Output.Write(s, type.TransferSyntax.Equals("*") ? Output.OriginalTS : type.TransferSyntax));
                        }
                        break;
                }
            }

            if (MakeBulkData)
            {
                foreach (var Entry in BulkAttributes)
                {
                    Content.AddAttribute(Entry.Value, Entry.Key,
                        SelectType(BulkDataTypes(true, BulkType?.TransferSyntax)), false);
                }
            }

            return Content;
        }

        /// <summary>
        /// The writer rewinds s and copies it whole each time it runs, so s must be seekable and
        /// still open when the response is written; FrameType is parsed with ParseMulti, and the
        /// location comes from the data set's BuildFrameUri for this frame.
        /// </summary>
        internal void AddFrame(DicomDataSet DS, int Frame, Stream s, string FrameType)
        {
            Add(ContentType.ParseMulti(FrameType), target =>
            {
                s.Position = 0;
                s.CopyTo(target);
            }, DS.BuildFrameUri(DS.FrameCount, Frame));
        }

        /// <summary>
        /// Adds one part per data set, typed by SelectType; rendering happens inside each writer,
        /// so it runs only when the part is written. A type outside the listed cases throws 406 and
        /// leaves parts already added for earlier data sets in place.
        /// </summary>
        internal void AddDataSetParts(IEnumerable<DicomDataSet> DataSets, Func<DicomDataSet, ContentType> SelectType)
        {
            foreach (var DataSet in DataSets)
            {
                var d = DataSet;
                var type = SelectType(d);
                switch (type.Type)
                {
                    case "image/gif":
                        Add(type, s =>
                        {
                            var img = new DicomImage(d);
                            var ms = new MemoryStream();
                            img.Export(ms, "v-gif", null);
                            ms.WriteTo(s);
                        });
                        break;

                    case "application/pdf":
                    case "text/xml":
                        {
                            // PDF and XML documents come from the encapsulated document attribute;
                            // a missing value is rejected now, while its bytes are read only when
                            // the part is written.
                            var Document = d[Keyword.EncapsulatedDocument];
                            if (!Document.ExistsWithValue)
                                throw new HttpResponseException(HttpStatusCode.NotAcceptable);

                            Add(type, s =>
                            {
                                var Bytes = Document.Value as byte[];
                                s.Write(Bytes, 0, Bytes.Length);
                            });
                        }
                        break;

                    case "image/jpeg":
                    case "image/png":
                        Add(type, s =>
                        {
                            ImageFormat ImageType;
                            switch (type.Type)
                            {
                                case "image/jpeg":
                                    ImageType = ImageFormat.Jpeg;
                                    break;
                                default:
                                    ImageType = ImageFormat.Png;
                                    break;
                            }

                            var img = new DicomImage(d);

                            var ms = new MemoryStream();
                            img.Bitmap().Save(ms, ImageType);
                            ms.WriteTo(s);
                        });
                        break;

                    case "video/mpeg":
                    case "video/mp4":
                        Add(type, s =>
                        {
                            string ExportType;

                            // The MPEG or MP4 choice is passed to Export as a format name string.
                            switch (type.Type)
                            {
                                case "video/mpeg":
                                    ExportType = "MPG";
                                    break;
                                default:
                                    ExportType = "MP4";
                                    break;
                            }

                            var img = new DicomImage(d);
                            var ms = new MemoryStream();
                            img.Export(ms, ExportType, null);
                            ms.WriteTo(s);
                        });
                        break;

                    default:
                        throw new HttpResponseException(HttpStatusCode.NotAcceptable);
                }
            }
        }

        internal void AddAttribute(DicomAttribute Attr, string Uri, ContentType type, bool MakeBulkData)
        {
            // An empty or "*" syntax becomes the owning data set's original syntax, and this is
            // written into the passed ContentType object itself.
            if (string.IsNullOrEmpty(type.TransferSyntax) || type.TransferSyntax.Equals("*"))
            {
                type.TransferSyntax = Attr.DataSet.OriginalTS;
            }

            // Pixel data without pixels produces no part.
            if (Attr.KeywordCode == Keyword.PixelData && Attr.pixels == null)
                return;

            // Non-pixel attributes, and pixel data in a native syntax, are written as their raw
            // bytes.
            if (Attr.KeywordCode != Keyword.PixelData || !DicomHelpers.IsNonNativeSyntax(type.TransferSyntax))
            {
                Add(type, s =>
                {
                    var Bytes = Attr.ByteArrayData;
                    s.Write(Bytes, 0, Bytes.Length);
                }, new Uri(Uri), true);
                return;
            }

            // For encapsulated pixel data the owning data set is re-encoded in the requested
            // syntax and read back, so the fragments come out in that syntax.
            var Data = new DicomDataSet();
            using (var m = new MemoryStream())
            {
                Attr.DataSet.Write(m, type.TransferSyntax);
                m.Position = 0;
                Data.Read(m);
            }

            var Pixels = Data.Pixels as FragmentReaderBase;
            var Frame = 1;
            // The frame number is the text after "/frames/" (8 characters), e.g.
            // "x/pixel/frames/3" gives 3; without that suffix, or when MakeBulkData is true, frame
            // 1 is sent, and a non-numeric suffix makes int.Parse throw.
            if (Uri.Contains("/frames/") && !MakeBulkData)
            {
                Frame = int.Parse(Uri.Substring(Uri.IndexOf("/frames/") + 8));
            }

            Add(type, s =>
            {
                // The frame stream is opened only when the part is written, and rewound before
                // copying.
                var FrameStream = Pixels.OpenFrameStream(Frame, Data);
                FrameStream.Position = 0;
                FrameStream.CopyTo(s);
            }, new Uri(Uri), true);
        }

        private readonly bool multiPart;
        private Action<Stream> writeData;
        private ContentType contentType;
        /// <summary>
        /// Extra parameters of the outer media type, such as "type" for a multipart body.
        /// </summary>
        private readonly Dictionary<string, string> contentParameters;
        private Uri contentLocation;
        private bool isBulkData;

        public bool MultiPart
        {
            get { return multiPart; }
        }

        /// <summary>
        /// The single-body writer; stays null unless the public constructor assigned it.
        /// </summary>
        public Action<Stream> WriteData
        {
            get { return writeData; }
            private set { writeData = value; }
        }

        public ContentType ContentType
        {
            get { return contentType; }
            private set { contentType = value; }
        }

        public Dictionary<string, string> ContentParameters
        {
            get { return contentParameters; }
        }

        public Uri ContentLocation
        {
            get { return contentLocation; }
            set { contentLocation = value; }
        }

        public bool IsBulkData
        {
            get { return isBulkData; }
            set { isBulkData = value; }
        }

        /// <summary>
        /// The factories and the Add methods append parts through here, and the order of calls is
        /// the order of Parts.
        /// </summary>
        private void Add(ContentType type, Action<Stream> writer, Uri location = null, bool bulkData = false)
        {
            Parts.Add(new ContentPart(type, writer, location, bulkData));
        }

        /// <summary>
        /// One body part: its media type, a writer that receives the destination stream, an
        /// optional location URI and a bulk flag.
        /// </summary>
        internal class ContentPart
        {
            private Action<Stream> writer;
            private ContentType mediaType;
            private Uri location;
            private bool bulkData;

            public ContentPart(ContentType type, Action<Stream> writer, Uri location = null, bool bulkData = false)
            {
                MediaType = type;
                Writer = writer;
                Location = location;
                BulkData = bulkData;
            }

            public Action<Stream> Writer
            {
                get { return writer; }
                private set { writer = value; }
            }

            public ContentType MediaType
            {
                get { return mediaType; }
                private set { mediaType = value; }
            }

            public Uri Location
            {
                get { return location; }
                set { location = value; }
            }

            public bool BulkData
            {
                get { return bulkData; }
                set { bulkData = value; }
            }
        }

    }
}
