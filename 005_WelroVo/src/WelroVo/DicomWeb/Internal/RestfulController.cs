/*
 * Supplies a Web API base controller that negotiates response media types and builds metadata
 * responses from DICOM data sets. SelectMediaType matches the supported types against the
 * request's Accept header, rejects requests that accept both JSON and multipart types, and prefers
 * types named in an "accept" query parameter over the header's order. HandleMetadataMessages
 * builds a Metadata response and turns empty input or unsupported bit depths into error messages.
 * SetTag, ParseKeyword and ParseKeywords parse dotted keyword paths and write values into data
 * sets along them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using WelroVo.Enums;

namespace WelroVo.DicomWeb.Internal
{
    public abstract class RestfulController : ApiController
    {
        #region Request generation

        internal MediaTypeHeader SelectMediaType(MetadataParams supported)
        {
            // The header types arrive sorted by descending quality.
            var accepted = new MetadataParams(supported.Filter(GetAcceptTypes()));

            IEnumerable<MediaTypeHeader> acceptable = accepted.Where(type => type.Quality >= 0);

            // A request whose non-negative-quality types include both a JSON type and a multipart
            // type cannot be served by one response, so it gets 409 Conflict.
            if (acceptable.Any(type => type.IsJson) && acceptable.Any(type => type.IsMultipart))
                throw new HttpResponseException(HttpStatusCode.Conflict);

            // A type named in the query string takes priority over the Accept header's order.
            MediaTypeHeader queried = accepted.Filter(GetMetadataParams()).FirstOrDefault();

            if (queried != null)
                return queried;

            // This is null when no supported type matched the header.
            return accepted.FirstOrDefault();
        }

        internal MetadataParams GetMetadataParams(DicomDataSet dataSet, bool includeSingle, bool includeMultipart)
        {
            var result = new MetadataParams();

            // With both flags set, each name yields two headers, single-part ones first; for
            // example, 3 names produce 6 entries.
            List<string> names = DicomJsonDataSetUtility.Metadata_TagsAndKeywords_Tags(dataSet);

            if (includeSingle)
            {
                result.AddRange(
                    names.ConvertAll(
                    delegate (string name)
                    {
                        return new MediaTypeHeader(name, null, null, false);
                    }));
            }

            if (includeMultipart)
            {
                result.AddRange(
                    names.ConvertAll(
                    delegate (string name)
                    {
                        return new MediaTypeHeader(name, null, null, true);
                    }));
            }

            return result;
        }

        internal HttpResponseMessage GetMessage(HttpStatusCode status, String text)
        {
            return new HttpResponseMessage(status)
                {
                    Content = new StringContent(text)
                };
        }

        #region Accept header

        private IEnumerable<MediaTypeHeader> GetAcceptTypes()
        {
            // OrderByDescending is a stable sort, so types with equal quality keep the order they
            // had in the header.
            return Request.Headers.Accept
                .Select(header => new MediaTypeHeader(header))
                .OrderByDescending(type => type.Quality);
        }

        #endregion

        #region URI Query

        private MetadataParams GetMetadataParams()
        {
            var result = new MetadataParams();

            // Only the first "accept" pair is used, and the key must match exactly, including
            // case.
            String accept =
                Request.GetQueryNameValuePairs()
                    .Where(pair => pair.Key == "accept")
                    .Select(pair => pair.Value)
                    .FirstOrDefault();

            if (String.IsNullOrEmpty(accept))
                return result;

            String[] parts = accept.Split(',');

            int index = 0;

            while (index < parts.Length)
            {
                // Parse throws on a malformed entry, and that exception leaves this method.
                MediaTypeWithQualityHeaderValue header = MediaTypeWithQualityHeaderValue.Parse(parts[index]);

                result.Add(new MediaTypeHeader(header));

                index += 1;
            }

            return result;
        }

        #endregion

        #endregion

        #region Dicom Processing Protocols

        #region DataSet Methods

        internal HttpResponseMessage HandleMetadataMessages(
            IEnumerable<DicomDataSet> dataSets,
            Func<DicomDataSet, MetadataParams> getTypes,
            Func<bool, String, MetadataParams> getTypesFor,
            Func<MetadataParams, MediaTypeHeader> selectType,
            Func<SequencePath, String> pathToString)
        {
            Metadata metadata;

            if (!dataSets.Any())
                return GetMessage(HttpStatusCode.NoContent,
                                  "No Results Found");

            metadata = Metadata.Create(dataSets, getTypes, getTypesFor, selectType, pathToString);

            // This check runs after Metadata.Create because it inspects the media types chosen for
            // each part.
            if (
                dataSets.Any(
                    delegate (DicomDataSet dataSet)
                    {
                        return dataSet.BitsStored > 8;
                    })
                    &&
                metadata.GetParts().Any(
                    delegate (Metadata.Part part)
                    {
                        return part.MediaType.TransferSyntax == "1.2.840.10008.1.2.4.50";
                    }))
                return
                    GetMessage(
                    HttpStatusCode.BadRequest,
                    "Transfer Syntax 1.2.840.10008.1.2.4.50 only supports 8 Bit Images");

            return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = ResponseHelpers.Push(metadata)
                };
        }

        internal static void SetTag(DicomDataSet dataSet, List<Keyword> path, string value)
        {
            if (path == null)
                return;

            if (!path.Any())
                return;

            DicomDataSet current = dataSet;

            // Every keyword except the last names a sequence. A missing sequence is created
            // holding one empty data set, and the walk descends into its first item. For example,
            // the path [A, B, C] ensures A, then B inside A's first item, and sets C inside B's
            // first item.
            foreach (var keyword in path.Take(path.Count - 1))
            {
                if (!current[keyword].ExistsWithValue)
                    current.Add(keyword, "SQ", new DicomDataSet());

                current = (current[keyword].Value as DicomDataSetCollection)[0];
            }

            // A value that is already present is kept, so the first write to a tag wins.
            if (current[path.Last()].ExistsWithValue)
                return;

            current.Add(path.Last(), value);
        }

        #endregion

        #region List parsing methods

        internal static Keyword? ParseKeyword(String text)
        {
            Keyword keyword;

            Int32 number;

            // All-digit text skips the name parse, so "00100010" is read below as hexadecimal
            // 0x00100010 rather than as a decimal enum value. Null becomes empty, which counts as
            // all digits.
            if (!(text ?? String.Empty).All(Char.IsDigit) && Enum.TryParse(text, true, out keyword))
                return keyword;

            // Empty or non-hex text fails here and falls through to null.
            if (Int32.TryParse(text, System.Globalization.NumberStyles.AllowHexSpecifier, null, out number))
                return (Keyword)number;

            return null;
        }

        internal static List<Keyword> ParseKeywords(String text)
        {
            List<Keyword> keywords;

            String[] parts;

            int index;

            Nullable<Keyword> keyword;

            keywords = new List<Keyword>();

            // A single part that cannot be parsed makes the whole list null, as does empty text,
            // because its one empty part fails ParseKeyword.
            parts = text.Split('.');

            index = 0;

            while (index < parts.Length)
            {
                keyword = ParseKeyword(parts[index]);

                if (!keyword.HasValue)
                    return null;

                keywords.Add(keyword.Value);

                index += 1;
            }

            return keywords;
        }

        #endregion

        #endregion
    }
}
