/*
 * Returns an attribute's value as an object, using an index convention: -1 asks for the value
 * count, 0 for the whole value (an array when multi-valued) and n > 0 for the n-th value, counted
 * from 1. GetValue resolves the VR against the data set. String VRs are split on backslashes, and
 * date, time and numeric strings are turned into typed values through ParseValue unless raw is
 * set. Binary VRs go through typed array accessors. ParseValues applies ParseValue to each item.
 */
using System;
using System.Linq;
using System.Globalization;



namespace WelroVo
{
	/// <summary>
	/// DicomAttribute class
	/// </summary>
	public partial class DicomAttribute : IDisposable
	{
		// common value retrieval
		internal object GetValue(int index, DicomDataSet dataSet, bool raw)
		{
			// A null data set is replaced so the VR lookups below always have one to work with.
			if (dataSet == null)
			{
				dataSet = EmptyDataSet;
			}

			if (IsNull)
			{
				// A null attribute reports a count of 0 as a long, while the other counts in this
				// method are int.
				if (index == -1)
					return 0L;
				return null;
			}

			bool multiple = ValidateVr(ValueRepresentation, dataSet);
			// For a single-valued non-SQ attribute, 0 is mapped to 1, so "whole value" and "first
			// value" give the same result.
			if (!multiple && index == 0 && ValueRepresentation != (ushort)0x5351) // SQ
			{
				index = 1;
			}

			if (!multiple && index == -1 && ValueRepresentation != (ushort)0x5351) // SQ
			{
				return 1;
			}

			// pixel data (7FE0,0010)
			if (group == 0x7FE0 && Element2 == 0x0010)
			{
				if (index == -1)
					return 1;
				return CreatePixelArray(dataSet);
			}

			CVRType vr = DetermineVr(dataSet);
			// Passing raw as true turns off date parsing, so strings of these VRs come back
			// unparsed.
			bool parseDates = IsShortLengthVr(vr) & !raw;

			if (vr.isString)
			{
				string text = GetStringValue(dataSet);
				if (multiple)
				{
					// For example, "1\2\3" gives 3 for index -1 and "2" for index 2.
					string[] values = text.Split(new char[] { '\\' });
					if (index == -1)
						return values.Length;

					if (parseDates || IsSpecialVr(vr))
					{
						// An index of 0 or one beyond the count falls through to parsing the whole
						// array. Items that don't parse to the element type become its default, so
						// "abc" under DS becomes 0.0.
						if (index > 0 && index <= values.Length)
							return ParseValue(values[index - 1], vr);
						if (parseDates)
							return ParseValues<DateTime>(vr, values);
						if (vr == (ushort)0x4953) // IS
							return ParseValues<int>(vr, values);
						return ParseValues<double>(vr, values);
					}

					if (index > 0 && index <= values.Length)
						return values[index - 1];
					return values;
				}

				if (!parseDates && !IsSpecialVr(vr))
					return text;
				if (index == -1)
					return 1;
				return ParseValue(text, vr);
			}

