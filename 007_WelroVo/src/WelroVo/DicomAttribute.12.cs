/*
 * Converts attribute text into typed values and works out which value representation (VR) an
 * element should use. ParseValue turns a string into a DateTime, double or int according to its
 * VR, and keeps the raw string when parsing fails. ResolveVr looks the VR up as under implicit VR
 * little endian, then lets ResolveVrForElement replace it for some 50xx elements. RequiresVrLookup
 * answers per element from its tag, its VR and the dictionary's VR and VM.
 */
using System;
using System.Globalization;
using System.Numerics;
using WelroVo.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WelroVo
{
	public partial class DicomAttribute : IDisposable
	{
		/// <summary>
		/// An empty attribute gives null, and an empty string comes back unchanged; text that fails
		/// to parse also stays a string, so callers get either a typed value or a string.
		/// </summary>
		private object ParseValue(string value, CVRType vr)
		{
			if (IsEmpty)
			{
				return null;
			}
			if (value.Length == 0)
			{
				return value;
			}
			object result = value;
			DateTime date;
			double number;
			int integer;
			try
			{
				switch ((ushort)vr)
				{
				case 17473: // DA
					if (DateTime.TryParseExact(value, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowTrailingWhite | DateTimeStyles.NoCurrentDateDefault, out date))
					{
						result = date;
					}
					break;
				case 17491: // DS
					if (double.TryParse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out number))
					{
						result = number;
					}
					break;
				case 17492: // DT
					if (DateTime.TryParseExact(value, CompactDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowTrailingWhite | DateTimeStyles.NoCurrentDateDefault, out date))
					{
						result = date;
					}
					break;
				case 18771: // IS
					if (int.TryParse(value, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out integer))
					{
						result = integer;
					}
					break;
				case 21581: // TM
					if (DateTime.TryParseExact(value, DateFormats2, CultureInfo.InvariantCulture, DateTimeStyles.AllowTrailingWhite | DateTimeStyles.NoCurrentDateDefault, out date))
					{
						result = date;
					}
					break;
				// Any other VR raises a DicomException, which the FormatException handler below
				// does not catch.
				default:
					throw new DicomException((ErrorCode)null, 106);
				}
			}
			catch (FormatException)
			{
				result = value;
			}
			return result;
		}

		private bool IsOtherBinaryVr(CVRType vr)
		{
			return vr == (ushort)20290 // OB
				|| vr == (ushort)20548
				|| vr == (ushort)21838 // UN
				|| vr == (ushort)23093
				|| vr == (ushort)20311 // OW
				|| vr == (ushort)20294 // OF
				|| vr == (ushort)20292; // OD
		}

		private bool RequiresVrLookup(CVRType vr, DicomDataSet dataSet)
		{
			// An odd group with an element below 0x0100, such as 0x0009,0x0010, answers false
			// before any dictionary lookup.
			if ((Group2 & 1) > 0 && (Element2 & 0xFF00) == 0)
			{
				return false;
			}
			// Element 0 is the group length and is excluded too.
			if (Element2 == 0)
			{
				return false;
			}
			if (IsTextVr(vr))
			{
				return false;
			}
			CVRType dictionaryVr = CDataDict.FindVR(Group2, Element2, dataSet);
			// A dictionary VM other than exactly "1", such as "1-n", answers true whatever the VR.
			if (CDataDict.FindVM(Group2, Element2, dataSet) != "1")
			{
				return true;
			}
			// A binary VR on either side answers true, unless the element itself is coded as SQ.
			if (IsOtherBinaryVr(vr) || IsOtherBinaryVr(dictionaryVr))
			{
				return vr != (ushort)21329; // SQ
			}
			if (vr == (ushort)21833 && dataSet != null) // UI
			{
				return dataSet.ValidationTypes == ValidationTypes.ForQuery;
			}
			return false;
		}

		private static bool IsTextVr(CVRType vr)
		{
			return vr == (ushort)21332 // ST
				|| vr == (ushort)19540 // LT
				|| vr == (ushort)21844 // UT
				|| vr == (ushort)21842; // UR
		}

		private CVRType ResolveVr(DicomDataSet dataSet)
		{
			CVRType vr = LookupVr(dataSet, DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
			return ResolveVrForElement((ushort)vr, dataSet);
		}

		private CVRType ResolveVrForElement(ushort vr, DicomDataSet dataSet)
		{
			// Only elements 0x0112, 0x0114 and 0x3000 in groups 0x5000–0x50FF are overridden;
			// every other element keeps the VR it was given.
			if ((Group2 & 0xFF00) != 0x5000)
			{
				return (CVRType)vr;
			}
			if (Element2 != 0x0112 && Element2 != 0x0114 && Element2 != 0x3000)
			{
				return (CVRType)vr;
			}
			if (dataSet == null)
			{
				return (CVRType)(ushort)20290; // OB
			}
			// Element 0x0103 of the same group picks the VR. For example, with value 2 there,
			// element 0x5002,0x3000 becomes FL, while an unlisted value gives OB.
			int representation = dataSet.GetAttributeByTag(Group2, 0x0103).GetFirstUInt16();
			switch (representation)
			{
			case 0:
				return (CVRType)(ushort)21843; // US
			case 1:
				return (CVRType)(ushort)21331; // SS
			case 2:
				return (CVRType)(ushort)17996; // FL
			case 3:
				return (CVRType)(ushort)17988; // FD
			case 4:
				return (CVRType)(ushort)21324; // SL
			default:
				return (CVRType)(ushort)20290; // OB
			}
		}

		private bool IsItemOrDelimiterTag()
		{
			if (Group2 != 0xFFFE)
			{
				return false;
			}
			// These are the item tag (E000), the item delimiter (E00D) and the sequence delimiter
			// (E0DD).
			return Element2 == 0xE000 || Element2 == 0xE00D || Element2 == 0xE0DD;
		}
	}
}
