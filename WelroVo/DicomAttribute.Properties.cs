/*
 * Turns a caller's value into the stored form that the attribute's value representation (VR) calls
 * for, and exposes that stored value through typed views. The constructor sets the tag, settles
 * the VR and then branches on it. Text VRs become backslash-joined strings, binary VRs become
 * even-length byte arrays, SQ becomes a data-set sequence, and PD becomes a pixel provider. All of
 * these share the single storedValue slot, so the data, sequence and pixels views each return null
 * while another kind is held. IsDirty marks an attribute that has no value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using WelroVo.Enums;

namespace WelroVo
{
	public partial class DicomAttribute : IDisposable
	{
		internal DicomAttribute(ushort group, ushort element, CVRType vr, object value, DicomDataSet dataSet)
		{
			SetElement(group, element, dataSet);
			Keyword keyword = DicomGlobal.Keyword(group, element);
			ResolveValueRepresentation(group, element, vr);
			if (value is DicomAttribute)
			{
				DicomAttribute source = value as DicomAttribute;
				// Raw bytes are reused only when both data sets declare the same character set;
				// otherwise the decoded Value is taken, so the text gets encoded again under this
				// data set's character set.
				if (VRType.IsString && DataSet.ValidationDataSet[Enums.Keyword.SpecificCharacterSet].String == source.DataSet.ValidationDataSet[Enums.Keyword.SpecificCharacterSet].String)
				{
					value = source.RawData;
				}
				else
				{
					value = source.Value;
				}
			}
			bool allowsMultiple = NeedsValidation(VRType, dataSet);
			IEnumerable values = null;
			// Null or an empty string stores nothing and sets IsDirty, which makes IsNull true and
			// Count zero.
			if (value == null || (value as string) == "")
			{
				IsDirty = true;
				return;
			}
			// A string is excluded here because it is also IEnumerable, of its characters, and
			// must count as one value.
			bool isList = value is IEnumerable && !(value is string);
			if (isList)
			{
				values = value as IEnumerable;
			}
			bool convertOption;
			int itemSize;
			TypeCode typeCode;
			GetVRTypeInfo(out convertOption, out itemSize, out typeCode);
			// A byte array given for a text VR is taken as text that is already encoded and is
			// stored as is.
			bool rawString = value is byte[] && VRType.IsString;
			// A multi-element array is rejected when the element allows only one value, except for
			// pixel data, which takes whole arrays; byte arrays and sequences bypass this check,
			// since their entries are bytes or items rather than values.
			if (isList && !(value is byte[]) && value is Array && !allowsMultiple && ((Array)value).GetLongLength(0) > 1 && VRType != ('P' << 8 | 'D') && VRType != ('S' << 8 | 'Q'))
			{
				throw new DicomException(null, 18);
			}
			int i;
			// Each VR is two ASCII letters packed into a ushort; for example 'U' << 8 | 'I' gives
			// 0x5549.
			switch ((ushort)VRType)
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
				if (rawString)
				{
					SetBytes(value as byte[], true);
					return;
				}
				if (!isList)
				{
					// Formatted text that comes out empty is handled like empty input.
					string text = FormatDecimalString(value, VRType, keyword);
					if (text.Length == 0)
					{
						IsDirty = true;
						return;
					}
					SetStringValue(text, true);
					return;
				}
				// Values are joined with backslashes, and null items become empty parts; for
				// example 1, null, 3 gives 1, backslash, backslash, 3.
				string joined = "";
				bool first = true;
				foreach (object item in values)
				{
					string part = item == null ? "" : FormatDecimalString(item, VRType, keyword);
					if (!first)
					{
						joined += "\\";
					}
					first = false;
					joined += part;
				}
				SetStringValue(joined, true);
				return;
			}
			case 'D' << 8 | 'A':
			case 'D' << 8 | 'T':
			case 'T' << 8 | 'M':
			{
				if (rawString)
				{
					SetBytes(value as byte[], true);
					return;
				}
				if (!isList)
				{
					SetStringValue(DicomHelpers.FormatValue(value, VRType), true);
					return;
				}
				// Unlike the branch above, null items are handed to FormatValue unchanged.
				bool first = true;
				string text = "";
				foreach (object item in values)
				{
					if (!first)
					{
						text += "\\";
					}
					first = false;
					text += DicomHelpers.FormatValue(item, VRType);
				}
				SetStringValue(text, true);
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
				// i becomes the value count checked by ValidateTagValue: 1 for a scalar, the byte
				// length for a byte array, or the number of list items.
				if (!isList)
				{
					this.data = ConvertToBytes(value, typeCode, convertOption);
					i = 1;
				}
				else if (value is byte[])
				{
					byte[] bytes = (byte[])value;
					i = bytes.Length;
					// The copy goes into a buffer rounded up to an even length, so 5 bytes become
					// a 6-byte array.
					this.data = DicomHelpers.CreateByteArray(DicomHelpers.AlignToEvenInt(i));
					Array.Copy(bytes, this.data, i);
				}
				else
				{
					i = 0;
					MemoryStream stream = new MemoryStream();
					// Each item is converted with the VR's type code, and the results are
					// concatenated in order.
					foreach (object item in values)
					{
						byte[] itemBytes = ConvertToBytes(item, typeCode, convertOption);
						stream.Write(itemBytes, 0, itemBytes.Length);
						i++;
					}
					this.data = stream.ToArray();
				}
				break;
			case 'S' << 8 | 'Q':
			{
				// A sequence accepts either an enumerable of data sets or raw bytes, which
				// LoadFromBytes parses.
				IEnumerable<DicomDataSet> items = value as IEnumerable<DicomDataSet>;
				if (items == null)
				{
					byte[] bytes = value as byte[];
					if (bytes == null)
					{
						throw new DicomException(null, 25);
					}
					LoadFromBytes(bytes, dataSet);
					return;
				}
				sequence = items;
				DicomDataSetCollection collection = items as DicomDataSetCollection;
				// Any enumerable that is not a DicomDataSetCollection counts as one item, so the
				// query-only limit of one item applies to collections alone.
				int itemCount = collection != null ? collection.Count : 1;
				if (dataSet.ValidationTypes == ValidationTypes.ForQuery && itemCount > 1)
				{
					throw new DicomException(600);
				}
				return;
			}
			case 'P' << 8 | 'D':
				pixels = PixelDataProvider.CreateFromObject(value, DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian, DataSet, true);
				return;
			default:
				throw new DicomException(null, 70, VRType.ToString());
			}
			// Only the binary branch reaches this point. Array.Resize fills the new byte with
			// zero, so 3 bytes become 4.
			if ((this.data.Length & 1) > 0)
			{
				byte[] array = this.data;
				Array.Resize(ref array, array.Length + 1);
				this.data = array;
			}
			ValidateTagValue(i, null, dataSet.ValidationTypes, dataSet.ValidationOptions);
		}

		internal CVRType VRType
		{
			get
			{
				return representation;
			}
			set
			{
				representation = value ?? throw new ArgumentNullException("value");
			}
		}

		private byte[] data
		{
			get
			{
				return storedValue as byte[];
			}
			set
			{
				storedValue = value;
			}
		}

		internal IEnumerable<DicomDataSet> sequence
		{
			get
			{
				// Bytes found here are parsed into data sets on first read. storedValue is then
				// read again, so the parsed result is returned.
				IEnumerable<DicomDataSet> result = storedValue as IEnumerable<DicomDataSet>;
				if (result == null)
				{
					byte[] a_ = storedValue as byte[];
					if (a_ != null)
					{
						LoadFromBytes(a_, DataSet);
						result = storedValue as IEnumerable<DicomDataSet>;
					}
				}
				return result;
			}
			set
			{
				storedValue = value;
			}
		}

		internal PixelDataProvider pixels
		{
			get
			{
				return storedValue as PixelDataProvider;
			}
			set
			{
				storedValue = value;
			}
		}

		public string BulkDataUri
		{
			get
			{
				return bulkDataUri;
			}
			set
			{
				bulkDataUri = value;
			}
		}

		public string Keyword
		{
			get
			{
				// The tag is packed as (group << 16) + element, so group 0x0010 and element 0x0010
				// give 0x00100010. An enum value with no name prints as digits, and that case
				// returns null.
				string text = ((Keyword)((_Group << 16) + _Element)).ToString();
				int result;
				if (int.TryParse(text, out result))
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
				// For pixel data, bytes come from the provider, because data is null while a
				// provider is stored.
				if (KeywordCode == Enums.Keyword.PixelData)
				{
					return ExtractPixelBytes(DataSet);
				}
				return data;
			}
		}

		public Keyword KeywordCode => (Keyword)((_Group << 16) + _Element);

		public int Group => _Group;

		public int Element => _Element;

		public string VR
		{
			get
			{
				return ResolveVR(null, DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian).ToString();
			}
			set
			{
				Array rawData = RawData;
				// Switching to SQ parses any existing bytes into items before the VR changes, so
				// the sequence view can read them.
				if (VRType != ('S' << 8 | 'Q') && value == "SQ")
				{
					byte[] array = rawData as byte[];
					if (array != null)
					{
						LoadFromBytes(array, DataSet);
					}
				}
				VRType = (CVRType)value;
			}
		}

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

		internal string String => GetString(DataSet);

		internal uint DataLength
		{
			get
			{
				if (data != null)
				{
					return (uint)data.Length;
				}
				// Sequences and pixel providers report length 0, since neither is a byte array or
				// a ValueBuffer.
				ValueBuffer buffer = storedValue as ValueBuffer;
				if (buffer == null)
				{
					return 0u;
				}
				return (uint)buffer.Length;
			}
		}

		public bool IsNull
		{
			get
			{
				// The shared default instance and dirty attributes count as null. Non-text VRs
				// holding a value never do, and text VRs count as null when their string is empty.
				if (ReferenceEquals(this, DefaultAttribute))
				{
					return true;
				}
				if (IsDirty)
				{
					return true;
				}
				if (!ResolveImplicitVR(DataSet).IsString)
				{
					return false;
				}
				return GetString(DataSet) == "";
			}
		}

		internal int Count
		{
			get
			{
				if (IsDirty)
				{
					return 0;
				}
				// Count is the number of backslash-separated parts, so "A\B" gives 2. A clean
				// attribute with an empty string still gives 1, because Split returns one element.
				string[] array = String.Trim().Split('\\');
				return array.Length;
			}
		}

		public object Value => GetValue(0, DataSet, false);

		public object this[int Index] => GetValue(Index, DataSet, false);

		public bool IsMultiple => NeedsValidation(VRType, DataSet);

		/// <summary>
		/// Odd group numbers such as 0x0009 mark private tags.
		/// </summary>
		public bool IsPrivate => (_Group & 1) > 0;

		public string Description
		{
			get
			{
				// Element 0 of any group is reported as its group length rather than looked up.
				if (_Element != 0)
				{
					return CDataDict.FindDescription(_Group, _Element, DataSet);
				}
				return "Group Length";
			}
		}

		public int VM => Convert.ToInt32(GetValue(-1, null, false));
	}
}
