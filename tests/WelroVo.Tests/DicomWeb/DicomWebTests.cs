using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Web.Http.SelfHost;
using WelroVo.DicomWeb;
using WelroVo.Enums;
using Xunit;

namespace WelroVo.Tests.DicomWeb
{
    // The library's clients against its own DicomWebServer, hosted as the README's example does.
    // Paths that write or read Part 10 (DicomDataSet.Write/Read) meet the licence check, so the
    // instances travel as DICOM JSON, and native retrieval answers from a file (ReturnData(paths)).
    public class DicomWebTests
    {
        private static DicomDataSet Instance(string sop)
        {
            DicomDataSet ds = Support.SyntheticImages.Mono8(4, 4, Enumerable.Range(0, 16).Select(i => (byte)(i * 16)).ToArray(), sop);
            ds.Add(Keyword.PatientID, "PID1");
            ds.Add(Keyword.PatientName, "Doe^John");
            return ds;
        }

        private static void Host(Action<DicomWebServer> handlers, Action<string> run)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string baseUri = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            HttpSelfHostConfiguration config = new HttpSelfHostConfiguration(baseUri);
            DicomWebServer server = new DicomWebServer();
            server.Configure(config, baseUri, "dicomweb", "dicomweb", "dicomweb", "workitems", "bulk");
            handlers(server);
            using (HttpSelfHostServer host = new HttpSelfHostServer(config))
            {
                host.OpenAsync().Wait();
                run(baseUri);
            }
        }

        [Fact]
        public void StowHandsPostedInstancesToTheHandlerAndAnswersTheirReferences()
        {
            DicomDataSetCollection received = null;
            Host(server => server.StowReceived += e =>
            {
                received = e.DataSets;
                foreach (DicomDataSet ds in e.DataSets)
                    e.SetSuccess(ds);
            }, url =>
            {
                WebContent body = WebContent.CreateFromDataSets(new[] { Instance("1.2.3.1.1"), Instance("1.2.3.1.2") },
                    ds => new ContentTypeList(new ContentType("application/dicom+json", null, null, true)), null, null, null);
                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Accept.ParseAdd("application/dicom+json");
                HttpResponseMessage response = client.PostAsync(url + "/dicomweb/studies", RestfulRequest.BuildContent(body)).Result;

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                DicomDataSet answer = DicomDataSetCollection.ParseByMediaType(response.Content.ReadAsStreamAsync().Result, "application/dicom+json")[0];
                Assert.Equal(new[] { "1.2.3.1.1", "1.2.3.1.2" }, ((DicomDataSetCollection)answer[Keyword.ReferencedSOPSequence].Value).Select(d => d[Keyword.ReferencedSOPInstanceUID].Value));
            });
            Assert.Equal(new[] { "1.2.3.1.1", "1.2.3.1.2" }, received.Select(d => d.InstanceUID));
            Assert.Equal("Doe^John", received[1][Keyword.PatientName].Value);
        }

        [Fact]
        public void QidoFindsStudiesByPatientIdAsDicomJson()
        {
            string asked = null;
            Host(server => server.QidoReceived += e =>
            {
                asked = e.QueryDataSet()[Keyword.PatientID].Value as string;
                e.ReturnData(new DicomDataSetCollection { Instance("1.2.3.1.1"), Instance("1.2.3.1.2") });
            }, url =>
            {
                QidoWebClient client = new QidoWebClient(url + "/dicomweb");
                DicomDataSet query = new DicomDataSet();
                query.Add(Keyword.PatientID, "PID1");

                DicomDataSetCollection found = client.Query(query, QueryLevel.STUDY);

                Assert.Equal("application/dicom+json", client.Result.Content.Headers.ContentType.MediaType);
                Assert.Equal(new[] { "1.2.3.1.1", "1.2.3.1.2" }, found.Select(d => d.InstanceUID));
            });
            Assert.Equal("PID1", asked);
        }

