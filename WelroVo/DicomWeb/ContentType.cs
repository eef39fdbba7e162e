/*
 * Models a media type for DICOMweb content negotiation, built either from an HTTP header value or
 * from strings, and turned back into a header by ToMediaType. A "multipart/related" header is
 * unwrapped so that Type holds its inner "type" parameter, while Multi remembers the wrapper.
 * Rendered and Native sort Type by prefix, Weight carries the quality value, and IsCompatibleWith
 * decides whether two types match, including wildcards and transfer syntaxes. Within this class,
 * MainType and SubType are a separate pair used by the public constructors and
 * ToMediaTypeWithQualityHeaderValue.
 */
using System;
using System.Linq;
using System.Net.Http.Headers;

namespace WelroVo.DicomWeb
{
  public class ContentType
  {
    public string MainType;
    public string SubType;
    public string TransferSyntax;

    private bool multi;
    public bool Multi
    {
      get
      {
        return multi;
      }

      private set
      {
        multi = value;
      }
    }

    string type;
    public string Type
    {
      get
      {
        return type;
      }

      private set
      {
        type = value;
      }
    }

    /// <summary>
    /// The prefix lists are static and internally settable, so a change affects every instance, and
    /// matching uses StartsWith.
    /// </summary>
    static string[] renderedPrefixes;
    internal static string[] RenderedPrefixes
    {
      get
      {
        return renderedPrefixes;
      }

      set
      {
        renderedPrefixes = value;
      }
    }

    static string[] nativePrefixes;
    internal static string[] NativePrefixes
    {
      get
      {
        return nativePrefixes;
      }

      set
      {
        nativePrefixes = value;
      }
    }

    static ContentType()
    {
      renderedPrefixes = new string[] { "image/", "video/", "text/", "application/pdf" };
      nativePrefixes = new string[] { "application/dicom" };
    }

    internal bool Rendered
    {
      get
      {
        // True when Type starts with any rendered prefix, e.g. "image/jpeg" matches "image/".
        return RenderedPrefixes.Where(prefix => Type.StartsWith(prefix)).Any();
      }
    }

    internal bool Native
    {
      get
      {
        return NativePrefixes.Where(prefix => Type.StartsWith(prefix)).Any();
      }
    }

    public override string ToString()
    {
      return ToMediaType(true, true).ToString();
    }

    double weight = 1.0;
    internal double Weight
    {
      get
      {
        return weight;
      }

      set
      {
        weight = value;
      }
    }

    internal double AdjustedWeight
    {
      get
      {
        return Weight - Type.Count(c => c == '*');
      }
    }

    /// <summary>
    /// Reads the "type" and "transfer-syntax" parameters, then replaces the weight with the
    /// header's quality when one is present, or 1 otherwise.
    /// </summary>
    internal ContentType(MediaTypeHeaderValue mediaType) :
        this(mediaType.MediaType, DicomHelpers.GetMediaTypeParameter(mediaType, "type"), DicomHelpers.GetMediaTypeParameter(mediaType, "transfer-syntax"), default(float?))
    {
      MediaTypeWithQualityHeaderValue withQuality = mediaType as MediaTypeWithQualityHeaderValue;
      double? quality = withQuality != null ? withQuality.Quality : null;
      Weight = quality.GetValueOrDefault(1d);
    }

    internal ContentType(string mediaType, string innerType, string transferSyntax, float? quality = null)
    {
      // For multipart/related the real type is the quoted "type" parameter, e.g.
      // multipart/related; type="application/dicom" gives Type "application/dicom" with Multi
      // true.
      Multi = mediaType == "multipart/related";
      string typeName;
      if (Multi)
        typeName = DicomHelpers.UnquoteString(innerType);
      else
        typeName = mediaType;
      Type = typeName;
      TransferSyntax = DicomHelpers.UnquoteString(transferSyntax);
      Weight = quality.GetValueOrDefault(1f);
      // Native types with no transfer syntax get a fixed default. This must run after Type is set,
      // because Native reads Type.
      if (string.IsNullOrEmpty(TransferSyntax) && Native)
        TransferSyntax = "1.2.840.10008.1.2.1";
    }

