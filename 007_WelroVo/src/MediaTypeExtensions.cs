/*
 * Decides whether any entry in an HTTP Accept list admits a given content type. An entry's media
 * type must equal the main type exactly. Its "type" parameter must then match the subtype, and,
 * when a transfer syntax is set, a "transfer-syntax" parameter of the same entry must match it
 * too. MatchesPattern does each comparison after Unquote strips surrounding quotes.
 */
using System;
using System.Net.Http.Headers;
using WelroVo.DicomWeb;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;


internal static class MediaTypeExtensions
{
    public static bool HasMatchingMediaType(this IEnumerable<MediaTypeWithQualityHeaderValue> acceptedTypes, ContentType contentType)
    {
        foreach (var mediaType in acceptedTypes)
        {
            if (contentType.MainType != mediaType.MediaType)
            {
                continue;
            }
            // An empty subtype accepts on the main type alone, without looking at any parameters.
            if (string.IsNullOrEmpty(contentType.SubType))
            {
                return true;
            }
            foreach (var current in mediaType.Parameters)
            {
                if (current.Name != "type")
                {
                    continue;
                }
                if (!MatchesPattern(current.Value, contentType.SubType))
                {
                    continue;
                }
                if (contentType.TransferSyntax == null)
                {
                    return true;
                }
                // The transfer syntax is searched across all parameters of this entry, not only
                // those after the "type" parameter.
                if (mediaType.Parameters.Any(p => p.Name == "transfer-syntax" && MatchesPattern(p.Value, contentType.TransferSyntax)))
                {
                    return true;
                }
            }
        }
        return false;
    }

    private static bool MatchesPattern(string pattern, string value)
    {
        // A null or empty value matches any pattern.
        if (string.IsNullOrEmpty(value))
        {
            return true;
        }
        pattern = Unquote(pattern);
        if (value.Equals(pattern))
        {
            return true;
        }
        // Only a '*' next to '/' becomes a wildcard; the regex is anchored, so the pattern must
        // cover the whole value.
        pattern = Regex.Escape(pattern);
        pattern = pattern.Replace("\\*/", ".*/");
        pattern = pattern.Replace("/\\*", "/.*");
        return Regex.IsMatch(value, "\\A" + pattern + "\\z");
    }

    private static string Unquote(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }
        // Only the first character is checked, and the last character is dropped whatever it is,
        // so "\"a\"" becomes "a" and "\"\"" becomes empty.
        if (value[0] == '"' && value.Length >= 2)
        {
            value = value.Substring(1, value.Length - 2);
        }
        return value;
    }

}
