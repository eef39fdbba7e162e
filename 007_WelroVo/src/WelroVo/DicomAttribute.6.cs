/*
 * Checks an attribute's value against its value representation and value multiplicity, adding a
 * DicomValidationException to a ValidationCollector for each problem found. Validate and
 * ValidateCount build a fresh collector and empty item path, then call ValidateParts or
 * ValidateMultiplicity. ValidateParts splits string values on backslashes, checks how many there
 * are, and passes each one to ValidateValue. ValidateValue applies the character-set, length,
 * date/time and pattern checks, recursing into query range halves and person-name component
 * groups. MapErrorCode turns a validator's Length into the error code that gets reported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
	public partial class DicomAttribute
	{
		#region Private Methods

		/// <summary>
		/// The index is the value's 1-based position within a multi-valued attribute, or 0 for a
		/// text VR checked whole; it is stored on each error together with the path.
		/// </summary>
		internal void ValidateValue(ValidationCollector collector, string value, Stack<ItemLocation> path, int index)
		{
			uint maxLength;
			Validator validator;
			string[] rangeParts;
			DateTime parsed;
			ushort vrCode;
			string[] components;
			int componentIndex;
			string component;

			if (string.IsNullOrEmpty(value))
				return;

			// Error 478 is logged and collected, but the checks below still run on the same value.
			if (DataSet.HasValidationType(ValidationTypes.CharacterSet)
				&& DataSet.ValidationDataSet[Enums.Keyword.SpecificCharacterSet].String == ""
				&& NonAsciiPattern.IsMatch(value))
			{
				Logger.LogFormattedText(null, Priority2.Lowest, LogLevel.L_ERROR, "Faulty Attribute:", "[" + Group2.ToString("X4") + "," + Element2.ToString("X4") + "]. Value:  " + value);
				collector.AddError(new DicomValidationException(478, "Faulty Attribute:", "[" + Group2.ToString("X4") + "," + Element2.ToString("X4") + "]. Value:  " + value, this, path, index));
			}

			// Query ranges of dates and times are validated part by part
			if (DataSet.HasValidationType(ValidationTypes.ForQuery)
				&& (VRType == 0x4441 || VRType == 0x544D || VRType == 0x4454))
			{
				// A query range such as "20200101-20201231" becomes two halves, validated with
				// indexes 1 and 2. The return skips the length and pattern checks on the joined
				// text. An open range like "-20201231" yields an empty first half, which returns
				// at once.
				rangeParts = value.Split('-');
				if (rangeParts.Length == 2)
				{
					ValidateValue(collector, rangeParts[0], path, 1);
					ValidateValue(collector, rangeParts[1], path, 2);
					return;
				}
			}

			// The allowed length depends on whether the data set is validated for a query, so the
			// same VR can accept a longer value there.
			maxLength = VRType.MaxLength(new ValidationOptions { ForQuery = DataSet.ValidationTypes.HasFlag(ValidationTypes.ForQuery) });
			if (value.Length > maxLength)
			{
				// An over-long value is reported but not rejected outright; the date and pattern
				// checks still run.
				collector.AddError(new DicomValidationException(518, string.Format("Offending Attribute: [{0:X4}, {1:X4}]. Value:  {2}", Group2, Element2, value), VRType.ToString(), maxLength.ToString(), this, path, index));
			}

			if (DataSet.HasValidationType(ValidationTypes.DateRange))
			{
				vrCode = (ushort)VRType;
				if (vrCode == 0x4441) // DA
				{
					// A DA value that fails to parse gives 464; one that parses but lies outside
					// ValidDateMin..ValidDateMax gives 451.
					if (DateTime.TryParseExact(value, DateFormats, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AllowTrailingWhite | DateTimeStyles.NoCurrentDateDefault, out parsed))
					{
						if (parsed < DicomGlobal.ValidDateMin || parsed > DicomGlobal.ValidDateMax)
							collector.AddError(new DicomValidationException(451, "Offending Attribute: [" + Group2.ToString("x4") + "," + Element2.ToString("x4") + "].Value: " + value, this, path, index));
					}
					else
					{
						collector.AddError(new DicomValidationException(464, "Offending Attribute: [" + Group2.ToString("x4") + "," + Element2.ToString("x4") + "].Value: " + value, this, path, index));
					}
				}
				else if (vrCode == 0x4454) // DT
				{
					if (DateTime.TryParseExact(value, CompactDateFormats, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AllowTrailingWhite | DateTimeStyles.NoCurrentDateDefault, out parsed))
					{
						if (parsed < DicomGlobal.ValidDateMin || parsed > DicomGlobal.ValidDateMax)
							collector.AddError(new DicomValidationException(448, "Offending Attribute: [" + Group2.ToString("x4") + "," + Element2.ToString("x4") + "].Value: " + value, this, path, index));
					}
					else
					{
						collector.AddError(new DicomValidationException(452, "Offending Attribute: [" + Group2.ToString("x4") + "," + Element2.ToString("x4") + "].Value: " + value, this, path, index));
					}
				}
				else if (vrCode == 0x544D) // TM
				{
					// TM values are only checked for a parseable format, with no range check.
					if (!DateTime.TryParseExact(value, DateFormats2, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AllowTrailingWhite | DateTimeStyles.NoCurrentDateDefault, out parsed))
						collector.AddError(new DicomValidationException(463, "Offending Attribute: [" + Group2.ToString("x4") + "," + Element2.ToString("x4") + "].Value: " + value, this, path, index));
				}
			}

			// A null validator ends the method here, which also skips the person-name component
			// check below.
			validator = VRType.RegEx(DataSet);
			if (validator == null)
				return;

			if (validator.Rejects(value))
			{
				Logger.LogFormattedText(null, Priority2.Lowest, LogLevel.L_ERROR, "Faulty Attribute:", value);
				// Before the new error is added, drop any error with code 460 or 461 already
				// collected, so only one of these remains. SingleOrDefault throws if two such
				// errors are present, and removing null when none is found leaves the list
				// unchanged.
				collector.Errors.Remove(collector.Errors.SingleOrDefault(e => e.ErrorCode == 460));
				collector.Errors.Remove(collector.Errors.SingleOrDefault(e => e.ErrorCode == 461));
				// The validator's Length is passed through MapErrorCode, so, for example, 806 is
				// reported as 460.
				collector.AddError(new DicomValidationException(MapErrorCode(validator.Length), "Faulty Attribute: [" + Group2.ToString("X4") + "," + Element2.ToString("X4") + "]. Value:  " + value, this, path, index));
			}

			// Person names may hold several component groups
			if (VRType == 0x504E)
			{
				// With "A=B" and index 1, the groups are validated with indexes 2 and 3. A group
				// holds no '=', so each recursion stops after one level.
				components = value.Split('=');
				if (components.Length <= 1)
					return;

				for (componentIndex = 0; componentIndex < components.Length; componentIndex++)
				{
					component = components[componentIndex];
					ValidateValue(collector, component, path, index + 1);
					index++;
				}
			}
		}

		#endregion

		/// <summary>
		/// Codes 801 to 809 and 812 map to validation error codes; any other value is returned
		/// unchanged and used as the code itself.
		/// </summary>
		private int MapErrorCode(int code)
		{
			switch (code)
			{
				case 801: return 478;
				case 802: return 518;
				case 803: return 456;
				case 804: return 455;
				case 805: return 453;
				case 806: return 460;
				case 807: return 457;
				case 808: return 462;
				case 809: return 458;
				case 812: return 461;
				default: return code;
			}
		}

		// Validate that the value supplied is valid for the Vr of this Dicom attribute

		internal void Validate(string value, ValidationTypes types)
		{
			// The collector and path are created here, so the caller gets no access to the errors
			// collected.
			ValidationCollector collector = new ValidationCollector(true, types);
			ValidateParts(collector, value, new Stack<ItemLocation>());
		}

		internal void ValidateParts(ValidationCollector collector, string value, Stack<ItemLocation> path)
		{
			string[] parts;
			int partIndex;
			bool flag;
			int elementSize;
			TypeCode typeCode;
			int count;

			// A filter of 0 turns every check off.
			if (collector.TypeFilter == 0)
				return;

			// A null ValueBytes stops validation before either the string or binary path is taken.
			if (ValueBytes == null)
				return;

			// Text VRs are one value: they are not split on backslashes and get no multiplicity
			// check.
			if (VRType.isText)
			{
				ValidateValue(collector, value, path, 0);
				return;
			}

			if (VRType.isString)
			{
				// "a\b\c" gives 3 parts, so multiplicity is checked with 3 and the parts are
				// validated with indexes 1, 2 and 3.
				parts = value.Split('\\');
				ValidateMultiplicity(collector, parts.Length, value, path);
				for (partIndex = 0; partIndex < parts.Length; partIndex++)
				{
					ValidateValue(collector, parts[partIndex], path, partIndex + 1);
				}
				return;
			}

			// Binary values are counted from their bytes, so an empty array has nothing to count.
			if (ValueBytes.Length == 0)
				return;

			DescribeValueType(out flag, out elementSize, out typeCode);
			// With 12 bytes and 4-byte elements, count is 3.
			count = ValueBytes.Length / elementSize;
			ValidateMultiplicity(collector, count, value, path);
		}

		internal void ValidateCount(int count, string value, ValidationTypes types)
		{
			ValidationCollector collector = new ValidationCollector(true, types);
			ValidateMultiplicity(collector, count, value, new Stack<ItemLocation>());
		}

		/// <summary>
		/// Compares the value count with the VM text from the dictionary and reports at most one
		/// error, always at index 0.
		/// </summary>
		internal void ValidateMultiplicity(ValidationCollector collector, int count, string value, Stack<ItemLocation> path)
		{
			string[] multiplicity;
			int minimum;
			int step;
			int maximum;
			int stepIndex;

			if (collector.TypeFilter == 0)
				return;
			if (count == 0)
				return;
			// Zero counts and other-binary VRs are never multiplicity-checked.
			if (IsOtherBinaryVr(VRType))
				return;

			// Lists of UIDs in a query are only accepted for a few attributes
			if (count > 1 && VRType == 0x5549 && DataSet.HasValidationType(ValidationTypes.ForQuery)
				&& !(Group == 8 && Element >= 4449 && Element <= 4451))
			{
				collector.AddError(new DicomValidationException(469, "Offending Attribute: [" + Group2.ToString("X4") + "," + Element2.ToString("X4") + "]. Value:  " + value, this, path, 0));
				return;
			}

			// The VM text has the form "1", "1-n", "2-2n" or "1-3". Splitting on '-' gives the
			// minimum first, followed by an optional upper part.
			multiplicity = CDataDict.FindVM(Group2, Element2, DataSet).Split('-');
			minimum = int.Parse(multiplicity[0]);

			if (multiplicity.Length == 1)
			{
				if (count == minimum)
					return;
				// For the UID case named above, a query with a single value differing from a fixed
				// VM is accepted.
				if (VRType == 0x5549 && DataSet.HasValidationType(ValidationTypes.ForQuery))
					return;
				collector.AddError(new DicomValidationException(465, count, minimum, "Offending Attribute: [" + Group2.ToString("X4") + "," + Element2.ToString("X4") + "]. Value:  " + value, this, path, 0));
				return;
			}

			// "1-n": only the minimum applies, so a count of 0 never reaches here and a count of 1
			// or more passes.
			if (multiplicity[1] == "n")
			{
				if (count < minimum)
					collector.AddError(new DicomValidationException(466, count, minimum, "Offending Attribute: [" + Group2.ToString("X4") + "," + Element2.ToString("X4") + "]. Value:  " + value, this, path, 0));
				return;
			}

			stepIndex = multiplicity[1].IndexOf("n");
			if (stepIndex != -1)
			{
				// "2-2n" gives step 2: a count of 4 passes, while 3 fails with 467 because 3 % 2
				// is not 0.
				step = int.Parse(multiplicity[1].Substring(0, stepIndex));
				if (count < minimum || count % step != 0)
					collector.AddError(new DicomValidationException(467, count, minimum, step, "Offending Attribute: [" + Group2.ToString("X4") + "," + Element2.ToString("X4") + "]. Value:  " + value, this, path, 0));
				return;
			}

			// "1-3": counts 1 to 3 pass and 4 fails with 468.
			maximum = int.Parse(multiplicity[1]);
			if (count < minimum || count > maximum)
				collector.AddError(new DicomValidationException(468, count, minimum, maximum, "Offending Attribute: [" + Group2.ToString("X4") + "," + Element2.ToString("X4") + "]. Value:  " + value, this, path, 0));
		}
	}
}