        [Fact]
        public void WorklistQueryReturnsTheHandlersWorkItems()
        {
            Host(server => server.WorklistReceived += e =>
            {
                DicomDataSet item = new DicomDataSet();
                item.Add(Keyword.SOPInstanceUID, "1.2.9");
                item.Add(Keyword.PatientID, e.QueryDataSet()[Keyword.PatientID].Value);
                e.Results = new DicomDataSetCollection { item };
                e.SetSuccess();
            }, url =>
            {
                DicomDataSet query = new DicomDataSet();
                query.Add(Keyword.PatientID, "PID1");

                DicomDataSet found = new WelroVo.DicomWeb.WebClient.WorkItemWebClient(url).Query(query).Single();

                Assert.Equal("1.2.9", found.InstanceUID);
                Assert.Equal("PID1", found[Keyword.PatientID].Value);
            });
        }

        [Fact]
        public void StateChangeTakesTheTransactionUidFromTheUrl()
        {
            string transaction = null;
            Host(server => server.WorklistReceived += e =>
            {
                transaction = e.WorkItem[Keyword.TransactionUID].Value as string;
                e.SetSuccess();
            }, url =>
            {
                DicomDataSet state = new DicomDataSet();
                state.Add(Keyword.ProcedureStepState, "IN PROGRESS");
                WebContent body = WebContent.CreateFromDataSets(new[] { state },
                    ds => new ContentTypeList(new ContentType("application/dicom+json", null, null, true)), null, null, null);
                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Accept.ParseAdd("application/dicom+json");
                HttpResponseMessage response = client.PutAsync(url + "/workitems/1.2.9.1/state", RestfulRequest.BuildContent(body)).Result;

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            });
            Assert.Equal("1.2.9.1", transaction);
        }

        [Fact]
        public void WorkItemRetrieveAnswersTheStatusTheHandlerSets()
        {
            Host(server => server.WorklistReceived += e =>
            {
                DicomDataSet item = new DicomDataSet();
                item.Add(Keyword.SOPInstanceUID, e.WorkItemUID);
                e.Results = new DicomDataSetCollection { item };
                if (e.WorkItemUID == "1.2.9.1") e.SetSuccess();
                else e.SetFailed(0xC307, "locked");
            }, url =>
            {
                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Accept.ParseAdd("application/dicom+json");

                Assert.Equal(HttpStatusCode.OK, client.GetAsync(url + "/workitems/1.2.9.1").Result.StatusCode);
                Assert.Equal(HttpStatusCode.InternalServerError, client.GetAsync(url + "/workitems/1.2.9.2").Result.StatusCode);
            });
        }

