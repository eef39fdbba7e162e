using WelroVo.DicomWeb;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;

internal static class MediaTypeExtensions
{
    public static bool AcceptsContentType(this IEnumerable<MediaTypeWithQualityHeaderValue> acceptTypes, ContentType typeToLookFor)
    {
        foreach (var acceptType in acceptTypes)
            if (acceptType.MediaType == typeToLookFor.MainType)
            {
                // An empty SubType accepts any entry whose main type matches.
                if (string.IsNullOrEmpty(typeToLookFor.SubType)) return true;
                foreach (NameValueHeaderValue nameValueHeaderValue in acceptType.Parameters)
                {
                    if (nameValueHeaderValue.Name == "type" &&
                        compareDelimitedSegmentedStrings(nameValueHeaderValue.Value, typeToLookFor.SubType))
                    {
                        // Without a TransferSyntax the matching "type" parameter is enough;
                        // otherwise the same entry must also carry a matching "transfer-syntax".
                        if (typeToLookFor.TransferSyntax == null) return true;
                        if
                        (
                            acceptType.Parameters.Any(pair =>
                                pair.Name == "transfer-syntax" &&
                                compareDelimitedSegmentedStrings(pair.Value, typeToLookFor.TransferSyntax))
                        ) return true;
                    }
                }
            }

        return false;
    }

    private static bool compareDelimitedSegmentedStrings(string targetString, string stringToMatch)
    {
        // A null or empty value to match counts as matched.
        if (string.IsNullOrEmpty(stringToMatch))
        {
            return true;
        }

        string unquoted = RemoveQuotes(targetString);
        targetString = unquoted.Replace("*/", ".*/");
        targetString = targetString.Replace("/*", "/.*");

        if (stringToMatch.Equals(targetString))
        {
            return true;
        }

        string pattern = Regex.Escape(unquoted);
        pattern = pattern.Replace(@"\*/", ".*/");
        pattern = pattern.Replace(@"/\*", "/.*");

        return Regex.IsMatch(stringToMatch, "^" + pattern + "$");
    }

    private static string RemoveQuotes(string targetString)
    {
        if (!string.IsNullOrEmpty(targetString))
        {
            // Only the leading quote is checked, but the first and last characters are both
            // dropped, so "\"abc\"" becomes "abc".
            if (targetString.Length >= 2 && (targetString[0] == '\"'))
                targetString = targetString.Substring(1, targetString.Length - 2);
        }

        return targetString;
    }
}
