/*
 * Checks how many values an attribute holds against the multiplicity pattern from CDataDict, turns
 * typed values or streams into byte buffers, formats values as invariant text, and sets the
 * attribute's value representation from a tag. ValidateValue counts the values, by backslash
 * splitting for string VRs or by byte length divided by the element size from GetValueKind for
 * binary VRs, then passes the count to ValidateMultiplicity. Problems are reported through
 * context.AddError together with the item path. Validate runs the multiplicity check alone, with a
 * fresh context and an empty path.
 */
using System.IO;
using System;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using WelroVo;
using WelroVo.Enums;

namespace WelroVo {
	public partial class DicomAttribute : IDisposable {

		/// <summary>
		/// Text VRs are checked as one value at index 0. String VRs are split on backslash and each
		/// part is checked with a 1-based index, so "A\B\C" gives a count of 3 and parts 1 to 3.
		/// Binary VRs are checked for count only.
		/// </summary>
		internal void ValidateValue(ValidationContext context, string value, Stack<ItemLocation> path) {
			if (context.Types == 0) {
				return;
			}
			if (value == null) {
				return;
			}
			if (this.ValueRepresentation.isText) {
				this.ValidateValue(context, value, path, 0);
				return;
			}
			if (this.ValueRepresentation.isString) {
				string[] values = value.Split(new char[] {'\\'});
				this.ValidateMultiplicity(context, values.Length, value, path);
				for (int index = 0; index < values.Length; index++) {
					this.ValidateValue(context, values[index], path, index + 1);
				}
				return;
			}
			if (this.ValueBytes == null || this.ValueBytes.Length == 0) {
				return;
			}
			bool isTag;
			int size;
			TypeCode typeCode;
			this.GetValueKind(out isTag, out size, out typeCode);
			// Integer division, so 12 bytes of FD (size 8) count as 1 value. The default size of 1
			// keeps the divisor non-zero.
			this.ValidateMultiplicity(context, this.ValueBytes.Length / size, value, path);
		}

		internal void Validate(int count, string value, WelroVo.Enums.ValidationTypes types) {
			ValidationContext context = new ValidationContext(true, types);
			this.ValidateMultiplicity(context, count, value, new Stack<ItemLocation>());
		}

		/// <summary>
		/// An empty count and long VRs are skipped. Otherwise the count is tested against the
		/// dictionary pattern: an exact number, min-max, min-n, or min-kn, where the count must be
		/// a multiple of k.
		/// </summary>
		internal void ValidateMultiplicity(ValidationContext context, int count, string value, Stack<ItemLocation> path) {
			if (context.Types == 0) {
				return;
			}
			if (count == 0) {
				return;
			}
			if (this.IsLongVr(this.ValueRepresentation)) {
				return;
			}
			// In query mode, more than one value is an error unless the VR is 0x5549 or the tag is
			// group 8 with an element from 4449 to 4451 (decimal).
			if (count > 1 && this.ValueRepresentation != (ushort)0x5549 && this.dataSet.HasValidationType(WelroVo.Enums.ValidationTypes.ForQuery)) {
				if (Group != 8 || Element < 4449 || Element > 4451) {
					context.AddError(new DicomValidationException(469, "Offending Attribute: [" + group.ToString("X4") + "," + Element2.ToString("X4") + "]. Value:  " + value, this, path, 0));
					return;
				}
			}
			// Splitting "1" gives one part, "1-3" gives two. int.Parse throws if the minimum is
			// not numeric.
			string[] multiplicity = CDataDict.FindVM(group, Element2, dataSet).Split(new char[] {'-'});
			int minimum = int.Parse(multiplicity[0]);
			if (multiplicity.Length == 1) {
				if (count == minimum) {
					return;
				}
				// In query mode, a wrong exact count is not reported for VR 0x5549.
				if (this.ValueRepresentation == (ushort)0x5549 && this.dataSet.HasValidationType(WelroVo.Enums.ValidationTypes.ForQuery)) {
					return;
				}
				context.AddError(new DicomValidationException(465, count, minimum, "Offending Attribute: [" + group.ToString("X4") + "," + Element2.ToString("X4") + "]. Value:  " + value, this, path, 0));
				return;
			}
			if (multiplicity[1] == "n") {
				if (count < minimum) {
					context.AddError(new DicomValidationException(466, count, minimum, "Offending Attribute: [" + group.ToString("X4") + "," + Element2.ToString("X4") + "]. Value:  " + value, this, path, 0));
				}
				return;
			}
			int nIndex = multiplicity[1].IndexOf("n");
			if (nIndex == -1) {
				int maximum = int.Parse(multiplicity[1]);
				if (count < minimum || count > maximum) {
					context.AddError(new DicomValidationException(468, count, minimum, maximum, "Offending Attribute: [" + group.ToString("X4") + "," + Element2.ToString("X4") + "]. Value:  " + value, this, path, 0));
				}
				return;
			}
			// For "2-2n" the text before 'n' is "2", so the step is 2. A count of 4 passes, while
			// 3 fails because 3 % 2 is 1.
			int step = int.Parse(multiplicity[1].Substring(0, nIndex));
			if (count < minimum || count % step != 0) {
				context.AddError(new DicomValidationException(467, count, minimum, step, "Offending Attribute: [" + group.ToString("X4") + "," + Element2.ToString("X4") + "]. Value:  " + value, this, path, 0));
			}
		}

