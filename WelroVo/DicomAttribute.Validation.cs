/*
 * Checks an attribute's text against the data set's validation settings and records each failure
 * as a DicomValidationException in a ValidationContext rather than throwing. ValidateText and
 * ValidateTagValue build a fresh context and an empty location stack. ValidateValues2 then splits
 * the value, checks multiplicity and hands each piece to ValidateValue. ValidateValue checks
 * character set, length, dates and the VR pattern, and recurses for query ranges and '='-separated
 * groups. ResolveErrorCode turns a validator position into the error code that is reported.
 */
using WelroVo.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;


namespace WelroVo
{
	public partial class DicomAttribute : IDisposable
	{
		/// <summary>
		/// Returns true only when group 40, element 8, expected VR 18771 and actual VR 21843 all
		/// hold. In that case the current value is reread as a 16-bit number, stored back as
		/// invariant-culture text under VR 18771, so 12 becomes "12". Any other combination returns
		/// false and changes nothing.
		/// </summary>
		internal bool ValidateVrPair(CVRType expectedVr, CVRType actualVr)
		{
			if (_Group != 40 || _Element != 8 || expectedVr != 18771 || actualVr != 21843)
			{
				return false;
			}
			// Convert.ToUInt16 throws when Value cannot be converted or exceeds 65535.
			uint frames = Convert.ToUInt16(Value);
			string frameCountText = frames.ToString(CultureInfo.InvariantCulture);
			VRType = (CVRType)18771;
			SetStringValue(frameCountText, true);
			return true;
		}

		/// <summary>
		/// Position is the 1-based index within a multi-valued attribute, or 0 for a whole text
		/// value, and is copied into every error raised. Null or empty input is not checked at all.
		/// </summary>
		internal void ValidateValue(ValidationContext context, string value, Stack<ItemLocation> locations, int position)
		{
			if (string.IsNullOrEmpty(value))
			{
				return;
			}

			// Fires only when no specific character set is held (empty string) and the value
			// matches AttributeNamePattern. It both logs and adds error 478.
			if ((DataSet.HasValidationType(ValidationTypes.CharacterSet) || DataSet.ValidationOptions.CharacterSet)
				&& DataSet.ValidationDataSet[WelroVo.Enums.Keyword.SpecificCharacterSet].String == ""
				&& AttributeNamePattern.IsMatch(value))
			{
				Logger.LogCharCodes(null, ScanMode.Default, LogLevel.L_ERROR, "Faulty Attribute:", "[" + _Group.ToString("X4") + "," + _Element.ToString("X4") + "]. Value:  " + value);
				context.AddError(new DicomValidationException(478, "Faulty Attribute:", "[" + _Group.ToString("X4") + "," + _Element.ToString("X4") + "]. Value:  " + value, this, locations, position));
			}

			bool forQuery = DataSet.HasValidationType(ValidationTypes.ForQuery) || DataSet.ValidationOptions.ForQuery;
			// In query mode a value with exactly one hyphen is a range. Each side is validated as
			// position 1 and 2, and the remaining checks are skipped for the whole text.
			// "-20201231" splits into "" and "20201231", so the empty side returns at once. Values
			// with no hyphen or several hyphens fall through.
			if (forQuery && (VRType == 17473 || VRType == 21581 || VRType == 17492))
			{
				string[] range = value.Split('-');
				if (range.Length == 2)
				{
					ValidateValue(context, range[0], locations, 1);
					ValidateValue(context, range[1], locations, 2);
					return;
				}
			}

			uint maxLength = VRType.MaxLength(new ValidationOptions { ForQuery = (DataSet.ValidationTypes & ValidationTypes.ForQuery) != 0 });
			if (value.Length > maxLength)
			{
				context.AddError(new DicomValidationException(518, string.Format("Offending Attribute: [{0:X4}, {1:X4}]. Value:  {2}", _Group, _Element, value), VRType.ToString(), maxLength.ToString(), this, locations, position));
			}

			// Each of the three VRs is parsed with its own format list and failure code. VRs 17473
			// and 17492 are also bounded by ValidDateMin and ValidDateMax, while 21581 gets only
			// the parse check.
			if (DataSet.HasValidationType(ValidationTypes.DateRange) || DataSet.ValidationOptions.DateRange)
			{
				ushort vr = (ushort)VRType;
				DateTime result;
				if (vr == 17473)
				{
					if (!DateTime.TryParseExact(value, DateFormats, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AllowTrailingWhite | DateTimeStyles.NoCurrentDateDefault, out result))
					{
						context.AddError(new DicomValidationException(464, "Offending Attribute: [" + _Group.ToString("x4") + "," + _Element.ToString("x4") + "].Value: " + value, this, locations, position));
					}
					else if (result < DicomGlobal.ValidDateMin || result > DicomGlobal.ValidDateMax)
					{
						context.AddError(new DicomValidationException(451, "Offending Attribute: [" + _Group.ToString("x4") + "," + _Element.ToString("x4") + "].Value: " + value, this, locations, position));
					}
				}
				else if (vr == 17492)
				{
					if (!DateTime.TryParseExact(value, DateFormatsFull, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AllowTrailingWhite | DateTimeStyles.NoCurrentDateDefault, out result))
					{
						context.AddError(new DicomValidationException(452, "Offending Attribute: [" + _Group.ToString("x4") + "," + _Element.ToString("x4") + "].Value: " + value, this, locations, position));
					}
					else if (result < DicomGlobal.ValidDateMin || result > DicomGlobal.ValidDateMax)
					{
						context.AddError(new DicomValidationException(448, "Offending Attribute: [" + _Group.ToString("x4") + "," + _Element.ToString("x4") + "].Value: " + value, this, locations, position));
					}
				}
				else if (vr == 21581)
				{
					if (!DateTime.TryParseExact(value, DateFormatsCompact, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AllowTrailingWhite | DateTimeStyles.NoCurrentDateDefault, out result))
					{
						context.AddError(new DicomValidationException(463, "Offending Attribute: [" + _Group.ToString("x4") + "," + _Element.ToString("x4") + "].Value: " + value, this, locations, position));
					}
				}
			}

			// A null validator means the VR has no pattern. Returning here also skips the '='
			// group split below.
			Validator validator = VRType.RegEx(DataSet);
			if (validator == null)
			{
				return;
			}

			if (validator.IsExcluded(value))
			{
				Logger.LogCharCodes(null, ScanMode.Default, LogLevel.L_ERROR, "Faulty Attribute:", value);
				// Example: validator position 806 reports error 460.
				int errorCode = ResolveErrorCode(validator.Position);

				List<DicomValidationException> errors = context.Errors;
				// A failed pattern check replaces errors 460 and 461 already held in the context.
				// Every matching entry is removed before the new error is added.
				foreach (DicomValidationException held in errors.Where(PredicateCache.FirstErrorPredicate ?? (PredicateCache.FirstErrorPredicate = PredicateCache.Instance.HasErrorCode460)).ToList())
				{
					errors.Remove(held);
				}
				foreach (DicomValidationException held in errors.Where(PredicateCache.SecondErrorPredicate ?? (PredicateCache.SecondErrorPredicate = PredicateCache.Instance.HasErrorCode461)).ToList())
				{
					errors.Remove(held);
				}

				context.AddError(new DicomValidationException(errorCode, "Faulty Attribute: [" + _Group.ToString("X4") + "," + _Element.ToString("X4") + "]. Value:  " + value, this, locations, position));
			}

			if (VRType == 20558)
			{
				// The whole value was already checked above. When it has several '='-separated
				// groups, each is checked again at position + 1, so "A=B=C" makes three calls. No
				// group still holds '=', so the recursion goes one level deep.
				string[] groups = value.Split('=');
				if (groups.Length > 1)
				{
					for (int index = 0; index < groups.Length; index++)
					{
						ValidateValue(context, groups[index], locations, position + 1);
					}
				}
			}
		}

