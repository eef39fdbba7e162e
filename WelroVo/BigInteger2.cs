/*
 * Implements a signed arbitrary-precision integer. The value is stored as a sign of -1, 0 or 1
 * plus a magnitude held in 32-bit words, least significant word first. Constructors and From*
 * factories build values from primitives, from IEEE doubles and from raw bytes. Signed operations
 * work out the sign and hand the magnitudes to word-level helpers for adding, subtracting,
 * multiplying, dividing and shifting. Every arithmetic result goes through the private (sign,
 * words) constructor, which forces the sign to 0 when no significant word remains. The count of
 * significant words is computed lazily and cached per instance.
 */
using System;
using System.Globalization;

internal class BigInteger2 : IComparable
{
	/// <summary>
	/// Shared zero-length word array, used for zero magnitudes and in place of a null data array.
	/// </summary>
	private static readonly uint[] EmptyWords;
	/// <summary>
	/// Always -1, 0 or 1; it is 0 exactly when the magnitude has no nonzero word.
	/// </summary>
	private readonly short sign;
	/// <summary>
	/// Magnitude words, least significant first. The array may carry zero words above the highest
	/// significant one, so readers bound loops by DataLength rather than data.Length.
	/// </summary>
	private readonly uint[] data;
	/// <summary>
	/// Number of significant words, or -1 if not yet computed. LowerWords and Negate also set it
	/// directly, so an instance can expose only a prefix of a shared array.
	/// </summary>
	private int cachedLength;

	public static BigInteger2 Zero()
	{
		return new BigInteger2(0, EmptyWords);
	}

	public static BigInteger2 One()
	{
		return new BigInteger2(1);
	}

	public static BigInteger2 MinusOne()
	{
		return new BigInteger2(-1);
	}

	/// <summary>
	/// Stores the absolute value in one word. In an unchecked context, -int.MinValue wraps to
	/// itself and the uint cast yields 2147483648, which is the correct magnitude.
	/// </summary>
	public BigInteger2(int value)
	{
		if (value == 0)
		{
			sign = 0;
			data = DicomUtilities.AllocateUInts(0);
		}
		else if (value < 0)
		{
			sign = -1;
			data = new uint[] { (uint)(-value) };
		}
		else
		{
			sign = 1;
			data = new uint[] { (uint)value };
		}
		cachedLength = -1;
	}

	/// <summary>
	/// Splits the magnitude into one word if it fits below 2^32 and into low and high words
	/// otherwise. long.MinValue negates the same way as int.MinValue and gives 2^63.
	/// </summary>
	public BigInteger2(long value)
	{
		ulong magnitude = 0UL;
		if (value < 0L)
		{
			magnitude = (ulong)(-value);
			sign = -1;
		}
		else if (value > 0L)
		{
			magnitude = (ulong)value;
			sign = 1;
		}
		else
		{
			sign = 0;
		}
		if (magnitude < 4294967296UL)
			data = new uint[] { (uint)magnitude };
		else
			data = new uint[] { (uint)magnitude, (uint)(magnitude >> 32) };
		cachedLength = -1;
	}

	public BigInteger2(uint value)
	{
		sign = value == 0u ? (short)0 : (short)1;
		data = new uint[] { value };
		cachedLength = -1;
	}

	public BigInteger2(ulong value)
	{
		sign = value == 0UL ? (short)0 : (short)1;
		if (value < 4294967296UL)
			data = new uint[] { (uint)value };
		else
			data = new uint[] { (uint)value, (uint)(value >> 32) };
		cachedLength = -1;
	}

	public BigInteger2(float value) : this((double)value)
	{
	}

	/// <summary>
	/// Decodes the IEEE 754 bit fields from the little-endian byte image and truncates any fraction
	/// toward zero.
	/// </summary>
	public BigInteger2(double value)
	{
		byte[] bytes = BitConverter.GetBytes(value);
		ulong mantissa = GetMantissa(bytes);
		// A zero fraction field means the value is an exact power of two, or zero when the biased
		// exponent is also 0. For example, 8.0 has biased exponent 1026, so 1 is shifted by 1026 -
		// 1023 = 3.
		if (mantissa == 0UL)
		{
			int exponent = GetExponent(bytes);
			if (exponent == 0)
			{
				sign = 0;
				data = EmptyWords;
				cachedLength = 0;
				return;
			}
			BigInteger2 result = IsNegative(bytes) ? Negate(One()) : One();
			result = ShiftLeft(result, exponent - 1023);
			sign = result.sign;
			data = result.data;
		}
		else
		{
			int exponent = GetExponent(bytes);
			// Restores the implicit leading bit 2^52. The value is then mantissa * 2^(exponent -
			// 1075), where 1075 is the bias 1023 plus the 52 fraction bits. For 3.0, the exponent
			// is 1024 and the mantissa is 3 * 2^51, so shifting right by 51 gives 3.
			mantissa |= 4503599627370496UL;
			BigInteger2 result = new BigInteger2(mantissa);
			result = exponent > 1075 ? ShiftLeft(result, exponent - 1075) : ShiftRight(result, 1075 - exponent);
			sign = IsNegative(bytes) ? (short)(result.sign * -1) : result.sign;
			data = result.data;
		}
		cachedLength = -1;
	}

	public BigInteger2(decimal value)
	{
		// Truncation drops the fraction, so the first three elements hold the integral 96-bit
		// magnitude and the fourth holds the flags, whose top bit is the sign.
		int[] bits = decimal.GetBits(decimal.Truncate(value));
		int size = 3;
		// Trims zero high elements, so a zero decimal yields an empty array and sign 0.
		while (size > 0 && bits[size - 1] == 0)
			size--;
		cachedLength = size;
		if (size == 0)
		{
			sign = 0;
			data = DicomUtilities.AllocateUInts(0);
			return;
		}
		uint[] words = DicomUtilities.AllocateUInts(size);
		words[0] = (uint)bits[0];
		if (size > 1)
			words[1] = (uint)bits[1];
		if (size > 2)
			words[2] = (uint)bits[2];
		sign = (bits[3] & int.MinValue) != 0 ? (short)-1 : (short)1;
		data = words;
	}

