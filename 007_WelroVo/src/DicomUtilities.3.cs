/*
 * Static helpers shared across the library, in four groups: GDI+ geometry and drawing helpers,
 * DICOM status-code and transfer-syntax checks, packing of tag numbers, and conversions between
 * primitive arrays. Most helpers are independent pure functions. The one piece of shared state is
 * a single cached font guarded by a lock. The array conversions either widen or narrow element by
 * element, or reinterpret raw bytes with Buffer.BlockCopy in the machine's native byte order.
 */
using System;
using WelroVo;
using WelroVo.Enums;


using WelroVo.DicomNetworking;
using WelroVo.DicomNetworking.Enums;
using System.Net.Sockets;

using System.Drawing;
using System.Drawing.Imaging;
using System.Xml.Xsl;
using System.Threading;
using System.Security;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using Microsoft.Win32;

using System.Web;
using System.Web.Http;
using System.Web.Http.SelfHost;
using System.Web.Http.SelfHost.Channels;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;

internal static partial class DicomUtilities
{
    /// <summary>
    /// Snaps a transform to a grid of 1/resolution. The four linear elements are rounded to the
    /// nearest step, so 0.333 at resolution 100 becomes 0.33. The two translation elements are
    /// zoomed, floored and then scaled by zoom again. For example, with zoom 2, offset 1.26 and
    /// resolution 10, floor(25.2) is 25, and 2 * 25 / 10 gives 5.0.
    /// </summary>
    public static System.Drawing.Drawing2D.Matrix QuantizeMatrix(System.Drawing.Drawing2D.Matrix matrix, float zoom, int resolution)
    {
        float[] v = CreateFloatArray(6L);
        for (int n = 0; n < 4; n++)
        {
            v[n] = RoundTo(matrix.Elements[n] * resolution, 0) / resolution;
        }
        for (int n = 4; n < 6; n++)
        {
            v[n] = zoom * (float)System.Math.Floor((double)(zoom * matrix.Elements[n] * resolution)) / resolution;
        }
        return new System.Drawing.Drawing2D.Matrix(v[0], v[1], v[2], v[3], v[4], v[5]);
    }
    /// <summary>
    /// Rounds by adding 0.5 and truncating toward zero. This is exact for non-negative values, but
    /// -1.7 becomes -1.
    /// </summary>
    public static System.Drawing.Point RoundToPoint(System.Drawing.PointF self)
    {
        return new System.Drawing.Point((int)(self.X + 0.5f), (int)(self.Y + 0.5f));
    }
    public static System.Drawing.Point GetLocation(System.Drawing.Rectangle self)
    {
        return new System.Drawing.Point(self.X, self.Y);
    }
    public static System.Drawing.PointF GetLocationF(System.Drawing.RectangleF self)
    {
        return new System.Drawing.PointF(self.X, self.Y);
    }
    public static bool IsGray(System.Drawing.Color color)
    {
        return (color.R != color.G) || (color.B != color.G);
    }
    public static System.Drawing.SizeF ToSizeF(System.Drawing.Size self)
    {
        return new System.Drawing.SizeF((float)self.Width, (float)self.Height);
    }
    /// <summary>
    /// Throws DicomException 454, carrying the offending string, when the value does not match
    /// DicomAttribute.UidPattern.
    /// </summary>
    internal static void ValidateTagName(string uid)
    {
        if (!DicomAttribute.UidPattern.IsMatch(uid))
        {
            throw new DicomException(454, uid);
        }
    }
    /// <summary>
    /// Thread.Name can be assigned only once per thread, so a second call on the same thread
    /// throws.
    /// </summary>
    internal static void SetThreadName(System.Threading.Thread self, string name)
    {
        self.Name = name;
    }

