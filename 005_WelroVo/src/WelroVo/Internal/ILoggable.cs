/*
 * Gives a name and a file log level for an object that is logged.
 */
using WelroVo.Enums;

namespace WelroVo.Internal
{
    public interface ILoggable
    {
        string Name { get; }
        LogLevel FileLogLevel { get; }
    }
}
