/*
 * Lists three progress states for JpipStatus: not initialised, in progress, complete.
 */
namespace WelroVo.Enums
{
    internal enum JpipStatus
    {
        NonInitialised,
        InProgress,
        Complete
    }
}
