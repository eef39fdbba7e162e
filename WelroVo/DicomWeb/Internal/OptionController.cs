/*
 * Builds a 200 OK response carrying CORS headers that allow any origin, only GET, and the listed
 * request headers.
 */
using System.Net;
using System.Net.Http;

namespace WelroVo.DicomWeb.Internal
{
	public class OptionController : RestfulController
	{
		public HttpResponseMessage Options()
		{
			var response = new HttpResponseMessage(HttpStatusCode.OK);

			response.Headers.Add("Access-Control-Allow-Origin", "*");
			// 86400 seconds lets browsers cache this preflight answer for one day.
			response.Headers.Add("Access-Control-Max-Age", "86400");
			response.Headers.Add("Access-Control-Allow-Methods", "GET");
			response.Headers.Add("Access-Control-Allow-Headers", "Access-Control-Allow-Headers, Origin,Accept, X-Requested-With, Content-Type, Access-Control-Request-Method, Access-Control-Request-Headers");

			return response;
		}
	}
}
