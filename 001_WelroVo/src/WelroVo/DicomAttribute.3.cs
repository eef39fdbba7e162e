/*
 * Builds DICOM attributes either from a keyword and raw bytes or from a group/element tag and an
 * arbitrary .NET value, and checks value counts against the tag dictionary's multiplicity. The
 * value constructor settles the VR through SetTag and then branches on the VR code. Date/time and
 * text VRs become backslash-joined strings, binary VRs are packed element by element through
 * ToBytes into an even-length buffer, sequences take dataset collections or encoded bytes parsed
 * by SetEncapsulatedValue, and pixel data goes to a PixelDataSource. Validate runs separately,
 * given a count and the value text, and reports multiplicity problems to a collector instead of
 * throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

using WelroVo.Enums;

namespace WelroVo
{
    /// <summary>
    ///     Provides access to the contents of a DICOM attribute.
    ///     </summary>
    public partial class DicomAttribute : IDisposable
    {
        #region Constructors

        /// <summary>
        /// Keyword-based constructor: group and element come from the keyword, and the bytes are
        /// kept as given unless the attribute is pixel data.
        /// </summary>
        internal DicomAttribute(Keyword keyword, Byte[] data, ValueRepresentation vr, DicomDataSet dataSet)
        {
            InitializeKeyword(keyword, dataSet);
            
            SetTagFromKeyword(keyword, vr);

            // Pixel data is never stored in RawData2; a PixelDataSource reads it as Implicit VR
            // Little Endian, with false here where the PD case of the value constructor passes
            // true.
            if (keyword == Enums.Keyword.PixelData)
            {
                pixels = PixelDataSource.CreateFromSource(data, DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian, parentDataSet, false);
            }
            else
            {
                RawData2 = data;
            }
        }

        /// <summary>
        /// Value-based constructor: any VR given, Reader.IsLongLength() and the VR code together
        /// decide how the value is encoded, and validation types of the dataset can refuse multiple
        /// values or sequence items.
        /// </summary>
        internal DicomAttribute(UInt16 group, UInt16 element, ValueRepresentation vr, Object value, DicomDataSet dataSet)
        {
            Initialize(group, element, dataSet);

            TagDictionary.GetMultiplicity(Group2, Element2, dataSet);

            SetTag(group, element, vr);

            // When copying another attribute, its raw bytes are reused only if
            // Reader.IsLongLength() holds and both parent datasets name the same
            // SpecificCharacterSet string; otherwise the decoded Value is encoded again for this
            // dataset.
            if (value is DicomAttribute)
            {
                DicomAttribute source = ((DicomAttribute)value);

                if (Reader.IsLongLength() &&
                    parentDataSet.ValidationDataSet[Enums.Keyword.SpecificCharacterSet].String == source.parentDataSet.ValidationDataSet[Enums.Keyword.SpecificCharacterSet].String)
                    value = source.RawData;
                else
                    value = source.Value;
            }

            bool  required = IsValueRequired(Reader, dataSet);
            Array values   = null;

            // Null and the empty string both leave an empty attribute, and returning here skips
            // the VR switch, so no VR branch can reject an empty value.
            if (value == null || (value is String && (String) value == ""))
            {
                isEmpty = true;
                return;
            }

            bool isArray = value.GetType().IsArray;

            if (isArray)
                values = value as System.Array;

            bool            swapWords;
            int             size;
            System.TypeCode typeCode;

            // The element byte size, the .NET type code and the word-split flag all feed the
            // binary branch and ToBytes.
            ReadValueType(out swapWords, out size, out typeCode);

            // A byte array counts as already-encoded data only when Reader.IsLongLength() is true;
            // otherwise it goes through the normal per-VR handling.
            bool isRaw = value is Byte[] && Reader.IsLongLength();

            // Several values are refused when the tag does not call for them, with pixel data
            // exempt, and byte arrays and sequences, whose entries are bytes or items.
            if (isArray && !(value is Byte[]) && !required && values.GetLongLength(0) > 1L && Reader != (ushort)20548 && Reader != (ushort)21329)
                throw new DicomException((DicomCodec)null, 18);

            switch (ValueRepresentation.ToCode(Reader))
            {
                case 17473: // DA
                case 17492: // DT
                case 21581: // TM
                {
                    if (isRaw)
                    {
                        SetRawBytes(value as Byte[], true);
                        return;
                    }

                    if (!isArray)
                    {
                        SetStringValue(DicomUtilities.FormatValue(value, Reader), true);
                        return;
                    }

                    // Multiple dates or times are joined with a backslash, so two values format as
                    // "first\second" with nothing after the last one.
                    String  joined = "";
                    Boolean first  = true;

                    foreach (Object item in values)
                    {
                        if (!first)
                            joined += "\\";
                        first = false;
                        joined += DicomUtilities.FormatValue(item, Reader);
                    }

                    SetStringValue(joined, true);
                    return;
                }

                case 16709: // AE
                case 16723: // AS
                case 17235: // CS
                case 17491: // DS
                case 18771: // IS
                case 19535: // LO
                case 19540: // LT
                case 20558: // PN
                case 21320: // SH
                case 21332: // ST
                case 21833: // UI
                case 21842: // UR
                case 21844: // UT
                {
                    if (isRaw)
                    {
                        SetRawBytes(value as Byte[], true);
                        return;
                    }

                    if (!isArray)
                    {
                        String text = FormatValue(value, Reader.IsTextual());

                        // A scalar that formats to an empty string marks the attribute empty
                        // rather than storing zero-length text.
                        if (text.Length == 0)
                        {
                            isEmpty = true;
                            return;
                        }

                        SetStringValue(text, true);
                        return;
                    }

                    String  joined = "";
                    Boolean first  = true;

                    foreach (Object item in values)
                    {
                        // Each entry is formatted and trimmed, and a null entry becomes an empty
                        // slot, so {"A", null, "B"} joins to "A", empty, "B" separated by two
                        // backslashes.
                        String text = item != null ? FormatValue(item, Reader.IsTextual()) : "";

                        if (!first)
                            joined += "\\";
                        first = false;
                        joined += text.Trim();
                    }

                    SetStringValue(joined, true);
                    return;
                }

                case 16724: // AT
                case 17988: // FD
                case 17996: // FL
                case 20290: // OB
                case 20294: // OF
                case 20300: // OL
                case 20311: // OW
                case 21324: // SL
                case 21331: // SS
                case 21836: // UL
                case 21838: // UN
                case 21843: // US
                case 23090: // Z2
                case 23091: // Z3
                case 23093: // Z5
                {
                    Int32 count = isArray ? values.Length : 1;

                    // The count is checked against Tags and the dataset's validation types before
                    // any buffer is allocated.
                    ValidateAtTag(count, Tags, dataSet.ValidationTypes);

                    // The total is rounded up to an even length: size 2 with 3 values gives 6,
                    // size 1 with 3 values gives (3 + 1) & ~1 = 4, one byte of padding.
                    Int32 length = (size * count + 1) & ~1;

                    RawData2 = DicomUtilities.AllocateBytes((long)length);

                    if (!isArray)
                    {
                        RawData2 = ToBytes(value, typeCode, swapWords);
                        return;
                    }

                    // A byte array is copied as is into the padded buffer, so an odd-length array
                    // keeps the extra trailing byte.
                    if (values is Byte[])
                    {
                        Array.Copy(values, RawData2, values.Length);
                        return;
                    }

                    Int32 offset = 0;

                    // Each value is converted alone and only its first size bytes are copied at
                    // the next offset; two US values land at offsets 0 and 2.
                    foreach (Object item in values)
                    {
                        Array.Copy(ToBytes(item, typeCode, swapWords), 0, RawData2, offset, size);

                        offset += size;
                    }
                    return;
                }

                case 21329: // SQ
                {
                    if (value is IEnumerable<DicomDataSet>)
                    {
                        SequenceItems = value as IEnumerable<DicomDataSet>;

                        int itemCount;
                        if (value is DicomDataSetCollection)
                            itemCount = (value as DicomDataSetCollection).Count;
                        else
                            itemCount = 1;

                        // Query datasets refuse more than one sequence item; an enumerable that is
                        // not a DicomDataSetCollection is counted as one item.
                        if (dataSet.ValidationTypes == ValidationTypes.ForQuery && itemCount > 1)
                            throw new DicomException(600);

                        return;
                    }

                    // Any other sequence value must be an encoded byte array, which is parsed into
                    // items.
                    if (!(value is Byte[]))
                        throw new DicomException((DicomCodec)null, 25);

                    SetEncapsulatedValue(value, dataSet);
                    return;
                }

                case 20548: // PD
                    pixels = PixelDataSource.CreateFromSource(value, DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian, parentDataSet, true);
                    return;

                default:
                    // A VR code with no branch above throws, passing the VR's text.
                    throw new DicomException((DicomCodec)null, 70, Reader.ToString());
            }
        }
        #endregion

        #region Internal methods

        /// <summary>
        /// Reports multiplicity problems to the collector instead of throwing, and skips all checks
        /// when validation is off, the count is zero or the VR is binary.
        /// </summary>
        internal void Validate(ValidationCollector collector, int count, string value, Stack<ItemLocation> location)
        {
            if (collector.ValidationType == ValidationTypes.None)
                return;

            if (count == 0)
                return;

            if (IsBinaryVr(Reader))
                return;

            String detail = "Offending Attribute: [" + Group2.ToString("X4") + "," + Element2.ToString("X4") + "]. Value:  " + value;

            // In query datasets more than one value is reported, except for the UI code and group
            // 8 elements 4449 to 4451, and the multiplicity checks below are skipped once
            // reported.
            if (count > 1 && Reader != (ushort)21833 && parentDataSet.HasValidationType(ValidationTypes.ForQuery))
            {
                if (!(Group == 8 && Element >= 4449 && Element <= 4451))
                {
                    collector.Report(new DicomValidationException(469, detail, this, location, 0));
                    return;
                }
            }

            // The dictionary's multiplicity text is split on '-': "1" is an exact count, "1-n" a
            // minimum, "2-2n" a minimum with a step, and "1-3" a range.
            String[] multiplicity = TagDictionary.GetMultiplicity(Group2, Element2, parentDataSet).Split(new char[] { '-' });
            Int32    minimum      = Int32.Parse(multiplicity[0]);

            if (multiplicity.Length == 1)
            {
                // An exact count must match, though UI values in query datasets may hold any
                // number.
                if (count != minimum && !(Reader == (ushort)21833 && parentDataSet.HasValidationType(ValidationTypes.ForQuery)))
                    collector.Report(new DicomValidationException(465, count, minimum, detail, this, location, 0));

                return;
            }

            if (multiplicity[1] == "n")
            {
                if (count < minimum)
                    collector.Report(new DicomValidationException(466, count, minimum, detail, this, location, 0));

                return;
            }

            Int32 position = multiplicity[1].IndexOf("n");

            if (position != -1)
            {
                // For "2-2n" the step is the text before "n", here 2, so 4 values pass and 5 are
                // reported for not being a multiple of 2.
                Int32 step = Int32.Parse(multiplicity[1].Substring(0, position));

                if (count < minimum || count % step != 0)
                    collector.Report(new DicomValidationException(467, count, minimum, step, detail, this, location, 0));

                return;
            }

            // For "1-3", counts 1 through 3 pass and 0 or 4 are reported.
            Int32 maximum = Int32.Parse(multiplicity[1]);

            if (count < minimum || count > maximum)
                collector.Report(new DicomValidationException(468, count, minimum, maximum, detail, this, location, 0));
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Splits the keyword into its group and element and sets the tag and VR from them.
        /// </summary>
        private void SetTagFromKeyword(Keyword keyword, ValueRepresentation vr)
        {
            SetTag(DicomUtilities.GetGroup(keyword), DicomUtilities.GetElement(keyword), vr);
        }

        private void SetTag(UInt16 group, UInt16 element, ValueRepresentation vr)
        {
            // The 8224 code stands for a VR that was not given; it is looked up from the tag
            // dictionary using Group2, Element2 and parentDataSet, then passed through DeriveVr
            // with no dataset.
            if (vr == (ushort)8224)
            {
                Reader = TagDictionary.ResolveEntry(Group2, Element2, parentDataSet);
                Reader = DeriveVr(ValueRepresentation.ToCode(Reader), (DicomDataSet)null);
            }
            else
                Reader = vr;

            // This group and element always get the PD VR, whatever VR was passed.
            if (group == 32736 && element == 16)
                Reader = ValueRepresentation.Create((ushort)20548);

            if (Reader == (ushort)20311 && Group != 32736)
                Reader = ValueRepresentation.Create((ushort)20311);
        }

        /// <summary>
        /// Turns one value into bytes by its type code; streams are read whole whatever the type
        /// code.
        /// </summary>
        private byte[] ToBytes(Object value, System.TypeCode typeCode, Boolean swapWords)
        {
            if (value is Stream)
            {
                Stream stream = (Stream) value;

                // The stream is read from its current position to its end into a buffer sized by
                // the bytes that remain.
                Byte[] buffer = new Byte[stream.Length - stream.Position];

                Int32 total = 0;

                while (total < buffer.Length)
                {
                    Int32 read = stream.Read(buffer, total, buffer.Length - total);

                    // If the stream ends early the loop stops, and the rest of the new buffer
                    // stays zero.
                    if (read <= 0)
                        break;

                    total += read;
                }

                return buffer;
            }

            switch (typeCode)
            {
                case System.TypeCode.Byte:
                    return BitConverter.GetBytes((Int16) (Byte) Convert.ChangeType(value, System.TypeCode.Byte,(IFormatProvider)null));
                case System.TypeCode.Single:
                    return BitConverter.GetBytes((Single) Convert.ChangeType(value, System.TypeCode.Single,(IFormatProvider)null));
                case System.TypeCode.Double:
                    return BitConverter.GetBytes((Double) Convert.ChangeType(value, System.TypeCode.Double,(IFormatProvider)null));
                case System.TypeCode.Int16:
                    return BitConverter.GetBytes((Int16) Convert.ChangeType(value, System.TypeCode.Int16,(IFormatProvider)null));
                case System.TypeCode.Int32:
                    return BitConverter.GetBytes((Int32) Convert.ChangeType(value, System.TypeCode.Int32,(IFormatProvider)null));
                case System.TypeCode.Int64:
                    return BitConverter.GetBytes((Int64) Convert.ChangeType(value, System.TypeCode.Int64,(IFormatProvider)null));
                case System.TypeCode.UInt16:
                    return BitConverter.GetBytes((UInt16) Convert.ChangeType(value, System.TypeCode.UInt16,(IFormatProvider)null));
                case System.TypeCode.UInt64:
                    return DicomUtilities.AllocateBytes(0L);
                case System.TypeCode.UInt32:
                    // With swapWords the high 16-bit word is written first: 0x00010002 gives the
                    // bytes for 0x0001, then those for 0x0002, each in the platform's byte order.
                    if (swapWords)
                    {
                        Byte[] bytes = DicomUtilities.AllocateBytes(4L);

                        UInt32 number = (UInt32) Convert.ChangeType(value, System.TypeCode.UInt32,(IFormatProvider)null);

                        Array.Copy(BitConverter.GetBytes((UInt16) (number >> 16)), 0, bytes, 0, 2);
                        Array.Copy(BitConverter.GetBytes((UInt16) (number & 0xFFFF)), 0, bytes, 2, 2);

                        return bytes;
                    }
                    return BitConverter.GetBytes((UInt32) Convert.ChangeType(value, System.TypeCode.UInt32,(IFormatProvider)null));
                
                default:
                    return DicomUtilities.AllocateBytes(0L);
            }
        }
        
        /// <summary>
        /// Formats a single value with invariant culture so decimal points do not depend on the
        /// current culture.
        /// </summary>
        private static String FormatValue(Object value, Boolean isTextual)
        {
            // A Double is narrowed to Single first, so its text carries only single-precision
            // digits.
            if (value is Double)
                value = Convert.ToSingle(value);

            // Textual VRs lose only the trailing trimChars and keep leading spaces; other VRs are
            // trimmed of whitespace at both ends.
            if (isTextual)
                return Convert.ToString(value,(IFormatProvider)NumberFormatInfo.InvariantInfo).TrimEnd(DicomAttribute.trimChars);

            return Convert.ToString(value,(IFormatProvider)NumberFormatInfo.InvariantInfo).Trim();
        }

        /// <summary>
        /// Parses an encoded byte array as Implicit VR Little Endian and reads a sequence spanning
        /// the whole array into this attribute.
        /// </summary>
        private void SetEncapsulatedValue(Object value, DicomDataSet dataSet)
        {
            MemoryStream stream = new MemoryStream(value as byte[]);

            FileStoreStream reader = new FileStoreStream(stream, true, LogCategory.Default, true);

            reader.SetTransferSyntax(DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);

            bool ended;

            this.ReadSequence((DicomCodec)reader, LogCategory.Default, dataSet, (UInt32) ((value as byte[]).Length), false, out ended);
        }
        #endregion
    }
}