        [Fact]
        public void WadoRetrievesAnInstanceAsMultipartDicom()
        {
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, Support.Part10.Write(Instance("1.2.3.1.1")));
            try
            {
                Host(server => server.WadoReceived += e => e.ReturnData(new[] { file }), url =>
                {
                    HttpClient client = new HttpClient();
                    client.DefaultRequestHeaders.Accept.ParseAdd("multipart/related; type=\"application/dicom\"");
                    HttpResponseMessage response = client.GetAsync(url + "/dicomweb/studies/1.2.3/series/1.2.3.1/instances/1.2.3.1.1").Result;
                    List<HttpContent> parts = new List<HttpContent>();
                    RestfulResponse.ForEachPart(response.Content, parts.Add);

                    Assert.Equal("multipart/related", response.Content.Headers.ContentType.MediaType);
                    Assert.Equal("application/dicom", parts.Single().Headers.ContentType.MediaType);
                    byte[] part10 = parts[0].ReadAsByteArrayAsync().Result;
                    Assert.Equal("DICM", System.Text.Encoding.ASCII.GetString(part10, 128, 4));
                    Assert.Equal(File.ReadAllBytes(file), part10);
                });
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void RenderedRequestReturnsAnImage()
        {
            Host(server => server.WadoReceived += e => e.ReturnData(new[] { Instance(e.InstanceUID) }, false), url =>
            {
                Dictionary<System.Net.Http.Headers.HttpContentHeaders, byte[]> parts = new WadoWebClient(url + "/dicomweb").RetrieveRendered("1.2.3", "1.2.3.1", "1.2.3.1.1");

                Assert.Equal("image/jpeg", parts.Single().Key.ContentType.MediaType);
                using (Bitmap image = new Bitmap(new MemoryStream(parts.Single().Value)))
                    Assert.Equal(new Size(4, 4), image.Size);
            });
        }

        [Fact]
        public void BulkDataRouteReturnsThePixelDataPutIn()
        {
            Host(server => server.WadoReceived += e => e.ReturnData(new[] { Instance(e.InstanceUID) }, false), url =>
            {
                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.Accept.ParseAdd("multipart/related; type=\"application/octet-stream\"");
                HttpResponseMessage response = client.GetAsync(url + "/bulk/1.2.3/1.2.3.1/1.2.3.1.1/7FE00010").Result;
                List<HttpContent> parts = new List<HttpContent>();
                RestfulResponse.ForEachPart(response.Content, parts.Add);

                Assert.Equal("application/octet-stream", parts.Single().Headers.ContentType.MediaType);
                Assert.Equal(Enumerable.Range(0, 16).Select(i => (byte)(i * 16)), parts[0].ReadAsByteArrayAsync().Result);
            });
        }

        [Fact]
        public void BulkDataAnsweredWithAnErrorStatusIsNotTakenAsTheValue()
        {
            Host(server => server.WadoReceived += e => e.ReturnError(HttpStatusCode.NotFound, "no instance " + e.InstanceUID), url =>
            {
                DicomDataSet ds = new DicomDataSet();
                ds.Add(Keyword.EncapsulatedDocument, new byte[0]);
                ds[Keyword.EncapsulatedDocument].BulkDataUri = url + "/bulk/1.2.3/1.2.3.1/1.2.3.1.1/00420011";

                Assert.Equal(714, Assert.Throws<DicomException>(() => ds.GetAllURIBulkData()).Code);
            });
        }

        [Fact]
        public void SinglePartJsonContentWritesTheDataSets()
        {
            WebContent content = new WebContent(new DicomDataSetCollection { Instance("1.2.3.1.1") }, new ContentType("application/json", null), null, false, null);
            MemoryStream json = new MemoryStream();
            content.WriteData(json);
            json.Position = 0;
            DicomDataSetCollection written = new DicomDataSetCollection();
            written.ReadJson(json);

            Assert.Equal("1.2.3.1.1", written.Single().InstanceUID);
        }

        [Fact]
        public void SinglePartJsonContentLeavesSinglePartDicomJsonNegotiable()
        {
            new WebContent(new DicomDataSetCollection { Instance("1.2.3.1.1") }, new ContentType("application/json", null), null, false, null);

            Assert.Contains(ContentTypeList.ParseMediaTypes(new[] { "1.2.840.10008.1.2.1" }), ct => ct.Type == "application/dicom+json" && !ct.Multi);
        }

        [Fact]
        public void SinglePartDicomContentKeepsBinaryValuesInline()
        {
            DicomDataSet ds = Instance("1.2.3.1.1");
            WebContent content = new WebContent(new DicomDataSetCollection { ds }, new ContentType("application/dicom", null), null, true, sp => new Uri("http://host/bulk/1"));

            Assert.Null(ds[Keyword.PixelData].BulkDataUri);
            Assert.Single(content.Parts);
        }

        [Fact]
        public void PngContentLabelsItsPartsPng()
        {
            WebContent content = new WebContent(new DicomDataSetCollection { Instance("1.2.3.1.1") }, new ContentType("multipart/related", "image/png"), null, false, null);
            List<HttpContent> parts = new List<HttpContent>();
            RestfulResponse.ForEachPart(RestfulRequest.BuildContent(content), parts.Add);

            Assert.Equal("image/png", parts.Single().Headers.ContentType.MediaType);
            using (Bitmap image = new Bitmap(new MemoryStream(parts[0].ReadAsByteArrayAsync().Result)))
                Assert.Equal(ImageFormat.Png.Guid, image.RawFormat.Guid);
        }

        [Fact]
        public void UnknownStudyAnswersTheStatusTheHandlerSets()
        {
            Host(server => server.WadoReceived += e => e.ReturnError(HttpStatusCode.NotFound, "no study " + e.StudyUID), url =>
            {
                DicomException error = Assert.Throws<DicomException>(() => new WadoWebClient(url + "/dicomweb").RetrieveMetaData("9.9"));
                Assert.Contains("NotFound", error.Message);
            });
        }
    }
}
