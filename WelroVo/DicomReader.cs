using System.IO;
using System.Globalization;
using WelroVo.Enums;

/// <summary>
/// Provides culture invariant number formatting and little-endian stream reading helpers
/// </summary>
internal static class DicomReader
{
    /// <summary>
    /// Return the object formatted culture invariantly
    /// </summary>
    public static string ToFormattedString(this float aValue, string afmt)
    {
        // An invalid format string makes ToString throw; the catch falls back to the default
        // invariant format so formatting never fails on a bad format.
        try
        {
            // A null or empty format uses default formatting, still invariant, so the output never
            // depends on the thread culture.
            if (string.IsNullOrEmpty(afmt))
                return aValue.ToString(NumberFormatInfo.InvariantInfo);
            return aValue.ToString(afmt, NumberFormatInfo.InvariantInfo);
        }
        catch
        {
        }
        return aValue.ToString(NumberFormatInfo.InvariantInfo);
    }

    /// <summary>
    /// Return the object formatted culture invariantly
    /// </summary>
    public static string ToFormattedString(this double aValue, string afmt)
    {
        // An invalid format string makes ToString throw; the catch falls back to the default
        // invariant format.
        try
        {
            if (string.IsNullOrEmpty(afmt))
                return aValue.ToString(NumberFormatInfo.InvariantInfo);
            return aValue.ToString(afmt, NumberFormatInfo.InvariantInfo);
        }
        catch
        {
        }
        return aValue.ToString(NumberFormatInfo.InvariantInfo);
    }
    /// <summary>
    /// Read a 16-bit unsigned integer from the stream
    /// </summary>
    public static ushort ReadUInt16(this Stream aStream)
    {
        byte low = (byte)aStream.ReadByte();
        byte high = (byte)aStream.ReadByte();
        // Little-endian: the first byte read is the low byte. For example, bytes 0x34, 0x12 give
        // 0x1234.
        return (ushort)(low | (high << 8));
    }

    /// <summary>
    /// Read a 32-bit unsigned integer from the stream
    /// </summary>
    public static uint ReadUInt32(this Stream aStream)
    {
        byte b0 = (byte)aStream.ReadByte();
        byte b1 = (byte)aStream.ReadByte();
        byte b2 = (byte)aStream.ReadByte();
        byte b3 = (byte)aStream.ReadByte();
        // The first byte read is least significant. For example, bytes 01 02 03 04 give
        // 0x04030201.
        return b0 | (((uint)b1) << 8) | (((uint)b2) << 16) | (((uint)b3) << 24);
    }
}
