/*
 * Static helpers for stream reading, GDI+ geometry, assembly loading and shared locking. The
 * stream readers all lock the stream, set its Position and then read, so two callers locking the
 * same stream cannot interleave a seek with another's read. Each one throws DicomException 504
 * when fewer bytes arrive than asked for. The array readers copy through a buffer taken from
 * RentBytes in chunks of at most 65536 bytes, swapping byte order when unitSize is above 1, and
 * hand the buffer back through ReturnArray.
 */
using System;

internal static partial class DicomHelpers
{
	private const float FloatTolerance = 0.001f;

	public const int DefaultLimit = 1000;

	public const int UnitValue = 1;

	/// <summary>
	/// Handed out by GdiSyncRoot when DicomGlobal.LockGdiOperations is set, so all GDI work then
	/// shares this one monitor.
	/// </summary>
	private static readonly object cacheLock = new object();

	internal static readonly object ResourceLock = new object();

	private static readonly System.Security.Cryptography.SHA256CryptoServiceProvider hasher = new System.Security.Cryptography.SHA256CryptoServiceProvider();

	private static int instanceCount = 0;

	private static System.Drawing.Font defaultFont;

	internal static readonly object PendingLock = new object();

	internal static readonly object CacheLock = new object();

	/// <summary>
	/// Matches any character outside the printable ASCII range from space to tilde.
	/// </summary>
	private static readonly System.Text.RegularExpressions.Regex licenseKeyPattern = new System.Text.RegularExpressions.Regex("[^ -~]");

	// Set by the static constructor.
	internal static readonly string[] PlatformNames;

	internal static System.Drawing.Font DefaultFont
	{
		get
		{
			return defaultFont;
		}
		set
		{
			defaultFont = value;
		}
	}

	internal static object GdiSyncRoot
	{
		get
		{
			if (WelroVo.DicomGlobal.LockGdiOperations)
			{
				return cacheLock;
			}
			// A fresh object gives each caller its own lock, so locking on it excludes nobody and
			// GDI calls run without serialising.
			return new object();
		}
	}

	public static System.Text.Encoding AsciiEncoding
	{
		get
		{
			return System.Text.Encoding.ASCII;
		}
	}

	/// <summary>
	/// Miter joins can stick out past the stroke, so their extent is MiterLimit times width over
	/// two. Width 4 with limit 10 gives 20, while any other join gives just the width, 4.
	/// </summary>
	internal static float GetPenJoinExtent(this System.Drawing.Pen pen)
	{
		if (pen.LineJoin != System.Drawing.Drawing2D.LineJoin.MiterClipped && pen.LineJoin != System.Drawing.Drawing2D.LineJoin.Miter)
		{
			return GraphicsExtensions.PenWidth(pen);
		}
		return pen.MiterLimit * GraphicsExtensions.PenWidth(pen) / 2f;
	}

	/// <summary>
	/// AddRef followed by Release leaves the count as it was, and Release returns that count. A
	/// zero pointer gives the text "-1".
	/// </summary>
	internal static string GetComRefCount(nint comPointer)
	{
		int count = -1;
		if (comPointer != System.IntPtr.Zero)
		{
			System.Runtime.InteropServices.Marshal.AddRef(comPointer);
			count = System.Runtime.InteropServices.Marshal.Release(comPointer);
		}
		return count.ToString();
	}

	internal static System.Drawing.PointF GetAlignedPoint(this System.Drawing.RectangleF rect, System.Drawing.ContentAlignment alignment)
	{
		System.Drawing.SizeF factors = GetAlignmentFactors(alignment);
		// With factors of 0.5 and 0.5, a rectangle at (10, 20) sized 100 by 50 gives the point
		// (60, 45).
		return new System.Drawing.PointF(rect.X + rect.Width * factors.Width, rect.Y + rect.Height * factors.Height);
	}

	internal static bool IsIdentityMatrix(this System.Drawing.Drawing2D.Matrix matrix)
	{
		float[] elements = matrix.Elements;
		// Elements come in the order m11, m12, m21, m22, dx, dy, and they are compared exactly
		// with no tolerance.
		if (elements[0] == 1f && elements[1] == 0f && elements[2] == 0f && elements[3] == 1f && elements[4] == 0f)
		{
			return elements[5] == 0f;
		}
		return false;
	}

