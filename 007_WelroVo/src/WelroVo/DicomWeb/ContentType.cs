/*
 * Models a media type for content negotiation: an inner type, an optional multipart/related
 * wrapper, a transfer syntax and a quality weight. The internal constructors fill these from a
 * header value or from strings, Rendered and Native classify Type by prefix, MatchesMediaType
 * compares two instances with wildcards, and ToMediaType turns one back into a header. The public
 * constructors instead fill MainType and SubType, which only ToMediaTypeWithQualityHeaderValue
 * reads; on that path Type stays "" and Multi stays false.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;

namespace WelroVo.DicomWeb
{
	public class ContentType
	{
		public string MainType;
		public string SubType;
		public string TransferSyntax;
		bool multi = false;
		public bool Multi
		{ get { return multi; } private set { multi = value; } }
		string type = "";
		public string Type
		{ get { return type; } private set { type = value; } }
		/// <summary>
		/// Static, so replacing it through the setter changes the classification for every
		/// instance.
		/// </summary>
		private static string[] renderedPrefixes = { "image/", "video/", "text/", "application/pdf" };
		internal static string[] RenderedPrefixes
		{ get { return renderedPrefixes; } set { renderedPrefixes = value; } }
		private static string[] nativePrefixes = { "application/dicom" };
		internal static string[] NativePrefixes
		{ get { return nativePrefixes; } set { nativePrefixes = value; } }
		internal bool Rendered
		{
			get
			{
				var matches = RenderedPrefixes.Where(IsRenderedPrefix);
				return matches.Any();
			}
		}
		internal bool Native
		{
			get
			{
				var matches = NativePrefixes.Where(IsNativePrefix);
				return matches.Any();
			}
		}
		public override string ToString()
		{
			return ToMediaType(true, true).ToString();
		}
		double weight = 1;
		internal double Weight
		{ get { return weight; } set { weight = value; } }
		internal double AdjustedWeight
		{
			get
			{
				return Weight - Type.Count(c => c == '*');
			}
		}
		/// <summary>
		/// The chained constructor sets Weight to 1; the body then overwrites it with the header's
		/// q value when one is present.
		/// </summary>
		internal ContentType(MediaTypeHeaderValue mediaType) : this(mediaType.MediaType, DicomUtilities.GetMediaTypeParameter(mediaType, "type"), DicomUtilities.GetMediaTypeParameter(mediaType, "transfer-syntax"), (float?)null)
		{
			Weight = (mediaType as MediaTypeWithQualityHeaderValue)?.Quality ?? 1;
		}
		internal ContentType(string mediaType, string type, string transferSyntax, float? weight = null)
		{
			// Case-sensitive exact match; for multipart the real type comes from the unquoted
			// "type" parameter.
			Multi = mediaType == "multipart/related";
			Type = Multi ? DicomUtilities.UnquoteString(type) : mediaType;
			TransferSyntax = DicomUtilities.UnquoteString(transferSyntax);
			Weight = weight ?? 1;
			// Type must already be set here, because Native reads it; only native types with no
			// transfer syntax get this default.
			if (String.IsNullOrEmpty(TransferSyntax) && Native) TransferSyntax = "1.2.840.10008.1.2.1";
		}
		/// <summary>
		/// Passes "" as the type parameter, so Type becomes the given type unless it is
		/// "multipart/related"; Multi is then forced to the flag.
		/// </summary>
		internal ContentType(string type, string transferSyntax, float? weight = null, bool multi = false) : this(type, "", transferSyntax, weight)
		{
			Multi = multi;
		}
		public ContentType(string MainType, string SubType)
		{
			this.MainType = MainType;
			this.SubType = SubType;
		}
		public ContentType(string MainType, string SubType, string TransferSyntax) : this(MainType, SubType)
		{
			this.TransferSyntax = TransferSyntax;
		}
		internal static ContentType Parse(string transferSyntax)
		{
			// Builds a multipart value whose inner type is looked up from the transfer syntax.
			return new ContentType(DicomUtilities.GetMimeType(transferSyntax), transferSyntax, null, true);
		}
		public MediaTypeHeaderValue ToMediaType(bool AllowMulti, bool WithQuality)
		{
			MediaTypeHeaderValue header;
			// With AllowMulti false, a multipart value is written as its inner type alone.
			if (Multi && AllowMulti)
			{
				if (WithQuality)
				{
					header = new MediaTypeWithQualityHeaderValue("multipart/related", Weight);
				}
				else
				{
					header = new MediaTypeHeaderValue("multipart/related");
				}
				header.Parameters.Add(new NameValueHeaderValue("type", "\"" + Type + "\""));
				if (String.IsNullOrEmpty(TransferSyntax)) return header;
				header.Parameters.Add(new NameValueHeaderValue("transfer-syntax", "\"" + TransferSyntax + "\""));
				return header;
			}
			if (WithQuality)
			{
				header = new MediaTypeWithQualityHeaderValue(Type, Weight);
			}
			else
			{
				header = new MediaTypeHeaderValue(Type);
			}
			if (String.IsNullOrEmpty(TransferSyntax)) return header;
			header.Parameters.Add(new NameValueHeaderValue("transfer-syntax", "\"" + TransferSyntax + "\""));
			return header;
		}
		public MediaTypeWithQualityHeaderValue ToMediaTypeWithQualityHeaderValue()
		{
			var header = new MediaTypeWithQualityHeaderValue(MainType);
			if (!String.IsNullOrEmpty(SubType)) header.Parameters.Add(new NameValueHeaderValue("type", "\"" + SubType + "\""));
			if (!String.IsNullOrEmpty(TransferSyntax)) header.Parameters.Add(new NameValueHeaderValue("transfer-syntax", "\"" + TransferSyntax + "\""));
			return header;
		}
		internal bool MatchesMediaType(ContentType other)
		{
			if (Type == "*/*") return true;
			if (other.Type == "*/*") return true;
			if (Multi != other.Multi) return false;
			if (Type.Split('/').Length != 2) return false;
			if (other.Type.Split('/').Length != 2) return false;
			bool sameType = Type == other.Type;
			bool wildcardMatch = Type.Split('/')[0] == other.Type.Split('/')[0]
				&& (Type.Split('/')[1] == "*" || other.Type.Split('/')[1] == "*");
			if (!sameType && !wildcardMatch) return false;
			// An empty or "*" transfer syntax on either side accepts any.
			if (string.IsNullOrEmpty(TransferSyntax)) return true;
			if (TransferSyntax == "*") return true;
			if (string.IsNullOrEmpty(other.TransferSyntax)) return true;
			if (other.TransferSyntax == "*") return true;
			return TransferSyntax == other.TransferSyntax;
		}
		/// <summary>
		/// StartsWith with one string argument compares case-sensitively under the current culture.
		/// </summary>
		bool IsRenderedPrefix(string prefix)
		{
			return Type.StartsWith(prefix);
		}
		bool IsNativePrefix(string prefix)
		{
			return Type.StartsWith(prefix);
		}
	}
}
