// Stand-in for Microsoft.AspNet.WebApi.SelfHost (not served here): the configuration of a Web API
// host that listens on an address of this machine, with the members that WelroVo and its README call.
using System.ServiceModel;

namespace System.Web.Http.SelfHost
{
    public class HttpSelfHostConfiguration : HttpConfiguration
    {
        public HttpSelfHostConfiguration(string baseAddress) : this(new Uri(baseAddress))
        {
        }

        public HttpSelfHostConfiguration(Uri baseAddress)
        {
            BaseAddress = baseAddress;
            MaxReceivedMessageSize = 65536;
        }

        public Uri BaseAddress { get; private set; }

        /// <summary>Requests whose body is longer than this are answered 413.</summary>
        public long MaxReceivedMessageSize { get; set; }

        /// <summary>Kept for the callers; responses are always written as a stream here.</summary>
        public TransferMode TransferMode { get; set; }
    }
}