    /// <summary>
    /// Keeps one shared font and rebuilds it only when the requested size differs from the cached
    /// one. Callers alternating between two sizes therefore create a new font on every switch. The
    /// returned instance is shared with every caller asking for the same size.
    /// </summary>
    internal static System.Drawing.Font GetCachedFont(int sz)
    {
        System.Drawing.Font result;
        lock (CacheLock)
        {
            if (CachedFont == null || CachedFont.Size != sz)
            {
                CachedFont = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, (float)sz, System.Drawing.FontStyle.Regular);
            }
            result = CachedFont;
        }
        return result;
    }
    /// <summary>
    /// RectangleF.IsEmpty is true when width or height is not positive. Skipping such a rectangle
    /// stops a zero-sized rectangle at the origin from stretching the union out to (0,0).
    /// </summary>
    public static System.Drawing.RectangleF UnionNonEmpty(this System.Drawing.RectangleF it, System.Drawing.RectangleF p)
    {
        if (it.IsEmpty)
        {
            return p;
        }
        if (p.IsEmpty)
        {
            return it;
        }
        return System.Drawing.RectangleF.Union(it, p);
    }

    /// <summary>
    /// Negates the angle before converting, so it flips the rotation direction. For example, π/2
    /// radians becomes -90 before NormalizeDegrees maps it into its range.
    /// </summary>
    public static float ToDegrees(double it)
    {
        return (float)NormalizeDegrees((float)(-it * 180.0 / System.Math.PI));
    }
    public static double Cube(double self)
    {
        return self * self * self;
    }
    /// <summary>
    /// 61440 is 0xF000, so any code from 0xB000 to 0xBFFF counts as transient, along with the three
    /// listed values.
    /// </summary>
    public static bool IsTransientCode(int tag)
    {
        switch (tag)
        {
            case 262:
            case 263:
            case 278:
                return true;

            default:
                return (((tag) & 61440) == 0x00B000);
        }
    }
    /// <summary>
    /// A status is valid only if it is non-zero, its bits 8–15 are not all set, and it is not
    /// transient. For example, 0xFF00 and 0xFF01 are rejected.
    /// </summary>
    public static bool IsValidStatus(int tag)
    {
        return tag != 0 && (tag & 0xFF00) != 0xFF00 && !IsTransientCode(tag);
    }
    public static void Swap<type>(ref type lhs, ref type rhs)
    {
        type temp = lhs;
        lhs = rhs;
        rhs = temp;
    }
    /// <summary>
    /// Puts the group in the high 16 bits and the element in the low 16 bits, so group 0x0010 and
    /// element 0x0020 give 0x00100020.
    /// </summary>
    public static uint CombineWords(ushort grpnum, ushort elemnum)
    {
        return (((uint)grpnum << 16) + (uint)elemnum);
    }
    public static uint KeywordValue(WelroVo.Enums.Keyword word)
    {
        return (uint)word;
    }
    /// <summary>
    /// The next three methods convert element by element. Widening keeps every value, while
    /// narrowing casts keep only the low bits, so 300 becomes 44 as a byte.
    /// </summary>
    public static int[] BytesToInts(byte[] buffer)
    {
        int[] result = CreateIntArray((long)buffer.Length);
        for (int count = 0; count < buffer.Length; count++)
        {
            result[count] = buffer[count];
        }
        return result;
    }
    public static byte[] IntsToBytes(int[] buffer)
    {
        byte[] result = CreateByteArray((long)buffer.Length);
        for (int count = 0; count < buffer.Length; count++)
        { result[count] = (byte)buffer[count]; }
        return result;
    }
    public static ushort[] IntsToUShorts(int[] buffer)
    {
        ushort[] result = CreateUShortArray((long)buffer.Length);
        for (int count = 0; count < buffer.Length; count++)
        { result[count] = (ushort)buffer[count]; }
        return result;
    }
    /// <summary>
    /// Despite the target type, each ushort keeps only its low byte, and the result has the same
    /// element count as the input.
    /// </summary>
    public static byte[] UShortsToBytes(ushort[] buffer)
    {
        byte[] result = CreateByteArray((long)buffer.Length);
        for (int count = 0; count < buffer.Length; count++)
        result[count] = (byte)buffer[count];
        return result;
    }

    /// <summary>
    /// From here on, methods copy raw bytes rather than values, so results depend on native byte
    /// order. The result length is the byte count divided by the target element size. Byte counts
    /// passed to BlockCopy must fit the destination, so inputs should be a whole multiple of the
    /// target element size.
    /// </summary>
    public static byte[] CopyUShortsToBytes(ushort[] buffer)
    {
        byte[] result = CreateByteArray((long)(buffer.Length * 2));
        System.Buffer.BlockCopy(buffer, 0, result, 0, buffer.Length * 2);
        return result;
    }
    public static uint[] PackUShortsToUInts(ushort[] buffer)
    {
        uint[] result = CreateUIntArray((long)(buffer.Length / 2));
        System.Buffer.BlockCopy(buffer, 0, result, 0, buffer.Length * 2);
        return result;
    }
    public static byte[] CopyIntsToBytes(int[] buffer)
    {
        byte[] result = CreateByteArray((long)(buffer.Length * 4));
        System.Buffer.BlockCopy(buffer, 0, result, 0, buffer.Length * 4);
        return result;
    }
    public static ushort[] CopyIntsToUShorts(int[] buffer)
    {
        ushort[] result = CreateUShortArray((long)(buffer.Length * 2));
        System.Buffer.BlockCopy(buffer, 0, result, 0, buffer.Length * 4);
        return result;
    }
    public static ushort[] CopyBytesToUShorts(byte[] buffer)
    {
        ushort[] result = CreateUShortArray((long)(buffer.Length / 2));
        System.Buffer.BlockCopy(buffer, 0, result, 0, buffer.Length);
        return result;
    }
    public static uint[] CopyBytesToUInts(byte[] buffer)
    {
        uint[] result = CreateUIntArray((long)(buffer.Length / 4));
        System.Buffer.BlockCopy(buffer, 0, result, 0, buffer.Length);
        return result;
    }
    public static short[] CopyBytesToShorts(byte[] buffer)
    {
        short[] result = CreateShortArray((long)(buffer.Length / 2));
        System.Buffer.BlockCopy(buffer, 0, result, 0, buffer.Length);
        return result;
    }
    /// <summary>
    /// The ArrayHandle variants do the same raw copy but return the data inside a handle sized in
    /// target elements, filling its Buffer directly.
    /// </summary>
    public static ArrayHandle<ushort> BytesToUShortBuffer(byte[] buffer)
    {
        ArrayHandle<ushort> result = new ArrayHandle<ushort>(buffer.Length / 2);
        ushort[] arr = result.Buffer;
        System.Buffer.BlockCopy(buffer, 0, arr, 0, buffer.Length);
        return result;
    }
    public static ArrayHandle<uint> BytesToUIntBuffer(byte[] buffer)
    {
        ArrayHandle<uint> result = new ArrayHandle<uint>(buffer.Length / 4);
        uint[] arr = result.Buffer;
        System.Buffer.BlockCopy(buffer, 0, arr, 0, buffer.Length);
        return result;
    }
    public static ArrayHandle<uint> UShortsToUIntBuffer(ushort[] buffer)
    {
        ArrayHandle<uint> result = new ArrayHandle<uint>(buffer.Length / 2);
        uint[] arr = result.Buffer;
        System.Buffer.BlockCopy(buffer, 0, arr, 0, buffer.Length * 2);
        return result;
    }
    public static ArrayHandle<byte> UShortsToByteBuffer(ushort[] buffer)
    {
        ArrayHandle<byte> result = new ArrayHandle<byte>(buffer.Length * 2);
        byte[] arr = result.Buffer;
        System.Buffer.BlockCopy(buffer, 0, arr, 0, buffer.Length * 2);
        return result;
    }
    public static ArrayHandle<byte> UIntsToByteBuffer(uint[] buffer)
    {
        ArrayHandle<byte> result = new ArrayHandle<byte>(buffer.Length * 4);
        byte[] arr = result.Buffer;
        System.Buffer.BlockCopy(buffer, 0, arr, 0, buffer.Length * 4);
        return result;
    }
    public static ArrayHandle<ushort> UIntsToUShortBuffer(uint[] buffer)
    {
        ArrayHandle<ushort> result = new ArrayHandle<ushort>(buffer.Length * 2);
        ushort[] arr = result.Buffer;
        System.Buffer.BlockCopy(buffer, 0, arr, 0, buffer.Length * 4);
        return result;
    }
    /// <summary>
    /// Returns true only for the two deflate-based transfer syntax UIDs listed.
    /// </summary>
    public static bool IsDeflatedSyntax2(string path)
    {
        switch(path) {
            case WelroVo.DicomUIDs.TransferSyntaxes.JPIPReferencedDeflate:
            case WelroVo.DicomUIDs.TransferSyntaxes.DeflatedExplicitVRLittleEndian:
                return true;
        }
        return false;
    }
    /// <summary>
    /// Returns false for the three uncompressed explicit and implicit VR syntaxes and for null or
    /// empty input. Any other non-empty UID counts as non-standard.
    /// </summary>
    public static bool IsNonStandardSyntax(string path)
    {
        switch(path) {
            case WelroVo.DicomUIDs.TransferSyntaxes.ExplicitVRBigEndian:
            case WelroVo.DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian:
            case WelroVo.DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian:
                return false;
        }
        return !string.IsNullOrEmpty(path);
    }
}
