/*
 * Holds a record of three trimmed text values plus a title, label, index and total; the nested
 * wrapper trims its string once when built and compares by that trimmed content.
 */
using System;

internal class TextRecord
{
	internal class TrimmedText
	{
		private string text;
		private TrimmedText(string value)
		{
			// Trimming here keeps stored text free of leading and trailing whitespace; a null
			// value throws.
			this.text = value.Trim();
		}
		public static string ToText(TrimmedText value)
		{
			return value.text.Trim();
		}
		public static TrimmedText FromText(string value)
		{
			return new TrimmedText(value);
		}
		internal int GetLength()
		{
			return this.text.Length;
		}
		public static bool IsSameText(TrimmedText left, TrimmedText right)
		{
			return left.text == right.text;
		}
		public static bool IsDifferentText(TrimmedText left, TrimmedText right)
		{
			return left.text != right.text;
		}
		public static bool MatchesText(TrimmedText left, string right)
		{
			// The plain string is trimmed too, so " ab " matches a wrapper built from "ab".
			return left.text == right.Trim();
		}
		public static bool DiffersFromText(TrimmedText left, string right)
		{
			return left.text != right.Trim();
		}
		public override bool Equals(object obj)
		{
			TrimmedText other = obj as TrimmedText;
			// Equals and GetHashCode both use the trimmed text, so equal wrappers hash alike.
			return other != null && other.text == this.text;
		}
		public override int GetHashCode()
		{
			return this.text.GetHashCode();
		}
	}
	internal TrimmedText FirstText;
	internal TrimmedText SecondText;
	internal TrimmedText ThirdText;
	internal string Title;
	internal string Label;
	internal int Index;
	internal int Total;
}
