using System.Web.Services;

namespace WelroVo
{
	/// <summary>
	/// Represents a DICOM Value Representation (VR)
	/// </summary>
	[System.Runtime.Serialization.DataContract] internal class CVRType
	{
		/// <summary>
		/// Holds the two VR characters as one number, first character in the high byte, so every VR
		/// check below can compare against the ushort constants.
		/// </summary>
		private ushort vrValue;

		/// <summary>
		/// Creates a new CVRType
		/// </summary>
		public CVRType() { }
		/// <summary>
		/// Constructs a CRType
		/// </summary>
		/// <param name="val">Two bytes inside an unsigned short.</param>
		public CVRType(ushort val)
		{
			Value = val;
		}

		/// <summary>
		/// Two bytes inside an unsigned short.  Use V and R as high and low short
		/// </summary>
		[System.Runtime.Serialization.DataMember] public ushort Value
		{
			get
			{
				return vrValue;
			}
			private set
			{
				vrValue = value;
			}
		}
		/// <summary>
		/// Minimum length value required for VR during attribute creation 
		/// </summary>
		public uint MinLength
		{
			get
			{
				switch (Value)
				{
					// AS is the only VR with a minimum; it matches its maximum of 4, so AS values
					// have a fixed length of 4.
					case AS: return 4U;
				}
				return 0U;
			}
		}

		/// <summary>
		/// Maximum length value required for VR during attribute creation
		/// </summary>
		public uint MaxLength
		{
			get
			{
				switch (Value)
				{
					case UN: return 0xfffffffeU;
					case OL: return 0xfffffffeU;
					case OW: return 0xfffffffeU;
					case SQ: return 0xfffffffeU;
					case OB: return 0xfffffffeU;
					case IS: return 12U;
					case AE: return 16U;
					case OF: return 0xfffffffeU;
					case OD: return 0xfffffffeU;
					case CS: return 16U;
					case DS: return 16U;
					case SH: return 16U;
					case LO: return 64U;
					case PN: return 192U;
					case UI: return 64U;
					case ST: return 1024U;
					case LT: return 10240U;
					case UT: return 0xfffffffeU;
					case UR: return 0xfffffffeU;
					case UC: return 0xfffffffeU;
					case AS: return 4U;
					case DA: return 8U;
					case DT: return 26U;
					case TM: return 16U;
				}
				// VRs not listed here, including the binary ones and unknown codes, get the
				// largest limit, 0xfffffffe, one less than 0xffffffff.
				return 0xfffffffeU;
			}
		}

		/// <summary>
		/// Returns True if the VR is a character string
		/// </summary>
		public bool isString
		{
			get
			{
				switch (Value)
				{
					case AE:
					case AS:
					case CS:
					case DA:
					case DS:
					case DT:
					case IS:
					case LO:
					case LT:
					case PN:
					case SH:
					case ST:
					case TM:
					case UC:
					case UI:
					case UR:
					case UT:
						return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Returns True if the VR is one of the long text character strings of Unlimited or High Characters
		/// </summary>
		public bool isText
		{
			get
			{
				switch (Value)
				{
					// This list is a subset of isString; isText implies isString.
					case UR:
					case UT:
					case LT:
					case ST:
						return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Returns True if the VR is one of the numeric character strings DS, IS
		/// </summary>
		public bool isNumericString
		{
			get
			{
				switch (Value)
				{
					// DS and IS are also in isString.
					case DS:
					case IS:
						return true;
				}
				return false;
			}
		}

		public const ushort US = 0x5553;
		public const ushort UN = 0x554e;
		public const ushort FD = 0x4644;
		public const ushort SL = 0x534c;
		public const ushort UL = 0x554c;
		public const ushort OL = 0x4f4c;
		public const ushort FL = 0x464c;
		public const ushort SS = 0x5353;
		public const ushort OW = 0x4f57;
		public const ushort AT = 0x4154;
		public const ushort SQ = 0x5351;
		public const ushort OB = 0x4f42;
		public const ushort IS = 0x4953;
		public const ushort AE = 0x4145;
		public const ushort CS = 0x4353;
		public const ushort DS = 0x4453;
		public const ushort SH = 0x5348;
		public const ushort LO = 0x4c4f;
		public const ushort PN = 0x504e;
		public const ushort UI = 0x5549;
		public const ushort ST = 0x5354;
		public const ushort LT = 0x4c54;
		public const ushort UT = 0x5554;
		public const ushort UR = 0x5552;
		public const ushort AS = 0x4153;
		public const ushort DA = 0x4441;
		public const ushort DT = 0x4454;
		public const ushort TM = 0x544d;
		public const ushort ReservedVr2 = 0x5a32;
		public const ushort ReservedVr3 = 0x5a33;
		public const ushort ReservedVr4 = 0x5a34;
		public const ushort ReservedVr5 = 0x5a35;
		public const ushort PD = 0x5044;
		public const ushort OF = 0x4f46;
		public const ushort OD = 0x4f44;
		public const ushort NO = 0x4e4f;
		public const ushort UC = 0x5543;
		/// <summary>
		/// Two spaces, 0x2020 in the same two-character encoding.
		/// </summary>
		public const ushort Blank = 0x2020;
		public const ushort UnknownVr = 0x3f3f;
		public const ushort IU = 0x4955;

		/// <summary>
		/// Each Validator is built once and shared by all CVRType instances, so it must not be
		/// changed after creation. The third argument is the error number reported when a value
		/// fails.
		/// </summary>
		static readonly Validator ValidatorUIBasic = new Validator(DicomAttribute.OidPattern, null, 454, false);
		static readonly Validator ValidatorUIQuery = new Validator(DicomAttribute.LooseOidPattern, null, 454, false);

		static readonly Validator ValidatorCSBasic = new Validator(DicomAttribute.CodeStringPattern, null, 453, false);
		static readonly Validator ValidatorCSQuery = new Validator(DicomAttribute.WildcardCodePattern, null, 453, false);

		static readonly Validator ValidatorAS = new Validator(DicomAttribute.AgeStringPattern, null, 455, false);
		static readonly Validator ValidatorAE = new Validator(DicomAttribute.ShortTextPattern, null, 456, false);
		static readonly Validator ValidatorDS = new Validator(DicomAttribute.DecimalStringPattern, null, 457, false);
		static readonly Validator ValidatorIS = new Validator(DicomAttribute.IntegerStringPattern, null, 458, false);
		static readonly Validator ValidatorString = new Validator(DicomAttribute.NoControlCharsPattern, null, 459, false);
		static readonly Validator ValidatorDA = new Validator(DicomAttribute.DatePattern, null, 460, false);
		/// <summary>
		/// TM is checked with the partial date pattern.
		/// </summary>
		static readonly Validator ValidatorTM = new Validator(DicomAttribute.PartialDatePattern, null, 461, false);
		static readonly Validator ValidatorDT = new Validator(DicomAttribute.DateTimePattern, null, 462, false);
		/// <summary>
		/// Long text VRs have no pattern and just carry their own error number.
		/// </summary>
		static readonly Validator ValidatorText = new Validator(null, null, 481, false);
		/// <summary>
		/// PN has no pattern but sets Recurse, unlike every other validator here. It reuses DT's
		/// error number 462.
		/// </summary>
		static readonly Validator ValidatorPN = new Validator(null, null, 462, true);

		internal class Validator
		{
			internal System.Text.RegularExpressions.Regex BadRegex;
			internal int error;
			internal System.Text.RegularExpressions.Regex GoodRegex;
			internal bool Recurse;
			internal Validator(System.Text.RegularExpressions.Regex GoodRegexP, System.Text.RegularExpressions.Regex BadRegexP, int errorP, bool RecurseP)
			{
				GoodRegex = GoodRegexP;
				BadRegex = BadRegexP;
				error = errorP;
				Recurse = RecurseP;
			}
		}

		/// <summary>
		/// Returns regular expression based on VR and Dataset Validation flags
		/// </summary>
		/// <param name="dataset">DicomDataSet to use when determining validation requirements</param>
		/// <returns>A Validator object containing regular expressions required for a specific VR</returns>
		public Validator RegEx(DicomDataSet dataset)
		{
			// Returns null for VRs with no text checks, such as binary VRs and SQ, so callers must
			// handle a null Validator.
			switch (Value)
			{
				case UI:
					// UI and CS use a looser pattern when the dataset is flagged ForQuery, so
					// query values can contain forms the basic pattern would reject.
					if (dataset.HasValidationType(WelroVo.Enums.ValidationTypes.ForQuery))  // ForQuery
						return ValidatorUIQuery;
					return ValidatorUIBasic;
				case PN:
					return ValidatorPN;
				case CS:
					if (dataset.HasValidationType(WelroVo.Enums.ValidationTypes.ForQuery))  // ForQuery
						return ValidatorCSQuery;
					return ValidatorCSBasic;
				case AS:
					return ValidatorAS;
				case AE:
					return ValidatorAE;
				case DS:
					return ValidatorDS;
				case IS:
					return ValidatorIS;
				case UC:
				case SH:
				case LO:
					return ValidatorString;
				case DA:
					return ValidatorDA;
				case TM:
					return ValidatorTM;
				case DT:
					return ValidatorDT;
				case ST:
				case LT:
				case UT:
				case UR:
					return ValidatorText;
			}
			return null;
		}

			/// <summary>
		///  Compares a CVRType object with a ushort and returns True if the values are identical
		/// </summary>
		/// <param name="vr1">The CVRType (on the left side of the == operand)</param>
		/// <param name="value">A ushort value (on the right side of the == symbol)</param>
		/// <returns>True if the values are identical.</returns>
		public static bool operator ==(CVRType vr1, ushort value)
		{
			// Only the left side is dereferenced, so a null CVRType here throws
			// NullReferenceException.
			return vr1.Value == value;
		}

		/// <summary>
		///  Compares a CVRType object with a ushort and returns True if the values are not identical
		/// </summary>
		/// <param name="vr1">The CVRType (on the left side of the == operand)</param>
		/// <param name="value">A ushort value (on the right side of the == symbol)</param>
		/// <returns>True if the values are different.</returns>
		public static bool operator !=(CVRType vr1, ushort value)
		{
			return vr1.Value != value;
		}
		/// <summary>
		/// Returns true if the VR value is identical
		/// </summary>
		/// <param name="a">A CVRType object</param>
		/// <returns>True if the two CVRType objects' contents are identical.</returns>
		/// <remarks>Casts 'a' to a CVRType object and compares its Value member to this CVRType object's Value
		/// member</remarks>
		public override bool Equals(object a)
		{
			CVRType other = a as CVRType;
			// The cast to object forces a reference null check, because == on CVRType would
			// resolve to the ushort operator through the implicit conversion and dereference null.
			return (object)other != null && other.Value == this.Value;
		}

		/// <summary>
		/// Returns this CVRType object's Value member
		/// </summary>
		/// <returns>The value of this CVRType's Value member</returns>
		public override int GetHashCode()
		{
			// The hash is the raw VR code, so CVRTypes that are Equal always share a hash.
			return Value;
		}

		/// <summary>
		/// Allows a CVRType to be cast from a ushort
		/// </summary>
		/// <param name="value">The ushort value</param>
		/// <returns>A new CVRType object containing the value</returns>
		public static implicit operator CVRType(ushort value)
		{
			return new CVRType() { Value = value };
		}

		/// <summary>
		/// Allows a CVRType to be cast from a string (pair of characters)
		/// </summary>
		/// <param name="value">The string containing the VR pair of characters</param>
		/// <returns>A new CVRType object containing the value</returns>
		public static implicit operator CVRType(string value)
		{
			// The first character becomes the high byte and the second the low byte, so "AS" gives
			// (0x41 << 8) + 0x53 = 0x4153, matching the AS constant. Only the first two characters
			// are read, and a string shorter than two throws IndexOutOfRangeException. A character
			// above 0xFF is cut down by the ushort cast.
			return new CVRType() { Value = (ushort)((value[0] << 8) + value[1]) };
		}

		/// <summary>
		/// Implicitly converts a CVRType to a ushort
		/// </summary>
		/// <param name="value">A CVRType object</param>
		/// <returns>The Value member of that CVRType object</returns>
		public static implicit operator ushort(CVRType value)
		{
			// A null CVRType throws NullReferenceException here.
			return value.Value;
		}

		/// <summary>
		/// Returns a string containing the VR name
		/// </summary>
		/// <returns>A VR name consisting of two uppercase characters</returns>
		public override string ToString()
		{
			// This reverses the string conversion: the high byte is the first character and the
			// low byte the second, so 0x4153 gives "AS". Unknown codes such as 0x3f3f still print
			// as two characters.
			return new string((char)(Value >> 8), 1) + new string((char)(Value & 0xff), 1);
		}
	}
}
