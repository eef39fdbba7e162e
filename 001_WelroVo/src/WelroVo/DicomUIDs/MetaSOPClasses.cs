/*
 * Keeps one shared UID object for each DICOM meta SOP class. Each object gets its dotted
 * identifier, the MetaSOPClass category, a display name and a flag. The flag is true on exactly
 * the entries marked Obsolete and named "(Retired)". The type initializer builds the static
 * readonly fields once, in declaration order, before they are first read, and every caller then
 * shares those instances.
 */
using System;
using System.ComponentModel; 


using WelroVo.Enums;


namespace WelroVo.DicomUIDs
{
	public static class MetaSOPClasses
	{
		/// <summary>
		/// Obsolete without its error argument only turns uses into compiler warnings.
		/// EditorBrowsable Advanced lets editors leave the field out of completion lists, but the
		/// value stays usable. When retiring an entry, change the attribute, the name suffix and
		/// the flag together.
		/// </summary>
		[Obsolete("Retired UID - should not be used in new implementions"), EditorBrowsable(EditorBrowsableState.Advanced)]
		public static readonly UID DetachedPatient = new UID("1.2.840.10008.3.1.2.1.4", UIDType.MetaSOPClass, "Detached Patient Management Meta SOP Class (Retired)", true);
		[Obsolete("Retired UID - should not be used in new implementions"), EditorBrowsable(EditorBrowsableState.Advanced)]
		public static readonly UID DetachedResults = new UID("1.2.840.10008.3.1.2.5.4", UIDType.MetaSOPClass, "Detached Results Management Meta SOP Class (Retired)", true);
		[Obsolete("Retired UID - should not be used in new implementions"), EditorBrowsable(EditorBrowsableState.Advanced)]
		public static readonly UID DetachedStudy = new UID("1.2.840.10008.3.1.2.5.5", UIDType.MetaSOPClass, "Detached Study Management Meta SOP Class (Retired)", true);
		/// <summary>
		/// Only the basic grayscale and basic color entries of the four print entries are current.
		/// Their referenced variants below carry the retired flag.
		/// </summary>
		public static readonly UID BasicGrayscalePrint = new UID("1.2.840.10008.5.1.1.9", UIDType.MetaSOPClass, "Basic Grayscale Print Management Meta SOP Class", false);
		[Obsolete("Retired UID - should not be used in new implementions"), EditorBrowsable(EditorBrowsableState.Advanced)]
		public static readonly UID ReferencedGrayscalePrint = new UID("1.2.840.10008.5.1.1.9.1", UIDType.MetaSOPClass, "Referenced Grayscale Print Management Meta SOP Class (Retired)", true);
		public static readonly UID BasicColorPrint = new UID("1.2.840.10008.5.1.1.18", UIDType.MetaSOPClass, "Basic Color Print Management Meta SOP Class", false);
		[Obsolete("Retired UID - should not be used in new implementions"), EditorBrowsable(EditorBrowsableState.Advanced)]
		public static readonly UID ReferencedColorPrint = new UID("1.2.840.10008.5.1.1.18.1", UIDType.MetaSOPClass, "Referenced Color Print Management Meta SOP Class (Retired)", true);
		[Obsolete("Retired UID - should not be used in new implementions"), EditorBrowsable(EditorBrowsableState.Advanced)]
		public static readonly UID PullStoredPrint = new UID("1.2.840.10008.5.1.1.32", UIDType.MetaSOPClass, "Pull Stored Print Management Meta SOP Class (Retired)", true);
		public static readonly UID GeneralPurposeWorklist = new UID("1.2.840.10008.5.1.4.32", UIDType.MetaSOPClass, "General Purpose Worklist Management Meta SOP Class", false);
	}
}
