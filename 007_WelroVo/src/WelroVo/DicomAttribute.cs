/*
 * Checks an attribute's string value against validation options, adding each problem as a warning
 * to a shared collector and logging it as an error. ValidateMultiplicity is the entry point: it
 * returns early when there is nothing to check, then passes text values to ValidateAttribute
 * whole, while string values get a value-count check before ValidateAttribute. For other values,
 * the count comes from the byte length. ValidateAttribute splits values into parts and uses
 * ValidateLength for per-part size limits.
 */
using global::WelroVo.Enums;
using global::WelroVo.Internal;
using global::System;
using global::System.Collections;
using global::System.Collections.Generic;
using global::System.Globalization;
using global::System.IO;
using global::System.Linq;
using global::System.Runtime.InteropServices;
using global::System.Text;
using global::System.Text.RegularExpressions;
using global::System.Web.Services;
using global::System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WelroVo
{
	public partial class DicomAttribute : IDisposable
	{
		private const string OffendingAttributeMessage = "Offending attribute! ";

		// Two-character value representation codes
		private const ushort DateVr = 0x4441;

		private const ushort TimeVr = 0x544D;

		private const ushort DateTimeVr = 0x4454;

		private const ushort PersonNameVr = 0x504E;

		private const ushort LongTextVr = 0x4C54;

		private const ushort ShortTextVr = 0x5354;

		private const ushort UnlimitedTextVr = 0x5554;

		internal static Regex UidPattern;

		internal static Regex LooseUidPattern;

		internal static Regex CodeStringPattern;

		internal static Regex ValidationPatternFour;

		internal static Regex PrintableTextPattern;

		internal static Regex NonAsciiPattern;

		internal static Regex NoLineBreakPattern;

		internal static Regex AgePattern;

		internal static Regex DecimalStringPattern;

		internal static Regex IntegerStringPattern;

		internal static Regex DatePattern;

		internal static Regex TimePattern;

		internal static Regex DateTimePattern;

		internal static Regex LeadingOrTrailingDotPattern;

		internal static Regex RepeatedDotPattern;

		internal static Regex NoDotPattern;

		internal static Regex LeadingZeroPattern;

		internal static Regex NonNumericPattern;

		internal static Regex NonCodeCharPattern;

		internal static Regex BackslashPattern;

		private static readonly char[] ReservedCharacters;

		internal static char[] PaddingChars;

		private static Encoding CharacterEncoding;

		internal static DicomAttribute CachedAttribute;

		internal static readonly string[] CompactDateFormats;

		internal static readonly string[] DateFormats;

		internal static readonly string[] DateFormats2;

		private static readonly DicomDataSet EmptyDataSet;

		private string decodedValue;

		internal DicomDataSet DataSet;

		public DelayedDataRoutine DelayedData;

		internal ushort Element2;

		internal ushort Group2;

		internal bool IsEmpty;

		internal bool IsEncoded;

		private bool IsUndefinedLength;

		private object content;

		private ushort vrCode;

		private string bulkDataUri;

		private object objectValue;

		/// <summary>
		/// Called recursively for each side of a query range, so the parts go through the normal
		/// checks below.
		/// </summary>
		internal void ValidateAttribute(ValidationCollector context, string value, Stack<ItemLocation> path)
		{
			ValidationOptions options = context.Options;
			// In query mode a hyphen in a date, time or date-time value marks a range. For example
			// "20200101-20201231" becomes two parts that are validated separately.
			if (options.ForQuery && (VRType == DateVr || VRType == TimeVr || VRType == DateTimeVr) && value.Contains("-"))
			{
				// The length check covers the whole range string and reports it at index 0.
				ValidateLength(context, path, 0, value, VRType.MaxLength(options));
				foreach (Validator validator in GetValidators)
				{
					// The first matching validator records a warning and ends all checking of this
					// value, so its parts are not validated.
					if (validator.MatchRegex(value))
					{
						DicomValidationException ex = new DicomValidationException(validator.Length, value, this, path, 0);
						context.AddWarning(ex);
						Logger.LogFormattedText(null, Priority2.Lowest, LogLevel.L_ERROR, OffendingAttributeMessage, ex.Message);
						return;
					}
				}
				// RemoveEmptyEntries drops empty sides, so "-20201231" yields one part.
				string[] rangeParts = value.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
				for (int j = 0; j < rangeParts.Length; j++)
				{
					string part = rangeParts[j];
					ValidateAttribute(context, part, path);
				}
				// Returning here stops the range string itself from being checked as one value
				// below.
				return;
			}
			if (options.DataLength)
			{
				string[] array = new string[] { value };
				if (VRType == PersonNameVr)
				{
					// More than two '=' means more than three name groups; the warning is recorded
					// but checking goes on.
					if (value.Count(c => c == '=') > 2)
					{
						DicomValidationException ex2 = new DicomValidationException(810, value, this, path, 0);
						context.AddWarning(ex2);
						Logger.LogFormattedText(null, Priority2.Lowest, LogLevel.L_ERROR, OffendingAttributeMessage, ex2.Message);
					}
					array = value.Split('=');
				}
				else if (VRType != LongTextVr && VRType != ShortTextVr && VRType != UnlimitedTextVr)
				{
					array = value.Split('\\');
				}
				for (int i = 0; i < array.Length; i++)
				{
					string text = array[i];
					ValidateLength(context, path, i, text, VRType.MaxLength(options));
					foreach (Validator validator in GetValidators)
					{
						// Validator warnings are raised per part only when Detailed is set, after
						// the length check.
						if (options.Detailed && validator.Accepts(text))
						{
							DicomValidationException ex3 = new DicomValidationException(validator.Length, text, this, path, i);
							context.AddWarning(ex3);
							Logger.LogFormattedText(null, Priority2.Lowest, LogLevel.L_ERROR, OffendingAttributeMessage, ex3.Message);
						}
					}
				}
			}
			// Runs whether or not DataLength is set. Non-ASCII text is flagged only when the data
			// set's SpecificCharacterSet string is null or empty.
			if (options.CharacterSet && string.IsNullOrEmpty(this.DataSet.ValidationDataSet[Enums.Keyword.SpecificCharacterSet].String) && NonAsciiPattern.IsMatch(value))
			{
				DicomValidationException ex4 = new DicomValidationException(801, value, this, path, 0);
				context.AddWarning(ex4);
				Logger.LogFormattedText(null, Priority2.Lowest, LogLevel.L_ERROR, OffendingAttributeMessage, ex4.Message);
			}
		}

		private void ValidateLength(ValidationCollector context, Stack<ItemLocation> path, int index, string value, uint maxLength)
		{
			// A limit of 16 accepts a 16-character part but warns with code 802 on a 20-character
			// one.
			if (value.Length <= maxLength)
			{
				return;
			}
			DicomValidationException ex = new DicomValidationException(802, value, VRType.ToString(), maxLength.ToString(), this, path, index);
			context.AddWarning(ex);
			Logger.LogFormattedText(null, Priority2.Lowest, LogLevel.L_ERROR, OffendingAttributeMessage, ex.Message);
		}

		internal void ValidateMultiplicity(ValidationCollector context, string value, Stack<ItemLocation> path)
		{
			ValidationOptions options = context.Options;
			// With no options set nothing is checked, not even the character set.
			if (options.Equals(ValidationOptions.None))
			{
				return;
			}
			if (ValueBytes == null)
			{
				return;
			}
			if (!options.PrivateAttributes && IsPrivate)
			{
				return;
			}
			// Text types skip the count check because their values are not split.
			if (VRType.isText)
			{
				ValidateAttribute(context, value, path);
				return;
			}
			if (VRType.isString)
			{
				Validate(context, value.Split('\\').Length, value, path);
				ValidateAttribute(context, value, path);
				return;
			}
			if (ValueBytes != null && ValueBytes.Length != 0)
			{
				DescribeValueType(out var _, out var size, out var _);
				// Integer division drops any remainder, so 10 bytes of 4-byte values count as 2.
				int count = ValueBytes.Length / size;
				Validate(context, count, value, path);
			}
		}
	}
}
