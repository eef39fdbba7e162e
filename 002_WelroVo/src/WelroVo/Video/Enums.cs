/*
 * Defines numeric codes for the MPEG-2 and MPEG-4 video profiles and levels.
 */
namespace WelroVo.Video
{
	public enum Profile
	{
		MPEG2_Simple	= 5,
		MPEG2_Main		= 4,
		MPEG2_High		= 1,
		MPEG4_High		= 100
	}

	public enum Level
	{
		/// <summary>
		/// Each level's number is set explicitly, so declaration order does not decide it.
		/// </summary>
		MPEG2_Low			= 10,
		MPEG2_Main			= 8,
		MPEG2_High			= 4,
		MPEG2_High1440		= 6,
		MPEG4_41			= 41,
		MPEG4_42			= 42
	}
}
