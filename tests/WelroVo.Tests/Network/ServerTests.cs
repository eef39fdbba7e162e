using System.IO;
using System.Linq;
using System.Threading;
using WelroVo.Enums;
using Xunit;

namespace WelroVo.Tests.Network
{
    // DicomServer answering dcmtk clients.
    public class ServerTests
    {
        private static string Client(string tool, string args, int expectedExit = 0)
        {
            int exitCode;
            string output = Peer.Run(tool, "-v " + args, out exitCode);
            Assert.True(expectedExit == exitCode, output);
            return output;
        }

        [Fact]
        public void EchoscuGetsSuccess()
        {
            int port = Peer.FreePort();
            using (TestServer server = Net.Listen(new TestServer(), port))
            {
                bool verified = false, closed = false;
                server.VerifyReceived += (s, e) => { verified = true; e.Status = 0; };
                server.AssociationClosed += (s, e) => closed = true;

                Assert.Contains("Received Echo Response (Success)", Client("echoscu", "127.0.0.1 " + port));

                Assert.True(verified);
                Assert.True(SpinWait.SpinUntil(() => closed, 5000));
            }
        }

        [Fact]
        public void StorescuSendsAFileAndTheHandlerGetsTheSameDataSet()
        {
            int port = Peer.FreePort();
            using (Peer files = new Peer())
            using (TestServer server = Net.Listen(new TestServer(), port))
            {
                DicomDataSet sent = Net.Image();
                DicomDataSet received = null;
                int pixelEvents = 0;
                server.ReceivingPixelData += (s, e) => pixelEvents++;
                server.InstanceReceived += (s, e) => { received = e.Instance; e.Status = 0xB000; };

                string output = Client("storescu", "127.0.0.1 " + port + " " + Net.Write(sent, Path.Combine(files.Dir, "sent.dcm")));

                Assert.Contains("Warning", output);
                Assert.Equal(1, pixelEvents);
                Assert.Equal(sent.InstanceUID, received.InstanceUID);
                Assert.Equal("Net^Patient", received[Keyword.PatientName].String);
                Assert.Equal(Peer.Dump(Path.Combine(files.Dir, "sent.dcm")), Peer.Dump(Net.Write(received, Path.Combine(files.Dir, "received.dcm"))));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StorescuSendsRleFramesWithAnEmptyOffsetTableAndTheHandlerDecodesEachFrame(bool toDisk)
        {
            int port = Peer.FreePort();
            using (Peer files = new Peer())
            using (TestServer server = Net.Listen(new TestServer(), port))
            {
                DicomDataSet sent = Net.Image();
                sent.Add(Keyword.NumberOfFrames, 3);
                sent.Add(Keyword.PixelData, new ushort[] { 1, 1000, 2000, 4000, 5, 6, 7, 8, 9, 10, 11, 12 });
                string rle = Path.Combine(files.Dir, "rle.dcm");
                int exitCode;
                Peer.Run("dcmcrle", "-ot \"" + Net.Write(sent, Path.Combine(files.Dir, "plain.dcm")) + "\" \"" + rle + "\"", out exitCode);
                server.ReceivingPixelData += (s, e) => { if (toDisk) e.ReceiveToDisk(Path.Combine(files.Dir, "received.dcm")); else e.ReceiveToStream(new MemoryStream()); };
                string frames = null;
                server.InstanceReceived += (s, e) =>
                {
                    DicomImage image = new DicomImage(e.Instance);
                    frames = string.Join(",", image.PixelValuesByFrame(2, false)) + " | " + string.Join(",", image.PixelValuesByFrame(3, false));
                    e.Status = 0;
                };

                Client("storescu", "-xr 127.0.0.1 " + port + " " + rle);

                Assert.Equal(0, exitCode);
                Assert.Equal("5,6,7,8 | 9,10,11,12", frames);
            }
        }

        [Fact]
        public void RejectedAeTitleMakesEchoscuReportTheRejection()
        {
            int port = Peer.FreePort();
            using (TestServer server = Net.Listen(new TestServer(), port))
            {
                server.AssociationRequest += (s, e) => { if (e.Association.CallingAET == "STRANGER") e.Reject(3); };

                Assert.Contains("Calling AE Title Not Recognized", Client("echoscu", "-aet STRANGER 127.0.0.1 " + port, 1));
                Client("echoscu", "-aet FRIEND 127.0.0.1 " + port);
            }
        }

        [Fact]
        public void FindscuGetsTheMatchesTheHandlerReturns()
        {
            int port = Peer.FreePort();
            using (TestServer server = Net.Listen(new TestServer(), port))
            {
                QueryLevel level = QueryLevel.NONE;
                server.QueryReceived += (s, e) =>
                {
                    level = e.Level;
                    foreach (string name in new[] { "First^Match", "Second^Match" })
                    {
                        DicomDataSet match = new DicomDataSet();
                        match.Add(Keyword.QueryRetrieveLevel, "STUDY");
                        match.Add(Keyword.PatientName, name);
                        e.SendResponse(match, 0xFF00);
                    }
                    e.Status = 0;
                };

                string output = Client("findscu", "-S -k QueryRetrieveLevel=STUDY -k PatientName 127.0.0.1 " + port);

                Assert.Equal(QueryLevel.STUDY, level);
                Assert.Contains("First^Match", output);
                Assert.Contains("Second^Match", output);
                Assert.Contains("Received Final Find Response (Success)", output);
            }
        }

        [Fact]
        public void MovescuMovesAnInstanceToStorescp()
        {
            int port = Peer.FreePort();
            using (Peer storescp = new Peer().Start("storescp", "-aet DEST -od {dir} {port}"))
            using (TestServer server = Net.Listen(new TestServer(), port))
            {
                DicomDataSet image = Net.Image();
                server.QueryReceived += (s, e) =>
                {
                    e.InstanceAssociation.RequestedContexts.Add(Net.CT);
                    Net.Open(e.InstanceAssociation, storescp.Port, e.Destination, "MOVER").SendInstances(image);
                    e.Status = 0;
                };

                Client("movescu", "-S -aem DEST -k QueryRetrieveLevel=STUDY -k StudyInstanceUID=" + image.StudyUID + " 127.0.0.1 " + port);

                Assert.Contains(image.InstanceUID, Directory.GetFiles(storescp.Dir, "CT.*").Single());
            }
        }

        [Fact]
        public void NActionReachesTheHandler()
        {
            int port = Peer.FreePort();
            using (TestServer server = Net.Listen(new TestServer(), port))
            {
                DicomDataSet request = null;
                server.NormalisedReceived += (s, e) => { request = e.Request; e.Status = 0; };
                DicomDataSet commitment = new DicomDataSet();
                commitment.Add(Keyword.TransactionUID, "1.2.3.4.5");

                using (DicomAssociation association = Net.Open(port, "SCP", (string)DicomUIDs.SOPClasses.StorageCommitmentPush))
                {
                    association.NAction((string)DicomUIDs.SOPClasses.StorageCommitmentPush, "1.2.840.10008.1.20.1.1", 1, commitment);

                    Assert.Equal(0, association.LastStatus);
                    Assert.Equal(1, association.LastCommand[Keyword.ActionTypeID].ReadUInt16());
                }
                Assert.Equal("1.2.3.4.5", request[Keyword.TransactionUID].String);
            }
        }
    }
}
