/*
 * Exposes the single application context UID as a shared read-only instance, assigned once in the
 * static constructor.
 */
using WelroVo.Enums;

namespace WelroVo.DicomUIDs
{
	public static class ApplicationContexts
	{
		#region Public Fields

		public static readonly UID DICOM30;

		#endregion

		#region Constructor

		static ApplicationContexts()
		{
			DICOM30 = new UID("1.2.840.10008.3.1.1.1", UIDType.ApplicationContext, "DICOM Application Context Name", false);
		}

		#endregion
	}
}
