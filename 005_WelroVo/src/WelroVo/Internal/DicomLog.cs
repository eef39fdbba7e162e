/*
 * Passes each log message, source and level on to LogWriter.
 */
using WelroVo.Enums;

namespace WelroVo.Internal {
	public static class DicomLog {
		public static void Log(Loggable Source, LogLevel Level, string Text) {
			LogWriter.LogMessage(Source, Level, Text);
		}
	}
}
