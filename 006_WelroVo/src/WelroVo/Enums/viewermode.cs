/*
 * Chooses between Gdi, 0 and the default, and DirectX, 1.
 */
namespace WelroVo.Enums
{
    public enum ViewerMode
    {
        Gdi = 0,
        DirectX = 1
    }
}
