using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using WelroVo.Enums;
using Xunit;

namespace WelroVo.Tests.Network
{
    // The library as a client of dcmtk peers.
    public class ClientTests
    {
        private const string QrConfig = "NetworkTCPPort = {port}\nMaxPDUSize = 16384\nMaxAssociations = 16\nHostTable BEGIN\ndest = (DEST, localhost, {dest})\nHostTable END\nVendorTable BEGIN\nVendorTable END\nAETable BEGIN\nQRSCP {dir} RW (10, 100mb) {peers}\nAETable END\n";

        private static Peer Archive(string peers = "ANY", int destination = 1)
        {
            Peer archive = new Peer();
            string config = archive.File("qr.cfg", QrConfig.Replace("{peers}", peers).Replace("{dest}", destination.ToString()));
            return archive.Start("dcmqrscp", "-c " + config);
        }

        private static DicomDataSet Store(Peer peer, string calledAe)
        {
            DicomDataSet image = Net.Image();
            using (DicomAssociation association = Net.Open(peer.Port, calledAe, Net.CT))
            {
                association.SendInstances(image);
                Assert.Equal(0, association.LastStatus);
            }
            return image;
        }

        [Fact]
        public void EchoSucceedsAndClosedPortFails()
        {
            using (Peer storescp = new Peer().Start("storescp", "{port}"))
            using (DicomAssociation association = Net.Open(storescp.Port, "ANY", (string)DicomUIDs.SOPClasses.Verification))
                Assert.Equal(0, association.Echo());

            DicomAssociation closed = new DicomAssociation();
            SocketException error = Assert.Throws<SocketException>(() => Net.Open(closed, Peer.FreePort(), "ANY"));
            Assert.Equal(SocketError.ConnectionRefused, error.SocketErrorCode);
        }

        [Fact]
        public void EchoOverAStreamWithNoSocket()
        {
            using (Peer storescp = new Peer().Start("storescp", "{port}"))
            using (TcpClient client = new TcpClient("127.0.0.1", storescp.Port))
            using (DicomAssociation association = new DicomAssociation())
            {
                association.RequestedContexts.Add((string)DicomUIDs.SOPClasses.Verification);
                association.PrepareConnection().Connect("", 0, null, client.GetStream(), "SCU", "ANY", UidString.FromString(""), AddressFamily.InterNetwork, association.OnInitiateTls, "");
                Assert.Equal(0, association.Echo());
            }
        }

        [Fact]
        public void EchoOverTlsWithACertificateMadeByTheTest()
        {
            Peer storescp = new Peer();
            int exitCode;
            Peer.Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=localhost -keyout " + storescp.Dir + "/key.pem -out " + storescp.Dir + "/cert.pem", out exitCode);
            using (storescp.Start("storescp", "+tls {dir}/key.pem {dir}/cert.pem -ic {port}"))
            using (DicomAssociation association = new DicomAssociation())
            {
                association.RequestedContexts.Add((string)DicomUIDs.SOPClasses.Verification);
                association.InitiateTls += (stream, host, port) =>
                {
                    SslStream tls = new SslStream(stream, false, (sender, certificate, chain, errors) => true);
                    tls.AuthenticateAsClient("localhost", null, SslProtocols.Tls12, false);
                    return tls;
                };

                Assert.Equal(0, Net.Open(association, storescp.Port, "ANY").Echo());
                Assert.IsType<SslStream>(association.SslStream);
            }
        }

        [Fact]
        public void CompressedInstanceStoredToUncompressedPeerReadsBackTheSame()
        {
            using (Peer storescp = new Peer().Start("storescp", "-od {dir} {port}"))
            {
                string plain = Net.Write(Net.Image(), Path.Combine(storescp.Dir, "plain.dcm"));
                string jpeg = Path.Combine(storescp.Dir, "jpeg.dcm"), expected = Path.Combine(storescp.Dir, "expected.dcm");
                int exitCode;
                Peer.Run("dcmcjpeg", "+el " + plain + " " + jpeg, out exitCode);
                Peer.Run("dcmdjpeg", jpeg + " " + expected, out exitCode);
                DicomDataSet compressed = Net.Read(jpeg);
                Assert.Equal("1.2.840.10008.1.2.4.57", compressed.OriginalTS);

                using (DicomAssociation association = Net.Open(storescp.Port, "ANY", Net.CT))
                {
                    association.SendInstances(compressed);
                    Assert.Equal(0, association.LastStatus);
                }

                string received = Directory.GetFiles(storescp.Dir, "CT.*").Single();
                Assert.Equal(Peer.Dump(expected), Peer.Dump(received));
            }
        }

