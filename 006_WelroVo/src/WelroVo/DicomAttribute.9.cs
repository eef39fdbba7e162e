/*
 * Turns an attribute's value into display text, converts a sequence value into a
 * DicomDataSetCollection, and holds small private helper types. FormatValue picks one rendering by
 * checking, in order, null, the pixel data tag, sequence and unknown VRs, multi-valued content,
 * and then single-valued VRs, so an earlier match wins over a later one. ToDataSetCollection
 * writes its result back into the sequence field, so later calls and FormatValue both see the
 * converted collection. The frame buffer, frame and copier classes work in threes: a copier reads
 * its own source array and writes one plane at a time into the buffer its frame points to,
 * starting at the frame's offset.
 */
using System;
using System.Text;
using WelroVo.Enums;

namespace WelroVo
{
	public partial class DicomAttribute : IDisposable
	{
        /// <summary>
        /// The delegate that can be used to implement a delayed data load.
        /// </summary>
		public delegate byte[] DelayedDataRoutine(DicomDataSet ds);

        /// <summary>
        /// Pixel data is recognised by group and element together and is summarised as a fixed
        /// label instead of being formatted value by value.
        /// </summary>
        private const ushort PixelDataGroup = 0x7FE0;
        private const ushort PixelDataElement = 0x0010;

        /// <summary>
        /// Each VR constant is compared with ValueRepresentation as a 16-bit code, and FormatValue
        /// uses these comparisons to choose a rendering.
        /// </summary>
        private const ushort VrAT = 0x4154;
        private const ushort VrDA = 0x4441;
        private const ushort VrOL = 0x4F4C;
        private const ushort VrSL = 0x534C;
        private const ushort VrSQ = 0x5351;
        private const ushort VrSS = 0x5353;
        private const ushort VrTM = 0x544D;
        private const ushort VrUI = 0x5549;
        private const ushort VrUL = 0x554C;
        private const ushort VrUN = 0x554E;
        private const ushort VrUS = 0x5553;

        /// <summary>
        /// Converts a <see cref="Keyword"/> to its defined VM.
        /// </summary>
        /// <param name="Keyword"><see cref="Keyword"/></param>
        /// <returns>The VM of the <see cref="Keyword"/></returns>
        public static string DefinedVM(Keyword Keyword) => CDataDict.FindVM(Keyword, null);

        /// <summary>
        /// Converts a <see cref="Keyword"/> to its defined VR.
        /// </summary>
        /// <param name="Keyword"><see cref="Keyword"/></param>
        /// <returns>The VR of the <see cref="Keyword"/></returns>
        public static string DefinedVR(Keyword Keyword) => CDataDict.FindVR(Keyword, null)?.ToString();

        /// <summary>
        /// Returns one display string. dateFormat and timeFormat receive Value as {0} and String as
        /// {1}, and integerFormat receives Value as {0}.
        /// </summary>
        internal string FormatValue(string integerFormat, string dateFormat, string timeFormat)
        {
            if (IsNull)
                return "{null}";

            if (GroupNumber == PixelDataGroup && ElementNumber == PixelDataElement)
                return "Pixel data";

            // A sequence is summarised with a count only when it is already a
            // DicomDataSetCollection; other sequence types get a generic label.
            if (ValueRepresentation == VrSQ)
            {
                if (sequence == null)
                    return "Sequence";

                if (sequence is DicomDataSetCollection)
                    return string.Format("Sequence of {0} datasets", (sequence as DicomDataSetCollection).Count);

                return "Sequence of datasets";
            }

            if (ValueRepresentation == VrUN)
            {
                // Shows at most the first 10 bytes as two-digit hex. With 12 raw bytes, shown is
                // 10 and "..." marks that 2 more were left out.
                int length = RawBytes.Length;
                var text = new StringBuilder(string.Format("Unknown data type : {0} bytes : ", length));

                if (length > 0)
                {
                    int shown = Math.Min(length, 10);
                    text.Append(" (");

                    for (int i = 0; i < shown; i++)
                    {
                        text.Append(RawBytes[i].ToString("X2"));

                        if (i != length - 1)
                            text.Append(", ");
                    }

                    if (length != shown)
                        text.Append("...");

                    text.Append(")");
                }

                return text.ToString();
            }

            // Multi-valued content that is not an Array falls back to its own ToString.
            if (IsMultiple)
            {
                var values = Value as Array;

                if (values == null)
                    return Value.ToString();

                int count = values.Length;
                var text = new StringBuilder(string.Format("Array of {0} elements", count));

                if (count > 0)
                {
                    // Lists at most 5 items, so an array of 8 lists 5 and ends with "...". AT
                    // items are cast to uint and shown as tags, and null items are shown as
                    // {null}.
                    int shown = Math.Min(count, 5);
                    text.Append(" (");

                    for (int i = 0; i < shown; i++)
                    {
                        object item = values.GetValue(i);

                        if (item == null)
                            text.Append("{null}");
                        else if (ValueRepresentation == VrAT)
                            text.Append(FormatTag((uint)item));
                        else
                            text.Append(item);

                        if (i != count - 1)
                            text.Append(", ");
                    }

                    if (count != shown)
                        text.Append("...");

                    text.Append(")");
                }

                return text.ToString();
            }

            if (ValueRepresentation == VrAT)
                return FormatTag((uint)Value);

            if (ValueRepresentation == VrDA)
                return string.Format(dateFormat, Value, String);

            if (ValueRepresentation == VrTM)
                return string.Format(timeFormat, Value, String);

            // A UID found in DicomGlobal.uidNames is followed by its registered name in
            // parentheses. A UID that is not found falls through to the plain text further down.
            if (ValueRepresentation == VrUI && DicomGlobal.uidNames.ContainsKey(Value.ToString()))
                return string.Concat(Value, " (", DicomGlobal.uidNames[Value.ToString()], ")");

            // Reached only by values the branches above did not handle, so an empty string stands
            // for a missing single value.
            if (Value == null)
                return "";

            // US, UL, OL, SS and SL go through integerFormat only when a format is given.
            if (integerFormat != "" && (ValueRepresentation == VrUS
                || ValueRepresentation == VrUL
                || ValueRepresentation == VrOL
                || ValueRepresentation == VrSS
                || ValueRepresentation == VrSL))
                return string.Format(integerFormat, Value);

            return Value.ToString();
        }

