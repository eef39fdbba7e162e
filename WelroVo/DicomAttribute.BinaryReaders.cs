using System;
using System.Windows.Media.Media3D;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
    /// <summary>
    /// Attribute within a dataset
    /// </summary>
    public partial class DicomAttribute : System.IDisposable
    {
        /// <summary>
        /// Returns the raw value of the attribute; for pixel data the decoded frame arrays are returned
        /// </summary>
        public Array RawData
        {
            get
            {
                // Pixel data (7FE0,0010) with a pixel provider returns decoded frame arrays rather
                // than the stored bytes, so callers get one array per frame.
                if (_Group == 0x7fe0 && _Element == 0x0010 && DataSet.Pixels != null)
                {
                    return DataSet.Pixels.GetFrameArrays(DataSet);
                }

                return this.data;
            }
        }

        /// <summary>
        /// **DEPRECATED**: Start of the date/time range held by the attribute.
        /// </summary>
        /// <returns>A `DateTime` object representing the parsed start date and time.</returns>
        [Obsolete("DateTimeFrom is deprecated, please use DataValue instead.")]
        public DateTime DateTimeFrom
        {
            get
            {
                // A dirty attribute returns the open lower bound instead of parsing a value that
                // may be stale.
                if (this.IsDirty)
                {
                    return DicomGlobal.MinimumDateTime;
                }

                string value = this.String;
                int index = -1;

                object result;
                // A value starting with "-" has no start date, so the range is open below.
                if (value.StartsWith("-"))
                {
                    return DicomGlobal.MinimumDateTime;
                }

                // Without "-" the whole value is one date and serves as both start and end; with
                // "-" only the text before it is parsed.
                index = value.IndexOf("-");

                switch (index)
                {
                    case -1:
                        result = this.ParseValue(value, this.VRType);
                        break;
                    default:
                        result = this.ParseValue(value.Substring(0, index), this.VRType);
                        break;
                }

                // Any value that does not parse to a DateTime falls back to the minimum, so this
                // getter does not throw on bad text.
                if (result is DateTime)
                {
                    return (DateTime)result;
                }
                else
                {
                    return DicomGlobal.MinimumDateTime;
                }
            }
        }

        /// <summary>
        /// **DEPRECATED**: End of the date/time range held by the attribute.
        /// </summary>
        /// <remarks>
        /// This property is deprecated. Please use `DataValue` instead.
        /// </remarks>
        /// <returns>
        /// The object's end date and time.
        /// </returns>
        [Obsolete("DateTimeTo is deprecated, please use DataValue instead.")]
        public DateTime DateTimeTo
        {
            get
            {
                // Mirrors DateTimeFrom, but open or unparsable ends fall back to the maximum date.
                if (this.IsDirty)
                {
                    return DicomGlobal.MaximumDateTime;
                }

                string value = this.String;
                int index = -1;

                object result;
                // A trailing "-" means the range has no end.
                if (value.EndsWith("-"))
                {
                    return DicomGlobal.MaximumDateTime;
                }

                index = value.IndexOf("-");
                switch (index)
                {
                    case -1:
                        result = this.ParseValue(value, this.VRType);
                        break;
                    default:
                        // Only the text after the first "-" is parsed as the end date.
                        result = this.ParseValue(value.Substring(index + 1), this.VRType);
                        break;
                }

                if (result is DateTime)
                {
                    return (DateTime)result;
                }
                else
                {
                    return DicomGlobal.MaximumDateTime;
                }
            }
        }

        /// <summary>
        /// Gets the Tag property of the DicomAttribute class.
        /// </summary>
        /// <remarks>
        /// This property is deprecated. Use the Note property instead.
        /// </remarks>
        /// <returns>
        /// The value of the Tag property.
        /// </returns>
        [Obsolete("Tag is deprecated, please use Note instead.")]
        public object Tag
        {
            get
            {
                return this.pendingValue;
            }

            set
            {
                this.pendingValue = value;
            }
        }

        /// <summary>
        /// Gets the Tags property of the DicomAttribute class.
        /// </summary>
        ///
        /// <remarks>
        /// This property returns a string representing the Tags of the DicomAttribute class.
        /// </remarks>
        ///
        /// <returns>
        /// The value of the Tags property.
        /// </returns>
        internal string Tags
        {
            get
            {
                // Formats the tag as four-digit hex group and element, e.g. group 0x10 and element
                // 0x20 give "(0010,0020)".
                return "(" + this._Group.ToString("X4") + "," + this._Element.ToString("X4") + ")";
            }
        }

        /// <summary>
        /// A Dispose function to dispose of unmanaged resources
        /// </summary>
        /// <remarks>
        /// This method disposes of any unmanaged resources held by the object.
        /// </remarks>
        public void Dispose()
        {
            if (this.pixels != null)
            {
                this.pixels.Dispose();
                // Cleared after disposal so a second Dispose call does nothing.
                this.pixels = null;
            }
        }

        /// <summary>
        /// Copies the native pixel bytes of every frame of the data set into one buffer.
        /// </summary>
        /// <param name="dataset">The DICOM data set containing the pixel data.</param>
        /// <returns>A byte array containing the pixel bytes of all frames.</returns>
        internal static byte[] ExtractPixelBytes(DicomDataSet dataset)
        {
            uint length = dataset.NativeFrameLength;
            // Buffer size is computed in 64-bit so frame length times frame count cannot wrap;
            // e.g. 4 frames of 1000 bytes give 4000 bytes, with frame i at offset i * 1000.
            byte[] B = new byte[length * dataset.FrameCount];
            for (int i = 0; i < dataset.FrameCount; i++)
            {
                PixelData2 temp = null;
                PixelDataProvider raw = dataset.Pixels;
                if (raw != null)
                {
                    // Frames are decoded one at a time with 1-based frame numbers, so loop index i
                    // maps to frame i + 1 at full scale.
                    temp = raw.DecodeMixedWidth(i + 1, dataset, new PixelRequest(PixelRequest.UnitBounds, 1f, RequestType.Synchronous, i + 1, dataset.Planes), true);
                }

                // A frame that cannot be decoded is skipped, leaving its slot in the buffer as
                // zeros rather than failing the whole extract.
                if (temp == null)
                {
                    continue;
                }

                // The reordered copy replaces the decoded frame, and the decoded frame is disposed
                // first so only one buffer per frame stays alive.
                if (dataset.ShouldBe422)
                {
                    PixelData2 temp2 = PixelDataProvider.ReorderPixelBytes(length, temp, dataset);
                    temp.Dispose();
                    temp = temp2;
                }

                // Exactly one native frame length is copied per frame, so the decoded bytes must
                // hold at least that many or BlockCopy throws.
                System.Buffer.BlockCopy(temp.Bytes, 0, B, (int)(i * length), (int)length);
                temp.Dispose();
            }

            return B;
        }

        private static Holder CreateHolder()
        {
            return new Holder();
        }

        internal Vector3D ReadVector3D(int index)
        {
            var value = new float[3];

            for (int i = 0; i < 3; i++)
            {
                // Reads three consecutive values starting at index, so the attribute needs index +
                // 3 values. Parsing uses the invariant culture, which keeps the decimal point
                // format fixed.
                value[i] = DicomHelpers.ParseFloatInvariant(this.GetValueAt(index + i));
            }

            return new Vector3D(value[0], value[1], value[2]);
        }

        internal DicomAttribute CloneFor(bool bit, DicomDataSet dataset)
        {
            // The shallow clone shares data, sequence and pixels with this attribute. When bit is
            // false it also keeps the old owning data set.
            var clone = MemberwiseClone() as DicomAttribute;

            if (!bit)
            {
                return clone;
            }

            // Only one payload is deep-copied, checked in order: bytes, then sequence, then
            // pixels.
            if (this.data != null)
            {
                clone.data = this.data.Clone() as byte[];
            }
            else if (this.sequence != null)
            {
                // The sequence is cloned in depth so nested data sets are not shared with the
                // source.
                clone.sequence = clone.ToDataSetCollection().Clone(bit) as DicomDataSetCollection;
            }
            else if (this.pixels != null)
            {
                clone.pixels = this.pixels.Wrap(bit);
            }

            // Only a deep clone is moved to the target data set.
            clone.DataSet = dataset;

            return clone;
        }

        internal ushort[] ReadUInt16Array()
        {
            // An odd trailing byte is ignored. A null buffer throws here, unlike the single-value
            // readers.
            int n = this.data.Length / 2;
            ushort[] values = DicomHelpers.CreateUShortArray(n);
            for (int i = 0; i < n; i++)
            {
                values[i] = this.ReadUInt16At(i);
            }

            return values;
        }

        internal uint[] ReadBigEndianUInt32Array()
        {
            // Missing data gives an empty array rather than null.
            if (this.data == null)
            {
                return DicomHelpers.CreateUIntArray(0);
            }

            int n = this.data.Length / 4;
            uint[] values = DicomHelpers.CreateUIntArray(n);
            for (int i = 0; i < n; i++)
            {
                values[i] = this.ReadBigEndianUInt32(i);
            }

            return values;
        }

        internal uint ReadBigEndianUInt32(int index)
        {
            if (this.data == null)
            {
                return 0;
            }

            // Only a buffer shorter than one value returns 0; an index past the end of a longer
            // buffer still throws from BitConverter.
            if (this.data.Length < 4)
            {
                return 0;
            }

            // The 4-byte value is built from two 16-bit halves, first half high. Each half is read
            // in machine byte order, e.g. halves 0x0001 and 0x0002 give 0x00010002.
            return ((uint)(System.BitConverter.ToUInt16(this.data, index * 4) << 16) + System.BitConverter.ToUInt16(this.data, (index * 4) + 2));
        }

        /// <summary>
        /// Read the 16-bit unsigned value from the buffer
        /// </summary>
        /// <returns>An ushort representing the 16-bit unsigned value.</returns>
        internal ushort ReadUInt16()
        {
            return this.ReadUInt16At(0);
        }

        /// <summary>
        /// Reads a 16-bit unsigned integer from the specified index in the data array.
        /// </summary>
        /// <param name="index">The index of the data array.</param>
        /// <returns>The 16-bit unsigned integer read from the specified index in the data array.</returns>
        internal ushort ReadUInt16At(int index)
        {
            if (this.data == null)
            {
                return 0;
            }

            if (this.data.Length < 2)
            {
                return 0;
            }

            return System.BitConverter.ToUInt16(this.data, index * 2);
        }

        internal uint[] ReadUInt32Array()
        {
            // Any leftover bytes beyond a multiple of 4 are dropped.
            int n = this.data.Length / 4;
            uint[] values = DicomHelpers.CreateUIntArray(n);
            for (int i = 0; i < n; i++)
            {
                values[i] = this.ReadUInt32At(i);
            }

            return values;
        }

        internal uint ReadUInt32At(int index)
        {
            if (this.data == null)
            {
                return 0;
            }

            if (this.data.Length < 4)
            {
                return 0;
            }

            return System.BitConverter.ToUInt32(this.data, index * 4);
        }

        /// <summary>
        /// Retrieves the unsigned 32-bit integer value from the data stream.
        /// </summary>
        internal uint ReadUInt32()
        {
            return this.ReadUInt32At(0);
        }

        internal short[] ReadInt16Array()
        {
            int n = this.data.Length / 2;
            short[] values = DicomHelpers.CreateShortArray(n);
            for (int i = 0; i < n; i++)
            {
                values[i] = this.ReadInt16At(i);
            }

            return values;
        }

        internal short ReadInt16At(int index)
        {
            if (this.data == null)
            {
                return 0;
            }

            if (this.data.Length < 2)
            {
                return 0;
            }

            return System.BitConverter.ToInt16(this.data, index * 2);
        }

        internal short ReadInt16()
        {
            return this.ReadInt16At(0);
        }

        internal int[] ReadInt32Array()
        {
            int n = this.data.Length / 4;
            int[] values = DicomHelpers.CreateIntArray(n);
            for (int i = 0; i < n; i++)
            {
                values[i] = this.GetInt32At(i);
            }

            return values;
        }
    }
}
