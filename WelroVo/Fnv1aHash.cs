/// <summary>
/// Computes a 32-bit FNV-1a hash over a string's UTF-16 chars; null input yields zero.
/// </summary>
internal sealed class Fnv1aHash
{
    internal static uint ComputeHash(string text)
    {
        uint hash = 0;

        if (text == null)
            return hash;

        hash = 2166136261;
        for (int index = 0; index < text.Length; index++)
            hash = (text[index] ^ hash) * 16777619;

        return hash;
    }
}
