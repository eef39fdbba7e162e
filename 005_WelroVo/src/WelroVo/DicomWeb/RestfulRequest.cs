/*
 * Turns outgoing WebContent into HttpContent: multipart content becomes one multipart/related body
 * holding a packed part per entry in Parts, otherwise the content is packed as a single part. Each
 * part is streamed lazily, so WriteData runs only when the body is actually sent, and PackHeader
 * copies parameters and location onto both the container and each part.
 */
using System.Net;
using System.Net.Http;
using System.IO;
using System.Net.Http.Headers;

namespace WelroVo.DicomWeb
{
    public static class RestfulRequest
    {
        public static HttpContent PackDICOM(WebContent data)
        {
            if (data.MultiPart)
            {
                var packedContent = new MultipartContent("related");
                // The container's own ContentParameters land on the multipart/related content
                // type.
                PackHeader(packedContent, data);

                foreach (var pc in data.Parts)
                {
                    packedContent.Add(PackPart(pc));
                }

                return packedContent;
            }

            return PackPart(data);
        }

        static HttpContent PackPart(WebContent WC)
        {
            var HC = new PushStreamContent((Stream S, HttpContent c, TransportContext tc) =>
            {
                WC.WriteData(S);
                // Closing the stream tells PushStreamContent that the body is complete; without it
                // the send would not finish.
                S.Close();
            }, WC.ContentType);

            PackHeader(HC, WC);
            return HC;
        }

        static void PackHeader(HttpContent HC, WebContent WC)
        {
            foreach (var attribute in WC.ContentParameters)
                HC.Headers.ContentType.Parameters.Add(new NameValueHeaderValue(attribute.Key, "\"" + attribute.Value + "\""));

            if (WC.ContentLocation != null)
                HC.Headers.ContentLocation = WC.ContentLocation;
        }
    }
}
