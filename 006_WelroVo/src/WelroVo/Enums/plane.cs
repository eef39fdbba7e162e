/*
 * Selects a plane; Unchanged is zero and so the enum's default value.
 */
namespace WelroVo.Enums
{
    public enum Plane
    {
        Unchanged = 0x00,
        Axial     = 0x01,
        Coronal   = 0x02,
        Sagittal  = 0x03
    }
}
