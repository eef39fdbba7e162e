using System;

internal static partial class DicomHelpers
{
	private const float FloatTolerance = 0.001f;

	public const int DefaultLimit = 1000;

	public const int UnitValue = 1;

	private static readonly object cacheLock = new object();

	internal static readonly object ResourceLock = new object();

	private static readonly System.Security.Cryptography.SHA256CryptoServiceProvider hasher = new System.Security.Cryptography.SHA256CryptoServiceProvider();

	private static int instanceCount = 0;

	private static System.Drawing.Font defaultFont;

	internal static readonly object PendingLock = new object();

	internal static readonly object CacheLock = new object();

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
			// When GDI locking is off, each call returns a fresh object, so callers' lock
			// statements never block each other.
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

	internal static float GetPenJoinExtent(this System.Drawing.Pen A_0)
	{
		if (A_0.LineJoin != System.Drawing.Drawing2D.LineJoin.MiterClipped && A_0.LineJoin != System.Drawing.Drawing2D.LineJoin.Miter)
		{
			return GraphicsExtensions.PenWidth(A_0);
		}
		// Only miter joins reach past the pen width. For example, width 2 with MiterLimit 10 gives
		// 10 * 2 / 2 = 10.
		return A_0.MiterLimit * GraphicsExtensions.PenWidth(A_0) / 2f;
	}

	internal static string GetComRefCount(nint A_0)
	{
		int count = -1;
		if (A_0 != System.IntPtr.Zero)
		{
			// Calling AddRef and then Release leaves the COM count as it was. Release returns that
			// count, so it can be reported without changing it. A null pointer reports "-1".
			System.Runtime.InteropServices.Marshal.AddRef(A_0);
			count = System.Runtime.InteropServices.Marshal.Release(A_0);
		}
		return count.ToString();
	}

	internal static System.Drawing.PointF GetAlignedPoint(this System.Drawing.RectangleF A_0, System.Drawing.ContentAlignment A_1)
	{
		System.Drawing.SizeF sizeF = GetAlignmentFactors(A_1);
		// The alignment factors are fractions of the size. For example, a factor of 0.5 puts the
		// point at the centre of that axis.
		return new System.Drawing.PointF(A_0.X + A_0.Width * sizeF.Width, A_0.Y + A_0.Height * sizeF.Height);
	}

	internal static bool IsIdentityMatrix(this System.Drawing.Drawing2D.Matrix A_0)
	{
		float[] array = A_0.Elements;
		// Exact float comparison is used, so a matrix that is only close to identity does not
		// count as identity.
		if (array[0] == 1f && array[1] == 0f && array[2] == 0f && array[3] == 1f && array[4] == 0f)
		{
			return array[5] == 0f;
		}
		return false;
	}

	internal static System.Reflection.Assembly LoadPlatformAssembly(string A_0, string A_1, string A_2, bool A_3)
	{
		string directory = WelroVo.DicomGlobal.GetRegString(A_0, WelroVo.DicomGlobal.AssemblyDirectory);
		string text = A_1;
		// Each tag is tried both before and after the base name, and the first file that exists
		// wins. A 64-bit process uses the x64 tags instead.
		string[] array = new string[8] { "", "x86", "_x86", ".x86", A_2, A_2 + "32", A_2 + ".32", A_2 + "_x86" };
		if (IntPtr.Size == 8)
		{
			text = A_1;
			array = new string[8] { "", "x64", "_x64", ".x64", A_2, A_2 + "64", A_2 + ".64", A_2 + "_x64" };
		}
		string[] array2 = array;
		int num = 0;
		while (num < array2.Length)
		{
			string text2 = array2[num];
			string text3 = System.IO.Path.Combine(directory, text2 + text + ".dll");
			string text4 = System.IO.Path.Combine(directory, text + text2 + ".dll");
			if (System.IO.File.Exists(text3))
			{
				Logger.LogMessage(null, WelroVo.Enums.LogLevel.L_DEBUG, "Loading assembly - " + text3);
				return System.Reflection.Assembly.LoadFrom(text3);
			}
			if (System.IO.File.Exists(text4))
			{
				Logger.LogMessage(null, WelroVo.Enums.LogLevel.L_DEBUG, "Loading assembly - " + text4);
				return System.Reflection.Assembly.LoadFrom(text4);
			}
			num++;
		}
		// When A_3 is false a missing assembly gives null instead of an exception.
		if (A_3)
		{
			throw new WelroVo.DicomException(999, "Missing assembly - " + text);
		}
		return null;
	}

	internal static byte[] ReadBytes(this System.IO.Stream A_0, long A_1, uint A_2)
	{
		byte[] array = CreateByteArray(A_2);
		// The stream is locked so that setting Position and the Read that follows stay together
		// when several threads share one stream.
		lock (A_0)
		{
			A_0.Position = A_1;
			// A short read throws error 504 rather than returning a partly filled array.
			if (A_0.Read(array, 0, (int)A_2) != A_2)
			{
				throw new WelroVo.DicomException(504);
			}
		}
		return array;
	}

