/*
 * Abstract base holding shared header constants and per-record flag, sequence, checksum and
 * timestamp fields.
 */
using System;

internal abstract class RecordHeader
{
	public const int DefaultTtl = 8;

	protected const int HeaderSize = 4;

	protected const int MaxSequenceMask = 16383;

	/// <summary>
	/// FlagMask and MaxSequenceMask cover disjoint bits of a 16-bit value: the top two and the low
	/// fourteen.
	/// </summary>
	protected const int FlagMask = 49152;

	protected const int MaxPayloadSize = 2048;

	protected const int FixedFieldLength = 14;

	internal const int MinorVersion = 4;

	internal const int MajorVersion = 6;

	internal const int StatusSize = 8;

	internal const int EpochMonth = 10;

	/// <summary>
	/// Built from EpochMonth, so changing that constant moves this reference date.
	/// </summary>
	internal static DateTime Epoch = new DateTime(2007, EpochMonth, 1);

	internal DateTime LastUpdated;

	internal ushort Flags;

	internal ushort Sequence;

	internal ushort Checksum;

	internal DateTime CreatedAt = DateTime.MinValue;
}
