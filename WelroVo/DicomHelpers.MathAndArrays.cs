/*
 * Small stateless helpers for streams, sockets, drawing and arrays. They reopen a file stream for
 * shared reading, pick the wildcard address for an address family, and take integer base-2
 * logarithms. They also compute alignment factors, re-anchor transform matrices, map an extension
 * to an image format, allocate typed arrays and clamp values. Unsupported inputs to the address
 * and format lookups throw DicomException with a numeric code instead of returning null.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using WelroVo;

internal static partial class DicomHelpers
{
	///<summary>Reopens a file stream by its file name for shared reading; other streams are returned unchanged.</summary>
	internal static System.IO.Stream ReopenFileStream(System.IO.Stream stream)
	{
		if (stream is System.IO.FileStream fileStream)
		{
			// A missing file returns the original stream. Otherwise the caller gets a separate
			// read-only stream at position zero and must dispose both it and the original.
			if (File.Exists(fileStream.Name))
			{
				if (false == string.IsNullOrEmpty(fileStream.Name))
				{
					return new System.IO.FileStream(fileStream.Name, System.IO.FileMode.Open,
								 System.IO.FileAccess.Read, System.IO.FileShare.Read);
				}
			}
			return stream;
		}
		else
		{
			return stream;
		}
	}

	internal static IPAddress GetAnyAddress(AddressFamily af)
	{
		switch (af)
		{
			case AddressFamily.InterNetwork:
				return IPAddress.Any;
			case AddressFamily.InterNetworkV6:
				return IPAddress.IPv6Any;
		}
		// Any other family, such as Unix domain sockets, ends here with code 553.
		throw new DicomException(553);
	}

	static public int ReciprocalLog2(float value)
	{
		if (value >= 1) return 0;
		// Truncating 1/value floors the reciprocal, so 0.3 gives 3 and then 1. Zero or a negative
		// value does not yield a positive count and returns 0.
		return Log2Int((int)(1 / value));
	}

	/// <summary>
	/// Each recursion halves the value, so the result is the floor of log2. For example, 10, 5, 2,
	/// 1 gives 3. Zero and negative inputs return 0.
	/// </summary>
	static public int Log2Int(int value)
	{
		if (value <= 1) return 0;
		return (Log2Int(value >> 1) + 1);
	}

	/// <summary>
	/// Same floor-of-log2 recursion as Log2Int, widened to long.
	/// </summary>
	static public int Log2Long(long value)
	{
		if (value <= 1) return 0;
		return (Log2Long(value >> 1) + 1);
	}

	/// <summary>
	/// Same recursion for uint, so there are no negative inputs.
	/// </summary>
	static public int Log2UInt(uint value)
	{
		if (value <= 1) return 0;
		return (Log2UInt(value >> 1) + 1);
	}

	internal static float Diagonal(this SizeF size)
	{
		return (float)Math.Sqrt(size.Width * size.Width + size.Height * size.Height);
	}

	/// <summary>
	/// Flags may be combined, and a later check overwrites an earlier one, so right beats center
	/// and bottom beats middle. BottomCenter gives (0.5, 1), and TopLeft gives (0, 0).
	/// </summary>
	internal static SizeF GetAlignmentFactors(ContentAlignment align)
	{
		float align_x = 0, align_y = 0;

		if ((align & (ContentAlignment.TopCenter | ContentAlignment.MiddleCenter | ContentAlignment.BottomCenter)) != 0)
			align_x = 0.5f;
		if ((align & (ContentAlignment.TopRight | ContentAlignment.MiddleRight | ContentAlignment.BottomRight)) != 0)
			align_x = 1.0f;

		if ((align & (ContentAlignment.MiddleLeft | ContentAlignment.MiddleCenter | ContentAlignment.MiddleRight)) != 0)
			align_y = 0.5f;
		if ((align & (ContentAlignment.BottomLeft | ContentAlignment.BottomCenter | ContentAlignment.BottomRight)) != 0)
			align_y = 1.0f;

		return new SizeF(align_x, align_y);
	}

	internal static Matrix[] OffsetMatrices(Matrix[] matrices, PointF point)
	{
		Matrix[] result = new Matrix[matrices.Length];
		for (int i = 0; i < matrices.Length; i++)
		{
			// Cloning leaves the caller's matrices untouched; the caller owns the returned clones.
			result[i] = matrices[i].Clone();
			// Appending the negated offset zeroes the translation while keeping scale and
			// rotation. Offset (10, 5) with point (3, 4) ends at offset (3, 4).
			result[i].Translate(-result[i].OffsetX,
								  -result[i].OffsetY, MatrixOrder.Append);
			result[i].Translate(point.X, point.Y, MatrixOrder.Append);
		}
		return result;
	}

	internal static ImageFormat ImageFormatFromExtension(string format)
	{
		// Matching ignores case but expects no leading dot, so ".png" throws code 554. A null
		// format throws before the switch.
		switch (format.ToLower())
		{
			case "wmf":
				return System.Drawing.Imaging.ImageFormat.Wmf;
			case "bmp":
				return System.Drawing.Imaging.ImageFormat.Bmp;
			case "emf":
				return System.Drawing.Imaging.ImageFormat.Emf;
			case "jpg":
			case "jpeg":
				return System.Drawing.Imaging.ImageFormat.Jpeg;
			case "gif":
				return System.Drawing.Imaging.ImageFormat.Gif;
			case "tif":
			case "tiff":
				return System.Drawing.Imaging.ImageFormat.Tiff;
			case "png":
				return System.Drawing.Imaging.ImageFormat.Png;
			case "icon":
				return System.Drawing.Imaging.ImageFormat.Icon;
			case "exif":
				return System.Drawing.Imaging.ImageFormat.Exif;
			default:
				throw new DicomException(554, format);
		}
	}

	internal static T[] CreateArray<T>(long count)
	{
		// Elements start zeroed, and a negative count throws OverflowException.
		return new T[count];
	}

	internal static byte[] CreateByteArray(long count)
	{
		return CreateArray<byte>(count);
	}

	internal static short[] CreateShortArray(long count)
	{
		return CreateArray<short>(count);
	}

	internal static ushort[] CreateUShortArray(long count)
	{
		return CreateArray<ushort>(count);
	}

	internal static float[] CreateFloatArray(long count)
	{
		return CreateArray<float>(count);
	}

	internal static uint[] CreateUIntArray(long count)
	{
		return CreateArray<uint>(count);
	}

	internal static int[] CreateIntArray(long count)
	{
		return CreateArray<int>(count);
	}

	static public int Clamp(int value, int min, int max)
	{
		// Assumes min <= max. When they are reversed, the result is min for values below min
		// and otherwise max.
		if (value < min)
			return min;
		if (value > max)
			return max;
		return value;
	}

	static public float Clamp(float value, float min, float max)
	{
		// A NaN value fails both comparisons and is returned unchanged.
		if (value < min)
			return min;
		if (value > max)
			return max;
		return value;
	}

	static public double Clamp(double value, double min, double max)
	{
		if (value < min)
			return min;
		if (value > max)
			return max;
		return value;
	}
}