	internal static short[] ReadInt16Array(this System.IO.Stream A_0, long A_1, uint A_2, uint A_3)
	{
		short[] array = CreateShortArray(A_2);
		int num = 0;
		// Locking the stream keeps the seek and all chunked reads together, so another reader
		// cannot move Position between chunks.
		lock (A_0)
		{
			A_0.Position = A_1;
			// The rented buffer is at least 64 KiB and each read is capped at 65536 bytes, so a
			// chunk always fits. Because 65536 is a multiple of 2, 4 and 8, a chunk never splits a
			// sample before byte swapping.
			byte[] array2 = RentBytes(System.Math.Max(65536u, A_2 * 2));
			uint num2 = A_2 * 2;
			while (num2 > 0)
			{
				int num3 = System.Math.Min((int)num2, 65536);
				if (A_0.Read(array2, 0, num3) != num3)
				{
					throw new WelroVo.DicomException(504);
				}
				// Bytes are swapped only when the unit size is above 1. A unit size of 0 or 1
				// leaves the data in file order.
				if (A_3 > 1)
				{
					DataElementCodec.ReverseBytes(array2, (uint)num3, A_3);
				}
				System.Buffer.BlockCopy(array2, 0, array, num, num3);
				num += num3;
				num2 -= (uint)num3;
			}
			ReturnArray(array2);
		}
		return array;
	}

	internal static ushort[] ReadUInt16Array(this System.IO.Stream A_0, long A_1, uint A_2, uint A_3)
	{
		ushort[] array = CreateUShortArray(A_2);
		int num = 0;
		lock (A_0)
		{
			A_0.Position = A_1;
			byte[] array2 = RentBytes(System.Math.Max(65536u, A_2 * 2));
			uint num2 = A_2 * 2;
			while (num2 > 0)
			{
				int num3 = System.Math.Min((int)num2, 65536);
				if (A_0.Read(array2, 0, num3) != num3)
				{
					throw new WelroVo.DicomException(504);
				}
				if (A_3 > 1)
				{
					DataElementCodec.ReverseBytes(array2, (uint)num3, A_3);
				}
				System.Buffer.BlockCopy(array2, 0, array, num, num3);
				num += num3;
				num2 -= (uint)num3;
			}
			ReturnArray(array2);
		}
		return array;
	}

	internal static bool EndsWithBytes(byte[] A_0, byte[] A_1)
	{
		if (A_0.Length >= A_1.Length)
		{
			return System.MemoryExtensions.AsSpan<byte>(A_0, A_0.Length - A_1.Length).SequenceEqual(A_1);
		}
		return false;
	}

	internal static bool EndsWithBeforeTrailer(byte[] A_0, byte[] A_1)
	{
		// At least one trailing byte must exist beyond the suffix.
		if (A_0.Length < A_1.Length + 1)
		{
			return false;
		}
		// The match ends one byte before the last byte. For A_0 of length 10 and A_1 of length 3,
		// bytes 6 to 8 are compared.
		return System.MemoryExtensions.AsSpan<byte>(A_0, A_0.Length - A_1.Length - 1, A_1.Length).SequenceEqual(A_1);
	}

	internal static bool FloatsDiffer(float A_0, float A_1)
	{
		// Values within 0.001 of each other count as equal.
		return System.Math.Abs(A_0 - A_1) > 0.001f;
	}

	internal static int[] ReadInt32Array(this System.IO.Stream A_0, long A_1, uint A_2, uint A_3)
	{
		int[] array = CreateIntArray(A_2);
		int num = 0;
		lock (A_0)
		{
			A_0.Position = A_1;
			byte[] array2 = RentBytes(System.Math.Max(65536u, A_2 * 2));
			uint num2 = A_2 * 4;
			while (num2 > 0)
			{
				int num3 = System.Math.Min((int)num2, 65536);
				if (A_0.Read(array2, 0, num3) != num3)
				{
					throw new WelroVo.DicomException(504);
				}
				if (A_3 > 1)
				{
					DataElementCodec.ReverseBytes(array2, (uint)num3, A_3);
				}
				System.Buffer.BlockCopy(array2, 0, array, num, num3);
				num += num3;
				num2 -= (uint)num3;
			}
			ReturnArray(array2);
		}
		return array;
	}

	internal static uint[] ReadUInt32Array(this System.IO.Stream A_0, long A_1, uint A_2, uint A_3)
	{
		uint[] array = CreateUIntArray(A_2);
		int num = 0;
		lock (A_0)
		{
			A_0.Position = A_1;
			byte[] array2 = RentBytes(System.Math.Max(65536u, A_2 * 2));
			uint num2 = A_2 * 4;
			while (num2 > 0)
			{
				int num3 = System.Math.Min((int)num2, 65536);
				if (A_0.Read(array2, 0, num3) != num3)
				{
					throw new WelroVo.DicomException(504);
				}
				if (A_3 > 1)
				{
					DataElementCodec.ReverseBytes(array2, (uint)num3, A_3);
				}
				System.Buffer.BlockCopy(array2, 0, array, num, num3);
				num += num3;
				num2 -= (uint)num3;
			}
			ReturnArray(array2);
		}
		return array;
	}
}
