/*
 * Decides whether any Accept header entry admits a requested content type. The main media type
 * must be exactly equal. If a subtype is requested, a "type" parameter on that same entry must
 * match it, and a requested transfer syntax must also match a "transfer-syntax" parameter on that
 * entry. Parameter values may be quoted and may use "*" next to a slash as a wildcard.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;

internal static class AcceptHeaderExtensions
{
    public static bool Accepts(this IEnumerable<MediaTypeWithQualityHeaderValue> acceptHeaders, WelroVo.DicomWeb.ContentType requestedType)
    {
        foreach (MediaTypeWithQualityHeaderValue accept in acceptHeaders)
        {
            if (requestedType.MainType != accept.MediaType)
                continue;

            if (string.IsNullOrEmpty(requestedType.SubType))
                return true;

            foreach (NameValueHeaderValue parameter in accept.Parameters)
            {
                if (!(parameter.Name == "type"))
                    continue;

                if (!MatchesPattern(parameter.Value, requestedType.SubType))
                    continue;

                if (requestedType.TransferSyntax == null)
                    return true;

                if (accept.Parameters.Any(p => p.Name == "transfer-syntax" && MatchesPattern(p.Value, requestedType.TransferSyntax)))
                    return true;
            }
        }

        return false;
    }

    private static bool MatchesPattern(string pattern,
                                       string value)
    {
        // An empty requested value matches any pattern, so an absent subtype or syntax never
        // blocks a match.
        if (string.IsNullOrEmpty(value))
            return true;

        pattern = Unquote(pattern);

        if (value.Equals(pattern))
            return true;

        string expression = Regex.Escape(pattern);
        expression = expression.Replace(@"\*/", ".*/");
        expression = expression.Replace(@"/\*", "/.*");

        return Regex.IsMatch(value, "^" + expression + "$");
    }

    private static string Unquote(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        if (text.Length < 2)
            return text;

        if (text[0] != '"')
            return text;

        text = text.Substring(1, text.Length - 2);
        return text;
    }
}