	public BigInteger2(byte[] value) : this(value, false)
	{
	}

	/// <summary>
	/// Reads the bytes as an unsigned little-endian magnitude; the sign comes only from the flag.
	/// Whole groups of four bytes are block-copied into words. Any 1 to 3 leftover bytes are packed
	/// into a final word.
	/// </summary>
	public BigInteger2(byte[] value, bool negative)
	{
		int wordCount = value.Length / 4;
		int extraBytes = value.Length % 4;
		if (extraBytes > 0)
			data = DicomUtilities.AllocateUInts(wordCount + 1);
		else
			data = DicomUtilities.AllocateUInts(wordCount);
		Buffer.BlockCopy(value, 0, data, 0, wordCount * 4);
		if (extraBytes > 0)
		{
			uint lastWord = 0u;
			for (int i = 0; i < extraBytes; i++)
				lastWord |= (uint)value[wordCount * 4 + i] << 8 * i;
			data[wordCount] = lastWord;
		}
		sign = negative ? (short)-1 : (short)1;
		cachedLength = -1;
		// An all-zero byte array becomes the canonical zero, so the flag is ignored for it.
		if (DataLength == 0)
		{
			sign = 0;
			data = EmptyWords;
		}
	}

	/// <summary>
	/// Funnel for all computed results: a magnitude with no significant word always gets sign 0,
	/// whatever sign was requested.
	/// </summary>
	private BigInteger2(int sign, params uint[] data)
	{
		if (GetLength(data) == 0)
			sign = 0;
		this.data = data;
		this.sign = (short)sign;
		cachedLength = -1;
	}

	public static BigInteger2 Abs(BigInteger2 value)
	{
		if (value.sign == -1)
			return Opposite(value);
		return value;
	}

	/// <summary>
	/// Euclid's algorithm on the absolute values. If the first operand is the smaller, the first
	/// division simply swaps them. For example, gcd(12, 18): 12 mod 18 = 12, then 18 mod 12 = 6,
	/// then 12 mod 6 = 0, which returns 6. If one operand is zero the other is returned, and gcd(0,
	/// 0) is 0.
	/// </summary>
	public static BigInteger2 GreatestCommonDivisor(BigInteger2 left, BigInteger2 right)
	{
		left = Abs(left);
		right = Abs(right);
		int comparison = Compare(left, right);
		if (comparison == 0)
			return left;
		BigInteger2 x;
		BigInteger2 y;
		if (comparison >= 1)
		{
			x = right;
			y = left;
		}
		else
		{
			x = left;
			y = right;
		}
		do
		{
			BigInteger2 previous = y;
			BigInteger2 remainder;
			DivideWithRemainder(x, y, out remainder);
			y = remainder;
			x = previous;
		}
		while (IsNotEqual(y, FromInt32(0)));
		return x;
	}

	public static BigInteger2 DivideQuotient(BigInteger2 dividend, BigInteger2 divisor)
	{
		BigInteger2 remainder;
		return DivideWithRemainder(dividend, divisor, out remainder);
	}

	public static BigInteger2 Negate(BigInteger2 value)
	{
		// The new instance shares the same data array and copies the cached length, so a prefix
		// view made by LowerWords stays a prefix view after negation.
		return new BigInteger2(-value.sign, value.data == null ? EmptyWords : value.data) { cachedLength = value.cachedLength };
	}

	/// <summary>
	/// Square-and-multiply over the exponent's bits, lowest first. For 3^5 (binary 101): bit 1
	/// gives result = 3; the factor becomes 9; bit 0 is skipped; the factor becomes 81; bit 1 gives
	/// result = 243. The exponent is then 1, so it returns early and skips one needless squaring.
	/// </summary>
	public static BigInteger2 Pow(BigInteger2 value, BigInteger2 exponent)
	{
		if (IsEqual(exponent, FromInt32(0)))
			return One();
		BigInteger2 factor = value;
		BigInteger2 result = One();
		while (IsGreater(exponent, FromInt32(0)))
		{
			if ((exponent.data[0] & 1u) != 0u)
				result = Product(result, factor);
			if (IsEqual(exponent, FromInt32(1)))
				return result;
			factor = factor.Square();
			exponent = ShiftRight(exponent, 1);
		}
		return result;
	}

	/// <summary>
	/// Same bit walk as Pow, but reduces both the running result and the squared factor by the
	/// modulus at each step, so intermediate values stay below modulus squared.
	/// </summary>
	public static BigInteger2 ModPow(BigInteger2 value, BigInteger2 exponent, BigInteger2 modulus)
	{
		if (IsEqual(exponent, FromInt32(0)))
			return One();
		BigInteger2 factor = value;
		BigInteger2 result = One();
		while (IsGreater(exponent, FromInt32(0)))
		{
			if ((exponent.data[0] & 1u) != 0u)
			{
				result = Product(result, factor);
				result = Remainder(result, modulus);
			}
			if (IsEqual(exponent, FromInt32(1)))
				return result;
			factor = Remainder(factor.Square(), modulus);
			exponent = ShiftRight(exponent, 1);
		}
		return result;
	}

	private BigInteger2 Square()
	{
		return Product(this, this);
	}

	public byte[] ToByteArray()
	{
		bool negative;
		return ToByteArray(out negative);
	}

