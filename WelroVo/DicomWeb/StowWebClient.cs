using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Xml;
using System.Xml.Serialization;

namespace WelroVo.DicomWeb
{
  /// <summary>
  /// A class to upload DICOM datasets using a RESTful API to an HTTP server.
  /// </summary>
  public class StowWebClient : DicomWebClient
  {

    /// <summary>
    /// Creates a new instance with the given STOW-RS service as the destination for DICOM data.
    /// </summary>
    /// <param name="Destination">The base URL of the STOW-RS service.</param>
    public StowWebClient(string Destination)
      : base(Destination)
    {
    }

    /// <summary>
    /// Stores a set of Dicom datasets.
    /// </summary>
    /// <param name="DataSets">Any number of Dicom datasets.</param>
    /// <param name="Encoding">The encoding in which the datasets are sent.</param>
    /// <param name="TransferSyntax">The transfer syntax of the sent data.</param>
    /// <seealso cref="WelroVo.DicomDataSetCollection" />
    /// <returns>A status of this operation.</returns>
    public DicomDataSet Store(DicomDataSetCollection DataSets, DicomDataEncoding Encoding, string TransferSyntax)
    {
      // Every dataset gets the same content type from the chosen encoding and transfer syntax;
      // paths are built through Encoder.
      WebContent content = WebContent.CreateFromDataSets(DataSets, dataSet => CreateContentTypes(Encoding, TransferSyntax),
          (multipart, name) => new ContentTypeList(ContentType.ParseMulti(multipart ? TransferSyntax : "")),
          null, path => Encoder.BuildPath(path));

      using (HttpClient client = new HttpClient())
      {
        // Passing null means the Accept header carries no transfer syntax.
        ConfigureAcceptHeaders(client, RestfulResponse.XMLResponseMultiPart, null);
        // Assigning Result throws on an unsuccessful reply, so the response is never read in that
        // case.
        Result = client.PostAsync(BaseAddress + "/studies",
            RestfulRequest.BuildContent(content) as MultipartContent).Result;
        // Only the first dataset of the parsed reply is returned, as the status of the whole
        // upload.
        return DicomDataSetCollection.ParseByMediaType(Result.Content.
            ReadAsStreamAsync().Result, Result.Content.
            Headers.ContentType.MediaType)[0];
      }
    }

    /// <summary>
    /// Each part is marked true, unlike the false used for single-part JSON in ApplyAcceptHeaders.
    /// </summary>
    ContentTypeList CreateContentTypes(DicomDataEncoding encoding, string transferSyntax)
    {
      switch (encoding)
      {
        case DicomDataEncoding.Json:
          return new ContentTypeList(new ContentType("application/dicom+json", transferSyntax, null, true));

        case DicomDataEncoding.NativeDicom:
          return new ContentTypeList(new ContentType("application/dicom", transferSyntax, null, true));

        case DicomDataEncoding.Xml:
          return new ContentTypeList(new ContentType("application/dicom+xml", transferSyntax, null, true));

        // Any encoding other than Json, NativeDicom or Xml fails before a request is made.
        default:
          throw new Exception("No format selected");
      }
    }

  }
}
