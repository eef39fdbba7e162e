/*
 * Forwards a log message with its source and level to Logger.
 */
using WelroVo.Enums;

namespace WelroVo.Internal
{
	public static class DicomLog
	{
		public static void Log(ILoggable Source, LogLevel Level, string Text)
		{
			Logger.LogMessage(Source, Level, Text);
		}
	}
}
