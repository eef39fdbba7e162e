/*
 * Abstract base for record headers, holding shared size, mask and version constants, a class-wide
 * base date, and per-header timestamps, flags, count and size.
 */
using System;

internal abstract class RecordHeader
{
	public const int SmallSize = 8;
	protected const int FlagsSize = 4;
	/// <summary>
	/// The 0x3FFF mask keeps the low 14 bits and 0xC000 keeps the top two bits of a 16-bit value,
	/// so together they split it without overlap.
	/// </summary>
	protected const int LengthMask = 0x3FFF;
	protected const int TypeMask = 0xC000;
	protected const int ExtendedFlag = 0x800;
	protected const int ReservedBits = 14;
	internal const int FormatVersion = 4;
	internal const int HeaderVersion = 6;
	internal const int PageSizeBits = 8;
	internal const int BaseMonth = 10;

		internal static DateTime BaseDate;
		internal DateTime CreatedAt;
		internal ushort RecordFlags;
		internal ushort RecordCount;
		internal ushort RecordSize;
		internal DateTime LastModified = DateTime.MinValue;

		protected RecordHeader()
		{
		}

		/// <summary>
		/// Sets BaseDate once, before any use of the class, from BaseMonth.
		/// </summary>
		static RecordHeader()
		{
			RecordHeader.BaseDate = new DateTime(2007, BaseMonth, 1);
		}

}
