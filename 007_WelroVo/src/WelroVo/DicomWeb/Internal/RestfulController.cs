/*
 * Chooses response media types for DICOMweb requests and builds the HTTP responses that carry
 * them. SelectContentType intersects the controller's supported types with the request's Accept
 * header, then prefers whatever the request asked for explicitly, taking an "accept" query
 * parameter over the header. BuildContentList produces the supported list from a data set's media
 * types, and CreateMultipartResponse packs data sets into a multipart body under a per-data-set
 * selection callback. The static helpers turn dotted tag paths such as "00081199.00081150" into
 * keyword lists and insert values at those paths, creating single-item sequences on the way.
 */
namespace WelroVo.DicomWeb.Internal
{
    using WelroVo.Enums;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Web.Http;
    using System.Linq;

    public abstract class RestfulController : ApiController
    {
        internal ContentType SelectContentType(ContentTypeList supported)
        {
            var candidates = default(ContentTypeList);
            var weighted = default(IEnumerable<ContentType>);
            var best = default(ContentType);
            var first = default(ContentType);
            var filter = default(TransferSyntaxFilter);

            // For WADO-RS controllers with a requested transfer syntax, only Accept entries
            // carrying exactly that syntax stay candidates; without one, every Accept entry is
            // used as for other controllers.
            if (this is WadoRSController)
            {
                filter = new TransferSyntaxFilter();
                filter.TransferSyntax = (this as WadoRSController).TransferSyntax;
                if (!String.IsNullOrEmpty(filter.TransferSyntax))
                {
                    candidates = new ContentTypeList(supported.CreateAcceptTypes(GetAcceptedContentTypes().Where(filter.MatchesTransferSyntax)));
                }
                else
                {
                    candidates = new ContentTypeList(supported.CreateAcceptTypes(GetAcceptedContentTypes()));
                }
            }
            else
            {
                candidates = new ContentTypeList(supported.CreateAcceptTypes(GetAcceptedContentTypes()));
            }
            // Entries with a negative adjusted weight are left out of the mixed-type check below
            // but still stay in the candidates, so they can be returned.
            weighted = candidates.Where(e => e.AdjustedWeight >= 0d);

            // Offering both native and rendered types in one response is refused with 409 unless
            // the registry word "AllowMixedMediaTypes" is non-zero.
            if (weighted.Any(e => e.Native) && weighted.Any(e => e.Rendered) && DicomGlobal.GetRegWord("AllowMixedMediaTypes", 0) == 0)
            {
                throw new HttpResponseException(HttpStatusCode.Conflict);
            }

            // Candidates matching the explicitly requested types win; otherwise the first
            // candidate is used, and null means nothing supported was acceptable.
            best = candidates.CreateAcceptTypes(GetRequestedContentTypes()).FirstOrDefault();
            if (best != null)
            {
                return best;
            }

            first = candidates.FirstOrDefault();
            if (first != null)
            {
                return first;
            }

            return null;
        }

        /// <summary>
        /// Each media type yields one non-native and one native entry, and all non-native entries
        /// come before the native ones; passing false for both flags returns an empty list.
        /// </summary>
        internal ContentTypeList BuildContentList(DicomDataSet dataSet, Boolean includeNonNative, Boolean includeNative)
        {
            var list = new ContentTypeList();
            var mediaTypes = ContentTypeCatalog.GetMediaTypes(dataSet);

            if (includeNonNative)
            {
                list.AddRange(mediaTypes.ConvertAll(e => new ContentType(e, null, null, false)));
            }
            if (includeNative)
            {
                list.AddRange(mediaTypes.ConvertAll(e => new ContentType(e, null, null, true)));
            }

            return list;
        }

        internal HttpResponseMessage CreateTextResponse(HttpStatusCode statusCode, String text)
        {
            return new HttpResponseMessage(statusCode)
            {
                Content = new StringContent(text),
            };
        }

        /// <summary>
        /// OrderByDescending is stable, so entries of equal weight keep their header order.
        /// </summary>
        internal IEnumerable<ContentType> GetAcceptedContentTypes()
        {
            return Request.Headers.Accept.Select(e => new ContentType(e)).
                OrderByDescending(e => e.AdjustedWeight);
        }

        /// <summary>
        /// Returns requested types in the order given, not sorted by weight, and returns an empty
        /// list when neither the query parameter nor the Accept header is present.
        /// </summary>
        private ContentTypeList GetRequestedContentTypes()
        {
            var list = new ContentTypeList();
            var acceptQuery = default(String);
            var acceptItems = default(String[]);
            var index = 0;
            var parsed = default(MediaTypeWithQualityHeaderValue);
            var enumerator = default(IEnumerator<MediaTypeWithQualityHeaderValue>);
            var header = default(MediaTypeWithQualityHeaderValue);

            // A non-empty "accept" query parameter overrides the Accept header entirely.
            acceptQuery = Request.GetQueryNameValuePairs().Where(e => e.Key == "accept").Select(e => e.Value).FirstOrDefault();
            if (!String.IsNullOrEmpty(acceptQuery))
            {
                acceptItems = acceptQuery.Split(',');
                while (index < acceptItems.Length)
                {
                    // Parse throws on a malformed item, so one bad entry in the query list fails
                    // the whole request.
                    parsed = MediaTypeWithQualityHeaderValue.Parse(acceptItems[index]);
                    list.Add(new ContentType(parsed));
                    ++index;
                }
            }
            else if (Request.Headers.Accept.Any())
            {
                try
                {
                    enumerator = Request.Headers.Accept.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        header = enumerator.Current;
                        list.Add(new ContentType(header));
                    }
                }
                finally
                {
                    if (enumerator != null)
                    {
                        enumerator.Dispose();
                    }
                }
            }

