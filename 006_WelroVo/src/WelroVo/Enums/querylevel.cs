/*
 * Query levels by depth; IMAGE and INSTANCE share the value 4, so they compare equal.
 */
namespace WelroVo.Enums
{
    public enum QueryLevel
    {
        NONE = 0,
        PATIENT = 1,
        STUDY = 2,
        SERIES = 3,
        IMAGE = 4,
        INSTANCE = 4,
        FRAME = 5
    }
}
