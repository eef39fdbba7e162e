/*
 * Two rotation behaviours; FixedCentrePoint is zero and so the default.
 */
namespace WelroVo.Enums
{
    public enum RotationBehaviour
    {
        FixedCentrePoint = 0,
        BoundingBox = 1
    }
}
