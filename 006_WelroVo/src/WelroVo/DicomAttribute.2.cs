/*
 * Adds the value accessors, raw-memory readers, cloning and disposal for a DICOM attribute. Most
 * value queries go through the parent data set, because a value's representation and meaning can
 * depend on that set. The typed readers use RawBytes directly; each indexed reader returns 0 when
 * the buffer is null or too short for a single value. Range properties split a "lower-upper" value
 * at its first hyphen, and an open or unparsable side becomes the global minimum or maximum.
 * Disposal only releases the pixel object.
 */
#region ================== NAMESPACES
using System;
using WelroVo;
using WelroVo.Internal;
#endregion

namespace WelroVo
{
    /// <summary>This class manages a DICOM attribute.</summary>
    public partial class DicomAttribute : IDisposable
    {
        #region ================== PROPERTIES
        /// <summary>Determines whether or not the attribute has a value.</summary>
        public bool IsNull { get {
            // The checks run in order: no stored value, then the shared EmptyAttribute, then
            // string representations, where text that trims to nothing also counts as null.
            if(HasNoValue) return true;
            if (this == EmptyAttribute) return true;
            if (GetVrForDataSet(ParentDataSet).isString) return GetTrimmedString(ParentDataSet) == "";
            return false; } }

        /// <summary>Gets the number of items stored in this attribute (not the VM or the length).</summary>
        internal int Count { get {
            if (HasNoValue) return 0;
            // Values are separated by backslashes, so "A\B\C" gives 3.
            return String.Trim().Split('\\').Length; } }
        
        /// <summary>Gets the first or default value for this attribute in its native data type.</summary>
        public object Value { get { return this[0]; } }

        /// <summary>Gets the attribute value at the supplied index in its native data type.</summary>
        public object this[int Index] { get { return GetValue(Index, ParentDataSet, false); } }

        /// <summary>Determines whether or not the attribute has more than one value.</summary>
        public bool IsMultiple { get { return ShouldSkipVr(ValueRepresentation, ParentDataSet); } }

        /// <summary>Determines if this is a private DICOM attribute.</summary>
        public bool IsPrivate { get { return ((Group & 1) > 0); } }

        /// <summary>Gets the description of this attribute.</summary>
        public string Description
        {
            get
            {
                // Element 0000 in any group is reported as Group Length without a dictionary
                // lookup, for example (0008,0000).
                if (ElementNumber == 0) return "Group Length";
                return CDataDict.FindDescription(GroupNumber, ElementNumber, ParentDataSet);
            }
        }

        /// <summary>Gets the DICOM value multiplicity of this attribute.</summary>
        public int VM { get { return Convert.ToInt32(GetValue(-1, null, false)); } }

        /// <summary>Gets the raw data of this attribute as a one-dimensional array.</summary>
        public System.Array RawData
        {
            get
            {
                // (7FE0,0010) is the DICOM Pixel Data element. When the data set holds a pixel
                // object, the frames come from it rather than from the stored bytes.
                if (GroupNumber == 0x7fe0 && ElementNumber == 0x10 && ParentDataSet.Pixels != null) return ParentDataSet.Pixels.GetFrames(ParentDataSet);
                return RawBytes;
            }
        }

        /// <summary>Gets the lower DateTime value for this attribute.</summary>
        public DateTime DateTimeFrom { get {
            string val = String;
            if (HasNoValue) return DicomGlobal.MinimumDateTime;
            // A leading hyphen means an open lower bound, as in "-B".
            if (val.StartsWith("-")) return DicomGlobal.MinimumDateTime;
            // For "A-B" the lower bound is parsed from "A"; a value with no hyphen is parsed
            // whole, so it is both bounds.
            int ix = val.IndexOf("-");
            object dt;
            if (ix == -1) dt = ParseValue(val, ValueRepresentation);
            else dt = ParseValue(val.Substring(0, ix), ValueRepresentation);
            // Any parse result that is not a DateTime falls back to the minimum.
            if(dt is DateTime) return (DateTime) dt;
            return DicomGlobal.MinimumDateTime;
        } }

        /// <summary>Gets the upper DateTime value for this attribute.</summary>
        public DateTime DateTimeTo { get {
            string val = String;
            if (HasNoValue) return DicomGlobal.MaximumDateTime;
            // A trailing hyphen, as in "A-", means an open upper bound.
            if (val.EndsWith("-")) return DicomGlobal.MaximumDateTime;
            int ix = val.IndexOf("-");
            object dt;
            if (ix == -1) dt = ParseValue(val, ValueRepresentation);
            else dt = ParseValue(val.Substring(ix + 1), ValueRepresentation);
            if(dt is DateTime) return (DateTime) dt;
            return DicomGlobal.MaximumDateTime;
        } }

