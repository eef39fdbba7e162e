/*
 * Three mask modes, with None as zero and so the enum's default value.
 */
namespace WelroVo.Enums
{
    public enum MaskMode
    {
        None = 0,
        AverageSubtraction = 1,
        TimeDifference = 2
    }
}
