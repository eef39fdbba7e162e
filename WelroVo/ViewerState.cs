/*
 * Holds a viewer's titles, page count, flags and three text values kept in trimmed form.
 * TrimmedText trims its string once when it is built and compares by that trimmed content,
 * trimming raw strings before it compares against them.
 */
using System;

internal class ViewerState
{
	internal ViewerState.TrimmedText PrimaryValue;
	internal ViewerState.TrimmedText BackupValue;
	internal ViewerState.TrimmedText CurrentValue;
	internal string Title;
	internal string Subtitle;
	internal int PageCount;
	internal int Flags;

	public ViewerState()
	{
	}

	internal class TrimmedText
	{
		private readonly string text;

		private TrimmedText(string value)
		{
			// The value must not be null, because Trim is called on it directly.
			text = value.Trim();
		}

		internal int GetLength()
		{
			return text.Length;
		}

		public static string ToText(TrimmedText value)
		{
			return value.text.Trim();
		}

		public static TrimmedText FromString(string value)
		{
			return new TrimmedText(value);
		}

		public static bool AreEqual(TrimmedText left, TrimmedText right)
		{
			return left.text == right.text;
		}

		public static bool AreDifferent(TrimmedText left, TrimmedText right)
		{
			return left.text != right.text;
		}

		public static bool MatchesText(TrimmedText left, string right)
		{
			// The raw string is trimmed first, so " abc " matches a TrimmedText built from "abc".
			return left.text == right.Trim();
		}

		public static bool DiffersFromText(TrimmedText left, string right)
		{
			return left.text != right.Trim();
		}

		public override bool Equals(object obj)
		{
			TrimmedText other = obj as TrimmedText;
			// Equals and GetHashCode both use the same trimmed text, so equal instances hash alike
			// and can serve as dictionary keys.
			return other != null && other.text == text;
		}

		public override int GetHashCode()
		{
			return text.GetHashCode();
		}
	}
}