        /// <summary>Gets or sets the tag value for this attribute.</summary>
        public object Tag
        {
            get
            {
                // The tag is stored in the cachedValue field.
                return cachedValue;
            }
            set
            {
                cachedValue = value;
            }
        }

        /// <summary>Gets the tag of this attribute in textual form: (0008,0020).</summary>
        internal string Tags
        {
            get {
                // X4 pads to four uppercase hex digits, so group 8 and element 0x20 give
                // "(0008,0020)".
                return "(" + GroupNumber.ToString("X4") + "," + ElementNumber.ToString("X4") + ")";
            }
        }

        /// <summary>Disposes of managed and unmanaged memory resources used in this attribute.</summary>
        public void Dispose()
        {
            if (pixels == null) return;
            // Let's free up our memory here
            pixels.Dispose();
            // Clearing the reference makes a second Dispose return early.
            pixels = null;
        }
        #endregion

        #region ================== METHODS
        /// <summary>
        /// Decodes every frame of the data set into one contiguous buffer, with each frame taking
        /// NativeFrameLength bytes.
        /// </summary>
        internal static byte[] BuildPixelBytes(DicomDataSet ds)
        {
            byte[] bytes;

            uint fl = ds.NativeFrameLength;
            int fc = ds.FrameCount;
            // The multiplication is done in long, so the product is not computed in 32-bit int.
            // For example, fl = 1000 and fc = 3 give 3000 bytes.
            bytes = new byte[(long)fl * fc];
            for (int frame = 0; frame < ds.FrameCount; frame++)
            {
                // Frame numbers passed to Retrieve are 1-based. Each frame is requested
                // synchronously at unit bounds and scale 1.0.
                PixelImageData image = ds.Pixels.Retrieve(frame + 1, ds, new PixelRequest(PixelRequest.UnitBounds, 1.0f, Enums.RequestType.Synchronous, frame + 1, ds.Planes), true);
                if (ds.ShouldBe422)
                {
                    // The converted image replaces the original, and the original is disposed
                    // first.
                    PixelImageData converted = PixelDataDecoder.Make422Image(fl, image, ds);
                    image.Dispose();
                    image = converted;
                }
                // Frame n lands at offset n * fl, so frame 2 with fl = 1000 starts at byte 2000.
                Buffer.BlockCopy(image.ByteData(), 0, bytes, (int)(frame * (long)fl), (int)fl);
                image.Dispose();
            }
            return bytes;
        }

        private static AttributeLookup CreateLookup()
        {
            return new AttributeLookup();
        }

        internal System.Windows.Media.Media3D.Vector3D GetVector3D(int firstIndex)
        {
            float[] f = new float[3];
            // Reads three consecutive values starting at firstIndex and parses each as a float.
            for (int i = 0; i < 3; i++) f[i] = ImageUtilities.ParseFloat(GetValueAt(firstIndex + i));
            return new System.Windows.Media.Media3D.Vector3D(f[0], f[1], f[2]);
        }

        private void SplitPersonName(string personName, ref string prefix, ref string givenName, ref string middleName, ref string familyName)
        {
            // Appending "=" makes sure parts[0] exists. Only the text before the first "=" is
            // used.
            var parts = (personName + "=").Split('=');
            var name = parts[0];
            name = name.Trim();

            if (name.IndexOf(",") >= 0)
            {
                // A comma-separated name is read as family, given, middle and prefix. The extra
                // commas pad the array, so indexes 0 to 3 exist even for a single name.
                var subParts = (name + ",,,,,").Split(',');
                familyName = subParts[0];
                givenName = subParts[1];
                middleName = subParts[2];
                prefix = subParts[3];
            }
            else
            {
                // Caret form follows the DICOM PN order, so "A^B" gives family "A", given "B", and
                // empty middle name and prefix.
                var subParts = (name + "^^^^^").Split('^');
                familyName = subParts[0];
                givenName = subParts[1];
                middleName = subParts[2];
                prefix = subParts[3];
            }

            // Now trim all of them
            familyName = familyName.Trim();
            givenName = givenName.Trim();
            middleName = middleName.Trim();
            prefix = prefix.Trim();
        }

