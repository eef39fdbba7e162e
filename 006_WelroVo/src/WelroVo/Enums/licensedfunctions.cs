namespace WelroVo.Enums
{
    using System;

    /// <summary>
    ///   Definition of set of functions that LicenseFile can activate.
    /// </summary>
    [Flags]
    public enum LicensedFunctions
    {
        /// <summary>
        /// Each value is a single bit, so several licensed functions combine with bitwise OR into
        /// one field.
        /// </summary>
        Viewer = 0x01,
        Read = 0x02,
        Write = 0x04,
        Initiator = 0x8,
        Acceptor = 0x10,
        QuerySCP = 0x20,
        NormalisedSCP = 0x40
    };
}
