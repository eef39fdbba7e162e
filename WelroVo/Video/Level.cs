/*
 * Video level codes with explicit values, grouped by the MPEG2_ and MPEG4_ prefixes.
 */
namespace WelroVo.Video
{
    public enum Level
    {
        MPEG2_Low = 0x0a,
        MPEG2_Main = 0x08,
        MPEG2_High = 0x04,
        MPEG2_High1440 = 0x06,
        MPEG4_41 = 0x29,
        MPEG4_42 = 0x2a
    }
}
