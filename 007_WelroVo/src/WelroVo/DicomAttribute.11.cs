/*
 * Reads one value, all values, or the value count of a DICOM attribute, selected by index: -1 asks
 * for a count, 0 for the whole collection, and a positive index for a 1-based element. String
 * values are split on backslashes and may be parsed into typed values, while binary VRs go to
 * typed array helpers. ParseAll converts a list of strings through ParseValue into a typed array.
 */
using System;
using System.Web;
using System.Linq;

namespace WelroVo
{
	/// <summary>
	/// A class for encapsulating a DICOM attribute.
	/// </summary>
	public partial class DicomAttribute : IDisposable {

        #region Value access

        internal object ReadValue(int index, DicomDataSet dataSet, bool raw) {
			const ushort VrAT = 0x4154;
			const ushort VrFD = 0x4644;
			const ushort VrFL = 0x464C;
			const ushort VrIS = 0x4953;
			const ushort VrOB = 0x4F42;
			const ushort VrOF = 0x4F46;
			const ushort VrOL = 0x4F4C;
			const ushort VrOW = 0x4F57;
			const ushort VrSL = 0x534C;
			const ushort VrSQ = 0x5351;
			const ushort VrSS = 0x5353;
			const ushort VrUL = 0x554C;
			const ushort VrUS = 0x5553;

			bool multiple;
			CVRType type;
			bool parseAsDate;
			string text;
			string[] parts;
			ushort vr;

			// Substituting EmptyDataSet lets every later helper receive a non-null data set.
			if (dataSet == null) {
				dataSet = EmptyDataSet;
			}
			// The count for an empty attribute is returned as a long (0L), not an int.
			if (IsNull) {
				if (index != -1)
					return null;
				return 0L;
			}
			multiple = RequiresVrLookup(VRType, dataSet);
			// When the multiple flag is false, index 0 is treated as 1, so the single value comes
			// back rather than a collection.
			if (!multiple && index == 0 && VRType != VrSQ) {
				index = 1;
			}
			if (!multiple && index == -1 && VRType != VrSQ) {
				return 1;
			}
			// Group 0x7FE0, element 0x0010 is handled before VR resolution, so LoadPixelData
			// supplies its value.
			if (Group2 == 0x7FE0 && Element2 == 0x0010) {
				if (index != -1)
					return LoadPixelData(dataSet);
				return 1;
			}

			type = ResolveVr(dataSet);
			// The non-short-circuit & evaluates UsesLongLength even when raw is true.
			parseAsDate = UsesLongLength(type) & !raw;

			if (type.isString) {
				text = GetStringValue(dataSet);
				if (!multiple) {
					if (parseAsDate || UsesTwoByteLength(type)) {
						if (index != -1)
							return ParseValue(text, type);
						return 1;
					}
					return text;
				}
				// For "A\B\C", index 2 gives "B", -1 gives 3, and 0 or an out-of-range index gives
				// the whole array.
				parts = text.Split(new char[] { '\\' });
				if (index == -1) {
					return parts.Length;
				}
				if (parseAsDate || UsesTwoByteLength(type)) {
					// An index outside 1..Length returns every part parsed: DateTime when
					// parseAsDate, int for IS, double otherwise.
					if (index > 0 && index <= parts.Length)
						return ParseValue(parts[index - 1], type);
					if (parseAsDate)
						return ParseAll<DateTime>(type, parts);
					if (type == VrIS)
						return ParseAll<int>(type, parts);
					return ParseAll<double>(type, parts);
				}
				if (index <= 0 || index > parts.Length)
					return parts;
				return parts[index - 1];
			}

			vr = (ushort)ResolveVr(dataSet);
			switch (vr) {
			case VrAT:
				if (index == -1)
					return GetUInt32Array().Length;
				if (multiple && index == 0)
					return GetUInt32Array();
				return GetUInt32At(index - 1);
			case VrFD:
				if (index == -1)
					return GetDoubleValues().Length;
				if (multiple && index == 0)
					return GetDoubleValues();
				return GetDoubleAt(index - 1);
			case VrFL:
			case VrOF:
				if (index == -1)
					return GetFloatValues().Length;
				if (multiple && index == 0)
					return GetFloatValues();
				return GetFloatAt(index - 1);
			case VrOB:
				if (index == -1)
					return ValueBytes.Length;
				// OB ignores the index and returns a copy of the bytes, so callers cannot change
				// ValueBytes.
				return ValueBytes.Clone() as byte[];
			case VrOL:
			case VrUL:
				if (index == -1)
					return GetUInt32Values().Length;
				if (multiple && index == 0)
					return GetUInt32Values();
				return ReadUInt32At(index - 1);
			case VrOW:
				if (index == -1)
					return ValueBytes.Length / 2;
				return GetUInt16Array();
			case VrSL:
				if (index == -1)
					return GetInt32Array().Length;
				if (multiple && index == 0)
					return GetInt32Array();
				return GetInt32At(index - 1);
			case VrSQ:
				if (index == -1)
					return sequence.Count();
				if (index == 0)
					return sequence;
				return sequence.ElementAt(index - 1);
			case VrSS:
				if (index == -1)
					return GetInt16Array().Length;
				if (multiple && index == 0)
					return GetInt16Array();
				return GetInt16At(index - 1);
			case VrUS:
				if (index == -1)
					return GetUInt16Array().Length;
				if (multiple && index == 0)
					return GetUInt16Array();
				return GetUInt16At(index - 1);
			case 0x5A32:
			case 0x5A33:
				// These two codes return null, even when a count is requested.
				return null;
			}
			if (index != -1)
				return "Unknown Data Type";
			return 1;
		}
		#endregion

		#region Methods
		private T[] ParseAll<T>(CVRType type, string[] values) {
			T[] result = new T[values.Length];
			int i = 0;
			while (i < values.Length) {
				object parsed = ParseValue(values[i], type);
				// A parsed value that is not a T becomes default(T), so a failed int parse yields
				// 0.
				result[i] = parsed is T ? (T)parsed : default(T);
				i++;
			}
			return result;
		}
		#endregion
	}
}
