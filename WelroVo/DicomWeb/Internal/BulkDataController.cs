/*
 * Serves the bulk data of one attribute of one instance. It first splits an optional frame list
 * off the attribute path and picks a bulk-data content type. It then raises the WADO event for the
 * instance and walks the path down to the target attribute, which it writes into the response. The
 * path alternates hex tags with 1-based item numbers and ends with the target tag.
 */
using System;
using System.Linq; 
using System.Net;
using System.Net.Http;
using WelroVo;
using WelroVo.Enums;

namespace WelroVo.DicomWeb.Internal
{
    /// <summary>
    /// Controller for WADO-RS requests
    /// </summary>
    public class BulkDataController : RestfulController
    {

        #region request methods
        /// <summary>
        /// Supports reading the bulk data of an element (defined by <paramref name="attributes"/> )
        /// from a specific instance
        /// </summary>
        public HttpResponseMessage GetItem
            (
            int ServerIndex, string studyuid, string seriesuid, string instanceuid, string attributes
            )
        {
            var server = DicomWebServer.GetServerById(ServerIndex);
            string majorFrame = null;

            if (attributes.Contains("/frames/"))
            {
                // Everything after the eight-character marker becomes the frame list, and the path
                // is cut before it. For "00081140/frames/1,2", majorFrame is "1,2" and attributes
                // is "00081140".
                var extIndex = attributes.IndexOf("/frames/");
                majorFrame = attributes.Substring(extIndex + 8);
                attributes = attributes.Substring(0, extIndex);
            }

            var contentType = SelectContentType(ContentTypeProvider.BulkDataTypes());
            // NotAcceptable is returned when no bulk-data content type matches the request.
            if (contentType == null)
                return new HttpResponseMessage(HttpStatusCode.NotAcceptable);

            ContentTypeList.ParseMediaTypes(ContentTypeProvider.DataSetMediaTypes(true, true));
            var e = new WadoEventArgs(Request, "instances", contentType.TransferSyntax, false, studyuid, seriesuid, instanceuid, majorFrame);
            server.RaiseWadoReceived(e);

            if (e.Results.Count() != 1)
                throw new DicomException(999, "Single dataset expected");

            var ds = e.Results.First();

            // This one transfer syntax is refused when the dataset has BitsStored above 8.
            if (ds[Keyword.BitsStored].ExistsWithValue && contentType.TransferSyntax == "1.2.840.10008.1.2.4.50" && System.Convert.ToInt16(ds[Keyword.BitsStored].Value) > 8)
                return CreateTextResponse(HttpStatusCode.BadRequest, "Incompatible Transfer Syntax");

            var splAttributes = attributes.Split('/');
            // A path needs an odd number of segments, tag/item pairs followed by the final tag.
            // For example, "00400275/1/00400009" has three segments and gives one loop pass.
            if (splAttributes.Length % 2 == 0)
                return CreateTextResponse(HttpStatusCode.BadRequest, "Invalid attribute path");

            var last = splAttributes[0];
            var elCont = 0;

            // Each pass consumes one pair and moves ds into the chosen item, so later tags are
            // looked up inside that item. At the end, last holds the segment after the final pair.
            while (elCont < splAttributes.Length / 2)
            {
                Keyword sequenceKeyword;
                int itemNumber;
                if (!_TryKeywordFromString(splAttributes[elCont * 2], out sequenceKeyword)
                    || !int.TryParse(splAttributes[elCont * 2 + 1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out itemNumber))
                    return CreateTextResponse(HttpStatusCode.BadRequest, "Invalid attribute path");

                var items = ds[sequenceKeyword].Value as DicomDataSetCollection;
                // Item numbers are 1-based. A missing or non-sequence value, an item number of 0,
                // or a number past the count gives NotFound.
                if (items == null || itemNumber < 1 || itemNumber > items.Count)
                    return CreateTextResponse(HttpStatusCode.NotFound, "Sequence item not found");

                ds = items[itemNumber - 1];

                last = splAttributes[elCont * 2 + 2];
                elCont++;
            }

            Keyword lastKeyword;
            if (!_TryKeywordFromString(last, out lastKeyword))
                return CreateTextResponse(HttpStatusCode.BadRequest, "Invalid attribute path");

            var content = new WebContent();
            var attr = ds[lastKeyword];
            content.AddAttribute(attr, Request.RequestUri.ToString(), contentType, e.FramesReduced);

            return new HttpResponseMessage(HttpStatusCode.OK) { Content = RestfulRequest.BuildContent(content) };
        }

        private static Keyword _KeywordFromString(string s)
        {
            return (Keyword)(uint)long.Parse(s, System.Globalization.NumberStyles.AllowHexSpecifier);
        }

        /// <summary>
        /// Reads a hex string such as "00100010" as 0x00100010 and casts it to Keyword. Non-hex
        /// input returns false and leaves the keyword at its default.
        /// </summary>
        private static bool _TryKeywordFromString(string s, out Keyword keyword)
        {
            long value;
            keyword = default(Keyword);
            if (!long.TryParse(s, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out value))
                return false;
            keyword = (Keyword)(uint)value;
            return true;
        }
        #endregion
    }
}
