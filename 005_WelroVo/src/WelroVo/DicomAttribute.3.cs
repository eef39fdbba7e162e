/*
 * Reads and writes the raw value bytes of a DICOM attribute. Typed getters decode floats and
 * doubles from those bytes, and GetStringValue decodes text through the data set's character set,
 * caching the trimmed result. SetElement and SetBytes bind the attribute to a tag and store
 * even-length padded bytes, or hand them to a pixel source for one tag. SetValue normalizes text,
 * can validate it, and encodes it before storing. ValidateValue checks a string against the data
 * set's active validation types and reports each problem to a ValidationContext.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
	public partial class DicomAttribute : IDisposable
	{
		internal float[] ToFloatArray()
		{
			// Trailing bytes that do not fill a whole float are ignored: 10 bytes give 2 floats.
			int count = ValueBytes.Length / 4;
			float[] array = BufferAllocator.NewFloatArray((long)count);
			for (int index = 0; index < count; index++)
			{
				array[index] = GetFloat(index);
			}
			return array;
		}

		internal float GetFloat(int index)
		{
			// A buffer shorter than one float yields 0 instead of reading past the end.
			if (ValueBytes != null && ValueBytes.Length >= 4)
			{
				return BitConverter.ToSingle(ValueBytes, index * 4);
			}
			return 0f;
		}

		internal float GetFloatValue()
		{
			return GetFloat(0);
		}

		internal double[] ToDoubleArray()
		{
			// Same truncation rule as ToFloatArray with 8-byte doubles: 20 bytes give 2 values.
			int count = ValueBytes.Length / 8;
			double[] array = new double[count];
			for (int index = 0; index < count; index++)
			{
				array[index] = GetDouble(index);
			}
			return array;
		}

		internal double GetDouble(int index)
		{
			if (ValueBytes != null && ValueBytes.Length >= 8)
			{
				return BitConverter.ToDouble(ValueBytes, index * 8);
			}
			return 0d;
		}

		internal double GetDoubleValue()
		{
			return GetDouble(0);
		}

		internal int[] ToIntArray()
		{
			// Works only when Value holds a string array; each entry is parsed with int.Parse.
			string[] array = Value as string[];
			int[] array2 = new int[array.Length];
			for (int index = 0; index < array.Length; index++)
			{
				array2[index] = int.Parse(array[index]);
			}
			return array2;
		}

		internal string GetStringValue(DicomDataSet dicomDataset)
		{
			if (ValueBytes == null)
			{
				return "";
			}
			bool isNumericString = ValueRepresentation.isNumericString;
			// Only in this branch does the result go into trimmedValue. A different data set
			// decodes with its own character set and bypasses the cache.
			if (dicomDataset == null || ReferenceEquals(dicomDataset, dataSet) || isNumericString)
			{
				// The cached text is reused only for group 40 or numeric-string VRs. Other values
				// are decoded again on each call, and the new result is stored.
				if (trimmedValue == null || (Group != 40 && !isNumericString))
				{
					trimmedValue = DicomCharsetCodec.DecodeText(dicomDataset, ValueRepresentation, ValueBytes).TrimEnd(PaddingChars);
				}
				return trimmedValue;
			}
			return DicomCharsetCodec.DecodeText(dicomDataset, ValueRepresentation, ValueBytes).TrimEnd(PaddingChars);
		}

		private void SetElement(ushort groupID, ushort elementID, DicomDataSet dd, PixelDataSource pixelData)
		{
			// ResetTo runs first so the tag and VR set below are not cleared by the reset. The VR
			// lookup receives the data set as well as the tag.
			ResetTo(dd);
			group = groupID;
			Element2 = elementID;
			ValueRepresentation = CDataDict.FindVR(groupID, elementID, dd);
			// For this tag the value lives in a pixel source rather than ValueBytes, so the
			// attribute is marked non-empty.
			if (groupID == 32736 && elementID == 16)
			{
				pixels = pixelData;
				IsEmptyValue = false;
			}
		}

		private void SetElement(Keyword pKeyword, DicomDataSet dd, PixelDataSource pixelData)
		{
			SetElement(BufferAllocator.GroupOf(pKeyword), BufferAllocator.ElementOf(pKeyword), dd, pixelData);
		}

		private void SetElement(ushort groupID, ushort elementID, DicomDataSet dd)
		{
			ResetTo(dd);
			group = groupID;
			Element2 = elementID;
			ValueRepresentation = CDataDict.FindVR(groupID, elementID, dd);
			if (groupID == 32736 && elementID == 16)
			{
				pixels = null;
				IsEmptyValue = false;
			}
		}

		private void SetElement(Keyword pKeyword, DicomDataSet dd)
		{
			SetElement(BufferAllocator.GroupOf(pKeyword), BufferAllocator.ElementOf(pKeyword), dd);
		}

		internal void SetUInt(uint value)
		{
			SetBytes(BitConverter.GetBytes(value), false);
		}

		internal void SetBytes(byte[] bytes, bool ValidateLength)
		{
			// The pixel tag's bytes are wrapped in a PixelDataSource read as implicit VR little
			// endian, and ValueBytes is left unchanged.
			if (group == 32736 && Element2 == 16)
			{
				pixels = PixelDataSource.Create(bytes, DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian, dataSet, ValidateLength);
				return;
			}
			int length = bytes.Length;
			// Rounds up to an even length: 5 gives 6, 4 stays 4.
			int paddedLength = length + 1 & -2;
			ValueBytes = BufferAllocator.NewByteArray((long)paddedLength);
			// The pad byte is written before the copy. Because the source is shorter than the
			// padded buffer, the copy does not overwrite it.
			if (ByteLength != length)
			{
				if (ValueRepresentation == (ushort)21833)
				{
					ValueBytes[ByteLength - 1] = 0;
				}
				else
				{
					ValueBytes[ByteLength - 1] = 32;
				}
			}
			bytes.CopyTo(ValueBytes, 0);
		}

		private string NormalizeValue(string v)
		{
			// One VR is upper-cased and two others lose leading and trailing padding characters
			// before validation and encoding.
			if (ValueRepresentation == (ushort)17235)
			{
				v = v.ToUpper();
			}
			if (ValueRepresentation == (ushort)17491 || ValueRepresentation == (ushort)18771)
			{
				v = v.Trim(PaddingChars);
			}
			return v;
		}

		private void SetValue(string v, bool validate)
		{
			v = NormalizeValue(v);
			if (validate)
			{
				ValidateValue(v, dataSet.ValidationTypes);
			}
			// Encoding uses the owning data set's character set. Length validation is turned off
			// in SetBytes.
			SetBytes(DicomCharsetCodec.EncodeText(dataSet, ValueRepresentation, v), false);
		}

		internal static void AddToNewDataSet(object sender, Keyword kw)
		{
			// The new data set uses basic and character-set validation. It is not returned, so the
			// sender is reachable only through whatever Add links to it.
			DicomDataSet dicomDataSet = new DicomDataSet();
			dicomDataSet.ValidationTypes = (ValidationTypes.Basic | ValidationTypes.CharacterSet);
			dicomDataSet.Add(kw, sender);
		}

		/// <summary>
		/// Problems are passed to sink.AcceptException rather than stopping validation, so one
		/// value can produce several reports.
		/// </summary>
		internal void ValidateValue(ValidationContext sink, string v, Stack<ItemLocation> items, int item)
		{
			if (string.IsNullOrEmpty(v))
			{
				return;
			}
			// Characters matching InvalidPattern are reported only when character-set validation
			// is on and the data set has an empty SpecificCharacterSet.
			if (dataSet.HasValidationType(ValidationTypes.CharacterSet) && dataSet.ValidationDataSet[WelroVo.Enums.Keyword.SpecificCharacterSet].String == "" && InvalidPattern.IsMatch(v))
			{
				LogWriter.LogText(null, Alignment2.Left, LogLevel.L_ERROR, "Faulty Attribute:", "[" + group.ToString("X4") + "," + Element2.ToString("X4") + "]. Value:  " + v);
				sink.AcceptException(new DicomValidationException(478, "Faulty Attribute:", "[" + group.ToString("X4") + "," + Element2.ToString("X4") + "]. Value:  " + v, this, items, item));
			}
			if (dataSet.HasValidationType(ValidationTypes.ForQuery) && (ValueRepresentation == (ushort)17473 || ValueRepresentation == (ushort)21581 || ValueRepresentation == (ushort)17492))
			{
				// For query validation, "A-B" is checked as two separate values with items 1 and
				// 2. A value with no dash or several dashes falls through and is checked as a
				// whole.
				string[] range = v.Split('-');
				if (range.Length == 2)
				{
					ValidateValue(sink, range[0], items, 1);
					ValidateValue(sink, range[1], items, 2);
					return;
				}
			}
			if (v.Length > ValueRepresentation.MaxLength)
			{
				sink.AcceptException(new DicomValidationException(518, string.Format("Offending Attribute: [{0:X4}, {1:X4}]. Value:  {2}", group, Element2, v), ValueRepresentation.ToString(), ValueRepresentation.MaxLength.ToString(), this, items, item));
			}
			// Each of the three date/time VRs is parsed against its own format list. For the two
			// date-bearing VRs, a value that parses but falls outside DicomGlobal's valid range
			// gets a separate error code.
			if (dataSet.HasValidationType(ValidationTypes.DateRange))
			{
				DateTime result;
				if (ValueRepresentation == (ushort)17473)
				{
					if (!DateTime.TryParseExact(v, AlternateDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowTrailingWhite | DateTimeStyles.NoCurrentDateDefault, out result))
					{
						sink.AcceptException(new DicomValidationException(464, "Offending Attribute: [" + group.ToString("x4") + "," + Element2.ToString("x4") + "].Value: " + v, this, items, item));
					}
					else if (result < DicomGlobal.ValidDateMin || result > DicomGlobal.ValidDateMax)
					{
						sink.AcceptException(new DicomValidationException(451, "Offending Attribute: [" + group.ToString("x4") + "," + Element2.ToString("x4") + "].Value: " + v, this, items, item));
					}
				}
				else if (ValueRepresentation == (ushort)17492)
				{
					if (!DateTime.TryParseExact(v, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowTrailingWhite | DateTimeStyles.NoCurrentDateDefault, out result))
					{
						sink.AcceptException(new DicomValidationException(452, "Offending Attribute: [" + group.ToString("x4") + "," + Element2.ToString("x4") + "].Value: " + v, this, items, item));
					}
					else if (result < DicomGlobal.ValidDateMin || result > DicomGlobal.ValidDateMax)
					{
						sink.AcceptException(new DicomValidationException(448, "Offending Attribute: [" + group.ToString("x4") + "," + Element2.ToString("x4") + "].Value: " + v, this, items, item));
					}
				}
				else if (ValueRepresentation == (ushort)21581)
				{
					if (!DateTime.TryParseExact(v, TimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowTrailingWhite | DateTimeStyles.NoCurrentDateDefault, out result))
					{
						sink.AcceptException(new DicomValidationException(463, "Offending Attribute: [" + group.ToString("x4") + "," + Element2.ToString("x4") + "].Value: " + v, this, items, item));
					}
				}
			}
			// With no validator for this VR and data set, the regex and component checks are
			// skipped.
			CVRType.Validator validator = ValueRepresentation.RegEx(dataSet);
			if (validator == null)
			{
				return;
			}
			// A value fails if it misses the required pattern or matches the forbidden one.
			if ((validator.GoodRegex != null && !validator.GoodRegex.IsMatch(v)) || (validator.BadRegex != null && validator.BadRegex.IsMatch(v)))
			{
				LogWriter.LogText(null, Alignment2.Left, LogLevel.L_ERROR, "Faulty Attribute:", v);
				sink.AcceptException(new DicomValidationException(validator.error, "Faulty Attribute: [" + group.ToString("X4") + "," + Element2.ToString("X4") + "]. Value:  " + v, this, items, item));
			}
			if (!validator.Recurse)
			{
				return;
			}
			// When the validator asks for recursion, '='-separated components are each validated
			// on their own with a rising item number.
			string[] components = v.Split('=');
			if (components.Length > 1)
			{
				int index = 0;
				while (item < components.Length)
				{
					ValidateValue(sink, components[index], items, item + 1);
					item++;
					index++;
				}
			}
		}

		internal void ValidateValue(string v, ValidationTypes validationTypes)
		{
			// Starts a fresh context and an empty item-location stack, so the check reports no
			// enclosing sequence position.
			ValidationContext context = new ValidationContext(true, validationTypes);
			ValidateValue(context, v, new Stack<ItemLocation>());
		}
	}
}
