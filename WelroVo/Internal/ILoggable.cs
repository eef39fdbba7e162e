using WelroVo.Enums;

namespace WelroVo.Internal
{
	/// <summary>
	///  Interface for objects that do their own logging
	/// </summary>
	public interface ILoggable
	{
        /// <summary>
        /// The name that identifies this object in its own log output.
        /// </summary>
        string Name
        {
            get;
        }

        /// <summary>
        /// Flags from LogLevel that pick which categories this object writes to its log file.
        /// </summary>
        LogLevel FileLogLevel
        {
            get;
        }
    }
}
