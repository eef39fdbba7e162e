/*
 * Builds, filters and ranks lists of content types, each pairing a media type with a transfer
 * syntax, for HTTP content negotiation. Static factories make lists from fixed defaults, known
 * media types or transfer syntax strings. ForDataSet narrows a list by the data set's bits stored.
 * The instance FromTransferSyntaxes matches the list against requested types and ranks the matches
 * by weight. AddAcceptHeaders writes a list into a client's Accept headers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;

using WelroVo;
using WelroVo.DicomWeb;
using DicomUIDs = WelroVo.DicomUIDs;

class ContentTypeList : List<ContentType>
{
    public ContentTypeList() : base()
    {
    }

    public ContentTypeList(ContentType type)
    {
        this.Add(type);
    }

    public ContentTypeList(IEnumerable<ContentType> types)
    {
        this.AddRange(types);
    }

    /// <summary>
    /// Returns a new list and leaves this one unchanged; entries with either of the two transfer
    /// syntaxes below survive only if BitsStored fits within 8 or 12 bits respectively.
    /// </summary>
    public ContentTypeList ForDataSet(DicomDataSet dataSet)
    {
        return new ContentTypeList(this.Where(x =>
        {
            if (x.TransferSyntax == "1.2.840.10008.1.2.4.50")
                return dataSet.BitsStored <= 8;
            if (x.TransferSyntax == "1.2.840.10008.1.2.4.51")
                return dataSet.BitsStored <= 12;
            return true;
        }));
    }

    public void AddAcceptHeaders(HttpClient client)
    {
        // Each entry is added to the client's default Accept collection, so calling this twice on
        // one client leaves the entries there twice.
        var values = from t in this select t.ToMediaType(true, true) as MediaTypeWithQualityHeaderValue;
        foreach (var v in values)
            client.DefaultRequestHeaders.Accept.Add(v);
    }

    public static ContentTypeList CreateDefault()
    {
        return new ContentTypeList()
        {
            {new ContentType(ContentTypes.JsonSinglePart.MainType, DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian, null, false)},
            {new ContentType(ContentTypes.JsonSinglePart.MainType, DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian, null, false)},
            {new ContentType(ContentTypes.DicomXML.SubType, DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian, null, true)},
            {new ContentType(ContentTypes.DicomXML.SubType, DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian, null, true)}
        };
    }

    /// <summary>
    /// Entries carry only a media type, built from a header value, with no transfer syntax
    /// supplied.
    /// </summary>
    public static ContentTypeList FromKnownTypes()
    {
        return new ContentTypeList(
            new string[] {
                ContentTypes.JsonSinglePart.MainType,
                ContentTypes.DicomXML.SubType,
                ContentTypes.NativeDicom.SubType
                }.Select(x => new ContentType(new MediaTypeHeaderValue(x))));
    }

    /// <summary>
    /// Helper to generate http content negotiation headers
    /// </summary>
    public static ContentTypeList FromTransferSyntaxes(IEnumerable<string> configurationSettings)
    {
        // Each transfer syntax yields three entries in a fixed order, so two syntaxes give six.
        var list = new ContentTypeList();
        foreach (string ts in configurationSettings)
        {
            list.Add(new ContentType(ContentTypes.JsonSinglePart.MainType, ts, null, false));
            list.Add(new ContentType(ContentTypes.JsonMultiPart.SubType, ts, null, true));
            list.Add(new ContentType(ContentTypes.DicomXML.SubType, ts, null, true));
        }
        return list;
    }

    /// <summary>
    /// Helper to generate http content negotiation headers.  This silently accepts invalid transfer syntax settings.
    /// </summary>
    public static ContentTypeList ParseMediaTypes(IEnumerable<string> transferSyntaxes)
    {
        ContentType t = null;
        string type = null;
        float weight = 0;
        var list = new ContentTypeList();
        ContentType[] contentTypeDefaults = new ContentType[] {
            ContentTypes.NativeDicom,
            ContentTypes.JsonSinglePart,
            ContentTypes.JsonMultiPart,
            ContentTypes.DicomXML,
            ContentTypes.OctetStream};

        // The outer loop runs over the five defaults and the inner loop over the syntaxes, so two
        // syntaxes give ten entries grouped by media type, and the syntax sequence is enumerated
        // once per default.
        for (int pass = 0; pass < contentTypeDefaults.Length; pass++)
        {
            t = contentTypeDefaults[pass];
            foreach (var ts in transferSyntaxes)
            {
                // Types with a subtype use it and are flagged multi; the others use their main
                // type.
                type = string.IsNullOrEmpty(t.SubType) ? t.MainType : t.SubType;
                weight = 1;
                // Only octet-stream paired with explicit VR little endian drops to 0.9; every
                // other entry keeps weight 1.
                if (!string.IsNullOrEmpty(t.SubType)
                    && t.SubType.Equals("application/octet-stream")
                    && ts.Equals((string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian))
                {
                    weight = 0.9f;
                }
                list.Add(new ContentType(type, ts, weight, !string.IsNullOrEmpty(t.SubType)));
            }
        }
        return list;
    }

    /// <summary>
    /// Helper to create content negotiation headers.  The fallback is hard coded to ImplicitVR
    /// </summary>
    /// <param name="acceptHeaders">The requested content types</param>
    internal IEnumerable<ContentType> FromTransferSyntaxes(IEnumerable<ContentType> acceptHeaders)
    {
        var contentTypes = new List<ContentType>();
        foreach (var supported in this)
        {
            // A supported entry is kept only if at least one requested type is compatible with it.
            if (!acceptHeaders.Any(x => x.IsCompatibleWith(supported)))
                continue;
            // The copy takes the entry's adjusted weight, which is what the final ordering sorts
            // on.
            contentTypes.Add(new ContentType(supported.Type, supported.TransferSyntax, null, supported.Multi) { Weight = supported.AdjustedWeight });
        }
        // The fallback runs only when nothing matched and the MatchMediaTypeOnly setting is above
        // zero.
        if (!contentTypes.Any() && DicomGlobal.GetRegWord("MatchMediaTypeOnly") > 0)
        {
            var t = acceptHeaders.FirstOrDefault();
            var type = t == null ? null : t.Type;
            var implicitVR = DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian.ToString();
            // Looks only at the first requested type and picks the first entry of the same type
            // whose transfer syntax is empty or implicit VR little endian.
            var xferType = this.FirstOrDefault(x => x.Type.Equals(type)
                && (string.IsNullOrEmpty(x.TransferSyntax) || x.TransferSyntax.Equals(implicitVR)));
            if (xferType != null)
                contentTypes.Add(new ContentType(xferType.Type, xferType.TransferSyntax, null, xferType.Multi) { Weight = 1 });
        }
        // The sort is stable, so entries of equal weight keep the list's order.
        return contentTypes.OrderByDescending(x => { return x.Weight; });
    }
}
