using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Xml.Schema;

namespace WelroVo.DicomWeb
{
  /// <summary>
  /// Base class for clients making RESTful calls to the Dicom web
  /// </summary>
  public abstract class DicomWebClient
  {
    internal string BaseUrl;
    HttpResponseMessage result;
    PathSegment encoder = new PathSegment("cid:", 2000);
    /// <summary>
    /// Both formats start at full weight 1, so by default JSON and XML are accepted equally.
    /// </summary>
    float jsonResponseWeight = 1, xmlResponseWeight = 1;
    /// <summary>
    /// Creates a new instance with the given web service as the destination
    /// </summary>
    /// <param name="BaseURL">The base URL for the web service</param>
    internal DicomWebClient(string BaseURL)
    {
      BaseUrl = BaseURL;
    }

    /// <summary>
    /// An object for encoding URLs
    /// </summary>
    internal PathSegment Encoder
    {
      get { return encoder; }

      set { encoder = value; }
    }

    /// <summary>
    /// The weight to apply to the requested JSON format response (0 to 1).
    /// </summary>
    public float JsonResponseWeight
    {
      get { return jsonResponseWeight; }

      set { jsonResponseWeight = value; }
    }

    /// <summary>
    /// The weight to apply to the requested XML format response (0 to 1).
    /// </summary>
    public float XmlResponseWeight
    {
      get { return xmlResponseWeight; }

      set { xmlResponseWeight = value; }
    }

    /// <summary>
    /// The response to the Web request.
    /// </summary>
    public System.Net.Http.HttpResponseMessage Result
    {
      get { return result; }

      internal set
      {
        // A reply that is not a success status throws here before it is stored, so Result only
        // ever holds a successful response.
        EnsureSuccess(value);

        result = value;
      }
    }

    internal void EnsureSuccess(System.Net.Http.HttpResponseMessage response)
    {
      if (!response.IsSuccessStatusCode)
        throw new DicomException(999, string.Format(
            "Web call failed.\r\nCode is: {0}\r\nError message is: {1}",
            response.StatusCode, response.ReasonPhrase));
    }

    internal void ApplyAcceptHeaders(HttpClient client, bool multipart, List<string> transferSyntaxes)
    {
      ContentTypeList types = new ContentTypeList();

      // A null or empty list becomes a single null entry so the loop below still runs once and
      // adds formats with no transfer syntax.
      if (transferSyntaxes == null)
        transferSyntaxes = new List<string> { null };
      else
        if (transferSyntaxes.Count == 0)
          transferSyntaxes = new List<string> { null };

      foreach (string transferSyntax in transferSyntaxes)
      {
        // A weight of zero or less leaves that format out of the Accept header entirely.
        if (JsonResponseWeight > 0)
          types.Add(new ContentType(ContentTypes.JsonSinglePart.
              MainType, transferSyntax, JsonResponseWeight, false));
        if (XmlResponseWeight > 0)
          types.Add(new ContentType(ContentTypes.DicomXML.
              SubType, transferSyntax, XmlResponseWeight, multipart));
      }

      // Existing Accept headers are replaced only when at least one format was built; with both
      // weights at zero the client's headers stay untouched.
      if (types.Any())
      {
        client.DefaultRequestHeaders.Accept.Clear();
        types.AddAcceptHeaders(client);
      }
    }

  }
}
