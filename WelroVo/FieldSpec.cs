/*
 * Describes one field: its owner, alias and fallback names as PaddedText, plus a label, a
 * description, a length and a position. PaddedText trims its text when it is created, so every
 * comparison and hash ignores surrounding whitespace.
 */
using System;

internal class FieldSpec
{
	internal class PaddedText
	{
		private readonly string value;

		/// <summary>
		/// Trimming here is what lets later comparisons ignore padding.
		/// </summary>
		private PaddedText(string text)
		{
			value = text.Trim();
		}

		internal int Length()
		{
			return value.Length;
		}
		public static string ToTrimmedString(FieldSpec.PaddedText text)
		{
			return text.value.Trim();
		}
		public static FieldSpec.PaddedText Create(string text)
		{
			return new FieldSpec.PaddedText(text);
		}
		public static bool IsSame(FieldSpec.PaddedText left, FieldSpec.PaddedText right)
		{
			return left.value == right.value;
		}
		public static bool IsDifferent(FieldSpec.PaddedText left, FieldSpec.PaddedText right)
		{
			return left.value != right.value;
		}
		/// <summary>
		/// Only the right side needs trimming, so "AB " matches Create(" AB").
		/// </summary>
		public static bool MatchesText(FieldSpec.PaddedText left, string right)
		{
			return left.value == right.Trim();
		}
		public static bool DiffersFromText(FieldSpec.PaddedText left, string right)
		{
			return left.value != right.Trim();
		}
		public override bool Equals(object a)
		{
			FieldSpec.PaddedText other = a as FieldSpec.PaddedText;
			return other != null && other.value == value;
		}
		/// <summary>
		/// Hashes the trimmed value, which keeps it consistent with Equals.
		/// </summary>
		public override int GetHashCode()
		{
			return value.GetHashCode();
		}
	}

	internal FieldSpec.PaddedText Owner;

	internal FieldSpec.PaddedText Alias;

	internal FieldSpec.PaddedText Fallback;

	internal string Label;

	internal string Description;

	internal int Length;

	internal int Position;
}
