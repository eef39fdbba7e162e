/*
 * Four choices of rotation centre coded 0 to 3, LabelCentre being the default.
 */
namespace WelroVo.Enums
{
    public enum RotationCentre
    {
        LabelCentre = 0,
        TextCentre = 1,
        AutoSizeCentre = 2,
        SpecifiedPoint = 3
    }
}
