/*
 * Shared base for the DICOMweb controllers: it picks a response content type from the request's
 * Accept headers or "accept" query parameter, builds text or multipart HTTP responses that carry
 * cross-origin headers, and provides helpers that turn keyword paths into element lists and set
 * values in data sets. SelectContentType combines ParseAcceptHeaders with the controller's offered
 * types, then gives the explicit accept list the final say. The static helpers hold no state and
 * can be called on their own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Http;
using WelroVo.Enums;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;

namespace WelroVo.DicomWeb.Internal
{
  public abstract class RestfulController : ApiController
  {
    #region From QIDO / WADO / STOW RS

    internal ContentType SelectContentType(ContentTypeList incoming)
    {
      ContentTypeList contentTypes;
      // Only a WADO-RS controller with a requested transfer syntax narrows the Accept entries to
      // those whose syntax is empty, "*" or an exact match.
      var wado = this as WadoRSController;
      if (wado != null && !string.IsNullOrEmpty(wado.TransferSyntax))
      {
        var transferSyntax = wado.TransferSyntax;
        contentTypes = new ContentTypeList(incoming.FromTransferSyntaxes(ParseAcceptHeaders().Where(ct => string.IsNullOrEmpty(ct.TransferSyntax) || ct.TransferSyntax.Equals(transferSyntax) || ct.TransferSyntax.Equals("*"))));
      }
      else
        contentTypes = new ContentTypeList(incoming.FromTransferSyntaxes(ParseAcceptHeaders()));

      var responseContentTypes = contentTypes.Where(ct => ct.AdjustedWeight >= 0);

      // Offering native and rendered types together is refused with 409 Conflict unless the
      // AllowMixedMediaTypes registry word is non-zero; its default is 0.
      if (responseContentTypes.Any(ct => ct.Native) && responseContentTypes.Any(ct => ct.Rendered) && DicomGlobal.GetRegWord("AllowMixedMediaTypes", 0) == 0)
        throw new HttpResponseException(HttpStatusCode.Conflict);

      // The query parameter or Accept header list decides first; otherwise the first negotiated
      // type wins, which is null when nothing matched.
      var accepted = contentTypes.FromTransferSyntaxes(GetAcceptedContentTypesFromHeader()).FirstOrDefault();
      if (accepted != null)
        return accepted;

      return contentTypes.FirstOrDefault();
    }

    /// <summary>
    /// The result lists every single-part entry first, then every multipart entry, all with no
    /// transfer syntax and no weight.
    /// </summary>
    internal ContentTypeList BuildContentTypes(DicomDataSet ds, bool includeSingle, bool includeMultipart)
    {
      var acceptedContentTypes = new ContentTypeList();

      List<string> availableMediaTypes = ContentTypeProvider.GetMediaTypes(ds);

      if (includeSingle)
        acceptedContentTypes.AddRange(availableMediaTypes.ConvertAll(mt => new ContentType(mt, null, default(float?), false)));

      if (includeMultipart)
        acceptedContentTypes.AddRange(availableMediaTypes.ConvertAll(mt => new ContentType(mt, null, default(float?), true)));

      return acceptedContentTypes;
    }

    internal IEnumerable<ContentType> ParseAcceptHeaders()
    {
      var contentTypes = new List<ContentType>();

      // The header name is compared case-sensitively.
      foreach (var header in Request.Headers.Where(kvp => kvp.Key.Equals("Accept")))
      {
        if (header.Value.Contains("*/*"))
        {
          contentTypes.Add(new ContentType("*/*", (string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian, 1f, false));
          contentTypes.Add(new ContentType("application/dicom+json", (string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian, 1f, false));
          contentTypes.Add(new ContentType("application/dicom+xml", (string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian, 1f, false));
          contentTypes.Add(new ContentType("application/dicom+json", (string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian, 1f, false));
          contentTypes.Add(new ContentType("application/dicom+xml", (string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian, 1f, false));
        }
        else if (header.Value.Any())
        {
          foreach (var headerValue in header.Value)
          {
            // The entry is lowercased before parsing. For example, `multipart/related;
            // type="application/dicom"; transfer-syntax=1.2.840.10008.1.2.1` first takes
            // "multipart/related" as its media type with multipart true. The type= part then
            // replaces it with "application/dicom" and the transfer syntax becomes the UID, at
            // weight 1.
            foreach (var entry in headerValue.Trim().ToLower().Split(','))
            {
              float weight = 1f;
              string mediaType = "";
              string transferSyntax = "";
              bool multipart = false;

              foreach (var rawPart in entry.Split(';'))
              {
                var part = rawPart.Trim();
                if (part.StartsWith("application/"))
                  mediaType = part;
                else if (part.StartsWith("q="))
                  float.TryParse(part.Substring(2), out weight);
                else if (part.StartsWith("transfer-syntax"))
                  transferSyntax = part.Substring("transfer-syntax".Length + 1).Replace("\"", "");
                else if (part.Contains("part"))
                  multipart = part.Equals("multipart/related");
                else if (part.StartsWith("type="))
                  mediaType = part.Substring("type=".Length).Replace("\"", "");

                // A part that no branch recognised, such as "image/jpeg", becomes the media type
                // while none is set yet.
                if (string.IsNullOrEmpty(mediaType))
                  mediaType = part;
              }

              // "*" marks an entry that accepts any transfer syntax.
              if (string.IsNullOrEmpty(transferSyntax))
                transferSyntax = "*";

              contentTypes.Add(new ContentType(mediaType, transferSyntax, weight, multipart));
            }
          }
        }
      }

      // OrderByDescending is stable, so entries with equal weight keep their order from the
      // header.
      return contentTypes.OrderByDescending(ct => (double)ct.Weight);
    }

    private ContentTypeList GetAcceptedContentTypesFromHeader()
    {
      // The "accept" query parameter, matched case-sensitively, takes precedence over the Accept
      // header. Parse throws FormatException on a malformed item.
      string AcceptHeader = Request.GetQueryNameValuePairs().Where(kvp => kvp.Key == "accept").Select(kvp => kvp.Value).FirstOrDefault();

      ContentTypeList acceptedContentTypes = new ContentTypeList();

      if (!string.IsNullOrEmpty(AcceptHeader))
      {
        foreach (var c in AcceptHeader.Split(','))
        {
          MediaTypeWithQualityHeaderValue parsed = MediaTypeWithQualityHeaderValue.Parse(c);
          acceptedContentTypes.Add(new ContentType(parsed));
        }
      }
      else if (Request.Headers.Accept.Any())
      {
        foreach (MediaTypeWithQualityHeaderValue acc in Request.Headers.Accept)
          acceptedContentTypes.Add(new ContentType(acc));
      }

      return acceptedContentTypes;
    }
    #endregion

    #region For SRS
    internal HttpResponseMessage CreateTextResponse(HttpStatusCode code, string message)
    {
      // The body is UTF-8 text/plain. The headers allow any origin and only GET, and let a browser
      // cache the preflight for 86400 seconds, one day.
      return new HttpResponseMessage(code)
      {
        Headers = {
          { "Access-Control-Allow-Origin", "*"},
          { "Access-Control-Max-Age", "86400"},
          { "Access-Control-Allow-Methods", "GET"},
          { "Access-Control-Allow-Headers", "Access-Control-Allow-Headers, Origin,Accept, X-Requested-With, Content-Type, Access-Control-Request-Method, Access-Control-Request-Headers" }},
        Content = new StringContent(message, Encoding.UTF8, "text/plain")
      };
    }

    internal HttpResponseMessage CreateMultipartResponse(IEnumerable<DicomDataSet> dsCollection,
      Func<DicomDataSet, ContentTypeList> getAcceptedContentTypes,
      Func<bool, string, ContentTypeList> getAcceptedContentTypesForModality,
      Func<ContentTypeList, ContentType> getBestAcceptedContentType,
      Func<SequencePath, string> getSubPath,
      HttpStatusCode code = HttpStatusCode.OK, bool allDataSets = true)
    {
      WebContent webContent;
      // A null or empty collection returns 204 with an explanatory body instead of a multipart
      // response.
      if (dsCollection == null || !dsCollection.Any()) return CreateTextResponse(HttpStatusCode.NoContent, "No DICOM Data is provided");
      // When allDataSets is false, only the first data set is rendered.
      if (allDataSets)
        webContent = WebContent.CreateFromDataSets(dsCollection, getAcceptedContentTypes, getAcceptedContentTypesForModality, getBestAcceptedContentType, getSubPath);
      else
        webContent = WebContent.CreateFromDataSet(dsCollection.First(), getAcceptedContentTypes, getAcceptedContentTypesForModality, getBestAcceptedContentType, getSubPath);

      // The check runs after the content is built. It rejects the whole response when any data set
      // stores more than 8 bits and any part uses that transfer syntax.
      if (dsCollection.Any(ds => ds.BitsStored > 8) && webContent.Parts.Any(part => part.MediaType.TransferSyntax == "1.2.840.10008.1.2.4.50"))
        return CreateTextResponse(HttpStatusCode.BadRequest, "Transfer Syntax 1.2.840.10008.1.2.4.50 only supports 8 Bit Images");

      return new HttpResponseMessage(code)
      {
        Content = RestfulRequest.BuildContent(webContent),
        Headers = {
          { "Access-Control-Allow-Origin", "*"},
          { "Access-Control-Max-Age", "86400"},
          { "Access-Control-Allow-Methods", "GET"},
          { "Access-Control-Allow-Headers", "Access-Control-Allow-Headers, Origin,Accept, X-Requested-With, Content-Type, Access-Control-Request-Method, Access-Control-Request-Headers" }}
      };
    }
    #endregion

    internal static void SetElementValue(DicomDataSet dsCopy, List<Keyword> idx, string value)
    {
      // Packs the two VR characters into one value, 'S' (0x53) high and 'Q' (0x51) low, giving
      // 0x5351, for comparison with the dictionary's VR.
      const ushort SequenceVR = ('S' << 8) | 'Q';

      if (idx != null && idx.Any())
      {
        var ds = dsCopy;
        // Every keyword except the last is a step on the path. A sequence step missing from the
        // data set is created with one empty item, and the walk enters item 0. A non-sequence step
        // leaves the current data set unchanged.
        foreach (var k in idx.Take(idx.Count - 1))
        {
          var group = DicomHelpers.GetGroup(k);
          var element = DicomHelpers.GetElement(k);
          if (CDataDict.FindVR(group, element, ds) == SequenceVR)
          {
            if (!ds[k].Exists)
              ds.Add(k, "SQ", new DicomDataSetCollection() { new DicomDataSet() });
            ds = (ds[k].Value as DicomDataSetCollection)[0];
          }
        }

        // An element that already has a value is never overwritten.
        if (ds[idx.Last()].ExistsWithValue)
          return;

        // For example, idx [SomeSequence, SomeElement] with value "A,B" yields a two-valued
        // element inside item 0 of the sequence.
        if (value != null && value.Contains(","))
          ds.Add(idx.Last(), value.Split(','));
        else
          ds.Add(idx.Last(), value);
      }
    }

    internal static Keyword? ParseKeyword(string kw)
    {
      int iGroupElem;

      // Any all-hex string is read as a packed group and element, e.g. "00100010" becomes
      // 0x00100010. A name made only of the letters A–F is also taken this way.
      if (int.TryParse(kw, System.Globalization.NumberStyles.HexNumber, null, out iGroupElem))
        return (Keyword)iGroupElem;

      // The hex parse above does not accept a "0x" prefix, so the prefix is stripped and the parse
      // is tried again.
      if (kw.StartsWith("0x"))
      {
        kw = kw.Remove(0, 2);

        if (int.TryParse(kw, System.Globalization.NumberStyles.HexNumber, null, out iGroupElem))
          return (Keyword)iGroupElem;

        return null;
      }

      // Names match the enum case-insensitively.
      if (Enum.TryParse<Keyword>(kw, true, out var theEnum))
        return theEnum;

      return null;
    }

    internal static List<Keyword> ParseKeywordPath(string str)
    {
      var idx = new List<Keyword>();
      var separators = new[] { "." };
      // Only one separator is used. A comma takes priority over "%2C", and "%2C" over ".". So
      // "00400275.00321060" splits on dots, but a string holding any comma splits only on commas.
      if (str.Contains("%2C")) separators = new[] { "%2C" };
      if (str.Contains(",")) separators = new[] { "," };
      var parts = str.Split(separators, StringSplitOptions.None);
      for (int i = 0; i < parts.Length; ++i)
      {
        var keyword = ParseKeyword(parts[i]);
        // Parts that do not parse are dropped silently, so the list can be shorter than the path.
        if (keyword != null) idx.Add(keyword.Value);
      }
      return idx;
    }

    internal static void AddWarnings(HttpResponseMessage responseMessage, List<string> ErrorMessages)
    {
      foreach (var error in ErrorMessages)
      {
        // Each message becomes its own Warning header with code 299 and agent "SERVICE". The text
        // is wrapped in quotes because the warn-text must be a quoted string.
        responseMessage.Headers.Warning.Add(new WarningHeaderValue(299, "SERVICE", "\"" + error + "\""));
      }
    }
  }
}
