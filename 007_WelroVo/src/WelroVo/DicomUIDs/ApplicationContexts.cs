using WelroVo.Enums;

namespace WelroVo.DicomUIDs
{
    /// <summary>
	/// This class defines a number of DICOM 3 Application Context unique identifiers (UID).
    /// </summary>
    /// <remarks>This class is generated from the DICOM data dictionary, part 6.</remarks>
    public static class ApplicationContexts
    {
		/// <summary>
		/// DICOM Application Context Name
		/// </summary>
        public static readonly UID DICOM30 = new UID("1.2.840.10008.3.1.1.1", UIDType.ApplicationContext, "DICOM Application Context Name", false);
    }
}