	/// <summary>
	/// Emits DataLength * 4 bytes in the same little-endian layout the byte[] constructor reads.
	/// Zero gives an empty array. High zero bytes inside the top word are kept.
	/// </summary>
	public byte[] ToByteArray(out bool negative)
	{
		int length = DataLength;
		byte[] bytes = DicomUtilities.AllocateBytes(length * 4);
		Buffer.BlockCopy(data, 0, bytes, 0, length * 4);
		negative = sign == -1;
		return bytes;
	}

	public int Sign()
	{
		return sign;
	}

	public static BigInteger2 Plus(BigInteger2 value)
	{
		return value;
	}

	public static BigInteger2 Opposite(BigInteger2 value)
	{
		return Negate(value);
	}

	/// <summary>
	/// For a negative value, stepping toward zero means subtracting 1 from the magnitude. -1 is
	/// handled separately so it becomes the canonical zero. Zero and positive values add 1 to the
	/// magnitude.
	/// </summary>
	public static BigInteger2 Increment(BigInteger2 value)
	{
		if (value.sign < 0)
		{
			if (value.DataLength == 1 && value.data[0] == 1u)
				return Zero();
			return new BigInteger2(-1, SubtractWords(value.data, value.DataLength, new uint[] { 1u }, 1));
		}
		return new BigInteger2(1, AddWords(value.data, value.DataLength, new uint[] { 1u }, 1));
	}

	/// <summary>
	/// Zero and negative values grow in magnitude and come out negative; zero becomes -1. A
	/// positive value shrinks its magnitude, and 1 maps straight to Zero.
	/// </summary>
	public static BigInteger2 Decrement(BigInteger2 value)
	{
		int length = value.DataLength;
		uint[] words;
		int resultSign;
		if (value.sign != 1)
		{
			words = AddWords(value.data, length, new uint[] { 1u }, 1);
			resultSign = -1;
		}
		else
		{
			if (length == 1 && value.data[0] == 1u)
				return Zero();
			words = SubtractWords(value.data, length, new uint[] { 1u }, 1);
			resultSign = 1;
		}
		return new BigInteger2(resultSign, words);
	}

	public static BigInteger2 Remainder(BigInteger2 dividend, BigInteger2 divisor)
	{
		// When the signs match and the dividend has fewer significant words than the divisor, its
		// magnitude is smaller, so it is its own remainder and the division is skipped.
		if (dividend.sign == divisor.sign && dividend.DataLength < divisor.DataLength)
			return dividend;
		BigInteger2 remainder;
		DivideWithRemainder(dividend, divisor, out remainder);
		return remainder;
	}

	public static byte ToByte(BigInteger2 value)
	{
		if (value.sign == 0)
			return 0;
		if (value.DataLength > 1)
			throw new OverflowException("Overflow_Byte");
		if (value.data[0] > 255u)
			throw new OverflowException("Overflow_Byte");
		if (value.sign < 0)
			throw new OverflowException("Overflow_Byte");
		return (byte)value.data[0];
	}

	public static sbyte ToSByte(BigInteger2 value)
	{
		if (value.sign == 0)
			return 0;
		if (value.DataLength > 1)
			throw new OverflowException("Overflow_SByte");
		// The magnitude limit is asymmetric because two's complement reaches -128 but only +127;
		// 128 is accepted only with a negative sign. The same pattern is used for Int16, Int32 and
		// Int64.
		if (value.data[0] > 128u)
			throw new OverflowException("Overflow_SByte");
		if (value.data[0] == 128u && value.sign == 1)
			throw new OverflowException("Overflow_SByte");
		return (sbyte)((sbyte)value.data[0] * value.sign);
	}

	public static short ToInt16(BigInteger2 value)
	{
		if (value.sign == 0)
			return 0;
		if (value.DataLength > 1)
			throw new OverflowException("Overflow_Int16");
		if (value.data[0] > 32768u)
			throw new OverflowException("Overflow_Int16");
		if (value.data[0] == 32768u && value.sign == 1)
			throw new OverflowException("Overflow_Int16");
		return (short)((short)value.data[0] * value.sign);
	}

	public static ushort ToUInt16(BigInteger2 value)
	{
		if (value.sign == 0)
			return 0;
		if (value.DataLength > 1)
			throw new OverflowException("Overflow_UInt16");
		if (value.data[0] > 65535u)
			throw new OverflowException("Overflow_UInt16");
		if (value.sign < 0)
			throw new OverflowException("Overflow_UInt16");
		return (ushort)value.data[0];
	}

	public static int ToInt32(BigInteger2 value)
	{
		if (value.sign == 0)
			return 0;
		if (value.DataLength > 1)
			throw new OverflowException("Overflow_Int32");
		if (value.data[0] > 2147483648u)
			throw new OverflowException("Overflow_Int32");
		if (value.data[0] == 2147483648u && value.sign == 1)
			throw new OverflowException("Overflow_Int32");
		return (int)value.data[0] * value.sign;
	}

	public static uint ToUInt32(BigInteger2 value)
	{
		if (value.sign == 0)
			return 0u;
		if (value.DataLength > 1)
			throw new OverflowException("Overflow_UInt32");
		if (value.sign < 0)
			throw new OverflowException("Overflow_UInt32");
		return value.data[0];
	}

	public static long ToInt64(BigInteger2 value)
	{
		if (value.sign == 0)
			return 0L;
		if (value.DataLength > 2)
			throw new OverflowException("Overflow_Int64");
		if (value.DataLength == 1)
			return value.sign * value.data[0];
		// Rebuilds the 64-bit magnitude from the two words before comparing it against 2^63.
		ulong magnitude = (ulong)value.data[1] << 32 | value.data[0];
		if (magnitude > 9223372036854775808UL)
			throw new OverflowException("Overflow_Int64");
		if (magnitude == 9223372036854775808UL && value.sign == 1)
			throw new OverflowException("Overflow_Int64");
		return (long)magnitude * value.sign;
	}

