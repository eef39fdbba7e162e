/*
 * Holds viewer state: three keys kept as TrimmedText, plus a label, description, count and index.
 * TrimmedText stores its string already trimmed, so every comparison ignores leading and trailing
 * whitespace.
 */
using System;

internal class ViewerState
{
	internal class TrimmedText
	{
		private readonly string text;

		/// <summary>
		/// Private, so instances come only from FromString; a null value throws on Trim.
		/// </summary>
		private TrimmedText(string value)
		{
			text = value.Trim();
		}

		internal int Length()
		{
			return text.Length;
		}

		public static string ToPlainString(TrimmedText value)
		{
			return value.text.Trim();
		}

		public static TrimmedText FromString(string value)
		{
			return new TrimmedText(value);
		}

		public static bool IsSameAs(TrimmedText left, TrimmedText right)
		{
			return left.text == right.text;
		}

		public static bool IsDifferentFrom(TrimmedText left, TrimmedText right)
		{
			return left.text != right.text;
		}

		/// <summary>
		/// The string side is trimmed before comparing, so "ab " matches a key made from " ab".
		/// </summary>
		public static bool MatchesText(TrimmedText left, string right)
		{
			return left.text == right.Trim();
		}

		public static bool DiffersFromText(TrimmedText left, string right)
		{
			return left.text != right.Trim();
		}

		public override bool Equals(object obj)
		{
			TrimmedText other = obj as TrimmedText;
			return other != null && other.text == text;
		}

		/// <summary>
		/// Hashes the trimmed text, in step with Equals, so keys differing only in outer whitespace
		/// hash alike.
		/// </summary>
		public override int GetHashCode()
		{
			return text.GetHashCode();
		}
	}

	internal ViewerState.TrimmedText PrimaryKey;

	internal ViewerState.TrimmedText BackupKey;

	internal ViewerState.TrimmedText ThirdKey;

	internal string Label;

	internal string Description;

	internal int Count;

	internal int Index;
}
