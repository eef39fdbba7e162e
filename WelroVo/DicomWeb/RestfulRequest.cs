/*
 * Turns WebContent into HttpContent for sending. Each part becomes a PushStreamContent carrying
 * the part's media type and optional Content-Location, and its body is produced later by the
 * part's Writer delegate. BuildContent decides on multipart/related from the first part's Multi
 * flag, while PackDICOM uses the WebContent's MultiPart flag and also copies top-level headers
 * onto the wrapper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
namespace WelroVo.DicomWeb
{
public static class RestfulRequest
{
    internal static HttpContent BuildContent(WebContent content)
    {
        // Only the first part decides the layout, and no parts or a null media type counts as
        // single part.
        WebContent.ContentPart first = content.Parts.FirstOrDefault();
        bool? multi = null;
        if (first != null && first.MediaType != null)
        {
            multi = first.MediaType.Multi;
        }
        if (multi.GetValueOrDefault())
        {
            MultipartContent multipartContent = new MultipartContent("related");
            foreach (WebContent.ContentPart part in content.Parts)
            {
                multipartContent.Add(RestfulRequest.BuildPartContent(part));
            }
            return multipartContent;
        }
        // With no parts, or two parts whose first is not Multi, this check fails and the exception
        // follows.
        if (content.Parts.Count == 1)
        {
            return RestfulRequest.BuildPartContent(content.Parts[0]);
        }
        throw new DicomException(999, "Single part response must have one part, perhaps the Accept header is missing in the request");
    }

    public static HttpContent PackDICOM(WebContent data)
    {
        if (!data.MultiPart)
        {
            // Any parts after the first are dropped, and empty Parts makes First throw.
            return RestfulRequest.BuildPartContent(data.Parts.First());
        }
        MultipartContent multipartContent = new MultipartContent("related");
        RestfulRequest.ApplyHeaders(multipartContent, data);
        foreach (WebContent.ContentPart part in data.Parts)
        {
            multipartContent.Add(RestfulRequest.BuildPartContent(part));
        }
        return multipartContent;
    }

    private static HttpContent BuildPartContent(WebContent.ContentPart part)
    {
        RestfulRequest.PartWriter writer = new RestfulRequest.PartWriter();
        writer.Part = part;
        // WriteTo runs when the content is serialized, not here, so part.Writer is called at send
        // time.
        PushStreamContent result = new PushStreamContent(new Action<Stream, HttpContent, TransportContext>(writer.WriteTo), writer.Part.MediaType.ToMediaType(false, false));
        if (writer.Part.Location != null)
        {
            result.Headers.ContentLocation = writer.Part.Location;
        }
        return result;
    }

    private static void ApplyHeaders(HttpContent httpContent, WebContent content)
    {
        if (content.ContentLocation != null)
        {
            httpContent.Headers.ContentLocation = content.ContentLocation;
        }
        foreach (KeyValuePair<string, string> current in content.ContentParameters)
        {
            // Values are quoted, so type with value application/dicom becomes
            // type="application/dicom".
            httpContent.Headers.ContentType.Parameters.Add(new NameValueHeaderValue(current.Key, "\"" + current.Value + "\""));
        }
    }

    private sealed class PartWriter
    {
        public WebContent.ContentPart Part;

        internal void WriteTo(Stream stream, HttpContent content, TransportContext context)
        {
            this.Part.Writer(stream);
            // Closing the stream tells PushStreamContent the body is complete.
            stream.Close();
        }
    }
}
}
