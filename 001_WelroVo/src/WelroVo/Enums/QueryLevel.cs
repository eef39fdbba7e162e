namespace WelroVo.Enums {
	/// <summary>
	/// IMAGE and INSTANCE share the value 4, so they compare equal and converting 4 back to a name
	/// may give either one.
	/// </summary>
	public enum QueryLevel
	{
		/// <summary>
		/// For working lists.
		/// </summary>
		NONE						= 0,
		/// <summary>
		/// Patient.
		/// </summary>
		PATIENT						= 1,
		/// <summary>
		/// Study.
		/// </summary>
		STUDY						= 2,
		/// <summary>
		/// Series.
		/// </summary>
		SERIES						= 3,
		/// <summary>
		/// Image.
		/// </summary>
		IMAGE						= 0x4,
		/// <summary>
		/// Composite object instance.
		/// </summary>
		INSTANCE					= 0x4,
		/// <summary>
		/// Frame level.
		/// </summary>
		FRAME						= 5
	}
}
