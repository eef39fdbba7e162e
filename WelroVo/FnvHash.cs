/// <summary>
/// Internal use only.
/// </summary>

internal sealed class FnvHash
{

    /// <summary>
    /// Null returns 0. Each UTF-16 char is XORed in as a whole 16-bit value, not split into bytes.
    /// </summary>
    internal static uint ComputeHash(string text)
    {
        uint FNV_BasisOffset32 = 2166136261u;               // 32 bit FNV offset basis
        uint FNV_Prime32 = 16777619;                        // 32 bit FNV Prime

        if (text == null)
        {
            return 0;
        }

        uint uHash32 = FNV_BasisOffset32;

        for (int i = 0; i < text.Length; i++)
        {
            // Compute the hash byte by byte
            uHash32 ^= text[i];
            // Multiplication wraps modulo 2^32 even in a checked context.
            uHash32 = unchecked(uHash32 * FNV_Prime32);
        }

        return uHash32;     // Return the hash code        
    }

}
