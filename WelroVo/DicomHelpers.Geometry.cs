/*
 * Static helpers for a DICOM toolkit. They convert between float and integer System.Drawing
 * geometry, transform points and round matrices, swap pixel sample bytes in place, normalize UID
 * strings, classify status codes and run a data-set validation. Most methods stand alone;
 * IsUnknownCode calls IsKnownStatusCode, RadiansToDegrees calls NormalizeDegrees, and
 * GetCachedFont shares DefaultFont under PendingLock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using WelroVo;
using DicomUIDs = WelroVo.DicomUIDs;

static partial class DicomHelpers
{
	/// <summary>
	/// Each character other than a digit or dot becomes '1', runs of dots collapse, and leading
	/// zeros after a dot are dropped. Trailing characters are then cut one at a time until
	/// OidPattern matches and the length is at most 64, e.g. "1.2a.005" becomes "1.21.5".
	/// </summary>
	internal static string NormalizeNumericString(string value)
	{
		value = System.Text.RegularExpressions.Regex.Replace(value, @"[^0-9.]", "1");
		value = System.Text.RegularExpressions.Regex.Replace(value, @"\.+", ".");
		value = System.Text.RegularExpressions.Regex.Replace(value, @"\.0+([^\.])", ".$1");

		while (!DicomAttribute.OidPattern.IsMatch(value) || value.Length > 64)
		{
			value = value.Substring(0, value.Length - 1);
		}
		return value;
	}

	/// <summary>
	/// Counts whole minutes from the fixed base date to local now, truncated to int.
	/// </summary>
	internal static int MinutesSince2000()
	{
		var dt = DateTime.Now;
		var df = dt.Subtract(new DateTime(2000, 1, 1));
		return (int)df.TotalMinutes;
	}

	internal static void TransformPoints2(Matrix matrix, PointF[] points)
	{
		// Elements is read once into a local and indexed as m11, m12, m21, m22, dx, dy, so x' =
		// x*m11 + y*m21 + dx.
		float[] el = matrix.Elements; 
		for (int i = 0; i < points.Length; ++i)
		{
			var ea = points[i];
			var i_x = ea.X * el[0] + ea.Y * el[2] + el[4];
			var i_y = ea.X * el[1] + ea.Y * el[3] + el[5];
			points[i].X = i_x;
			points[i].Y = i_y;
		}
	}

	/// <summary>
	/// One-byte samples swap the first and third bytes of every 3-byte group, e.g. RGB to BGR; any
	/// other size swaps the 2-byte words at offsets 0 and 4 of every 6-byte group. A trailing
	/// partial group is left as is, e.g. length 7 with 1-byte samples handles offsets 0 and 3 only.
	/// </summary>
	internal static void SwapSampleBytes(byte[] data, int bytesPerSample, int length)
	{
		int index;
		switch (bytesPerSample)
		{
			case 1:
				for (index = 0; index < length - 2; index += 3)
				{
					var b = data[index + 2];
					data[index + 2] = data[index];
					data[index] = b;
				}
				break;
			default:
				for (index = 0; index < length - 5; index += 6)
				{
					var b1 = data[index + 4];
					var b2 = data[index + 5];
					data[index + 4] = data[index];
					data[index + 5] = data[index + 1];
					data[index] = b1;
					data[index + 1] = b2;
				}
				break;
		}
	}

	/// <summary>
	/// Corners run top-left, top-right, bottom-right, bottom-left.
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

	public static PointF BottomRightF(this RectangleF rect)
	{
		return new PointF(rect.Right, rect.Bottom);
	}

	/// <summary>
	/// For example, -5 gives 0 and 300 gives 255.
	/// </summary>
	public static byte ClampToByte(int value)
	{
		if (value < 0) return 0;
		return value > 255 ? (byte)255 : (byte)value;
	}

	/// <summary>
	/// A UID beginning with the General Purpose Worklist class UID, including a longer one, is
	/// replaced by that base UID; other UIDs return unchanged.
	/// </summary>
	public static UidString NormalizeWorklistClass(UidString uid)
	{
		return UidString.ToStringValue(uid).StartsWith(
		         (string)DicomUIDs.MetaSOPClasses.GeneralPurposeWorklist)
		           ? UidString.FromString(DicomUIDs.MetaSOPClasses.GeneralPurposeWorklist.Value)
	             : uid;
	}

	public static Font CloneFont(Font font)
	{
		// Only name, size and style are copied into the new Font.
		return new Font(font.Name, font.Size, font.Style);
	}

	/// <summary>
	/// The int casts truncate toward zero, so -1.7 gives -1.
	/// </summary>
	public static Point ToPointTruncated(PointF point)
	{
		return new Point((int)point.X, (int)point.Y);
	}

	public static Size ToSize(SizeF size)
	{
		return new Size((int)size.Width, (int)size.Height);
	}

	public static Rectangle ToRectangleTruncated(RectangleF rect)
	{
		return new Rectangle((int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height);
	}

	/// <summary>
	/// The four linear elements are rounded to steps of 1/precision. The offsets are scaled,
	/// floored and scaled again: scale 2, precision 10 and dx 1.23 give floor(24.6) = 24, so
	/// 2*24/10 = 4.8.
	/// </summary>
	public static Matrix RoundMatrixElements(Matrix matrix, float scale, int precision)
	{
		var elements = CreateFloatArray(6L);
		for (int i = 0; i < 4; i++)
		{
			elements[i] = RoundTo(matrix.Elements[i] * precision, 0) / precision;
		}
		for (int i = 4; i < 6; i++)
		{
			elements[i] = scale * (float)Math.Floor(scale * matrix.Elements[i] * precision) / precision;
		}
		return new Matrix(elements[0], elements[1], elements[2], elements[3], elements[4], elements[5]);
	}

    public static float RoundTo(float value, int digits)
    {
        return (float) Math.Round(value, digits);
    }

	/// <summary>
	/// Adding 0.5 and truncating rounds half up for non-negative values; -1.7 gives -1.
	/// </summary>
	public static Point ToPointRounded(PointF point)
	{
		return new Point((int)(point.X + 0.5f), (int)(point.Y + 0.5f));
	}

	public static Point TopLeft(Rectangle rect)
	{
		return new Point(rect.X, rect.Y);
	}

	public static PointF TopLeftF(RectangleF rect)
	{
		return new PointF(rect.X, rect.Y);
	}

	public static bool IsColored(Color color)
	{
		// Alpha is ignored; only unequal RGB channels count as colored.
		return color.R != color.G || color.B != color.G;
	}

	public static SizeF ToSizeF(Size size)
	{
		return new SizeF(size.Width, size.Height);
	}

	/// <summary>
	/// Throws the first error found by Basic and CharacterSet validation; null or empty results
	/// return silently.
	/// </summary>
	internal static void ValidateDataSet(string instanceUid)
	{
		List<DicomValidationException> errors =
				new DicomDataSet()
				{
					InstanceUID = instanceUid,
					ValidationTypes =
						WelroVo.Enums.ValidationTypes.Basic |
						WelroVo.Enums.ValidationTypes.CharacterSet
				}.ValidateAll();
		if (errors == null)
			return;
		if (!errors.Any())
			return;
		throw errors.FirstOrDefault();
	}

	internal static void SetThreadName(Thread thread, string name)
	{
		thread.Name = name;
	}

	internal static Font GetCachedFont(int size)
	{
		Font font;
		lock (PendingLock)
		{
			// The shared font is rebuilt only when the requested size differs, and callers share
			// one instance.
			if (DefaultFont == null || DefaultFont.Size != size)
			{
				DefaultFont = new Font(FontFamily.GenericSansSerif, size, FontStyle.Regular);
			}
			font = DefaultFont;
		}

		return font;
	}

	/// <summary>
	/// An empty rectangle is skipped so that the union is not stretched to cover its location.
	/// </summary>
	public static RectangleF UnionNonEmpty(this RectangleF first, RectangleF second)
	{
		if (first.IsEmpty)
			return second;
		if (second.IsEmpty)
			return first;
		return RectangleF.Union(first, second);
	}

	public static float RadiansToDegrees(double radians)
	{
		// The angle is negated before conversion, so pi/2 becomes -90 before normalization.
		return NormalizeDegrees((float)(-radians * 180 / Math.PI));
	}

	public static double Cube(double value)
	{
		return value * value * value;
	}

	public static bool IsKnownStatusCode(int code)
	{
		switch (code)
		{
			// 0x0106, 0x0116 and 0x0107 are listed explicitly; other codes pass only when their
			// top nibble is 0xB.
			case 262:
			case 278:
			case 263:
				return true;
			default:
				return (code & 0xF000) == 0xB000;
		}
	}

	public static bool IsUnknownCode(int code)
	{
		// Zero and every code whose high byte is 0xFF are never treated as unknown.
		if (code == 0 || (code & 0xFF00) == 0xFF00)
			return false;

		return !IsKnownStatusCode(code);
	}

	public static void Swap<T>(ref T first, ref T second)
	{
		var temp = first;
		first = second;
		second = temp;
	}

	public static uint CombineWords(UInt16 high, UInt16 low)
	{
		// For example, high 1 and low 2 give 0x00010002.
		return ((uint)high << 16) + low;
	}

	public static uint KeywordToTag(WelroVo.Enums.Keyword keyword)
	{
		return (uint)keyword;
	}

	/// <summary>
	/// Each byte widens to an int in 0..255.
	/// </summary>
	public static int[] CopyToIntArray(byte[] bytes)
	{
		var result = CreateIntArray(bytes.Length);
		for (var i = 0; i < bytes.Length; ++i)
			result[i] = bytes[i];
		return result;
	}
}
