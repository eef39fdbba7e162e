internal static partial class DicomHelpers
{
	/// <summary>
	/// Each int is cast to byte, so only its low 8 bits survive. For example, 300 becomes 44 and -1
	/// becomes 255. The result has one element per input element.
	/// </summary>
	public static byte[] IntsToBytes(int[] values)
	{
		byte[] result = CreateByteArray(values.Length);
		for (int i = 0; i < values.Length; i++)
		{
			result[i] = (byte)values[i];
		}
		return result;
	}

	/// <summary>
	/// Each int keeps only its low 16 bits. For example, 70000 becomes 4464 and -1 becomes 65535.
	/// </summary>
	public static ushort[] IntsToUShorts(int[] values)
	{
		ushort[] result = CreateUShortArray(values.Length);
		for (int i = 0; i < values.Length; i++)
		{
			result[i] = (ushort)values[i];
		}
		return result;
	}

	/// <summary>
	/// This is a per-element narrowing, not a byte copy. Each ushort keeps its low byte, so 0x1234
	/// becomes 0x34.
	/// </summary>
	public static byte[] UShortsToBytes(ushort[] values)
	{
		byte[] result = CreateByteArray(values.Length);
		for (int i = 0; i < values.Length; i++)
		{
			result[i] = (byte)values[i];
		}
		return result;
	}

	/// <summary>
	/// Buffer.BlockCopy copies raw memory, so each ushort becomes two bytes in the machine's byte
	/// order. On a little-endian machine, 0x1234 becomes 0x34 followed by 0x12.
	/// </summary>
	public static byte[] UShortsToByteCopy(ushort[] values)
	{
		byte[] result = CreateByteArray(values.Length * 2);
		System.Buffer.BlockCopy(values, 0, result, 0, values.Length * 2);
		return result;
	}

	/// <summary>
	/// Each pair of ushorts is reinterpreted as one uint. For example, four ushorts give two uints.
	/// </summary>
	public static uint[] UShortsToUIntCopy(ushort[] values)
	{
		uint[] result = CreateUIntArray(values.Length / 2);
		System.Buffer.BlockCopy(values, 0, result, 0, values.Length * 2);
		return result;
	}

	/// <summary>
	/// Each int becomes four raw bytes in machine byte order.
	/// </summary>
	public static byte[] IntsToByteCopy(int[] values)
	{
		byte[] result = CreateByteArray(values.Length * 4);
		System.Buffer.BlockCopy(values, 0, result, 0, values.Length * 4);
		return result;
	}

	/// <summary>
	/// Each int is split into two ushorts in memory order.
	/// </summary>
	public static ushort[] IntsToUShortCopy(int[] values)
	{
		ushort[] result = CreateUShortArray(values.Length * 2);
		System.Buffer.BlockCopy(values, 0, result, 0, values.Length * 4);
		return result;
	}

	/// <summary>
	/// The byte count is passed as the copy length, so every two bytes form one ushort. For
	/// example, six bytes give three ushorts.
	/// </summary>
	public static ushort[] BytesToUShortCopy(byte[] values)
	{
		ushort[] result = CreateUShortArray(values.Length / 2);
		System.Buffer.BlockCopy(values, 0, result, 0, values.Length);
		return result;
	}

	/// <summary>
	/// Every four bytes form one uint.
	/// </summary>
	public static uint[] BytesToUIntCopy(byte[] values)
	{
		uint[] result = CreateUIntArray(values.Length / 4);
		System.Buffer.BlockCopy(values, 0, result, 0, values.Length);
		return result;
	}

	/// <summary>
	/// Same layout as the ushort copy, but the values are read as signed. On a little-endian
	/// machine, the bytes 0xFF, 0xFF read as -1.
	/// </summary>
	public static short[] BytesToShortCopy(byte[] values)
	{
		short[] result = CreateShortArray(values.Length / 2);
		System.Buffer.BlockCopy(values, 0, result, 0, values.Length);
		return result;
	}

	/// <summary>
	/// This and the following Buffer variants copy into the wrapper's Buffer array rather than into
	/// a new plain array. The PooledArray itself is returned, so the caller ends up holding it.
	/// </summary>
	public static PooledArray<ushort> BytesToUShortBuffer(byte[] values)
	{
		PooledArray<ushort> result = new PooledArray<ushort>(values.Length / 2);
		ushort[] array = result.Buffer;
		System.Buffer.BlockCopy(values, 0, array, 0, values.Length);
		return result;
	}

	public static PooledArray<uint> BytesToUIntBuffer(byte[] values)
	{
		PooledArray<uint> result = new PooledArray<uint>(values.Length / 4);
		uint[] array = result.Buffer;
		System.Buffer.BlockCopy(values, 0, array, 0, values.Length);
		return result;
	}

	/// <summary>
	/// Two ushorts per uint, so the result is sized at half the input length.
	/// </summary>
	public static PooledArray<uint> UShortsToUIntBuffer(ushort[] values)
	{
		PooledArray<uint> result = new PooledArray<uint>(values.Length / 2);
		uint[] array = result.Buffer;
		System.Buffer.BlockCopy(values, 0, array, 0, values.Length * 2);
		return result;
	}

	public static PooledArray<byte> UShortsToByteBuffer(ushort[] values)
	{
		PooledArray<byte> result = new PooledArray<byte>(values.Length * 2);
		byte[] array = result.Buffer;
		System.Buffer.BlockCopy(values, 0, array, 0, values.Length * 2);
		return result;
	}

	/// <summary>
	/// Each uint contributes four bytes, so both the buffer size and the copy length are Length *
	/// 4.
	/// </summary>
	public static PooledArray<byte> UIntsToByteBuffer(uint[] values)
	{
		PooledArray<byte> result = new PooledArray<byte>(values.Length * 4);
		byte[] array = result.Buffer;
		System.Buffer.BlockCopy(values, 0, array, 0, values.Length * 4);
		return result;
	}

	public static PooledArray<ushort> UIntsToUShortBuffer(uint[] values)
	{
		PooledArray<ushort> result = new PooledArray<ushort>(values.Length * 2);
		ushort[] array = result.Buffer;
		System.Buffer.BlockCopy(values, 0, array, 0, values.Length * 4);
		return result;
	}

	/// <summary>
	/// Returns false for the three uncompressed little-endian and big-endian syntaxes, for null or
	/// empty strings, and for "*". Any other string, deflated syntaxes included, returns true. The
	/// equality tests before the null check cannot throw, because string == accepts null. The null
	/// check must come before syntax.Equals, or a null syntax would throw.
	/// </summary>
	public static bool IsNonNativeSyntax(string syntax)
	{
		if (syntax == (string)WelroVo.DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian)
		{
			return false;
		}
		if (syntax == (string)WelroVo.DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian)
		{
			return false;
		}
		if (syntax == (string)WelroVo.DicomUIDs.TransferSyntaxes.ExplicitVRBigEndian)
		{
			return false;
		}
		if (string.IsNullOrEmpty(syntax))
		{
			return false;
		}
		return !syntax.Equals("*");
	}

	public static bool IsDeflatedSyntax(string syntax)
	{
		return syntax == (string)WelroVo.DicomUIDs.TransferSyntaxes.DeflatedExplicitVRLittleEndian
			|| syntax == (string)WelroVo.DicomUIDs.TransferSyntaxes.JPIPReferencedDeflate;
	}

	/// <summary>
	/// Only the two deflated syntaxes map to an inflated one. Anything else throws
	/// ArgumentException, so callers should test with IsDeflatedSyntax first.
	/// </summary>
	public static string InflatedSyntaxOf(string syntax)
	{
		if (syntax == (string)WelroVo.DicomUIDs.TransferSyntaxes.DeflatedExplicitVRLittleEndian)
		{
			return (string)WelroVo.DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian;
		}
		if (syntax == (string)WelroVo.DicomUIDs.TransferSyntaxes.JPIPReferencedDeflate)
		{
			return (string)WelroVo.DicomUIDs.TransferSyntaxes.JPIPReferenced;
		}
		throw new System.ArgumentException("not a deflated TS");
	}

	/// <summary>
	/// This is not a pure test. Every match also calls JpipWorkers.Warmup.
	/// </summary>
	public static bool IsJpipReferenced(string syntax)
	{
		bool result = syntax == (string)WelroVo.DicomUIDs.TransferSyntaxes.JPIPReferenced
			|| syntax == (string)WelroVo.DicomUIDs.TransferSyntaxes.JPIPReferencedDeflate;
		if (result)
		{
			JpipWorkers.Warmup();
		}
		return result;
	}

	/// <summary>
	/// A null syntax also returns true here.
	/// </summary>
	public static bool IsNotImplicitLittleEndian(string syntax)
	{
		return syntax != (string)WelroVo.DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian;
	}

	public static bool IsExplicitBigEndian(string syntax)
	{
		return syntax == (string)WelroVo.DicomUIDs.TransferSyntaxes.ExplicitVRBigEndian;
	}

	/// <summary>
	/// The relation is directional in places. JPEGBaseline to JPEGExtended is accepted, but not the
	/// reverse. The JPIP pair is accepted both ways. Any two syntaxes that IsNonNativeSyntax
	/// rejects count as compatible, including null, empty and "*".
	/// </summary>
	public static bool IsCompatibleSyntax(string source, string target)
	{
		if (source == target)
		{
			return true;
		}
		if (!IsNonNativeSyntax(source) && !IsNonNativeSyntax(target))
		{
			return true;
		}
		if (source == (string)WelroVo.DicomUIDs.TransferSyntaxes.JPEGBaseline
			&& target == (string)WelroVo.DicomUIDs.TransferSyntaxes.JPEGExtended)
		{
			return true;
		}
		if (source == (string)WelroVo.DicomUIDs.TransferSyntaxes.JPEGLosslessFirstOrder
			&& target == (string)WelroVo.DicomUIDs.TransferSyntaxes.JPEGLossless)
		{
			return true;
		}
		if (source == (string)WelroVo.DicomUIDs.TransferSyntaxes.JPIPReferenced
			&& target == (string)WelroVo.DicomUIDs.TransferSyntaxes.JPIPReferencedDeflate)
		{
			return true;
		}
		if (source == (string)WelroVo.DicomUIDs.TransferSyntaxes.JPIPReferencedDeflate
			&& target == (string)WelroVo.DicomUIDs.TransferSyntaxes.JPIPReferenced)
		{
			return true;
		}
		// The last accepted pair is MPEG4_BD as source with MPEG4 as target. Every other
		// combination returns false.
		if (source != (string)WelroVo.DicomUIDs.TransferSyntaxes.MPEG4_BD)
		{
			return false;
		}
		return target == (string)WelroVo.DicomUIDs.TransferSyntaxes.MPEG4;
	}

	public static bool IsJpegLossy(string syntax)
	{
		return syntax == (string)WelroVo.DicomUIDs.TransferSyntaxes.JPEGBaseline
			|| syntax == (string)WelroVo.DicomUIDs.TransferSyntaxes.JPEGExtended;
	}

	public static bool IsJpegLossless(string syntax)
	{
		return syntax == (string)WelroVo.DicomUIDs.TransferSyntaxes.JPEGLossless
			|| syntax == (string)WelroVo.DicomUIDs.TransferSyntaxes.JPEGLosslessFirstOrder;
	}

	public static bool IsJpeg2000(string syntax)
	{
		return syntax == (string)WelroVo.DicomUIDs.TransferSyntaxes.JPEG2000Lossless
			|| syntax == (string)WelroVo.DicomUIDs.TransferSyntaxes.JPEG2000Lossy;
	}

	/// <summary>
	/// Only the JPEG and JPEG 2000 syntaxes count here. Deflated, JPIP and MPEG4 syntaxes return
	/// false.
	/// </summary>
	public static bool IsCompressedFormat(string syntax)
	{
		if (IsJpegLossy(syntax))
		{
			return true;
		}
		if (IsJpegLossless(syntax))
		{
			return true;
		}
		return IsJpeg2000(syntax);
	}

	/// <summary>
	/// Alpha is ignored. The 16- and 32-bit variants are also fed 0–255 channels, so their results
	/// stay within 0–255 rather than being rescaled.
	/// </summary>
	public static byte ToGray8(System.Drawing.Color color)
	{
		return Luma8(color.R, color.G, color.B);
	}

	public static ushort ToGray16(System.Drawing.Color color)
	{
		return Luma16(color.R, color.G, color.B);
	}

	public static uint ToGray32(System.Drawing.Color color)
	{
		return Luma32(color.R, color.G, color.B);
	}

	/// <summary>
	/// The weights sum to 100, so a pure gray input maps to itself, up to integer truncation. For
	/// example, (200, 100, 50) gives 7000 + 5000 + 750 = 12750, and 12750 / 100 = 127. The
	/// arithmetic is done in int, so the maximum sum of 25500 fits.
	/// </summary>
	public static byte Luma8(byte red, byte green, byte blue)
	{
		return (byte)((red * 35 + green * 50 + blue * 15) / 100);
	}

	/// <summary>
	/// The ushort operands are promoted to int, so even 65535 * 100 fits before the division and
	/// the cast back.
	/// </summary>
	public static ushort Luma16(ushort red, ushort green, ushort blue)
	{
		return (ushort)((red * 35 + green * 50 + blue * 15) / 100);
	}

	/// <summary>
	/// This uses uint arithmetic. If the inputs are large enough that the weighted sum exceeds the
	/// uint range, the result no longer matches the formula.
	/// </summary>
	public static uint Luma32(uint red, uint green, uint blue)
	{
		return (red * 35u + green * 50u + blue * 15u) / 100u;
	}
}