	public static ulong ToUInt64(BigInteger2 value)
	{
		if (value.sign == 0)
			return 0UL;
		if (value.sign < 0)
			throw new OverflowException("Overflow_UInt64");
		if (value.DataLength > 2)
			throw new OverflowException("Overflow_UInt64");
		ulong result = value.data[0];
		if (value.DataLength > 1)
			result |= (ulong)value.data[1] << 32;
		return result;
	}

	public static BigInteger2 FromSingle(float value)
	{
		return new BigInteger2(value);
	}

	public static BigInteger2 FromDouble(double value)
	{
		return new BigInteger2(value);
	}

	public static BigInteger2 FromDecimal(decimal value)
	{
		return new BigInteger2(value);
	}

	public static BigInteger2 FromByte(byte value)
	{
		return new BigInteger2(value);
	}

	public static BigInteger2 FromSByte(sbyte value)
	{
		return new BigInteger2(value);
	}

	public static BigInteger2 FromInt16(short value)
	{
		return new BigInteger2(value);
	}

	public static BigInteger2 FromUInt16(ushort value)
	{
		return new BigInteger2(value);
	}

	public static BigInteger2 FromInt32(int value)
	{
		return new BigInteger2(value);
	}

	public static BigInteger2 FromUInt32(uint value)
	{
		return new BigInteger2(value);
	}

	public static BigInteger2 FromInt64(long value)
	{
		return new BigInteger2(value);
	}

	public static BigInteger2 FromUInt64(ulong value)
	{
		return new BigInteger2(value);
	}

	private static bool IsNegative(byte[] bytes)
	{
		// In the little-endian image of a double, byte 7 holds the sign bit and the top seven
		// exponent bits.
		return (bytes[7] & 128) != 0;
	}

	private static ushort GetExponent(byte[] bytes)
	{
		// Combines the seven exponent bits in byte 7 with the high nibble of byte 6 into the
		// 11-bit biased exponent.
		return (ushort)((bytes[7] & 127) << 4 | (bytes[6] & 240) >> 4);
	}

	private static ulong GetMantissa(byte[] bytes)
	{
		int low = bytes[0] | bytes[1] << 8 | bytes[2] << 16 | bytes[3] << 24;
		// The fraction field is 52 bits: bytes 0 to 5 plus the low nibble of byte 6.
		uint high = bytes[4] | (uint)bytes[5] << 8 | (bytes[6] & 15u) << 16;
		return (uint)low | (ulong)high << 32;
	}

	/// <summary>
	/// Lazily counts significant words. The count can safely be cached because data is readonly and
	/// never written after construction.
	/// </summary>
	private int DataLength
	{
		get
		{
			if (cachedLength == -1)
				cachedLength = GetLength(data);
			return cachedLength;
		}
	}

	/// <summary>
	/// Scans down from the top for the highest nonzero word. Null and all-zero arrays give 0.
	/// </summary>
	private static int GetLength(uint[] words)
	{
		if (words == null)
			return 0;
		int index = words.Length - 1;
		while (index >= 0 && words[index] == 0u)
			index--;
		return index + 1;
	}

	/// <summary>
	/// Returns the same array when the size already matches. Otherwise it copies into a new array,
	/// truncating or zero-padding as needed.
	/// </summary>
	private static uint[] Resize(uint[] words, int size)
	{
		if (words.Length == size)
			return words;
		uint[] result = DicomUtilities.AllocateUInts(size);
		int count = Math.Min(words.Length, size);
		Array.Copy(words, result, count);
		return result;
	}

	/// <summary>
	/// Puts the longer operand first, because AddWordsOrdered only loops the shorter one over its
	/// whole length.
	/// </summary>
	private static uint[] AddWords(uint[] x, int xLength, uint[] y, int yLength)
	{
		if (xLength < yLength)
			return AddWordsOrdered(y, yLength, x, xLength);
		return AddWordsOrdered(x, xLength, y, yLength);
	}

	/// <summary>
	/// Adds word by word in a 64-bit accumulator whose upper half is the carry. The carry is pushed
	/// through x's upper words only while it is nonzero; the remaining words are then copied
	/// unchanged. A carry out of the top word grows the result by one word.
	/// </summary>
	private static uint[] AddWordsOrdered(uint[] x, int xLength, uint[] y, int yLength)
	{
		uint[] result = DicomUtilities.AllocateUInts(xLength);
		ulong carry = 0UL;
		int i = 0;
		for (; i < yLength; i++)
		{
			carry = carry + x[i] + y[i];
			result[i] = (uint)carry;
			carry >>= 32;
		}
		while (i < xLength && carry != 0UL)
		{
			carry += x[i];
			result[i] = (uint)carry;
			carry >>= 32;
			i++;
		}
		if (carry != 0UL)
		{
			result = Resize(result, xLength + 1);
			result[i] = (uint)carry;
			return result;
		}
		for (; i < xLength; i++)
			result[i] = x[i];
		return result;
	}

	/// <summary>
	/// Requires the magnitude of x to be at least that of y, otherwise the final borrow is lost.
	/// The borrow from each word is applied to the next x word before y is subtracted.
	/// </summary>
	private static uint[] SubtractWords(uint[] x, int xLength, uint[] y, int yLength)
	{
		uint[] result = DicomUtilities.AllocateUInts(xLength);
		bool borrow = false;
		int i = 0;
		for (; i < yLength; i++)
		{
			uint xWord = x[i];
			uint yWord = y[i];
			if (borrow)
			{
				// A borrow into a zero word wraps it to uint.MaxValue and passes the borrow on. No
				// y word can exceed that value, so the borrow flag set here is not cleared by the
				// comparison below.
				if (xWord == 0u)
				{
					xWord = uint.MaxValue;
					borrow = true;
				}
				else
				{
					xWord--;
					borrow = false;
				}
			}
			if (yWord > xWord)
				borrow = true;
			result[i] = xWord - yWord;
		}
		if (borrow)
		{
			// Propagates a pending borrow through x's upper words. It stops after the first
			// nonzero word, which absorbs it; zero words become uint.MaxValue.
			while (i < xLength)
			{
				uint word = x[i];
				result[i] = word - 1u;
				i++;
				if (word != 0u)
					break;
			}
		}
		for (; i < xLength; i++)
			result[i] = x[i];
		return result;
	}