    /// <summary>
    /// Passes an empty inner type, so the chained constructor sets Type to mediaType and Multi to
    /// false. Multi is then overwritten here with the argument.
    /// </summary>
    internal ContentType(string mediaType, string transferSyntax, float? quality = null, bool multi = false) :
        this(mediaType, "", transferSyntax, quality)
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

    internal static ContentType ParseMulti(string mediaType)
    {
      // Type comes from DicomHelpers.GetMimeType of the argument, and Multi is forced to true.
      return new ContentType(DicomHelpers.GetMimeType(mediaType), mediaType, null, true);
    }

    public MediaTypeHeaderValue ToMediaType(bool AllowMulti, bool WithQuality)
    {
      // Multipart output is produced only when the type is multi and the caller allows it.
      // Otherwise the bare Type is emitted and no "type" parameter is added.
      bool multipart = Multi & AllowMulti;
      string mediaType = multipart ? "multipart/related" : Type;
      MediaTypeHeaderValue result;
      if (WithQuality)
        result = new MediaTypeWithQualityHeaderValue(mediaType, Weight);
      else
        result = new MediaTypeHeaderValue(mediaType);
      if (multipart)
        result.Parameters.Add(new NameValueHeaderValue("type", "\"" + Type + "\""));
      if (!string.IsNullOrEmpty(TransferSyntax))
        result.Parameters.Add(new NameValueHeaderValue("transfer-syntax", "\"" + TransferSyntax + "\""));
      return result;
    }

    public MediaTypeWithQualityHeaderValue ToMediaTypeWithQualityHeaderValue()
    {
      // Builds the header from MainType alone and carries no q value, because Weight is not used
      // here.
      MediaTypeWithQualityHeaderValue result = new MediaTypeWithQualityHeaderValue(MainType);
      if (!string.IsNullOrEmpty(SubType))
        result.Parameters.Add(new NameValueHeaderValue("type", "\"" + SubType + "\""));
      if (!string.IsNullOrEmpty(TransferSyntax))
        result.Parameters.Add(new NameValueHeaderValue("transfer-syntax", "\"" + TransferSyntax + "\""));
      return result;
    }

    internal bool IsCompatibleWith(ContentType other)
    {
      bool bothWildcard = Type == "*/*" && other.Type == "*/*";
      if (bothWildcard)
      {
        if (string.IsNullOrEmpty(TransferSyntax))
          return true;
        if (TransferSyntax.Equals(other.TransferSyntax))
          return true;
        if (string.IsNullOrEmpty(other.TransferSyntax))
          return true;
      }

      // Multipart and single-part types never match, and each Type must split into exactly two
      // parts around '/'.
      if (Multi != other.Multi)
        return false;
      if (Type.Split('/').Length != 2)
        return false;
      if (other.Type.Split('/').Length != 2)
        return false;

      bool sameType = Type == other.Type;
      bool wildcardMatch;
      if (Type.Split('/')[0] == other.Type.Split('/')[0])
        wildcardMatch = Type.Split('/')[1] == "*" || other.Type.Split('/')[1] == "*";
      else
        wildcardMatch = false;

      if (!sameType && !wildcardMatch)
        return false;
      // An empty or "*" transfer syntax on either side accepts any syntax on the other.
      if (string.IsNullOrEmpty(TransferSyntax) || TransferSyntax.Equals("*"))
        return true;
      if (string.IsNullOrEmpty(other.TransferSyntax))
        return true;
      if (other.TransferSyntax == "*")
        return true;
      // Otherwise the two transfer syntaxes must be equal strings.
      return TransferSyntax == other.TransferSyntax;
    }
  }
}