        [Fact]
        public void FindReturnsTheStoredPatient()
        {
            using (Peer archive = Archive())
            {
                DicomDataSet image = Store(archive, "QRSCP");
                DicomQuery query = new DicomQuery { Root = QueryRoot.Study, Level = QueryLevel.STUDY };

                using (DicomAssociation association = Net.Open(archive.Port, "QRSCP", (string)DicomUIDs.SOPClasses.StudyRootQR_FIND))
                {
                    association.Find(QueryRoot.Study, query.QueryDataSet());

                    Assert.Equal(0, association.LastStatus);
                    DicomDataSet match = association.ReturnedIdentifiers.Single();
                    Assert.Equal("Net^Patient", match[Keyword.PatientName].String);
                    Assert.Equal(image.StudyUID, match[Keyword.StudyInstanceUID].String);
                }
            }
        }

        [Fact]
        public void MoveToTheLibrarysServerAndGetBringTheInstanceBack()
        {
            int destination = Peer.FreePort();
            using (TestServer server = Net.Listen(new TestServer(), destination))
            using (Peer archive = Archive("ANY", destination))
            {
                string moved = null;
                server.InstanceReceived += (s, e) => { moved = e.Instance.InstanceUID; e.Status = 0; };
                DicomDataSet image = Store(archive, "QRSCP");
                DicomDataSet request = new DicomDataSet();
                request.Add(Keyword.QueryRetrieveLevel, "STUDY");
                request.Add(Keyword.StudyInstanceUID, image.StudyUID);

                using (DicomAssociation association = Net.Open(archive.Port, "QRSCP", (string)DicomUIDs.SOPClasses.StudyRootQR_MOVE))
                {
                    association.Move(QueryRoot.Study, "DEST", request);
                    Assert.Equal(0, association.LastStatus);
                }
                Assert.Equal(image.InstanceUID, moved);

                // Without a destination the instance moves to the caller's own AE title.
                moved = null;
                DicomAssociation self = new DicomAssociation();
                self.RequestedContexts.Add((string)DicomUIDs.SOPClasses.StudyRootQR_MOVE);
                using (Net.Open(self, archive.Port, "QRSCP", "DEST"))
                {
                    self.Move((string)DicomUIDs.SOPClasses.StudyRootQR_MOVE, request);
                    Assert.Equal(0, self.LastStatus);
                }
                Assert.Equal(image.InstanceUID, moved);

                DicomAssociation get = new DicomAssociation();
                get.RequestedContexts.Add((string)DicomUIDs.SOPClasses.StudyRootQR_GET);
                get.RequestedContexts.Add(Net.CT).RequestorSCPRole = true;
                using (Net.Open(get, archive.Port, "QRSCP"))
                {
                    get.Get(QueryRoot.Study, request);
                    Assert.Equal(0, get.LastStatus);
                    Assert.Equal(image.InstanceUID, get.ReturnedInstances.Single().InstanceUID);
                }
            }
        }

        [Fact]
        public void SecondGetOnOneAssociationReturnsOnlyItsOwnInstances()
        {
            using (Peer archive = Archive())
            {
                DicomDataSet image = Store(archive, "QRSCP");
                DicomDataSet request = new DicomDataSet();
                request.Add(Keyword.QueryRetrieveLevel, "STUDY");
                request.Add(Keyword.StudyInstanceUID, image.StudyUID);

                DicomAssociation get = new DicomAssociation();
                get.RequestedContexts.Add((string)DicomUIDs.SOPClasses.StudyRootQR_GET);
                get.RequestedContexts.Add(Net.CT).RequestorSCPRole = true;
                using (Net.Open(get, archive.Port, "QRSCP"))
                {
                    get.Get(QueryRoot.Study, request);
                    get.Get(QueryRoot.Study, request);
                    Assert.Equal(0, get.LastStatus);
                    Assert.Equal(image.InstanceUID, get.ReturnedInstances.Single().InstanceUID);
                }
            }
        }

