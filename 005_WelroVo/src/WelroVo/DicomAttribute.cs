/*
 * Holds one DICOM data element: its group and element tag, a two-letter value representation
 * packed into a ushort, and a single value slot that holds either raw bytes, a sequence of nested
 * data sets or a pixel data source. The constructors tie the attribute to its owning data set
 * through SetElement first, and then store a value through SetValue, SetBytes or one of the typed
 * slot properties. The general constructor that takes a VR and any object picks a branch by VR
 * code: string VRs are joined into backslash-separated text, date and time VRs are formatted per
 * item, binary VRs are packed into even-length byte buffers, PD goes to PixelDataSource and SQ
 * keeps the item collection. The static regex and format tables at the top hold the value syntax
 * for each VR family.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using WelroVo.Enums;

namespace WelroVo
    {

    /// <summary> 
    /// A DICOM attribute. Think of it as a single bit of data in the clinical record.
    /// </summary>

    public partial class DicomAttribute : IDisposable
        {
        /// <summary>
        /// Strict UID form: dot-separated numeric parts with no leading zeros unless the part is
        /// exactly 0, so "1.2.840" matches and "1.02" does not.
        /// </summary>
        internal static System.Text.RegularExpressions.Regex UidPattern = new System.Text.RegularExpressions.Regex("^(0\\.|[1-9][0-9]*\\.)+(0|[1-9][0-9]*)$");
        internal static System.Text.RegularExpressions.Regex LooseUidPattern = new System.Text.RegularExpressions.Regex("^([0-9]*.)+([0-9]*)$");
        /// <summary>
        /// Code strings allow only upper-case letters, digits, space and underscore; the wildcard
        /// variant below also lets '*' and '?' through for query values.
        /// </summary>
        internal static System.Text.RegularExpressions.Regex CodeStringPattern = new System.Text.RegularExpressions.Regex("^[0-9A-Z _]*$");
        internal static System.Text.RegularExpressions.Regex WildcardCodeStringPattern = new System.Text.RegularExpressions.Regex("^[0-9A-Z _\\*\\?]*$");
        /// <summary>
        /// Rejects any value containing CR, LF, ESC or form feed, so it fits single-line text.
        /// </summary>
        internal static System.Text.RegularExpressions.Regex TextPattern = new System.Text.RegularExpressions.Regex("^[^\\r\\n\\e\\f]*$");
        /// <summary>
        /// Three digits followed by one unit letter D, W, M or Y, for example "045Y".
        /// </summary>
        internal static System.Text.RegularExpressions.Regex AgeStringPattern = new System.Text.RegularExpressions.Regex("^[0-9]{3}[DWMY]$");
        /// <summary>
        /// Optional surrounding spaces, optional sign, digits with an optional fraction and an
        /// optional exponent of one to three digits; " -1.5E+03 " matches.
        /// </summary>
        internal static System.Text.RegularExpressions.Regex DecimalStringPattern = new System.Text.RegularExpressions.Regex("^ *[\\+-]?[0-9]*(\\.[0-9]*)?([Ee][\\+-]?[0-9]{1,3})? *$");
        /// <summary>
        /// Unlike the decimal pattern, at least one digit is required, and no fraction or exponent
        /// is allowed.
        /// </summary>
        internal static System.Text.RegularExpressions.Regex IntegerStringPattern = new System.Text.RegularExpressions.Regex("^ *[\\+-]?[0-9]+ *$");
        internal static System.Text.RegularExpressions.Regex DatePattern = new System.Text.RegularExpressions.Regex("^[0-9]{8}$");
        /// <summary>
        /// Accepts HH, HHMM or HHMMSS, the last optionally followed by a dot and fraction digits;
        /// the nested groups stop a fraction from appearing without seconds.
        /// </summary>
        internal static System.Text.RegularExpressions.Regex TimePattern = new System.Text.RegularExpressions.Regex("^[0-9]{2}([0-9]{2}([0-9]{2}(\\.[0-9]*)?)?)?$");
        /// <summary>
        /// Four-digit year, then optional pairs for month, day, hour, minute and second, an
        /// optional fraction after seconds, and an optional signed four-digit offset.
        /// </summary>
        internal static System.Text.RegularExpressions.Regex DateTimePattern = new System.Text.RegularExpressions.Regex("^[0-9]{4}([0-9]{2}([0-9]{2}([0-9]{2}([0-9]{2}([0-9]{2}(\\.[0-9]*)?)?)?)?)?)?([\\+-][0-9]{4})?$");
        /// <summary>
        /// Finds a line feed at the very start or one not preceded by a carriage return, that is a
        /// bare LF.
        /// </summary>
        internal static System.Text.RegularExpressions.Regex LineFeedPattern = new System.Text.RegularExpressions.Regex("(^\\n)|([^\\r]\\n)");
        /// <summary>
        /// Fails on control characters 0x00 to 0x1A and 0x1C to 0x1F; 0x1B (ESC) is left out of the
        /// excluded range.
        /// </summary>
        internal static System.Text.RegularExpressions.Regex ControlCharPattern = new System.Text.RegularExpressions.Regex("^[^\\x00-\\x1A\\x1C-\\x1F]*$");
        /// <summary>
        /// Matches any character at or above 0x80, outside the 7-bit range.
        /// </summary>
        internal static System.Text.RegularExpressions.Regex InvalidPattern = new System.Text.RegularExpressions.Regex("[\\x80-\\uFFFF]");
        private static readonly char[] PadChars = { ' ' };
        /// <summary>
        /// Space and NUL are both listed so trailing padding of either kind can be trimmed;
        /// PadChars above holds only space.
        /// </summary>
        internal static char[] PaddingChars = new char[2] { ' ', '\0' };
        private static Encoding DefaultEncoding = BufferAllocator.GetDefaultEncoding();
        /// <summary>
        /// Shared empty attribute built once when the type is initialised.
        /// </summary>
        internal static DicomAttribute NullAttribute = CreateEmpty();
        private static readonly string[] AlternateDateFormats = { "yyyyMMdd", "yyyy-MM-dd", "yyyy.MM.dd", "yyyy/MM/dd" };

        /// <summary>
        /// Custom .NET time format strings; z, zz and zzz read the UTC offset as hours, padded
        /// hours and hours:minutes, with zero to six fraction digits.
        /// </summary>
        private static readonly string[] TimeFormats = { "HHmmss",
"HHmm",
"HH",
"HHmmss.f",
"HHmmss.ff",
"HHmmss.fff",
"HHmmss.ffff",
"HHmmss.fffff",
"HHmmss.ffffff",
"HHmmssz",
"HHmmss.fz",
"HHmmss.ffz",
"HHmmss.fffz",
"HHmmss.ffffz",
"HHmmss.fffffz",
"HHmmss.ffffffz",
"HHmmsszz",
"HHmmss.fzz",
"HHmmss.ffzz",
"HHmmss.fffzz",
"HHmmss.ffffzz",
"HHmmss.fffffzz",
"HHmmss.ffffffzz",
"HHmmsszzz",
"HHmmss.fzzz",
"HHmmss.ffzzz",
"HHmmss.fffzzz",
"HHmmss.ffffzzz",
"HHmmss.fffffzzz",
"HHmmss.ffffffzzz",

"HH:mm:ss",
"HH:mm:ssz",
"HH:mm:ss.f",
"HH:mm:ss.ff",
"HH:mm:ss.fff",
"HH:mm:ss.ffff",
"HH:mm:ss.fffff",
"HH:mm:ss.ffffff",

"HH.mm.ss",
"HH.mm.ssz",
"HH.mm.ss.f",
"HH.mm.ss.ff",
"HH.mm.ss.fff",
"HH.mm.ss.ffff",
"HH.mm.ss.fffff",
};

        /// <summary>
        /// Date-time forms from full seconds down to year only, then fraction and offset variants
        /// of the full form.
        /// </summary>
        private static readonly string[] DateFormats = { "yyyyMMddHHmmss",
"yyyyMMddHHmm",
"yyyyMMddHH",
"yyyyMMdd",
"yyyyMM",
"yyyy",
"yyyyMMddHHmmss.f",
"yyyyMMddHHmmss.ff",
"yyyyMMddHHmmss.fff",
"yyyyMMddHHmmss.ffff",
"yyyyMMddHHmmss.fffff",
"yyyyMMddHHmmss.ffffff",

"yyyyMMddHHmmssz",
"yyyyMMddHHmmss.fz",
"yyyyMMddHHmmss.ffz",
"yyyyMMddHHmmss.fffz",
"yyyyMMddHHmmss.ffffz",
"yyyyMMddHHmmss.fffffz",
"yyyyMMddHHmmss.ffffffz",
"yyyyMMddHHmmsszz",
"yyyyMMddHHmmss.fzz",
"yyyyMMddHHmmss.ffzz",
"yyyyMMddHHmmss.fffzz",
"yyyyMMddHHmmss.ffffzz",
"yyyyMMddHHmmss.fffffzz",
"yyyyMMddHHmmss.ffffffzz",
"yyyyMMddHHmmsszzz",
"yyyyMMddHHmmss.fzzz",
"yyyyMMddHHmmss.ffzzz",
"yyyyMMddHHmmss.fffzzz",
"yyyyMMddHHmmss.ffffzzz",
"yyyyMMddHHmmss.fffffzzz",
"yyyyMMddHHmmss.ffffffzzz"};

        /// <summary>
        /// One static data set with Basic validation, shared by every attribute of this type.
        /// </summary>
        private static readonly DicomDataSet EmptyDataSet = new DicomDataSet(Enums.ValidationTypes.Basic);

        /// <summary>
        /// Each VR code packs its two ASCII letters into one ushort, high byte first: 'A' is 0x41
        /// and 'E' is 0x45, so AE is 0x4145; the switch in the typed constructor compares against
        /// these.
        /// </summary>
        private const ushort VrAE = ('A' << 8) | 'E';
        private const ushort VrAS = ('A' << 8) | 'S';
        private const ushort VrAT = ('A' << 8) | 'T';
        private const ushort VrCS = ('C' << 8) | 'S';
        private const ushort VrDA = ('D' << 8) | 'A';
        private const ushort VrDS = ('D' << 8) | 'S';
        private const ushort VrDT = ('D' << 8) | 'T';
        private const ushort VrFD = ('F' << 8) | 'D';
        private const ushort VrFL = ('F' << 8) | 'L';
        private const ushort VrIS = ('I' << 8) | 'S';
        private const ushort VrLO = ('L' << 8) | 'O';
        private const ushort VrLT = ('L' << 8) | 'T';
        private const ushort VrOB = ('O' << 8) | 'B';
        private const ushort VrOD = ('O' << 8) | 'D';
        private const ushort VrOF = ('O' << 8) | 'F';
        private const ushort VrOL = ('O' << 8) | 'L';
        private const ushort VrOW = ('O' << 8) | 'W';
        private const ushort VrPD = ('P' << 8) | 'D';
        private const ushort VrPN = ('P' << 8) | 'N';
        private const ushort VrSH = ('S' << 8) | 'H';
        private const ushort VrSL = ('S' << 8) | 'L';
        private const ushort VrSQ = ('S' << 8) | 'Q';
        private const ushort VrSS = ('S' << 8) | 'S';
        private const ushort VrST = ('S' << 8) | 'T';
        private const ushort VrTM = ('T' << 8) | 'M';
        private const ushort VrUC = ('U' << 8) | 'C';
        private const ushort VrUI = ('U' << 8) | 'I';
        private const ushort VrUL = ('U' << 8) | 'L';
        private const ushort VrUN = ('U' << 8) | 'N';
        private const ushort VrUR = ('U' << 8) | 'R';
        private const ushort VrUS = ('U' << 8) | 'S';
        private const ushort VrUT = ('U' << 8) | 'T';
        private const ushort VrZ2 = ('Z' << 8) | '2';
        private const ushort VrZ3 = ('Z' << 8) | '3';
        private const ushort VrZ5 = ('Z' << 8) | '5';

        private string trimmedValue;
        internal DicomDataSet dataSet;
        /// <summary>
        /// Public delegate field of type DelayedDataRoutine, assignable by callers.
        /// </summary>
        public DicomAttribute.DelayedDataRoutine DelayedData;


        /// <summary>
        /// Element and group halves of the tag; KeywordCode combines them as group shifted left 16
        /// bits OR element.
        /// </summary>
        internal ushort Element2;
        internal ushort group;
        internal bool IsEmptyValue;
        internal bool isInitialized;

        private bool isReadOnly;

        /// <summary>
        /// Single storage slot behind ValueBytes, sequence and pixels; setting any one of them
        /// replaces whatever the others held.
        /// </summary>
        private object valueStore;

        private ushort vrCode;

        private string bulkUri;

        private object rawValue;

        private byte[] ValueBytes
            {
            // Returns null when the slot holds a sequence or pixel source rather than a byte
            // array; the other two slot properties behave the same for their own types.
            get { return valueStore as byte[]; }
            set { valueStore = value; }
            }

        internal IEnumerable<DicomDataSet> sequence
            {
            get { return valueStore as IEnumerable<DicomDataSet>; }
            set { valueStore = value; }
            }

        internal CVRType ValueRepresentation
            {
            // A new CVRType is built from the stored ushort on each read; the setter stores only
            // its Value.
            get { return new CVRType(vrCode); }
            set { vrCode = value.Value; }
            }

        internal PixelDataSource pixels
            {
            get { return valueStore as PixelDataSource; }
            set { valueStore = value; }
            }

        public string BulkDataUri
            {
            get { return bulkUri; }
            set { bulkUri = value; }
            }

        public string Keyword
            {
            get
                {
                // An enum value with no named member prints as its number, so a successful integer
                // parse means the tag has no keyword and null is returned.
                var kc = (Enums.Keyword)(((uint)Group << 16) | Element);
                if (Int32.TryParse(kc.ToString(), out int kci)) { return null; }
                else { return kc.ToString(); }
                }
            }

        public byte[] ByteArrayData
            {
            get
                {
                // Pixel data is read through GetFrameBytes with the owning data set; every other
                // tag returns the byte slot as it is.
                if (KeywordCode == Enums.Keyword.PixelData) { return GetFrameBytes(dataSet); }
                else { return ValueBytes; }
                }
            }

        public Keyword KeywordCode
            {
            // Example: group 0x0010 and element 0x0020 give 0x00100020 cast to Keyword.
            get { return (Enums.Keyword)(((uint)Group << 16) | Element); }
            }

        public int Group
            {
            get { return group; }
            }

        public int Element
            {
            get { return Element2; }
            }

        public string VR
            {
            // The VR is resolved through ResolveVr with a null first argument and the Implicit VR
            // Little Endian transfer syntax before being turned into text.
            get { return ResolveVr(null, DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian).ToString(); }
            set
                {
                object raw = this.RawData;
                // Switching a non-SQ attribute that holds raw bytes to SQ runs
                // WriteImplicitLittleEndian on those bytes first, while the old VR is still
                // stored; the new VR is assigned only afterwards.
                if (ValueRepresentation != VrSQ && value == "SQ" && raw is byte[])
                    {
                    WriteImplicitLittleEndian(raw, dataSet);
                    }
                this.ValueRepresentation = ((CVRType)value);
                }
            }

        public virtual bool Exists
            {
            // Virtual so a derived type can report that it does not exist; here every attribute
            // does.
            get { return true; }
            }

        public bool ExistsWithValue
            {
            // True only when Exists holds and IsNull is false.
            get { return Exists && !IsNull; }
            }

        internal DicomAttribute(DicomDataSet a)
            {
            ResetTo(a);
            }

        // new bare keyword attribute with no data

        internal DicomAttribute(Keyword kw, DicomDataSet a)
            {
            SetElement(kw, a);
            }

        // new bare tag attribute with no data

        internal DicomAttribute(ushort group, ushort element, DicomDataSet a)
            {
            SetElement(group, element, a);
            }

        // pixel data attribute
        internal DicomAttribute(DicomDataSet a, PixelDataSource o)
            {
            // Always uses the PixelData keyword; the tag is not passed in.
            SetElement(Enums.Keyword.PixelData, a, o);
            }



        // new bare tag attribute with a pixel data source

        internal DicomAttribute(ushort group, ushort element, DicomDataSet a, PixelDataSource o)
            {
            SetElement(group, element, a, o);
            }

        // new string keyword attribute

        internal DicomAttribute(Keyword kw, string value, DicomDataSet a)
            {
            SetElement(kw, a);
            // The true flag is passed to SetValue here and to SetBytes for string data elsewhere,
            // while binary values pass false.
            SetValue(value, true);
            }

        // new ushort keyword attribute

        internal DicomAttribute(Keyword kw, ushort value, DicomDataSet a)
            {
            SetElement(kw, a);
            // BitConverter writes the value in the machine's byte order.
            SetBytes(BitConverter.GetBytes(value), false);
            }

        // new uint keyword attribute

        internal DicomAttribute(Keyword kw, uint value, DicomDataSet a)
            {
            SetElement(kw, a);
            SetBytes(BitConverter.GetBytes(value), false);
            }

        // new untyped data tag attribute

        internal DicomAttribute(ushort group, ushort element, byte[] value, DicomDataSet a)
            {
            SetElement(group, element, a);
            SetBytes(value, false);
            }

        // new data keyword attribute

        internal DicomAttribute(Keyword kw, byte[] value, DicomDataSet a)
            {
            SetElement(kw, a);
            SetBytes(value, false);
            }

        // new sequence keyword attribute

        internal DicomAttribute(Keyword kw, IEnumerable<DicomDataSet> sequence, DicomDataSet a)
            {
            SetElement(kw, a);
            this.sequence = sequence;
            }

        // new ushort array attribute

        internal DicomAttribute(Keyword kw, ushort[] value, DicomDataSet a)
            {
            SetElement(kw, a);
            // The array is turned into bytes by BufferAllocator.FromUInt16Array before storage.
            SetBytes(BufferAllocator.FromUInt16Array(value), false);
            }

        // new typed data keyword attribute

        internal DicomAttribute(Keyword kw, byte[] value, CVRType vr, DicomDataSet a)
            {
            SetElement(kw, a);
            // SetFromKeyword runs after SetElement so the given VR is applied to an attribute
            // already bound to its data set.
            SetFromKeyword(kw, vr);
            // Pixel data bytes become a PixelDataSource built for Implicit VR Little Endian; any
            // other keyword keeps the array in the byte slot.
            if (kw == Enums.Keyword.PixelData) { pixels = PixelDataSource.Build(value, DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian, dataSet, false); }
            else { ValueBytes = value; }
            }

        // new tag attribute with a specific VR, from a value of any type

        internal DicomAttribute(ushort group, ushort element, CVRType vr, object value, DicomDataSet a)
            {
            SetElement(group, element, a);

            int count = 0;
            // The return value of FindVM is not kept here.
            CDataDict.FindVM(this.group, this.Element2, a);

            SetTagVr(group, element, vr);

            // Copying from another attribute: if the target VR is a string VR and both data sets
            // report the same SpecificCharacterSet text, the raw encoded data is reused; otherwise
            // the decoded Value is taken and formatted by the branches below.
            if (value is DicomAttribute)
                {
                DicomAttribute source = value as DicomAttribute;
                if (ValueRepresentation.isString && dataSet.ValidationDataSet[Enums.Keyword.SpecificCharacterSet].String == source.dataSet.ValidationDataSet[Enums.Keyword.SpecificCharacterSet].String)
                    value = source.RawData;
                else
                    value = source.Value;
                }

            bool validVr = ValidateVr(ValueRepresentation, a);
            IEnumerable values = null;

            // Null or an empty string marks the attribute empty and stores nothing; no validation
            // of the value follows.
            if (value == null || (value is string && (string)value == ""))
                {
                IsEmptyValue = true;
                return;
                }

            // Strings are enumerable over chars, so they are excluded to keep them as single
            // values; byte arrays do count as lists.
            bool isList = value is IEnumerable && !(value is string);
            if (isList) values = value as IEnumerable;

            bool valueFlag;
            int multiplicity;
            TypeCode typeCode;
            // GetValueKind fills the flag, multiplicity and type code that ToBytes uses later for
            // binary VRs.
            GetValueKind(out valueFlag, out multiplicity, out typeCode);
            // Byte arrays given for a string VR are stored as already encoded text instead of
            // being formatted.
            bool isStringBytes = value is byte[] && ValueRepresentation.isString;

            // A typed array with more than one entry is refused when ValidateVr fails. PD is
            // exempt because pixel data is handed whole to PixelDataSource, and byte arrays and
            // SQ because their entries are bytes or items rather than values.
            if (isList && !(value is byte[]) && value is Array && !validVr && (value as Array).GetLongLength(0) > 1 && ValueRepresentation != VrPD && ValueRepresentation != VrSQ)
                {
                throw new DicomException((DicomErrorSource)null, 18);
                }

            // The stored VR, set by SetTagVr above, chooses how the value is encoded.
            switch ((ushort)ValueRepresentation)
                {
                case VrAE:
                case VrAS:
                case VrCS:
                case VrDS:
                case VrIS:
                case VrLO:
                case VrLT:
                case VrPN:
                case VrSH:
                case VrST:
                case VrUC:
                case VrUI:
                case VrUR:
                case VrUT:
                    // Pre-encoded bytes go through SetBytes with the string flag set, skipping
                    // formatting.
                    if (isStringBytes)
                        {
                        SetBytes(value as byte[], true);
                        return;
                        }
                    if (isList)
                        {
                        string s = "";
                        bool first = true;
                        // Each item is formatted and trimmed, then joined with backslash; a null
                        // item becomes an empty slot, so "A", null, "B" gives three values with an
                        // empty middle one.
                        foreach (object item in values)
                            {
                            string s1 = item != null ? FormatValue(item, ValueRepresentation.isText) : "";
                            if (!first) s += "\\";
                            first = false;
                            s += s1.Trim();
                            }
                        SetValue(s, true);
                        }
                    else
                        {
                        string s = FormatValue(value, ValueRepresentation.isText);
                        // A single value that formats to an empty string marks the attribute empty
                        // instead of storing it.
                        if (s.Length != 0) SetValue(s, true);
                        else IsEmptyValue = true;
                        }
                    return;

                case VrDA:
                case VrDT:
                case VrTM:
                    if (isStringBytes)
                        {
                        SetBytes(value as byte[], true);
                        return;
                        }
                    if (isList)
                        {
                        string s = "";
                        bool first = true;
                        // Items are formatted by BufferAllocator.FormatDateTime for the current VR
                        // and, unlike the string branch, are not trimmed.
                        foreach (object item in values)
                            {
                            if (!first) s += "\\";
                            first = false;
                            s += BufferAllocator.FormatDateTime(item, ValueRepresentation);
                            }
                        SetValue(s, true);
                        }
                    else
                        {
                        SetValue(BufferAllocator.FormatDateTime(value, ValueRepresentation), true);
                        }
                    return;

                case VrAT:
                case VrFD:
                case VrFL:
                case VrOB:
                case VrOD:
                case VrOF:
                case VrOL:
                case VrOW:
                case VrSL:
                case VrSS:
                case VrUL:
                case VrUN:
                case VrUS:
                case VrZ2:
                case VrZ3:
                case VrZ5:
                    // A scalar becomes one value through ToBytes; count tracks how many values
                    // were written and is what Validate checks.
                    if (!isList)
                        {
                        ValueBytes = ToBytes(value, typeCode, valueFlag);
                        count = 1;
                        }
                    else if (value is byte[])
                        {
                        // For a byte array count is its length in bytes, and the data is copied
                        // into a buffer sized by BufferAllocator.PaddedLength.
                        count = (value as byte[]).Length;
                        ValueBytes = BufferAllocator.Allocate(BufferAllocator.PaddedLength(count));
                        Array.Copy(value as byte[], ValueBytes, count);
                        }
                    else
                        {
                        using (MemoryStream ms = new MemoryStream())
                            {
                            // Other lists are encoded item by item into a memory stream, one count
                            // per item.
                            foreach (object obj in values)
                                {
                                var bytes = ToBytes(obj, typeCode, valueFlag);
                                ms.Write(bytes, 0, bytes.Length);
                                count += 1;
                                }
                            ValueBytes = ms.ToArray();
                            }
                        }
                    // DICOM value lengths must be even, so an odd buffer gains one trailing zero
                    // byte: 3 bytes become 4.
                    if ((ValueBytes.Length & 1) > 0)
                        {
                        byte[] padded = ValueBytes;
                        Array.Resize<byte>(ref padded, padded.Length + 1);
                        ValueBytes = padded;
                        }
                    Validate(count, Tags, a.ValidationTypes);
                    return;

                case VrPD:
                    // Pixel data is handed whole to PixelDataSource.Build with Implicit VR Little
                    // Endian and the flag set to true.
                    pixels = PixelDataSource.Build(value, DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian, dataSet, true);
                    return;

                case VrSQ:
                    if (value is IEnumerable<DicomDataSet>)
                        {
                        sequence = value as IEnumerable<DicomDataSet>;
                        // Enumerables that are not a DicomDataSetCollection count as one item; for
                        // query data sets more than one item raises error 600.
                        int items = 1;
                        if (value is DicomDataSetCollection) items = (value as DicomDataSetCollection).Count;
                        if (a.ValidationTypes == Enums.ValidationTypes.ForQuery && items > 1) { throw new DicomException(600); }
                        return;
                        }
                    if (value is byte[])
                        {
                        // A byte array under SQ is decoded through WriteImplicitLittleEndian with
                        // the owning data set.
                        WriteImplicitLittleEndian(value, a);
                        return;
                        }
                    // Any other value type for SQ raises error 25.
                    throw new DicomException((DicomErrorSource)null, 25);

                // A VR code outside the cases above raises error 70 with the VR text.
                default: throw new DicomException((DicomErrorSource)null, 70, ValueRepresentation.ToString());
                }
            }

        internal string String
            {
            get
                {
                // Decoding is done by GetStringValue using the owning data set.
                return GetStringValue(dataSet);
                }
            }

        internal uint ByteLength
            {
            get
                {
                // Zero whenever the slot holds no byte array, including when it holds a sequence
                // or pixel source.
                if (ValueBytes == null) return 0;
                return (uint)ValueBytes.Length;
                }
            }
        }

    }
