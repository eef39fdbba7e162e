/*
 * Builds and filters lists of content types that each pair a media type with a transfer syntax,
 * then turns them into HTTP Accept headers. Factory methods build lists from codec names in fixed
 * media-type orders, with one entry per codec and media type. FilterForDataSet narrows a list to
 * what a data set's BitsStored allows. The instance CreateAcceptTypes method keeps only the
 * entries matched by the supplied transfer syntaxes, weights them and sorts them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using WelroVo;
using WelroVo.DicomWeb;

#pragma warning disable 1591

class ContentTypeList : List<ContentType>
{
    public ContentTypeList() : base()
    { }

    public ContentTypeList(ContentType type) : base()
    {
        Add(type);
    }

    public ContentTypeList(IEnumerable<ContentType> types) : base()
    {
        AddRange(types);
    }

    public ContentTypeList FilterForDataSet(DicomDataSet ds)
    {
        // Two fixed transfer syntaxes depend on bit depth: the first is kept only if BitsStored ≤
        // 8, the second only if ≤ 12. Any other syntax passes. For example, with BitsStored 10 the
        // first is dropped and the second is kept.
        return new ContentTypeList(
            from t in this
            where (t.TransferSyntax != "1.2.840.10008.1.2.4.50" || ds.BitsStored <= 8) &&
                (t.TransferSyntax != "1.2.840.10008.1.2.4.51" || ds.BitsStored <= 12)
            select t);
    }

    public void AddAcceptHeaders(HttpClient client)
    {
        foreach(var type in this)
        {
            client.DefaultRequestHeaders.Accept.Add(
                type.ToMediaType(true, true) as MediaTypeWithQualityHeaderValue);
        }
    }

    public static ContentTypeList CreateDefaults()
    {
        // Passes an empty codec and marks the XML entry multipart, while CreateFromDefaultStrings
        // passes a null codec and marks both entries single-part.
        return new ContentTypeList
        {
            new ContentType(ContentTypes.JsonSinglePart.MainType, "", null, false),
            new ContentType(ContentTypes.DicomXML.SubType, "", null, true)
        };
    }

    public static ContentTypeList CreateFromDefaultStrings()
    {
        return new ContentTypeList(
            new[] { ContentTypes.JsonSinglePart.MainType, ContentTypes.DicomXML.SubType }.
                Select(p => new ContentType(p, null, null, false)));
    }

    public static ContentTypeList ExpandWithSubTypes(IEnumerable<string> codecs)
    {
        var cts = new ContentTypeList();
        var baseTypes = new[]
        {
            ContentTypes.NativeDicom,
            ContentTypes.JsonSinglePart,
            ContentTypes.JsonMultiPart,
            ContentTypes.DicomXML,
            ContentTypes.OctetStream
        };
        foreach (var baseType in baseTypes)
        {
            foreach (var codec in codecs)
            {
                // Base types that have a SubType use it and are flagged multipart, and the others
                // fall back to MainType as single-part. Five base types and two codecs give ten
                // entries, grouped by base type.
                var multipart = !string.IsNullOrEmpty(baseType.SubType);
                cts.Add(new ContentType(multipart ? baseType.SubType : baseType.MainType, codec, null, multipart));
            }
        }
        return cts;
    }

    public static ContentTypeList CreateAcceptTypes(IEnumerable<string> codecs)
    {
        var acceptTypes = new ContentTypeList();
        foreach (var codec in codecs)
        {
            //Normal retreive
            acceptTypes.Add(new ContentType(
                ContentTypes.JsonSinglePart.MainType, codec, null, false));
            acceptTypes.Add(new ContentType(
                ContentTypes.JsonMultiPart.SubType, codec, null, true));
            acceptTypes.Add(new ContentType(
                ContentTypes.DicomXML.SubType, codec, null, true));
        }

        return acceptTypes;
    }

    //Sort the list so the most optimal is first.
    internal IEnumerable<ContentType> CreateAcceptTypes(IEnumerable<ContentType> TransferSyntaxes)
    {
        var cts = new List<ContentType>();
        foreach (var cType in this)
        {
            var sytaxes = TransferSyntaxes.Where(t => t.MatchesMediaType(cType));
            // Entries that match no syntax are left out, so the result can be shorter than this
            // list, or empty.
            if (!sytaxes.Any())
                continue;

            var prioritized = new ContentType(cType.Type, cType.TransferSyntax, null, cType.Multi);
            // Takes the highest AdjustedWeight among the matching syntaxes.
            prioritized.Weight = sytaxes.Max(s => s.AdjustedWeight);
            cts.Add(prioritized);
        }

        // The sort is stable, so entries with equal weight keep this list's order.
        return cts.OrderByDescending(a => a.Weight);
    }
}
