/*
 * Linear, 0 and the default, or Sigmoid, 1.
 */
namespace WelroVo.Enums
{
    public enum VoiLUTFunction
    {
        Linear = 0,
        Sigmoid = 1
    }
}
