/*
 * Three request kinds with explicit codes 0 to 2; Display is the default.
 */
namespace WelroVo.Enums
{
    public enum RequestType
    {
        Display = 0,
        Synchronous = 1,
        Background = 2
    }
}