		/// <summary>
		/// A Stream is copied from its current position to its end into a new buffer, whatever the
		/// type code is.
		/// </summary>
		private byte[] ToBytes(object value, TypeCode typeCode, bool isTag) {
			if (value is System.IO.Stream) {
				System.IO.Stream stream = ((System.IO.Stream) value);
				// Uses Length minus Position, so the stream must report both. Only the bytes from
				// the current position onward are taken.
				byte[] bytes = new Byte[stream.Length - stream.Position];
				int offset = 0;
				// Read may return fewer bytes than asked for, so the loop keeps reading. If the
				// stream ends early, the tail of the buffer stays zero.
				while (offset < bytes.Length) {
					int read = stream.Read(bytes, offset, bytes.Length - offset);
					if (read <= 0) {
						break;
					}
					offset += read;
				}
				return bytes;
			}
			switch (typeCode) {
				case System.TypeCode.Byte:
					return new byte[] {(System.Byte) System.Convert.ChangeType(value, System.TypeCode.Byte, null)};
				case System.TypeCode.Int16:
					return System.BitConverter.GetBytes((System.Int16) System.Convert.ChangeType(value, System.TypeCode.Int16, null));
				case System.TypeCode.UInt16:
					return System.BitConverter.GetBytes((System.UInt16) System.Convert.ChangeType(value, System.TypeCode.UInt16, null));
				case System.TypeCode.Int32:
					return System.BitConverter.GetBytes((Int32) System.Convert.ChangeType(value, System.TypeCode.Int32, null));
				case System.TypeCode.UInt32:
					if (!isTag) {
						return System.BitConverter.GetBytes((System.UInt32) System.Convert.ChangeType(value, System.TypeCode.UInt32, null));
					}
					// A tag is written as its high 16 bits (group) and then its low 16 bits
					// (element), each in BitConverter order. On a little-endian machine,
					// 0x00100020 becomes 10 00 20 00.
					byte[] tagBytes = BufferAllocator.Allocate(4L);
					System.UInt32 tag = ((System.UInt32) System.Convert.ChangeType(value, System.TypeCode.UInt32, null));
					System.Array.Copy(System.BitConverter.GetBytes((System.UInt16) (tag >> 16)), 0, tagBytes, 0, 2);
					System.Array.Copy(System.BitConverter.GetBytes((System.UInt16) (tag & 0xFFFF)), 0, tagBytes, 2, 2);
					return tagBytes;
				case System.TypeCode.Int64:
					return System.BitConverter.GetBytes((System.Int64) System.Convert.ChangeType(value, System.TypeCode.Int64, null));
				case System.TypeCode.Single:
					return System.BitConverter.GetBytes((System.Single) System.Convert.ChangeType(value, System.TypeCode.Single, null));
				case System.TypeCode.Double:
					return System.BitConverter.GetBytes((System.Double) System.Convert.ChangeType(value, System.TypeCode.Double, null));
				// Type codes without a case, String among them, give an empty buffer.
				default:
					return BufferAllocator.Allocate(0L);
			}
		}

