/*
 * Checks an attribute's value against the value multiplicity from the data dictionary, and holds
 * helpers that turn values into bytes or invariant strings, pick the value representation for a
 * tag, and read a sequence from raw bytes. ValidateValue counts values by splitting string
 * representations on backslashes, or for binary ones by dividing RawBytes by the element size from
 * GetVrDetails, then hands the count to ValidateValueMultiplicity. That method parses the
 * dictionary's multiplicity text and reports each mismatch to the collector instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using WelroVo.Enums;

namespace WelroVo
{
	public partial class DicomAttribute
	{
		internal void ValidateValue(ValidationErrorCollector collector, string value, Stack<ItemLocation> locations)
		{
			string[] values = null;
			// A ValidationKind of zero turns validation off, so nothing is checked or reported.
			if (collector.ValidationKind == 0)
			{
				return;
			}
			if (value == null)
			{
				return;
			}
			// Text representations are checked as one whole value with index 0, and their
			// multiplicity is never checked.
			if (this.ValueRepresentation.isText)
			{
				this.ValidateValue(collector, value, locations, 0);
				return;
			}
			if (this.ValueRepresentation.isString)
			{
				// Each backslash-separated component is checked with a 1-based index; "A\B\C"
				// gives three components indexed 1 to 3, and "" gives one empty component.
				values = value.Split(new char[] { '\\' });
				this.ValidateValueMultiplicity(collector, (int)values.Length, value, locations);
				for (int j = 0; j < (int)values.Length; j++)
				{
					string item = values[j];
					this.ValidateValue(collector, item, locations, j + 1);
				}
				return;
			}
			if (this.RawBytes == null || this.RawBytes.Length == 0)
			{
				return;
			}
			bool isTag = false;
			int size = 0;
			TypeCode typeCode;
			this.GetVrDetails(out isTag, out size, out typeCode);
			// Integer division drops a trailing partial element; 12 bytes with a size of 4 count
			// as 3 values, and size is never zero because every branch of GetVrDetails sets at
			// least 1.
			int count = this.RawBytes.Length / size;
			this.ValidateValueMultiplicity(collector, count, value, locations);
		}

		internal void Validate(int count, string value, ValidationTypes validationType)
		{
			// Uses a new collector and an empty location stack, so any report carries no item
			// path.
			ValidationErrorCollector collector = new ValidationErrorCollector(true, validationType);
			this.ValidateValueMultiplicity(collector, count, value, new Stack<ItemLocation>());
		}

		internal void ValidateValueMultiplicity(ValidationErrorCollector collector, int count, string value, Stack<ItemLocation> locations)
		{
			string[] range = null;
			int minimum = 0;
			int maximum = 0;
			if (collector.ValidationKind == 0)
			{
				return;
			}
			// A count of zero is never reported here, whatever the dictionary's minimum is.
			if (count == 0)
			{
				return;
			}
			if (this.IsTextVr(this.ValueRepresentation))
			{
				return;
			}
			// For query data sets more than one value is reported unless the attribute has the
			// representation compared here, or is in group 8 with an element from 4449 to 4451.
			if (count > 1 && this.ValueRepresentation != (ushort)21833 && this.ParentDataSet.HasValidationType(ValidationTypes.ForQuery))
			{
				if (this.Group != 8 || this.Element < 4449 || this.Element > 4451)
				{
					collector.Report(new DicomValidationException(469, string.Concat(new string[] { "Offending Attribute: [", this.GroupNumber.ToString("X4"), ",", this.ElementNumber.ToString("X4"), "]. Value:  ", value }), this, locations, 0));
					return;
				}
			}
			// The dictionary text is "min", "min-n", "min-max" or "min-kn"; splitting on '-' gives
			// one or two parts.
			range = CDataDict.FindVM(this.GroupNumber, this.ElementNumber, this.ParentDataSet).Split(new char[] { '-' });
			minimum = int.Parse(range[0]);
			if (range.Length == 1)
			{
				if (count == minimum)
				{
					return;
				}
				// For query data sets, this representation is allowed a count other than the fixed
				// multiplicity.
				if (this.ValueRepresentation == (ushort)21833 && this.ParentDataSet.HasValidationType(ValidationTypes.ForQuery))
				{
					return;
				}
				collector.Report(new DicomValidationException(465, count, minimum, string.Concat(new string[] { "Offending Attribute: [", this.GroupNumber.ToString("X4"), ",", this.ElementNumber.ToString("X4"), "]. Value:  ", value }), this, locations, 0));
				return;
			}
			if (range[1] == "n")
			{
				if (count < minimum)
				{
					collector.Report(new DicomValidationException(466, count, minimum, string.Concat(new string[] { "Offending Attribute: [", this.GroupNumber.ToString("X4"), ",", this.ElementNumber.ToString("X4"), "]. Value:  ", value }), this, locations, 0));
				}
				return;
			}
			int index = range[1].IndexOf("n");
			if (index == -1)
			{
				maximum = int.Parse(range[1]);
				if (count < minimum || count > maximum)
				{
					collector.Report(new DicomValidationException(468, count, minimum, maximum, string.Concat(new string[] { "Offending Attribute: [", this.GroupNumber.ToString("X4"), ",", this.ElementNumber.ToString("X4"), "]. Value:  ", value }), this, locations, 0));
				}
				return;
			}
			// For "2-2n", the text before "n" is "2", so the factor is 2: a count of 4 passes, 3
			// is reported as not a multiple, and 0 never gets here.
			int factor = int.Parse(range[1].Substring(0, index));
			if (count < minimum || count % factor != 0)
			{
				collector.Report(new DicomValidationException(467, count, minimum, factor, string.Concat(new string[] { "Offending Attribute: [", this.GroupNumber.ToString("X4"), ",", this.ElementNumber.ToString("X4"), "]. Value:  ", value }), this, locations, 0));
			}
		}

		private byte[] ConvertToBytes(object value, TypeCode typeCode, bool splitWords)
		{
			// A stream is copied as raw bytes and typeCode is ignored for it.
			if (value is Stream)
			{
				Stream stream = (Stream)value;
				// This reads from the stream's current position to its end, repeating reads until
				// the buffer, sized from the bytes that remain, is filled or the stream ends.
				byte[] buffer = new byte[stream.Length - stream.Position];
				int offset = 0;
				int read;
				while (offset < buffer.Length && (read = stream.Read(buffer, offset, buffer.Length - offset)) > 0)
				{
					offset += read;
				}
				return buffer;
			}
			switch (typeCode)
			{
				case TypeCode.Byte:
				{
					// Convert.ChangeType throws when the value cannot be converted or does not fit
					// the target type.
					return new byte[] { (byte)Convert.ChangeType(value, TypeCode.Byte, null) };
				}

				case TypeCode.Int16:
				{
					return BitConverter.GetBytes((short)Convert.ChangeType(value, TypeCode.Int16, null));
				}

				case TypeCode.UInt16:
				{
					return BitConverter.GetBytes((ushort)Convert.ChangeType(value, TypeCode.UInt16, null));
				}

				case TypeCode.Int32:
				{
					return BitConverter.GetBytes((int)Convert.ChangeType(value, TypeCode.Int32, null));
				}

				case TypeCode.UInt32:
				{
					// BitConverter writes in the machine's byte order, so results depend on the
					// platform's endianness.
					if (!splitWords)
					{
						return BitConverter.GetBytes((uint)Convert.ChangeType(value, TypeCode.UInt32, null));
					}
					byte[] result = ImageUtilities.NewByteArray(4);
					uint number = (uint)Convert.ChangeType(value, TypeCode.UInt32, null);
					// Splitting puts the high 16-bit word first; on a little-endian machine
					// 0x00100020 becomes bytes 10 00 20 00 rather than 20 00 10 00.
					byte[] high = BitConverter.GetBytes((ushort)(number >> 16));
					byte[] low = BitConverter.GetBytes((ushort)(number & 65535));
					Array.Copy(high, 0, result, 0, 2);
					Array.Copy(low, 0, result, 2, 2);
					return result;
				}

				case TypeCode.Int64:
				{
					return BitConverter.GetBytes((long)Convert.ChangeType(value, TypeCode.Int64, null));
				}

				case TypeCode.Single:
				{
					return BitConverter.GetBytes((float)Convert.ChangeType(value, TypeCode.Single, null));
				}

				case TypeCode.Double:
				{
					return BitConverter.GetBytes((double)Convert.ChangeType(value, TypeCode.Double, null));
				}

				default:
				{
					// Types not listed, including String, yield an empty array rather than an
					// error.
					return ImageUtilities.NewByteArray(0);
				}
			}
		}

		private static string FormatValue(object value, bool trimEndOnly)
		{
			if (value is double)
			{
				// Doubles are narrowed to float before formatting, so the text keeps only
				// single-precision digits.
				value = Convert.ToSingle(value);
			}
			if (value is QueryLevel && (QueryLevel)value == QueryLevel.IMAGE)
			{
				return "IMAGE";
			}
			if (trimEndOnly)
			{
				// Leading spaces are kept in this mode; only the listed trailing characters are
				// removed.
				return Convert.ToString(value, NumberFormatInfo.InvariantInfo).TrimEnd(DicomAttribute.SpaceTrimChars);
			}
			return Convert.ToString(value, NumberFormatInfo.InvariantInfo).Trim();
		}

		private void SetVrForKeyword(Keyword keyword, CVRType vr)
		{
			this.SetVrForTag(ImageUtilities.KeywordToGroup(keyword), ImageUtilities.KeywordToElement(keyword), vr);
		}

		private void SetVrForTag(ushort group, ushort element, CVRType vr)
		{
			// This value asks for the representation to be looked up in the dictionary with the
			// attribute's own GroupNumber and ElementNumber, not the group and element passed in.
			if (vr == (ushort)8224)
			{
				this.ValueRepresentation = CDataDict.FindVR(this.GroupNumber, this.ElementNumber, this.ParentDataSet);
				this.ValueRepresentation = this.ResolveVr((ushort)this.ValueRepresentation, null);
			}
			else
			{
				this.ValueRepresentation = vr;
			}
			// The passed tag is forced to a fixed representation, and the next check swaps that
			// representation for another when the attribute's own Group differs.
			if (group == 32736 && element == 16)
			{
				this.ValueRepresentation = (CVRType)(ushort)20548;
			}
			if (this.ValueRepresentation == (ushort)20548 && this.Group != 32736)
			{
				this.ValueRepresentation = (CVRType)(ushort)20311;
			}
		}

		private void SetValueFromBytes(object value, DicomDataSet dataSet)
		{
			bool flag;
			StreamSegment segment = new StreamSegment(new MemoryStream(value as byte[]), true, Phase.First, true);
			// The bytes are always read as implicit VR little endian, and the whole array length
			// is used as the sequence length.
			segment.SetTransferSyntax(WelroVo.DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
			// The flag returned by ReadSequence is not used.
			this.ReadSequence(segment, Phase.First, dataSet, (uint)(value as byte[]).Length, false, out flag);
		}

		private void GetVrDetails(out bool isTag, out int size, out TypeCode typeCode)
		{
			// isTag is true only for the first case below; every other representation leaves it
			// false.
			isTag = false;
			ushort vr = (ushort)this.ValueRepresentation;
			switch (vr)
			{
				case 16724:
				{
					typeCode = TypeCode.UInt32;
					size = 4;
					isTag = true;
					break;
				}

				case 17988:
				case 20292:
				{
					typeCode = TypeCode.Double;
					size = 8;
					break;
				}

				case 17996:
				case 20294:
				{
					typeCode = TypeCode.Single;
					size = 4;
					break;
				}

				case 20290:
				case 21838:
				{
					typeCode = TypeCode.Byte;
					size = 1;
					break;
				}

				case 20300:
				case 21836:
				{
					typeCode = TypeCode.UInt32;
					size = 4;
					break;
				}

				case 20311:
				case 21843:
				case 23091:
				{
					typeCode = TypeCode.UInt16;
					size = 2;
					break;
				}

				case 21324:
				{
					typeCode = TypeCode.Int32;
					size = 4;
					break;
				}

				case 21331:
				case 23090:
				case 23093:
				{
					typeCode = TypeCode.Int16;
					size = 2;
					break;
				}

				default:
				{
					// Representations not listed are treated as strings with one-byte elements, so
					// their count is the byte length.
					typeCode = TypeCode.String;
					size = 1;
					break;
				}
			}
		}
	}
}