	internal static System.Reflection.Assembly LoadPlatformAssembly(string locationKey, string baseName, string platformTag, bool throwIfMissing)
	{
		// The directory comes from GetRegString under locationKey, with
		// DicomGlobal.AssemblyDirectory passed alongside it.
		string directory = WelroVo.DicomGlobal.GetRegString(locationKey, WelroVo.DicomGlobal.AssemblyDirectory);
		string assemblyName = baseName;
		// The empty tag comes first, so the plain base name is tried before any tagged variant.
		string[] tags = new string[8] { "", "x86", "_x86", ".x86", platformTag, platformTag + "32", platformTag + ".32", platformTag + "_x86" };
		// A 64-bit process swaps in the x64 tag set.
		if (IntPtr.Size == 8)
		{
			assemblyName = baseName;
			tags = new string[8] { "", "x64", "_x64", ".x64", platformTag, platformTag + "64", platformTag + ".64", platformTag + "_x64" };
		}
		string[] tagsToTry = tags;
		int index = 0;
		// The tags are tried in order, each first as a prefix and then as a suffix, and the first
		// file found is loaded. For the tag "_x64", "_x64Name.dll" is tried before "Name_x64.dll".
		while (index < tagsToTry.Length)
		{
			string tag = tagsToTry[index];
			string prefixedPath = System.IO.Path.Combine(directory, tag + assemblyName + ".dll");
			string suffixedPath = System.IO.Path.Combine(directory, assemblyName + tag + ".dll");
			if (System.IO.File.Exists(prefixedPath))
			{
				Logger.LogMessage(null, WelroVo.Enums.LogLevel.L_DEBUG, "Loading assembly - " + prefixedPath);
				return System.Reflection.Assembly.LoadFrom(prefixedPath);
			}
			if (System.IO.File.Exists(suffixedPath))
			{
				Logger.LogMessage(null, WelroVo.Enums.LogLevel.L_DEBUG, "Loading assembly - " + suffixedPath);
				return System.Reflection.Assembly.LoadFrom(suffixedPath);
			}
			index++;
		}
		// When throwIfMissing is false a missing assembly gives null instead of an exception.
		if (throwIfMissing)
		{
			throw new WelroVo.DicomException(999, "Missing assembly - " + assemblyName);
		}
		return null;
	}

	internal static byte[] ReadBytes(this System.IO.Stream stream, long position, uint length)
	{
		byte[] buffer = CreateByteArray(length);
		lock (stream)
		{
			stream.Position = position;
			// A short read throws error 504 rather than returning a partly filled buffer.
			if (stream.Read(buffer, 0, (int)length) != length)
			{
				throw new WelroVo.DicomException(504);
			}
		}
		return buffer;
	}

	internal static short[] ReadInt16Array(this System.IO.Stream stream, long position, uint count, uint unitSize)
	{
		short[] result = CreateShortArray(count);
		int offset = 0;
		lock (stream)
		{
			stream.Position = position;
			// The buffer is at least 65536 bytes, so it can always hold a full chunk.
			byte[] buffer = RentBytes(System.Math.Max(65536u, count * 2));
			uint remaining = count * 2;
			while (remaining > 0)
			{
				// For a count of 40000, the 80000 bytes are read as one chunk of 65536 and then
				// one of 14464.
				int chunkLength = System.Math.Min((int)remaining, 65536);
				if (stream.Read(buffer, 0, chunkLength) != chunkLength)
				{
					throw new WelroVo.DicomException(504);
				}
				// The swap runs per chunk, which relies on 65536 being a multiple of unitSize so
				// that no unit is split across two chunks.
				if (unitSize > 1)
				{
					DataElementCodec.ReverseBytes(buffer, (uint)chunkLength, unitSize);
				}
				// BlockCopy works in byte offsets, so offset counts bytes into result, not
				// elements.
				System.Buffer.BlockCopy(buffer, 0, result, offset, chunkLength);
				offset += chunkLength;
				remaining -= (uint)chunkLength;
			}
			ReturnArray(buffer);
		}
		return result;
	}

