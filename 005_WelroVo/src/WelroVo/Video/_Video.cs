/*
 * Level and Profile use explicit values that are not in sequence.
 */
namespace WelroVo.Video
{
	public enum Level: int  {MPEG2_Low=10,MPEG2_Main=8,MPEG2_High=4,MPEG2_High1440=6,MPEG4_41=41,MPEG4_42=42};
	public enum Profile: int {MPEG2_Simple=5,MPEG2_Main=4,MPEG2_High=1,MPEG4_High=100};
}