        // dcmprscp with one 1x1 film format; PrintOneImage prints one image to it in a new session.
        static Peer StartPrinter(Peer printer)
        {
            return printer.Start("dcmprscp", "-c " + printer.File("print.cfg", "[[GENERAL]]\n[PRINT]\nDirectory = {dir}\n[DATABASE]\nDirectory = {dir}\n[[COMMUNICATION]]\n[PRINTSCP]\nAetitle = PRINTSCP\nHostname = localhost\nPort = {port}\nType = LOCALPRINTER\nDisplayFormat = 1,1\nFilmSizeID = 8INX10IN\nMaxPDU = 32768\nSupports12Bit = true\n"));
        }

        static void PrintOneImage(Peer printer, DicomPrint print)
        {
            DicomDataSet image = Net.Image();
            foreach (Keyword keyword in new[] { Keyword.SOPClassUID, Keyword.SOPInstanceUID, Keyword.StudyInstanceUID, Keyword.SeriesInstanceUID, Keyword.PatientName, Keyword.PatientID, Keyword.Modality })
                image.Remove(keyword);
            print.Connection = Net.Open(printer.Port, "PRINTSCP", print.MetaSOPClass, (string)DicomUIDs.SOPClasses.BasicAnnotationBox);
            print.OpenSession();
            print.PrintImage(new DicomImage(image), true, false);
        }

        [Fact]
        public void PrintJobReachesDcmprscp()
        {
            Peer printer = new Peer();
            using (StartPrinter(printer))
            {
                DicomPrint print = new DicomPrint();
                PrintOneImage(printer, print);
                print.Close();

                Assert.Equal(0, print.Connection.LastStatus);
                Assert.Single(Directory.GetFiles(printer.Dir, "HG_*.dcm"));
            }
        }

        [Fact]
        public void SessionWhoseLastFilmIsFullIsPrinted()
        {
            Peer printer = new Peer();
            using (StartPrinter(printer))
            {
                DicomPrint print = new DicomPrint { PrintMode = DicomPrint.PrintingMode.SessionPrinting };
                PrintOneImage(printer, print);
                print.PrintSession();
                print.Close();

                Assert.Equal(0, print.Connection.LastStatus);
                Assert.Single(Directory.GetFiles(printer.Dir, "SP_*.dcm"));
            }
        }

        [Fact]
        public void AssociationRefusedForItsCallingAeReportsTheRejection()
        {
            using (Peer archive = Archive("dest"))
            using (DicomAssociation association = new DicomAssociation())
            {
                association.RequestedContexts.Add((string)DicomUIDs.SOPClasses.Verification);

                DicomException error = Assert.Throws<DicomException>(() => Net.Open(association, archive.Port, "QRSCP", "STRANGER"));

                Assert.Equal(49, error.Code);
                Assert.Contains("Permanent rejection", error.Message);
                Assert.Equal(0, Net.Open(association, archive.Port, "QRSCP", "DEST").Echo());
            }
        }

        // Ids run 1, 3, ... 255; the 129th context is refused with error 89 instead of wrapping to
        // id 1.
        [Fact]
        public void ContextPastId255IsRefusedNotWrapped()
        {
            using (DicomAssociation association = new DicomAssociation())
            {
                for (int i = 0; i < 128; i++)
                    association.RequestedContexts.Add((string)DicomUIDs.SOPClasses.Verification);

                DicomException error = Assert.Throws<DicomException>(() => association.RequestedContexts.Add((string)DicomUIDs.SOPClasses.Verification));

                Assert.Equal(89, error.Code);
                Assert.Equal(128, association.RequestedContexts.Count);
            }
        }
    }
}