		/// <summary>
		/// Returns null when there is no sequence, returns the existing instance when it is already
		/// a collection, and otherwise returns a copy built item by item.
		/// </summary>
		internal DicomDataSetCollection ToDataSetCollection()
		{
			DicomDataSetCollection dscReturnValue;

			if (sequence == null)
			{
				return null;
			}
			else if (sequence is DicomDataSetCollection)
			{
				return (DicomDataSetCollection)sequence;
			}
			else
			{
				dscReturnValue = new DicomDataSetCollection();

				// foreach casts each item to DicomDataSet, so an item of any other type throws
				// InvalidCastException.
				foreach (DicomDataSet ds in sequence)
				{
					dscReturnValue.Add(ds);
				}

				// Storing the copy makes later calls return this same instance, so changes made to
				// it become what the attribute holds.
				sequence = dscReturnValue;
			}

			return dscReturnValue;
		}

        /// <summary>
        /// A DicomAttribute subclass whose Exists always reports false.
        /// </summary>
        private class AttributeLookup : DicomAttribute
        {
            internal AttributeLookup() : base(null)
            {
            }

            public override bool Exists => false;
        }

        /// <summary>
        /// Destination for ByteFrameCopier. CopyPlane treats Bytes as Depth blocks of Width*Height
        /// entries each.
        /// </summary>
        private sealed class ByteFrameBuffer
        {
            public byte[] Bytes;
            public FrameDimensions Shape;
        }

        /// <summary>
        /// Width, Height and Depth are shared by a buffer and its copier to compute both the source
        /// and the destination indices.
        /// </summary>
        private sealed class FrameDimensions
        {
            public int Width;
            public int Height;
            public int Depth;
        }

        private sealed class ByteFrame
        {
            /// <summary>
            /// Offset is added to every destination index that the copier writes for this frame.
            /// </summary>
            public int Offset;
            public ByteFrameBuffer Source;
        }

        private sealed class ByteFrameCopier
        {
            public byte[] Bytes;
            public ByteFrame Frame;

            /// <summary>
            /// Copies Width values of one plane, reading with stride Depth and writing with stride
            /// Height. With Width 4, Height 3, Depth 2, plane 1 and Offset 0, source indices 1, 3,
            /// 5 and 7 go to destination indices 12, 15, 18 and 21.
            /// </summary>
            internal void CopyPlane(int plane)
            {
                FrameDimensions shape = Frame.Source.Shape;

                for (int i = 0; i < shape.Width; i++)
                {
                    Frame.Source.Bytes[plane * shape.Width * shape.Height + i * shape.Height + Frame.Offset] = Bytes[i * shape.Depth + plane];
                }
            }
        }

        private sealed class UShortFrameBuffer
        {
            public ushort[] Values;
            public FrameDimensions Shape;
        }

        private sealed class UShortFrame
        {
            public int Offset;
            public UShortFrameBuffer Source;
        }

        private sealed class UShortFrameCopier
        {
            public ushort[] Values;
            public UShortFrame Frame;

            /// <summary>
            /// Uses the same index pattern as ByteFrameCopier.CopyPlane, for ushort values.
            /// </summary>
            internal void CopyPlane(int plane)
            {
                FrameDimensions shape = Frame.Source.Shape;

                for (int i = 0; i < shape.Width; i++)
                {
                    Frame.Source.Values[plane * shape.Width * shape.Height + i * shape.Height + Frame.Offset] = Values[i * shape.Depth + plane];
                }
            }
        }

        private sealed class UIntFrameBuffer
        {
            public uint[] Values;
            public FrameDimensions Shape;
        }

        private sealed class UIntFrame
        {
            public int Offset;
            public UIntFrameBuffer Source;
        }

        private sealed class UIntFrameCopier
        {
            public uint[] Values;
            public UIntFrame Frame;

            /// <summary>
            /// Uses the same index pattern as ByteFrameCopier.CopyPlane, for uint values.
            /// </summary>
            internal void CopyPlane(int plane)
            {
                FrameDimensions shape = Frame.Source.Shape;

                for (int i = 0; i < shape.Width; i++)
                {
                    Frame.Source.Values[plane * shape.Width * shape.Height + i * shape.Height + Frame.Offset] = Values[i * shape.Depth + plane];
                }
            }
        }
    }
}
