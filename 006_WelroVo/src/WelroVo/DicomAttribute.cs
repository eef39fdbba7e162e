/*
 * Holds one DICOM data element: its group and element numbers, a packed two-letter VR code, and
 * one value slot. The slot holds a byte array, a sequence of data sets, or a pixel data decoder,
 * whichever typed property last wrote it. The static constructor builds the regex patterns,
 * default encoding and date/time format lists used to check and parse values. Each constructor
 * first binds the tag and parent data set through SetElement, then stores a value. The general
 * constructor sets the VR before converting, because the VR decides whether an object becomes
 * text, bytes, a pixel decoder or a sequence.
 */
using System;
using System.IO;
using System.Text;
using WelroVo.Enums;
using WelroVo.DicomUIDs;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace WelroVo
{
    public partial class DicomAttribute : IDisposable
    {
        /// <summary>
        /// Typed views over valueStore: each read uses `as`, so it returns null when the slot holds
        /// another kind, and each write replaces whatever kind was there.
        /// </summary>
        private byte[] RawBytes
        {
            get { return valueStore as byte[]; }
            set { valueStore = value; }
        }

        /// <summary>
        /// Sequence items for an element; shares valueStore with RawBytes and pixels, so setting it
        /// drops any stored bytes or decoder.
        /// </summary>
        internal IEnumerable<DicomDataSet> sequence
        {
            get { return valueStore as IEnumerable<DicomDataSet>; }
            set { valueStore = value; }
        }

        internal PixelDataDecoder pixels
        {
            get { return valueStore as PixelDataDecoder; }
            set { valueStore = value; }
        }

        public string BulkDataUri
        {
            get { return bulkDataUri; }
            set { bulkDataUri = value; }
        }

        /// <summary>
        /// Dot-separated decimal components with no leading zeros except a lone 0: "1.2.840"
        /// matches, "1.02" and "1." do not.
        /// </summary>
        internal static Regex OidPattern;

        internal static Regex LooseOidPattern;

        /// <summary>
        /// Uppercase letters, digits, space and underscore only, so any lowercase letter fails.
        /// </summary>
        internal static Regex CodeStringPattern;

        /// <summary>
        /// Same character set as CodeStringPattern plus * and ? for wildcard matching.
        /// </summary>
        internal static Regex WildcardCodePattern;

        /// <summary>
        /// Rejects any carriage return, line feed, escape or form feed character.
        /// </summary>
        internal static Regex ShortTextPattern;

        /// <summary>
        /// Exactly three digits and one unit letter, e.g. "045Y" or "012W".
        /// </summary>
        internal static Regex AgeStringPattern;

        /// <summary>
        /// Optional surrounding spaces, sign, digits, fraction and an exponent of one to three
        /// digits, e.g. " -1.5E+02 ".
        /// </summary>
        internal static Regex DecimalStringPattern;

        /// <summary>
        /// Needs at least one digit, so " + " fails while " -12 " passes.
        /// </summary>
        internal static Regex IntegerStringPattern;

        /// <summary>
        /// Exactly eight digits with no separators.
        /// </summary>
        internal static Regex DatePattern;

        /// <summary>
        /// Two, four or six digits, the six-digit form optionally followed by a dot and fraction
        /// digits, e.g. "12", "1230" or "123045.5".
        /// </summary>
        internal static Regex PartialDatePattern;

        /// <summary>
        /// Four digits, then up to five more digit pairs, a fraction only after all five pairs, and
        /// an optional sign with a four-digit offset, e.g. fourteen digits followed by ".5+0100".
        /// </summary>
        internal static Regex DateTimePattern;

        /// <summary>
        /// Matches a line feed at the start or one not preceded by a carriage return; CRLF pairs do
        /// not match.
        /// </summary>
        internal static Regex BareLineFeedPattern;

        /// <summary>
        /// Rejects control characters 0x00–0x1A and 0x1C–0x1F, but leaves 0x1B (ESC) allowed.
        /// </summary>
        internal static Regex NoControlCharsPattern;

        /// <summary>
        /// Finds any character at or above 0x80, that is, anything outside 7-bit ASCII.
        /// </summary>
        internal static Regex CharacterPattern;

        private static readonly char[] SpaceTrimChars = new char[1] { ' ' };

        /// <summary>
        /// Space and NUL, the two padding characters stripped from value ends.
        /// </summary>
        internal static char[] PaddingTrimChars = new char[2] { ' ', '\0' };

        private static Encoding DefaultEncoding;

        internal static DicomAttribute EmptyAttribute;

        /// <summary>
        /// Date-time formats that all begin with yyyy, from year only down to seconds with one to
        /// six fraction digits and z, zz or zzz offsets.
        /// </summary>
        private static readonly string[] DateFormats;

        /// <summary>
        /// The same year-month-day order written with no separator, or with hyphens, dots or
        /// slashes.
        /// </summary>
        private static readonly string[] DateFormats2;

        /// <summary>
        /// Time-of-day formats: HHmmss with one to six fraction digits and z/zz/zzz offsets, plus
        /// colon- and dot-separated forms.
        /// </summary>
        private static readonly string[] DateTimeFormats;

        private static readonly DicomDataSet BasicValidationDataSet;

        private string cachedText;

        internal DicomDataSet ParentDataSet;

        public DelayedDataRoutine DelayedData;

        internal ushort ElementNumber;

        internal ushort GroupNumber;

        /// <summary>
        /// Set by the general constructor when the value is null, "" or formats to empty text; the
        /// VR set before that check stays in place.
        /// </summary>
        internal bool HasNoValue;

        internal bool IsEmpty;

        private bool isDeferredPixel;

        /// <summary>
        /// The one value slot read and written through RawBytes, sequence and pixels.
        /// </summary>
        private object valueStore;

        /// <summary>
        /// Two ASCII VR letters packed high byte first, so "SQ" is 0x53 &lt;&lt; 8 | 0x51 = 0x5351.
        /// </summary>
        private ushort vrCode;

        private string bulkDataUri;

        private object cachedValue;

        public string Keyword
        {
            get
            {
                // The tag is packed with the group in the high 16 bits, so group 0x0028 and
                // element 0x0010 give 0x00280010. Enum ToString gives a name for defined members
                // and digits otherwise, so text that parses as an integer means no named keyword
                // and null is returned.
                string text = ((Keyword)(uint)((Group << 16) + Element)).ToString();
                if (int.TryParse(text, out var _))
                {
                    return null;
                }

                return text;
            }
        }

        public byte[] ByteArrayData
        {
            get
            {
                // For the pixel data tag the bytes come from BuildPixelBytes with the parent data
                // set; every other tag returns the stored array, or null when the slot holds a
                // sequence or decoder.
                if (KeywordCode != Enums.Keyword.PixelData)
                {
                    return RawBytes;
                }

                return BuildPixelBytes(ParentDataSet);
            }
        }

        public Keyword KeywordCode => (Keyword)(uint)((Group << 16) + Element);

        public int Group => GroupNumber;

        public int Element => ElementNumber;

        internal CVRType ValueRepresentation
        {
            get
            {
                return new CVRType(vrCode);
            }
            set
            {
                vrCode = value.Value;
            }
        }

        public string VR
        {
            get
            {
                // Resolves with no data set and implicit VR little endian as the transfer syntax
                // context.
                return ResolveVr((DicomDataSet)null, TransferSyntaxes.ImplicitVRLittleEndian).ToString();
            }
            set
            {
                object raw = RawData;
                // When the VR changes to SQ from another VR while raw bytes are held,
                // SetValueFromBytes gets those bytes and the parent data set before the VR code is
                // overwritten.
                if (ValueRepresentation != (ushort)('S' << 8 | 'Q') && value == "SQ" && raw is byte[])
                {
                    SetValueFromBytes(raw, ParentDataSet);
                }

                ValueRepresentation = (CVRType)value;
            }
        }

        /// <summary>
        /// Always true here; being virtual, a subclass can report absence, which makes
        /// ExistsWithValue false whatever IsNull says.
        /// </summary>
        public virtual bool Exists => true;

        public bool ExistsWithValue
        {
            get
            {
                if (Exists)
                {
                    return !IsNull;
                }

                return false;
            }
        }

        internal string String => GetTrimmedString(ParentDataSet);

        internal uint ByteLength
        {
            get
            {
                // Zero whenever the slot holds no byte array, including when it holds a sequence
                // or a pixel decoder.
                if (RawBytes == null)
                {
                    return 0u;
                }

                return (uint)RawBytes.Length;
            }
        }

        /// <summary>
        /// Static field initializers such as PaddingTrimChars run before this body; within it
        /// EmptyAttribute is built only after the patterns and DefaultEncoding are assigned, and
        /// BasicValidationDataSet is created last.
        /// </summary>
        static DicomAttribute()
        {
            OidPattern = new Regex("^(0\\.|[1-9][0-9]*\\.)+(0|[1-9][0-9]*)$");
            LooseOidPattern = new Regex("^([0-9]*.)+([0-9]*)$");
            CodeStringPattern = new Regex("^[0-9A-Z _]*$");
            WildcardCodePattern = new Regex("^[0-9A-Z _\\*\\?]*$");
            ShortTextPattern = new Regex("^[^\\r\\n\\e\\f]*$");
            AgeStringPattern = new Regex("^[0-9]{3}[DWMY]$");
            DecimalStringPattern = new Regex("^ *[\\+-]?[0-9]*(\\.[0-9]*)?([Ee][\\+-]?[0-9]{1,3})? *$");
            IntegerStringPattern = new Regex("^ *[\\+-]?[0-9]+ *$");
            DatePattern = new Regex("^[0-9]{8}$");
            PartialDatePattern = new Regex("^[0-9]{2}([0-9]{2}([0-9]{2}(\\.[0-9]*)?)?)?$");
            DateTimePattern = new Regex("^[0-9]{4}([0-9]{2}([0-9]{2}([0-9]{2}([0-9]{2}([0-9]{2}(\\.[0-9]*)?)?)?)?)?)?([\\+-][0-9]{4})?$");
            BareLineFeedPattern = new Regex("(^\\n)|([^\\r]\\n)");
            NoControlCharsPattern = new Regex("^[^\\x00-\\x1A\\x1C-\\x1F]*$");
            CharacterPattern = new Regex("[\\x80-\\uFFFF]");
            DefaultEncoding = ImageUtilities.GetDefaultEncoding();
            EmptyAttribute = CreateLookup();
            DateFormats2 = new string[4] { "yyyyMMdd", "yyyy-MM-dd", "yyyy.MM.dd", "yyyy/MM/dd" };
            DateTimeFormats = new string[]
            {
            "HHmmss", "HHmm", "HH", "HHmmss.f", "HHmmss.ff", "HHmmss.fff", "HHmmss.ffff", "HHmmss.fffff", "HHmmss.ffffff", "HHmmssz",
            "HHmmss.fz", "HHmmss.ffz", "HHmmss.fffz", "HHmmss.ffffz", "HHmmss.fffffz", "HHmmss.ffffffz", "HHmmsszz", "HHmmss.fzz", "HHmmss.ffzz", "HHmmss.fffzz",
            "HHmmss.ffffzz", "HHmmss.fffffzz", "HHmmss.ffffffzz", "HHmmsszzz", "HHmmss.fzzz", "HHmmss.ffzzz", "HHmmss.fffzzz", "HHmmss.ffffzzz", "HHmmss.fffffzzz", "HHmmss.ffffffzzz",
            "HH:mm:ss", "HH:mm:ssz", "HH:mm:ss.f", "HH:mm:ss.ff", "HH:mm:ss.fff", "HH:mm:ss.ffff", "HH:mm:ss.fffff", "HH:mm:ss.ffffff", "HH.mm.ss", "HH.mm.ssz",
            "HH.mm.ss.f", "HH.mm.ss.ff", "HH.mm.ss.fff", "HH.mm.ss.ffff", "HH.mm.ss.fffff"
            };
            DateFormats = new string[]
            {
            "yyyyMMddHHmmss", "yyyyMMddHHmm", "yyyyMMddHH", "yyyyMMdd", "yyyyMM", "yyyy", "yyyyMMddHHmmss.f", "yyyyMMddHHmmss.ff", "yyyyMMddHHmmss.fff", "yyyyMMddHHmmss.ffff",
            "yyyyMMddHHmmss.fffff", "yyyyMMddHHmmss.ffffff", "yyyyMMddHHmmssz", "yyyyMMddHHmmss.fz", "yyyyMMddHHmmss.ffz", "yyyyMMddHHmmss.fffz", "yyyyMMddHHmmss.ffffz", "yyyyMMddHHmmss.fffffz", "yyyyMMddHHmmss.ffffffz", "yyyyMMddHHmmsszz",
            "yyyyMMddHHmmss.fzz", "yyyyMMddHHmmss.ffzz", "yyyyMMddHHmmss.fffzz", "yyyyMMddHHmmss.ffffzz", "yyyyMMddHHmmss.fffffzz", "yyyyMMddHHmmss.ffffffzz", "yyyyMMddHHmmsszzz", "yyyyMMddHHmmss.fzzz", "yyyyMMddHHmmss.ffzzz", "yyyyMMddHHmmss.fffzzz",
            "yyyyMMddHHmmss.ffffzzz", "yyyyMMddHHmmss.fffffzzz", "yyyyMMddHHmmss.ffffffzzz"
            };
            BasicValidationDataSet = new DicomDataSet(ValidationTypes.Basic);
        }

        internal DicomAttribute(DicomDataSet ddo)
        {
            Reset(ddo);
        }

        internal DicomAttribute(Keyword keyword, DicomDataSet ddo)
        {
            SetElement(keyword, ddo);
        }

        internal DicomAttribute(ushort group, ushort element, DicomDataSet ddo)
        {
            SetElement(group, element, ddo);
        }

        internal DicomAttribute(DicomDataSet ddo, PixelDataDecoder decoder)
        {
            SetElement(Enums.Keyword.PixelData, ddo, decoder);
        }

        internal DicomAttribute(ushort group, ushort element, DicomDataSet ddo, PixelDataDecoder decoder)
        {
            SetElement(group, element, ddo, decoder);
        }

        /// <summary>
        /// The tag is bound first so that SetValue works against this element and data set.
        /// </summary>
        internal DicomAttribute(Keyword keyword, string value, DicomDataSet ddo)
        {
            SetElement(keyword, ddo);
            SetValue(value, true);
        }

        /// <summary>
        /// BitConverter emits the value in the platform's byte order: two bytes for a ushort and
        /// four for a uint in the next constructor.
        /// </summary>
        internal DicomAttribute(Keyword keyword, ushort value, DicomDataSet ddo)
        {
            SetElement(keyword, ddo);
            SetBytes(BitConverter.GetBytes(value), false);
        }

        internal DicomAttribute(Keyword keyword, uint value, DicomDataSet ddo)
        {
            SetElement(keyword, ddo);
            SetBytes(BitConverter.GetBytes(value), false);
        }

        internal DicomAttribute(ushort group, ushort element, byte[] value, DicomDataSet ddo)
        {
            SetElement(group, element, ddo);
            SetBytes(value, false);
        }

        internal DicomAttribute(Keyword keyword, byte[] value, DicomDataSet ddo)
        {
            SetElement(keyword, ddo);
            SetBytes(value, false);
        }

        /// <summary>
        /// Items are stored as given, without the item-count check that the general constructor
        /// applies to ForQuery data sets.
        /// </summary>
        internal DicomAttribute(Keyword keyword, IEnumerable<DicomDataSet> items, DicomDataSet ddo)
        {
            SetElement(keyword, ddo);
            sequence = items;
        }

        internal DicomAttribute(Keyword keyword, ushort[] values, DicomDataSet ddo)
        {
            SetElement(keyword, ddo);
            SetBytes(ImageUtilities.UShortsToBytesCopy(values), false);
        }

        /// <summary>
        /// The VR is applied before the value. Pixel data becomes a decoder under implicit VR
        /// little endian; any other keyword keeps the caller's array itself, without copying.
        /// </summary>
        internal DicomAttribute(Keyword keyword, byte[] value, CVRType vr, DicomDataSet ddo)
        {
            SetElement(keyword, ddo);
            SetVrForKeyword(keyword, vr);
            if (keyword == Enums.Keyword.PixelData)
            {
                pixels = PixelDataDecoder.Create(value, TransferSyntaxes.ImplicitVRLittleEndian, ParentDataSet, false);
                return;
            }

            RawBytes = value;
        }

        /// <summary>
        /// Converts an arbitrary object: binds the tag, sets the VR, then dispatches on the packed
        /// VR code to a text, date/time, binary, pixel or sequence path. An unlisted VR code throws
        /// error 70 with the VR name.
        /// </summary>
        internal DicomAttribute(ushort group, ushort element, CVRType vr, object value, DicomDataSet ddo)
        {
            SetElement(group, element, ddo);
            bool detailFlag = false;
            int count = 0;
            CDataDict.FindVM(GroupNumber, ElementNumber, ddo);
            SetVrForTag(group, element, vr);

            if (value is DicomAttribute)
            {
                DicomAttribute source = value as DicomAttribute;
                // When copying from another attribute, a string VR keeps the source's raw bytes if
                // both parents' validation data sets give the same SpecificCharacterSet text,
                // since the bytes need no re-encoding; otherwise the decoded Value is taken.
                if (ValueRepresentation.isString && ParentDataSet.ValidationDataSet[Enums.Keyword.SpecificCharacterSet].String == source.ParentDataSet.ValidationDataSet[Enums.Keyword.SpecificCharacterSet].String)
                {
                    value = source.RawData;
                }
                else
                {
                    value = source.Value;
                }
            }

            bool skipped = ShouldSkipVr(ValueRepresentation, ddo);
            IEnumerable items = null;
            // Null or an empty string marks the element as having no value and skips all
            // conversion.
            if (value == null || (value is string && (string)value == ""))
            {
                HasNoValue = true;
                return;
            }

            // Any IEnumerable except string counts as multiple, so a byte[] takes the multiple
            // path too.
            bool isMultiple = value is IEnumerable && !(value is string);
            if (isMultiple)
            {
                items = value as IEnumerable;
            }

            int valueSize;
            TypeCode typeCode;
            GetVrDetails(out detailFlag, out valueSize, out typeCode);
            // Bytes given for a string VR are stored as already encoded text rather than
            // formatted.
            bool isTextBytes = value is byte[] && ValueRepresentation.isString;

            // Binary VRs store a multi-element array as several values, so this check runs before
            // the switch. It rejects arrays longer than one unless the value is a byte array, the
            // VR is skipped for this data set, or the VR is PD or SQ.
            if (isMultiple && !(value is byte[]) && value is Array && !skipped
                && (value as Array).GetLongLength(0) > 1L
                && ValueRepresentation != (ushort)('P' << 8 | 'D')
                && ValueRepresentation != (ushort)('S' << 8 | 'Q'))
            {
                // For example, ushort[] {1, 2} with VR US in a data set that is not skipped throws
                // error 18, while a one-element array or a 4-byte byte[] passes.
                throw new DicomException((ErrorContext)null, 18);
            }

            switch ((ushort)ValueRepresentation)
            {
                case 'A' << 8 | 'E':
                case 'A' << 8 | 'S':
                case 'C' << 8 | 'S':
                case 'D' << 8 | 'S':
                case 'I' << 8 | 'S':
                case 'L' << 8 | 'O':
                case 'L' << 8 | 'T':
                case 'P' << 8 | 'N':
                case 'S' << 8 | 'H':
                case 'S' << 8 | 'T':
                case 'U' << 8 | 'C':
                case 'U' << 8 | 'I':
                case 'U' << 8 | 'R':
                case 'U' << 8 | 'T':
                    {
                        if (isTextBytes)
                        {
                            SetBytes(value as byte[], true);
                            return;
                        }

                        if (isMultiple)
                        {
                            // Each item is formatted, trimmed and joined with a backslash, with
                            // null giving an empty slot: {"A ", null, "B"} becomes A\\B.
                            string joined = "";
                            bool first = true;
                            foreach (object item in items)
                            {
                                string itemText = item == null ? "" : FormatValue(item, ValueRepresentation.isText);
                                if (!first)
                                {
                                    joined += "\\";
                                }

                                first = false;
                                joined += itemText.Trim();
                            }

                            SetValue(joined, true);
                            return;
                        }

                        string text = FormatValue(value, ValueRepresentation.isText);
                        // A single value that formats to empty text is treated the same as null.
                        if (text.Length != 0)
                        {
                            SetValue(text, true);
                            return;
                        }

                        HasNoValue = true;
                        return;
                    }

                case 'D' << 8 | 'A':
                case 'D' << 8 | 'T':
                case 'T' << 8 | 'M':
                    {
                        if (isTextBytes)
                        {
                            SetBytes(value as byte[], true);
                            return;
                        }

                        if (isMultiple)
                        {
                            // Date and time items go through ImageUtilities.FormatValue with the
                            // VR and are not trimmed before the backslash join.
                            bool first = true;
                            string joined = "";
                            foreach (object item in items)
                            {
                                if (!first)
                                {
                                    joined += "\\";
                                }

                                first = false;
                                joined += ImageUtilities.FormatValue(item, ValueRepresentation);
                            }

                            SetValue(joined, true);
                            return;
                        }

                        SetValue(ImageUtilities.FormatValue(value, ValueRepresentation), true);
                        return;
                    }

                case 'A' << 8 | 'T':
                case 'F' << 8 | 'D':
                case 'F' << 8 | 'L':
                case 'O' << 8 | 'B':
                case 'O' << 8 | 'D':
                case 'O' << 8 | 'F':
                case 'O' << 8 | 'L':
                case 'O' << 8 | 'W':
                case 'S' << 8 | 'L':
                case 'S' << 8 | 'S':
                case 'U' << 8 | 'L':
                case 'U' << 8 | 'N':
                case 'U' << 8 | 'S':
                case 'Z' << 8 | '2':
                case 'Z' << 8 | '3':
                case 'Z' << 8 | '5':
                    {
                        if (isMultiple)
                        {
                            // A byte array is copied into a buffer from NewByteArray sized by
                            // AllocationSize, and count is its byte length; other lists are
                            // converted item by item, and count is the item count.
                            if (value is byte[])
                            {
                                count = (value as byte[]).Length;
                                RawBytes = ImageUtilities.NewByteArray((long)ImageUtilities.AllocationSize(count));
                                Array.Copy(value as byte[], RawBytes, count);
                            }
                            else
                            {
                                count = 0;
                                MemoryStream stream = new MemoryStream();
                                foreach (object item in items)
                                {
                                    byte[] bytes = ConvertToBytes(item, typeCode, detailFlag);
                                    stream.Write(bytes, 0, bytes.Length);
                                    count++;
                                }

                                RawBytes = stream.ToArray();
                            }
                        }
                        else
                        {
                            RawBytes = ConvertToBytes(value, typeCode, detailFlag);
                            count = 1;
                        }

                        // An odd length gets one trailing zero byte from Array.Resize, so 3 bytes
                        // become 4 and the stored length stays even.
                        if ((RawBytes.Length & 1) > 0)
                        {
                            byte[] padded = RawBytes;
                            Array.Resize(ref padded, padded.Length + 1);
                            RawBytes = padded;
                        }

                        // Validate receives the value count: bytes for byte[] input, items for
                        // other lists, and 1 for a single value.
                        Validate(count, Tags, ddo.ValidationTypes);
                        return;
                    }

                case 'P' << 8 | 'D':
                    // Passes true as the last argument, unlike the pixel data constructor above,
                    // which passes false.
                    pixels = PixelDataDecoder.Create(value, TransferSyntaxes.ImplicitVRLittleEndian, ParentDataSet, true);
                    return;

                case 'S' << 8 | 'Q':
                    {
                        if (value is IEnumerable<DicomDataSet>)
                        {
                            sequence = value as IEnumerable<DicomDataSet>;
                            // Only a DicomDataSetCollection reports its real Count; any other
                            // enumerable counts as one item, so a ForQuery data set rejects only
                            // collections of two or more.
                            int itemCount = value is DicomDataSetCollection ? (value as DicomDataSetCollection).Count : 1;
                            if (ddo.ValidationTypes == ValidationTypes.ForQuery && itemCount > 1)
                            {
                                throw new DicomException(600);
                            }

                            return;
                        }

                        // Bytes for an SQ element are handed to SetValueFromBytes with this data
                        // set.
                        if (value is byte[])
                        {
                            SetValueFromBytes(value, ddo);
                            return;
                        }

                        // Any other object type given for SQ throws error 25.
                        throw new DicomException((ErrorContext)null, 25);
                    }

                default:
                    throw new DicomException((ErrorContext)null, 70, ValueRepresentation.ToString());
            }
        }
    }
}
