// Stand-in for Microsoft.AspNet.WebApi.SelfHost (not served here): serves a Web API HttpServer
// over System.Net.HttpListener.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace System.Web.Http.SelfHost
{
    public class HttpSelfHostServer : HttpServer
    {
        private readonly HttpSelfHostConfiguration configuration;
        private HttpListener listener;
        private HttpMessageInvoker invoker;

        public HttpSelfHostServer(HttpSelfHostConfiguration configuration) : base(configuration)
        {
            this.configuration = configuration;
        }

        public Task OpenAsync()
        {
            string prefix = configuration.BaseAddress.GetLeftPart(UriPartial.Path);
            listener = new HttpListener();
            listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/");
            listener.Start();
            invoker = new HttpMessageInvoker(this, false);
            Task.Run(AcceptLoop);
            return Task.FromResult(0);
        }

        public Task CloseAsync()
        {
            if (listener != null && listener.IsListening)
                listener.Close();
            return Task.FromResult(0);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                CloseAsync().Wait();
            base.Dispose(disposing);
        }

        private async Task AcceptLoop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                Task.Run(() => Serve(context));
            }
        }

        private async Task Serve(HttpListenerContext context)
        {
            HttpListenerResponse output = context.Response;
            try
            {
                HttpListenerRequest input = context.Request;
                if (input.ContentLength64 > configuration.MaxReceivedMessageSize)
                {
                    output.StatusCode = 413;
                    return;
                }
                var request = new HttpRequestMessage(new HttpMethod(input.HttpMethod), input.Url);
                if (input.HasEntityBody)
                    request.Content = new StreamContent(input.InputStream);
                foreach (string name in input.Headers.AllKeys)
                {
                    string[] values = input.Headers.GetValues(name);
                    if (!request.Headers.TryAddWithoutValidation(name, values) && request.Content != null)
                        request.Content.Headers.TryAddWithoutValidation(name, values);
                }

                using (HttpResponseMessage response = await invoker.SendAsync(request, CancellationToken.None).ConfigureAwait(false))
                {
                    output.StatusCode = (int)response.StatusCode;
                    IEnumerable<KeyValuePair<string, IEnumerable<string>>> headers = response.Headers;
                    if (response.Content != null)
                        headers = headers.Concat(response.Content.Headers);
                    foreach (var header in headers)
                    {
                        if (header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                            output.ContentLength64 = long.Parse(header.Value.First());
                        else if (!header.Key.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
                            output.AddHeader(header.Key, string.Join(", ", header.Value));
                    }
                    if (response.Content != null)
                        await response.Content.CopyToAsync(output.OutputStream).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                output.StatusCode = 500;
            }
            finally
            {
                output.Close();
            }
        }
    }
}
