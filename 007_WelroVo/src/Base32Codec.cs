/*
 * Turns a BigInteger2 into a dashed 20-symbol key over a shuffled 32-character alphabet and back
 * again, and the static constructor sets the alphabet order and the reverse table first.
 */
using System;




internal class Base32Codec {
    private static readonly char[] Alphabet;
    private static readonly byte[] DecodeTable;
    static Base32Codec() {
        Alphabet = new char[] { 'Y', '5', 'Q', 'A', 'X', 'D', '6', '0', 'M', 'V', 'N', 'J', 'P', '7', 'F', '9', 'G', 'H', '4', 'B', 'U', 'C', '8', 'E', 'K', '3', 'R', 'L', '2', 'T', 'W', '1' };
        DecodeTable = WordArrays.a(256);
        // Swaps positions i*13%32 and i*9%29, so for i = 1 that is 13 and 9, while i = 0 is
        // skipped.
        for (int i = 0; i < 7; i++) {
            int first = ((i * 13) % 32);
            int second = ((i * 9) % 29);
            if (first != second) {
                char swap;
                swap = Alphabet[second];
                Alphabet[second] = Alphabet[first];
                Alphabet[first] = swap;
            }
        }
        for (byte index = 0; index < Alphabet.Length; index++) {
            DecodeTable[Alphabet[index]] = index;
        }
    }
    public static string Encode(BigInteger2 value) {
        BigInteger2 remaining = new BigInteger2(value.ToByteArray());
        string result = "";
        int position = 0;
        // Writes 20 digits, shifting right five bits after each, so at most 100 bits are read.
        while (position < 20) {
            byte[] bytes = (remaining.ToByteArray());
            if (bytes.Length == 0) {
                result += Alphabet[0];
            } else {
                result += Alphabet[bytes[0] & 31];
            }
            remaining = BigInteger2.ShiftRight(remaining, 5);
            // A dash after every fourth digit except the last gives five groups.
            if (position % 4 == 3 && position != 19) {
                result += "-";
            }
            position++;
        }
        return result;
    }
    public static BigInteger2 Decode(string text) {
        BigInteger2 result = new BigInteger2();
        // At least 20 characters must remain after dashes are removed, or indexing throws.
        string digits = System.Text.RegularExpressions.Regex.Replace(text.ToUpper(), "-", "");
        // Reading from the 20th digit back to the first, shifting left five each step, reverses
        // Encode's order.
        int position = 19;
        while (position >= 0) {
            result = BigInteger2.AddSigned(BigInteger2.ShiftLeft(result, 5), BigInteger2.FromByte(DecodeTable[digits[position]]));
            position--;
        }
        return result;
    }
}