		private static string FormatValue(object value, bool trimEndOnly) {
			// Doubles are narrowed to float before formatting, so the text has single-precision
			// digits.
			if (value is double) {
				value = System.Convert.ToSingle(value);
			}
			if (value is QueryLevel && ((QueryLevel) value) == WelroVo.Enums.QueryLevel.IMAGE) {
				return "IMAGE";
			}
			// With trimEndOnly, only PadChars are removed, and only from the end. Otherwise Trim
			// strips whitespace from both ends.
			if (trimEndOnly) {
				return System.Convert.ToString(value, NumberFormatInfo.InvariantInfo).TrimEnd(PadChars);
			}
			return System.Convert.ToString(value, NumberFormatInfo.InvariantInfo).Trim();
		}

		private void SetFromKeyword(WelroVo.Enums.Keyword keyword, CVRType vr) {
			this.SetTagVr(BufferAllocator.GetGroup(keyword), BufferAllocator.GetElement(keyword), vr);
		}

		private void SetTagVr(ushort tagGroup, ushort tagElement, CVRType vr) {
			// For VR 0x2020 the dictionary lookup uses the attribute's own group and Element2, not
			// the parameters, and the result is then passed through ResolveVr. The tag check that
			// follows overrides the result.
			if (vr == (ushort)0x2020) {
				this.ValueRepresentation = CDataDict.FindVR(group, Element2, dataSet);
				this.ValueRepresentation = this.ResolveVr((ushort)this.ValueRepresentation, null);
			} else {
				this.ValueRepresentation = vr;
			}
			if (tagGroup == 0x7FE0 && tagElement == 0x0010) {
				this.ValueRepresentation = (CVRType)(ushort)0x5044;
			}
			// A 0x5044 VR on any group other than 0x7FE0 is replaced by OW.
			if (this.ValueRepresentation == (ushort)0x5044 && Group != 0x7FE0) {
				this.ValueRepresentation = (CVRType)(ushort)0x4F57; // OW
			}
		}

		private void WriteImplicitLittleEndian(object value, DicomDataSet parent) {
			StreamSource source;
			bool endReached;
			// The byte array is read as implicit VR little endian items across its full length.
			// The endReached result is not used.
			source = new StreamSource(new System.IO.MemoryStream(value as byte[]), true, Alignment2.Left, true);
			source.SetTransferSyntax(WelroVo.DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
			this.ReadSequenceItems(source, Alignment2.Left, parent, (uint)(value as byte[]).Length, false, out endReached);
		}

		/// <summary>
		/// Maps the VR to the element type and byte size that ToBytes and ValidateValue use. AT is
		/// marked as a tag, so its 32-bit value is written as two 16-bit halves.
		/// </summary>
		private void GetValueKind(out bool isTag, out Int32 size, out TypeCode typeCode) {
			isTag = false;
			switch ((System.UInt16) this.ValueRepresentation) {
				case 0x4154: // AT
					typeCode = TypeCode.UInt32;
					size = 4;
					isTag = true;
					return;
				case 0x4644: // FD
				case 0x4F44: // OD
					typeCode = TypeCode.Double;
					size = 8;
					return;
				case 0x464C: // FL
				case 0x4F46: // OF
					typeCode = TypeCode.Single;
					size = 4;
					return;
				case 0x4F42: // OB
				case 0x554E: // UN
					typeCode = TypeCode.Byte;
					size = 1;
					return;
				case 0x4F4C: // OL
				case 0x554C: // UL
					typeCode = TypeCode.UInt32;
					size = 4;
					return;
				case 0x4F57: // OW
				case 0x5553: // US
				case 0x5A33:
					typeCode = TypeCode.UInt16;
					size = 2;
					return;
				case 0x534C: // SL
					typeCode = TypeCode.Int32;
					size = 4;
					return;
				case 0x5353: // SS
				case 0x5A32:
				case 0x5A35:
					typeCode = TypeCode.Int16;
					size = 2;
					return;
				// VRs without a case are treated as strings of single bytes.
				default:
					typeCode = TypeCode.String;
					size = 1;
					return;
			}
		}
	}
}
