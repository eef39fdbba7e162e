/// <summary>
/// An FNV hash function.
/// </summary>
internal sealed class Fnv1aHasher
{
  internal static uint Hash(string sourceString)
  {
    uint result;
    if (sourceString == null)
      return 0;
    const uint FnvPrime32 = 16777619;
    result = 2166136261;
    for (int i = 0; i < sourceString.Length; i++)
    {
      // Each whole 16-bit char, not each byte, is XORed in before the multiply; the product wraps
      // modulo 2^32.
      result = (sourceString[i] ^ result) * FnvPrime32;
    }
    return result;
  }
}
