/*
 * Holds shared layout constants and per-instance header fields for records that pair a 16-bit
 * flags word with timestamps.
 */
using System;

internal abstract class TimestampedFlags
{
	public const int HeaderSize = 8;
	protected const int FlagsSize = 4;
	/// <summary>
	/// The masks split a 16-bit word: ValueMask keeps the low 14 bits, and TypeMask keeps the top
	/// 2, which TypeShift moves down to a value from 0 to 3.
	/// </summary>
	protected const int ValueMask = 16383;
	protected const int TypeMask = 49152;
	protected const int ReservedBit = 2048;
	protected const int TypeShift = 14;

	internal const int MinimumLength = 4;
	internal const int PayloadOffset = 6;
	internal const int ExtendedSize = 8;
	internal const int BaseMonth = 10;

	/// <summary>
	/// Built from BaseMonth, so changing that constant moves this shared date for every instance.
	/// </summary>
	internal static DateTime EpochDate = new DateTime(2007, BaseMonth, 1);

	internal DateTime LastUpdated;
	internal ushort Flags;
	internal ushort Counter;
	internal ushort Checksum;
	internal DateTime CreatedAt = DateTime.MinValue;
}
