using System;
using System.Globalization;

namespace WelroVo.Newtonsoft.Json
{
	/// <summary>
	/// Adds the JSON path, and the line and position where the reader has them, to an error
	/// message: "Bad value. Path 'a.b', line 2, position 7."
	/// </summary>
	internal static class JsonMessageFormatter
	{
		internal static string FormatMessage(global::Newtonsoft.Json.IJsonLineInfo lineInfo, string path, string message)
		{
			if (!message.EndsWith(Environment.NewLine, StringComparison.Ordinal))
			{
				message = message.Trim();
				if (!message.EndsWith(".", StringComparison.Ordinal))
				{
					message += ".";
				}
				message += " ";
			}
			message += string.Format(CultureInfo.InvariantCulture, "Path '{0}'", path);
			if (lineInfo != null && lineInfo.HasLineInfo())
			{
				message += string.Format(CultureInfo.InvariantCulture, ", line {0}, position {1}", lineInfo.LineNumber, lineInfo.LinePosition);
			}
			message += ".";
			return message;
		}
	}
}