	/// <summary>
	/// Orders values by sign first. With equal signs, more significant words means a larger
	/// magnitude, which is a larger value when positive and a smaller one when negative. Equal
	/// lengths are then compared word by word from the top.
	/// </summary>
	public static int Compare(BigInteger2 left, BigInteger2 right)
	{
		if (left.sign != right.sign)
			return left.sign > right.sign ? 1 : -1;
		int leftLength = left.DataLength;
		int rightLength = right.DataLength;
		if (leftLength != rightLength)
			return leftLength > rightLength ? left.sign : -left.sign;
		for (int i = leftLength - 1; i >= 0; i--)
		{
			if (left.data[i] == right.data[i])
				continue;
			if (left.data[i] > right.data[i])
				return left.sign;
			return -left.sign;
		}
		return 0;
	}

	public static bool IsEqual(BigInteger2 left, BigInteger2 right)
	{
		return Compare(left, right) == 0;
	}

	public static bool IsNotEqual(BigInteger2 left, BigInteger2 right)
	{
		return Compare(left, right) != 0;
	}

	public static bool IsLess(BigInteger2 left, BigInteger2 right)
	{
		return Compare(left, right) < 0;
	}

	public static bool IsLessOrEqual(BigInteger2 left, BigInteger2 right)
	{
		return Compare(left, right) <= 0;
	}

	public static bool IsGreater(BigInteger2 left, BigInteger2 right)
	{
		return Compare(left, right) > 0;
	}

	public static bool IsGreaterOrEqual(BigInteger2 left, BigInteger2 right)
	{
		return Compare(left, right) >= 0;
	}

	public static BigInteger2 Add(BigInteger2 left, BigInteger2 right)
	{
		return AddSigned(left, right);
	}

	/// <summary>
	/// Equal signs add magnitudes directly. Mixed signs are rewritten as left - (-right), which
	/// SubtractSigned resolves.
	/// </summary>
	public static BigInteger2 AddSigned(BigInteger2 left, BigInteger2 right)
	{
		if (left.sign == right.sign)
			return new BigInteger2(left.sign, AddWords(left.data, left.DataLength, right.data, right.DataLength));
		return SubtractSigned(left, Opposite(right));
	}

	public static BigInteger2 Subtract(BigInteger2 left, BigInteger2 right)
	{
		return SubtractSigned(left, right);
	}

	/// <summary>
	/// The result's sign is always the sign of left compared with right. With mixed signs the
	/// magnitudes add; for example, 5 - (-3) gives comparison 1 and magnitude 8. With equal signs,
	/// comparison * sign picks which magnitude is larger, so the smaller one is subtracted from it.
	/// For example, -5 - (-3) gives direction 1, magnitude 5 - 3 = 2, sign -1, result -2.
	/// </summary>
	public static BigInteger2 SubtractSigned(BigInteger2 left, BigInteger2 right)
	{
		int comparison = Compare(left, right);
		if (comparison == 0)
			return Zero();
		if (left.sign != right.sign)
			return new BigInteger2(comparison, AddWords(left.data, left.DataLength, right.data, right.DataLength));
		uint[] words;
		int direction = comparison * left.sign;
		if (direction == -1)
			words = SubtractWords(right.data, right.DataLength, left.data, left.DataLength);
		else if (direction == 1)
			words = SubtractWords(left.data, left.DataLength, right.data, right.DataLength);
		else
			return Zero();
		return new BigInteger2(comparison, words);
	}

	public static BigInteger2 Multiply(BigInteger2 left, BigInteger2 right)
	{
		int leftLength = left.DataLength;
		int rightLength = right.DataLength;
		// Uses the quadratic method unless both operands have at least 8 words and 64 words
		// between them. MultiplyKaratsuba then applies its own stricter cut-off.
		if (leftLength + rightLength < 64 || leftLength < 8 || rightLength < 8)
			return MultiplySchoolbook(left, right);
		return MultiplyKaratsuba(left, right);
	}

	public static BigInteger2 Product(BigInteger2 left, BigInteger2 right)
	{
		return Multiply(left, right);
	}

	private static BigInteger2 MultiplySchoolbook(BigInteger2 left, BigInteger2 right)
	{
		int leftLength = left.DataLength;
		int rightLength = right.DataLength;
		uint[] x = left.data;
		uint[] y = right.data;
		// The product of an m-word and an n-word magnitude fits in m + n words. Each accumulator
		// step is at most (2^32-1)^2 + 2(2^32-1) = 2^64 - 1, so the ulong never overflows.
		uint[] result = DicomUtilities.AllocateUInts(leftLength + rightLength);
		for (int i = 0; i < leftLength; i++)
		{
			ulong factor = x[i];
			int k = i;
			ulong carry = 0UL;
			for (int j = 0; j < rightLength; j++)
			{
				carry = carry + factor * y[j] + result[k];
				result[k++] = (uint)carry;
				carry >>= 32;
			}
			while (carry != 0UL)
			{
				carry += result[k];
				result[k++] = (uint)carry;
				carry >>= 32;
			}
		}
		return new BigInteger2(left.sign * right.sign, result);
	}