			ushort code = (ushort)DetermineVr(dataSet);
			switch (code)
			{
				case 0x4154: // AT
					if (index == -1)
						return AsBigEndianUInt32Array().Length;
					if (multiple && index == 0)
						return AsBigEndianUInt32Array();
					// After the remap above, a single-valued attribute always reaches here with
					// index 1, which reads element 0.
					return GetBigEndianUInt32At(index - 1);

				case 0x4644: // FD
					if (index == -1)
						return ToDoubleArray().Length;
					if (multiple && index == 0)
						return ToDoubleArray();
					return GetDouble(index - 1);

				case 0x464C: // FL
				case 0x4F46: // OF
					if (index == -1)
						return ToFloatArray().Length;
					if (multiple && index == 0)
						return ToFloatArray();
					return GetFloat(index - 1);

				case 0x4F42: // OB
					if (index == -1)
						return ValueBytes.Length;
					// A copy is returned whatever the index, so callers can't change ValueBytes
					// through it.
					return ValueBytes.Clone() as byte[];

				case 0x4F4C: // OL
				case 0x554C: // UL
					if (index == -1)
						return AsUInt32Array().Length;
					if (multiple && index == 0)
						return AsUInt32Array();
					return GetUInt32At(index - 1);

				case 0x4F57: // OW
					// The count is the byte length halved with integer division: 10 bytes give 5,
					// and 11 bytes also give 5.
					if (index == -1)
						return ValueBytes.Length / 2;
					return AsUInt16Array();

				case 0x534C: // SL
					if (index == -1)
						return AsInt32Array().Length;
					if (multiple && index == 0)
						return AsInt32Array();
					return GetInt32At(index - 1);

				case 0x5351: // SQ
					if (index == -1)
						return Enumerable.Count(sequence);
					if (index == 0)
						return sequence;
					// ElementAt throws if index goes past the sequence's item count.
					return Enumerable.ElementAt(sequence, index - 1);

				case 0x5353: // SS
					if (index == -1)
						return AsInt16Array().Length;
					if (multiple && index == 0)
						return AsInt16Array();
					return GetInt16At(index - 1);

				case 0x5553: // US
					if (index == -1)
						return AsUInt16Array().Length;
					if (multiple && index == 0)
						return AsUInt16Array();
					return GetUInt16At(index - 1);

				case 0x5A32:
				case 0x5A33:
					return null;

				default:
					if (index == -1)
						return 1;
					return "Unknown Data Type";
			}
		}



		private T[] ParseValues<T>(CVRType vr, string[] values)
		{
			T[] ret = new T[values.Length];
			for (int i = 0; i < values.Length; i++)
			{
				object parsed = ParseValue(values[i], vr);
				ret[i] = parsed is T ? (T)parsed : default(T);
			}
			return ret;
		}



		private object ParseValue(string value, CVRType vr)
		{
			// This checks the attribute's emptiness, not the value argument, so it returns null
			// for every item.
			if (IsEmptyValue)
			{
				return null;
			}

			if (value.Length == 0)
			{
				return value;
			}

			object ret;
			try
			{
				ushort v = (ushort)vr;
				DateTime dt;
				switch (v)
				{
					case 0x4441: // DA
						// Each branch falls back to the original string when parsing fails, so
						// callers may get either the typed value or the text.
						if (DateTime.TryParseExact(value, AlternateDateFormats, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AllowTrailingWhite | DateTimeStyles.NoCurrentDateDefault, out dt))
							ret = dt;
						else
							ret = value;
						break;

					case 0x4453: // DS
						double res2;
						if (double.TryParse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out res2))
							ret = res2;
						else
							ret = value;
						break;

					case 0x4454: // DT
						if (DateTime.TryParseExact(value, DateFormats, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AllowTrailingWhite | DateTimeStyles.NoCurrentDateDefault, out dt))
							ret = dt;
						else
							ret = value;
						break;

					case 0x4953: // IS
						int res;
						if (int.TryParse(value, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out res))
							ret = res;
						else
							ret = value;
						break;

					// NoCurrentDateDefault makes a parsed time carry the date 0001-01-01 instead
					// of today's date.
					case 0x544D: // TM
						if (DateTime.TryParseExact(value, TimeFormats, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AllowTrailingWhite | DateTimeStyles.NoCurrentDateDefault, out dt))
							ret = dt;
						else
							ret = value;
						break;

					default:
						// Other VR codes throw; the catch below doesn't handle this exception
						// type.
						throw new DicomException(
							(DicomErrorSource)null,
							106
							);
				}
			}
			catch (FormatException)
			{
				ret = value;
			}

			return ret;
		}



		private bool IsLongVr(CVRType vr)
		{
			// Seven fixed VR codes count as long here, and every other code returns false.
			if (vr == (ushort)0x4F42 ||	// OB
				vr == (ushort)0x5044 ||
				vr == (ushort)0x554E ||	// UN
				vr == (ushort)0x5A35 ||
				vr == (ushort)0x4F57 ||	// OW
				vr == (ushort)0x4F46)	// OF
			{
				return true;
			}

			return vr == (ushort)0x4F44;	// OD
		}
	}
}
