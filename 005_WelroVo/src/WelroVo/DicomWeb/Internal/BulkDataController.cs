/*
 * Serves one attribute's value out of a single stored instance, such as pixel data or a value
 * nested inside sequence items. GetItem splits an optional frame list off the attribute path,
 * picks a response media type, and raises a WADO event on the indexed server to get exactly one
 * dataset. It then walks the slash-separated path of hex tags and 1-based item numbers down into
 * nested datasets, and returns the final attribute as multipart content.
 */
using WelroVo.Internal;
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;

namespace WelroVo.DicomWeb.Internal
{
    public class BulkDataController : RestfulController
    {
        public HttpResponseMessage GetItem(int ServerIndex, string studyuid, string seriesuid, string instanceuid, string attributes)
        {
            DicomWebServer server = DicomWebServer.FromIndex(ServerIndex);
            string frames = null;
            // "/frames/" is 8 characters, so "7FE00010/frames/1,3" leaves frames as "1,3" and
            // attributes as "7FE00010".
            if (attributes.Contains("/frames/"))
            {
                var index = attributes.IndexOf("/frames/");
                frames = attributes.Substring(index + 8);
                attributes = attributes.Substring(0, index);
            }
            MediaTypeInfo mediaType = SelectMediaType(SupportedMediaTypes.Default());
            // The media type is chosen before the event is raised because its transfer syntax is
            // passed to the handler.
            if (mediaType == null) return new HttpResponseMessage(HttpStatusCode.NotAcceptable);
            MediaTypeList.Accepted(SupportedMediaTypes.Requested(true, true));
            WadoEventArgs e = new WadoEventArgs("instances", mediaType.TransferSyntax, false, studyuid, seriesuid, instanceuid, frames);
            server.RaiseEvent(e);
            // A study or series level request reaching this method, or a missing instance, ends
            // here with an exception instead of an HTTP error.
            if (e.ResultDataSets.Count() != 1) throw new DicomException(999, "Single dataset expected");
            var ds = e.ResultDataSets.First();
            // Data with more than 8 stored bits is rejected when this particular transfer syntax
            // was chosen.
            if (ds[Enums.Keyword.BitsStored].ExistsWithValue && mediaType.TransferSyntax == "1.2.840.10008.1.2.4.50" && Convert.ToInt16(ds[Enums.Keyword.BitsStored].Value) > 8)
                return Error(HttpStatusCode.BadRequest, "Incompatible Transfer Syntax");

            // The path alternates sequence tag, item number and tag. For "00400275/1/00080100"
            // there are 3 tokens, so the loop runs once: item 1 of sequence 00400275 becomes ds
            // and t becomes "00080100". An even token count such as "00400275/1" fails the length
            // check, because 0*2+2 >= 2.
            var tokens = attributes.Split('/');
            string t = tokens[0];
            int sq = 0;
            while (sq < tokens.Length / 2)
            {
                Enums.Keyword sequenceKeyword;
                if (!TryParseKeyword(tokens[sq * 2], out sequenceKeyword) || sq * 2 + 2 >= tokens.Length)
                    return Error(HttpStatusCode.BadRequest, "Invalid attribute path");
                var items = ds[sequenceKeyword].Value as DicomDataSetCollection;
                int item;
                // NumberStyles.None accepts only plain digits, with no sign or spaces, and item
                // numbers are 1-based, so 0 or any number past the item count is rejected.
                if (items == null || !int.TryParse(tokens[sq * 2 + 1], NumberStyles.None, CultureInfo.InvariantCulture, out item) || item < 1 || item > items.Count)
                    return Error(HttpStatusCode.BadRequest, "Invalid attribute path");
                ds = items[item - 1];
                t = tokens[sq * 2 + 2];
                sq++;
            }

            Enums.Keyword keyword;
            if (!TryParseKeyword(t, out keyword))
                return Error(HttpStatusCode.BadRequest, "Invalid attribute path");
            var ret = new MultipartBuilder();
            var attr = ds[keyword];
            ret.Add(attr, Request.RequestUri.ToString(), mediaType, e.FrameList);
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = MultipartContentFactory.Create(ret) };
        }

        private static Enums.Keyword ParseKeyword(string tag)
        {
            // Hex text is parsed as a long and cast to uint, so only the low 32 bits form the
            // keyword.
            return (Enums.Keyword)(uint)long.Parse(tag, NumberStyles.AllowHexSpecifier);
        }

        private static bool TryParseKeyword(string tag, out Enums.Keyword keyword)
        {
            long value;
            // When parsing fails, value is 0 and keyword is set anyway, so callers must check the
            // return value.
            bool parsed = long.TryParse(tag, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
            keyword = (Enums.Keyword)(uint)value;
            return parsed;
        }
    }
}