        internal DicomAttribute CloneAttribute(bool deep, DicomDataSet newDataSet)
        {
            // MemberwiseClone copies only references, so a shallow clone shares RawBytes, the
            // sequence, the pixels and the parent data set with the original.
            var newAttr = MemberwiseClone() as DicomAttribute;
            if (deep)
            {
                // A deep clone replaces each shared reference with its own copy.
                if (RawBytes != null) newAttr.RawBytes = newAttr.RawBytes.Clone() as byte[];
                if (sequence != null) newAttr.sequence = newAttr.ToDataSetCollection().Clone(deep) as DicomDataSetCollection;
                if (pixels != null) newAttr.pixels = newAttr.pixels.Duplicate(deep);
                // Only a deep clone is moved to newDataSet. A shallow clone keeps the original
                // parent.
                newAttr.ParentDataSet = newDataSet;
            }
            return newAttr;
        }

        #region ============ DIRECT MEMORY ACCESS
        internal ushort[] GetUInt16Array()
        {
            // RawBytes must be non-null here. A trailing odd byte is ignored, so 5 bytes give 2
            // values.
            int count = RawBytes.Length / 2;
            var values = ImageUtilities.NewUShortArray(count);
            for (int i = 0; i < count; i++) values[i] = GetUInt16(i);
            return values;
        }

        internal ushort GetUInt16(int Index)
        {
            if (RawBytes == null) return 0;
            if (RawBytes.Length < 2) return 0;
            // BitConverter reads in the machine's byte order. Index is counted in 16-bit units.
            return BitConverter.ToUInt16(RawBytes, Index * 2);
        }

        internal uint[] GetUInt32ArrayWordSwapped()
        {
            // A null buffer gives an empty array here.
            if (RawBytes == null) return ImageUtilities.NewUIntArray(0);
            int count = RawBytes.Length / 4;
            uint[] values = ImageUtilities.NewUIntArray(count);
            for(int i=0; i<count; i++) values[i] = GetUInt32Swapped(i);
            return values;
        }

        internal uint GetUInt32Swapped(int Index)
        {
            if (RawBytes == null) return 0;
            if (RawBytes.Length < 4) return 0;
            // The first 16-bit word becomes the high half. On a little-endian machine, bytes 01 00
            // 02 00 give words 1 and 2, which is 0x00010002 (65538).
            return (uint) (BitConverter.ToUInt16(RawBytes, Index * 4) << 16) + BitConverter.ToUInt16(RawBytes, Index * 4 + 2);
        }

        internal ushort GetFirstUInt16()
        {
            return GetUInt16(0);
        }

        internal uint[] GetUInt32Array()
        {
            // RawBytes must be non-null. Any bytes beyond a multiple of four are ignored.
            int count = RawBytes.Length / 4;
            var values = ImageUtilities.NewUIntArray(count);
            for (int i = 0; i < count; i++) values[i] = GetUInt32(i);
            return values;
        }

        internal uint GetUInt32(int Index)
        {
            if (RawBytes == null) return 0;
            if (RawBytes.Length < 4) return 0;
            // Index is counted in 32-bit units, in machine byte order.
            return BitConverter.ToUInt32(RawBytes, Index * 4);
        }

        internal uint GetFirstUInt32()
        {
            return GetUInt32(0);
        }

        internal short[] GetInt16Array()
        {
            // Same sizing rule as GetUInt16Array: two bytes per value, with any leftover byte
            // dropped.
            int count = RawBytes.Length / 2;
            var values = ImageUtilities.NewShortArray(count);
            for (int i = 0; i < count; i++) values[i] = GetInt16(i);
            return values;
        }

        internal short GetInt16(int Index)
        {
            if (RawBytes == null) return 0;
            if (RawBytes.Length < 2) return 0;
            // Returns 0 when fewer than two bytes are stored. Otherwise it reads a signed 16-bit
            // value at Index * 2.
            return BitConverter.ToInt16(RawBytes, Index * 2);
        }

        internal short GetFirstInt16()
        {
            return GetInt16(0);
        }

        internal int[] GetInt32Array()
        {
            // Four bytes per value. RawBytes must be non-null.
            int count = RawBytes.Length / 4;
            var values = ImageUtilities.NewIntArray(count);
            for (int i = 0; i < count; i++) values[i] = GetInt32(i);
            return values;
        }

        internal int GetInt32(int Index)
        {
            if (RawBytes == null) return 0;
            if (RawBytes.Length < 4) return 0;
            return BitConverter.ToInt32(RawBytes, Index * 4);
        }

        internal int GetFirstInt32()
        {
            // Returns 0 when fewer than four bytes are stored.
            return GetInt32(0);
        }
        #endregion
        #endregion
    }
}