	private static BigInteger2 MultiplyKaratsuba(BigInteger2 left, BigInteger2 right)
	{
		// Splits each operand at half words, so x = xh*B + xl with B = 2^(32*half). The middle
		// term (xh+xl)(yh+yl) - xh*yh - xl*yl replaces two of the four sub-products. The final
		// line rebuilds xl*yl + ((middle + xh*yh*B) * B).
		int half = Math.Max(left.DataLength, right.DataLength) / 2;
		if (half <= 16 || left.DataLength < 16 || right.DataLength < 16)
			return MultiplySchoolbook(left, right);
		int bits = 32 * half;
		BigInteger2 leftHigh = ShiftRight(left, bits);
		BigInteger2 leftLow = left.LowerWords(half);
		BigInteger2 rightHigh = ShiftRight(right, bits);
		BigInteger2 rightLow = right.LowerWords(half);
		BigInteger2 high = Multiply(leftHigh, rightHigh);
		BigInteger2 low = Multiply(leftLow, rightLow);
		BigInteger2 middle = SubtractSigned(Multiply(AddSigned(leftHigh, leftLow), AddSigned(rightHigh, rightLow)), AddSigned(high, low));
		return AddSigned(low, ShiftLeft(AddSigned(middle, ShiftLeft(high, bits)), bits));
	}

	/// <summary>
	/// Returns a view holding the lowest words significant words. It shares this data array and
	/// limits it only through cachedLength, so it relies on every reader honouring DataLength.
	/// </summary>
	private BigInteger2 LowerWords(int words)
	{
		int count = Math.Min(words, DataLength);
		if (count == DataLength)
			return this;
		return new BigInteger2(sign, data) { cachedLength = count };
	}

	public static BigInteger2 Quotient(BigInteger2 dividend, BigInteger2 divisor)
	{
		return Divide(dividend, divisor);
	}

	public static BigInteger2 Divide(BigInteger2 dividend, BigInteger2 divisor)
	{
		BigInteger2 remainder;
		return DivideWithRemainder(dividend, divisor, out remainder);
	}

	/// <summary>
	/// Binary search for the leading zero bits of a nonzero word. For 0x00010000, the 8, 4, 2 and 1
	/// steps all apply, giving 15.
	/// </summary>
	private static int LeadingZeroCount(uint value)
	{
		int count = 0;
		if ((value & 4294901760u) == 0u)
		{
			value <<= 16;
			count += 16;
		}
		if ((value & 4278190080u) == 0u)
		{
			value <<= 8;
			count += 8;
		}
		if ((value & 4026531840u) == 0u)
		{
			value <<= 4;
			count += 4;
		}
		if ((value & 3221225472u) == 0u)
		{
			value <<= 2;
			count += 2;
		}
		if ((value & 2147483648u) == 0u)
			count++;
		return count;
	}

	/// <summary>
	/// Copies source into result shifted left by shift bits, zero-fills the rest, and writes bits
	/// shifted out of the top word into result[length]. For the divisor this carry is always zero,
	/// because shift equals its top word's leading zero count.
	/// </summary>
	private static void ShiftLeftNormalize(uint[] source, int length, uint[] result, int shift)
	{
		uint carry = 0u;
		int i;
		if (shift > 0)
		{
			int rightShift = 32 - shift;
			for (i = 0; i < length; i++)
			{
				uint word = source[i];
				result[i] = word << shift | carry;
				carry = word >> rightShift;
			}
		}
		else
		{
			for (i = 0; i < length; i++)
				result[i] = source[i];
		}
		while (i < result.Length)
			result[i++] = 0u;
		if (carry != 0u)
			result[length] = carry;
	}

	/// <summary>
	/// Undoes the normalising shift on the final remainder. It shifts right across words from the
	/// top and sizes the output to the significant length.
	/// </summary>
	private static void Unnormalize(uint[] words, out uint[] result, int shift)
	{
		int length = GetLength(words);
		result = DicomUtilities.AllocateUInts(length);
		if (shift > 0)
		{
			int leftShift = 32 - shift;
			uint carry = 0u;
			for (int i = length - 1; i >= 0; i--)
			{
				uint word = words[i];
				result[i] = word >> shift | carry;
				carry = word << leftShift;
			}
		}
		else
		{
			for (int i = 0; i < length; i++)
				result[i] = words[i];
		}
	}

