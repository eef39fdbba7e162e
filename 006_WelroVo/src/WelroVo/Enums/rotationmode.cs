/*
 * Four rotation modes coded 0 to 3; WithImage, not Default, is zero and so the enum's default
 * value.
 */
namespace WelroVo.Enums
{
    public enum RotationMode
    {
        WithImage = 0,
        NoRotate = 1,
        Default = 2,
        CentreToRotationPoint = 3
    }
}
