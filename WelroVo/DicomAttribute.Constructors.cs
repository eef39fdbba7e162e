/*
 * Part of DicomAttribute holding the static initializer, the VR-based validator lookup, the header
 * accessors and the internal constructors. The static initializer builds regular expressions, trim
 * character sets, date and time format lists, a holder attribute and an empty data set, all shared
 * by every instance. Most constructors first bind the attribute to a tag (by keyword or by group
 * and element) and a data set, then load a value. Strings go through SetStringValue, numbers and
 * arrays become raw bytes through SetBytes, sequences are kept as an enumerable, and pixel data
 * goes through PixelDataProvider. GetValidators chooses checks from the packed two-character VR.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using WelroVo.DicomUIDs;
using WelroVo.Enums;

namespace WelroVo
{
	/// <summary>
	///  Represents a data element in the DICOM file.
	///  The typical way to create a DicomAttribute is to use 
	///  either DicomDataSet.AddAttribute(Keyword) or DicomDataSet.AddAttribute(group, element)
	/// </summary>
	public partial class DicomAttribute : IDisposable
	{
		#region Static members

		/// <summary>
		/// Runs once before the type is first used, so each pattern below is built a single time
		/// and shared by all instances.
		/// </summary>
		static DicomAttribute()
		{
			// A strict identifier is dot-separated numbers where no component other than a lone
			// zero begins with zero. The loose pattern below allows any digits between the dots.
			OidPattern = new Regex(@"^(0\.|[1-9][0-9]*\.)+(0|[1-9][0-9]*)$");
			// Empty components also match, so "1..2", "1.2." and a lone "." all pass this pattern.
			LooseOidPattern = new Regex(@"^([0-9]*\.)+([0-9]*)$");
			CodeStringPattern = new Regex(@"^[0-9A-Z _]*$");
			// Same character set as the code string pattern, plus the * and ? wildcards.
			ValuePatternFour = new Regex(@"^[0-9A-Z _\*\?]*$");
			// Rejects characters 0x00 to 0x1A and 0x1C to 0x1F, so 0x1B (ESC) is the only control
			// character below 0x20 that passes.
			NoControlCharsPattern = new Regex(@"^[^\x00-\x1A\x1C-\x1F]*$");
			// Not anchored, so IsMatch is true as soon as any one character at or above 0x80
			// appears.
			AttributeNamePattern = new Regex(@"[\x80-\uFFFF]");
			NoLineBreaksPattern = new Regex(@"^[^\r\n\e\f]*$");
			// Exactly three digits and one unit letter, e.g. "045Y" matches but "45Y" does not.
			AgePattern = new Regex(@"^[0-9]{3}[DWMY]$");
			// Every numeric part is optional, so an empty or all-space string matches; "+1.5E-3"
			// matches, and exponents longer than three digits do not.
			DecimalStringPattern = new Regex(@"^ *[\+-]?[0-9]*(\.[0-9]*)?([Ee][\+-]?[0-9]{1,3})? *$");
			// Needs at least one digit, so unlike the decimal pattern an empty or blank string
			// fails.
			IntegerStringPattern = new Regex(@"^ *[\+-]?[0-9]+ *$");

			// Accepts one eight-digit date, with optional dots between year, month and day, or a
			// hyphen range with either end omitted; the second alternative is optional as a whole,
			// so an empty string matches too.
			DatePattern = new Regex(@"^([0-9]{4}(\.)?[0-9]{2}(\.)?[0-9]{2}(-)?([0-9]{4}(\.)?[0-9]{2}(\.)?[0-9]{2})?|((-)?[0-9]{4}(\.)?[0-9]{2}(\.)?[0-9]{2})?)$");
			// Hours are required, while minutes, seconds and a one-to-six-digit fraction are
			// optional, e.g. "1230" or "12:30:15.5-13", alone or as a hyphen range.
			TimePattern = new Regex(@"^([\d]{2}(:?[\d]{2})?(:?[\d]{2})?(\.\d{1,6})?(-?([\d]{2}(:?[\d]{2})?(:?[\d]{2})?(\.\d{1,6})?)?)?|(-?[\d]{2}(:?[\d]{2})?(:?[\d]{2})?(\.\d{1,6})?))$");
			// Four to fourteen digits with an optional fraction and a signed offset of up to four
			// digits, alone or as a hyphen range.
			DateTimePattern = new Regex(@"^(\d{4,14}(\.\d{1,6})?([+-]\d{1,4})?(-?(\d{4,14}(\.\d{1,6})?([+-]\d{1,4})?)?)?|-?\d{4,14}(\.\d{1,6})?([+-]\d{1,4})?)$");

			LeadingTrailingDotPattern = new Regex(@"^\.|\.$");
			RepeatedDotPattern = new Regex(@"\.{2,}");
			NoDotPattern = new Regex(@"^((?!\.).)*$");
			// Matches a value starting with 0 or any component such as ".02"; "1.0.2" does not
			// match because ".0" is followed by a dot.
			LeadingZeroPattern = new Regex(@"(^0|\.0\d)");
			// Any character other than a digit or a dot.
			NonNumericPattern = new Regex(@"[^\d\.]");

			// Unanchored, so it finds each offending character rather than testing the whole
			// string.
			InvalidCodeStringCharPattern = new Regex(@"[^0-9A-Z _]");
			// Matches one backslash, the separator between values of a multi-valued string.
			BackslashPattern = new Regex(@"\\");

			SpaceChars = new[] { ' ' };
			// Space and NUL, the padding characters trimmed from values.
			TrimChars = new[] { ' ', '\0' };

			DefaultAttribute = CreateHolder();

			DateFormats = new[] { "yyyyMMdd", "yyyy-MM-dd", "yyyy.MM.dd", "yyyy/MM/dd" };
			// Time-of-day formats: compact, colon- and dot-separated, with fractions and z, zz or
			// zzz offsets.
			DateFormatsCompact = new[]
			{
				"HHmmss", "HHmm", "HH",
				"HHmmss.f", "HHmmss.ff", "HHmmss.fff", "HHmmss.ffff", "HHmmss.fffff", "HHmmss.ffffff",
				"HHmmssz", "HHmmss.fz", "HHmmss.ffz", "HHmmss.fffz", "HHmmss.ffffz", "HHmmss.fffffz", "HHmmss.ffffffz",
				"HHmmsszz", "HHmmss.fzz", "HHmmss.ffzz", "HHmmss.fffzz", "HHmmss.ffffzz", "HHmmss.fffffzz", "HHmmss.ffffffzz",
				"HHmmsszzz", "HHmmss.fzzz", "HHmmss.ffzzz", "HHmmss.fffzzz", "HHmmss.ffffzzz", "HHmmss.fffffzzz", "HHmmss.ffffffzzz",
				"HH:mm:ss", "HH:mm:ssz", "HH:mm:ss.f", "HH:mm:ss.ff", "HH:mm:ss.fff", "HH:mm:ss.ffff", "HH:mm:ss.fffff", "HH:mm:ss.ffffff",
				"HH.mm.ss", "HH.mm.ssz", "HH.mm.ss.f", "HH.mm.ss.ff", "HH.mm.ss.fff", "HH.mm.ss.ffff", "HH.mm.ss.fffff"
			};
			// Date-time formats from a bare year down to seconds with fraction and offset.
			DateFormatsFull = new[]
			{
				"yyyyMMddHHmmss", "yyyyMMddHHmm", "yyyyMMddHH", "yyyyMMdd", "yyyyMM", "yyyy",
				"yyyyMMddHHmmss.f", "yyyyMMddHHmmss.ff", "yyyyMMddHHmmss.fff", "yyyyMMddHHmmss.ffff", "yyyyMMddHHmmss.fffff", "yyyyMMddHHmmss.ffffff",
				"yyyyMMddHHmmssz", "yyyyMMddHHmmss.fz", "yyyyMMddHHmmss.ffz", "yyyyMMddHHmmss.fffz", "yyyyMMddHHmmss.ffffz", "yyyyMMddHHmmss.fffffz", "yyyyMMddHHmmss.ffffffz",
				"yyyyMMddHHmmsszz", "yyyyMMddHHmmss.fzz", "yyyyMMddHHmmss.ffzz", "yyyyMMddHHmmss.fffzz", "yyyyMMddHHmmss.ffffzz", "yyyyMMddHHmmss.fffffzz", "yyyyMMddHHmmss.ffffffzz",
				"yyyyMMddHHmmsszzz", "yyyyMMddHHmmss.fzzz", "yyyyMMddHHmmss.ffzzz", "yyyyMMddHHmmss.fffzzz", "yyyyMMddHHmmss.ffffzzz", "yyyyMMddHHmmss.fffffzzz", "yyyyMMddHHmmss.ffffffzzz"
			};

			EmptyDataSet = new DicomDataSet();
		}

		#endregion

		#region Internal Properties

		/// <summary>
		/// Builds a new list on each read. The VR is packed as first character in the high byte and
		/// second in the low byte, e.g. 'A' is 0x41 and 'E' is 0x45, giving 0x4145. VRs without a
		/// case, or whose case adds nothing, yield an empty list; PN gets two checks and UI gets
		/// five.
		/// </summary>
		private IEnumerable<Validator> GetValidators
		{
			get
			{
				var _result = new List<Validator>();
				switch ((ushort)VRType)
				{
					case ('A' << 8) | 'E':
						_result.Add(CVRType.ValidatorAE);
						break;
					case ('A' << 8) | 'S':
						_result.Add(CVRType.ValidatorAS);
						break;
					case ('A' << 8) | 'T':
						break;
					case ('C' << 8) | 'S':
						_result.Add(CVRType.ValidatorCS);
						break;
					case ('D' << 8) | 'A':
						_result.Add(CVRType.ValidatorDA);
						break;
					case ('D' << 8) | 'S':
						_result.Add(CVRType.ValidatorDS);
						break;
					case ('D' << 8) | 'T':
						_result.Add(CVRType.ValidatorDT);
						break;
					case ('F' << 8) | 'D':
						break;
					case ('F' << 8) | 'L':
						break;
					case ('I' << 8) | 'S':
						_result.Add(CVRType.ValidatorIS);
						break;
					case ('L' << 8) | 'O':
						_result.Add(CVRType.Validator_NoBackslash);
						break;
					case ('L' << 8) | 'T':
						break;
					case ('O' << 8) | 'B':
						break;
					case ('O' << 8) | 'D':
						break;
					case ('O' << 8) | 'F':
						break;
					case ('O' << 8) | 'L':
						break;
					case ('O' << 8) | 'W':
						break;
					case ('P' << 8) | 'N':
						_result.Add(CVRType.Validator_NoBackslash);
						_result.Add(CVRType.ValidatorPN_ExceedingComponentDelimeters);
						break;
					case ('S' << 8) | 'H':
						_result.Add(CVRType.Validator_NoBackslash);
						break;
					case ('S' << 8) | 'L':
						break;
					case ('S' << 8) | 'Q':
						break;
					case ('S' << 8) | 'S':
						break;
					case ('S' << 8) | 'T':
						break;
					case ('T' << 8) | 'M':
						_result.Add(CVRType.ValidatorTM);
						break;
					case ('U' << 8) | 'C':
						_result.Add(CVRType.Validator_NoBackslash);
						break;
					case ('U' << 8) | 'I':
						_result.Add(CVRType.ValidatorUI_DOTStartEnd);
						_result.Add(CVRType.ValidatorUI_DOTDouble);
						_result.Add(CVRType.ValidatorUI_DOTMissing);
						_result.Add(CVRType.ValidatorUI_Leading0);
						_result.Add(CVRType.ValidatorUI_NonNumeric);
						break;
					case ('U' << 8) | 'L':
						break;
					case ('U' << 8) | 'N':
						break;
					case ('U' << 8) | 'R':
						_result.Add(CVRType.ValidatorUR);
						break;
					case ('U' << 8) | 'S':
						break;
					case ('U' << 8) | 'T':
						break;
					case ('U' << 8) | 'V':
						break;
				}
				return _result;
			}
		}

		public DelayedDataRoutine DelayedData
		{
			get { return delayedData; }
			set { delayedData = value; }
		}

		#endregion

		#region Internal fields

		/// <summary>
		/// Group, element and VR live in HeaderWords slots 0, 1 and 2, and the write length in
		/// Lengths slot 0.
		/// </summary>
		internal ushort _Group
		{
			get { return HeaderWords[0]; }
			set { HeaderWords[0] = value; }
		}

		internal ushort _Element
		{
			get { return HeaderWords[1]; }
			set { HeaderWords[1] = value; }
		}

		internal ushort VR2
		{
			get { return HeaderWords[2]; }
			set { HeaderWords[2] = value; }
		}

		internal uint _WriteLength
		{
			get { return Lengths[0]; }
			set { Lengths[0] = value; }
		}
		#endregion

		#region Constructors

		/// <summary>
		/// Calls Initialize instead of binding a tag.
		/// </summary>
		internal DicomAttribute(DicomDataSet dataset)
		{
			Initialize(dataset);
		}

		internal DicomAttribute(Keyword keyword, DicomDataSet dataset)
		{
			this.SetElementByKeyword(keyword, dataset);
		}

		internal DicomAttribute(ushort group, ushort element, DicomDataSet dataset)
		{
			this.SetElement(group, element, dataset);
		}

		internal DicomAttribute(DicomDataSet dataset, PixelDataProvider pixelData)
		{
			this.SetElementByKeyword(WelroVo.Enums.Keyword.PixelData, dataset, pixelData);
		}

		internal DicomAttribute(ushort group, ushort element, DicomDataSet dataset, PixelDataProvider pixelData)
		{
			this.SetElement(group, element, dataset, pixelData);
		}

		internal DicomAttribute(Keyword keyword, string value, DicomDataSet dataset)
		{
			this.SetElementByKeyword(keyword, dataset);
			// The value is set after the tag so the attribute's VR is already known when the
			// string is stored.
			this.SetStringValue(value, true);
		}

		internal DicomAttribute(Keyword keyword, ushort value, DicomDataSet dataset)
		{
			this.SetElementByKeyword(keyword, dataset);
			// BitConverter uses machine byte order; on a little-endian host 0x0102 becomes bytes
			// 02 01.
			this.SetBytes(BitConverter.GetBytes(value), false);
		}

		internal DicomAttribute(Keyword keyword, uint value, DicomDataSet dataset)
		{
			this.SetElementByKeyword(keyword, dataset);
			this.SetBytes(BitConverter.GetBytes(value), false);
		}

		internal DicomAttribute(ushort group, ushort element, byte[] data, DicomDataSet dataset)
		{
			this.SetElement(group, element, dataset);
			this.SetBytes(data, false);
		}

		internal DicomAttribute(Keyword keyword, byte[] data, DicomDataSet dataset)
		{
			SetElementByKeyword(keyword, dataset);
			SetBytes(data, false);
		}

		internal DicomAttribute(Keyword keyword, IEnumerable<DicomDataSet> sequence, DicomDataSet dataset)
		{
			this.SetElementByKeyword(keyword, dataset);
			this.sequence = sequence;
		}

		internal DicomAttribute(Keyword keyword, ushort[] value, DicomDataSet dataset)
		{
			this.SetElementByKeyword(keyword, dataset);
			// The ushort array is converted to bytes by DicomHelpers before being stored.
			this.SetBytes(DicomHelpers.UShortsToByteCopy(value), false);
		}

		internal DicomAttribute(Keyword keyword, byte[] value, CVRType cvrType, DicomDataSet dataset)
		{
			SetElementByKeyword(keyword, dataset);
			// The cvrType is applied after the tag is bound and before the data is attached.
			this.SetValueByKeyword(keyword, cvrType);

			// Pixel data is wrapped in a provider that reads it as implicit VR little endian; any
			// other keyword keeps the byte array directly in data.
			if (keyword == WelroVo.Enums.Keyword.PixelData)
				this.pixels = PixelDataProvider.CreateFromObject(value, TransferSyntaxes.ImplicitVRLittleEndian, DataSet, false);
			else
				data = value;
		}
		#endregion

	}
}
