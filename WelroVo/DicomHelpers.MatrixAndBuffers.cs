/*
 * Geometry helpers for rectangles, points, sizes and matrix transforms, plus small utilities for
 * hashing, console banners, pooled arrays, frame checks and licence-key checks. The main routine
 * rebuilds the pixel data of a data set from a private item sequence. It joins each item's raw
 * bytes, reads the image size and a per-frame offset table from that buffer, wraps each frame in a
 * patched header and trailer, then writes the frame count, rows and columns and imports the
 * frames. Pooled arrays from the Rent methods should be handed back through ReturnArray.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;
using WelroVo;

internal static partial class DicomHelpers
{
    internal static RectangleF MirrorRectangleAbout(RectangleF rect, PointF point)
    {
        float right = point.Y + (point.X - rect.Right);
        float left = point.Y + (point.X - rect.Left);
        float bottom = point.X + (point.Y - rect.Bottom);
        float top = point.X + (point.Y - rect.Top);
        return new RectangleF(bottom, right, top - bottom, left - right);
    }

    internal static RectangleF CreateRectangle(PointF location, SizeF size)
    {
          return new RectangleF(location.X, location.Y, size.Width, size.Height);
    }

    internal static RectangleF CenterRectangle(RectangleF rect)
    {
         
        return MirrorRectangleAbout(rect, GetCenter(rect));
    }

    public static Point SizeToPoint(Size size)
    {

        return new Point((int) ((long) size.Width), (int) ((long) size.Height));
    }

    public static PointF SizeToPointF(SizeF size)
    {

        return new PointF(size.Width, size.Height);
    }

    /// <summary>
    /// Truncates each dimension toward zero, so a width of 3.9 becomes 3.
    /// </summary>
    internal static Size TruncateRectangleSize(RectangleF rect)
    {

        return Size.Truncate(rect.Size);
    }

    public static Size PointToSize(Point point)
    {

        return new Size(point.X, point.Y);
    }

    public static Size GetRectangleSize(Rectangle rect)
    {
          return new Size(rect.Width, rect.Height);
    }

    public static SizeF PointToSizeF(PointF point)
    {

        return new SizeF(point.X, point.Y);
    }

    public static Rectangle TransformRectangle(this Matrix matrix, Rectangle rect)
    {

        return Rectangle.Round(matrix.TransformBounds((RectangleF) rect));
    }

    /// <summary>
    /// Transforms the four points from Corners in place and returns the axis-aligned box around
    /// them, so a rotated rectangle gets larger bounds.
    /// </summary>
    public static RectangleF TransformBounds(this Matrix matrix, RectangleF rect)
    {
        PointF[] corners;
        
        TransformPoints(matrix, corners = Corners(rect));
        return RectangleF.FromLTRB(
          corners.Min(point => point.X),
          corners.Min(point => point.Y),
          corners.Max(point => point.X),
          corners.Max(point => point.Y));
    }

    /// <summary>
    /// Overwrites each point with its transformed value through a SharpDX matrix, keeping only X
    /// and Y. A null array is left alone.
    /// </summary>
    internal static void TransformPoints(this Matrix matrix, PointF[] points)
    {
          
        if (points == null)
        {
              return;
        }

        SharpDX.Matrix transform = GraphicsExtensions.ToMatrix(matrix);
        for (int index = 0; index < points.Length; ++index)
        {
            SharpDX.Vector2 transformed = (SharpDX.Vector2) SharpDX.Vector2.Transform(GraphicsExtensions.ToVector2(points[index]), transform);
            points[index] = new PointF(transformed.X, transformed.Y);
        }
    }



    public static Pen CreatePen(Color color, int width)
    {
        
        return new Pen(color, width);
    }

    /// <summary>
    /// Rotates about center. With a cosine of 0 and a sine of 1 (a quarter turn), (1,0) about (0,0)
    /// gives x = 0 and y = -1.
    /// </summary>
    public static PointF RotatePoint(this PointF point, PointF center, float angle)
    {
        float y;
        
        float x = (float) (center.X + (point.X - center.X) *
                                   Math.Cos(DegreesToRadians((double) angle)) +
                                   (point.Y - center.Y) *
                                   Math.Sin(DegreesToRadians((double) angle)));
        y = (float) (center.Y - (point.X - center.X) *
                     Math.Sin(DegreesToRadians((double) angle)) + (point.Y -
                                                  center.Y) *
                     Math.Cos(DegreesToRadians((double) angle)));
        return new PointF(x, y);
    }

    /// <summary>
    /// Elements[0] and Elements[1] are the first matrix row. The result is true when its second
    /// entry is larger in magnitude than its first.
    /// </summary>
    public static bool IsVerticalDominant(Matrix matrix)
    {
          return (double) Math.Abs(matrix.Elements[1]) >
               (double) Math.Abs(matrix.Elements[0]);
    }

    /// <summary>
    /// Frame numbers are 1-based: valid values run from 1 to FrameCount inclusive.
    /// </summary>
    internal static void ValidateFrameIndex(int frame, DicomDataSet dataSet)
    {
        if (frame < 1 || frame > dataSet.FrameCount)
            throw new DicomException(null, 82);
    }

    /// <summary>
    /// Clamps into [0,1], so -0.2 gives 0 and 1.5 gives 1.
    /// </summary>
    internal static float ClampUnit(float value)
    {
        if (value < 0f)
            value = 0f;
        else if (value > 1f)
            value = 1f;
        return value;
    }

    public static void WriteToConsole(string text)
    {
        Console.WriteLine(text);
    }

    public static byte[] ComputeHashBytes(string text)
    {
          return DicomHelpers.hasher.ComputeHash(Encoding.ASCII.GetBytes(text));
    }

    public static string ComputeHashString(string text)
    {

        return DicomHelpers.ToHexString(Encoding.ASCII.GetBytes(text));
    }

    /// <summary>
    /// Hashes the data with the shared hasher before encoding, so the output is the digest as two
    /// lowercase hex digits per byte, not the input itself.
    /// </summary>
    public static string ToHexString(byte[] data)
    {

        return string.Join(string.Empty,
                           DicomHelpers.hasher.ComputeHash(data)
                             .SelectMany(value =>
                             value.ToString("x2"))
                             .ToArray());
    }

    /// <summary>
    /// Centres the title in a 50-character rule. A 10-character title gets (50-10)/2 = 20 spaces,
    /// and titles of 50 or more get none. The footer follows the last newline directly.
    /// </summary>
    public static string FormatBanner(string title, string footer = "")
    {
        int width = 50;
        int repeatCount = 0;
        if (title.Length < width)
            repeatCount = (width - title.Length) / 2;

        return Environment.NewLine + new string('*', width) + Environment.NewLine +
               new string(' ', repeatCount) + title + Environment.NewLine +
               new string('*', width) + Environment.NewLine + footer;
    }

    internal static void ImportPixelFrames(ushort element, DicomDataSet dataSet)
    {
        DicomGlobal.AddDictionaryElement(32257, 4114, "OB", "1-n",
                                         "hologic pixel");
        // Setting the type to SQ lets the value read back as an item collection. If it does not,
        // or the creator text lacks the expected marker, the method returns unchanged.
        dataSet[32257, element].VRType = (CVRType) "SQ";
        DicomDataSetCollection items = dataSet[32257, element].Value as
                                                            DicomDataSetCollection;
        object privateCreator = dataSet[32257, 16].Value;
        bool isHologic = privateCreator != null && privateCreator.ToString().Contains("HOLOGIC");
        if (items == null || !isHologic)
            return;

        dataSet.Remove(32736, 16);
        byte[] jpegHeader = new byte[25]
                            {
                                    byte.MaxValue, 216, byte.MaxValue,
                                    247, 0, 11,
                                    8, 0, 4, 0,
                                    4, 1, 1, 17,
                                    0, byte.MaxValue, 218,
                                    0, 8, 1, 1,
                                    0, 0, 0, 0
                            };
        byte[] jpegTrailer = new byte[3]
                             {
                                     byte.MaxValue, 217, 0
                             };
        byte[] pixelBytes = new byte[0];
        // Joins the raw bytes of every item, in order, into one buffer by growing it and copying
        // each item onto the end.
        for (int index = 0; index < items.Count; ++index)
        {
            int length = pixelBytes.Length;
            byte[] itemBytes =
                (items[index][32257, 4114].RawData as
                     byte[]);
            Array.Resize(ref pixelBytes, length + itemBytes.Length);
            Array.Copy(itemBytes, 0, pixelBytes, length,
                       itemBytes.Length);
        }

        // The last 1024 bytes hold the frame offset table, so anything shorter cannot be parsed.
        if (pixelBytes.Length < 1024)
            throw new System.IO.InvalidDataException("Pixel data is too short.");

        short frameCount = BitConverter.ToInt16(pixelBytes, 20);
        int columns = BitConverter.ToInt32(pixelBytes, 24);
        int rows = BitConverter.ToInt32(pixelBytes, 28);
        int nearValue = BitConverter.ToInt32(pixelBytes, 36);
        // Header bytes are overwritten from the buffer's size fields. Rows and columns go in with
        // their two low bytes swapped in order.
        jpegHeader[6] = pixelBytes[32];
        jpegHeader[7] = pixelBytes[29];
        jpegHeader[8] = pixelBytes[28];
        jpegHeader[9] = pixelBytes[25];
        jpegHeader[10] = pixelBytes[24];
        jpegHeader[22] = pixelBytes[36];
        List<byte[]> frames = new List<byte[]>();
        for (int frame = 0; frame < frameCount; ++frame)
        {
            // Each frame reads two adjacent 4-byte offsets, its start and its end, counting from
            // 1024 bytes before the end of the buffer.
            int tableIndex = pixelBytes.Length - 1024 + frame * 4;
            if (tableIndex + 8 > pixelBytes.Length)
                throw new System.IO.InvalidDataException("Frame table exceeds pixel data.");
            int start = BitConverter.ToInt32(pixelBytes, tableIndex);
            int end = BitConverter.ToInt32(pixelBytes, tableIndex + 4);
            if (start < 0 || end < start || end > pixelBytes.Length)
                throw new System.IO.InvalidDataException("Frame offsets exceed pixel data.");
            int frameLength = end - start;
            // The length is rounded down to even after adding 3, so 2 or 3 trailer bytes follow
            // the frame. A 25-byte header with a 100-byte frame gives 128 and copies 3 bytes,
            // while a 101-byte frame gives 128 and copies 2.
            byte[] frameBytes = new byte[jpegHeader.Length + frameLength + 3 &
                                       2147483646];
            Array.Copy(jpegHeader, frameBytes, jpegHeader.Length);
            Array.Copy(pixelBytes, start, frameBytes,
                       jpegHeader.Length, frameLength);
            Array.Copy(jpegTrailer, 0, frameBytes,
                       jpegHeader.Length + frameLength,
                       frameBytes.Length - (jpegHeader.Length + frameLength));
            frames.Add(frameBytes);
        }

        // The frame count, rows and columns come from the joined buffer and are written before the
        // private element is removed and the frames are imported.
        dataSet.Add(40, 8, frameCount);
        dataSet.Add(40, 16, rows);
        dataSet.Add(40, 17, columns);
        dataSet.Remove(32257, element);

        // A zero value at offset 36 picks the first syntax, and any other value picks the second.
        string pc = nearValue == 0
                        ? "1.2.840.10008.1.2.4.80"
                        : "1.2.840.10008.1.2.4.81";
        dataSet.ImportPixelData(frames, pc);
    }

    internal static byte[] RentBytes(uint length)
    {

        return RentArray<byte>(length);
    }

    internal static byte[] RentByteBuffer(int length)
    {
          return RentArray<byte>(length);
    }

    internal static int[] RentIntArray(int length)
    {

        return RentArray<int>(length);
    }

    public static short[] RentShortArray(int length)
    {

        return RentArray<short>(length);
    }

    private static T[] RentArray<T>(uint length)
    {
          return RentArray<T>((int) length);
    }

    /// <summary>
    /// The shared pool may return an array longer than requested, so callers must track the length
    /// they asked for.
    /// </summary>
    internal static T[] RentArray<T>(int length)
    {
          return ArrayPool<T>.Shared.Rent(length);
    }

    /// <summary>
    /// Null is ignored. Arrays go back without clearing, so later renters may see old contents.
    /// </summary>
    internal static void ReturnArray<T>(T[] array)
    {
        if (array == null)
        {
              return;
        }
        
        ArrayPool<T>.Shared.Return(array, false);
    }

    /// <summary>
    /// A key must be used with the matching mode. A single pattern match used online throws, and a
    /// key without exactly one match used offline throws. Every other case returns.
    /// </summary>
    internal static void ValidateLicenceKey(string key, bool online)
    {
        bool matches = licenseKeyPattern.Matches(key).Count == 1;
        if (matches && online)
            throw new DicomException(599,
                                     "'" + key +
                                     "' could be an Offline Activation Token, try activating Offline instead");
        if (matches || online)
            return;
        throw new DicomException(599,
                                 "'" + key +
                                 "' could be an Online Licence Key, try activating Online instead");
    }
}
