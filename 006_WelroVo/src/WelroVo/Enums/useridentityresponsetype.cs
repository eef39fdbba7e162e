/*
 * Stored in a byte; NoResponseRequested is 0 and PositiveResponseRequested is 1.
 */
namespace WelroVo.Enums
{
    public enum UserIdentityResponseType : byte
    {
        NoResponseRequested = 0,
        PositiveResponseRequested = 1
    }
}
