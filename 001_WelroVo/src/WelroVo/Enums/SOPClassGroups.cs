namespace WelroVo.Enums
{

	/// <summary>
	/// Constants for the SOP Classes supported by the DICOM UID Registry provider object.
	/// </summary>
	public enum SOPClassGroups
	{
		/// <summary>
		/// SOP Class that support processing functions.
		/// </summary>
		Services					= 0,
		/// <summary>
		/// SOP Class that supports 8 bit image storage.
		/// </summary>
		Images8Bit					= 1,
		/// <summary>
		/// SOP Class that supports 16 bit image storage.
		/// </summary>
		Images16Bit					= 2,
		/// <summary>
		/// SOP Class that supports 32 bit image storage.
		/// </summary>
		Images32Bit					= 3,
		/// <summary>
		/// SOP Class that supports non image storage.
		/// </summary>
		NonImageObjects				= 4,
		/// <summary>
		/// SOP Class that supports 1 bit image storage.
		/// </summary>
		Images1Bit					= 5,
		/// <summary>
		/// Application.
		/// </summary>
		User1						= 101,
		/// <summary>
		/// Application.
		/// </summary>
		User2						= 102,
		/// <summary>
		/// Application.
		/// </summary>
		User3						= 103,
		/// <summary>
		/// Implicit VR Little Endian Only.
		/// </summary>
		ImplicitVrOnly				= 8
	}
}
