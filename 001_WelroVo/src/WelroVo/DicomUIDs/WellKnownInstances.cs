/*
 * Declares one shared UID object for each DICOM well-known SOP instance. Each gets its dotted
 * identifier, the WellKnownInstance category, a display name and a flag. The flag is true only on
 * the two Obsolete entries named "(Retired)". The type initializer builds the static readonly
 * fields once, in declaration order, before they are first read.
 */
using System;
using System.ComponentModel; 


using WelroVo.Enums;


namespace WelroVo.DicomUIDs
{
	public static class WellKnownInstances
	{
		/// <summary>
		/// The four color palette instances differ only in their last component, .1 to .4 under
		/// 1.2.840.10008.1.5.
		/// </summary>
		public static readonly UID HotIronColorPaletteSOPInstance = new UID("1.2.840.10008.1.5.1", UIDType.WellKnownInstance, "Hot Iron Color Palette SOP Instance", false);
		public static readonly UID PETColorPaletteSOPInstance = new UID("1.2.840.10008.1.5.2", UIDType.WellKnownInstance, "PET Color Palette SOP Instance", false);
		public static readonly UID HotMetalBlueColorPaletteSOPInstance = new UID("1.2.840.10008.1.5.3", UIDType.WellKnownInstance, "Hot Metal Blue Color Palette SOP Instance", false);
		public static readonly UID PET20StepColorPaletteSOPInstance = new UID("1.2.840.10008.1.5.4", UIDType.WellKnownInstance, "PET 20 Step Color Palette SOP Instance", false);
		/// <summary>
		/// Push and pull storage commitment use parallel identifiers, .1.20.1.1 and .1.20.2.1, and
		/// only the push one is current.
		/// </summary>
		public static readonly UID StorageCommitmentPush = new UID("1.2.840.10008.1.20.1.1", UIDType.WellKnownInstance, "Storage Commitment Push Model SOP Instance", false);
		[Obsolete("Retired UID - should not be used in new implementions"), EditorBrowsable(EditorBrowsableState.Advanced)]
		public static readonly UID StorageCommitmentPull = new UID("1.2.840.10008.1.20.2.1", UIDType.WellKnownInstance, "Storage Commitment Pull Model SOP Instance (Retired)", true);
		public static readonly UID ProceduralEventLoggingSOPInstance = new UID("1.2.840.10008.1.40.1", UIDType.WellKnownInstance, "Procedural Event Logging SOP Instance", false);
		public static readonly UID SubstanceAdministrationLoggingSOPInstance = new UID("1.2.840.10008.1.42.1", UIDType.WellKnownInstance, "Substance Administration Logging SOP Instance", false);
		public static readonly UID Printer = new UID("1.2.840.10008.5.1.1.17", UIDType.WellKnownInstance, "Printer SOP Instance", false);
		/// <summary>
		/// This identifier extends the printer instance's with .376. It is still a separate object
		/// with its own name, not derived from the field above.
		/// </summary>
		public static readonly UID PrinterConfigurationRetrieval = new UID("1.2.840.10008.5.1.1.17.376", UIDType.WellKnownInstance, "Printer Configuration Retrieval SOP Instance", false);
		[EditorBrowsable(EditorBrowsableState.Advanced), Obsolete("Retired UID - should not be used in new implementions")]
		public static readonly UID PrintQueue = new UID("1.2.840.10008.5.1.1.25", UIDType.WellKnownInstance, "Print Queue SOP Instance (Retired)", true);
		public static readonly UID UnifiedWorklistandProcedureStepSOPInstance = new UID("1.2.840.10008.5.1.4.34.5", UIDType.WellKnownInstance, "Unified Worklist and Procedure Step SOP Instance", false);
	}
}
