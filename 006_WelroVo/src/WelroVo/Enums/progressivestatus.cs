/*
 * Four progressive states with explicit codes 0 to 3, NotStarted being zero.
 */
namespace WelroVo.Enums
{
    public enum ProgressiveStatus
    {
        NotStarted = 0,
        Incomplete = 1,
        RequiredResolution = 2,
        WholeImage = 3
    };
}
