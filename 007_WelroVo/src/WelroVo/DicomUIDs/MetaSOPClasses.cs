using WelroVo.Enums;
using System.ComponentModel;

namespace WelroVo.DicomUIDs
{
    /// <summary>
	/// This class defines a number of DICOM 3 Meta SOP Class unique identifiers (UID).
    /// </summary>
    /// <remarks>This class is generated from the DICOM data dictionary, part 6.</remarks>
    public static class MetaSOPClasses
    {
		/// <summary>
		/// Detached Patient Management Meta SOP Class (Retired)
		/// </summary>
		[System.Obsolete("Retired UID - should not be used in new implementions")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID DetachedPatient = new UID("1.2.840.10008.3.1.2.1.4", UIDType.MetaSOPClass, "Detached Patient Management Meta SOP Class (Retired)", true);

		/// <summary>
		/// Detached Results Management Meta SOP Class (Retired)
		/// </summary>
		[System.Obsolete("Retired UID - should not be used in new implementions")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID DetachedResults = new UID("1.2.840.10008.3.1.2.5.4", UIDType.MetaSOPClass, "Detached Results Management Meta SOP Class (Retired)", true);

		/// <summary>
		/// Detached Study Management Meta SOP Class (Retired)
		/// </summary>
		[System.Obsolete("Retired UID - should not be used in new implementions")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID DetachedStudy = new UID("1.2.840.10008.3.1.2.5.5", UIDType.MetaSOPClass, "Detached Study Management Meta SOP Class (Retired)", true);

		/// <summary>
		/// Basic Grayscale Print Management Meta SOP Class
		/// </summary>
        public static readonly UID BasicGrayscalePrint = new UID("1.2.840.10008.5.1.1.9", UIDType.MetaSOPClass, "Basic Grayscale Print Management Meta SOP Class", false);

		/// <summary>
		/// Referenced Grayscale Print Management Meta SOP Class (Retired)
		/// </summary>
		[System.Obsolete("Retired UID - should not be used in new implementions")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID ReferencedGrayscalePrint = new UID("1.2.840.10008.5.1.1.9.1", UIDType.MetaSOPClass, "Referenced Grayscale Print Management Meta SOP Class (Retired)", true);

		/// <summary>
		/// Basic Color Print Management Meta SOP Class
		/// </summary>
        public static readonly UID BasicColorPrint = new UID("1.2.840.10008.5.1.1.18", UIDType.MetaSOPClass, "Basic Color Print Management Meta SOP Class", false);

		/// <summary>
		/// Referenced Color Print Management Meta SOP Class (Retired)
		/// </summary>
		[System.Obsolete("Retired UID - should not be used in new implementions")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID ReferencedColorPrint = new UID("1.2.840.10008.5.1.1.18.1", UIDType.MetaSOPClass, "Referenced Color Print Management Meta SOP Class (Retired)", true);

		/// <summary>
		/// Pull Stored Print Management Meta SOP Class (Retired)
		/// </summary>
		[System.Obsolete("Retired UID - should not be used in new implementions")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID PullStoredPrint = new UID("1.2.840.10008.5.1.1.32", UIDType.MetaSOPClass, "Pull Stored Print Management Meta SOP Class (Retired)", true);

		/// <summary>
		/// General Purpose Worklist Management Meta SOP Class
		/// </summary>
        public static readonly UID GeneralPurposeWorklist = new UID("1.2.840.10008.5.1.4.32", UIDType.MetaSOPClass, "General Purpose Worklist Management Meta SOP Class", false);
    }
}
