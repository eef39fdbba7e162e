namespace WelroVo.Enums {
	/// <summary>
	/// Values are not contiguous: 3 and 5 to 8 are unused, and the worklist roots start at 9, so
	/// code must not treat this as a dense range.
	/// </summary>
	public enum QueryRoot
	{
		/// <summary>
		/// Query root is not set.
		/// </summary>
		None						= 0,
		/// <summary>
		/// Query root is Patient.
		/// </summary>
		Patient						= 1,
		/// <summary>
		/// Query root is Study.
		/// </summary>
		Study						= 2,
		/// <summary>
		/// Query root is Composite Instance.
		/// </summary>
		CompositeInstance			= 4,
		/// <summary>
		/// Search is limited to patient or study information. No series or image attributes are resturned.
		/// </summary>
		PatientStudyOnly			= 9,
		/// <summary>
		/// Search is limited to the modality worklist SOP Class UID.
		/// </summary>
		ModalityWorklist			= 10,
		/// <summary>
		/// Search is limited to the general purpose worklist SOP Class UID.
		/// </summary>
		GeneralPurposeWorklist		= 11
	}
}
