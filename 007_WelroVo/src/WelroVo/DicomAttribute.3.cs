using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using WelroVo.Enums;
using KW = WelroVo.Enums.Keyword;

namespace WelroVo
{
public partial class DicomAttribute: IDisposable
{
	internal DicomAttribute (ushort group, ushort element, CVRType vr, object val, 
		DicomDataSet ds)
	{
		bool isNumeric = false;
		int length = 0;

		byte[] b;
		
		SetElement (group, element, ds);
		CDataDict.FindVM(this.Group2, this.Element2, ds);
		ApplyVR (group, element, vr);

		// Copying from another attribute keeps the encoded bytes only when both data sets declare
		// the same character set; otherwise the decoded value is re-encoded here.
		if (val is DicomAttribute) 
		{
			DicomAttribute source = val as DicomAttribute;
			if (VRType.isString && DataSet.ValidationDataSet[KW.SpecificCharacterSet].String == 
				source.DataSet.ValidationDataSet[KW.SpecificCharacterSet].String)
				val = source.RawData;
			else val = source.Value;
		}

		bool multiple = RequiresVrLookup (VRType, ds);
		IEnumerable col = null;

		// Null and the empty string both give an empty element with no stored content.
		if (val == null) 
		{
			IsEmpty = true;
			return;
		}
		if (val is string && (string)val == "")
		{
			IsEmpty = true;
			return;
		}

		bool isList = val is IEnumerable && !(val is String);
		if (isList)
			col = val as IEnumerable;

		int vr2;
		TypeCode typ;

		DescribeValueType (out isNumeric, out vr2, out typ);

		//  bytes supplied for a text element are stored as they are
		bool rawText = val is byte[] && VRType.isString;

		// A plain array with more than one value is refused unless the element allows several
		// values; pixel data is exempt because it may hold many frames, and byte arrays and
		// sequences because their entries are bytes or items rather than values.
		if (isList && !(val is byte[]) && val is System.Array && !multiple
			&& (val as System.Array).GetLongLength(0) > 1 && VRType.Value != 0x5044
			&& VRType.Value != 0x5351)
			throw new DicomException ((DicomDataCodec)null, 18);

		switch (VRType.Value)
		{
			case 0x4145:	//  AE
			case 0x4153:	//  AS
			case 0x4353:	//  CS
			case 0x4453:	//  DS
			case 0x4953:	//  IS
			case 0x4C4F:	//  LO
			case 0x4C54:	//  LT
			case 0x504E:	//  PN
			case 0x5348:	//  SH
			case 0x5354:	//  ST
			case 0x5543:	//  UC
			case 0x5549:	//  UI
			case 0x5552:	//  UR
			case 0x5554:	//  UT
				if (rawText)
				{
					SetBytes (val as byte[], true);
					return;
				}
				if (isList)
				{
					string joined = "";
					bool first = true;
					foreach (object item in col)
					{
						// Null items become empty values, so their position in the
						// backslash-joined list is kept.
						string s = item == null? "": FormatValue (item, VRType.isText);
						if (!first)
							joined += "\\";
						first = false;
						// Each item is trimmed before joining, so padding around one value cannot
						// leak into the next.
						joined += s.Trim();
					}
					ValidateValue (joined, true);
				}
				else
				{
					string s = FormatValue (val, VRType.isText);
					// A value that formats to an empty string marks the element empty instead of
					// storing nothing.
					if (s.Length != 0)
						ValidateValue (s, true);
					else IsEmpty = true;
				}
				return;

			case 0x4441:	//  DA
			case 0x4454:	//  DT
			case 0x544D:	//  TM
				if (rawText)
				{
					SetBytes (val as byte[], true);
					return;
				}
				if (isList)
				{
					string joined = "";
					bool first = true;
					foreach (object item in col)
					{
						if (!first)
							joined += "\\";
						first = false;
						joined += DicomUtilities.FormatValue (item, VRType);
					}
					ValidateValue (joined, true);
				}
				else ValidateValue (DicomUtilities.FormatValue (val, VRType), true);
				return;

			case 0x4154:	//  AT
			case 0x4644:	//  FD
			case 0x464C:	//  FL
			case 0x4F42:	//  OB
			case 0x4F44:	//  OD
			case 0x4F46:	//  OF
			case 0x4F4C:	//  OL
			case 0x4F57:	//  OW
			case 0x534C:	//  SL
			case 0x5353:	//  SS
			case 0x554C:	//  UL
			case 0x554E:	//  UN
			case 0x5553:	//  US
			case 0x5A32:
			case 0x5A33:
			case 0x5A35:
				if (!isList)
				{
					ValueBytes = ToBytes (val, typ, isNumeric);
					length = 1;
				}
				else if (val is byte[])
				{
					// For a byte array the count is the number of bytes, and the copy goes into a
					// buffer already rounded up to even length.
					length = (val as byte[]).Length;
					ValueBytes = DicomUtilities.CreateByteArray (DicomUtilities.RoundUpToEvenFromInt (length));
					Array.Copy ((Array)(val as byte[]), (Array)ValueBytes, length);
				}
				else							//  Array
				{	
					length = 0;
					MemoryStream ms = new MemoryStream();
					foreach (object u in col)
					{
						b = ToBytes (u, typ, isNumeric);
						ms.Write (b, 0, b.Length);
						length++;
					}
					ValueBytes = ms.ToArray();
				}
				// Binary values must have even length, so an odd result gets one zero byte
				// appended; for example 3 bytes become 4.
				if ((ValueBytes.Length & 1) > 0)
				{
					byte[] padded = ValueBytes;
					Array.Resize (ref padded, padded.Length + 1);
					ValueBytes = padded;
				}
				// The checked count is the number of values written: 1 for a single value, one per
				// item for a list.
				ValidateCount (length, null, ds.ValidationTypes);
				return;

			case 0x5351:	//  SQ
				if (val is IEnumerable<DicomDataSet>)	    //  one or more datasets
				{
					sequence = val as IEnumerable<DicomDataSet>;
					// A collection gives its item count; any other enumerable of data sets counts
					// as one item.
					length = val is DicomDataSetCollection? (val as DicomDataSetCollection).Count:1;
					// A query data set allows at most one item in a sequence.
					if (ds.ValidationTypes == ValidationTypes.ForQuery && length > 1)
						throw new DicomException (600);
				}
				else if (val is byte[])
					WriteImplicitLittleEndian (val, ds);
				else throw new DicomException ((DicomDataCodec)null, 25);
				return;

			case 0x5044:	//  pixel data
				// Pixel data is read as implicit VR little endian.
				pixels = PixelDataReader.CreateFromObject (val, DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian, DataSet, true);
				return;

			default:
				throw new DicomException ((DicomDataCodec)null, 70, VRType.ToString ());
		}
	}


