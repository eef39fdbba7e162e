/*
 * Implementers expose a Name and a combinable LogLevel flags value.
 */
namespace WelroVo.Internal
{
    public interface Loggable
    {
        string Name { get; }
        WelroVo.Enums.LogLevel FileLogLevel { get; }
    }
}
