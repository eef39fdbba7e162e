/*
 * Video profile codes with explicit values; MPEG2_High has the lowest, 0x01.
 */
namespace WelroVo.Video
{
    public enum Profile
    {
        MPEG2_Simple = 0x05,
        MPEG2_Main = 0x04,
        MPEG2_High = 0x01,
        MPEG4_High = 0x64
    }
}
