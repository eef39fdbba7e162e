/*
 * Declares named UID constants for meta SOP classes, grouping current and retired entries in one
 * static class whose static constructor assigns each field once. Entries whose display name ends
 * in "(Retired)" pass true as the final constructor argument, and only those carry Obsolete and
 * EditorBrowsable(Advanced) attributes. References to them therefore warn, and editors may hide
 * them, while they stay available for handling peers that still use them.
 */
using System;
using System.ComponentModel;
using WelroVo.Enums;

namespace WelroVo.DicomUIDs
{
	public static class MetaSOPClasses
	{
		#region Public Fields

		/// <summary>
		/// The Obsolete attribute has no error flag, so code using this field still builds and only
		/// gets a warning.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		[Obsolete("Retired UID - should not be used in new implementions")]
		public static readonly UID DetachedPatient;
		[Obsolete("Retired UID - should not be used in new implementions")]
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public static readonly UID DetachedResults;
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		[Obsolete("Retired UID - should not be used in new implementions")]
		public static readonly UID DetachedStudy;

		public static readonly UID BasicGrayscalePrint;

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		[Obsolete("Retired UID - should not be used in new implementions")]
		public static readonly UID ReferencedGrayscalePrint;

		public static readonly UID BasicColorPrint;

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		[Obsolete("Retired UID - should not be used in new implementions")]
		public static readonly UID ReferencedColorPrint;

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		[Obsolete("Retired UID - should not be used in new implementions")]
		public static readonly UID PullStoredPrint;

		/// <summary>
		/// Current entries have no attributes and pass false as the final argument; keep the
		/// attributes, the "(Retired)" suffix and the flag in step when adding an entry.
		/// </summary>
		public static readonly UID GeneralPurposeWorklist;
		#endregion

		#region Constructor

		/// <summary>
		/// The runtime runs this once before any field is first read, so no field is observed null
		/// by callers.
		/// </summary>
		static MetaSOPClasses()
		{
			DetachedPatient = new UID("1.2.840.10008.3.1.2.1.4", UIDType.MetaSOPClass, "Detached Patient Management Meta SOP Class (Retired)", true);
			DetachedResults = new UID("1.2.840.10008.3.1.2.5.4", UIDType.MetaSOPClass, "Detached Results Management Meta SOP Class (Retired)", true);
			DetachedStudy = new UID("1.2.840.10008.3.1.2.5.5", UIDType.MetaSOPClass, "Detached Study Management Meta SOP Class (Retired)", true);
			BasicGrayscalePrint = new UID("1.2.840.10008.5.1.1.9", UIDType.MetaSOPClass, "Basic Grayscale Print Management Meta SOP Class", false);
			ReferencedGrayscalePrint = new UID("1.2.840.10008.5.1.1.9.1", UIDType.MetaSOPClass, "Referenced Grayscale Print Management Meta SOP Class (Retired)", true);
			BasicColorPrint = new UID("1.2.840.10008.5.1.1.18", UIDType.MetaSOPClass, "Basic Color Print Management Meta SOP Class", false);
			ReferencedColorPrint = new UID("1.2.840.10008.5.1.1.18.1", UIDType.MetaSOPClass, "Referenced Color Print Management Meta SOP Class (Retired)", true);
			PullStoredPrint = new UID("1.2.840.10008.5.1.1.32", UIDType.MetaSOPClass, "Pull Stored Print Management Meta SOP Class (Retired)", true);
			GeneralPurposeWorklist = new UID("1.2.840.10008.5.1.4.32", UIDType.MetaSOPClass, "General Purpose Worklist Management Meta SOP Class", false);

		}
		#endregion
	}
}
