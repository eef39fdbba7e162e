using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq;

namespace WelroVo.DicomWeb
  {
  public static class RestfulRequest
    {

    /// <summary>
    /// The first part decides the shape: if it is multipart, every part is wrapped in one related
    /// body, otherwise exactly one part is allowed.
    /// </summary>
    internal static HttpContent BuildContent(WebContent data)
      {
      MultipartContent content;

      // Throws if Parts is empty, because index 0 is read before any count check.
      if (data.Parts[0].ContentType2.Multi)
        {
        content = new MultipartContent("related");

        foreach (WebContent.ContentPart part in data.Parts)
          content.Add(PackDICOM(part));

        return content;
        }

      if (data.Parts.Count == 1)
        return PackDICOM(data.Parts[0]);

      // A single part body cannot carry more than one part, so two or more non-multipart parts are
      // refused.
      throw new Exception("Single part response must have one part");
      }

    public static HttpContent PackDICOM(WebContent data)
      {
      MultipartContent content;
   
      // For non-multipart data only the first part is sent and any further parts are dropped.
      if (!data.MultiPart)
        return PackDICOM(data.Parts.First());

      content = new MultipartContent("related");
      // Headers go on after the multipart body is created so that its Content-Type already exists
      // to take the extra parameters.
      ToHttpHeader(content, data);

      foreach (WebContent.ContentPart part in data.Parts)
        content.Add(PackDICOM(part));

      return content;
      }



    private static HttpContent PackDICOM(WebContent.ContentPart part)
      {
      //File and stream content both write content directly into the stream.
      //String content write the string representation of the content into the stream.
      //If you need to have an asynchronous operation to get the content, use ObjectContent or PushStreamContent.

      PushStreamContent content = new PushStreamContent((Stream, HttpContent, TransportContext) =>
                {
                // The part is written only when the body is sent, so it must still be valid at
                // that moment.
                part.WriteData2(Stream); 
                // Closing the stream marks the end of this part; without it the push content never
                // completes.
                Stream.Close();
                }, part.ContentType2.ToMediaType(false, false));
    
      if (part.ContentLocation2 != null)
        content.Headers.ContentLocation = part.ContentLocation2;
      return content;
      }

    private static void ToHttpHeader(HttpContent content, WebContent data)
      {
      if (data.ContentLocation!=null)
        content.Headers.ContentLocation = data.ContentLocation;

      foreach (var kvp in data.ContentParameters) // can't use Parameters Collection because it adds quotes
        content.Headers.ContentType.Parameters.Add(new NameValueHeaderValue(kvp.Key, "\"" + kvp.Value + "\""));
      }
    }
  }
