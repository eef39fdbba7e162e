/*
 * Members take implicit values from 0: NODRAWTYPE 0, UNCHANGED 9 as commented, then YBR_ICT 10,
 * YBR_RCT 11, RGB16 12.
 */
namespace WelroVo
{
    internal enum DrawType
    {
        NODRAWTYPE,
        RGB,        //=1
        BGR,        //=2
        YBR,        //=3
        PALETTE8,   //=4
        PALETTE16,  //=5
        MONO8,      //=6
        MONO16,     //=7
        MONO32,     //=8
        UNCHANGED,  //=9
        YBR_ICT,
        YBR_RCT,
        RGB16,
    }

}
