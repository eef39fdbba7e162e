/*
 * Holds one DICOM application context UID as a shared read-only field that default IntelliSense
 * listings hide.
 */
using System.ComponentModel;
using WelroVo.Enums;

namespace WelroVo.DicomUIDs
{
    public static class ApplicationContexts
    {
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID DICOM30 = new UID(
            "1.2.840.10008.3.1.1.1",
            UIDType.ApplicationContext,
            "DICOM Application Context Name",
            false);
    }
}
