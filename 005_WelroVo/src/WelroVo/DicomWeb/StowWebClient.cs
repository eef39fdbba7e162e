/*
 * Uploads a dataset collection with a DICOMweb STOW-RS POST to {Destination}/studies as multipart
 * content. Each part is typed by the chosen encoding and transfer syntax, and bulk data is
 * referenced through URIs from the BulkData handler. The reply is parsed in the format its
 * Content-Type names, and its first dataset is returned.
 */
using WelroVo.Enums;
using System;
using System.Net.Http;
using System.Net.Http.Headers;

namespace WelroVo.DicomWeb
{
    public class StowWebClient : DicomWebClient
    {
        public StowWebClient(string Destination) : base(Destination) { }

        public DicomDataSet Store(DicomDataSetCollection DataSets, DicomDataEncoding Encoding, string TransferSyntax)
        {
            var model = DataSets.ToModel(
                    d => MimeType(Encoding, TransferSyntax),
                    (b, s) => new HttpAcceptTypes(HttpAcceptType.BulkData(b ? TransferSyntax : "")),
                    null,
                    BulkData.GetUri);
            var client = new HttpClient();

            try
            {
                SetupClient(client, DataSetConverter.DicomResponseOnly, null);
                // A non-success status throws when assigned to Result, so the reply is parsed only
                // after a successful post.
                Result = client.PostAsync(Destination + "/studies", model.ToMultipart() as MultipartContent).Result;
                var response = DicomDataSetCollection.FromStream(Result.Content.ReadAsStreamAsync().Result, Result.Content.Headers.ContentType.MediaType);

                return response[0];
            }
            finally
            {
                client?.Dispose();
            }
        }

        /// <summary>
        /// Maps each encoding to its DICOM media type with the transfer syntax as a parameter,
        /// leaving the weight null.
        /// </summary>
        HttpAcceptTypes MimeType(DicomDataEncoding Encoding, string TransferSyntax)
        {
            switch (Encoding)
            {
                case DicomDataEncoding.Json:
                    return new HttpAcceptTypes(new HttpAcceptType("application/dicom+json", TransferSyntax, null, true));
                case DicomDataEncoding.NativeDicom:
                    return new HttpAcceptTypes(new HttpAcceptType("application/dicom", TransferSyntax, null, true));
                case DicomDataEncoding.Xml:
                    return new HttpAcceptTypes(new HttpAcceptType("application/dicom+xml", TransferSyntax, null, true));
                default:
                    throw new Exception("No format selected");
            }
        }
    }
}