        internal CVRType VRType
        {
                get { return new CVRType (vrCode); }
                set { vrCode = value.Value; }
        }
	/// <summary>
	/// ValueBytes, sequence and pixels share one backing field, so setting one replaces the others
	/// and only the matching getter returns non-null.
	/// </summary>
	private byte[] ValueBytes
	{
		get { return content as byte[]; }
		set { content = value; }
	}
	internal IEnumerable<DicomDataSet> sequence
	{
		get { return content as IEnumerable<DicomDataSet>; }
		set { content = value; }
	}
	internal PixelDataReader pixels
	{
		get { return content as PixelDataReader; }
		set { content = value; }
	}


        #region Public properties

	
	public string BulkDataUri
	{
		get { return bulkDataUri; }
		set { bulkDataUri = value; }
	}

	public string Keyword
	{
		get
		{
			// The keyword code packs the group into the high 16 bits and the element into the low
			// 16.
			KW w = (KW)((Group << 16) + Element);
			string s = w.ToString();
			int x;

			// An enum name that parses as a number means the tag has no named keyword, so null is
			// returned.
			if (int.TryParse(s, out x))
				return null;
			else return s;
		}
	}

        /// <summary>
        /// Retrieves the value of the attribute as an array of bytes.
        /// </summary>
        /// <value>The value is an array of byte.</value>

        /// <remarks>
        /// If the attribute is (7FE0,0010) - PixelData, the bytes of the pixel data are returned.
        /// </remarks>
		