            return list;
        }

        internal HttpResponseMessage CreateMultipartResponse(IEnumerable<DicomDataSet> dataSets, Func<DicomDataSet, ContentTypeList> contentTypesFor,
            Func<Boolean, String, ContentTypeList> contentTypesForAttribute, Func<ContentTypeList, ContentType> selectContentType, Func<SequencePath, String> locationFor)
        {
            WebContent content = null;

            // An empty sequence gives 204 with an empty body. dataSets is enumerated up to three
            // times here and in WebContent.Create, so it should yield the same items each time.
            if (!dataSets.Any())
            {
                return CreateTextResponse(HttpStatusCode.NoContent, String.Empty);
            }

            content = WebContent.Create(dataSets, contentTypesFor, contentTypesForAttribute, selectContentType, locationFor);
            // A part that uses the transfer syntax named in this check is rejected with 400 as
            // soon as any data set stores more than 8 bits; the check runs after all parts have
            // been built.
            if (dataSets.Any(e => e.BitsStored > 8) && content.Parts.Any(e => e.ContentType2.TransferSyntax == "1.2.840.10008.1.2.4.50"))
            {
                return CreateTextResponse(HttpStatusCode.BadRequest, "Transfer Syntax 1.2.840.10008.1.2.4.50 only supports 8 Bit Images");
            }
            else
            {
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = RestfulRequest.BuildContent(content)
                };
            }
        }

        /// <summary>
        /// With path [A, B, C], A and B are each created as a sequence holding one empty item if
        /// missing, the walk descends into item 0 of each, and C is set there. A leaf that already
        /// has a value is left unchanged.
        /// </summary>
        internal static void AddElementAtPath(DicomDataSet dataSet, List<Keyword> path, String value)
        {
            var current = default(DicomDataSet);
            var enumerator = default(IEnumerator<Keyword>);
            var keyword = default(Keyword);

            if (path == null || !path.Any())
            {
                return;
            }

            current = dataSet;
            enumerator = path.Take(path.Count - 1).GetEnumerator();
            try
            {
                while (enumerator.MoveNext())
                {
                    keyword = enumerator.Current;
                    if (!current[keyword].ExistsWithValue)
                    {
                        current.Add(keyword, "SQ", new DicomDataSet());
                    }
                    // Only the first item of an existing sequence is followed; any later items are
                    // never reached.
                    current = (current[keyword].Value as DicomDataSetCollection)[0];
                }
            }
            finally
            {
                if (enumerator != null)
                {
                    enumerator.Dispose();
                }
            }

            if (!current[path.Last()].ExistsWithValue)
            {
                current.Add(path.Last(), value);
            }
        }

        internal static Keyword? ParseKeyword(String text)
        {
            var prefixedTag = default(Int32);
            var namedKeyword = default(Keyword);
            var tag = default(Int32);

            // Bare hex text is tried first, so "16" becomes tag 0x16 and not decimal 16, and a
            // name made only of hex letters is read as a tag. Eight-digit values above 7FFFFFFF
            // parse as negative Int32, and the UInt32 cast restores their bit pattern.
            if (Int32.TryParse(text, NumberStyles.HexNumber, null, out tag))
            {
                return (Keyword)(UInt32)tag;
            }
            else if (text.StartsWith("0x"))
            {
                text = text.Remove(0, 2);
                if (Int32.TryParse(text, NumberStyles.HexNumber, null, out prefixedTag))
                {
                    return (Keyword)(UInt32)prefixedTag;
                }
            }
            else if (Enum.TryParse(text, true, out namedKeyword))
            {
                return namedKeyword;
            }

            return null;
        }

        /// <summary>
        /// One part that cannot be parsed makes the whole path null rather than a partial list; an
        /// empty string also yields null, because Split gives one empty part.
        /// </summary>
        internal static List<Keyword> ParseTagPath(String text)
        {
            var keywords = new List<Keyword>();
            var parts = text.Split('.');
            var index = 0;

            while (index < parts.Length)
            {
                var keyword = ParseKeyword(parts[index]);
                if (keyword != null)
                {
                    keywords.Add(keyword.Value);
                }
                else
                {
                    return null;
                }
                ++index;
            }

            return keywords;
        }

        private sealed class TransferSyntaxFilter
        {
            public string TransferSyntax;

            public TransferSyntaxFilter()
            {
            }

            /// <summary>
            /// Matching needs a non-empty transfer syntax on the content type that equals the
            /// filter's value exactly, with case counted.
            /// </summary>
            internal bool MatchesTransferSyntax(ContentType contentType)
            {
                if (!String.IsNullOrEmpty(contentType.TransferSyntax))
                    return contentType.TransferSyntax.Equals(this.TransferSyntax);

                return false;
            }

        }
    }
}
