/*
 * Holds one DICOM attribute: its group and element numbers, value representation, raw byte
 * payload, sequence items or pixel source, and the data set that owns it. The static constructor
 * builds shared validation patterns, date and time format lists, a default data set and one shared
 * instance marked missing. The typed getters read fixed-size values out of RawData2 by index in
 * machine byte order; the array forms size their result from the byte length and call the
 * single-value getters. CloneFor produces either a shallow copy sharing buffers or a deep copy
 * bound to a new owner.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using WelroVo.Enums;
using WelroVo.DicomUIDs;


namespace WelroVo
{
	/// <summary> Class to hold the representation of a single DICOM attribute.</summary>

    public partial class DicomAttribute : System.IDisposable
	{
		private const ushort SequenceVrCode = 0x5351;

		/// <summary>
		/// True only for attributes that do not exist in a data set; Exists and ExistsWithValue
		/// derive from it.
		/// </summary>
		private bool isMissing;
		private object tagValue;
		
		internal bool isEmpty;
		
		private static DicomDataSet defaultDataSet;
		
		internal ushort Group2;
		
		internal ushort Element2;
		private bool hasCachedValue;
		internal System.Collections.Generic.IEnumerable<DicomDataSet> SequenceItems;
		internal ValueRepresentation Reader;
		internal bool IsInitialized;
		internal static Regex uidPattern;
		internal static Regex dottedNumberPattern;
		internal static Regex codeStringPattern;
		internal static Regex wildcardCodeStringPattern;
		internal static Regex shortTextPattern;
		internal static Regex agePattern;
		internal static Regex decimalStringPattern;
		internal static Regex integerStringPattern;
		internal static Regex datePattern;
		internal static Regex timePattern;
		internal static Regex dateTimePattern;
		internal static Regex lineEndingPattern;
		internal static Regex printableCharsPattern;
		internal static Regex ValueRegex;
		static char[] trimChars;
		internal byte[] RawData2;
		
		internal PixelDataSource pixelData;
		private ushort Flags;
		private static Encoding defaultEncoding;
		internal static DicomAttribute NullAttribute;
		static string[] TagNames;
		static string[] dateFormats;
		static string[] timeFormats;
        internal DicomDataSet parentDataSet;
		/// <summary>
		/// Trailing characters for padded string values: space and NUL.
		/// </summary>
		private char[] paddingChars = new char[] {' ', '\0'};
		private static Regex UnwantedCharsRegex;
		private string cachedValue = null;
		
		static DicomAttribute()
		{
			uidPattern = new Regex(@"^(0\.|[1-9][0-9]*\.)+(0|[1-9][0-9]*)$");
			dottedNumberPattern = new Regex(@"^([0-9]*\.)+([0-9]*)$");
			codeStringPattern = new Regex(@"^[0-9A-Z _]*$");
			wildcardCodeStringPattern = new Regex(@"^[0-9A-Z _\*\?]*$");
			// Rejects carriage return, line feed, escape and form feed anywhere in the value.
			shortTextPattern = new Regex(@"^[^\r\n\e\f]*$");
			agePattern = new Regex(@"^[0-9]{3}[DWMY]$");
			decimalStringPattern = new Regex(@"^ *[\+-]?[0-9]*(\.[0-9]*)?([Ee][\+-]?[0-9]{1,3})? *$");
			integerStringPattern = new Regex(@"^ *[\+-]?[0-9]+ *$");
			datePattern = new Regex(@"^[0-9]{8}$");
			timePattern = new Regex(@"^[0-9]{2}([0-9]{2}([0-9]{2}(\.[0-9]*)?)?)?$");
			dateTimePattern = new Regex(@"^[0-9]{4}([0-9]{2}([0-9]{2}([0-9]{2}([0-9]{2}([0-9]{2}(\.[0-9]*)?)?)?)?)?)?([\+-][0-9]{4})?$");
			// Matches a line feed at the very start or one not preceded by a carriage return, i.e.
			// bare LF line endings.
			lineEndingPattern = new Regex(@"(^\n)|([^\r]\n)");
			// Excludes control characters 0x00-0x1A and 0x1C-0x1F, so ESC (0x1B) is still
			// accepted.
			printableCharsPattern = new Regex(@"^[^\x00-\x1A\x1C-\x1F]*$");
			// Matches any character above 0x7F, i.e. text that plain ASCII cannot hold.
			ValueRegex = new Regex(@"[\x80-\uFFFF]");
			trimChars = new char[] {' '};
			
			// Matches the run of trailing spaces and NULs at the end of a string.
			UnwantedCharsRegex = new Regex(@"[ \000]*$");
			defaultEncoding = DicomUtilities.AsciiEncoding();
			
			
			// Created after the patterns and the encoding are assigned, so its constructor runs
			// with those statics set; it stands in for an attribute that is absent.
			NullAttribute = DicomAttribute.CreateEmpty();
			
			dateFormats = new string[]{"yyyyMMdd","yyyy-MM-dd","yyyy.MM.dd","yyyy/MM/dd"};
			timeFormats = new string[]{"HHmmss","HHmm","HH","HHmmss.f","HHmmss.ff","HHmmss.fff","HHmmss.ffff","HHmmss.fffff","HHmmss.ffffff","HHmmssz","HHmmss.fz","HHmmss.ffz","HHmmss.fffz","HHmmss.ffffz","HHmmss.fffffz","HHmmss.ffffffz","HHmmsszz","HHmmss.fzz","HHmmss.ffzz","HHmmss.fffzz","HHmmss.ffffzz","HHmmss.fffffzz","HHmmss.ffffffzz","HHmmsszzz","HHmmss.fzzz","HHmmss.ffzzz","HHmmss.fffzzz","HHmmss.ffffzzz","HHmmss.fffffzzz","HHmmss.ffffffzzz","HH:mm:ss","HH:mm:ssz","HH:mm:ss.f","HH:mm:ss.ff","HH:mm:ss.fff","HH:mm:ss.ffff","HH:mm:ss.fffff","HH:mm:ss.ffffff","HH.mm.ss","HH.mm.ssz","HH.mm.ss.f","HH.mm.ss.ff","HH.mm.ss.fff","HH.mm.ss.ffff","HH.mm.ss.fffff"};
			// Date-time formats running from full seconds down to year only, then fractional
			// seconds and zone offsets of one to three z characters.
			TagNames = new string[]{"yyyyMMddHHmmss","yyyyMMddHHmm","yyyyMMddHH","yyyyMMdd","yyyyMM","yyyy","yyyyMMddHHmmss.f","yyyyMMddHHmmss.ff","yyyyMMddHHmmss.fff","yyyyMMddHHmmss.ffff","yyyyMMddHHmmss.fffff","yyyyMMddHHmmss.ffffff","yyyyMMddHHmmssz","yyyyMMddHHmmss.fz","yyyyMMddHHmmss.ffz","yyyyMMddHHmmss.fffz","yyyyMMddHHmmss.ffffz","yyyyMMddHHmmss.fffffz","yyyyMMddHHmmss.ffffffz","yyyyMMddHHmmsszz","yyyyMMddHHmmss.fzz","yyyyMMddHHmmss.ffzz","yyyyMMddHHmmss.fffzz","yyyyMMddHHmmss.ffffzz","yyyyMMddHHmmss.fffffzz","yyyyMMddHHmmss.ffffffzz","yyyyMMddHHmmsszzz","yyyyMMddHHmmss.fzzz","yyyyMMddHHmmss.ffzzz","yyyyMMddHHmmss.fffzzz","yyyyMMddHHmmss.ffffzzz","yyyyMMddHHmmss.fffffzzz","yyyyMMddHHmmss.ffffffzzz"};
			defaultDataSet = new DicomDataSet(ValidationTypes.Basic);

			return ;
		}

		internal DicomAttribute(DicomDataSet dataSet)
		{
			Reset(dataSet);
		}

		#region Public properties

		/// <summary> Gets or sets an arbitrary object associated with this attribute.</summary>

		public object Tag
		{
			get
			{	
				return tagValue;
			}

			set
			{
				tagValue = value;
			}
		}


		/// <summary>Gets the definition term or keyword property (if any) of this tag in the DICOM dictionary.</summary>

		public string Keyword
		{
			get
			{
				// Packs the tag as group in the high 16 bits and element in the low 16, e.g. group
				// 0x0010, element 0x0020 gives 0x00100020.
				Keyword keyword = (Keyword) ((Group << 16) + Element);
				string s = keyword.ToString();
				// An enum value with no defined name prints as its number, which parses as an int,
				// so unknown tags yield null here.
				if(int.TryParse(s, out _))
				{
					return null;
				}
				return s;
			}
		}


		/// <summary>Gets the definition term or keyword property (if any) of this tag in the DICOM dictionary as a WelroVo.Enums.Keyword value.</summary>

		public WelroVo.Enums.Keyword KeywordCode
		{
			get
			{
				return (Keyword) ((Group << 16) + Element);
			}
		}


		internal PixelDataSource pixels
		{
			get { return pixelData; }
			set { pixelData = value; }
		}


		/// <summary>Gets the group number of this attribute.</summary>

		public int Group
		{
			get
			{
				return Group2;
			}
		}


		/// <summary>Gets the element number of this attribute.</summary>

		public int Element
		{
			get
			{
				return Element2;
			}
		}


		/// <summary>Gets or sets the value representation of this attribute.</summary>

		public string VR
		{
			get
			{
				return ReadValue(null, TransferSyntaxes.ImplicitVRLittleEndian).ToString();
			}
			set
			{
				// When the VR changes to SQ from something else while the payload is still raw
				// bytes, the bytes are handed to SetEncapsulatedValue with the owning data set
				// before Reader is replaced.
				object rawData = RawData;
				if (Reader != SequenceVrCode && value == "SQ" && rawData is byte[])
				{
					SetEncapsulatedValue(rawData, parentDataSet);
				}
				Reader = ValueRepresentation.Parse(value);
			}
		}


		/// <summary>Gets a value indicating whether this attribute exists.</summary>

		public bool Exists
		{
			get
			{
				return !isMissing;
			}
		}


		/// <summary>Gets a value indicating whether this attribute exists and has a value.</summary>

		public bool ExistsWithValue
		{
			get
			{
				return Exists && !IsNull;
			}
		}

		#endregion
		#region Internal methods

		/// <summary>
		/// Reads three consecutive values starting at i, e.g. i = 3 uses values 3, 4 and 5, each
		/// parsed as a float.
		/// </summary>
		internal System.Windows.Media.Media3D.Vector3D GetVector3D(int i)
		{
			float[] values = new float[3];
			for(int j = 0; j < 3; j++)
			{
				values[j] = DicomUtilities.ParseFloat(GetValueAt(i + j));
			}
			return new System.Windows.Media.Media3D.Vector3D(values[0], values[1], values[2]);
		}

		/// <summary>Parses the nextAttribute from the PN into the supplied ref args component groups.</summary>
		private void SplitPersonName(string nextAttribute, ref string prefix, ref string givenName, ref string middleName, ref string familyName) {
			int index;
			string attribute;
			
			// Appending "=" makes IndexOf always succeed, so a value with no "=" keeps the whole
			// string and otherwise only the part before the first "=" is used.
			index = (nextAttribute + "=").IndexOf("=");
			attribute = nextAttribute.Substring(0, index);
			attribute = attribute.Trim();
			if (attribute.IndexOf(",") < 0) {
				char[] separator = {'^'};
				// The padding guarantees at least four parts; "A^B" becomes "A^B^^^^^", giving
				// family A, given B and empty middle and prefix.
				String[] names = (attribute + "^^^^^").Split(separator);
				
				familyName = names[0];
				givenName = names[1];
				middleName = names[2];
				prefix = names[3];
			} else {
				char[] separator = {','};
				// A comma-separated name is split the same way, with commas in place of carets.
				String[] names = (attribute + ",,,,,").Split(separator);
				
				familyName = names[0];
				givenName = names[1];
				middleName = names[2];
				prefix = names[3];
			}
			familyName = familyName.Trim();
			givenName = givenName.Trim();
			middleName = middleName.Trim();
			prefix = prefix.Trim();
		}

		internal DicomAttribute CloneFor(bool deepCopy, DicomDataSet dataSet) {
			
			// MemberwiseClone shares byte arrays, sequence items and the pixel source with the
			// original.
			DicomAttribute attribute = MemberwiseClone() as DicomAttribute;
			
			if (!deepCopy) {
				// A shallow copy returns before parentDataSet is reassigned, so it keeps the
				// original owner.
				return attribute;
			}
			if (RawData2 != null) {
				attribute.RawData2 = attribute.RawData2.Clone() as byte[];
			}
			if (SequenceItems != null) {
				// The sequence is cloned through GetSequence, passing deepCopy on so nested items
				// are copied too.
				attribute.SequenceItems = attribute.GetSequence().Clone(deepCopy) as DicomDataSetCollection;
			}
			if (pixels != null) {
				attribute.pixels = attribute.pixels.Configure(deepCopy);
			}
			// Only deep copies are bound to the target data set.
			attribute.parentDataSet = dataSet;
			return attribute;
		}

		internal ushort[] GetUInt16Array()
		{
			// Integer division drops an odd trailing byte.
			int count = RawData2.Length / 2;
			ushort[] values = DicomUtilities.AllocateUShorts(count);
			for(int i = 0; i < count; i++)
			{
				values[i] = GetUInt16(i);
			}
			return values;
		}

		internal ushort GetUInt16(int index)
		{
			// Only the total length is checked, so index must stay below Length / 2.
			if(RawData2 == null || RawData2.Length < 2)
			{
				return 0;
			}
			return BitConverter.ToUInt16(RawData2, index * 2);
		}

		internal uint[] GetUInt32Array()
		{
			// A missing payload gives an empty array here rather than reading RawData2.Length.
			if(RawData2 == null)
			{
				return DicomUtilities.AllocateUInts(0);
			}
			int count = RawData2.Length / 4;
			uint[] values = DicomUtilities.AllocateUInts(count);
			for(int i = 0; i < count; i++)
			{
				values[i] = GetUInt32(i);
			}
			return values;
		}

		internal uint GetUInt32(int index)
		{
			if(RawData2 == null || RawData2.Length < 4)
			{
				return 0;
			}
			// Reads two 16-bit words and puts the first in the high half; on a little-endian
			// machine bytes 01 00 02 00 give (1 << 16) + 2 = 65538, whereas GetUInt32At reads the
			// same bytes as 131073.
			return ((uint)BitConverter.ToUInt16(RawData2, index * 4) << 16) + BitConverter.ToUInt16(RawData2, index * 4 + 2);
		}

		internal ushort GetUInt16Value()
		{
			return GetUInt16(0);
		}

		internal uint[] GetUInt32Values()
		{
			// Each four-byte group becomes one value; up to three trailing bytes are ignored.
			int count = RawData2.Length / 4;
			uint[] values = DicomUtilities.AllocateUInts(count);
			for(int i = 0; i < count; i++)
			{
				values[i] = GetUInt32At(i);
			}
			return values;
		}

		internal uint GetUInt32At(int index)
		{
			// Returns 0 for a null or short payload; otherwise index must stay below Length / 4.
			if(RawData2 == null || RawData2.Length < 4)
			{
				return 0;
			}
			return BitConverter.ToUInt32(RawData2, index * 4);
		}

		internal uint GetUInt32Value()
		{
			return GetUInt32At(0);
		}

		internal short[] GetInt16Array()
		{
			// Same sizing as GetUInt16Array, with values read as signed.
			int count = RawData2.Length / 2;
			short[] values = DicomUtilities.AllocateShorts(count);
			for(int i = 0; i < count; i++)
			{
				values[i] = GetInt16(i);
			}
			return values;
		}

		internal short GetInt16(int index)
		{
			// A payload under two bytes reads as 0.
			if(RawData2 == null || RawData2.Length < 2)
			{
				return 0;
			}
			return BitConverter.ToInt16(RawData2, index * 2);
		}

		internal short GetInt16Value()
		{
			return GetInt16(0);
		}

		internal int[] GetInt32Array()
		{
			// Count is Length / 4, and each value comes from GetInt32.
			int count = RawData2.Length / 4;
			int[] values = DicomUtilities.AllocateInts(count);
			for(int i = 0; i < count; i++)
			{
				values[i] = GetInt32(i);
			}
			return values;
		}

		internal int GetInt32(int index)
		{
			// A payload under four bytes reads as 0.
			if(RawData2 == null || RawData2.Length < 4)
			{
				return 0;
			}
			return BitConverter.ToInt32(RawData2, index * 4);
		}

		internal int GetInt32Value()
		{
			return GetInt32(0);
		}

		internal float[] GetFloat32Array()
		{
			// Each four bytes become one float through GetSingle.
			int count = RawData2.Length / 4;
			float[] values = DicomUtilities.AllocateFloats(count);
			for(int i = 0; i < count; i++)
			{
				values[i] = GetSingle(i);
			}
			return values;
		}
		#endregion


		#region Private methods

		private static DicomAttribute CreateEmpty() {
			// No owning data set and isMissing set, so Exists reports false for this instance.
			return new DicomAttribute(null) { isMissing = true };
		}


		#endregion
	}
}