	public byte[] ByteArrayData
	{
		get
		{
			if (KeywordCode == KW.PixelData)
				return GetPixelBytes (DataSet);
			else return this.ValueBytes;
		}
	}
 

        /// <summary>
        /// Retrieves the keyword code for the attribute as an Enum.
        /// </summary>
        /// <value>The value is a Keyword.</value>

	public KW KeywordCode
	{
	        get { return (KW)((Group << 16) + Element); }
	 }


        public int Group
	{
                get { return Group2; }
        }


        public int Element
        {
                get { return Element2; }
        }


        public string VR
        {
                get { return LookupVr ((DicomDataSet)null, DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian).ToString(); }
                set
                {
			object raw = RawData;
			// Turning a binary element into SQ parses its bytes as items before the type changes,
			// while the old type still describes the content.
			if (VRType.Value != 0x5351 && value == "SQ" && raw is byte[])
				WriteImplicitLittleEndian (raw, this.DataSet);
			VRType = (CVRType)value;
                }
        }


        /// <summary>
        /// Returns <c>true</c> if the attribute exists.
        /// </summary>
        /// <value><c>true</c> if the attribute exists. <c>false</c> otherwise.</value>
        ///
        /// <remarks>
        /// This property may be used to test for the existence of an element
        /// within the data set.
        /// </remarks>
	
	public virtual bool Exists { get { return true; } }


	/// <summary>
	/// Returns true if attribute exists and is not empty.
	/// </summary>
	/// <value><c>true</c> if attribute exists with value, <c>false</c> otherwise.</value>

	/// <seealso cref="Exists"></seealso>

	public bool ExistsWithValue 
	{
		get { return (Exists && !IsNull); }
	}

	
	internal string String
	{
		get
		{
			return GetStringValue (DataSet);
		}
	}


        internal uint DataLength
        {
                get { return ValueBytes == null? (uint)0: (uint)ValueBytes.Length; }
        }



        /// <summary>
        /// Returns <c>true</c> if the attribute contains no value.
        /// </summary>
        /// <value><c>true</c> if the attribute has no value.</value>
        ///
        /// <remarks>
        /// Elements which were created empty always return <c>true</c>.  Other elements which are
        /// not string types return false.  Elements which are string types return <c>true</c>
        /// if their value is a zero length string.
        /// </remarks>

 	
	public bool IsNull
	{
		get
		{
			// The shared cached attribute always counts as null.
			if (ReferenceEquals (this, CachedAttribute))
				return true;
			if (IsEmpty)
				return true;
			if (!ResolveVr (DataSet).isString)
				return false;
			return GetStringValue (DataSet) == "";
		}		
	}

	
	internal int Count
	{
		get
		{
			if (IsEmpty)
				return 0;
			// Splitting on backslash counts values, so a non-empty single value gives 1 and "A\B"
			// gives 2.
			return String.Trim().Split(new char[]{'\\'}).Length;
		}
	}

	
	public object Value
	{
		get { return ReadValue (0, DataSet, false); }
	}

	public object this [int Index]
	{
		get { return ReadValue (Index, DataSet, false); }
	}


	public bool IsMultiple		
	{ 
		get { return RequiresVrLookup (VRType, DataSet); }
	}


        public bool IsPrivate
        {
                // Tags with an odd group number are private.
                get { return (Group & 1) > 0; }
        }


        public string Description
        {
                get
                {
			// Element 0 in any group is the group length.
			if (Element2 == 0)
	                        return "Group Length";

                        return CDataDict.FindDescription (Group2, Element2, DataSet);
                }
        }



        /// <summary>
	/// Returns the value multiplicity of the attribute.
	/// </summary>
        /// <value>The number of values in the element.</value>
	
   	public int VM
	{
		get
		{
			// Index -1 makes ReadValue return the value count rather than a value.
			return System.Convert.ToInt32(ReadValue (-1, null, false));
		}
	}


	public Array RawData
	{
		get
		{
			// For pixel data the frames held by the data set are returned instead of the stored
			// bytes.
			if (Group2 == 0x7FE0 && Element2 == 0x10 && DataSet.Pixels != null)
				return DataSet.Pixels.ReadAllFrames (DataSet);
			return ValueBytes;
		}
	}

        #endregion
    }
}
