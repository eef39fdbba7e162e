using System;

namespace WelroVo.Enums {
	/// <summary>
	/// Each function is a separate bit, so a licence can combine several with bitwise OR; for
	/// example Read | Write is 6.
	/// </summary>
	[Flags]
	public enum LicensedFunctions : int
	{
		//     LIC_VIEWER - use license LIC_VIEWER for DICOM Viewer functions
		Viewer						= 1,
		//     LIC_READ - use license LIC_READ for reading DICOM files
		Read						= 2,
		//     LIC_WRITE - use license LIC_WRITE for saving DICOM Files
		Write						= 4,
		//     LIC_INITIATOR - use license LIC_INITIATOR for using the DICOM Communications SCU
		Initiator					= 8,
		//     LIC_ACCEPTOR - use license LIC_ACCEPTOR for using the DICOM Communications SCP
		Acceptor					= 16,
		//     LIC_QUERYSCP - use license LIC_QUERYSCP for using the DICOM Communications Query/Retrieve SCP
		QuerySCP					= 32,
		//     LIC_NORMALISEDSCP - use license LIC_NORMALISEDSCP for using the DICOM Communications Normalised SCP
		NormalisedSCP				= 64
	}
}