		/// <summary>
		/// Codes 801 to 809 and 812 map to fixed error codes. Any other code, such as 810 or 811,
		/// is returned unchanged.
		/// </summary>
		private int ResolveErrorCode(int code)
		{
			switch (code)
			{
				case 801:
					return 478;
				case 802:
					return 518;
				case 803:
					return 456;
				case 804:
					return 455;
				case 805:
					return 453;
				case 806:
					return 460;
				case 807:
					return 457;
				case 808:
					return 462;
				case 809:
					return 458;
				case 812:
					return 461;
				default:
					return code;
			}
		}

		internal void ValidateText(string value, ValidationTypes types, ValidationOptions options)
		{
			ValidationContext dicomValidationHandler = new ValidationContext(true, types, options);
			ValidateValues2(dicomValidationHandler, value, new Stack<ItemLocation>());
		}

		internal void ValidateValues2(ValidationContext context, string value, Stack<ItemLocation> locations)
		{
			// Validation stops early when no types are requested, the options equal None, or no
			// raw data is held.
			if (context.Types == 0)
			{
				return;
			}
			if (object.Equals(context.Options, ValidationOptions.None))
			{
				return;
			}
			if (data == null)
			{
				return;
			}

			if (VRType.IsText)
			{
				ValidateValue(context, value, locations, 0);
				return;
			}

			if (VRType.IsString)
			{
				// "A\B" gives two values, which are counted for multiplicity and validated as
				// positions 1 and 2.
				string[] values = value.Split('\\');
				ValidateMultiplicity(context, values.Length, value, locations);
				for (int index = 0; index < values.Length; index++)
				{
					ValidateValue(context, values[index], locations, index + 1);
				}
				return;
			}

			// An empty buffer returns before the division below.
			if (data.Length == 0)
			{
				return;
			}

			GetVRTypeInfo(out bool _, out int valueSize, out TypeCode _);
			// The count is the number of fixed-size binary values, so 12 bytes of 4-byte values
			// gives 3.
			int count = data.Length / valueSize;
			ValidateMultiplicity(context, count, value, locations);
		}

		/// <summary>
		/// Checks multiplicity only, using the count the caller supplies.
		/// </summary>
		internal void ValidateTagValue(int count, string value, ValidationTypes types, ValidationOptions options)
		{
			ValidationContext dicomValidationHandler = new ValidationContext(true, types, options);
			ValidateMultiplicity(dicomValidationHandler, count, value, new Stack<ItemLocation>());
		}
	}
}
