/*
 * Formats float and double values with invariant-culture rules, so the output does not depend on
 * the current thread culture; a null or empty format falls back to default formatting.
 */
using System.Globalization;

internal static class InvariantFormatting
{
	public static string ToInvariantString(this float value, string format)
	{
		string result;
		try
		{
			if (string.IsNullOrEmpty(format))
			{
				result = value.ToString(NumberFormatInfo.InvariantInfo);
			}
			else
			{
				result = value.ToString(format, NumberFormatInfo.InvariantInfo);
			}
		}
		catch
		{
			// If ToString rejects the format string, the value falls back to default invariant
			// formatting instead of the exception propagating.
			result = value.ToString(NumberFormatInfo.InvariantInfo);
		}
		return result;
	}

	public static string ToInvariantString(this double value, string format)
	{
		string result;
		try
		{
			if (string.IsNullOrEmpty(format))
			{
				result = value.ToString(NumberFormatInfo.InvariantInfo);
			}
			else
			{
				result = value.ToString(format, NumberFormatInfo.InvariantInfo);
			}
		}
		catch
		{
			result = value.ToString(NumberFormatInfo.InvariantInfo);
		}
		return result;
	}
}
