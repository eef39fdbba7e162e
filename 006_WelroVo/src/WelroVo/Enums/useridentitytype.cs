/*
 * Byte-backed identity kinds coded 1 to 5; no member has the value 0, so default(UserIdentityType)
 * matches no name.
 */
namespace WelroVo.Enums
{
    public enum UserIdentityType : byte
    {
        UserName = 1,
        UserNameAndPassword = 2,
        Kerberos = 3,
        SamlAssertion = 4,
        JsonWebToken = 5
    }
}
