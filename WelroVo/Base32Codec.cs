/*
 * Converts a BigInteger2 to and from a 20-symbol, dash-grouped code, five bits per symbol with the
 * lowest bits first. The static constructor permutes a 32-character alphabet and builds the
 * reverse lookup table that Decode uses.
 */
using System.Text.RegularExpressions;

internal class Base32Codec
{
	private static readonly char[] alphabet;
	private static readonly byte[] lookup;

	static Base32Codec()
	{
		alphabet = new char[] { 'Y', '5', 'Q', 'A', 'X', 'D', '6', '0', 'M', 'V', 'N', 'J', 'P', '7', 'F', '9', 'G', 'H', '4', 'B', 'U', 'C', '8', 'E', 'K', '3', 'R', 'L', '2', 'T', 'W', '1' };
		lookup = BufferFactory.CreateByteArray(256);
		// Seven swaps reorder the alphabet. For example, i=1 swaps positions 13 and 9, while i=0
		// gives 0 and 0 and is skipped.
		for (int i = 0; i < 7; i++)
		{
			int first = i * 13 % 32;
			int second = i * 9 % 29;
			if (first != second)
			{
				char c = alphabet[second];
				alphabet[second] = alphabet[first];
				alphabet[first] = c;
			}
		}
		for (byte i = 0; i < alphabet.Length; i++)
			lookup[alphabet[i]] = i;
	}

	public static string Encode(BigInteger2 value)
	{
		BigInteger2 bits = new BigInteger2(value.ToByteArray());
		string result = "";
		for (int i = 0; i < 20; i++)
		{
			byte[] bytes = bits.ToByteArray();
			if (bytes.Length != 0)
				result += alphabet[bytes[0] & 31].ToString();
			else
				result += alphabet[0].ToString();
			bits = BigInteger2.ShiftRight(bits, 5);
			// Dashes after symbols 4, 8, 12 and 16 make five groups of four, covering 100 bits;
			// any higher bits are dropped.
			if (i % 4 == 3 && i != 19)
				result += "-";
		}
		return result;
	}

	public static BigInteger2 Decode(string text)
	{
		BigInteger2 result = new BigInteger2();
		string s = Regex.Replace(text.ToUpper(), "-", "");
		// This needs at least 20 characters once dashes are removed. Index 0 is added last, so it
		// lands in the lowest five bits, mirroring Encode.
		for (int i = 19; i >= 0; i--)
			result = BigInteger2.AddSigned(BigInteger2.ShiftLeft(result, 5), BigInteger2.FromByte(lookup[s[i]]));
		return result;
	}
}
