/*
 * Groups with explicit codes; 6 and 7 are unused, ImplicitVrOnly is 8, and the user groups start
 * at 101.
 */
namespace WelroVo.Enums
{
    public enum SOPClassGroups
    {
        Services = 0,
        Images8Bit = 1,
        Images16Bit = 2,
        Images32Bit = 3,
        NonImageObjects = 4,
        Images1Bit = 5,
        User1 = 101,
        User2 = 102,
        User3 = 103,
        ImplicitVrOnly = 8
    }
}
