/*
 * UID kinds with codes 0 to 5 and 10 to 14; 6 to 9 are unassigned, and Service is the default
 * zero.
 */
namespace WelroVo.Enums
{
    public enum UIDType
    {
        Service = 0,
        Image8Bit = 1,
        Image16Bit = 2,
        Image32Bit = 3,
        NonImageObject = 4,
        Image1Bit = 5,
        TransferSyntax = 10,
        MetaSOPClass = 11,
        ApplicationContext = 12,
        WellKnownInstance = 13,
        FrameOfReference = 14
    }
}
