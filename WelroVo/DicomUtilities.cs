/*
 * Static helpers for the rest of the library: GDI+ geometry (matrix, rectangle and point
 * conversions, alignment, ellipse outlines, rotation and flip read back from matrices), array
 * allocation with retries and raw reinterpretation between element types, transfer-syntax UID
 * tests, tag packing, UID cleanup and value formatting by VR. Most array converters allocate
 * through AllocateArray, so they share its lock and retry path. Shared state is kept in static
 * fields set up by the static constructor: a GDI lock handed out by Sentinel, an allocation lock,
 * one cached font with its lock, and a sequence counter. AsyncOperation and ErrorHolder let one
 * thread store an exception that another thread later rethrows through ThrowIfFailed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;
using DicomUIDs = WelroVo.DicomUIDs;

internal static class DicomUtilities
{
	/// <summary>
	/// Callers lock on the returned object. With DicomGlobal.LockGdiOperations set, every caller
	/// gets the same gdiLock, so their GDI work runs one at a time. Otherwise each call gets a
	/// fresh object, and locking on it never waits.
	/// </summary>
	internal static object Sentinel()
	{
		if (DicomGlobal.LockGdiOperations)
		{
			return DicomUtilities.gdiLock;
		}
		return new object();
	}

	/// <summary>
	/// Only IPv4 and IPv6 are mapped to their wildcard address; any other family throws.
	/// </summary>
	internal static IPAddress GetAnyAddress(AddressFamily family)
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
	/// Does nothing while Error is null. Otherwise it throws the exception object that was stored,
	/// so the caller sees the failure that was recorded on another path.
	/// </summary>
	public static void ThrowIfFailed(DicomUtilities.ErrorHolder holder)
	{
		if (holder.Error != null)
		{
			throw holder.Error;
		}
	}

	public static Encoding AsciiEncoding()
	{
		return Encoding.ASCII;
	}

	/// <summary>
	/// Scales of 1 or more give 0. Smaller scales use the truncated reciprocal: 0.25 gives 1/0.25 =
	/// 4, which is 2; 0.3 gives 3.33, truncated to 3, which is 1.
	/// </summary>
	public static int ReciprocalLog2(float scale)
	{
		if (scale >= 1f)
		{
			return 0;
		}
		return DicomUtilities.FloorLog2((int)(1f / scale));
	}

	/// <summary>
	/// Counts right shifts until the value is 1 or less, so 8 gives 3 and 9 also gives 3. Zero and
	/// negative inputs give 0 because the loop never runs.
	/// </summary>
	public static int FloorLog2(int value)
	{
		int count = 0;
		while (value > 1)
		{
			count++;
			value >>= 1;
		}
		return count;
	}

	public static int FloorLog2(long value)
	{
		int count = 0;
		while (value > 1L)
		{
			count++;
			value >>= 1;
		}
		return count;
	}

	public static int FloorLog2(uint value)
	{
		int count = 0;
		while (value > 1U)
		{
			count++;
			value >>= 1;
		}
		return count;
	}

	/// <summary>
	/// Turns a ContentAlignment flag into fractions of width and height: the Left/Top variants give
	/// 0, Center/Middle give 0.5, Right/Bottom give 1. TopCenter yields (0.5, 0) and BottomRight
	/// yields (1, 1).
	/// </summary>
	internal static SizeF AlignmentFraction(ContentAlignment alignment)
	{
		float horizontal = 0f;
		if ((alignment & (ContentAlignment.TopCenter | ContentAlignment.MiddleCenter | ContentAlignment.BottomCenter)) != 0)
		{
			horizontal = 0.5f;
		}
		if ((alignment & (ContentAlignment.TopRight | ContentAlignment.MiddleRight | ContentAlignment.BottomRight)) != 0)
		{
			horizontal = 1f;
		}
		float vertical = 0f;
		if ((alignment & (ContentAlignment.MiddleLeft | ContentAlignment.MiddleCenter | ContentAlignment.MiddleRight)) != 0)
		{
			vertical = 0.5f;
		}
		if ((alignment & (ContentAlignment.BottomLeft | ContentAlignment.BottomCenter | ContentAlignment.BottomRight)) != 0)
		{
			vertical = 1f;
		}
		return new SizeF(horizontal, vertical);
	}

	/// <summary>
	/// Returns clones, so the input matrices are left unchanged.
	/// </summary>
	internal static Matrix[] AlignMatrices(Matrix reference, Matrix[] matrices, RectangleF bounds, ContentAlignment alignment)
	{
		Matrix[] aligned = new Matrix[matrices.Length];
		SizeF sizeF;
		for (int i = 0; i < matrices.Length; i++)
		{
			aligned[i] = matrices[i].Clone();
			sizeF = DicomUtilities.AlignmentFraction(alignment);
			// When the reference matrix maps x mostly onto y (about a quarter turn), the
			// horizontal and vertical fractions trade places. This is the same test as
			// IsMostlyVertical.
			if (Math.Abs(reference.Elements[1]) > Math.Abs(reference.Elements[0]))
			{
				sizeF = new SizeF(sizeF.Height, sizeF.Width);
			}
			// The appended translation adds (target − current offset) to the offset, so each clone
			// ends with its offset exactly on the aligned point. For bounds (10, 20, 100, 50) with
			// MiddleCenter, every clone's offset becomes (60, 45).
			aligned[i].Translate(bounds.Left + sizeF.Width * bounds.Width - matrices[i].OffsetX, bounds.Top + sizeF.Height * bounds.Height - matrices[i].OffsetY, MatrixOrder.Append);
		}
		return aligned;
	}

	/// <summary>
	/// Expects the extension without a leading dot, because no case contains one; ".png" falls
	/// through to the exception. ToLower makes the match case-insensitive.
	/// </summary>
	internal static ImageFormat FormatFromExtension(string extension)
	{
		string text = extension.ToLower();
		switch (text)
		{
		case "bmp":
			return ImageFormat.Bmp;
		case "gif":
			return ImageFormat.Gif;
		case "jpg":
		case "jpeg":
			return ImageFormat.Jpeg;
		case "png":
			return ImageFormat.Png;
		case "tif":
		case "tiff":
			return ImageFormat.Tiff;
		case "emf":
			return ImageFormat.Emf;
		case "wmf":
			return ImageFormat.Wmf;
		case "icon":
			return ImageFormat.Icon;
		case "exif":
			return ImageFormat.Exif;
		}
		throw new DicomException(554, extension);
	}

	/// <summary>
	/// The SyncRoot lock is held across every attempt, so concurrent large allocations queue behind
	/// one another. On OutOfMemoryException it calls DicomGlobal.ForceCollect with a size hint of
	/// length × (2 &lt;&lt; attempt): length 1000 gives 4000 on the first retry and 8000 on the
	/// second. It then tries again, and the final attempt rethrows.
	/// </summary>
	internal static T[] AllocateArray<T>(long length)
	{
		lock (DicomUtilities.SyncRoot)
		{
			for (int attempt = 1; attempt <= DicomUtilities.MaxAllocationAttempts; attempt++)
			{
				try
				{
					return new T[length];
				}
				catch (OutOfMemoryException)
				{
					if (attempt == DicomUtilities.MaxAllocationAttempts)
					{
						throw;
					}
					DicomGlobal.ForceCollect((int)length * (2 << attempt), attempt);
				}
			}
		}
		// Reached only if the loop body never runs, which cannot happen while
		// MaxAllocationAttempts is positive.
		return null;
	}

	internal static byte[] AllocateBytes(long length)
	{
		return DicomUtilities.AllocateArray<byte>(length);
	}

	internal static short[] AllocateShorts(long length)
	{
		return DicomUtilities.AllocateArray<short>(length);
	}

	internal static ushort[] AllocateUShorts(long length)
	{
		return DicomUtilities.AllocateArray<ushort>(length);
	}

	internal static float[] AllocateFloats(long length)
	{
		return DicomUtilities.AllocateArray<float>(length);
	}

	internal static uint[] AllocateUInts(long length)
	{
		return DicomUtilities.AllocateArray<uint>(length);
	}

	internal static int[] AllocateInts(long length)
	{
		return DicomUtilities.AllocateArray<int>(length);
	}

	internal static string SanitizeNumericString(string value)
	{
		// Every non-digit, non-dot character becomes '1'. Dot runs then collapse, and leading
		// zeros after a dot are stripped, so "1.007" becomes "1.7". Characters are trimmed from
		// the end until the pattern matches and the length is at most 64. The loop assumes some
		// prefix matches; an empty string is reached only if OidPattern accepts it.
		value = Regex.Replace(value, "[^0-9.]", "1");
		value = Regex.Replace(value, "\\.+", ".");
		value = Regex.Replace(value, "\\.0+([^\\.])", ".$1");
		while (!DicomAttribute.OidPattern.IsMatch(value) || value.Length > 64)
		{
			value = value.Substring(0, value.Length - 1);
		}
		return value;
	}

	/// <summary>
	/// Uses local time, so the count follows the machine's time zone. The fraction is truncated
	/// toward zero.
	/// </summary>
	internal static int MinutesSince2000()
	{
		DateTime now = DateTime.Now;
		TimeSpan timeSpan = now.Subtract(new DateTime(2000, 1, 1));
		return (int)timeSpan.TotalMinutes;
	}

	internal static RSACryptoServiceProvider CreateRsaProvider()
	{
		return new RSACryptoServiceProvider();
	}

	/// <summary>
	/// Applies the full affine transform in place, translation included. The elements are laid out
	/// as [m11, m12, m21, m22, dx, dy], so x' = x·m11 + y·m21 + dx and y' = x·m12 + y·m22 + dy.
	/// </summary>
	internal static void TransformPoints(Matrix matrix, PointF[] points)
	{
		float[] elements = matrix.Elements;
		for (int i = 0; i < points.Length; i++)
		{
			PointF pointF = points[i];
			float x = pointF.X * elements[0] + pointF.Y * elements[2] + elements[4];
			float y = pointF.X * elements[1] + pointF.Y * elements[3] + elements[5];
			points[i].X = x;
			points[i].Y = y;
		}
	}

	/// <summary>
	/// Swaps the first and third byte of every 3-byte group in place; the middle byte stays put.
	/// The loop expects the length to be a multiple of three.
	/// </summary>
	internal static void SwapRgbToBgr(byte[] pixels)
	{
		for (int i = 0; i < pixels.Length; i += 3)
		{
			byte b = pixels[i + 2];
			pixels[i + 2] = pixels[i];
			pixels[i] = b;
		}
	}

	public static Rectangle CreateRectangle(Point location, Size size)
	{
		return new Rectangle(location, size);
	}

	/// <summary>
	/// Saturates rather than wrapping: 300 gives 255 and -5 gives 0.
	/// </summary>
	public static byte ClampToByte(int value)
	{
		if (value > 255)
		{
			return byte.MaxValue;
		}
		if (value < 0)
		{
			return 0;
		}
		return (byte)value;
	}

	/// <summary>
	/// Any UID whose text starts with the general-purpose worklist UID text collapses to that exact
	/// UID. All other UIDs come back unchanged.
	/// </summary>
	public static DicomUid NormalizeWorklistUid(DicomUid uid)
	{
		if (DicomUid.ToText(uid).StartsWith((string)DicomUIDs.MetaSOPClasses.GeneralPurposeWorklist))
		{
			return DicomUid.FromText(DicomUIDs.MetaSOPClasses.GeneralPurposeWorklist.Value);
		}
		return uid;
	}

	/// <summary>
	/// Builds a new Font from name, size and style only.
	/// </summary>
	public static Font CloneFont(Font font)
	{
		return new Font(font.Name, font.Size, font.Style);
	}

	public static Point ToPoint(PointF point)
	{
		return new Point((int)point.X, (int)point.Y);
	}

	public static Size ToSizeTruncated(SizeF size)
	{
		return new Size((int)size.Width, (int)size.Height);
	}

	public static SizeF ToSizeF2(Size size)
	{
		return new SizeF(size.Width, size.Height);
	}

	public static Rectangle ToRectangleTruncated(RectangleF rectangle)
	{
		return new Rectangle((int)rectangle.X, (int)rectangle.Y, (int)rectangle.Width, (int)rectangle.Height);
	}

	/// <summary>
	/// Adds half a unit in the direction of the sign, then truncates: 2.5 gives 3, -2.5 gives -3,
	/// and 0 gives 0.
	/// </summary>
	public static double RoundHalfAway(double value)
	{
		return Math.Truncate(value + 0.5 * Math.Sign(value));
	}

	/// <summary>
	/// The four linear elements are rounded to the nearest 1/steps; with steps 100, 0.70711 becomes
	/// 71/100 = 0.71.
	/// </summary>
	public static Matrix QuantizeMatrix(Matrix matrix, float scale, int steps)
	{
		float[] elements = DicomUtilities.AllocateFloats(6L);
		for (int i = 0; i < 4; i++)
		{
			elements[i] = (float)DicomUtilities.RoundHalfAway((double)(matrix.Elements[i] * steps)) / steps;
		}
		for (int j = 4; j < 6; j++)
		{
			// The offsets are floored instead of rounded and are multiplied by scale both before
			// and after flooring. With scale 1 and steps 4, an offset of 10.3 gives floor(41.2) /
			// 4 = 10.25.
			elements[j] = scale * (float)Math.Floor((double)(scale * matrix.Elements[j] * steps)) / steps;
		}
		return new Matrix(elements[0], elements[1], elements[2], elements[3], elements[4], elements[5]);
	}

	/// <summary>
	/// Adding 0.5 and truncating rounds positive values to nearest, but moves negative ones toward
	/// zero: -1.7 becomes -1.
	/// </summary>
	public static Point RoundToPoint(PointF point)
	{
		return new Point((int)(point.X + 0.5f), (int)(point.Y + 0.5f));
	}

	public static Point TopLeft(Rectangle rectangle)
	{
		return new Point(rectangle.X, rectangle.Y);
	}

	public static PointF TopLeftF(RectangleF rectangle)
	{
		return new PointF(rectangle.X, rectangle.Y);
	}

	public static float BrightnessOf(Color color)
	{
		return color.GetBrightness();
	}

	/// <summary>
	/// True when any channel differs from green, so only pure grays (R = G = B) return false.
	/// </summary>
	public static bool IsChromatic(Color color)
	{
		return color.R != color.G || color.B != color.G;
	}

	public static float PenWidth(Pen pen)
	{
		return pen.Width;
	}

	public static SizeF ToSizeF(Size size)
	{
		return new SizeF(size.Width, size.Height);
	}

	/// <summary>
	/// Throws DicomException when the name does not match DicomAttribute.OidPattern; it returns
	/// normally otherwise.
	/// </summary>
	internal static void ValidateAttributeName(string name)
	{
		if (!DicomAttribute.OidPattern.IsMatch(name))
		{
			throw new DicomException(454, name);
		}
	}

	internal static void SetThreadName(Thread thread, string name)
	{
		thread.Name = name;
	}

	/// <summary>
	/// One shared sans-serif font is kept across calls and is replaced only when a different size
	/// is requested. Every caller asking for the current size gets the same Font instance.
	/// </summary>
	internal static Font GetCachedFont(int size)
	{
		Font result;
		lock (DicomUtilities.FontLock)
		{
			if (DicomUtilities.CachedFont == null || DicomUtilities.CachedFont.Size != size)
			{
				DicomUtilities.CachedFont = new Font(FontFamily.GenericSansSerif, size, FontStyle.Regular);
			}
			result = DicomUtilities.CachedFont;
		}
		return result;
	}

	public static float RadiansToDegrees(double radians)
	{
		return (float)(radians * 180.0 / 3.141592653589793);
	}

	internal static PointF[] GetEllipsePoints(RectangleF bounds)
	{
		return DicomUtilities.ComputeEllipsePoints(DicomUtilities.Center(bounds), bounds.Size);
	}

	/// <summary>
	/// Builds a closed outline of full + 1 points around center. The points per quarter come from
	/// an estimate based on both radii, divided by 40. For radii 20 and 20: π·80 − √(80·80) =
	/// 171.3, divided by 40 is 4.28, which rounds to 4. That gives 16 segments and 17 points. Only
	/// the first quarter is computed with sin and cos; the other quarters are filled by mirroring.
	/// </summary>
	internal static PointF[] ComputeEllipsePoints(PointF center, SizeF size)
	{
		float radiusX = Math.Abs(size.Width / 2f);
		float radiusY = Math.Abs(size.Height / 2f);
		int quarter = (int)Math.Round((double)((float)(3.141592653589793 * (double)(3f * radiusX + radiusY) - Math.Sqrt((double)((3f * radiusX + radiusY) * (radiusX + 3f * radiusY)))) / 40f));
		int half = quarter * 2;
		int full = quarter * 4;
		PointF[] points = new PointF[full + 1];
		float step = (float)(6.283185307179586 / full);
		for (int i = 0; i <= quarter; i++)
		{
			float angle = i * step;
			points[i].X = radiusX * (float)Math.Cos((double)angle);
			points[i].Y = radiusY * (float)Math.Sin((double)angle);
		}
		// Fills indices quarter+1 through half−1 by mirroring the first quarter across the y-axis,
		// walking it backwards. Index half itself is written by the next loop.
		for (int j = 1; j < quarter; j++)
		{
			points[j + quarter].X = -points[quarter - j].X;
			points[j + quarter].Y = points[quarter - j].Y;
		}
		// Point reflection through the origin copies the first half onto the second half; with k =
		// 0 it sets points[half] to (−radiusX, 0).
		for (int k = 0; k < half; k++)
		{
			points[k + half].X = -points[k].X;
			points[k + half].Y = -points[k].Y;
		}
		// The offset is applied only after mirroring, because the mirroring needs coordinates
		// relative to the origin.
		for (int l = 0; l < full; l++)
		{
			points[l].X += center.X;
			points[l].Y += center.Y;
		}
		// Repeats the first point so the polygon closes.
		points[full] = points[0];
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

	public static PointF Center(RectangleF rectangle)
	{
		return new PointF((rectangle.Left + rectangle.Right) / 2f, (rectangle.Top + rectangle.Bottom) / 2f);
	}

	/// <summary>
	/// Flips negative widths or heights so the rectangle starts at its smallest corner. (10, 10,
	/// −4, 6) becomes (6, 10, 4, 6).
	/// </summary>
	public static RectangleF Normalize(RectangleF rectangle)
	{
		float y = Math.Min(rectangle.Top, rectangle.Bottom);
		float x = Math.Min(rectangle.Left, rectangle.Right);
		return new RectangleF(x, y, Math.Abs(rectangle.Width), Math.Abs(rectangle.Height));
	}

	public static Rectangle Normalize(Rectangle rectangle)
	{
		int y = Math.Min(rectangle.Top, rectangle.Bottom);
		int x = Math.Min(rectangle.Left, rectangle.Right);
		return new Rectangle(x, y, Math.Abs(rectangle.Width), Math.Abs(rectangle.Height));
	}

	/// <summary>
	/// Grows every side by dx or dy, so width increases by 2·dx and height by 2·dy; negative values
	/// shrink the rectangle.
	/// </summary>
	public static void Inflate(ref RectangleF rectangle, float dx, float dy)
	{
		rectangle.X = rectangle.X - dx;
		rectangle.Width = rectangle.Width + dx * 2f;
		rectangle.Y = rectangle.Y - dy;
		rectangle.Height = rectangle.Height + dy * 2f;
	}

	/// <summary>
	/// Takes both x values first and then both y values, not one point at a time.
	/// </summary>
	public static float Distance(float x1, float x2, float y1, float y2)
	{
		return (float)Math.Sqrt((double)((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2)));
	}

	public static float Distance(PointF first, PointF second)
	{
		return DicomUtilities.Distance(first.X, second.X, first.Y, second.Y);
	}

	/// <summary>
	/// Reflects the rectangle across the line x + y = pivot.X + pivot.Y, so width and height trade
	/// places. For (0, 0, 4, 2) about its center (2, 1), the result is (1, −1, 2, 4), with the same
	/// center.
	/// </summary>
	internal static RectangleF FlipAlongDiagonal(RectangleF rectangle, PointF pivot)
	{
		float top = pivot.Y + (pivot.X - rectangle.Right);
		float bottom = pivot.Y + (pivot.X - rectangle.Left);
		float left = pivot.X + (pivot.Y - rectangle.Bottom);
		float right = pivot.X + (pivot.Y - rectangle.Top);
		return new RectangleF(left, top, right - left, bottom - top);
	}

	internal static RectangleF CreateRectangle2(PointF location, SizeF size)
	{
		return new RectangleF(location.X, location.Y, size.Width, size.Height);
	}

	internal static Size TruncateSizeF2(RectangleF rectangle)
	{
		return Size.Truncate(rectangle.Size);
	}

	internal static RectangleF MirrorAboutCenter(RectangleF rectangle)
	{
		return DicomUtilities.FlipAlongDiagonal(rectangle, DicomUtilities.Center(rectangle));
	}

	public static Point ToPoint2(Size size)
	{
		return new Point(size.Width, size.Height);
	}

	public static PointF ToPointF2(SizeF size)
	{
		return new PointF(size.Width, size.Height);
	}

	public static Size ToSize2(Point point)
	{
		return new Size(point.X, point.Y);
	}

	public static SizeF ToSizeF2(PointF point)
	{
		return new SizeF(point.X, point.Y);
	}

	public static Size SizeOf2(Rectangle rectangle)
	{
		return new Size(rectangle.Width, rectangle.Height);
	}

	/// <summary>
	/// The corner is mapped as a point, including translation. The size is mapped as a vector
	/// without translation, so under rotation or mirroring the size may turn negative. Passing
	/// normalize = true restores a positive extent.
	/// </summary>
	public static Rectangle TransformRectangle(Matrix matrix, Rectangle rectangle, bool normalize)
	{
		Point[] locations = new Point[1];
		locations[0] = rectangle.Location;
		matrix.TransformPoints(locations);
		Point[] vectors = new Point[1];
		vectors[0] = DicomUtilities.ToPoint2(rectangle.Size);
		// TransformVectors on integer points rounds the mapped size to whole pixels.
		matrix.TransformVectors(vectors);
		Rectangle result = DicomUtilities.CreateRectangle(locations[0], DicomUtilities.ToSize2(vectors[0]));
		if (normalize)
		{
			result = DicomUtilities.Normalize(result);
		}
		return result;
	}

	/// <summary>
	/// Same as the integer overload, but the corner is mapped through the local TransformPoints
	/// instead of Matrix.TransformPoints.
	/// </summary>
	public static RectangleF TransformRectangle(Matrix matrix, RectangleF rectangle, bool normalize)
	{
		PointF[] locations = new PointF[1];
		locations[0] = rectangle.Location;
		DicomUtilities.TransformPoints(matrix, locations);
		PointF[] vectors = new PointF[1];
		vectors[0] = DicomUtilities.ToPointF2(rectangle.Size);
		matrix.TransformVectors(vectors);
		RectangleF result = DicomUtilities.CreateRectangle2(locations[0], DicomUtilities.ToSizeF2(vectors[0]));
		if (normalize)
		{
			result = DicomUtilities.Normalize(result);
		}
		return result;
	}

	public static Matrix InvertCopy(Matrix matrix)
	{
		Matrix inverted = matrix.Clone();
		inverted.Invert();
		return inverted;
	}

	public static PointF TransformPoint(Matrix matrix, PointF point)
	{
		PointF[] points = new PointF[1];
		points[0] = point;
		DicomUtilities.TransformPoints(matrix, points);
		return points[0];
	}

	/// <summary>
	/// Maps the size as a vector, so the matrix translation has no effect and components may come
	/// out negative.
	/// </summary>
	public static SizeF TransformSize(Matrix matrix, SizeF size)
	{
		PointF[] vectors = new PointF[1];
		vectors[0] = new PointF(size.Width, size.Height);
		matrix.TransformVectors(vectors);
		return new SizeF(vectors[0].X, vectors[0].Y);
	}

	public static Point ToPoint(Size size)
	{
		return new Point(size.Width, size.Height);
	}

	public static PointF ToPointF(SizeF size)
	{
		return new PointF(size.Width, size.Height);
	}

	public static Size ToSize(Point point)
	{
		return new Size(point.X, point.Y);
	}

	public static SizeF ToSizeF(PointF point)
	{
		return new SizeF(point.X, point.Y);
	}

	public static Size SizeOf(Rectangle rectangle)
	{
		return new Size(rectangle.Width, rectangle.Height);
	}

	internal static RectangleF CreateRectangle(PointF location, SizeF size)
	{
		return new RectangleF(location.X, location.Y, size.Width, size.Height);
	}

	internal static Size TruncateSizeF(RectangleF rectangle)
	{
		return Size.Truncate(rectangle.Size);
	}

	public static Pen CreatePen(Color color, int width)
	{
		return new Pen(color, width);
	}

	/// <summary>
	/// Drops the sign of each component; a 90° rotation of (4, 2) gives (2, 4) instead of (−2, 4).
	/// </summary>
	public static SizeF TransformSizeAbs(Matrix matrix, SizeF size)
	{
		SizeF sizeF = DicomUtilities.TransformSize(matrix, size);
		return new SizeF(Math.Abs(sizeF.Width), Math.Abs(sizeF.Height));
	}

	/// <summary>
	/// True when the first row's y component outweighs its x component, which is the case for
	/// rotations closer to 90° or 270° than to 0° or 180°.
	/// </summary>
	public static bool IsMostlyVertical(Matrix matrix)
	{
		return Math.Abs(matrix.Elements[1]) > Math.Abs(matrix.Elements[0]);
	}

	public static double Cube(double value)
	{
		return value * value * value;
	}

	/// <summary>
	/// Accepts three fixed codes plus any code whose bits 12–15 equal 0xB; the mask 61440 is 0xF000
	/// and 45056 is 0xB000.
	/// </summary>
	public static bool MatchesStatusCode(int code)
	{
		return code == 262 || code == 278 || code == 263 || (code & 61440) == 45056;
	}

	/// <summary>
	/// Rejects 0, any code with all of bits 8–15 set (mask 65280 = 0xFF00, so 0xFF00 itself fails),
	/// and anything MatchesStatusCode accepts.
	/// </summary>
	public static bool IsRegularCode(int code)
	{
		return code != 0 && (code & 65280) != 65280 && !DicomUtilities.MatchesStatusCode(code);
	}

	public static void Swap(ref int first, ref int second)
	{
		int temp = first;
		first = second;
		second = temp;
	}

	public static void Swap(ref ushort first, ref ushort second)
	{
		ushort temp = first;
		first = second;
		second = temp;
	}

	public static void Swap(ref float first, ref float second)
	{
		float temp = first;
		first = second;
		second = temp;
	}

	public static void Swap(ref byte first, ref byte second)
	{
		byte temp = first;
		first = second;
		second = temp;
	}

	public static void Swap(ref object first, ref object second)
	{
		object temp = first;
		first = second;
		second = temp;
	}

	/// <summary>
	/// Puts the group in the high 16 bits and the element in the low 16 bits: group 0x0010 and
	/// element 0x0020 give 0x00100020. GetGroup and GetElement split the value back apart.
	/// </summary>
	public static uint MakeTag(ushort group, ushort element)
	{
		return ((uint)group << 16) + element;
	}

	public static uint ToUInt(Keyword keyword)
	{
		return (uint)keyword;
	}

	public static int[] ToIntArray(byte[] source)
	{
		int[] result = DicomUtilities.AllocateInts(source.Length);
		for (int i = 0; i < source.Length; i++)
		{
			result[i] = source[i];
		}
		return result;
	}

	/// <summary>
	/// Keeps only the low 8 bits of each value, so 300 becomes 44.
	/// </summary>
	public static byte[] ToByteArray2(int[] source)
	{
		byte[] result = DicomUtilities.AllocateBytes(source.Length);
		for (int i = 0; i < source.Length; i++)
		{
			result[i] = (byte)source[i];
		}
		return result;
	}

	public static ushort[] ToUShortArray2(int[] source)
	{
		ushort[] result = DicomUtilities.AllocateUShorts(source.Length);
		for (int i = 0; i < source.Length; i++)
		{
			result[i] = (ushort)source[i];
		}
		return result;
	}

	public static byte[] ToByteArray2(ushort[] source)
	{
		byte[] result = DicomUtilities.AllocateBytes(source.Length);
		for (int i = 0; i < source.Length; i++)
		{
			result[i] = (byte)source[i];
		}
		return result;
	}

	/// <summary>
	/// Copies raw memory with Buffer.BlockCopy, so the byte order of the result follows the
	/// platform's in-memory layout rather than converting each value.
	/// </summary>
	public static byte[] ToByteArray(ushort[] source)
	{
		byte[] result = DicomUtilities.AllocateBytes(source.Length * 2);
		Buffer.BlockCopy(source, 0, result, 0, source.Length * 2);
		return result;
	}

	public static uint[] ToUIntArray(ushort[] source)
	{
		// Two ushorts pack into one uint, so the destination holds half as many elements. The same
		// memory reinterpretation is used by the other BlockCopy converters below.
		uint[] result = DicomUtilities.AllocateUInts(source.Length / 2);
		Buffer.BlockCopy(source, 0, result, 0, source.Length * 2);
		return result;
	}

	public static byte[] ToByteArray(int[] source)
	{
		byte[] result = DicomUtilities.AllocateBytes(source.Length * 4);
		Buffer.BlockCopy(source, 0, result, 0, source.Length * 4);
		return result;
	}

	public static ushort[] ToUShortArray(int[] source)
	{
		ushort[] result = DicomUtilities.AllocateUShorts(source.Length * 2);
		Buffer.BlockCopy(source, 0, result, 0, source.Length * 4);
		return result;
	}

	public static ushort[] ToUShortArray(byte[] source)
	{
		ushort[] result = DicomUtilities.AllocateUShorts(source.Length / 2);
		Buffer.BlockCopy(source, 0, result, 0, source.Length);
		return result;
	}

	public static uint[] ToUIntArray(byte[] source)
	{
		uint[] result = DicomUtilities.AllocateUInts(source.Length / 4);
		Buffer.BlockCopy(source, 0, result, 0, source.Length);
		return result;
	}

	public static short[] ToShortArray(byte[] source)
	{
		short[] result = DicomUtilities.AllocateShorts(source.Length / 2);
		Buffer.BlockCopy(source, 0, result, 0, source.Length);
		return result;
	}

	/// <summary>
	/// True for every non-empty UID other than the three uncompressed little- and big-endian
	/// syntaxes. Null and empty strings return false.
	/// </summary>
	public static bool IsNativeTransferSyntax(string uid)
	{
		return uid != (string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian && uid != (string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian && uid != (string)DicomUIDs.TransferSyntaxes.ExplicitVRBigEndian && !string.IsNullOrEmpty(uid);
	}

	public static bool IsDeflated(string uid)
	{
		return uid == (string)DicomUIDs.TransferSyntaxes.DeflatedExplicitVRLittleEndian || uid == (string)DicomUIDs.TransferSyntaxes.JPIPReferencedDeflate;
	}

	/// <summary>
	/// Maps each deflated syntax to its plain counterpart; any other UID throws ArgumentException.
	/// </summary>
	public static string GetInflatedSyntax(string uid)
	{
		if (uid == (string)DicomUIDs.TransferSyntaxes.DeflatedExplicitVRLittleEndian)
		{
			return (string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian;
		}
		if (uid == (string)DicomUIDs.TransferSyntaxes.JPIPReferencedDeflate)
		{
			return (string)DicomUIDs.TransferSyntaxes.JPIPReferenced;
		}
		throw new ArgumentException("not a deflated TS");
	}

	public static bool IsJpipReferenced(string uid)
	{
		bool result = uid == (string)DicomUIDs.TransferSyntaxes.JPIPReferenced || uid == (string)DicomUIDs.TransferSyntaxes.JPIPReferencedDeflate;
		if (result)
		{
			// Matching a JPIP syntax also triggers JpipWorkers.Warmup as a side effect.
			JpipWorkers.Warmup();
		}
		return result;
	}

	public static bool IsExplicitVR(string uid)
	{
		return uid != (string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian;
	}

	public static bool IsBigEndian(string uid)
	{
		return uid == (string)DicomUIDs.TransferSyntaxes.ExplicitVRBigEndian;
	}

	/// <summary>
	/// Compatible when the UIDs are equal, or when both fall outside IsNativeTransferSyntax (the
	/// uncompressed set or empty). It also accepts a few listed pairs. The JPIP pair holds in
	/// either direction, but the JPEG pairs hold only from the listed source to the listed target.
	/// </summary>
	public static bool AreCompatible(string source, string target)
	{
		return source == target
			|| (!DicomUtilities.IsNativeTransferSyntax(source) && !DicomUtilities.IsNativeTransferSyntax(target))
			|| (source == (string)DicomUIDs.TransferSyntaxes.JPEGBaseline && target == (string)DicomUIDs.TransferSyntaxes.JPEGExtended)
			|| (source == (string)DicomUIDs.TransferSyntaxes.JPEGLosslessFirstOrder && target == (string)DicomUIDs.TransferSyntaxes.JPEGLossless)
			|| (source == (string)DicomUIDs.TransferSyntaxes.JPIPReferenced && target == (string)DicomUIDs.TransferSyntaxes.JPIPReferencedDeflate)
			|| (source == (string)DicomUIDs.TransferSyntaxes.JPIPReferencedDeflate && target == (string)DicomUIDs.TransferSyntaxes.JPIPReferenced);
	}

	public static bool IsJpegLossyExtended(string uid)
	{
		return uid == (string)DicomUIDs.TransferSyntaxes.JPEGBaseline || uid == (string)DicomUIDs.TransferSyntaxes.JPEGExtended;
	}

	public static bool IsJpegLossyProcess(string uid)
	{
		return uid == (string)DicomUIDs.TransferSyntaxes.JPEGBaseline || uid == (string)DicomUIDs.TransferSyntaxes.JPEGExtended;
	}

	public static bool IsJpeg2000(string uid)
	{
		return uid == (string)DicomUIDs.TransferSyntaxes.JPEG2000Lossless || uid == (string)DicomUIDs.TransferSyntaxes.JPEG2000Lossy;
	}

	public static bool IsAnyJpeg(string uid)
	{
		return DicomUtilities.IsJpegLossyExtended(uid) || DicomUtilities.IsJpegLossyProcess(uid) || DicomUtilities.IsJpeg2000(uid);
	}

	public static ushort BrightnessToUShort(Color color)
	{
		return (ushort)(color.GetBrightness() * 65535f);
	}

	/// <summary>
	/// Integer weights of 35/50/15 add up to 100, so the result never goes past 255. Pure red (255,
	/// 0, 0) gives 8925 / 100 = 89.
	/// </summary>
	public static byte GrayscaleByte(byte red, byte green, byte blue)
	{
		return (byte)((red * 35 + green * 50 + blue * 15) / 100);
	}

	public static ushort GrayscaleUShort(ushort red, ushort green, ushort blue)
	{
		return (ushort)((red * 35 + green * 50 + blue * 15) / 100);
	}

	/// <summary>
	/// Finds the smallest and largest masked sample, read as two's complement when signed is set.
	/// Empty input, or input holding only padding, leaves minimum at 65535 and maximum at 0.
	/// </summary>
	public static void FindRange(ushort[] values, out int minimum, out int maximum, bool skipPadding, ushort padding, ushort mask, bool signed)
	{
		minimum = 65535;
		maximum = 0;
		// For signed data, values above threshold are taken as negative two's complement within
		// the mask and have mask+1 subtracted.
		ushort threshold = (ushort)(mask / 2);
		if (!signed)
		{
			threshold = 32767;
		}
		if (skipPadding)
		{
			// For an empty array, or one holding only padding, minimum stays 65535 and maximum stays 0.
			for (int i = 0; i < values.Length; i++)
			{
				// Padding is compared after masking but before sign conversion, so it must be
				// given in its raw masked form.
				int value = values[i] & mask;
				if (value == padding)
				{
					continue;
				}
				// With mask 0x0FFF, the threshold is 2047, and a raw 4095 becomes 4095 − 4095 − 1
				// = −1.
				if (signed && value > threshold)
				{
					value = value - mask - 1;
				}
				if (value < minimum)
				{
					minimum = value;
				}
				if (value > maximum)
				{
					maximum = value;
				}
			}
		}
		else
		{
			// Without padding skipping, every element is examined.
			for (int j = 0; j < values.Length; j++)
			{
				int value = values[j] & mask;
				if (signed && value > threshold)
				{
					value = value - mask - 1;
				}
				if (value < minimum)
				{
					minimum = value;
				}
				if (value > maximum)
				{
					maximum = value;
				}
			}
		}
	}

	/// <summary>
	/// Maps a query root and DIMSE operation to a fixed SOP class UID. CompositeInstance with C_GET
	/// depends on withoutBulkData. CompositeInstance with C_FIND throws straight away, and the
	/// worklist roots accept only C_FIND.
	/// </summary>
	internal static DicomUid SelectQueryUid(QueryRoot root, DicomOperation operation, bool withoutBulkData)
	{
		DicomUid result = DicomUid.FromText("");
		switch (root)
		{
		case QueryRoot.Patient:
			if (operation == DicomOperation.C_GET)
			{
				result = DicomUid.FromText("1.2.840.10008.5.1.4.1.2.1.3");
			}
			else if (operation == DicomOperation.C_FIND)
			{
				result = DicomUid.FromText("1.2.840.10008.5.1.4.1.2.1.1");
			}
			else if (operation == DicomOperation.C_MOVE)
			{
				result = DicomUid.FromText("1.2.840.10008.5.1.4.1.2.1.2");
			}
			break;
		case QueryRoot.Study:
			if (operation == DicomOperation.C_GET)
			{
				result = DicomUid.FromText("1.2.840.10008.5.1.4.1.2.2.3");
			}
			else if (operation == DicomOperation.C_FIND)
			{
				result = DicomUid.FromText("1.2.840.10008.5.1.4.1.2.2.1");
			}
			else if (operation == DicomOperation.C_MOVE)
			{
				result = DicomUid.FromText("1.2.840.10008.5.1.4.1.2.2.2");
			}
			break;
		case QueryRoot.PatientStudyOnly:
			if (operation == DicomOperation.C_GET)
			{
				result = DicomUid.FromText("1.2.840.10008.5.1.4.1.2.3.3");
			}
			else if (operation == DicomOperation.C_FIND)
			{
				result = DicomUid.FromText("1.2.840.10008.5.1.4.1.2.3.1");
			}
			else if (operation == DicomOperation.C_MOVE)
			{
				result = DicomUid.FromText("1.2.840.10008.5.1.4.1.2.3.2");
			}
			break;
		case QueryRoot.CompositeInstance:
			if (operation == DicomOperation.C_GET)
			{
				if (withoutBulkData)
				{
					result = DicomUid.FromText("1.2.840.10008.5.1.4.1.2.5.3");
				}
				else
				{
					result = DicomUid.FromText("1.2.840.10008.5.1.4.1.2.4.3");
				}
			}
			else if (operation == DicomOperation.C_FIND)
			{
				throw new DicomException(555);
			}
			else if (operation == DicomOperation.C_MOVE)
			{
				result = DicomUid.FromText("1.2.840.10008.5.1.4.1.2.4.2");
			}
			break;
		case QueryRoot.ModalityWorklist:
			if (operation == DicomOperation.C_FIND)
			{
				result = DicomUid.FromText("1.2.840.10008.5.1.4.31");
			}
			break;
		case QueryRoot.GeneralPurposeWorklist:
			if (operation == DicomOperation.C_FIND)
			{
				result = DicomUid.FromText("1.2.840.10008.5.1.4.32.1");
			}
			break;
		}
		// Any root and operation pair that was not matched above leaves the empty UID and ends
		// here with an exception.
		if (DicomUid.IsEqualToText(result, ""))
		{
			throw new DicomException(null, 8, root.ToString());
		}
		return result;
	}

	public static bool IsValidUid(DicomUid uid)
	{
		return DicomAttribute.OidPattern.Match(DicomUid.ToText(uid)).Success;
	}

	/// <summary>
	/// Valid only when both bytes of the code are ASCII uppercase letters (65–90, A–Z).
	/// </summary>
	public static bool IsValidVr(ValueRepresentation vr)
	{
		ushort code = ValueRepresentation.ToCode(vr);
		byte low = (byte)(code & 255);
		byte high = (byte)(code >> 8);
		return low >= 65 && low <= 90 && high >= 65 && high <= 90;
	}

	/// <summary>
	/// Drops characters from the end until the text is a valid UID. Unlike SanitizeNumericString,
	/// it stops at the empty string.
	/// </summary>
	public static string NormalizeUid(string uid)
	{
		while (!DicomUtilities.IsValidUid(DicomUid.FromText(uid)) && uid != "")
		{
			uid = uid.Substring(0, uid.Length - 1);
		}
		return uid;
	}

	/// <summary>
	/// 16-bit grayscale and 1-bit images always count as grayscale. 4- and 8-bit indexed images
	/// count only if every palette entry has R = G = B, and an empty palette passes. Every other
	/// format returns false.
	/// </summary>
	public static bool IsGrayscaleBitmap(Bitmap bitmap)
	{
		if (bitmap.PixelFormat == PixelFormat.Format16bppGrayScale)
		{
			return true;
		}
		if (bitmap.PixelFormat == PixelFormat.Format1bppIndexed)
		{
			return true;
		}
		if (bitmap.PixelFormat != PixelFormat.Format8bppIndexed && bitmap.PixelFormat != PixelFormat.Format4bppIndexed)
		{
			return false;
		}
		Color[] entries = bitmap.Palette.Entries;
		for (int i = 0; i < entries.Length; i++)
		{
			Color color = entries[i];
			if (color.R != color.B || color.R != color.G)
			{
				return false;
			}
		}
		return true;
	}

	public static float DegreesToRadians(double degrees)
	{
		return (float)(degrees * 3.141592653589793 / 180.0);
	}

	/// <summary>
	/// Writes x and y as floats and advances the caller's index by 2, so successive calls fill the
	/// buffer in order.
	/// </summary>
	internal static void WritePoint(float[] buffer, ref int index, double x, double y)
	{
		buffer[index] = (float)x;
		buffer[index + 1] = (float)y;
		index += 2;
	}

	/// <summary>
	/// Here the index is passed by value, so the increments do not reach the caller.
	/// </summary>
	internal static void WritePointAt(float[] buffer, int index, double x, double y)
	{
		buffer[index++] = (float)x;
		buffer[index++] = (float)y;
	}

	/// <summary>
	/// Null and empty strings become an empty string. DateTime values are formatted for the given
	/// VR. Other values are parsed as dates with the current culture and formatted only when the VR
	/// is one of the three that FormatDateTime handles; otherwise, or on any exception, their
	/// ToString() is returned.
	/// </summary>
	internal static string FormatValue(object value, ValueRepresentation vr)
	{
		if (value == null || (value is string && (string)value == ""))
		{
			return "";
		}
		string result;
		try
		{
			DateTime dateTime;
			bool parsed;
			if (value is DateTime)
			{
				dateTime = (DateTime)value;
				parsed = true;
			}
			else
			{
				// The FormatDateTime check keeps date-like text under other VRs from being
				// reformatted.
				parsed = DateTime.TryParse(value.ToString(), out dateTime) && DicomUtilities.FormatDateTime(dateTime, vr) != null;
			}
			if (parsed)
			{
				result = DicomUtilities.FormatDateTime(dateTime, vr);
			}
			else
			{
				result = value.ToString();
			}
		}
		catch
		{
			// If anything in the try block throws, the value's own text is returned instead.
			result = value.ToString();
		}
		return result;
	}

	internal static string FormatDateTime(DateTime value, ValueRepresentation vr)
	{
		ushort code = ValueRepresentation.ToCode(vr);
		// DA
		if (code == 17473)
		{
			return value.ToString("yyyyMMdd");
		}
		// DT
		if (code == 17492)
		{
			return value.ToString("yyyyMMddHHmmss.ffffff");
		}
		// TM
		if (code == 21581)
		{
			return value.ToString("HHmmss.ffffff");
		}
		return null;
	}

	/// <summary>
	/// Interlocked makes the increment safe across threads. The first call returns 1, and the cast
	/// to ushort wraps the sequence from 65535 back to 0.
	/// </summary>
	internal static ushort NextSequenceNumber()
	{
		return (ushort)Interlocked.Increment(ref DicomUtilities.sequenceNumber);
	}

	/// <summary>
	/// Turns every comma into a dot before invariant parsing, so "1,5" reads as 1.5; text with
	/// thousands separators such as "1,000.5" does not parse.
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
	/// Maps the unit y-vector and measures its direction with atan2(x, y). Adding 720 and taking
	/// the result mod 360 keeps it in 0–359. The identity gives 0, and a matrix rotated by 90° maps
	/// (0, 1) to (−1, 0), giving 720 + 90 mod 360 = 90.
	/// </summary>
	internal static int GetRotationAngle(Matrix matrix)
	{
		PointF[] vectors = new PointF[2];
		vectors[0] = new PointF(0f, 0f);
		vectors[1] = new PointF(0f, 1f);
		matrix.TransformVectors(vectors);
		PointF pointF = vectors[1];
		return Convert.ToInt32(720.0 - Math.Round(Math.Atan2((double)pointF.X, (double)pointF.Y) * 180.0 / 3.141592653589793)) % 360;
	}

	/// <summary>
	/// Reads both unit vectors. The x-axis angle carries an extra 270° (630 = 360 + 270), so for
	/// any pure rotation it equals the y-axis angle and flipped is "N". The identity gives angle 0.
	/// Mirroring x gives a y-angle of 0 and an x-angle of 180, so flipped is "Y" with angle 0.
	/// </summary>
	internal static void GetOrientation(Matrix matrix, out string flipped, out int angle)
	{
		Point[] vertical = new Point[2];
		vertical[0] = new Point(0, 0);
		vertical[1] = new Point(0, 1);
		matrix.TransformVectors(vertical);
		int verticalAngle = Convert.ToInt32(Math.Round(Math.Atan2(vertical[1].X, vertical[1].Y) * 180.0 / 3.141592653589793) + 360.0) % 360;
		Point[] horizontal = new Point[2];
		horizontal[0] = new Point(0, 0);
		horizontal[1] = new Point(1, 0);
		matrix.TransformVectors(horizontal);
		int horizontalAngle = Convert.ToInt32(Math.Round(Math.Atan2(horizontal[1].X, horizontal[1].Y) * 180.0 / 3.141592653589793) + 630.0) % 360;
		if (verticalAngle == horizontalAngle)
		{
			flipped = "N";
		}
		else
		{
			flipped = "Y";
			// For a mirrored matrix whose y-axis lies near 90° or 270°, the angle is turned half a
			// turn before being reported.
			if (verticalAngle % 180 == 90)
			{
				verticalAngle += 180;
			}
		}
		// Converts the measured angle into the opposite sense of rotation, kept in 0–359.
		angle = (720 - verticalAngle) % 360;
	}

	/// <summary>
	/// Waits on each handle in turn and returns only after all of them have been signaled; the
	/// order does not change the result.
	/// </summary>
	internal static void WaitAllHandles(EventWaitHandle[] handles)
	{
		for (int i = 0; i < handles.Length; i++)
		{
			handles[i].WaitOne();
		}
	}

	/// <summary>
	/// Only ever raises the worker minimum, and the completion-port minimum is passed back
	/// unchanged.
	/// </summary>
	internal static void EnsureMinThreads(int minimum)
	{
		int workerThreads;
		int completionPortThreads;
		ThreadPool.GetMinThreads(out workerThreads, out completionPortThreads);
		if (minimum > workerThreads)
		{
			ThreadPool.SetMinThreads(minimum, completionPortThreads);
		}
	}

	internal static void CopyStream(Stream source, Stream destination)
	{
		source.CopyTo(destination);
	}

	/// <summary>
	/// Expresses the rectangle as fractions of size: (50, 25, 100, 50) in 200 × 100 gives (0.25,
	/// 0.25, 0.5, 0.5). A zero dimension gives infinities rather than an exception, because the
	/// division is done in float.
	/// </summary>
	internal static RectangleF ToNormalizedRectangle(Rectangle rectangle, Size size)
	{
		return RectangleF.FromLTRB(rectangle.Left / (float)size.Width, rectangle.Top / (float)size.Height, rectangle.Right / (float)size.Width, rectangle.Bottom / (float)size.Height);
	}

	internal static string DescribeLoggable(Loggable loggable)
	{
		if (loggable == null)
		{
			return "-";
		}
		return loggable.Name;
	}

	/// <summary>
	/// Keeps only the addresses of the requested family, in DNS order; if none match, the result is
	/// an empty array.
	/// </summary>
	internal static IPAddress[] ResolveAddresses(string host, AddressFamily family)
	{
		List<IPAddress> list = new List<IPAddress>();
		IPAddress[] hostAddresses = Dns.GetHostAddresses(host);
		for (int i = 0; i < hostAddresses.Length; i++)
		{
			IPAddress address = hostAddresses[i];
			if (address.AddressFamily == family)
			{
				list.Add(address);
			}
		}
		return list.ToArray();
	}

	internal static void CopyBlock(Array source, int sourceIndex, byte[] destination, int destinationIndex, uint length)
	{
		Array.Copy(source, sourceIndex, destination, destinationIndex, length);
	}

	internal static void CopyBlock<T>(T[] source, long sourceIndex, T[] destination, int destinationIndex, long length)
	{
		Array.Copy(source, (int)sourceIndex, destination, destinationIndex, length);
	}

	/// <summary>
	/// Group is the high 16 bits of the keyword value and element the low 16, the same layout
	/// MakeTag and MakeKeyword build.
	/// </summary>
	internal static ushort GetGroup(Keyword keyword)
	{
		return (ushort)((uint)keyword >> 16);
	}

	internal static ushort GetElement(Keyword keyword)
	{
		return (ushort)((uint)keyword & 65535U);
	}

	internal static Keyword MakeKeyword(ushort group, ushort element)
	{
		return (Keyword)((group << 16) + element);
	}

	internal static bool IsMpegSyntax(string uid)
	{
		return uid == (string)DicomUIDs.TransferSyntaxes.MPEG2 || uid == (string)DicomUIDs.TransferSyntaxes.MPEG2_HL || uid == (string)DicomUIDs.TransferSyntaxes.MPEG4 || uid == (string)DicomUIDs.TransferSyntaxes.MPEG4_BD;
	}

	internal static bool IsLossyJpegSyntax(string uid)
	{
		return uid == (string)DicomUIDs.TransferSyntaxes.JPEG2000Lossy || uid == (string)DicomUIDs.TransferSyntaxes.JPEGBaseline || uid == (string)DicomUIDs.TransferSyntaxes.JPEGExtended;
	}

	/// <summary>
	/// Adds one and clears the lowest bit: 5 gives 6, and 6 stays 6. uint.MaxValue wraps to 0.
	/// </summary>
	internal static uint RoundUpToEven(uint value)
	{
		return value + 1U & 4294967294U;
	}

	internal static uint RoundUpToEven(int value)
	{
		return DicomUtilities.RoundUpToEven((uint)value);
	}

	/// <summary>
	/// Returns a fixed limit for two specific syntax strings and uint.MaxValue for everything else.
	/// </summary>
	internal static uint GetMaxPixelValue(string transferSyntax)
	{
		if (transferSyntax == "1.2.840.10008.1.2.4.51")
		{
			return 4095u;
		}
		if (transferSyntax == "1.2.840.10008.1.2.4.50")
		{
			return 255u;
		}
		return uint.MaxValue;
	}

	/// <summary>
	/// An ArgumentException from the Bitmap constructor is rethrown as a DicomException that keeps
	/// the original as its inner exception.
	/// </summary>
	internal static Bitmap LoadBitmap(Stream stream)
	{
		Bitmap result;
		try
		{
			result = new Bitmap(stream);
		}
		catch (ArgumentException innerException)
		{
			throw new DicomException(null, 999, "Windows error decompressing bitmap", innerException);
		}
		return result;
	}

	/// <summary>
	/// Creates every lock object before any static helper can use it.
	/// </summary>
	static DicomUtilities()
	{
		DicomUtilities.gdiLock = new object();
		DicomUtilities.SyncRoot = new object();
		DicomUtilities.sequenceNumber = 0;
		DicomUtilities.CachedFont = null;
		DicomUtilities.FontLock = new object();
	}

	/// <summary>
	/// Handed out by Sentinel only while DicomGlobal.LockGdiOperations is set.
	/// </summary>
	private static object gdiLock;

	/// <summary>
	/// Serializes every AllocateArray call, including its retries.
	/// </summary>
	internal static object SyncRoot;

	private const int MaxAllocationAttempts = 10;

	/// <summary>
	/// Advanced only through Interlocked in NextSequenceNumber.
	/// </summary>
	private static int sequenceNumber;

	/// <summary>
	/// Read and replaced only under FontLock in GetCachedFont.
	/// </summary>
	internal static Font CachedFont;

	internal static object FontLock;

	public const int MillisecondsPerSecond = 1000;

	public const int UnitStep = 1;

	/// <summary>
	/// Pairs a completion handle with an error slot. A worker records a failure through
	/// SetException, and the thread that waits calls ThrowIfFailed to rethrow it. Nothing here
	/// clears a stored error, so it stays until ErrorState is replaced.
	/// </summary>
	internal class AsyncOperation
	{
		public void SetException(Exception exception)
		{
			this.ErrorState.Error = exception;
		}

		public void ThrowIfFailed()
		{
			DicomUtilities.ThrowIfFailed(this.ErrorState);
		}

		public EventWaitHandle CompletionHandle;

		public DicomUtilities.ErrorHolder ErrorState = new DicomUtilities.ErrorHolder();
	}

	/// <summary>
	/// A mutable box for one exception. It is passed by reference, so a failure stored by one party
	/// becomes visible to another.
	/// </summary>
	internal class ErrorHolder
	{
		public Exception Error;
	}
}
