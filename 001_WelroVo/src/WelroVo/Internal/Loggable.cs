/*
 * Contract for types that expose a name and a file log level.
 */
using WelroVo.Enums;

namespace WelroVo.Internal {
	public interface Loggable {
		string Name { get; }
		LogLevel FileLogLevel { get; }
	}
}
