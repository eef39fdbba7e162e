/*
 * Sends a collection of DICOM data sets to a DICOMweb server as one multipart POST to the base
 * URL's "/studies" path and reads back the reply. Store builds the multipart body, with each
 * part's content type chosen by EncoderFor. For https addresses it sets up TLS and an optional
 * client certificate. It then adds any extra headers and a security token, posts synchronously and
 * keeps the response in Result.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Web;
using System.Xml;
using System.Xml.Schema;
using System.Net.Http;
using System.Linq;
using WelroVo.DicomWeb;
using System.Security.Authentication;

namespace WelroVo.DicomWeb
{
	public class StowWebClient : DicomWebClient
	{
		public StowWebClient(string Destination) : base(Destination) {}

		public DicomDataSet Store(DicomDataSetCollection DataSets, DicomDataEncoding Encoding, string TransferSyntax)
		{
            WebContent multipart = WebContent.For(DataSets,
                ds => EncoderFor(Encoding, TransferSyntax),
                (multi, boundary) => new PartContentType(ContentType.ForTransferSyntax(multi ? TransferSyntax : "")),
                null,
                Encoder.DeriveName);
            HttpClientHandler handler = null;
            // Only addresses starting with "https" get a custom handler, limited to TLS 1.2; any
            // other address uses a default HttpClient.
            if (BaseUrl.StartsWith("https"))
            {
                handler = new HttpClientHandler()
                {
                    SslProtocols = SslProtocols.Tls12,
                    ServerCertificateCustomValidationCallback = ServerCertificateCustomValidationCallback,
                };
                if (!string.IsNullOrEmpty(CertFile))
                {
                    handler.ClientCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(CertFile, CertPassword));
                    handler.CheckCertificateRevocationList = false;
                    handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                }
            }
            using HttpClient httpClient = handler != null ? new HttpClient(handler) : new HttpClient();
            if (ExtraHeaders.Any())
                foreach (KeyValuePair<string, string> theHeader in ExtraHeaders)
                    httpClient.DefaultRequestHeaders.Add(theHeader.Key, theHeader.Value);

            AddSecurityToken(httpClient, RestfulResponse.XMLResponseMultiPart, null);

			// Blocks on the task's Result, so Store is synchronous and the raw response stays in
			// Result for callers.
			Result = httpClient.PostAsync(BaseUrl + "/studies", RestfulRequest.ToHttpContent(multipart) as MultipartContent).Result;

            // The reply's media type decides how the body is parsed, and only the first parsed
            // data set is returned.
            return DicomDataSetCollection.Open(Result.Content.ReadAsStreamAsync().Result, Result.Content.Headers.ContentType.MediaType)[0];
        }

        private PartContentType EncoderFor(DicomDataEncoding A_0, string A_1)
        {
            // Pairs the given transfer syntax with application/dicom+json, application/dicom or
            // application/dicom+xml; any other encoding value throws.
            switch (A_0)
            {
                case DicomDataEncoding.Json:
                    return new PartContentType(new ContentType("application/dicom+json", A_1));
                case DicomDataEncoding.NativeDicom:
                    return new PartContentType(new ContentType("application/dicom", A_1));
                case DicomDataEncoding.Xml:
                    return new PartContentType(new ContentType("application/dicom+xml", A_1));
                default:
                    throw new Exception("No format selected");
            }
        }
    }
}
