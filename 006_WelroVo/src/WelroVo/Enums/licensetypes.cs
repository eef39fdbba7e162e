/*
 * Lists four license kinds, numbered implicitly from 0 in declaration order.
 */
namespace WelroVo.Enums
{
    public enum LicenseTypes
    {
        Full,
        Developer,
        Trial,
        Demo
    };
}
