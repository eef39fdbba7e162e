/*
 * Abstract base for DICOMweb clients that holds connection settings (base address, client
 * certificate file and password, extra headers, server certificate validation callback) and builds
 * the pieces of each request. ConfigureAcceptHeaders and CreateAcceptTypes turn response formats,
 * weights and transfer syntaxes into Accept content types, and ToContentTypes ranks native DICOM
 * transfer syntaxes. The static helpers build query strings and sequence filters by appending to
 * strings passed by ref. Responses go through the Result setter, which can reject non-success
 * status codes, and LogResponse can dump them to the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace WelroVo.DicomWeb
{
	/// <summary>
	/// Support class for DICOMWeb Client implementations. Provides conversion between Dicom Web Messages and WelroVo datastructures.
	/// </summary>
	public abstract class DicomWebClient
	{
		internal string BaseAddress;
		HttpResponseMessage result;
		/// <summary>
		/// Gets the result of the last request.
		/// </summary>
		/// <value>The result.</value>
		public HttpResponseMessage Result
		{
			get { return result; }
			// When the setting is absent it defaults to 1, so a non-success response throws before
			// the field is assigned and Result keeps the previous response.
			internal set
			{
				if (DicomGlobal.GetRegWord("ThrowExceptionOnNonSuccessHttpStatusCode",1) > 0)
					EnsureSuccessStatusCode(value);
				result = value;
			}
		}

		internal void EnsureSuccessStatusCode(HttpResponseMessage response)
		{
			if (response.IsSuccessStatusCode)
				return;
			// Error code 999 is used for every failed web call, with the HTTP status code and
			// reason phrase in the message.
			throw new DicomException(999, $"Web call failed.\r\nCode is: {response.StatusCode}\r\nError message is: {response.ReasonPhrase}");
		}

		string certFile;
		public string CertFile
		{
			get { return certFile; }
			set { certFile = value; }
		}
		List<KeyValuePair<string, string>> extraHeaders;
		public List<KeyValuePair<string, string>> ExtraHeaders
		{
			get { return extraHeaders; }
			set { extraHeaders = value; }
		}
		string certPassword;
		public string CertPassword
		{
			get { return certPassword; }
			set { certPassword = value; }
		}
		Func<HttpRequestMessage, System.Security.Cryptography.X509Certificates.X509Certificate2, System.Security.Cryptography.X509Certificates.X509Chain, System.Net.Security.SslPolicyErrors, bool> serverCertificateCustomValidationCallback;
		public Func<HttpRequestMessage, System.Security.Cryptography.X509Certificates.X509Certificate2, System.Security.Cryptography.X509Certificates.X509Chain, System.Net.Security.SslPolicyErrors, bool> ServerCertificateCustomValidationCallback
		{
			get { return serverCertificateCustomValidationCallback; }
			set { serverCertificateCustomValidationCallback = value; }
		}
		/// <summary>
		/// Created with "cid:" and 2000, and can be replaced through the internal Encoder property.
		/// </summary>
		private PathSegment encoder = new PathSegment("cid:", 2000);
		/// <summary>
		/// Both weights start at 1. A weight of zero or less leaves that format out of the Accept
		/// headers built in ConfigureAcceptHeaders.
		/// </summary>
		private float jsonResponseWeight=1f;
		private float xmlResponseWeight=1f;
		protected DicomWebClient(string Destination)
		{
			BaseAddress = Destination;
			ExtraHeaders = new List<KeyValuePair<string, string>>();
		}
		

		internal PathSegment Encoder
		{
			get { return encoder; }
			set { encoder = value; }
		}
		public float JsonResponseWeight
		{
			get { return jsonResponseWeight; }
			set { jsonResponseWeight = value; }
		}
		public float XmlResponseWeight
		{
			get { return xmlResponseWeight; }
			set { xmlResponseWeight = value; }
		}

		internal void ConfigureAcceptHeaders(HttpClient httpClient, bool uidList, List<string> responseTransferSyntax)
		{
			ContentTypeList acceptTypes= new ContentTypeList();
			// A null or empty list becomes a single null entry, so the loop still runs once and
			// adds types without a transfer syntax. With two UIDs and both weights positive, four
			// types are added.
			if (responseTransferSyntax == null)
				responseTransferSyntax = new List<string>() { null };
			else if (responseTransferSyntax.Count == 0)
				responseTransferSyntax = new List<string>() { null };
			foreach (var tsuid in responseTransferSyntax)
			{
				if (JsonResponseWeight > 0)
					acceptTypes.Add(new ContentType(ContentTypes.JsonSinglePart.MainType, tsuid, JsonResponseWeight, false));
				if (XmlResponseWeight > 0)
					acceptTypes.Add(new ContentType(ContentTypes.DicomXML.SubType, tsuid, XmlResponseWeight, uidList));
			}
			// The existing Accept headers are cleared only when there is something to replace
			// them. If both weights are zero or less, the client's current headers stay as they
			// are.
			if (acceptTypes.Any())
			{
				httpClient.DefaultRequestHeaders.Accept.Clear();
				acceptTypes.AddAcceptHeaders(httpClient);
			}
		}
		internal ContentTypeList CreateAcceptTypes(DicomDataEncoding encoding, string TransferSyntaxUID)
		{
			switch (encoding)
			{
				case DicomDataEncoding.Json:
					return new ContentTypeList(new ContentType("application/dicom+json", TransferSyntaxUID, null, true));
				case DicomDataEncoding.NativeDicom:
					return new ContentTypeList(new ContentType("application/dicom", TransferSyntaxUID, null, true));
				case DicomDataEncoding.Xml:
					return new ContentTypeList(new ContentType("application/dicom+xml", TransferSyntaxUID, null, true));
			}
			// Reached for any encoding other than Json, NativeDicom or Xml.
			throw new Exception("No format selected");
		}
		internal static void AppendQueryParameter(ref string query, string parameter)
		{
			// The first parameter is prefixed with "?" and later ones with "&": starting from "",
			// adding "a=1" and then "b=2" gives "?a=1&b=2". The query must start as "", because a
			// null query is not equal to "" and would get "&".
			query += (query == "" ? "?" : "&") + parameter;
		}

		internal static void AppendListValue(ref string field ,string fieldname)
		{
			// Null or empty names are skipped. The first name opens with "(" and each later one is
			// preceded by a comma, so adding "A" and then "B" to "" gives "(A,B" with no closing
			// parenthesis.
			if (string.IsNullOrEmpty(fieldname))
				return;
			if (field =="")
			{
				field += "(";
			}
			else
			{
				field += ",";
			}
			field += fieldname;
		}

        internal static string BuildSequenceQuery(SequencePath path, bool useJSON)
        {
			string include;
            string valueString;
			// Parent attributes are joined with dots, using keywords for JSON and 8-digit
			// uppercase hex codes otherwise, so a code of 0x0008103E becomes "0008103E".
			include = string.Join(".", path.ParentAttributes.Select(a => (useJSON ? a.Keyword : a.KeywordCode.ToString("X8"))));
			// With no target value this returns an includefield request for the path, whereas
			// BuildSequenceFilter returns null in the same case.
			if (!path.TargetAttribute.ExistsWithValue)
				return "includefield=" + include;
            if (path.TargetAttribute.VRType.IsString)
				valueString = path.TargetAttribute.String;
            else
				valueString = path.TargetAttribute.Value.ToString();
            // String VRs use the String value and other VRs use Value.ToString(). The result is
            // URI-escaped before it is appended.
            return  include + "=" + Uri.EscapeDataString(valueString);

        }
        internal static string BuildSequenceFilter(SequencePath path, bool useJSON)
        {
            string include;
            string valueString;
            include = string.Join(".", path.ParentAttributes.Select(a => (useJSON ? a.Keyword : a.KeywordCode.ToString("X8"))));
			if (!path.TargetAttribute.ExistsWithValue)
				return null;
			if (path.TargetAttribute.VRType.IsString)
				valueString = path.TargetAttribute.String;
			else
				valueString = path.TargetAttribute.Value.ToString();
            return include + "=" + Uri.EscapeDataString(valueString);

        }


        internal ContentTypeList ToContentTypes(List<string> TransferSyntaxUIDS)
		{
			ContentTypeList types = new ContentTypeList();
			int i = 0;
			while (i<TransferSyntaxUIDS.Count)
			{
                // Each position lowers the weight by 0.05, so index 0 gets 1, index 1 gets 0.95
                // and index 2 gets 0.9. The 21st UID gets 0, and any later ones go negative.
                types.Add(new ContentType(ContentTypes.NativeDicom.SubType, TransferSyntaxUIDS[i], 1-((float)i/20), true));
                i++;
			}
			return types;
		}

		internal static void LogResponse(HttpResponseMessage result)
		{
			// For debugging purposes: inspect responses 
			if (DicomGlobal.GetRegWord("LogWebResponse",0)>0)
			{
				try
				{
					StringBuilder sb = new StringBuilder();
					sb.AppendLine("=== HttpResponseMessage ===");
					sb.AppendLine(result.ToString());

					DicomGlobal.Log(sb.ToString());
				}
				catch (Exception ex)
				{
					DicomGlobal.Log("Error Logging Http Response: " + ex.Message);
				}
			}
		}
	}
}
