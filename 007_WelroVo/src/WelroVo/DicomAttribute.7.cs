/*
 * Checks an attribute's value count against the dictionary's value multiplicity, and converts
 * between the attribute's typed values and bytes or text. DescribeValueType maps the attribute's
 * VRType to a type code, a byte size per value and a word-swap flag, which are the same kinds of
 * input ToBytes takes to encode one value. FormatValue renders a value as culture-invariant text.
 * SetVR and ApplyVR set VRType, looking it up in the dictionary when asked and forcing special
 * cases for the 7FE0,0010 tag. WriteImplicitLittleEndian parses a raw byte array as implicit VR
 * little endian sequence content.
 */
namespace WelroVo
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;

    using WelroVo.Enums;

    public partial class DicomAttribute : IDisposable
    {
        /// <summary>
        /// Reports problems as warnings to the collector and never throws for a bad count. A count
        /// of zero and binary VRs are not checked.
        /// </summary>
        internal void Validate(ValidationCollector collector, int count, string name, Stack<ItemLocation> locations)
        {
            ValidationOptions options = collector.Options;
            if (count == 0)
            {
                return;
            }
            if (this.IsOtherBinaryVr(VRType))
            {
                return;
            }
            // In query mode, any other element with several values is warned with code 850, and
            // the multiplicity check is skipped.
            if ((count > 1) && (VRType != (ushort)0x5549) && options.ForQuery)
            {
                // Only UI and the frame list elements (0008,1161-1163) may hold several values in a query
                if ((Group != 8) || (Element < 0x1161) || (Element > 0x1163))
                {
                    collector.AddWarning(new DicomValidationException(850, count.ToString(), Tags, this, locations, 0));
                    return;
                }
            }

            // The multiplicity text is split on '-', e.g. "1", "1-n", "1-3" or "2-2n"; int.Parse
            // throws a FormatException if the parts before the 'n' are not numeric.
            string[] multiplicity = CDataDict.FindVM(this.Group2, this.Element2, this.DataSet).Split('-');
            int minimum = int.Parse(multiplicity[0]);
            if (multiplicity.Length == 1)
            {
                if (count == minimum)
                {
                    return;
                }
                // This exemption reads the data set's validation types, not the collector options
                // used in the query check above.
                if ((VRType == (ushort)0x5549) && this.DataSet.HasValidationType(ValidationTypes.ForQuery))
                {
                    return;
                }
                collector.AddWarning(new DicomValidationException(851, count, minimum, Tags, this, locations, 0));
                return;
            }

            // Open-ended form such as "1-n": only a lower bound applies, e.g. count 0 never
            // reaches here but "2-n" with count 1 warns 852.
            if (multiplicity[1] == "n")
            {
                if (count < minimum)
                {
                    collector.AddWarning(new DicomValidationException(852, count, minimum, Tags, this, locations, 0));
                }
                return;
            }

            int position = multiplicity[1].IndexOf("n");
            if (position == -1)
            {
                // Closed range such as "1-3": count 4 gives warning 854 with bounds 1 and 3.
                int maximum = int.Parse(multiplicity[1]);
                if ((count < minimum) || (count > maximum))
                {
                    collector.AddWarning(new DicomValidationException(854, count, minimum, maximum, Tags, this, locations, 0));
                }
                return;
            }

            // Stepped form such as "2-2n": the step is the digits before 'n', so step 2; count 4
            // passes, while count 3 fails the modulo test and gives warning 853.
            int step = int.Parse(multiplicity[1].Substring(0, position));
            if ((count < minimum) || (count % step != 0))
            {
                collector.AddWarning(new DicomValidationException(853, count, minimum, step, Tags, this, locations, 0));
            }
        }

        /// <summary>
        /// Encodes one value in the platform's byte order using the type code from
        /// DescribeValueType. Convert.ChangeType throws if the value cannot be converted or is out
        /// of range for the type. A Stream bypasses the type code and its content is returned
        /// instead.
        /// </summary>
        private byte[] ToBytes(object value, TypeCode typeCode, bool swapWords)
        {
            if (!(value is Stream))
            {
                switch (typeCode)
                {
                    case TypeCode.Byte:
                        return new byte[] { (byte)Convert.ChangeType(value, TypeCode.Byte) };

                    case TypeCode.Int16:
                        return BitConverter.GetBytes((short)Convert.ChangeType(value, TypeCode.Int16));

                    case TypeCode.UInt16:
                        return BitConverter.GetBytes((ushort)Convert.ChangeType(value, TypeCode.UInt16));

                    case TypeCode.Int32:
                        return BitConverter.GetBytes((int)Convert.ChangeType(value, TypeCode.Int32));

                    case TypeCode.UInt32:
                        // With swapWords the high 16 bits are written before the low 16 bits, e.g.
                        // 0x00100020 becomes the words 0x0010 then 0x0020, each in platform order.
                        if (swapWords)
                        {
                            uint combined = (uint)Convert.ChangeType(value, TypeCode.UInt32);
                            byte[] words = DicomUtilities.CreateByteArray(4L);
                            Array.Copy(BitConverter.GetBytes((ushort)(combined >> 16)), 0, words, 0, 2);
                            Array.Copy(BitConverter.GetBytes((ushort)(combined & 0xFFFFu)), 0, words, 2, 2);
                            return words;
                        }
                        else
                        {
                            return BitConverter.GetBytes((uint)Convert.ChangeType(value, TypeCode.UInt32));
                        }

                    case TypeCode.Int64:
                        return BitConverter.GetBytes((long)Convert.ChangeType(value, TypeCode.Int64));

                    case TypeCode.UInt64:
                        return DicomUtilities.CreateByteArray(0L);

                    case TypeCode.Single:
                        return BitConverter.GetBytes((float)Convert.ChangeType(value, TypeCode.Single));

                    case TypeCode.Double:
                        return BitConverter.GetBytes((double)Convert.ChangeType(value, TypeCode.Double));
                }
            }

            // A Stream is read into one array sized to its Length.
            if (value is Stream)
            {
                Stream stream = (Stream)value;
                byte[] data = new byte[stream.Length];
                stream.Read(data, 0, (int)stream.Length);
                return data;
            }

            // Reached for String and any type code the switch does not handle.
            return DicomUtilities.CreateByteArray(0L);
        }

        /// <summary>
        /// Uses the invariant culture so the decimal separator does not depend on the machine's
        /// locale.
        /// </summary>
        private static string FormatValue(object value, bool trimEndOnly)
        {
            if (value is double)
            {
                // Unless PreserveDoublePrecision is set, a double is narrowed to float first, so
                // its text carries float precision.
                if (!DicomGlobal.PreserveDoublePrecision)
                {
                    value = Convert.ToSingle(value);
                }
            }

            if ((value is QueryLevel) && ((QueryLevel)value == QueryLevel.IMAGE))
            {
                return "IMAGE";
            }

            if (trimEndOnly)
            {
                // Only characters in ReservedCharacters are removed, and only from the end; the
                // other path trims whitespace from both ends.
                return Convert.ToString(value, NumberFormatInfo.InvariantInfo).TrimEnd(ReservedCharacters);
            }

            return Convert.ToString(value, NumberFormatInfo.InvariantInfo).Trim();
        }

        private void SetVR(Keyword keyword, CVRType vr)
        {
            this.ApplyVR(DicomUtilities.GetTagGroup(keyword), DicomUtilities.GetTagElement(keyword), vr);
        }

        /// <summary>
        /// The 0x2020 request takes the VR from the dictionary using this attribute's Group2 and
        /// Element2, not the group and element passed in.
        /// </summary>
        private void ApplyVR(ushort group, ushort element, CVRType vr)
        {
            if (vr == (ushort)0x2020)
            {
                VRType = CDataDict.FindVR(this.Group2, this.Element2, this.DataSet);
                VRType = this.ResolveVrForElement((ushort)VRType, null);
            }
            else
            {
                VRType = vr;
            }

            // The 7FE0,0010 override runs after the lookup so it wins over the dictionary result.
            if ((group == 0x7FE0) && (element == 0x0010))
            {
                VRType = (CVRType)(ushort)0x5044;
            }

            // This runs last, so a 0x5044 VR, even one just forced above, is turned into OW when
            // the attribute's own Group is not 0x7FE0.
            if ((VRType == (ushort)0x5044) && (Group != 0x7FE0))
            {
                VRType = (CVRType)(ushort)0x4F57; // OW
            }
        }

        private void WriteImplicitLittleEndian(object value, DicomDataSet dataSet)
        {
            // value must be a byte array; otherwise the as-cast yields null and the MemoryStream
            // constructor throws.
            StreamBackedSource source = new StreamBackedSource(new MemoryStream(value as byte[]), true, Priority2.Lowest, true, null);
            source.SetTransferSyntax(DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
            bool result;
            // The whole array length is the content length; the out result is not used.
            this.ReadSequenceContents(source, Priority2.Lowest, dataSet, (uint)(value as byte[]).Length, false, out result);
        }

        /// <summary>
        /// swapWords is cleared first so only the AT case sets it, telling ToBytes to write the
        /// tag's group word before its element word.
        /// </summary>
        private void DescribeValueType(out bool swapWords, out int size, out TypeCode typeCode)
        {
            swapWords = false;
            switch ((ushort)VRType)
            {
                case 0x4154: // AT
                    typeCode = TypeCode.UInt32;
                    size = 0x4;
                    swapWords = true;
                    return;

                case 0x4644: // FD
                case 0x4F44: // OD
                    typeCode = TypeCode.Double;
                    size = 0x8;
                    return;

                case 0x464C: // FL
                case 0x4F46: // OF
                    typeCode = TypeCode.Single;
                    size = 0x4;
                    return;

                case 0x4F42: // OB
                case 0x554E: // UN
                    typeCode = TypeCode.Byte;
                    size = 0x1;
                    return;

                case 0x4F4C: // OL
                case 0x554C: // UL
                    typeCode = TypeCode.UInt32;
                    size = 0x4;
                    return;

                case 0x4F57: // OW
                case 0x5553: // US
                case 0x5A33:
                    typeCode = TypeCode.UInt16;
                    size = 0x2;
                    return;

                case 0x534C: // SL
                    typeCode = TypeCode.Int32;
                    size = 0x4;
                    return;

                case 0x5353: // SS
                case 0x5A32:
                case 0x5A35:
                    typeCode = TypeCode.Int16;
                    size = 0x2;
                    return;

                // Every VR not listed is treated as text with one byte per unit.
                default:
                    typeCode = TypeCode.String;
                    size = 0x1;
                    return;
            }
        }
    }

}
