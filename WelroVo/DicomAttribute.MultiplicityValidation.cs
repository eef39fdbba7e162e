/*
 * Checks how many values an attribute holds against the value multiplicity that CDataDict.FindVM
 * returns for its group, element and DataSet, and turns a numeric or stream value into bytes. Both
 * checks follow one path. They skip a zero count and long-length VRs, then apply the query rule
 * for multiple values. Then they read the VM string as a fixed count, an open range such as "1-n",
 * a closed range such as "1-3" or a stepped form such as "2-2n". ValidateMultiplicity records
 * failures as errors quoting the tag and value text, while ValidateValueCount records them as
 * warnings carrying Tags.
 */
namespace WelroVo
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using WelroVo.Enums;

    public partial class DicomAttribute : IDisposable
    {
        #region Methods

        internal void ValidateMultiplicity(ValidationContext context, int count, string value, Stack<ItemLocation> locations)
        {
            // A context whose Types is zero turns this check off, and a count of zero is never
            // checked.
            if (context.Types == 0 || count == 0)
            {
                return;
            }

            // Built before the long-length test so every error below can quote the group and
            // element as four-digit hex along with the value text.
            string offending = string.Concat("Offending Attribute: [", _Group.ToString("X4"), ",", _Element.ToString("X4"), "]. Value:  ", value);

            // Long-length VRs (a byte array counts each byte as a value) skip multiplicity checks.
            if (HasLongLength(VRType))
            {
                return;
            }

            // Under query validation, more than one value is rejected outright, before the
            // dictionary VM is consulted. VR 0x5549 and group 8 elements 0x1161 to 0x1163 are
            // exempt.
            if (count > 1 && VRType != 0x5549
                && (DataSet.HasValidationType(ValidationTypes.ForQuery) || DataSet.ValidationOptions.ForQuery)
                && (_Group != 8 || _Element < 0x1161 || _Element > 0x1163))
            {
                context.AddError(new DicomValidationException(469, offending, this, locations, 0));
                return;
            }

            // Splitting on '-' gives one part for a fixed VM such as "1" and two parts for any
            // range, and int.Parse throws if the first part is not a number.
            string[] limits = CDataDict.FindVM(_Group, _Element, DataSet).Split(new char[] { '-' });
            int minimum = int.Parse(limits[0]);

            if (limits.Length == 1)
            {
                if (count == minimum)
                {
                    return;
                }
                // When query validation is on, a VR 0x5549 attribute with the wrong fixed count is
                // let through, in line with the exemption above.
                if (VRType == 0x5549
                    && (DataSet.HasValidationType(ValidationTypes.ForQuery) || DataSet.ValidationOptions.ForQuery))
                {
                    return;
                }
                context.AddError(new DicomValidationException(465, count, minimum, offending, this, locations, 0));
                return;
            }

            // An open range only sets a lower bound, so with "1-n" any count of one or more
            // passes.
            if (limits[1] == "n")
            {
                if (count < minimum)
                {
                    context.AddError(new DicomValidationException(466, count, minimum, offending, this, locations, 0));
                }
                return;
            }

            // A second part that contains 'n' with a number before it is a stepped VM, and one
            // without 'n' is a plain maximum.
            int stepIndex = limits[1].IndexOf("n");
            if (stepIndex == -1)
            {
                int maximum = int.Parse(limits[1]);
                if (count < minimum || count > maximum)
                {
                    context.AddError(new DicomValidationException(468, count, minimum, maximum, offending, this, locations, 0));
                }
                return;
            }

            // For "2-2n", limits[1] is "2n", stepIndex is 1 and step is 2, so count 4 passes while
            // counts 1 and 3 fail.
            int step = int.Parse(limits[1].Substring(0, stepIndex));
            if (count < minimum || count % step != 0)
            {
                context.AddError(new DicomValidationException(467, count, minimum, step, offending, this, locations, 0));
            }
        }

        /// <summary>
        /// Same decision path as ValidateMultiplicity, but it ignores context.Types, takes the
        /// query setting for the multiple-value rule only from context.Options, and reports
        /// warnings that carry Tags instead of the value text.
        /// </summary>
        internal void ValidateValueCount(ValidationContext context, int count, string value, Stack<ItemLocation> locations)
        {
            ValidationOptions options = context.Options;

            if (count == 0 || HasLongLength(VRType))
            {
                return;
            }

            if (count > 1 && VRType != 0x5549 && options.ForQuery
                && (_Group != 8 || _Element < 0x1161 || _Element > 0x1163))
            {
                context.AddWarning(new DicomValidationException(850, count.ToString(), Tags, this, locations, 0));
                return;
            }

            string[] limits = CDataDict.FindVM(_Group, _Element, DataSet).Split(new char[] { '-' });
            int minimum = int.Parse(limits[0]);

            if (limits.Length == 1)
            {
                if (count == minimum)
                {
                    return;
                }
                // This exact-count exemption still reads the DataSet's validation settings, not
                // context.Options.
                if (VRType == 0x5549
                    && (DataSet.HasValidationType(ValidationTypes.ForQuery) || DataSet.ValidationOptions.ForQuery))
                {
                    return;
                }
                context.AddWarning(new DicomValidationException(851, count, minimum, Tags, this, locations, 0));
                return;
            }

            if (limits[1] == "n")
            {
                if (count < minimum)
                {
                    context.AddWarning(new DicomValidationException(852, count, minimum, Tags, this, locations, 0));
                }
                return;
            }

            int stepIndex = limits[1].IndexOf("n");
            if (stepIndex == -1)
            {
                int maximum = int.Parse(limits[1]);
                if (count < minimum || count > maximum)
                {
                    context.AddWarning(new DicomValidationException(854, count, minimum, maximum, Tags, this, locations, 0));
                }
                return;
            }

            int step = int.Parse(limits[1].Substring(0, stepIndex));
            if (count < minimum || count % step != 0)
            {
                context.AddWarning(new DicomValidationException(853, count, minimum, step, Tags, this, locations, 0));
            }
        }
        #endregion

        /// <summary>
        /// Streams are read from their current position to their end, in as many reads as they
        /// need.
        /// </summary>
        private byte[] ConvertToBytes(object value, TypeCode typeCode, bool swapWords)
        {
            if (value is Stream)
            {
                Stream stream = (Stream)value;
                // Length and Position need a seekable stream, and the buffer holds only the bytes
                // from the current position onward.
                byte[] buffer = new byte[stream.Length - stream.Position];
                int total = 0;
                while (total < buffer.Length)
                {
                    int read = stream.Read(buffer, total, buffer.Length - total);
                    // A read of zero ends the loop early, and any unfilled tail of the buffer
                    // stays zero and is still returned.
                    if (read <= 0)
                        break;
                    total += read;
                }
                return buffer;
            }

            switch (typeCode)
            {
                case TypeCode.Byte:
                    // Convert.ChangeType throws OverflowException for an out-of-range value, such
                    // as 300 converted to Byte.
                    return new byte[] { (byte)Convert.ChangeType(value, TypeCode.Byte) };

                case TypeCode.Int16:
                    // BitConverter writes the bytes in the machine's byte order.
                    return BitConverter.GetBytes((short)Convert.ChangeType(value, TypeCode.Int16));

                case TypeCode.UInt16:
                    return BitConverter.GetBytes((ushort)Convert.ChangeType(value, TypeCode.UInt16));

                case TypeCode.Int32:
                    return BitConverter.GetBytes((int)Convert.ChangeType(value, TypeCode.Int32));

                case TypeCode.UInt32:
                    // With swapWords, the high 16-bit word goes first and the low word second,
                    // each in machine byte order, so on a little-endian machine 0x00010002 becomes
                    // 01 00 02 00.
                    if (!swapWords)
                    {
                        return BitConverter.GetBytes((uint)Convert.ChangeType(value, TypeCode.UInt32));
                    }
                    byte[] words = DicomHelpers.CreateByteArray(4L);
                    uint number = (uint)Convert.ChangeType(value, TypeCode.UInt32);
                    Array.Copy(BitConverter.GetBytes((ushort)(number >> 16)), 0, words, 0, 2);
                    Array.Copy(BitConverter.GetBytes((ushort)(number & 0xffff)), 0, words, 2, 2);
                    return words;

                case TypeCode.Int64:
                    return BitConverter.GetBytes((long)Convert.ChangeType(value, TypeCode.Int64));

                case TypeCode.Single:
                    return BitConverter.GetBytes((float)Convert.ChangeType(value, TypeCode.Single));

                case TypeCode.Double:
                    return BitConverter.GetBytes((double)Convert.ChangeType(value, TypeCode.Double));

                // Any other type code, such as String, yields an empty array.
                default:
                    return DicomHelpers.CreateByteArray(0L);
            }
        }
    }
}
