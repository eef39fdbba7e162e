/*
 * Represents a DICOM value representation as one 16-bit number made of two ASCII characters, high
 * byte first. Implicit conversions turn a number or a two-letter string into a CVRType, and
 * ToString turns it back into the letters. Comparisons against the packed constants drive the
 * length limits (MinLength, MaxLength) and the type tests (IsString, IsText, IsNumericString).
 * RegEx picks a shared static validator for each string representation. CS and UI get looser
 * validators when the dataset is set for query validation.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using WelroVo.Enums;

namespace WelroVo
	{
	[DataContract]
	internal class CVRType
		{
		/// <summary>
		/// Packed code. For example, "AE" is 0x41 shifted left by 8 plus 0x45, which gives 0x4145.
		/// The setter is private, so the implicit conversions are the only way code sets it.
		/// </summary>
		[DataMember]
		public UInt16 Value
		{ get; private set; }


		/// <summary>
		/// Splits s on '-' and parses each piece exactly against Formats. r is ANDed, so one bad
		/// piece makes the method return true, meaning illegal. Value holds only the last piece's
		/// result. For an empty string the single empty piece fails to parse, so it reports
		/// illegal.
		/// </summary>
		private static bool FailureParseAgainstFormats(out DateTime Value, string s, string[] Formats)
			{
			Boolean r = true;
			Value = new DateTime();
			String[] parts = s.Split('-');
			for (Int32 i = 0; i < parts.Length; ++i)
				{
				String part = parts[i];
				r &= DateTime.TryParseExact(part, Formats, System.Globalization.DateTimeFormatInfo.InvariantInfo, System.Globalization.DateTimeStyles.AllowTrailingWhite | System.Globalization.DateTimeStyles.NoCurrentDateDefault, out Value);
				}

			return !r;
			}
		/// <summary>
		/// Each of these three lambdas returns true when the text is not acceptable.
		/// </summary>
		internal static Func<string, Boolean> IllegalTryParseTime = (s) =>
		{
			DateTime Value;
			return FailureParseAgainstFormats(out Value, s, DicomAttribute.DateFormatsCompact);
		};
		internal static Func<string, Boolean> IllegalTryParseDate = (s) =>
		{
			DateTime Value;
			// The range check uses only the last '-' separated piece. For "20200101-20201231",
			// only 2020-12-31 is tested against ValidDateMin and ValidDateMax.
			Boolean r = FailureParseAgainstFormats(out Value, s, DicomAttribute.DateFormats);
			r |= Value < DicomGlobal.ValidDateMin || Value > DicomGlobal.ValidDateMax;
			return r;
		};
		internal static Func<string, Boolean> IllegalTryParseDateTime = (s) =>
		{
			DateTime Value;
			Boolean r = FailureParseAgainstFormats(out Value, s, DicomAttribute.DateFormatsFull);
			r |= Value < DicomGlobal.ValidDateMin || Value > DicomGlobal.ValidDateMax;
			return r;
		};

		/// <summary>
		/// Shared validator instances. RegEx hands these same objects to every caller and never
		/// creates new ones.
		/// </summary>
		internal static readonly DicomAttribute.Validator Validator_NoBackslash = new DicomAttribute.Validator(DicomAttribute.BackslashPattern, 800, false);
		internal static readonly DicomAttribute.Validator ValidatorAE = new DicomAttribute.Validator(DicomAttribute.NoLineBreaksPattern, 803, true);
		internal static readonly DicomAttribute.Validator ValidatorAS = new DicomAttribute.Validator(DicomAttribute.AgePattern, 804, true);
		internal static readonly DicomAttribute.Validator ValidatorCS = new DicomAttribute.Validator(DicomAttribute.InvalidCodeStringCharPattern, 805, false);
		internal static readonly DicomAttribute.Validator ValidatorDA = new DicomAttribute.Validator(IllegalTryParseDate, DicomAttribute.DatePattern, 806, true);
		internal static readonly DicomAttribute.Validator ValidatorDS = new DicomAttribute.Validator(DicomAttribute.DecimalStringPattern, 807, true);
		internal static readonly DicomAttribute.Validator ValidatorDT = new DicomAttribute.Validator(IllegalTryParseDateTime, DicomAttribute.DateTimePattern, 808, true);
		internal static readonly DicomAttribute.Validator ValidatorIS = new DicomAttribute.Validator(DicomAttribute.IntegerStringPattern, 809, true);
		/// <summary>
		/// Flags a name when it has more than four '^' separators.
		/// </summary>
		internal static readonly DicomAttribute.Validator ValidatorPN_ExceedingComponentDelimeters = new DicomAttribute.Validator((string s) => s.Count(x => x == '^') > 4, 811);
		internal static readonly DicomAttribute.Validator ValidatorTM = new DicomAttribute.Validator(IllegalTryParseTime, DicomAttribute.TimePattern, 812, true);
		/// <summary>
		/// Reports illegal text when Uri.IsWellFormedUriString rejects it as either a relative or
		/// an absolute URI.
		/// </summary>
		internal static readonly DicomAttribute.Validator ValidatorUR = new DicomAttribute.Validator((string s) => !Uri.IsWellFormedUriString(s, UriKind.RelativeOrAbsolute), DicomAttribute.BackslashPattern, 813, false);
		internal static readonly DicomAttribute.Validator ValidatorUI_DOTStartEnd = new DicomAttribute.Validator(DicomAttribute.LeadingTrailingDotPattern, 814, false);
		internal static readonly DicomAttribute.Validator ValidatorUI_DOTDouble = new DicomAttribute.Validator(DicomAttribute.RepeatedDotPattern, 815, false);
		internal static readonly DicomAttribute.Validator ValidatorUI_DOTMissing = new DicomAttribute.Validator(DicomAttribute.NoDotPattern, 816, false);
		internal static readonly DicomAttribute.Validator ValidatorUI_Leading0 = new DicomAttribute.Validator(DicomAttribute.LeadingZeroPattern, 817, false);
		internal static readonly DicomAttribute.Validator ValidatorUI_NonNumeric = new DicomAttribute.Validator(DicomAttribute.NonNumericPattern, 818, false);
		internal static readonly DicomAttribute.Validator ValidatorString = new DicomAttribute.Validator(DicomAttribute.NoControlCharsPattern, 459, false);
		private static readonly DicomAttribute.Validator ValidatorUIBasic = new DicomAttribute.Validator(DicomAttribute.OidPattern, 454, false);
		private static readonly DicomAttribute.Validator ValidatorUIQuery = new DicomAttribute.Validator(DicomAttribute.LooseOidPattern, 454, false);
		private static readonly DicomAttribute.Validator ValidatorCSBasic = new DicomAttribute.Validator(DicomAttribute.CodeStringPattern, 453, false);
		private static readonly DicomAttribute.Validator ValidatorCSQuery = new DicomAttribute.Validator(DicomAttribute.ValuePatternFour, 453, false);
		/// <summary>
		/// This predicate always returns false, so the parse check never rejects text.
		/// </summary>
		private static readonly DicomAttribute.Validator ValidatorText = new DicomAttribute.Validator((string s) => false, 481);


		// see doc: PS3.5 Tables 6.2-1: 'Value Representation (VR)' and 7.5-1: 'Data Set And File Meta Information Encodings'

		public const UInt16 AE = ('A' << 8) + 'E';
		public const UInt16 AS = ('A' << 8) + 'S';
		public const UInt16 AT = ('A' << 8) + 'T';
		public const UInt16 CS = ('C' << 8) + 'S';
		public const UInt16 DA = ('D' << 8) + 'A';
		public const UInt16 DS = ('D' << 8) + 'S';
		public const UInt16 DT = ('D' << 8) + 'T';
		public const UInt16 FL = ('F' << 8) + 'L';
		public const UInt16 FD = ('F' << 8) + 'D';
		public const UInt16 IS = ('I' << 8) + 'S';
		public const UInt16 LO = ('L' << 8) + 'O';
		public const UInt16 LT = ('L' << 8) + 'T';
		public const UInt16 OB = ('O' << 8) + 'B';
		public const UInt16 OD = ('O' << 8) + 'D';
		public const UInt16 OF = ('O' << 8) + 'F';
		public const UInt16 OL = ('O' << 8) + 'L';
		public const UInt16 OV = ('O' << 8) + 'V';
		public const UInt16 OW = ('O' << 8) + 'W';
		public const UInt16 PN = ('P' << 8) + 'N';
		public const UInt16 SH = ('S' << 8) + 'H';
		public const UInt16 SL = ('S' << 8) + 'L';
		public const UInt16 SQ = ('S' << 8) + 'Q';
		public const UInt16 SS = ('S' << 8) + 'S';
		public const UInt16 ST = ('S' << 8) + 'T';
		public const UInt16 SV = ('S' << 8) + 'V';
		public const UInt16 TM = ('T' << 8) + 'M';
		public const UInt16 UC = ('U' << 8) + 'C';
		public const UInt16 UI = ('U' << 8) + 'I';
		public const UInt16 UL = ('U' << 8) + 'L';
		public const UInt16 UN = ('U' << 8) + 'N';
		public const UInt16 UR = ('U' << 8) + 'R';
		public const UInt16 US = ('U' << 8) + 'S';
		public const UInt16 UT = ('U' << 8) + 'T';
		public const UInt16 UV = ('U' << 8) + 'V';
		public const UInt16 Z2 = ('Z' << 8) + '2';
		public const UInt16 Z3 = ('Z' << 8) + '3';
		public const UInt16 Z4 = ('Z' << 8) + '4';
		public const UInt16 Z5 = ('Z' << 8) + '5';

		// see doc: PS3.5 Tables 7.5-1: 'Data Set And File Meta Information Encodings' and 7.1-1: 'DICOM File Meta Information Group Elements'

		public const UInt16 PD = ('P' << 8) + 'D'; // vr-field; FileMeta private creator
		public const UInt16 NO = ('N' << 8) + 'O'; // vr-field; Item/Sequence/None endmarker
		/// <summary>
		/// Two spaces, 0x2020.
		/// </summary>
		public const UInt16 Blank = ((32 << 8) + 32); // vr-field; DA, DT or TM with a blank string (not conforming to the standard) in DICOM-file
		/// <summary>
		/// Two '?' characters, 0x3F3F.
		/// </summary>
		public const UInt16 QuQu = ((63 << 8) + 63); // VR-field for pseudo 'QuestionMark,QuestionMark'
		public const UInt16 IU = ('I' << 8) + 'U'; // vr-field for private value representation corresponding to index-identifier



		#region Methods

		public CVRType()
			{
			}

		#endregion Methods



		#region Properties

		/// <summary>
		/// Only AS has a nonzero minimum, 4. Every other representation allows an empty value.
		/// </summary>
		public UInt32 MinLength
			{
			get
				{
				if (Value == AS)
					{
					return 4;
					}
				else
					{
					return 0;
					}
				}
			}


		/// <summary>
		/// Returns the maximum value length for this representation. When VO.ForQuery is set, DA,
		/// DT and TM get larger limits. Representations without a listed case, such as SQ, OB or
		/// OW, fall to the default 4294967294 (0xFFFFFFFE), as do UN and PD.
		/// </summary>
		public UInt32 MaxLength(ValidationOptions VO)
			{
			switch (Value)
				{
				case AE:
					return 16;
				case AS:
					return 4;
				case AT:
					return 4;
				case CS:
					return 16;
				case DA:
					if (VO.ForQuery) return 18;
					else return 8;
				case DS:
					return 16;
				case DT:
					if (VO.ForQuery) return 54;
					else return 26;
				// FL, UL and SL share the 4-byte limit.
				case FL:
				case UL:
				case SL:
					return 4;
				case FD:
					return 8;
				case IS:
					return 12;
				case LO:
					return 64;
				case PN:
					return 64;
				case ST:
					return 1024;
				case TM:
					if (VO.ForQuery) return 28;
					else return 16;
				case SH:
					return 16;
				case UI:
					return 64;
				case UN:
					return 4294967294;
				case LT:
					return 10240;
				case OF:
					return 4294967291;
				case OD:
					return 4294967287;
				case SS:
					return 2;
				case US:
					return 2;
				case UT:
					return 4294967293;
				case PD:
					return 4294967294; // not defined
				default:
					return 4294967294; // not defined
				}
			}


		public bool IsString
			{
			get
				{
				// Each comparison uses the CVRType-to-UInt16 operator ==, which compares the
				// packed Value.
				return this == AE
					 || this == AS
					 || this == CS
					 || this == DA
					 || this == DS
					 || this == DT
					 || this == IS
					 || this == LO
					 || this == LT
					 || this == PN
					 || this == SH
					 || this == ST
					 || this == TM
					 || this == UC
					 || this == UI
					 || this == UR
					 || this == UT;
				}
			}

		public bool IsText
			{
			get
				{
				// A subset of IsString. All four are also sent to ValidatorText by RegEx.
				return this == LT
					 || this == ST
					 || this == UR
					 || this == UT;
				}
			}

		public bool IsNumericString
			{
			get
				{
				return this == IS
					 || this == DS;
				}
			}
		#endregion Properties



		#region Methods

		/// <summary>
		/// Returns null for any representation without a case, for example binary types and SQ.
		/// Callers must check for null before validating.
		/// </summary>
		public DicomAttribute.Validator RegEx(DicomDataSet dataset)
			{
			switch (this.Value)
				{
				case AE:
					return ValidatorAE;
				case AS:
					return ValidatorAS;
				case CS:
					// Either the dataset's ForQuery validation type or its
					// ValidationOptions.ForQuery flag selects the query validator. The same test
					// appears for UI.
					if (dataset.HasValidationType(ValidationTypes.ForQuery) || dataset.ValidationOptions.ForQuery) return ValidatorCSQuery;
					else return ValidatorCSBasic;
				case DA:
					return ValidatorDA;
				case DS:
					return ValidatorDS;
				case DT:
					return ValidatorDT;
				case IS:
					return ValidatorIS;
				case LO:
				case SH:
				case UC:
					return ValidatorString;
				case LT:
				case ST:
				case UR:
				case UT:
					return ValidatorText;
				case TM:
					return ValidatorTM;
				case UI:
					if (dataset.HasValidationType(ValidationTypes.ForQuery) || dataset.ValidationOptions.ForQuery) return ValidatorUIQuery;
					else return ValidatorUIBasic;
				default:
					return null;
				}
			}

		#endregion Methods



		#region Overrides

		/// <summary>
		/// Dereferences vr1, so a null left operand throws NullReferenceException instead of
		/// returning false.
		/// </summary>
		public static bool operator ==(CVRType vr1, UInt16 value)
			{
			return vr1.Value == value;
			}

		public static bool operator !=(CVRType vr1, UInt16 value)
			{
			return vr1.Value != value;
			}

		/// <summary>
		/// Equal only to another CVRType with the same Value. A boxed UInt16 compares unequal even
		/// when the numbers match.
		/// </summary>
		public override bool Equals(object obj)
			{
			CVRType other = obj as CVRType;
			return !ReferenceEquals(other, null) && other.Value == Value;
			}

		/// <summary>
		/// Returns the packed value itself, which matches Equals.
		/// </summary>
		public override int GetHashCode()
			{
			return Value;
			}

		public static implicit operator CVRType(UInt16 value)
			{
			return new CVRType { Value = value };
			}

		public static implicit operator CVRType(string value)
			{
			// Packs the first two characters and ignores the rest. "DA" gives 0x4441. A string
			// shorter than two characters throws IndexOutOfRangeException.
			return new CVRType { Value = (ushort)((value[0] << 8) + value[1]) };
			}

		public static implicit operator UInt16(CVRType value)
			{
			return value.Value;
			}

		public override string ToString()
			{
			// Reverses the packing: the high byte gives the first character and the low byte the
			// second, so 0x5549 gives "UI".
			return new string((char)(this.Value >> 8), 1) + new string((char)(this.Value & 0xFF), 1);
			}
		#endregion Overrides
		}
	}
