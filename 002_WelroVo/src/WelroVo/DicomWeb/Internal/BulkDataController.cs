/*
 * Returns one attribute value from a single instance, optionally limited to a frame list. The
 * attribute path is split into frame selection and nested sequence steps, and a content type is
 * picked from the provider's default types. The server's WADO handler is asked for the dataset,
 * the path is walked to the target tag, and that element is wrapped in a WebContent body. Any
 * exception becomes a 500 response carrying its message.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Globalization;
using System.Linq;
using WelroVo.Enums;
using WelroVo;
using System.Web.Http;

namespace WelroVo.DicomWeb.Internal
{
	public class BulkDataController : RestfulController
	{
		public HttpResponseMessage GetItem(int ServerIndex, string studyuid, string seriesuid, string instanceuid, string attributes)
		{
			try
			{
				DicomWebServer server = DicomWebServer.GetServerById(ServerIndex);

				DicomHelpers.LogRequest(Request);

				string frames = null;
				// The frame list follows "/frames/" (8 characters), so "7FE00010/frames/1,2" gives
				// frames "1,2" and attributes "7FE00010".
				if (attributes.Contains("/frames/"))
				{
					int index = attributes.IndexOf("/frames/");
					frames = attributes.Substring(index + 8);
					attributes = attributes.Substring(0, index);
				}

				ContentType ct = null;

				ct = SelectContentType(ContentTypeProvider.GetDefaultTypes());

				// No acceptable type yields 406 before the handler is raised.
				if (ct == null)
					return new HttpResponseMessage(HttpStatusCode.NotAcceptable);

				WadoEventArgs WadoEvent = new WadoEventArgs(Request, "instances", ct.TransferSyntax, false, studyuid, seriesuid, instanceuid, frames, null);

				server.RaiseWadoReceived(WadoEvent);

				// A handler response of 200 or 206 is not returned here; its status code is reused
				// for the final response instead.
				if (WadoEvent.ErrorResponse != null && WadoEvent.ErrorResponse.StatusCode != HttpStatusCode.OK && WadoEvent.ErrorResponse.StatusCode != HttpStatusCode.PartialContent)
					return WadoEvent.ErrorResponse;

				if (WadoEvent.Results.Count() != 1)
					throw new DicomException(999, "Single dataset expected");

				DicomDataSet dataset = WadoEvent.Results.First();

				// Datasets with more than 8 bits stored are rejected with 400 when this transfer
				// syntax UID was chosen.
				if (dataset[Keyword.BitsStored].ExistsWithValue && ct.TransferSyntax == "1.2.840.10008.1.2.4.50" && Convert.ToInt16(dataset[Keyword.BitsStored].Value) > 8)
					return CreateTextResponse(HttpStatusCode.BadRequest, "Incompatible Transfer Syntax");

				string[] parts = attributes.Split('/');
				string keyword = parts[0];
				// The path alternates sequence tag and 1-based item number and ends with the
				// target tag, so "00081115/1/00081199/2/00081155" steps into item 0 of 00081115,
				// then item 1 of 00081199, and reads 00081155.
				for (int i = 0; i < parts.Length / 2; i++)
				{
					dataset = (dataset[ParseTag(parts[i * 2])].Value as DicomDataSetCollection)[int.Parse(parts[i * 2 + 1]) - 1];
					keyword = parts[i * 2 + 2];
				}

				WebContent result = new WebContent();
				result.AddAttribute(dataset[ParseTag(keyword)], Request.RequestUri.ToString(), ct, WadoEvent.FramesReduced);

				return new HttpResponseMessage(WadoEvent.ErrorResponse != null ? WadoEvent.ErrorResponse.StatusCode : HttpStatusCode.OK) { Content = RestfulRequest.BuildContent(result) };
			}
			catch (Exception Ex)
			{
				return CreateTextResponse(HttpStatusCode.InternalServerError, Ex.Message); ;
			}
		}

		public HttpResponseMessage Options()
		{
			return new HttpResponseMessage(HttpStatusCode.OK) { Headers = { { "Access-Control-Allow-Origin", "*" }, { "Access-Control-Max-Age", "86400" }, { "Access-Control-Allow-Methods", "GET" }, { "Access-Control-Allow-Headers", "Access-Control-Allow-Headers, Origin,Accept, X-Requested-With, Content-Type, Access-Control-Request-Method, Access-Control-Request-Headers" } } };
		}

		private static Keyword ParseTag(string tag)
		{
			// Tags are hexadecimal group and element, so "00100010" becomes 0x00100010.
			return (Keyword)(uint)long.Parse(tag, NumberStyles.AllowHexSpecifier);
		}
	}
}
