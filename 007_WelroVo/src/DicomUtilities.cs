/*
 * Static helpers shared across the library: positioned, stream-locked reads of byte, 16-bit and
 * 32-bit arrays; loading of a 32-bit or 64-bit assembly from a set of folders; GDI+ geometry for
 * pens, matrices, sizes and content alignment; and small math and network helpers. The array
 * readers each lock on the stream itself for the whole seek-and-read, so callers sharing one
 * stream can't interleave positions. GetAlignedPoint relies on GetAlignmentFactors to turn an
 * alignment into fractions of a rectangle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

internal static partial class DicomUtilities
{
    /// <summary>
    /// Absolute tolerance, so 1.0 and 1.0009 count as equal while 1.0 and 1.002 do not.
    /// </summary>
    private const float Epsilon = 0.001f;

    public const int MillisecondsPerSecond = 1000;

    public const int UnitValue = 1;

    /// <summary>
    /// The single shared lock that GetGdiLock hands out when GDI operations are set to be
    /// serialized.
    /// </summary>
    private static readonly object gdiLock = new object();

    internal static object cachedLock;

    private static int instanceCount;

    internal static Font CachedFont;

    internal static object CacheLock;

    internal static object GetGdiLock()
    {
        // With the setting off, a fresh object is returned, so a lock taken on it excludes no
        // other caller.
        if (DicomGlobal.LockGdiOperations)
        {
            return DicomUtilities.gdiLock;
        }
        return new object();
    }

    public static Encoding AsciiEncoding()
    {
        return Encoding.ASCII;
    }

    internal static float GetMiterWidth(this Pen pen)
    {
        // For miter joins the result is half the miter limit times the VectorConverter.d value,
        // e.g. limit 10 and value 2 give 10; other joins return that value unchanged.
        if (pen.LineJoin == LineJoin.MiterClipped || pen.LineJoin == LineJoin.Miter)
        {
            return pen.MiterLimit * (float)VectorConverter.d(pen) / 2f;
        }
        return (float)VectorConverter.d(pen);
    }

    internal static string FormatRefCount(IntPtr pointer)
    {
        int num;
        if (pointer != IntPtr.Zero)
        {
            // Marshal.Release returns the count after releasing, so pairing it with AddRef leaves
            // the object as it was and yields its current count; a zero pointer gives "-1".
            Marshal.AddRef(pointer);
            num = Marshal.Release(pointer);
        }
        else
        {
            num = -1;
        }
        return num.ToString();
    }

    internal static PointF GetAlignedPoint(this RectangleF rectangle, ContentAlignment alignment)
    {
        // For example, a rectangle at X 10 with width 100 and MiddleCenter gives factors (0.5,
        // 0.5) and an X of 60.
        SizeF sizeF = DicomUtilities.GetAlignmentFactors(alignment);
        return new PointF(rectangle.X + rectangle.Width * sizeF.Width, rectangle.Y + rectangle.Height * sizeF.Height);
    }

    internal static bool IsIdentity(this Matrix matrix)
    {
        float[] elements = matrix.Elements;
        // Elements are in the order m11, m12, m21, m22, dx, dy; the comparison is exact, with no
        // tolerance.
        return elements[0] == 1f && elements[1] == 0f && elements[2] == 0f && elements[3] == 1f && elements[4] == 0f && elements[5] == 0f;
    }

    internal static Assembly LoadPlatformAssembly(string registryName, string assembly32, string assembly64, string platformFolder, bool required)
    {
        string regString = DicomGlobal.GetRegString(registryName, DicomGlobal.AssemblyDirectory);
        string fileName;
        List<string> list;
        // A pointer size of 8 means a 64-bit process, which picks the 64-bit file name and folder
        // suffixes.
        if (IntPtr.Size == 8)
        {
            fileName = assembly64;
            list = new List<string>
            {
                "",
                "x64",
                platformFolder,
                platformFolder + "64",
                platformFolder + "_x64"
            };
        }
        else
        {
            fileName = assembly32;
            list = new List<string>
            {
                "",
                "x86",
                platformFolder,
                platformFolder + "32",
                platformFolder + "_x86"
            };
        }
        // Folders are tried in list order under the registry or default directory, and the first
        // existing file is loaded; the empty entry checks the directory itself first.
        foreach (string path in list)
        {
            string text2 = Path.Combine(regString, Path.Combine(path, fileName));
            if (File.Exists(text2))
            {
                Logger.Log((Loggable)null, LogLevel.L_DEBUG, "Loading assembly - " + text2);
                return Assembly.LoadFrom(text2);
            }
        }
        // When no candidate exists, optional assemblies give null and required ones throw with the
        // file name.
        if (!required)
        {
            return null;
        }
        throw new Exception("Missing assembly - " + fileName);
    }

    internal static byte[] ReadBytesAt(this Stream stream, long position, uint count)
    {
        byte[] result = DicomUtilities.CreateByteArray((long)count);
        object obj = stream;
        bool flag = false;
        try
        {
            Monitor.Enter(obj, ref flag);
            stream.Seek(position, SeekOrigin.Begin);
            // A single Read must return the full count; any short read throws DicomException 504
            // rather than retrying.
            if (stream.Read(result, 0, (int)count) != (long)((ulong)count))
            {
                throw new DicomException(504);
            }
        }
        finally
        {
            if (flag)
            {
                Monitor.Exit(obj);
            }
        }
        return result;
    }

    internal static ushort[] ReadUInt16ArrayAt(this Stream stream, long position, uint count)
    {
        ushort[] array = DicomUtilities.CreateUShortArray((long)count);
        int num = 0;
        object obj = stream;
        bool flag = false;
        try
        {
            Monitor.Enter(obj, ref flag);
            stream.Seek(position, SeekOrigin.Begin);
            // The scratch buffer holds at least 64 KiB, the largest chunk read per pass.
            byte[] array2 = DicomUtilities.CreateByteArray((long)Math.Max(65536U, count * 2U));
            uint num2 = count * 2U;
            // Counts here are bytes: for 40000 values, 80000 bytes are read as 65536 then 14464,
            // and BlockCopy places each chunk at byte offset num in the result, in machine byte
            // order.
            while (num2 != 0U)
            {
                int num3 = Math.Min((int)num2, 65536);
                if (stream.Read(array2, 0, num3) != num3)
                {
                    throw new DicomException(504);
                }
                Buffer.BlockCopy(array2, 0, array, num, num3);
                num += num3;
                num2 -= (uint)num3;
            }
        }
        finally
        {
            if (flag)
            {
                Monitor.Exit(obj);
            }
        }
        return array;
    }

    internal static bool NotApproximatelyEqual(float first, float second)
    {
        return Math.Abs(first - second) > Epsilon;
    }

    internal static uint[] ReadUInt32ArrayAt(this Stream stream, long position, uint count)
    {
        uint[] array = DicomUtilities.CreateUIntArray((long)count);
        int num = 0;
        object obj = stream;
        bool flag = false;
        try
        {
            Monitor.Enter(obj, ref flag);
            stream.Seek(position, SeekOrigin.Begin);
            byte[] array2 = DicomUtilities.CreateByteArray((long)Math.Max(65536U, count * 2U));
            // Each value takes four bytes, so the loop moves count times 4 bytes in chunks of at
            // most 64 KiB.
            uint num2 = count * 4U;
            while (num2 != 0U)
            {
                int num3 = Math.Min((int)num2, 65536);
                if (stream.Read(array2, 0, num3) != num3)
                {
                    throw new DicomException(504);
                }
                Buffer.BlockCopy(array2, 0, array, num, num3);
                num += num3;
                num2 -= (uint)num3;
            }
        }
        finally
        {
            if (flag)
            {
                Monitor.Exit(obj);
            }
        }
        return array;
    }

    internal static Stream ReopenFileStream(Stream stream)
    {
        // Only a named file that still exists on disk is reopened; the new read-only stream has
        // its own position and belongs to the caller, while any other stream comes back as the
        // same instance.
        if (stream is FileStream && !string.IsNullOrEmpty(((FileStream)stream).Name) && File.Exists(((FileStream)stream).Name))
        {
            return new FileStream((stream as FileStream).Name, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        return stream;
    }

    internal static IPAddress GetAnyAddress(AddressFamily family)
    {
        if (family == AddressFamily.InterNetwork)
        {
            return IPAddress.Any;
        }
        if (family == AddressFamily.InterNetworkV6)
        {
            return IPAddress.IPv6Any;
        }
        // Families other than IPv4 and IPv6 throw DicomException 553.
        throw new DicomException(553);
    }

    public static int GetShiftForScale(float scale)
    {
        if (scale >= 1f)
        {
            return 0;
        }
        // The reciprocal is truncated before the log, so scale 0.25 gives 4 and a shift of 2, and
        // 0.3 gives 3 and a shift of 1.
        return DicomUtilities.Log2Int((int)(1f / scale));
    }

    public static int Log2Int(int value)
    {
        byte b = 0;
        // Counts right shifts until the value reaches 1, giving floor(log2): 10 gives 3; zero and
        // negatives give 0.
        while (value > 1)
        {
            b += 1;
            value >>= 1;
        }
        return (int)b;
    }

    public static int Log2Long(long value)
    {
        byte b = 0;
        while (value > 1L)
        {
            b += 1;
            value >>= 1;
        }
        return (int)b;
    }

    public static int Log2UInt(uint value)
    {
        byte b = 0;
        while (value > 1u)
        {
            b += 1;
            value >>= 1;
        }
        return (int)b;
    }

    internal static float GetDiagonal(this SizeF size)
    {
        return (float)Math.Sqrt((double)(size.Width * size.Width + size.Height * size.Height));
    }

    internal static SizeF GetAlignmentFactors(ContentAlignment alignment)
    {
        float x = 0f;
        // Center flags give a horizontal factor of 0.5 and right flags give 1; left stays 0.
        if ((alignment & (ContentAlignment.TopCenter | ContentAlignment.MiddleCenter | ContentAlignment.BottomCenter)) != 0)
        {
            x = 0.5f;
        }
        if ((alignment & (ContentAlignment.TopRight | ContentAlignment.MiddleRight | ContentAlignment.BottomRight)) != 0)
        {
            x = 1f;
        }
        float y = 0f;
        // Middle rows give a vertical factor of 0.5 and bottom rows give 1; top stays 0.
        if ((alignment & (ContentAlignment.MiddleLeft | ContentAlignment.MiddleCenter | ContentAlignment.MiddleRight)) != 0)
        {
            y = 0.5f;
        }
        if ((alignment & (ContentAlignment.BottomLeft | ContentAlignment.BottomCenter | ContentAlignment.BottomRight)) != 0)
        {
            y = 1f;
        }
        return new SizeF(x, y);
    }
}
