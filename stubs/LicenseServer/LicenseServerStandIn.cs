// Stand-in for the licence web service (LicenseService.asmx), which is not rebuilt: a SOAP 1.1
// endpoint on HttpListener, bound to 127.0.0.1 on a free port, that answers every request with a
// SOAP fault refusing it. It issues no licence, token or key. The tests compile it in and point
// DicomLicense.LicenseServer at Url.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace WelroVo.Stubs
{
    public sealed class LicenseServerStandIn : IDisposable
    {
        public const string Refusal = "Licence request refused";

        private readonly HttpListener listener = new HttpListener();

        public LicenseServerStandIn()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Url = "http://127.0.0.1:" + port + "/LicenseService.asmx";
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url { get; private set; }

        public int Requests;

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                Interlocked.Increment(ref Requests);
                using (StreamReader reader = new StreamReader(context.Request.InputStream))
                    reader.ReadToEnd();
                byte[] body = Encoding.UTF8.GetBytes(
                    "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
                    "<soap:Fault><faultcode>soap:Client</faultcode><faultstring>" + Refusal + "</faultstring></soap:Fault></soap:Body></soap:Envelope>");
                context.Response.StatusCode = 500;
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
