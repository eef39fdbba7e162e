using System;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Tests.Support;
using Xunit;

namespace WelroVo.Tests.Codecs
{
    public class JpipTests
    {
        // Serves the image over JPIP on a free loopback port and returns it as a JPIP Referenced
        // data set, written and read back as a caller would get it.
        private static void Serve(DicomDataSet image, Action<JpipServer, DicomDataSet> fetch)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using (JpipServer server = new JpipServer("http://127.0.0.1:" + port + "/"))
            {
                server.GetDataSet += (path, uri) => path == image.InstanceUID ? image : null;
                Jpip.JpipUriBase = "http://127.0.0.1:" + port + "/jpip";
                try
                {
                    fetch(server, Part10.Read(Part10.Write(image, "1.2.840.10008.1.2.4.94")));
                }
                finally
                {
                    Jpip.JpipUriBase = null;
                }
            }
        }

        [Fact]
        public void ServedImageIsFetchedBackByTheJpipClient()
        {
            DicomDataSet image = CodecTests.Image(12);

            Serve(image, (server, referenced) =>
            {
                DicomImage viewed = new DicomImage(referenced);
                RectangleF whole = new RectangleF(0, 0, 1, 1);
                viewed.ExplicitJpipRequest(whole, 1f, 1, 0);
                SpinWait.SpinUntil(() => viewed.DownloadStatus(whole, 1f, 1) == Enums.ProgressiveStatus.WholeImage, 20000);

                Assert.Equal(Enums.ProgressiveStatus.WholeImage, viewed.DownloadStatus(whole, 1f, 1));
                Assert.False(referenced[Enums.Keyword.PixelData].Exists);
                Assert.Equal(CodecTests.Samples(image), CodecTests.Samples(referenced));
            });
        }

        // A CheckRequest handler that throws refuses only that request: the client's retry is
        // served.
        [Fact]
        public void ThrowingCheckRequestRefusesOnlyThatRequest()
        {
            DicomDataSet image = CodecTests.Image(8);

            Serve(image, (server, referenced) =>
            {
                int requests = 0;
                server.CheckRequest += context =>
                {
                    if (Interlocked.Increment(ref requests) == 1)
                        throw new InvalidOperationException("refused");
                };

                Assert.Equal(CodecTests.Samples(image), CodecTests.Samples(referenced));
                Assert.True(requests > 1);
            });
        }

        // A data-bin increment that overlaps what was received and runs past it adds its tail, and
        // assembling again without new data keeps the stream complete.
        [Fact]
        public void OverlappingIncrementIsAppendedAndAssemblingAgainStaysComplete()
        {
            FragmentAssembler assembler = new FragmentAssembler();
            assembler.Fragments[0] = new Fragment(new byte[] { 1, 2, 3, 4 }, 0, 4, false, 0);
            assembler.Assemble();
            assembler.Fragments[2] = new Fragment(new byte[] { 3, 4, 5, 6 }, 2, 4, true, 1);

            SegmentBuffer whole = assembler.Assemble();

            Assert.True(whole.IsComplete);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, whole.ToArray());
            Assert.True(assembler.Assemble().IsComplete);
        }

        [Fact]
        public void RefusedRequestReachesTheClientAsAnError()
        {
            Serve(CodecTests.Image(8), (server, referenced) =>
            {
                server.CheckRequest += context =>
                {
                    context.Response.StatusCode = 403;
                    context.Response.Close();
                };

                WebException error = Assert.Throws<WebException>(() => referenced.GetRawFrame(1, false));
                Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)error.Response).StatusCode);
            });
        }

        // A first response whose byte limit the header uses up ends with status 4 (byte limit),
        // also when the requested frame size is smaller than the image.
        [Fact]
        public void FirstResponseSpentOnTheHeaderReportsByteLimitAtAReducedFrameSize()
        {
            DicomDataSet image = CodecTests.Image(8);
            Jpeg2000CompressionOptions options = new Jpeg2000CompressionOptions { Levels = 5, Layers = 10, PrecinctSize = 32, ForJpip = true, Rate = 1 };
            var item = new WelroVo.Internal.JpipServerInternal.JpipCacheItem(1, image, options);
            WelroVo.Internal.JpipServerInternal.PrepareJPIP(image, item, options);

            var response = new System.IO.MemoryStream();
            item.GetData(response, new Size(item.ImageSize.Width / 2, item.ImageSize.Height / 2), null, null, 1, null);

            byte[] bytes = response.ToArray();
            Assert.Equal(4, bytes[bytes.Length - 2]);
        }
    }
}
