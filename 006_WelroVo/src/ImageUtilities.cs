/*
 * Static helpers shared across a DICOM imaging library: GDI+ geometry on points, rectangles and
 * affine matrices, angle conversion, locked seek-and-read on shared streams, conversions between
 * primitive arrays, transfer syntax and status classification, pixel extraction from GDI+ images,
 * and DICOM text formatting. Angles pass through ToDegrees, which negates and wraps into [0, 360),
 * so MatrixAngle, MeasureAngle and GetFlipAndRotation share that convention. The array converters
 * come in two kinds: element-wise casts that keep each value's low bits, and Buffer.BlockCopy ones
 * that reinterpret raw bytes in machine order, some wrapped in PooledArray. Shared state is a GDI
 * lock chosen by a global flag, a cached font under fontLock and an interlocked id counter; nested
 * types add a cache item, a weak-reference array pool and a fixed-seed xorshift generator.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;
using TransferSyntaxes = WelroVo.DicomUIDs.TransferSyntaxes;
using SOPClasses = WelroVo.DicomUIDs.SOPClasses;
using MetaSOPClasses = WelroVo.DicomUIDs.MetaSOPClasses;

internal static class ImageUtilities
{
    /// <summary>
    /// Absolute difference above which NotEqualWithTolerance treats two floats as different, so
    /// 1.0f and 1.0005f count as equal.
    /// </summary>
    private const float Tolerance = 0.001f;
    public const int DefaultTimeoutMs = 1000;
    public const int SingleStep = 1;

    private static readonly object gdiLock = new object();
    internal static object sharedLock = new object();
    /// <summary>
    /// Changed only through Interlocked.Increment in NextUniqueId; the low 16 bits of its value
    /// become the id.
    /// </summary>
    private static int uniqueIdCounter;
    /// <summary>
    /// One font shared by every GetCachedFont caller, guarded by fontLock and replaced whenever a
    /// different size is requested.
    /// </summary>
    internal static Font cachedFont;
    internal static object fontLock = new object();

    /// <summary>
    /// When DicomGlobal.LockGdiOperations is set, every caller gets the same gdiLock, so code that
    /// locks on it runs one thread at a time. Otherwise each call returns a new object, and locking
    /// on it never waits for another thread.
    /// </summary>
    internal static object GdiLock
    {
        get
        {
            if (DicomGlobal.LockGdiOperations)
            {
                return gdiLock;
            }

            return new object();
        }
    }

    public static Encoding DefaultEncoding
    {
        get { return Encoding.ASCII; }
    }

    /// <summary>
    /// How far a stroked line can reach past its path. With miter joins a corner spike can extend
    /// up to the miter limit times half the pen width, so a 4-unit pen with limit 10 gives 20;
    /// other joins return the full pen width.
    /// </summary>
    internal static float LineTolerance(this Pen pen)
    {
        if (pen.LineJoin == LineJoin.Miter || pen.LineJoin == LineJoin.MiterClipped)
        {
            return pen.MiterLimit * DrawingExtensions.GetPenWidth(pen) / 2f;
        }

        return DrawingExtensions.GetPenWidth(pen);
    }

    /// <summary>
    /// Reports a COM object's current reference count as text without changing it. AddRef raises
    /// the count by one, and Release lowers it again and returns the new value, which equals the
    /// count before the pair. A zero pointer gives "-1".
    /// </summary>
    internal static string ComReleaseCount(IntPtr pointer)
    {
        int count;
        if (pointer != IntPtr.Zero)
        {
            Marshal.AddRef(pointer);
            count = Marshal.Release(pointer);
        }
        else
        {
            count = -1;
        }

        return count.ToString();
    }

    /// <summary>
    /// Anchor point inside rect for an alignment, found by scaling width and height with
    /// AlignmentFactors: MiddleCenter on (0,0,100,50) gives (50,25), and TopLeft gives the
    /// rectangle's location.
    /// </summary>
    internal static PointF AlignmentPoint(this RectangleF rect, ContentAlignment alignment)
    {
        SizeF factors = AlignmentFactors(alignment);
        return new PointF(rect.X + rect.Width * factors.Width, rect.Y + rect.Height * factors.Height);
    }

    /// <summary>
    /// Exact comparison with the identity elements [1,0,0,1,0,0] (m11, m12, m21, m22, dx, dy) and
    /// no tolerance, so a matrix that differs only by rounding error counts as not identity.
    /// </summary>
    internal static bool HasIdentityElements(this Matrix matrix)
    {
        float[] elements = matrix.Elements;
        if (elements[0] != 1f || elements[1] != 0f || elements[2] != 0f || elements[3] != 1f || elements[4] != 0f)
        {
            return false;
        }

        return elements[5] == 0f;
    }

    /// <summary>
    /// Searches the directory that DicomGlobal.GetRegString returns for the registry value and
    /// DicomGlobal.AssemblyDirectory, looking for the file that matches the process bitness.
    /// Subfolders are tried in order and the first existing file is loaded. In a 64-bit process
    /// with prefix "lib" the order is the directory itself, then "x64", "lib", "lib64" and
    /// "lib_x64". When no file is found, the method returns null if not required and throws
    /// otherwise.
    /// </summary>
    internal static Assembly LoadAssembly(string registryValue, string x86FileName, string x64FileName, string folderPrefix, bool required)
    {
        string directory = DicomGlobal.GetRegString(registryValue, DicomGlobal.AssemblyDirectory);
        string fileName;
        List<string> subFolders;
        // IntPtr.Size is 8 only in a 64-bit process, so every other size takes the x86 file and
        // folder names.
        if (IntPtr.Size != 8)
        {
            fileName = x86FileName;
            subFolders = new List<string> { "", "x86", folderPrefix, folderPrefix + "32", folderPrefix + "_x86" };
        }
        else
        {
            fileName = x64FileName;
            subFolders = new List<string> { "", "x64", folderPrefix, folderPrefix + "64", folderPrefix + "_x64" };
        }

        foreach (string subFolder in subFolders)
        {
            // An empty subfolder makes Path.Combine yield just the file name, so the first
            // candidate sits directly in the directory.
            string path = Path.Combine(directory, Path.Combine(subFolder, fileName));
            if (File.Exists(path))
            {
                Logger.LogMessage((Loggable)null, LogLevel.L_DEBUG, "Loading assembly - " + path);
                return Assembly.LoadFrom(path);
            }
        }

        if (!required)
        {
            return null;
        }

        throw new Exception("Missing assembly - " + fileName);
    }

    /// <summary>
    /// Seek and Read run under a lock on the stream object itself, so other callers that also lock
    /// the stream cannot move its position between the two calls. Any read that returns fewer than
    /// count bytes throws DicomException 504, and the position is left after the bytes read.
    /// </summary>
    internal static byte[] ReadBytesLocked(this Stream stream, long position, uint count)
    {
        byte[] result = NewByteArray(count);
        lock (stream)
        {
            stream.Seek(position, SeekOrigin.Begin);
            if (stream.Read(result, 0, (int)count) != count)
            {
                throw new DicomException(504);
            }
        }

        return result;
    }

    /// <summary>
    /// Reads count 16-bit values in chunks of at most 64 KiB through a byte buffer and copies each
    /// chunk into the result at its byte offset, so the values keep the byte order they have in the
    /// stream. For 40000 values, 80000 bytes are read as 65536 and then 14464.
    /// </summary>
    internal static ushort[] ReadUShortsLocked(this Stream stream, long position, uint count)
    {
        ushort[] result = NewUShortArray(count);
        int offset = 0;
        lock (stream)
        {
            stream.Seek(position, SeekOrigin.Begin);
            // The buffer is never smaller than one 64 KiB chunk, so each Read below fits whatever
            // count is.
            byte[] buffer = NewByteArray(Math.Max(65536u, count * 2u));
            uint remaining = count * 2u;
            while (remaining != 0u)
            {
                int chunk = Math.Min((int)remaining, 65536);
                if (stream.Read(buffer, 0, chunk) != chunk)
                {
                    throw new DicomException(504);
                }

                // offset counts bytes, not elements, because Buffer.BlockCopy measures primitive
                // arrays in bytes.
                Buffer.BlockCopy(buffer, 0, result, offset, chunk);
                offset += chunk;
                remaining -= (uint)chunk;
            }
        }

        return result;
    }

    internal static bool NotEqualWithTolerance(float first, float second)
    {
        return Math.Abs(first - second) > Tolerance;
    }

    /// <summary>
    /// Same chunked, locked read as ReadUShortsLocked, but for 32-bit values, so count * 4 bytes
    /// are read: 20000 values take 80000 bytes, read as 65536 and then 14464.
    /// </summary>
    internal static uint[] ReadUIntsLocked(this Stream stream, long position, uint count)
    {
        uint[] result = NewUIntArray(count);
        int offset = 0;
        lock (stream)
        {
            stream.Seek(position, SeekOrigin.Begin);
            byte[] buffer = NewByteArray(Math.Max(65536u, count * 2u));
            uint remaining = count * 4u;
            while (remaining != 0u)
            {
                int chunk = Math.Min((int)remaining, 65536);
                if (stream.Read(buffer, 0, chunk) != chunk)
                {
                    throw new DicomException(504);
                }

                Buffer.BlockCopy(buffer, 0, result, offset, chunk);
                offset += chunk;
                remaining -= (uint)chunk;
            }
        }

        return result;
    }

    /// <summary>
    /// For a FileStream whose file still exists under its name, opens a second read-only handle on
    /// the same file with FileShare.Read, so reads through it keep their own position. Any other
    /// stream, or a file stream without a usable name, is returned as it is. A new object comes
    /// back only in the first case, and that FileStream stays open until it is disposed.
    /// </summary>
    internal static Stream ToFileStream(Stream stream)
    {
        FileStream fileStream = stream as FileStream;
        if (fileStream == null)
        {
            return stream;
        }

        if (string.IsNullOrEmpty(fileStream.Name))
        {
            return stream;
        }

        if (!File.Exists(fileStream.Name))
        {
            return stream;
        }

        return new FileStream(fileStream.Name, FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    internal static IPAddress AnyAddress(AddressFamily family)
    {
        switch (family)
        {
            case AddressFamily.InterNetwork:
                return IPAddress.Any;
            case AddressFamily.InterNetworkV6:
                return IPAddress.IPv6Any;
            default:
                throw new DicomException(553);
        }
    }

    /// <summary>
    /// Floor of log2(1/value) for values below 1, which is a count of halvings. 0.25 gives 1/0.25 =
    /// 4 and then 2, and 0.3 gives (int)3.33 = 3 and then 1. Values of 1 or more return 0.
    /// </summary>
    public static int ReciprocalLog2(float value)
    {
        if (value >= 1f)
        {
            return 0;
        }

        return Log2Int((int)(1f / value));
    }

    /// <summary>
    /// Floor of log2, found by counting right shifts until the value is 1 or less: 5 goes to 2 and
    /// then 1, giving 2, and 8 gives 3. Zero, one and negative inputs return 0. Log2Long and
    /// Log2UInt below use the same loop.
    /// </summary>
    public static int Log2Int(int value)
    {
        byte bits = 0;
        while (value > 1)
        {
            bits++;
            value >>= 1;
        }

        return bits;
    }

    public static int Log2Long(long value)
    {
        byte bits = 0;
        while (value > 1L)
        {
            bits++;
            value >>= 1;
        }

        return bits;
    }

    public static int Log2UInt(uint value)
    {
        byte bits = 0;
        while (value > 1u)
        {
            bits++;
            value >>= 1;
        }

        return bits;
    }

    /// <summary>
    /// Euclidean length of the size taken as a vector; MapRectangle uses it as the length of a
    /// mapped edge.
    /// </summary>
    internal static float Diagonal(this SizeF size)
    {
        return (float)Math.Sqrt(size.Width * size.Width + size.Height * size.Height);
    }

    /// <summary>
    /// Maps a ContentAlignment flag to fractions of width and height. The masks are sums of the
    /// enum's flags: 546 is TopCenter+MiddleCenter+BottomCenter (2+32+512), 1092 the three Right
    /// values (4+64+1024), 112 the Middle row (16+32+64) and 1792 the Bottom row (256+512+1024).
    /// Left and Top flags match no mask and keep 0.
    /// </summary>
    internal static SizeF AlignmentFactors(ContentAlignment alignment)
    {
        float horizontal = 0f;
        if (((int)alignment & 546) > 0)
        {
            horizontal = 0.5f;
        }

        if (((int)alignment & 1092) > 0)
        {
            horizontal = 1f;
        }

        float vertical = 0f;
        if (((int)alignment & 112) > 0)
        {
            vertical = 0.5f;
        }

        if (((int)alignment & 1792) > 0)
        {
            vertical = 1f;
        }

        return new SizeF(horizontal, vertical);
    }

    /// <summary>
    /// Returns clones, so the input matrices are left untouched. Each clone keeps its linear part.
    /// The first Append translation cancels its current offset and the second puts origin there, so
    /// an offset of (5,7) with origin (1,2) ends as (1,2).
    /// </summary>
    internal static Matrix[] Relocate(Matrix[] matrices, PointF origin)
    {
        Matrix[] result = new Matrix[matrices.Length];

        for (int j = 0; j < matrices.Length; j++)
        {
            result[j] = matrices[j].Clone();
            result[j].Translate(-result[j].OffsetX, -result[j].OffsetY, MatrixOrder.Append);
            result[j].Translate(origin.X, origin.Y, MatrixOrder.Append);
        }

        return result;
    }

    /// <summary>
    /// Case-insensitive lookup of a format name or an extension without its dot. "jpg" and "jpeg"
    /// share a format, as do "tif" and "tiff". Anything else throws DicomException 554 carrying the
    /// name.
    /// </summary>
    internal static ImageFormat ImageFormatOf(string name)
    {
        switch (name.ToLower())
        {
            case "bmp":
                return ImageFormat.Bmp;
            case "icon":
                return ImageFormat.Icon;
            case "jpeg":
            case "jpg":
                return ImageFormat.Jpeg;
            case "emf":
                return ImageFormat.Emf;
            case "exif":
                return ImageFormat.Exif;
            case "png":
                return ImageFormat.Png;
            case "gif":
                return ImageFormat.Gif;
            case "tiff":
            case "tif":
                return ImageFormat.Tiff;
            case "wmf":
                return ImageFormat.Wmf;
            default:
                throw new DicomException(554, name);
        }
    }

    /// <summary>
    /// Array factory that takes a long length. The byte, short, ushort, float, uint and int
    /// wrappers below all route through it.
    /// </summary>
    internal static T[] NewArray<T>(long length)
    {
        return new T[length];
    }

    internal static byte[] NewByteArray(long length)
    {
        return NewArray<byte>(length);
    }

    internal static short[] NewShortArray(long length)
    {
        return NewArray<short>(length);
    }

    internal static ushort[] NewUShortArray(long length)
    {
        return NewArray<ushort>(length);
    }

    internal static float[] NewFloatArray(long length)
    {
        return NewArray<float>(length);
    }

    internal static uint[] NewUIntArray(long length)
    {
        return NewArray<uint>(length);
    }

    internal static int[] NewIntArray(long length)
    {
        return NewArray<int>(length);
    }

    /// <summary>
    /// Forces text into a form that DicomAttribute.OidPattern accepts. Every character other than a
    /// digit or dot becomes '1', runs of dots collapse to one, and zeros right after a dot are
    /// dropped when a non-dot follows, so "1..007" becomes "1.7" and "1.00" becomes "1.0". The last
    /// character is then removed until the pattern matches and the length is at most 64.
    /// </summary>
    internal static string NormalizeDecimal(string value)
    {
        value = System.Text.RegularExpressions.Regex.Replace(value, "[^0-9.]", "1");
        value = System.Text.RegularExpressions.Regex.Replace(value, @"\.+", ".");
        value = System.Text.RegularExpressions.Regex.Replace(value, @"\.0+([^\.])", ".$1");

        while (!DicomAttribute.OidPattern.IsMatch(value) || value.Length > 64)
        {
            value = value.Substring(0, value.Length - 1);
        }

        return value;
    }

    /// <summary>
    /// Whole minutes between the fixed DateTime built below and the current local time, truncated
    /// toward zero.
    /// </summary>
    internal static int MinutesSince2000()
    {
        return (int)DateTime.Now.Subtract(new DateTime(2000, 1, 1)).TotalMinutes;
    }

    internal static RSACryptoServiceProvider NewRsaProvider()
    {
        return new RSACryptoServiceProvider();
    }

    /// <summary>
    /// Applies a GDI+ affine matrix by hand. Elements is [m11, m12, m21, m22, dx, dy], so x' =
    /// x*m11 + y*m21 + dx and y' = x*m12 + y*m22 + dy. The points are overwritten in place, and a
    /// translation of (3,4) moves (1,1) to (4,5).
    /// </summary>
    internal static void ApplyElements(Matrix matrix, PointF[] points)
    {
        float[] elements = matrix.Elements;

        for (int j = 0; j < points.Length; j++)
        {
            PointF point = points[j];
            float x = point.X * elements[0] + point.Y * elements[2] + elements[4];
            float y = point.X * elements[1] + point.Y * elements[3] + elements[5];
            // Both x and y are computed from the original point before either is written back, so
            // the y formula still sees the untransformed X.
            points[j].X = x;
            points[j].Y = y;
        }
    }

    /// <summary>
    /// Swaps the first and third samples of each pixel in place, turning RGB order into BGR and
    /// back. With one byte per sample, pixels are 3 bytes and bytes 0 and 2 swap. Otherwise pixels
    /// are 6 bytes and the 2-byte samples at 0-1 and 4-5 swap as pairs. A trailing piece shorter
    /// than a whole pixel is left alone.
    /// </summary>
    internal static void SwapRedBlue(byte[] data, int bytesPerSample, int length)
    {
        if (bytesPerSample == 1)
        {
            for (int i = 0; i < length - 2; i += 3)
            {
                byte swapped = data[i + 2];
                data[i + 2] = data[i];
                data[i] = swapped;
            }
        }
        else
        {
            for (int k = 0; k < length - 5; k += 6)
            {
                byte low = data[k + 4];
                byte high = data[k + 5];
                data[k + 4] = data[k];
                data[k + 5] = data[k + 1];
                data[k] = low;
                data[k + 1] = high;
            }
        }
    }

    /// <summary>
    /// Corners in the order top-left, top-right, bottom-right, bottom-left. MapRectangle relies on
    /// indices 0 and 2 being opposite corners and on index 1 sharing an edge with each.
    /// </summary>
    public static PointF[] Corners(this RectangleF rect)
    {
        return new PointF[]
        {
            rect.Location,
            new PointF(rect.Right, rect.Top),
            new PointF(rect.Right, rect.Bottom),
            new PointF(rect.Left, rect.Bottom)
        };
    }

    public static Point BottomRight(this Rectangle rect)
    {
        return new Point(rect.Right, rect.Bottom);
    }

    public static PointF BottomRight(this RectangleF rect)
    {
        return new PointF(rect.Right, rect.Bottom);
    }

    /// <summary>
    /// Saturates to 0..255, so -5 gives 0 and 300 gives 255.
    /// </summary>
    public static byte ClampToByte(int value)
    {
        if (value < 0)
        {
            return 0;
        }

        if (value > 255)
        {
            return 255;
        }

        return (byte)value;
    }

    /// <summary>
    /// When the DicomUid.c text of a uid starts with the GeneralPurposeWorklist meta class value,
    /// DicomUid.b of that value is returned instead, so longer uids under that prefix all map to
    /// it. Any other uid passes through unchanged.
    /// </summary>
    public static DicomUid ToWorklistUid(DicomUid uid)
    {
        if (DicomUid.c(uid).StartsWith((string)MetaSOPClasses.GeneralPurposeWorklist))
        {
            return DicomUid.b(MetaSOPClasses.GeneralPurposeWorklist.Value);
        }

        return uid;
    }

    public static Font CopyFont(Font font)
    {
        return new Font(font.Name, font.Size, font.Style);
    }

    /// <summary>
    /// Truncates toward zero, unlike RoundToPoint, so (1.7, -1.7) becomes (1, -1).
    /// </summary>
    public static Point PointFToPoint(PointF point)
    {
        return new Point((int)point.X, (int)point.Y);
    }

    public static Size SizeFToSize(SizeF size)
    {
        return new Size((int)size.Width, (int)size.Height);
    }

    public static Rectangle RectangleFToRectangle(RectangleF rect)
    {
        return new Rectangle((int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height);
    }

    public static double RoundDouble(double value)
    {
        return RoundTo(value, 0);
    }

    public static double RoundTo(double value, int digits)
    {
        return Math.Round(value, digits);
    }

    public static float RoundFloat(float value, int digits)
    {
        return (float)Math.Round(value, digits);
    }

    /// <summary>
    /// Snaps the four linear elements to steps of 1/precision by rounding. The two offsets are
    /// multiplied by scale, floored, and multiplied by scale again. With scale 1 and precision 100,
    /// 0.12345 becomes 0.12, offset 3.456 becomes 3.45 and offset -3.451 becomes -3.46. Math.Round
    /// sends halves to even, so 0.125 becomes 0.12.
    /// </summary>
    public static Matrix RoundMatrix(Matrix matrix, float scale, int precision)
    {
        float[] elements = NewFloatArray(6);
        for (int j = 0; j < 4; j++)
        {
            elements[j] = (float)RoundDouble(matrix.Elements[j] * precision) / precision;
        }

        for (int j = 4; j < 6; j++)
        {
            elements[j] = scale * (float)Math.Floor(scale * matrix.Elements[j] * precision) / precision;
        }

        return new Matrix(elements[0], elements[1], elements[2], elements[3], elements[4], elements[5]);
    }

    /// <summary>
    /// Adds 0.5 and truncates, which rounds halves up for positive values: 2.5 gives 3 and 2.4
    /// gives 2. Truncation goes toward zero, so -1.7 gives -1.
    /// </summary>
    public static Point RoundToPoint(PointF point)
    {
        return new Point((int)(point.X + .5f), (int)(point.Y + .5f));
    }

    public static Point TopLeft(Rectangle rect)
    {
        return new Point(rect.X, rect.Y);
    }

    public static PointF TopLeft(RectangleF rect)
    {
        return new PointF(rect.X, rect.Y);
    }

    public static bool IsGrayish(Color color)
    {
        if (color.R == color.G)
        {
            return color.B != color.G;
        }

        return true;
    }

    public static SizeF SizeToSizeF(Size size)
    {
        return new SizeF(size.Width, size.Height);
    }

    internal static void ValidateUid(string uid)
    {
        if (!DicomAttribute.OidPattern.IsMatch(uid))
        {
            throw new DicomException(454, uid);
        }
    }

    internal static void SetThreadName(Thread thread, string name)
    {
        thread.Name = name;
    }

    /// <summary>
    /// Returns the one shared sans-serif font. It is rebuilt only when none exists yet or its Size
    /// differs from the request, so every caller asking for the same size gets the same instance.
    /// </summary>
    internal static Font GetCachedFont(int size)
    {
        lock (fontLock)
        {
            if (cachedFont == null || cachedFont.Size != size)
            {
                cachedFont = new Font(FontFamily.GenericSansSerif, size, FontStyle.Regular);
            }

            return cachedFont;
        }
    }

    /// <summary>
    /// An empty rectangle, one with zero or negative width or height, is ignored rather than
    /// stretching the union toward its location. Two non-empty rectangles give the smallest box
    /// that holds both.
    /// </summary>
    public static RectangleF UnionWith(this RectangleF first, RectangleF second)
    {
        if (first.IsEmpty)
        {
            return second;
        }

        if (second.IsEmpty)
        {
            return first;
        }

        return RectangleF.Union(first, second);
    }

    /// <summary>
    /// Converts radians to degrees with the sign flipped and then wraps into [0, 360): π/2 gives
    /// -90 and then 270, and -π/2 gives 90. MatrixAngle and MeasureAngle report their angles
    /// through this, so their results share its sense and range.
    /// </summary>
    public static float ToDegrees(double radians)
    {
        return NormalizeAngle((float)(-radians * 180 / Math.PI));
    }

    public static double Cube(double value)
    {
        return value * value * value;
    }

    /// <summary>
    /// Three specific codes (0x0106, 0x0116 and 0x0107 in hex) count as warnings, and so does every
    /// code whose top hex digit is B (status &amp; 0xF000 == 0xB000). So 0xB007 qualifies and
    /// 0xA700 does not.
    /// </summary>
    public static bool IsWarningStatus(int status)
    {
        if (status == 262 || status == 278 || status == 263)
        {
            return true;
        }

        return (status & 61440) == 45056;
    }

    /// <summary>
    /// Zero, any code from 0xFF00 to 0xFFFF and any code IsWarningStatus accepts are not failures;
    /// everything else is. So 0xA700 is a failure, while 0xFF01 and 0xB000 are not.
    /// </summary>
    public static bool IsFailureStatus(int status)
    {
        if (status == 0)
        {
            return false;
        }

        if ((status & 65280) == 65280)
        {
            return false;
        }

        return !IsWarningStatus(status);
    }

    public static void Swap<T>(ref T first, ref T second)
    {
        T temp = first;
        first = second;
        second = temp;
    }

    /// <summary>
    /// Puts high in the upper 16 bits and low in the lower 16, so (0x0010, 0x0020) gives
    /// 0x00100020. KeywordGroup and KeywordElement below split a keyword value the same way.
    /// </summary>
    public static uint PackUInt(ushort high, ushort low)
    {
        return ((uint)high << 16) + low;
    }

    public static uint KeywordToUInt(Keyword keyword)
    {
        return (uint)keyword;
    }

    /// <summary>
    /// Element-wise widening, one int per byte, unlike the BlockCopy converters further down that
    /// reinterpret raw bytes.
    /// </summary>
    public static int[] BytesToInts(byte[] source)
    {
        int[] result = NewIntArray(source.Length);
        for (int j = 0; j < source.Length; j++)
            result[j] = source[j];

        return result;
    }

    /// <summary>
    /// Element-wise casts that keep only the low bits of each value, so 300 becomes 44 as a byte
    /// and 70000 becomes 4464 as a ushort. IntsToUShorts and UShortsToBytes below cast the same
    /// way.
    /// </summary>
    public static byte[] IntsToBytes(int[] source)
    {
        byte[] result = NewByteArray(source.Length);
        for (int j = 0; j < source.Length; j++)
            result[j] = (byte)source[j];

        return result;
    }

    public static ushort[] IntsToUShorts(int[] source)
    {
        ushort[] result = NewUShortArray(source.Length);
        for (int j = 0; j < source.Length; j++)
            result[j] = (ushort)source[j];

        return result;
    }

    public static byte[] UShortsToBytes(ushort[] source)
    {
        byte[] result = NewByteArray(source.Length);
        for (int j = 0; j < source.Length; j++)
            result[j] = (byte)source[j];

        return result;
    }

    /// <summary>
    /// Reinterprets rather than casts: each ushort contributes its two bytes in machine byte order,
    /// so the result is twice as long. The remaining BlockCopy converters work the same way and
    /// count their lengths in bytes.
    /// </summary>
    public static byte[] UShortsToBytesCopy(ushort[] source)
    {
        byte[] result = NewByteArray(source.Length * 2);
        Buffer.BlockCopy(source, 0, result, 0, source.Length * 2);
        return result;
    }

    /// <summary>
    /// Each pair of ushorts becomes one uint in memory order. The source length must be even,
    /// because the whole source is copied while the result holds only source.Length / 2 values;
    /// with an odd length BlockCopy throws ArgumentException.
    /// </summary>
    public static uint[] UShortsToUInts(ushort[] source)
    {
        uint[] result = NewUIntArray(source.Length / 2);
        Buffer.BlockCopy(source, 0, result, 0, source.Length * 2);
        return result;
    }

    public static byte[] IntsToBytesCopy(int[] source)
    {
        byte[] result = NewByteArray(source.Length * 4);
        Buffer.BlockCopy(source, 0, result, 0, source.Length * 4);
        return result;
    }

    public static ushort[] IntsToUShortsCopy(int[] source)
    {
        ushort[] result = NewUShortArray(source.Length * 2);
        Buffer.BlockCopy(source, 0, result, 0, source.Length * 4);
        return result;
    }

    /// <summary>
    /// The source length must be a multiple of 2 here, and of 4 for BytesToUInts. Otherwise the
    /// whole source does not fit the truncated result, and BlockCopy throws ArgumentException.
    /// </summary>
    public static ushort[] BytesToUShorts(byte[] source)
    {
        ushort[] result = NewUShortArray(source.Length / 2);
        Buffer.BlockCopy(source, 0, result, 0, source.Length);
        return result;
    }

    public static uint[] BytesToUInts(byte[] source)
    {
        uint[] result = NewUIntArray(source.Length / 4);
        Buffer.BlockCopy(source, 0, result, 0, source.Length);
        return result;
    }

    public static short[] BytesToShorts(byte[] source)
    {
        short[] result = NewShortArray(source.Length / 2);
        Buffer.BlockCopy(source, 0, result, 0, source.Length);
        return result;
    }

    /// <summary>
    /// Same reinterpretation as BytesToUShorts, but the bytes go into the Buffer of a PooledArray
    /// sized source.Length / 2. The pooled wrapper is returned, not the bare array, and the
    /// converters below follow this pattern.
    /// </summary>
    public static PooledArray<ushort> BytesToUShortBuffer(byte[] source)
    {
        PooledArray<ushort> pooled = new PooledArray<ushort>(source.Length / 2);
        ushort[] result = pooled.Buffer;
        Buffer.BlockCopy(source, 0, result, 0, source.Length);
        return pooled;
    }

    public static PooledArray<uint> BytesToUIntBuffer(byte[] source)
    {
        PooledArray<uint> pooled = new PooledArray<uint>(source.Length / 4);
        uint[] result = pooled.Buffer;
        Buffer.BlockCopy(source, 0, result, 0, source.Length);
        return pooled;
    }

    public static PooledArray<uint> UShortsToUIntBuffer(ushort[] source)
    {
        PooledArray<uint> pooled = new PooledArray<uint>(source.Length / 2);
        uint[] result = pooled.Buffer;
        Buffer.BlockCopy(source, 0, result, 0, source.Length * 2);
        return pooled;
    }

    public static PooledArray<byte> UShortsToByteBuffer(ushort[] source)
    {
        PooledArray<byte> pooled = new PooledArray<byte>(source.Length * 2);
        byte[] result = pooled.Buffer;
        Buffer.BlockCopy(source, 0, result, 0, source.Length * 2);
        return pooled;
    }

    public static PooledArray<byte> UIntsToByteBuffer(uint[] source)
    {
        PooledArray<byte> pooled = new PooledArray<byte>(source.Length * 4);
        byte[] result = pooled.Buffer;
        Buffer.BlockCopy(source, 0, result, 0, source.Length * 4);
        return pooled;
    }

    public static PooledArray<ushort> UIntsToUShortBuffer(uint[] source)
    {
        PooledArray<ushort> pooled = new PooledArray<ushort>(source.Length * 2);
        ushort[] result = pooled.Buffer;
        Buffer.BlockCopy(source, 0, result, 0, source.Length * 4);
        return pooled;
    }

    /// <summary>
    /// Counts every syntax other than the three uncompressed ones (implicit little endian, explicit
    /// little endian and explicit big endian) as encapsulated, provided the string is non-empty.
    /// null and "" return false, and an unknown syntax string returns true.
    /// </summary>
    public static bool IsEncapsulatedSyntax(string syntax)
    {
        if (syntax == (string)TransferSyntaxes.ImplicitVRLittleEndian
            || syntax == (string)TransferSyntaxes.ExplicitVRLittleEndian
            || syntax == (string)TransferSyntaxes.ExplicitVRBigEndian)
        {
            return false;
        }

        return !string.IsNullOrEmpty(syntax);
    }

    public static bool IsDeflatedSyntax(string syntax)
    {
        if (syntax == (string)TransferSyntaxes.DeflatedExplicitVRLittleEndian)
        {
            return true;
        }

        return syntax == (string)TransferSyntaxes.JPIPReferencedDeflate;
    }

    /// <summary>
    /// Maps each deflated syntax to the syntax it wraps. Pair it with IsDeflatedSyntax, because any
    /// other string throws ArgumentException.
    /// </summary>
    public static string DeflatedToPlain(string syntax)
    {
        if (syntax == (string)TransferSyntaxes.DeflatedExplicitVRLittleEndian)
        {
            return (string)TransferSyntaxes.ExplicitVRLittleEndian;
        }

        if (syntax == (string)TransferSyntaxes.JPIPReferencedDeflate)
        {
            return (string)TransferSyntaxes.JPIPReferenced;
        }

        throw new ArgumentException("not a deflated TS");
    }

    /// <summary>
    /// Besides testing for either JPIP syntax, a true result calls JpipWorkerPool.ResetState, so
    /// every positive check has that side effect. A false result leaves the pool alone.
    /// </summary>
    public static bool IsJpipDeflate(string syntax)
    {
        bool result = syntax == (string)TransferSyntaxes.JPIPReferenced
                      || syntax == (string)TransferSyntaxes.JPIPReferencedDeflate;
        if (result)
        {
            JpipWorkerPool.ResetState();
        }

        return result;
    }

    public static bool IsNotImplicitVR(string syntax)
    {
        return syntax != (string)TransferSyntaxes.ImplicitVRLittleEndian;
    }

    public static bool IsExplicitBigEndian(string syntax)
    {
        return syntax == (string)TransferSyntaxes.ExplicitVRBigEndian;
    }

    /// <summary>
    /// Returns true for identical strings and for any two non-encapsulated syntaxes, null and empty
    /// included. Some pairs match in one direction only: JPEGBaseline as actual meets JPEGExtended
    /// as wanted but not the reverse, and the same holds for JPEGLosslessFirstOrder to JPEGLossless
    /// and for MPEG4_BD to MPEG4. The two JPIP syntaxes match in both directions.
    /// </summary>
    public static bool SyntaxMatches(string actual, string wanted)
    {
        if (actual == wanted)
        {
            return true;
        }

        if (!IsEncapsulatedSyntax(actual) && !IsEncapsulatedSyntax(wanted))
        {
            return true;
        }

        if (actual == (string)TransferSyntaxes.JPEGBaseline && wanted == (string)TransferSyntaxes.JPEGExtended)
        {
            return true;
        }

        if (actual == (string)TransferSyntaxes.JPEGLosslessFirstOrder && wanted == (string)TransferSyntaxes.JPEGLossless)
        {
            return true;
        }

        if (actual == (string)TransferSyntaxes.JPIPReferenced && wanted == (string)TransferSyntaxes.JPIPReferencedDeflate)
        {
            return true;
        }

        if (actual == (string)TransferSyntaxes.JPIPReferencedDeflate && wanted == (string)TransferSyntaxes.JPIPReferenced)
        {
            return true;
        }

        if (actual == (string)TransferSyntaxes.MPEG4_BD)
        {
            return wanted == (string)TransferSyntaxes.MPEG4;
        }

        return false;
    }

    public static bool IsJpegBaselineOrExtended(string syntax)
    {
        if (syntax == (string)TransferSyntaxes.JPEGBaseline)
        {
            return true;
        }

        return syntax == (string)TransferSyntaxes.JPEGExtended;
    }

    public static bool IsJpegLosslessOrExtended(string syntax)
    {
        if (syntax == (string)TransferSyntaxes.JPEGLossless)
        {
            return true;
        }

        return syntax == (string)TransferSyntaxes.JPEGLosslessFirstOrder;
    }

    public static bool IsJpeg2000(string syntax)
    {
        if (syntax == (string)TransferSyntaxes.JPEG2000Lossless)
        {
            return true;
        }

        return syntax == (string)TransferSyntaxes.JPEG2000Lossy;
    }

    /// <summary>
    /// True only for the four JPEG syntaxes tested above and the two JPEG 2000 syntaxes. MPEG and
    /// JPIP strings return false here even though IsEncapsulatedSyntax returns true for them.
    /// </summary>
    public static bool IsCompressedSyntax(string syntax)
    {
        if (IsJpegBaselineOrExtended(syntax) || IsJpegLosslessOrExtended(syntax))
        {
            return true;
        }

        return IsJpeg2000(syntax);
    }

    public static byte ToGrayByte(Color color)
    {
        return LuminanceByte(color.R, color.G, color.B);
    }

    public static ushort ToGrayUShort(Color color)
    {
        return LuminanceUShort(color.R, color.G, color.B);
    }

    /// <summary>
    /// Weighted gray level with integer weights 35, 50 and 15 out of 100. The sum is computed in
    /// int, so it cannot overflow even for ushort inputs. White (255,255,255) maps to 255 and pure
    /// red to 89.
    /// </summary>
    public static byte LuminanceByte(byte red, byte green, byte blue)
    {
        return (byte)((red * 35 + green * 50 + blue * 15) / 100);
    }

    public static ushort LuminanceUShort(ushort red, ushort green, ushort blue)
    {
        return (ushort)((red * 35 + green * 50 + blue * 15) / 100);
    }

    /// <summary>
    /// Finds the range of the masked sample values. When signed is set, values above half the mask
    /// are sign-extended by subtracting mask + 1: with mask 0x0FFF the threshold is 2047 and 4095
    /// becomes -1. The padding test comes before sign extension, so paddingValue is compared in
    /// masked unsigned form. If no sample is counted, min stays 65535 and max stays 0.
    /// </summary>
    public static void GetMinMax(ushort[] data, out int min, out int max, bool hasPadding, ushort paddingValue, ushort mask, bool signed)
    {
        min = 65535;
        max = 0;
        ushort signThreshold = (ushort)(mask / 2);
        if (!signed)
        {
            signThreshold = ushort.MaxValue;
        }

        if (hasPadding)
        {
            for (int i = 0; i < data.Length; i++)
            {
                int value = data[i] & mask;
                if (value == paddingValue)
                    continue;

                if (value > signThreshold)
                    value = value - mask - 1;

                if (value < min)
                    min = value;

                if (value > max)
                    max = value;
            }
        }
        else
        {
            for (int i = 0; i < data.Length; i++)
            {
                int value = data[i] & mask;
                if (value > signThreshold)
                    value = value - mask - 1;

                if (value < min)
                    min = value;

                if (value > max)
                    max = value;
            }
        }
    }

    /// <summary>
    /// Picks the SOP class uid for a query/retrieve root and operation. Combinations not assigned
    /// below, such as a worklist root with C_GET, leave uid at its starting value, and the check
    /// after the switch then throws DicomException with code 8 and the root's name. The composite
    /// instance root with C_FIND throws 555 right away. includeBulkData matters only for the
    /// composite instance root with C_GET.
    /// </summary>
    internal static DicomUid QueryUidFor(QueryRoot root, DicomOperation operation, bool includeBulkData)
    {
        DicomUid uid = DicomUid.b("");
        switch (root)
        {
            case QueryRoot.Patient:
                if (operation == DicomOperation.C_GET)
                    uid = DicomUid.b(SOPClasses.PatientRootQR_GET);
                else if (operation == DicomOperation.C_FIND)
                    uid = DicomUid.b(SOPClasses.PatientRootQR_FIND);
                else if (operation == DicomOperation.C_MOVE)
                    uid = DicomUid.b(SOPClasses.PatientRootQR_MOVE);
                break;
            case QueryRoot.Study:
                if (operation == DicomOperation.C_GET)
                    uid = DicomUid.b(SOPClasses.StudyRootQR_GET);
                else if (operation == DicomOperation.C_FIND)
                    uid = DicomUid.b(SOPClasses.StudyRootQR_FIND);
                else if (operation == DicomOperation.C_MOVE)
                    uid = DicomUid.b(SOPClasses.StudyRootQR_MOVE);
                break;
            case QueryRoot.PatientStudyOnly:
                if (operation == DicomOperation.C_GET)
                    uid = DicomUid.b(SOPClasses.PatientStudyOnlyQR_GET);
                else if (operation == DicomOperation.C_FIND)
                    uid = DicomUid.b(SOPClasses.PatientStudyOnlyQR_FIND);
                else if (operation == DicomOperation.C_MOVE)
                    uid = DicomUid.b(SOPClasses.PatientStudyOnlyQR_MOVE);
                break;
            case QueryRoot.CompositeInstance:
                if (operation == DicomOperation.C_GET)
                {
                    if (includeBulkData)
                        uid = DicomUid.b(SOPClasses.CompositeInstanceRootRetrieve_GET);
                    else
                        uid = DicomUid.b(SOPClasses.CompositeInstanceRootRetrieveWithoutBulkData_GET);
                }
                else if (operation == DicomOperation.C_FIND)
                {
                    throw new DicomException(555);
                }
                else if (operation == DicomOperation.C_MOVE)
                {
                    uid = DicomUid.b(SOPClasses.CompositeInstanceRootRetrieve_MOVE);
                }

                break;
            case QueryRoot.ModalityWorklist:
                if (operation == DicomOperation.C_FIND)
                    uid = DicomUid.b(SOPClasses.ModalityWorklistQRFIND);
                break;
            case QueryRoot.GeneralPurposeWorklist:
                if (operation == DicomOperation.C_FIND)
                    uid = DicomUid.b(SOPClasses.GeneralPurposeWorklistQRFIND);
                break;
        }

        if (DicomUid.c(uid, ""))
        {
            throw new DicomException((FragmentedValueCodec)null, 8, root.ToString());
        }

        return uid;
    }

    /// <summary>
    /// True when DicomAttribute.OidPattern finds a match in the DicomUid.c text of the uid.
    /// TrimLastChar uses it as its stopping test.
    /// </summary>
    public static bool IsSameMetaUid(DicomUid uid)
    {
        return DicomAttribute.OidPattern.Match(DicomUid.c(uid)).Success;
    }

    /// <summary>
    /// Treats the VR value as two bytes, the low byte first, and returns true only when both are
    /// ASCII capitals 'A' to 'Z' (65 to 90).
    /// </summary>
    public static bool IsAlphaCode(CVRType vr)
    {
        ushort code = (ushort)vr;
        byte first = (byte)(code & 255);
        byte second = (byte)(code >> 8);
        if (first < 65 || first > 90 || second < 65)
        {
            return false;
        }

        return second <= 90;
    }

    /// <summary>
    /// Removes characters from the end until the remainder passes IsSameMetaUid or nothing is left,
    /// so it stops at "" even when no prefix passes.
    /// </summary>
    public static string TrimLastChar(string value)
    {
        while (!IsSameMetaUid(DicomUid.b(value)) && value != "")
        {
            value = value.Substring(0, value.Length - 1);
        }

        return value;
    }

    /// <summary>
    /// Copies frameCount frames of a GDI+ image into destination back to back, with each row stored
    /// without stride padding. One sample per pixel locks the bits as 8bpp indexed. Otherwise they
    /// are locked as 24 or 48bpp RGB, whose BGR memory order is swapped to RGB frame by frame. Each
    /// frame must match expectedSize, or DicomException 704 is thrown, and destination must hold
    /// frameCount * rowLength * height bytes.
    /// </summary>
    internal static void ExtractPixels(Image image, byte[] destination, int samplesPerPixel, int frameCount, int bytesPerSample, Size expectedSize)
    {
        int rowLength;
        PixelFormat format;
        bool swapChannels;
        if (samplesPerPixel == 1)
        {
            rowLength = image.Width * bytesPerSample;
            format = PixelFormat.Format8bppIndexed;
            swapChannels = false;
        }
        else
        {
            rowLength = image.Width * 3 * bytesPerSample;
            format = bytesPerSample == 1 ? PixelFormat.Format24bppRgb : PixelFormat.Format48bppRgb;
            swapChannels = true;
        }

        // A non-Bitmap image is wrapped in a new Bitmap so that LockBits is available.
        Bitmap bitmap = image as Bitmap ?? new Bitmap(image);
        int destinationOffset = 0;
        FrameDimension dimension = new FrameDimension(image.FrameDimensionsList[0]);
        int frameLength = rowLength * image.Height;
        for (int frame = 0; frame < frameCount; frame++)
        {
            image.SelectActiveFrame(dimension, frame);
            if (image.Width != expectedSize.Width || image.Height != expectedSize.Height)
            {
                throw new DicomException(704);
            }

            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, format);
            IntPtr row = data.Scan0;
            for (int y = 0; y < image.Height; y++)
            {
                // Takes rowLength bytes from each scan line and skips the rest of the stride,
                // which GDI+ pads to a multiple of 4 bytes.
                Marshal.Copy(row, destination, destinationOffset, rowLength);
                row = new IntPtr((long)row + data.Stride);
                destinationOffset += rowLength;
            }

            bitmap.UnlockBits(data);
            if (swapChannels)
            {
                byte[] frameBytes = NewByteArray(frameLength);
                // destinationOffset now points past the frame just copied, so destinationOffset -
                // frameLength is where the frame starts. The frame is swapped in a scratch copy
                // and written back.
                Buffer.BlockCopy(destination, destinationOffset - frameLength, frameBytes, 0, frameLength);
                SwapRedBlue(frameBytes, bytesPerSample, frameLength);
                Buffer.BlockCopy(frameBytes, 0, destination, destinationOffset - frameLength, frameLength);
            }

            Color[] paletteEntries = image.Palette.Entries;
            // For palette images, each copied index is replaced by the green component of its
            // palette entry, so the output holds palette gray levels rather than raw indices.
            if (samplesPerPixel == 1 && (image.Palette?.Entries?.Any()).Value)
            {
                for (int i = destinationOffset - frameLength; i < destinationOffset; i++)
                {
                    destination[i] = paletteEntries[destination[i]].G;
                }
            }
        }
    }

    public static float DegreesToRadians(double degrees)
    {
        return (float)(degrees * Math.PI / 180);
    }

    /// <summary>
    /// Writes x and y as floats into two consecutive slots and advances the caller's index by 2.
    /// The overload below takes index by value, so the caller's index does not move.
    /// </summary>
    internal static void AddPoint(float[] values, ref int index, double x, double y)
    {
        values[index] = (float)x;
        values[index + 1] = (float)y;
        index = index + 2;
    }

    internal static void AddPoint(float[] values, int index, double x, double y)
    {
        values[index++] = (float)x;
        values[index++] = (float)y;
    }

    /// <summary>
    /// Turns a value into DICOM text for its VR; null and "" give "". A DateTime, or any value
    /// whose text DateTime.TryParse accepts, goes through FormatDateTime, and a DateTime with a VR
    /// other than DA, DT or TM gives null. Every other value uses ToString, as does any value whose
    /// formatting throws.
    /// </summary>
    internal static string FormatValue(object value, CVRType vr)
    {
        if (value == null)
        {
            return "";
        }

        if (value is string && (string)value == "")
        {
            return "";
        }

        string result;
        try
        {
            DateTime date;
            bool isDate;
            if (value is DateTime)
            {
                isDate = true;
                date = (DateTime)value;
            }
            else
            {
                isDate = DateTime.TryParse(value.ToString(), out date);
            }

            // Strings that parse as dates are reformatted. For a VR other than DA, DT or TM,
            // FormatDateTime returns null, and such a string is kept as it stands.
            result = isDate ? FormatDateTime(date, vr) ?? (value is DateTime ? null : value.ToString()) : value.ToString();
        }
        catch
        {
            result = value.ToString();
        }

        return result;
    }

    /// <summary>
    /// DA gives yyyyMMdd, DT gives yyyyMMddHHmmss.ffffff and TM gives HHmmss.ffffff. Every other VR
    /// returns null, which FormatValue checks for.
    /// </summary>
    internal static string FormatDateTime(DateTime value, CVRType vr)
    {
        if (vr == CVRType.DA)
        {
            return value.ToString("yyyyMMdd");
        }

        if (vr == CVRType.DT)
        {
            return value.ToString("yyyyMMddHHmmss.ffffff");
        }

        if (vr == CVRType.TM)
        {
            return value.ToString("HHmmss.ffffff");
        }

        return null;
    }

    /// <summary>
    /// Interlocked.Increment keeps concurrent callers from getting the same counter value. The cast
    /// keeps only the low 16 bits, so the first id is 1 and ids wrap: counter 65536 gives 0.
    /// </summary>
    internal static ushort NextUniqueId()
    {
        return (ushort)Interlocked.Increment(ref uniqueIdCounter);
    }

    /// <summary>
    /// Accepts either a comma or a dot as decimal separator by turning commas into dots and then
    /// parsing with the invariant culture, so "1,5" and "1.5" both give 1.5. Text that does not
    /// parse throws FormatException.
    /// </summary>
    internal static float ParseFloat(string text)
    {
        return float.Parse(text.Replace(',', '.'), NumberFormatInfo.InvariantInfo);
    }

    internal static double ParseDouble(string text)
    {
        return double.Parse(text.Replace(',', '.'), NumberFormatInfo.InvariantInfo);
    }

    /// <summary>
    /// Angle taken from atan2(m21, m22) and passed through ToDegrees. A positive scale cancels out,
    /// while a negative one turns the result by 180 degrees. The identity matrix gives 0.
    /// </summary>
    internal static float MatrixAngle(Matrix matrix, float scale = 1f)
    {
        return ToDegrees(Math.Atan2(matrix.Elements[2] * scale, matrix.Elements[3] * scale));
    }

    /// <summary>
    /// Rounds the matrix angle to whole degrees and sets flipped from
    /// MatrixExtensions.InvertInPlace: "Y" when that call returns true. In that case angles that
    /// are 90 modulo 180 get 180 added. The rotation is wrapped into 0..359, so a flipped 270 gives
    /// 450 and then 90.
    /// </summary>
    internal static void GetFlipAndRotation(Matrix matrix, out string flipped, out int rotation)
    {
        int angle = (int)Math.Round((double)MatrixAngle(matrix, 1f));
        if (!MatrixExtensions.InvertInPlace(matrix))
        {
            flipped = "N";
        }
        else
        {
            flipped = "Y";
            if (angle % 180 == 90)
            {
                angle += 180;
            }
        }

        rotation = (720 + angle) % 360;
    }

    /// <summary>
    /// Waits on each handle in turn with no timeout, so it returns only after every handle has been
    /// signalled.
    /// </summary>
    internal static void WaitAll(EventWaitHandle[] handles)
    {
        foreach (EventWaitHandle handle in handles)
        {
            handle.WaitOne();
        }
    }

    /// <summary>
    /// Only raises the pool's minimum worker thread count, never lowers it, and keeps the current
    /// minimum for I/O completion threads.
    /// </summary>
    internal static void EnsureMinThreads(int workerThreads)
    {
        int currentWorkers;
        int completionPortThreads;
        ThreadPool.GetMinThreads(out currentWorkers, out completionPortThreads);
        if (workerThreads > currentWorkers)
        {
            ThreadPool.SetMinThreads(workerThreads, completionPortThreads);
        }
    }

    /// <summary>
    /// Copies in 4096-byte blocks until Read returns 0. The final pass writes zero bytes, which
    /// leaves the destination unchanged. Neither stream is repositioned or closed.
    /// </summary>
    internal static void CopyStream(Stream source, Stream destination)
    {
        byte[] buffer = new byte[4096];
        int read;
        do
        {
            read = source.Read(buffer, 0, 4096);
            destination.Write(buffer, 0, read);
        }
        while (read > 0);
    }

    /// <summary>
    /// Expresses a pixel rectangle as fractions of size: edges (10,20) to (40,60) in 100x200 become
    /// left 0.1, top 0.1, right 0.4 and bottom 0.3. A zero width or height divides by zero in float
    /// and gives infinity or NaN.
    /// </summary>
    internal static RectangleF NormalizeRectangle(Rectangle rect, Size size)
    {
        return RectangleF.FromLTRB((float)rect.Left / size.Width, (float)rect.Top / size.Height, (float)rect.Right / size.Width, (float)rect.Bottom / size.Height);
    }

    internal static string LoggableName(Loggable loggable)
    {
        return loggable != null ? loggable.Name : "-";
    }

    /// <summary>
    /// Keeps only addresses of the requested family, in the order DNS returned them. An empty array
    /// means the name resolved but had no address of that family, while lookup failures surface as
    /// exceptions from Dns.GetHostAddresses.
    /// </summary>
    internal static IPAddress[] ResolveAddresses(string host, AddressFamily family)
    {
        List<IPAddress> result = new List<IPAddress>();
        IPAddress[] addresses = Dns.GetHostAddresses(host);
        for (int j = 0; j < addresses.Length; j++)
        {
            IPAddress address = addresses[j];
            if (address.AddressFamily != family)
                continue;
            result.Add(address);
        }

        return result.ToArray();
    }

    internal static void CopyArrayToBytes(Array source, int sourceIndex, byte[] destination, int destinationIndex, uint length)
    {
        Array.Copy(source, (long)sourceIndex, destination, (long)destinationIndex, (long)length);
    }

    internal static void CopyArray<T>(T[] source, long sourceIndex, T[] destination, int destinationIndex, long length)
    {
        Array.Copy(source, (long)(int)sourceIndex, destination, (long)destinationIndex, length);
    }

    /// <summary>
    /// High 16 bits of the keyword value. KeywordElement below returns the low 16, so 0x00280010
    /// splits into 0x0028 and 0x0010.
    /// </summary>
    internal static ushort KeywordGroup(Keyword keyword)
    {
        return (ushort)((uint)keyword >> 16);
    }

    internal static ushort KeywordElement(Keyword keyword)
    {
        return (ushort)((uint)keyword & 65535);
    }

    /// <summary>
    /// True for the MPEG-2 and MPEG-4 syntaxes, for every non-encapsulated syntax including null
    /// and "", and for the literal "IMPORT".
    /// </summary>
    internal static bool IsPassThroughSyntax(string syntax)
    {
        if (IsMpeg2(syntax) || IsMpeg4(syntax) || !IsEncapsulatedSyntax(syntax))
        {
            return true;
        }

        return syntax == "IMPORT";
    }

    internal static bool IsMpeg2(string syntax)
    {
        if (syntax == (string)TransferSyntaxes.MPEG2)
        {
            return true;
        }

        return syntax == (string)TransferSyntaxes.MPEG2_HL;
    }

    internal static bool IsMpeg4(string syntax)
    {
        if (syntax == (string)TransferSyntaxes.MPEG4)
        {
            return true;
        }

        return syntax == (string)TransferSyntaxes.MPEG4_BD;
    }

    internal static bool IsLossySyntax(string syntax)
    {
        if (syntax == (string)TransferSyntaxes.JPEG2000Lossy || syntax == (string)TransferSyntaxes.JPEGBaseline)
        {
            return true;
        }

        return syntax == (string)TransferSyntaxes.JPEGExtended;
    }

    /// <summary>
    /// Byte arrays are written as raw bytes. Any other array is cast with as to ushort[] and
    /// written as 16-bit values, so the data is expected to be one of these two types.
    /// </summary>
    internal static void WriteArray(SharpDX.DataStream stream, Array data)
    {
        byte[] bytes = data as byte[];
        if (bytes != null)
        {
            stream.Write(bytes, 0, data.Length);
            return;
        }

        ushort[] words = data as ushort[];
        stream.WriteRange(words);
    }

    /// <summary>
    /// Wraps the array in a SharpDX.DataStream. For ushort data the index is halved, because each
    /// element spans two bytes, so callers pass the same index value for both array types.
    /// </summary>
    internal static SharpDX.DataStream CreateDataStream(Array data, int index = 0)
    {
        byte[] bytes = data as byte[];
        if (bytes != null)
        {
            return SharpDX.DataStream.Create(bytes, false, false, index, true);
        }

        return SharpDX.DataStream.Create(data as ushort[], false, false, index / 2, true);
    }

    /// <summary>
    /// Adds 1 and clears the lowest bit, so 7 gives 8, 8 stays 8 and 0 stays 0. The uint overload
    /// wraps 0xFFFFFFFF to 0, and the int overload first reinterprets negative input as a large
    /// uint.
    /// </summary>
    internal static long RoundUpToEven(long value)
    {
        return (value + 1L) & -2L;
    }

    internal static uint RoundUpToEven(uint value)
    {
        return (value + 1u) & 0xFFFFFFFEu;
    }

    internal static uint RoundUpToEven(int value)
    {
        return RoundUpToEven((uint)value);
    }

    /// <summary>
    /// C# % keeps the sign of the dividend, so the first % gives a value in (-360, 360). Adding 360
    /// makes it positive and the second % wraps it into [0, 360), so -30 gives 330 and 725 gives 5.
    /// </summary>
    internal static float NormalizeAngle(float angle)
    {
        return (angle % 360f + 360f) % 360f;
    }

    internal static IntPtr OffsetPointer(IntPtr pointer, int offset)
    {
        return new IntPtr(pointer.ToInt64() + offset);
    }

    /// <summary>
    /// Largest sample value for two specific syntax strings: 4095 (12 bits) for one and 255 (8
    /// bits) for the other. Every other syntax gets uint.MaxValue.
    /// </summary>
    internal static uint MaxSampleValue(string syntax)
    {
        if (syntax == "1.2.840.10008.1.2.4.51")
        {
            return 4095u;
        }

        if (syntax == "1.2.840.10008.1.2.4.50")
        {
            return 255u;
        }

        return uint.MaxValue;
    }

    /// <summary>
    /// ServiceNotification shows the box without an owner window. If MessageBox.Show throws, the
    /// caption and text go to the console instead.
    /// </summary>
    internal static void ShowMessage(string text, string caption, MessageBoxIcon icon)
    {
        try
        {
            MessageBox.Show(text, caption, MessageBoxButtons.OK, icon,
                MessageBoxDefaultButton.Button1,
                MessageBoxOptions.ServiceNotification);
        }
        catch
        {
            Console.WriteLine(caption + " - " + text);
        }
    }

    /// <summary>
    /// The Bitmap(Stream) constructor reports unreadable image data as ArgumentException, which is
    /// rethrown as DicomException 726 carrying the original exception. Other exceptions pass
    /// through unchanged.
    /// </summary>
    internal static Bitmap LoadBitmap(Stream stream)
    {
        Bitmap bitmap;
        try
        {
            bitmap = new Bitmap(stream);
        }
        catch (ArgumentException ex)
        {
            throw new DicomException(726, ex);
        }

        return bitmap;
    }

    /// <summary>
    /// Angle that a transform gives the unit X vector. It maps (0,0) and (1,0) and takes atan2 of
    /// their difference, so any translation cancels out. A mapping that turns (1,0) into (0,1)
    /// gives π/2, which ToDegrees reports as 270.
    /// </summary>
    internal static float MeasureAngle(Func<PointF, PointF> transform)
    {
        PointF origin = transform(new PointF(0f, 0f));
        PointF unit = transform(new PointF(1f, 0f));
        return ToDegrees(Math.Atan2(unit.Y - origin.Y, unit.X - origin.X));
    }

    internal static bool IsPetSopClass(string sopClass)
    {
        if (sopClass == (string)SOPClasses.EnhancedPETImage)
        {
            return true;
        }

        return sopClass == (string)SOPClasses.PositronEmissionTomography;
    }

    /// <summary>
    /// Closed ellipse outline inscribed in rect, built by StarPoints from the rectangle's center
    /// and size.
    /// </summary>
    internal static PointF[] OutlinePoints(RectangleF rect)
    {
        return StarPoints(Center(rect), rect.Size);
    }

    /// <summary>
    /// Returns a closed polyline around an ellipse with half-axes w and h, whose last point equals
    /// its first. The number of segments per quadrant comes from the expression below divided by
    /// 40: w = h = 100 gives (π·400 − 400)/40 ≈ 21.4, so 21 per quadrant, 84 segments and 85
    /// points. Only the first quadrant is computed with cos and sin; the rest is mirrored from it.
    /// </summary>
    internal static PointF[] StarPoints(PointF center, SizeF size)
    {
        float w = Math.Abs(size.Width / 2f);
        float h = Math.Abs(size.Height / 2f);
        int vertexCount = (int)Math.Round((double)((float)(Math.PI * (3f * w + h) - Math.Sqrt((3f * w + h) * (w + 3f * h))) / 40f));
        int wStep = vertexCount * 2;
        int hStep = vertexCount * 4;
        PointF[] points = new PointF[hStep + 1];
        float step = (float)(Math.PI * 2 / hStep);
        for (int j = 0; j <= vertexCount; j++)
        {
            float angle = j * step;
            points[j].X = w * (float)Math.Cos(angle);
            points[j].Y = h * (float)Math.Sin(angle);
        }

        // Fills angles π/2 to π by mirroring first-quadrant points across the vertical axis. The
        // source is walked backwards so that angles keep increasing.
        for (int j = 1; j < vertexCount; j++)
        {
            points[j + vertexCount].X = -points[vertexCount - j].X;
            points[j + vertexCount].Y = points[vertexCount - j].Y;
        }

        // The second half of the ellipse is the first half turned by 180 degrees, so each point is
        // the negation of the one wStep earlier. This also sets index 2·vertexCount, which the
        // loop above leaves out.
        for (int j = 0; j < wStep; j++)
        {
            points[j + wStep].X = -points[j].X;
            points[j + wStep].Y = -points[j].Y;
        }

        // The center is added only to the hStep distinct points. The closing point is copied
        // afterwards, so it already carries the offset.
        for (int j = 0; j < hStep; j++)
        {
            points[j].X += center.X;
            points[j].Y += center.Y;
        }

        points[hStep] = points[0];
        return points;
    }

    public static PointF Subtract(PointF first, PointF second)
    {
        return new PointF(first.X - second.X, first.Y - second.Y);
    }

    public static PointF Add(PointF first, PointF second)
    {
        return new PointF(first.X + second.X, first.Y + second.Y);
    }

    public static PointF Subtract(PointF point, SizeF size)
    {
        return new PointF(point.X - size.Width, point.Y - size.Height);
    }

    public static PointF Add(PointF point, SizeF size)
    {
        return new PointF(point.X + size.Width, point.Y + size.Height);
    }

    public static PointF Center(this RectangleF rect)
    {
        return new PointF((rect.Left + rect.Right) / 2f, (rect.Top + rect.Bottom) / 2f);
    }

    /// <summary>
    /// Turns a rectangle with negative width or height into the same area with positive size, so
    /// (10,10,-4,6) becomes (6,10,4,6).
    /// </summary>
    public static RectangleF Normalize(RectangleF rect)
    {
        float x = Math.Min(rect.Left, rect.Right);
        float y = Math.Min(rect.Top, rect.Bottom);
        return new RectangleF(x, y, Math.Abs(rect.Width), Math.Abs(rect.Height));
    }

    public static Rectangle Normalize(Rectangle rect)
    {
        int x = Math.Min(rect.Left, rect.Right);
        int y = Math.Min(rect.Top, rect.Bottom);
        return new Rectangle(x, y, Math.Abs(rect.Width), Math.Abs(rect.Height));
    }

    /// <summary>
    /// Grows the rectangle by dx on both left and right and by dy on both top and bottom, keeping
    /// its center fixed; negative amounts shrink it.
    /// </summary>
    public static void InflateRect(ref RectangleF rect, float dx, float dy)
    {
        rect.X -= dx;
        rect.Width += dx * 2f;
        rect.Y -= dy;
        rect.Height += dy * 2f;
    }

    /// <summary>
    /// Maps a rectangle through a transform while keeping it axis-aligned and keeping its edge
    /// lengths. Width and height are the lengths of the mapped top and right edges, with the
    /// original signs. The result is centered on the midpoint of the mapped top-left and
    /// bottom-right corners. Under a 45 degree rotation the result keeps rect's size, unlike the
    /// larger bounding box that TransformRectangleF returns.
    /// </summary>
    internal static RectangleF MapRectangle(this RectangleF rect, Func<PointF, PointF> transform)
    {
        PointF[] corners = rect.Corners().Select(transform).ToArray();
        SizeF top = SizeF.Subtract(new SizeF(corners[1]), new SizeF(corners[0]));
        SizeF side = SizeF.Subtract(new SizeF(corners[2]), new SizeF(corners[1]));
        float width = top.Diagonal() * Math.Sign(rect.Width);
        float height = side.Diagonal() * Math.Sign(rect.Height);
        PointF loc = new PointF((corners[0].X + corners[2].X) / 2f, (corners[0].Y + corners[2].Y) / 2f);
        return new RectangleF(loc.X - width / 2f, loc.Y - height / 2f, width, height);
    }

    /// <summary>
    /// Maps only the top-left and bottom-right corners and spans the result between them. Under a
    /// flip the mapped corners can swap, which gives a negative width or height.
    /// </summary>
    internal static RectangleF MapCorners(this RectangleF rect, Func<PointF, PointF> transform)
    {
        PointF topLeft = transform(rect.Location);
        PointF bottomRight = transform(rect.BottomRight());
        return RectangleF.FromLTRB(topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y);
    }

    /// <summary>
    /// The argument order is both x coordinates first, then both y coordinates.
    /// </summary>
    public static float Distance(float x1, float x2, float y1, float y2)
    {
        return (float)Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));
    }

    public static float Distance(PointF first, PointF second)
    {
        return Distance(first.X, second.X, first.Y, second.Y);
    }

    /// <summary>
    /// Turns the rectangle's bounds by 90 degrees about pivot, which swaps width and height:
    /// (0,0,4,2) about its center (2,1) becomes (1,-1,2,4), still centered at (2,1).
    /// </summary>
    internal static RectangleF Rotate90(RectangleF rect, PointF pivot)
    {
        float top = pivot.Y + (pivot.X - rect.Right);
        float bottom = pivot.Y + (pivot.X - rect.Left);
        float left = pivot.X + (pivot.Y - rect.Bottom);
        float right = pivot.X + (pivot.Y - rect.Top);
        return new RectangleF(left, top, right - left, bottom - top);
    }

    internal static RectangleF PointPlusSize(PointF location, SizeF size)
    {
        return new RectangleF(location.X, location.Y, size.Width, size.Height);
    }

    internal static Size TruncateSize(RectangleF rect)
    {
        return Size.Truncate(rect.Size);
    }

    internal static RectangleF Rotate90(RectangleF rect)
    {
        return Rotate90(rect, rect.Center());
    }

    public static Point SizeToPoint(Size size)
    {
        return new Point(size.Width, size.Height);
    }

    public static PointF SizeToPointF(SizeF size)
    {
        return new PointF(size.Width, size.Height);
    }

    public static Size PointToSize(Point point)
    {
        return new Size(point.X, point.Y);
    }

    public static SizeF PointToSizeF(PointF point)
    {
        return new SizeF(point.X, point.Y);
    }

    public static Size RectangleToSize(Rectangle rect)
    {
        return new Size(rect.Width, rect.Height);
    }

    public static Rectangle TransformRectangle(this Matrix matrix, Rectangle rect)
    {
        return Rectangle.Round(TransformRectangleF(matrix, rect));
    }

    /// <summary>
    /// Bounding box of the four transformed corners, so a rotated rectangle grows to enclose its
    /// turned shape. TransformRectangle rounds that box to integers.
    /// </summary>
    public static RectangleF TransformRectangleF(this Matrix matrix, RectangleF rect)
    {
        PointF[] corners = rect.Corners();
        ApplyTransform(matrix, corners);
        return RectangleF.FromLTRB(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Max(p => p.X), corners.Max(p => p.Y));
    }

    /// <summary>
    /// Transforms each point in place through SharpDX, after converting the GDI+ matrix with
    /// GraphicsExtensions.ToMatrix. A null array is ignored.
    /// </summary>
    internal static void ApplyTransform(this Matrix matrix, PointF[] points)
    {
        if (points == null)
        {
            return;
        }

        SharpDX.Matrix transform = GraphicsExtensions.ToMatrix(matrix);
        for (int i = 0; i < points.Length; i++)
        {
            SharpDX.Vector2 vector = (SharpDX.Vector2)SharpDX.Vector2.Transform(GraphicsExtensions.ToVector2(points[i]), transform);
            points[i] = new PointF(vector.X, vector.Y);
        }
    }

    public static Pen CreatePen(Color color, int width)
    {
        return new Pen(color, width);
    }

    /// <summary>
    /// Rotates point about center by angle degrees, using the sign convention of the formulas
    /// below: (1,0) rotated about the origin by 90 gives about (0,-1).
    /// </summary>
    public static PointF RotateAround(this PointF point, PointF center, float angle)
    {
        float x = (float)(center.X + (point.X - center.X) * Math.Cos(DegreesToRadians(angle)) + (point.Y - center.Y) * Math.Sin(DegreesToRadians(angle)));
        float y = (float)(center.Y - (point.X - center.X) * Math.Sin(DegreesToRadians(angle)) + (point.Y - center.Y) * Math.Cos(DegreesToRadians(angle)));
        return new PointF(x, y);
    }

    /// <summary>
    /// Compares |m12| with |m11|, the y and x parts of the mapped unit X vector. Under a pure
    /// rotation it becomes true once the angle passes 45 degrees; a 90 degree rotation gives m11 =
    /// 0 and m12 = ±1.
    /// </summary>
    public static bool IsMostlyVertical(Matrix matrix)
    {
        return Math.Abs(matrix.Elements[1]) > Math.Abs(matrix.Elements[0]);
    }

    /// <summary>
    /// CacheItem wrapper around a byte array whose reported size is its length in bytes.
    /// </summary>
    internal class ByteArrayBuffer : CacheItem
    {
        internal byte[] data;

        public ByteArrayBuffer(byte[] data)
        {
            this.data = data;
        }

        public override int GetSize()
        {
            return data.Length;
        }
    }

    /// <summary>
    /// Pool of large arrays held through weak references, so the garbage collector can still
    /// reclaim a pooled array that nobody rents. There is one instance per pooled array, and the
    /// static list and lock are shared by all instances of the same T.
    /// </summary>
    internal class ArrayPool<T>
    {
        private static readonly List<ArrayPool<T>> entries = new List<ArrayPool<T>>();
        private static readonly object syncRoot = new object();
        private WeakReference reference;

        /// <summary>
        /// Length of the pooled array, or 0 once it has been collected, which keeps collected
        /// entries out of Rent's size filter.
        /// </summary>
        private int Length
        {
            get
            {
                T[] array = reference.Target as T[];
                return array != null ? array.Length : 0;
            }
        }

        /// <summary>
        /// Arrays under 1024 elements are not pooled, and an array already in the list is not added
        /// a second time.
        /// </summary>
        public static void Return(T[] array)
        {
            if (array.Length < 1024)
            {
                return;
            }

            lock (syncRoot)
            {
                foreach (ArrayPool<T> entry in entries)
                {
                    if (entry.reference.Target == (object)array)
                    {
                        return;
                    }
                }

                entries.Add(new ArrayPool<T> { reference = new WeakReference(array) });
            }
        }

        /// <summary>
        /// Best fit: among pooled arrays at least minLength long and shorter than twice that, the
        /// shortest is removed from the list and returned. minLength 3000 accepts lengths 3000 to
        /// 5999. When nothing fits, the method returns null and the caller has to allocate. A
        /// returned array keeps its old contents.
        /// </summary>
        public static T[] Rent(long minLength)
        {
            if (entries.Count == 0)
            {
                return null;
            }

            long maxLength = minLength * 2L;
            lock (syncRoot)
            {
                IEnumerable<ArrayPool<T>> candidates = entries.Where(entry => entry.Length >= minLength && entry.Length < maxLength);
                if (!candidates.Any())
                {
                    return null;
                }

                ArrayPool<T> best = candidates.OrderBy(entry => entry.Length).First();
                entries.Remove(best);
                return best.reference.Target as T[];
            }
        }
    }

    /// <summary>
    /// Xorshift generator over four 32-bit words with fixed starting values, so every instance
    /// produces the same sequence. Next advances the state one step and returns the new w.
    /// </summary>
    internal class XorShiftRandom
    {
        private uint x = 27765142u;
        private uint y = 1971625u;
        private uint z = 176524u;
        private uint w = 15122907u;

        public uint Next()
        {
            uint t = x ^ (x << 11);
            x = y;
            y = z;
            z = w;
            w = w ^ (w >> 19) ^ t ^ (t >> 8);
            return w;
        }
    }
}
