/*
 * Status categories coded 0 to 5; Unknown is zero and so the default.
 */
namespace WelroVo.Enums
{
    public enum StatusType
    {
        Unknown = 0,
        Pending = 1,
        Failure = 2,
        Warning = 3,
        Success = 4,
        Cancel = 5
    }
}
