/*
 * Contract for objects that expose a Name and a FileLogLevel flag set.
 */
namespace WelroVo.Internal
{
    using WelroVo.Enums;

    public interface Loggable
    {
        string Name { get; }

        LogLevel FileLogLevel { get; }
    }
}
