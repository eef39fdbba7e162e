/*
 * Serves WADO-RS metadata by raising a retrieve event with its metadata flag set. Before the
 * response is built, it adjusts image datasets so that their pixel data can be referenced through
 * the server's bulk data URI.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net;
using System.Web.Http;
using WelroVo.Internal;

namespace WelroVo.DicomWeb.Internal
{
    public class WadoRSMetaDataController: RestfulController
    {
        public HttpResponseMessage Get(int ServerIndex, string level, string studyuid, string seriesuid = null, string instanceuid = null, string frames = null)
        {
            IEnumerable<DicomDataSet> dsc;
            DicomWebServer server = DicomWebServer.FromIndex(ServerIndex);
            if (string.IsNullOrEmpty(studyuid)) return new HttpResponseMessage(HttpStatusCode.BadRequest);
            // The media type chosen from the client's accepted list supplies the transfer syntax
            // passed to the handler.
            MediaTypeList metaDataset = MediaTypeList.Accepted(SupportedMediaTypes.Requested(true, true));
            WadoEventArgs e = new WadoEventArgs(level, SelectMediaType(metaDataset).TransferSyntax, true, studyuid, seriesuid, instanceuid, frames);
            server.RaiseEvent(e);
            dsc = e.ResultDataSets;
            foreach (DicomDataSet dataset in dsc)
            {
                // Rows marks an image dataset. If the handler left out Pixel Data, an empty
                // element is added so that the attribute still appears in the metadata and can
                // point to bulk data.
                if (dataset[Enums.Keyword.Rows].Exists && !dataset[Enums.Keyword.PixelData].Exists) dataset.Add(Enums.Keyword.PixelData, null);
            }
            return CreateResponse(dsc, dataset => MediaTypeList.ForMetadata(SupportedMediaTypes.Requested(true, true)), null, SelectMediaType, server.BulkDataUri);
        }
    }
}