	/// <summary>
	/// Long division of magnitudes. A one-word divisor uses short division, carrying the running
	/// remainder down from the top word. Otherwise it follows the classic normalised schoolbook
	/// algorithm: both operands are shifted so the divisor's top bit is set, making each two-word
	/// estimate of a quotient word at most two too large.
	/// </summary>
	private static void DivideWords(uint[] dividend, uint[] divisor, out uint[] quotient, out uint[] remainder)
	{
		int dividendLength = GetLength(dividend);
		int divisorLength = GetLength(divisor);
		if (divisorLength <= 1)
		{
			if (divisorLength == 0)
				throw new DivideByZeroException();
			ulong rest = 0UL;
			uint word = divisor[0];
			quotient = DicomUtilities.AllocateUInts(dividendLength);
			remainder = DicomUtilities.AllocateUInts(1);
			for (int i = dividendLength - 1; i >= 0; i--)
			{
				// Brings down the next dividend word: rest is below the divisor word, so rest *
				// 2^32 + word fits in a ulong and each quotient digit fits in one word.
				rest *= 4294967296UL;
				rest += dividend[i];
				ulong digit = rest / word;
				rest -= digit * word;
				quotient[i] = (uint)digit;
			}
			remainder[0] = (uint)rest;
			return;
		}
		if (dividendLength < divisorLength)
		{
			// The magnitude is smaller than the divisor, so the quotient is zero and the dividend
			// is returned unchanged as the remainder.
			quotient = EmptyWords;
			remainder = dividend;
			return;
		}
		int shift = LeadingZeroCount(divisor[divisorLength - 1]);
		uint[] u = DicomUtilities.AllocateUInts(dividendLength + 1);
		uint[] v = DicomUtilities.AllocateUInts(divisorLength);
		ShiftLeftNormalize(dividend, dividendLength, u, shift);
		ShiftLeftNormalize(divisor, divisorLength, v, shift);
		quotient = DicomUtilities.AllocateUInts(dividendLength - divisorLength + 1);
		for (int j = dividendLength - divisorLength; j >= 0; j--)
		{
			// Estimates the quotient word from the top two words of the current remainder window,
			// divided by the divisor's top word.
			ulong rest = 4294967296UL * u[j + divisorLength] + u[j + divisorLength - 1];
			ulong estimate = rest / v[divisorLength - 1];
			rest -= estimate * v[divisorLength - 1];
			// Corrects an overestimate using the divisor's second word. Once rest reaches 2^32 the
			// test can no longer succeed and the product could overflow, so the loop stops.
			while (estimate >= 4294967296UL || estimate * v[divisorLength - 2] > rest * 4294967296UL + u[j + divisorLength - 2])
			{
				estimate--;
				rest += v[divisorLength - 1];
				if (rest >= 4294967296UL)
					break;
			}
			long borrow = 0L;
			long difference;
			// Multiplies the divisor by the estimate and subtracts it from the window in place.
			// The signed borrow carries each product's high half plus any negative overflow into
			// the next word.
			for (int i = 0; i < divisorLength; i++)
			{
				ulong product = v[i] * estimate;
				difference = u[i + j] - (long)(uint)product - borrow;
				u[i + j] = (uint)difference;
				product >>= 32;
				difference >>= 32;
				borrow = (long)product - difference;
			}
			difference = u[j + divisorLength] - borrow;
			u[j + divisorLength] = (uint)difference;
			quotient[j] = (uint)estimate;
			// A negative top word means the estimate was still one too large. The quotient word is
			// decremented and the divisor is added back into the window once.
			if (difference < 0L)
			{
				quotient[j]--;
				ulong carry = 0UL;
				for (int i = 0; i < divisorLength; i++)
				{
					carry = (ulong)v[i] + u[j + i] + carry;
					u[j + i] = (uint)carry;
					carry >>= 32;
				}
				carry += u[j + divisorLength];
				u[j + divisorLength] = (uint)carry;
			}
		}
		Unnormalize(u, out remainder, shift);
	}

	/// <summary>
	/// Truncating division. The quotient takes the product of the signs and the remainder takes the
	/// dividend's sign; for example, -7 / 2 gives quotient -3 and remainder -1. A zero divisor
	/// throws DivideByZeroException from DivideWords.
	/// </summary>
	public static BigInteger2 DivideWithRemainder(BigInteger2 dividend, BigInteger2 divisor, out BigInteger2 remainder)
	{
		uint[] quotientWords;
		uint[] remainderWords;
		uint[] dividendWords = dividend.data == null ? EmptyWords : dividend.data;
		DivideWords(dividendWords, divisor.data == null ? EmptyWords : divisor.data, out quotientWords, out remainderWords);
		remainder = new BigInteger2(dividend.sign, remainderWords);
		return new BigInteger2(dividend.sign * divisor.sign, quotientWords);
	}

	/// <summary>
	/// Shifts the magnitude and keeps the sign; a negative count shifts the other way. For example,
	/// shift 40 moves whole words by 1 and then bits by 8. One extra word is allocated for the bits
	/// pushed out of the top.
	/// </summary>
	internal static BigInteger2 ShiftLeft(BigInteger2 value, int shift)
	{
		if (shift == 0)
			return value;
		if (shift < 0)
			return ShiftRight(value, -shift);
		int wordShift = shift / 32;
		int bitShift = shift - wordShift * 32;
		int length = value.DataLength;
		uint[] source = value.data;
		uint[] result = DicomUtilities.AllocateUInts(length + wordShift + 1);
		if (bitShift != 0)
		{
			int rightShift = 32 - bitShift;
			uint carry = 0u;
			int i;
			for (i = 0; i < length; i++)
			{
				uint word = source[i];
				result[i + wordShift] = word << bitShift | carry;
				carry = word >> rightShift;
			}
			result[i + wordShift] = carry;
		}
		else
		{
			for (int i = 0; i < length; i++)
				result[i + wordShift] = source[i];
		}
		return new BigInteger2(value.sign, result);
	}

	/// <summary>
	/// Shifts the magnitude and keeps the sign, so negative values round toward zero: -3 shifted by
	/// 1 gives -1. Shifting past every word gives an empty array and therefore zero.
	/// </summary>
	internal static BigInteger2 ShiftRight(BigInteger2 value, int shift)
	{
		if (shift == 0)
			return value;
		if (shift < 0)
			return ShiftLeft(value, -shift);
		int wordShift = shift / 32;
		int bitShift = shift - wordShift * 32;
		int length = value.DataLength;
		uint[] source = value.data;
		int resultLength = length - wordShift;
		if (resultLength < 0)
			resultLength = 0;
		uint[] result = DicomUtilities.AllocateUInts(resultLength);
		if (bitShift != 0)
		{
			int leftShift = 32 - bitShift;
			uint carry = 0u;
			for (int i = length - 1; i >= wordShift; i--)
			{
				uint word = source[i];
				result[i - wordShift] = word >> bitShift | carry;
				carry = word << leftShift;
			}
		}
		else
		{
			for (int i = length - 1; i >= wordShift; i--)
				result[i - wordShift] = source[i];
		}
		return new BigInteger2(value.sign, result);
	}

	public static BigInteger2 Parse(string s)
	{
		return Parse(s, CultureInfo.CurrentCulture);
	}

	public static BigInteger2 Parse(string s, IFormatProvider provider)
	{
		return Parse(s, NumberStyles.Integer, provider);
	}

	public static BigInteger2 Parse(string s, NumberStyles style)
	{
		return Parse(s, style, CultureInfo.CurrentCulture);
	}

