/*
 * Converts a DICOM attribute's stored value into typed results: both ends of a hyphen-separated
 * date range, a hex tag label, 3D vectors, person-name parts, and arrays of 16- and 32-bit
 * integers read from the raw ValueBytes. The integer readers come in pairs: each array builder
 * sizes its result from the byte length and calls the matching single-value reader once per index.
 * Cloning and Dispose both handle the pixels field, so a deep clone reopens its own pixel source
 * and disposal releases it. GetPixelBytes joins every frame of a data set into one contiguous
 * buffer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;
namespace WelroVo
{
	public partial class DicomAttribute : IDisposable
	{
		/// <summary>
		/// Start of a range value such as "A-B": only the text before the first hyphen is parsed.
		/// Empty values, a leading hyphen (open start) or a non-date parse all give
		/// DicomGlobal.MinimumDateTime.
		/// </summary>
		public System.DateTime DateTimeFrom
		{
			get
			{
				string text = this.String;
				if (this.IsEmpty)
				{
					return DicomGlobal.MinimumDateTime;
				}
				if (text.StartsWith("-"))
				{
					return DicomGlobal.MinimumDateTime;
				}
				int num = text.IndexOf("-");
				object value;
				if (num == -1)
				{
					value = this.ParseValue(text, this.VRType);
				}
				else
				{
					value = this.ParseValue(text.Substring(0, num), this.VRType);
				}
				if (!(value is System.DateTime))
				{
					return DicomGlobal.MinimumDateTime;
				}
				return (System.DateTime)value;
			}
		}

		/// <summary>
		/// End of the range: the text after the first hyphen is parsed, or the whole text if there
		/// is no hyphen. Empty values, a trailing hyphen (open end) or a non-date parse give
		/// DicomGlobal.MaximumDateTime.
		/// </summary>
		public System.DateTime DateTimeTo
		{
			get
			{
				string text = this.String;
				if (this.IsEmpty)
				{
					return DicomGlobal.MaximumDateTime;
				}
				if (text.EndsWith("-"))
				{
					return DicomGlobal.MaximumDateTime;
				}
				int num = text.IndexOf("-");
				object value;
				if (num == -1)
				{
					value = this.ParseValue(text, this.VRType);
				}
				else
				{
					value = this.ParseValue(text.Substring(num + 1), this.VRType);
				}
				if (!(value is System.DateTime))
				{
					return DicomGlobal.MaximumDateTime;
				}
				return (System.DateTime)value;
			}
		}

		/// <summary>
		/// Holds any caller object in objectValue and never reads it itself.
		/// </summary>
		public object Tag
		{
			get
			{
				return this.objectValue;
			}
			set
			{
				this.objectValue = value;
			}
		}

		/// <summary>
		/// Four-digit uppercase hex, so group 8 and element 0x10 give "(0008,0010)".
		/// </summary>
		internal string Tags
		{
			get
			{
				return string.Concat(new string[]
				{
					"(",
					this.Group2.ToString("X4"),
					",",
					this.Element2.ToString("X4"),
					")"
				});
			}
		}

		/// <summary>
		/// The field is set to null after disposal, so a second call does nothing.
		/// </summary>
		public void Dispose()
		{
			if (this.pixels != null)
			{
				this.pixels.Dispose();
				this.pixels = null;
			}
		}

		/// <summary>
		/// Frames are read with 1-based numbers, and frame i is copied to offset i *
		/// NativeFrameLength. Each frame, and any replaced frame left after plane reordering, is
		/// disposed once its bytes are copied.
		/// </summary>
		internal static byte[] GetPixelBytes(DicomDataSet bk)
		{
			uint nativeFrameLength = bk.NativeFrameLength;
			int frameCount = bk.FrameCount;
			byte[] array = new byte[(long)((ulong)nativeFrameLength * (ulong)((long)frameCount))];
			for (int num2 = 0; num2 < bk.FrameCount; num2++)
			{
				global::PixelFrame frame = bk.Pixels.ReadSignedFrame(num2 + 1, bk, new PixelRequest(PixelRequest.asl, 1f, RequestType.Synchronous, num2 + 1, bk.Planes), true);
				if (bk.ShouldBe422)
				{
					global::PixelFrame reordered = PixelDataReader.ReorderPlanes(nativeFrameLength, frame, bk);
					frame.Dispose();
					frame = reordered;
				}
				System.Buffer.BlockCopy(frame.x(), 0, array, (int)((long)num2 * (long)nativeFrameLength), (int)nativeFrameLength);
				frame.Dispose();
			}
			return array;
		}

		private static MissingAttribute CreatePlaceholder()
		{
			return new MissingAttribute();
		}

		/// <summary>
		/// Reads three values starting at index A_0, for example indices 3, 4 and 5 when A_0 is 3.
		/// </summary>
		internal System.Windows.Media.Media3D.Vector3D GetVector(int A_0)
		{
			float[] array = new float[3];
			for (int num = 0; num < 3; num++)
			{
				array[num] = DicomUtilities.ParseFloat(this.GetValueAt(A_0 + num));
			}
			return new System.Windows.Media.Media3D.Vector3D((double)array[0], (double)array[1], (double)array[2]);
		}

		/// <summary>
		/// Only the text before the first "=" is used; appending "=" makes IndexOf find a match
		/// even when none is present. Components are split on commas if any appear, otherwise on
		/// '^'. The padding guarantees at least four parts, so "X^Y" yields A_4="X", A_2="Y" and
		/// empty A_3 and A_1.
		/// </summary>
		private void SplitPersonName(string A_0, ref string A_1, ref string A_2, ref string A_3, ref string A_4)
		{
			int num = (A_0 + "=").IndexOf("=");
			string text = A_0.Substring(0, num);
			text = text.Trim();
			string[] array;
			if (text.IndexOf(",") < 0)
			{
				array = (text + "^^^^^").Split(new char[]
				{
					'^'
				});
			}
			else
			{
				array = (text + ",,,,,").Split(new char[]
				{
					','
				});
			}
			A_4 = array[0];
			A_2 = array[1];
			A_3 = array[2];
			A_1 = array[3];
			A_4 = A_4.Trim();
			A_2 = A_2.Trim();
			A_3 = A_3.Trim();
			A_1 = A_1.Trim();
		}

		/// <summary>
		/// If A_0 is false, the copy shares the value bytes, sequence, pixels and DataSet with the
		/// original. A deep copy duplicates each of these that is present and attaches the copy to
		/// A_1.
		/// </summary>
		internal DicomAttribute CloneAttribute(bool A_0, DicomDataSet A_1)
		{
			DicomAttribute dicomAttribute2 = base.MemberwiseClone() as DicomAttribute;
			if (!A_0)
			{
				return dicomAttribute2;
			}
			if (this.ValueBytes != null)
			{
				dicomAttribute2.ValueBytes = dicomAttribute2.ValueBytes.Clone() as byte[];
			}
			if (this.sequence != null)
			{
				dicomAttribute2.sequence = (IEnumerable<DicomDataSet>)(dicomAttribute2.ToSequenceCollection().Clone(A_0) as DicomDataSetCollection);
			}
			if (this.pixels != null)
			{
				dicomAttribute2.pixels = dicomAttribute2.pixels.Reopen(A_0);
			}
			dicomAttribute2.DataSet = A_1;
			return dicomAttribute2;
		}

		/// <summary>
		/// The count is the byte length divided by 2, so an odd trailing byte is ignored.
		/// </summary>
		internal ushort[] GetUInt16Array()
		{
			int size = this.ValueBytes.Length / 2;
			ushort[] array = DicomUtilities.CreateUShortArray((long)size);
			for (int num2 = 0; num2 < size; num2++)
			{
				array[num2] = this.GetUInt16At(num2);
			}
			return array;
		}

		internal ushort GetUInt16At(int A_0)
		{
			if (this.ValueBytes == null)
			{
				return 0;
			}
			if (this.ValueBytes.Length >= 2)
			{
				return BitConverter.ToUInt16(this.ValueBytes, A_0 * 2);
			}
			return 0;
		}

		/// <summary>
		/// Returns an empty array when there are no bytes.
		/// </summary>
		internal uint[] GetUInt32Array()
		{
			if (this.ValueBytes == null)
			{
				return DicomUtilities.CreateUIntArray(0L);
			}
			int num4 = this.ValueBytes.Length / 4;
			uint[] array = DicomUtilities.CreateUIntArray((long)num4);
			for (int num2 = 0; num2 < num4; num2++)
			{
				array[num2] = this.GetUInt32At(num2);
			}
			return array;
		}

		internal uint GetUInt32At(int A_0)
		{
			if (this.ValueBytes == null)
			{
				return 0u;
			}
			if (this.ValueBytes.Length >= 4)
			{
				// Builds the value from two 16-bit reads, with the first placed in the high half:
				// halves reading 1 and 2 give 65538. GetUInt32Values reads the same bytes as a
				// single 32-bit integer instead.
				return (uint)((int)BitConverter.ToUInt16(this.ValueBytes, A_0 * 4) << 16) + (uint)BitConverter.ToUInt16(this.ValueBytes, A_0 * 4 + 2);
			}
			return 0u;
		}

		internal ushort GetFirstUInt16()
		{
			return this.GetUInt16At(0);
		}

		internal uint[] GetUInt32Values()
		{
			int size = this.ValueBytes.Length / 4;
			uint[] array = DicomUtilities.CreateUIntArray((long)size);
			for (int num2 = 0; num2 < size; num2++)
			{
				array[num2] = this.ReadUInt32At(num2);
			}
			return array;
		}

		/// <summary>
		/// Reads the value directly with BitConverter.ToUInt32 at byte offset A_0 * 4, using the
		/// machine's byte order.
		/// </summary>
		internal uint ReadUInt32At(int A_0)
		{
			if (this.ValueBytes == null)
			{
				return 0u;
			}
			if (this.ValueBytes.Length >= 4)
			{
				return BitConverter.ToUInt32(this.ValueBytes, A_0 * 4);
			}
			return 0u;
		}

		internal uint GetFirstUInt32()
		{
			return this.ReadUInt32At(0);
		}

		/// <summary>
		/// Signed counterpart of GetUInt16Array, with two bytes per element.
		/// </summary>
		internal short[] GetInt16Array()
		{
			int num3 = this.ValueBytes.Length / 2;
			short[] array = DicomUtilities.CreateShortArray((long)num3);
			for (int num2 = 0; num2 < num3; num2++)
			{
				array[num2] = this.GetInt16At(num2);
			}
			return array;
		}

		internal short GetInt16At(int A_0)
		{
			if (this.ValueBytes == null)
			{
				return 0;
			}
			if (this.ValueBytes.Length >= 2)
			{
				return BitConverter.ToInt16(this.ValueBytes, A_0 * 2);
			}
			return 0;
		}

		internal short GetFirstInt16()
		{
			return this.GetInt16At(0);
		}

		/// <summary>
		/// Signed 32-bit counterpart, with four bytes per element read by GetInt32At.
		/// </summary>
		internal int[] GetInt32Array()
		{
			int num3 = this.ValueBytes.Length / 4;
			int[] array = DicomUtilities.CreateIntArray((long)num3);
			for (int num2 = 0; num2 < num3; num2++)
			{
				array[num2] = this.GetInt32At(num2);
			}
			return array;
		}

		internal int GetInt32At(int A_0)
		{
			if (this.ValueBytes == null)
			{
				return 0;
			}
			if (this.ValueBytes.Length >= 4)
			{
				return BitConverter.ToInt32(this.ValueBytes, A_0 * 4);
			}
			return 0;
		}

		internal int GetFirstInt32()
		{
			return this.GetInt32At(0);
		}
	}
}
