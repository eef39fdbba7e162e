/*
 * Holds one DICOM application context UID as a static readonly value, built once by the static
 * constructor.
 */
using WelroVo.Enums;

namespace WelroVo.DicomUIDs
{
    public static class ApplicationContexts
    {
        static ApplicationContexts()
        {
            // Static field initializers run before this body, so this assignment replaces the null
            // set at the field.
            ApplicationContexts.DICOM30 = new UID("1.2.840.10008.3.1.1.1", UIDType.ApplicationContext, "DICOM Application Context Name", false);
        }
        public static readonly UID DICOM30 = null;
    }
}