	public static BigInteger2 Parse(string s, NumberStyles style, IFormatProvider provider)
	{
		BigInteger2 result;
		string error;
		if (TryParseCore(s, style, provider, out result, out error))
			return result;
		throw new FormatException(error);
	}

	public static bool TryParse(string s, out BigInteger2 result)
	{
		string error;
		return TryParseCore(s, NumberStyles.Integer, CultureInfo.CurrentCulture, out result, out error);
	}

	public static bool TryParse(string s, NumberStyles style, IFormatProvider provider, out BigInteger2 result)
	{
		string error;
		return TryParseCore(s, style, provider, out result, out error);
	}

	/// <summary>
	/// Style flags other than leading and trailing white space, leading sign and hex make it throw
	/// NotSupportedException instead of returning false. Digits are read from the right end with a
	/// multiplier that grows by the base each step. For "-12", the 2 adds 2 * 1 and the 1 adds 1 *
	/// 10, giving 12, which is then negated.
	/// </summary>
	private static bool TryParseCore(string s, NumberStyles style, IFormatProvider provider, out BigInteger2 result, out string error)
	{
		if (provider == null)
			provider = CultureInfo.CurrentCulture;
		if ((style & ~(NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowHexSpecifier)) != 0)
			throw new NotSupportedException(string.Format(CultureInfo.CurrentUICulture, "UnsupportedNumberStyle : {0}", style));
		error = null;
		NumberFormatInfo format = (NumberFormatInfo)provider.GetFormat(typeof(NumberFormatInfo));
		uint numberBase = (style & NumberStyles.AllowHexSpecifier) != 0 ? 16u : 10u;
		int index = 0;
		bool negative = false;
		if ((style & NumberStyles.AllowLeadingWhite) != 0)
		{
			while (index < s.Length && IsWhiteSpace(s[index]))
				index++;
		}
		if ((style & NumberStyles.AllowLeadingSign) != 0)
		{
			int signLength = format.NegativeSign.Length;
			// The sign is taken only when at least one character follows it, so a lone sign is
			// left to fail as an invalid digit.
			if (signLength + index < s.Length && string.Compare(s, index, format.NegativeSign, 0, signLength, false, CultureInfo.CurrentCulture) == 0)
			{
				negative = true;
				index += format.NegativeSign.Length;
			}
		}
		result = Zero();
		BigInteger2 multiplier = One();
		if (index == s.Length)
		{
			error = "ParsedStringWasInvalid";
			return false;
		}
		for (int position = s.Length - 1; position >= index; position--)
		{
			// A run of white space met from the right is skipped. A string that holds only white
			// space after the start index is rejected.
			if ((style & NumberStyles.AllowTrailingWhite) != 0 && IsWhiteSpace(s[position]))
			{
				int last = position;
				while (last >= index && IsWhiteSpace(s[last]))
					last--;
				if (last < index)
				{
					error = "ParsedStringWasInvalid";
					return false;
				}
				position = last;
			}
			uint digit = ParseDigit(s[position], numberBase, out error);
			if (error != null)
				return false;
			if (digit != 0u)
				result = AddSigned(result, Product(FromUInt32(digit), multiplier));
			multiplier = Product(multiplier, FromUInt32(numberBase));
		}
		// The sign is applied only to a positive result, so "-0" parses as the canonical zero. A
		// hex string is read as an unsigned magnitude, never as two's complement.
		if (result.sign == 1 && negative)
			result = Opposite(result);
		return true;
	}

	private static uint ParseDigit(char c, ulong numberBase, out string error)
	{
		error = null;
		if (c >= '0' && c <= '9')
			return c - 48u;
		if (numberBase == 16UL)
		{
			// Clearing bit 5 folds ASCII lowercase 'a' to 'f' onto 'A' to 'F'.
			c = (char)(c & 65503);
			if (c >= 'A' && c <= 'F')
				return c - 65u + 10u;
		}
		error = "InvalidCharactersInString";
		return uint.MaxValue;
	}

	private static bool IsWhiteSpace(char c)
	{
		// Accepts the space and the control characters from tab through carriage return.
		if (c == ' ')
			return true;
		if (c < '\t')
			return false;
		return c <= '\r';
	}

	public override string ToString()
	{
		return "Big Integer";
	}

	/// <summary>
	/// Hashes only the lowest word. Equal values share it, and zero always hashes to 0 whatever its
	/// data array holds.
	/// </summary>
	public override int GetHashCode()
	{
		if (sign == 0)
			return 0;
		return (int)data[0];
	}

	/// <summary>
	/// Compares sign, significant word count and then each significant word, so high zero padding
	/// does not affect equality.
	/// </summary>
	public bool ValueEquals(BigInteger2 other)
	{
		if (sign != other.sign)
			return false;
		int length = DataLength;
		int otherLength = other.DataLength;
		if (length != otherLength)
			return false;
		for (int i = 0; i < length; i++)
		{
			if (data[i] != other.data[i])
				return false;
		}
		return true;
	}

	public override bool Equals(object obj)
	{
		if (obj == null)
			return false;
		if (!(obj is BigInteger2))
			return false;
		return ValueEquals((BigInteger2)obj);
	}

	public int Compare(BigInteger2 other)
	{
		return Compare(this, other);
	}

	/// <summary>
	/// A null argument sorts below every instance.
	/// </summary>
	public int CompareTo(object obj)
	{
		if (obj == null)
			return 1;
		if (obj is BigInteger2)
			return Compare(this, (BigInteger2)obj);
		throw new ArgumentException("MustBeBigInt");
	}

	/// <summary>
	/// Leaves data null and cachedLength 0. GetLength, Negate and DivideWithRemainder treat a null
	/// array as an empty magnitude.
	/// </summary>
	internal BigInteger2()
	{
	}

	static BigInteger2()
	{
		EmptyWords = DicomUtilities.AllocateUInts(0);
	}
}
