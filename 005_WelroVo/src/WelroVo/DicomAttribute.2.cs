/*
 * Exposes read views of one attribute's value: null and emptiness tests, indexed value access,
 * range bounds from a hyphenated value, and fixed-width numeric readers over the raw value bytes.
 * Each typed array method loops over a per-index reader that returns 0 when the bytes are missing
 * or too short. It also packs every pixel frame into one buffer, clones attributes shallowly or
 * deeply, and splits person names into parts. Many members read the owning dataSet field, which a
 * deep clone replaces.
 */
using System;
using System.Windows.Media.Media3D;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
	public partial class DicomAttribute : IDisposable
	{
		#region public properties
		/// <summary>
		/// True for the shared NullAttribute instance, for an empty value, or for a string-typed
		/// value that reads as an empty string.
		/// </summary>
		public bool IsNull { get { return (object)this == (object)NullAttribute || IsEmptyValue || (DetermineVr(dataSet).isString && GetStringValue(dataSet) == ""); } }

		internal int Count
		{
			get
			{
				if (IsEmptyValue)
					return 0;

				// Values are separated by backslashes, so "A\B\C" counts 3; a non-empty value with
				// no backslash counts 1.
				return String.Trim().Split('\\').Length;
			}
		}
		#endregion

		#region public indexers
		public object Value { get { return GetValue(0, dataSet, false); } }
		public object this[int Index] { get { return GetValue(Index, dataSet, false); } }
		public bool IsMultiple { get { return ValidateVr(ValueRepresentation, dataSet); } }
		/// <summary>
		/// Odd group numbers are private: group 0x0009 gives 1 and is private, while 0x0010 gives 0
		/// and is not.
		/// </summary>
		public bool IsPrivate { get { return (Group & 1) > 0; } }
		/// <summary>
		/// Element 0 of any group is reported as "Group Length" without a dictionary lookup.
		/// </summary>
		public string Description { get { return Element2 == 0 ? "Group Length" : CDataDict.FindDescription(group, Element2, dataSet); } }
        public int VM { get { return System.Convert.ToInt32(GetValue(-1, null, false)); } }
        /// <summary>
        /// For tag (7FE0,0010), when pixels are loaded, the frames come from the pixel source
        /// rather than the stored bytes.
        /// </summary>
        public Array RawData { get { return group == 0x7FE0 && Element2 == 0x0010 && dataSet.Pixels != null ? dataSet.Pixels.GetFrames(dataSet) : ValueBytes; } }

		public DateTime DateTimeFrom
		{
			get
			{
				object variant;

				string s = String;

				if (IsEmptyValue)
					return DicomGlobal.MinimumDateTime;

				// A value "A-B" is a range; a leading hyphen means no lower bound, so the minimum
				// is returned. Without a hyphen, the whole value is parsed, and it serves as both
				// bounds.
				if (s.StartsWith("-"))
					return DicomGlobal.MinimumDateTime;

				int index = s.IndexOf("-");

				if (index == -1)
					variant = ParseValue(s, ValueRepresentation);
				else
					variant = ParseValue(s.Substring(0, index), ValueRepresentation);

				// A part that does not parse to a DateTime falls back to the open bound.
				if (variant is DateTime)
					return (DateTime)variant;

				return DicomGlobal.MinimumDateTime;
			}
		}

		public DateTime DateTimeTo
		{
			get
			{
				object variant;

				string s = String;

				if (IsEmptyValue)
					return DicomGlobal.MaximumDateTime;

				// A trailing hyphen means no upper bound. Otherwise the text after the first
				// hyphen is parsed.
				if (s.EndsWith("-"))
					return DicomGlobal.MaximumDateTime;

				int index = s.IndexOf("-");

				if (index == -1)
					variant = ParseValue(s, ValueRepresentation);
				else
					variant = ParseValue(s.Substring(index + 1), ValueRepresentation);

				if (variant is DateTime)
					return (DateTime)variant;

				return DicomGlobal.MaximumDateTime;
			}
		}

        public object Tag { get { return rawValue; } set { rawValue = value; } }
		#endregion

		#region internal properties and indexers
		/// <summary>
		/// Group 0x0010 with element 0x0020 gives "(0010,0020)".
		/// </summary>
		internal string Tags { get { return "(" + group.ToString("X4") + "," + Element2.ToString("X4") + ")"; } }
		#endregion

		#region public methods
		public void Dispose()
		{
			// Nulling the field makes a second Dispose call do nothing.
			if (pixels != null)
			{
				pixels.Dispose();
				pixels = null;
			}
		}
		#endregion

		static internal byte[] GetFrameBytes(DicomDataSet dataSet)
		{
            uint len = dataSet.NativeFrameLength;
            int nframes = dataSet.FrameCount;

            // The multiplication is done in long so the size is not computed in int.
            byte[] all = new byte[(long)len * nframes];

            for (int i = 0; i < dataSet.FrameCount; i++)
            {
                // Frame numbers passed to the pixel source start at 1, hence i + 1.
                PixelSurface surface = dataSet.Pixels.GetBufferFrame(i + 1, dataSet, new PixelRequest(PixelRequest.UnitArea, 1f, RequestType.Synchronous, i + 1, dataSet.Planes), true);

                // The expanded surface replaces the original, which is disposed first, so exactly
                // one surface is live per frame.
                if (dataSet.ShouldBe422)
                {
                    PixelSurface expanded = PixelDataSource.ExpandYbr422(len, surface, dataSet);
                    surface.Dispose();
                    surface = expanded;
                }

                // Frame i lands at byte offset i * len; with len 1000, frame 2 starts at 2000.
                System.Buffer.BlockCopy(surface.BytePixels(), 0, all, (int)(i * (long)len), (int)len);
                surface.Dispose();
            }

            return all;
        }

		private static NullAttribute2 CreateEmpty()
		{
            return new NullAttribute2();
		}

		internal Vector3D GetVector3D(int Index)
		{
			float[] array = new float[3];

			for (int i = 0; i < 3; i++)
			{
				// Reads three consecutive values from Index, e.g. Index 3 reads values 3, 4 and 5.
				array[i] = BufferAllocator.ToSingle(GetValueAt(Index + i));
			}

			return new Vector3D(array[0], array[1], array[2]);
		}

		private void ParsePersonName(string Name, ref string Prefix, ref string Given, ref string Middle, ref string Family)
		{
			// The appended "=" guarantees a match, so a name without "=" is kept whole; only the
			// part before the first "=" is parsed.
			int index = (Name + "=").IndexOf("=");
			string n = Name.Substring(0, index);

			n = n.Trim();

			if (n.IndexOf(",") >= 0)
			{
				//  FAMILYNAME,GIVEN,MIDDLE,PREFIX,
				string[] strarray = (n + ",,,,,").Split(',');

				Family = strarray[0];
				Given = strarray[1];
				Middle = strarray[2];
				Prefix = strarray[3];
			}
			else
			{
				//  FAMILYNAME^GIVEN^MIDDLE^PREFIX^
				string[] strarray = (n + "^^^^^").Split('^');

				Family = strarray[0];
				Given = strarray[1];
				Middle = strarray[2];
				Prefix = strarray[3];
			}

			Family = Family.Trim();
			Given = Given.Trim();
			Middle = Middle.Trim();
			Prefix = Prefix.Trim();
		}

		internal DicomAttribute Clone2(bool Deep, DicomDataSet dataSet)
		{
			// A shallow copy shares value bytes, sequence, pixels and dataSet with the source.
			DicomAttribute attribute = MemberwiseClone() as DicomAttribute;

			if (!Deep)
				return attribute;

			if (attribute.ValueBytes != null)
				attribute.ValueBytes = attribute.ValueBytes.Clone() as byte[];

			if (sequence != null)
				attribute.sequence = (attribute.ResolveSequence().Clone(Deep) as DicomDataSetCollection);

			if (pixels != null)
				attribute.pixels = attribute.pixels.Clone3(Deep);

			// Only a deep copy is attached to the given dataSet.
			attribute.dataSet = dataSet;

			return attribute;
		}

        internal ushort[] AsUInt16Array()
		{
			int num = ValueBytes.Length / 2;
			ushort[] buffer = BufferAllocator.CreateUInt16Array(num);

			for (int i = 0; i < num; i++)
			{
				buffer[i] = GetUInt16At(i);
			}
			return buffer;
		}

        internal ushort GetUInt16At(int index)
        {
            // index counts 16-bit values, so index 2 reads bytes 4 and 5 in machine byte order.
            return ValueBytes != null && ValueBytes.Length >= 2 ? BitConverter.ToUInt16(ValueBytes, index * 2) : (ushort)0;
        }
        
        internal uint[] AsBigEndianUInt32Array()
		{
			if (ValueBytes == null)
				return BufferAllocator.CreateUInt32Array(0);

			int num = ValueBytes.Length / 4;
			uint[] buffer = BufferAllocator.CreateUInt32Array(num);

			for (int i = 0; i < num; i++)
			{
				buffer[i] = GetBigEndianUInt32At(i);
			}
			return buffer;
		}

		internal uint GetBigEndianUInt32At(int index)
		{
			if (ValueBytes == null || ValueBytes.Length < 4)
				return 0;

            // The first 16-bit word becomes the high half: words 0x0001 and 0x0002 give
            // 0x00010002.
            return ((uint)BitConverter.ToUInt16(ValueBytes, index * 4) << 16) + BitConverter.ToUInt16(ValueBytes, index * 4 + 2);
		}

		internal ushort FirstUInt16()
		{
			return GetUInt16At(0);
		}

		internal uint[] AsUInt32Array()
		{
			int num = ValueBytes.Length / 4;
			uint[] buffer = BufferAllocator.CreateUInt32Array(num);

			for (int i = 0; i < num; i++)
			{
				buffer[i] = GetUInt32At(i);
			}
			return buffer;
		}

		internal uint GetUInt32At(int index)
		{
			if (ValueBytes == null || ValueBytes.Length < 4)
				return 0;

            // index counts 32-bit values, so index 1 reads bytes 4 to 7.
            return BitConverter.ToUInt32(ValueBytes, index * 4);
		}

		internal uint FirstUInt32()
		{
			return GetUInt32At(0);
		}

		internal short[] AsInt16Array()
		{
			int num = ValueBytes.Length / 2;
			short[] buffer = BufferAllocator.CreateInt16Array(num);

			for (int i = 0; i < num; i++)
			{
				buffer[i] = GetInt16At(i);
			}
			return buffer;
		}

		internal short GetInt16At(int index)
		{
			if (ValueBytes == null || ValueBytes.Length < 2)
				return 0;

			return BitConverter.ToInt16(ValueBytes, index * 2);
		}
		
		internal short FirstInt16()
		{
			return GetInt16At(0);
		}

		internal int[] AsInt32Array()
		{
			int num = ValueBytes.Length / 4;
			int[] buffer = BufferAllocator.CreateInt32Array(num);

			for (int i = 0; i < num; i++)
			{
				buffer[i] = GetInt32At(i);
			}
			return buffer;
		}

		internal int GetInt32At(int index)
		{
			if (ValueBytes == null || ValueBytes.Length < 4)
				return 0;

            return BitConverter.ToInt32(ValueBytes, index * 4);
		}
		
		internal int FirstInt32()
		{
			return GetInt32At(0);
		}
    }
}
