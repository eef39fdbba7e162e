/*
 * Byte-backed; Irreversible is 0, so it, not None, is the default.
 */
namespace WelroVo.Enums
{
    public enum WaveletTransform : byte
    {
        Irreversible = 0,
        Reversible = 1,
        None = 2
    }
}