	internal static ushort[] ReadUInt16Array(this System.IO.Stream stream, long position, uint count, uint unitSize)
	{
		ushort[] result = CreateUShortArray(count);
		int offset = 0;
		lock (stream)
		{
			stream.Position = position;
			// Same chunked read and swap as ReadInt16Array, filling an unsigned array instead.
			byte[] buffer = RentBytes(System.Math.Max(65536u, count * 2));
			uint remaining = count * 2;
			while (remaining > 0)
			{
				int chunkLength = System.Math.Min((int)remaining, 65536);
				if (stream.Read(buffer, 0, chunkLength) != chunkLength)
				{
					throw new WelroVo.DicomException(504);
				}
				if (unitSize > 1)
				{
					DataElementCodec.ReverseBytes(buffer, (uint)chunkLength, unitSize);
				}
				System.Buffer.BlockCopy(buffer, 0, result, offset, chunkLength);
				offset += chunkLength;
				remaining -= (uint)chunkLength;
			}
			ReturnArray(buffer);
		}
		return result;
	}

	internal static bool EndsWithBytes(byte[] data, byte[] suffix)
	{
		if (data.Length >= suffix.Length)
		{
			// An empty suffix always matches.
			return System.MemoryExtensions.AsSpan<byte>(data, data.Length - suffix.Length).SequenceEqual(suffix);
		}
		return false;
	}

	internal static bool EndsWithBeforeTrailer(byte[] data, byte[] suffix)
	{
		// One extra byte is needed for the trailer that follows the match.
		if (data.Length < suffix.Length + 1)
		{
			return false;
		}
		// The match ends one byte before the last byte. For data of length 10 and suffix of length 3,
		// bytes 6 to 8 are compared.
		return System.MemoryExtensions.AsSpan<byte>(data, data.Length - suffix.Length - 1, suffix.Length).SequenceEqual(suffix);
	}

	internal static bool FloatsDiffer(float value, float other)
	{
		// The comparison is strict, so 1.0 and 1.0005 count as equal while 1.0 and 1.002 differ.
		return System.Math.Abs(value - other) > FloatTolerance;
	}

	internal static int[] ReadInt32Array(this System.IO.Stream stream, long position, uint count, uint unitSize)
	{
		int[] result = CreateIntArray(count);
		int offset = 0;
		lock (stream)
		{
			stream.Position = position;
			byte[] buffer = RentBytes(System.Math.Max(65536u, count * 2));
			// Four bytes per element. For a count of 20000, that is 80000 bytes, read in chunks of
			// 65536 and 14464.
			uint remaining = count * 4;
			while (remaining > 0)
			{
				int chunkLength = System.Math.Min((int)remaining, 65536);
				if (stream.Read(buffer, 0, chunkLength) != chunkLength)
				{
					throw new WelroVo.DicomException(504);
				}
				if (unitSize > 1)
				{
					DataElementCodec.ReverseBytes(buffer, (uint)chunkLength, unitSize);
				}
				System.Buffer.BlockCopy(buffer, 0, result, offset, chunkLength);
				offset += chunkLength;
				remaining -= (uint)chunkLength;
			}
			ReturnArray(buffer);
		}
		return result;
	}

	internal static uint[] ReadUInt32Array(this System.IO.Stream stream, long position, uint count, uint unitSize)
	{
		uint[] result = CreateUIntArray(count);
		int offset = 0;
		lock (stream)
		{
			stream.Position = position;
			byte[] buffer = RentBytes(System.Math.Max(65536u, count * 2));
			// Same four-byte chunked read as ReadInt32Array, filling an unsigned array instead.
			uint remaining = count * 4;
			while (remaining > 0)
			{
				int chunkLength = System.Math.Min((int)remaining, 65536);
				if (stream.Read(buffer, 0, chunkLength) != chunkLength)
				{
					throw new WelroVo.DicomException(504);
				}
				if (unitSize > 1)
				{
					DataElementCodec.ReverseBytes(buffer, (uint)chunkLength, unitSize);
				}
				System.Buffer.BlockCopy(buffer, 0, result, offset, chunkLength);
				offset += chunkLength;
				remaining -= (uint)chunkLength;
			}
			ReturnArray(buffer);
		}
		return result;
	}
}
