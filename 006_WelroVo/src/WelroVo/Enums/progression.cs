/*
 * Five progression orders stored in a byte, numbered 0 to 4 in declaration order.
 */
namespace WelroVo.Enums
{
    public enum Progression : byte
    {
        LRCP,
        RLCP,
        RPCL,
        PCRL,
        CPRL
    };
}
