/*
 * Declares named frame-of-reference UID constants, each built once in the static constructor from
 * a dotted UID string, the FrameOfReference category, a display name and a false final flag.
 * Callers read these shared read-only instances rather than creating their own, so code that
 * compares frames of reference works against one fixed set of twenty values. The set has two
 * numbering branches: eighteen entries numbered consecutively under one branch, and two ICBM
 * entries under a sibling branch.
 */
using WelroVo.Enums;

namespace WelroVo.DicomUIDs
{
	public static class FramesOfReference
	{
		#region Public Fields

		/// <summary>
		/// Every field is readonly and left unassigned at declaration, so its only value is the one
		/// set in the static constructor below; adding a field without adding a line there leaves
		/// it null.
		/// </summary>
		public static readonly UID TalairachBrainAtlasFrameofReference;
		public static readonly UID SPM2T1FrameofReference;
		public static readonly UID SPM2T2FrameofReference;
		public static readonly UID SPM2PDFrameofReference;
		public static readonly UID SPM2EPIFrameofReference;
		public static readonly UID SPM2FILT1FrameofReference;
		public static readonly UID SPM2PETFrameofReference;
		public static readonly UID SPM2TRANSMFrameofReference;
		public static readonly UID SPM2SPECTFrameofReference;
		public static readonly UID SPM2GRAYFrameofReference;
		public static readonly UID SPM2WHITEFrameofReference;
		public static readonly UID SPM2CSFFrameofReference;
		public static readonly UID SPM2BRAINMASKFrameofReference;
		public static readonly UID SPM2AVG305T1FrameofReference;
		public static readonly UID SPM2AVG152T1FrameofReference;
		public static readonly UID SPM2AVG152T2FrameofReference;
		public static readonly UID SPM2AVG152PDFrameofReference;
		public static readonly UID SPM2SINGLESUBJT1FrameofReference;
		public static readonly UID ICBM452T1FrameofReference;
		public static readonly UID ICBMSingleSubjectMRIFrameofReference;

		#endregion

		#region Constructor

		/// <summary>
		/// The runtime runs this once, before the first access to any field of the class, so every
		/// field is populated before a caller can read it.
		/// </summary>
		static FramesOfReference()
		{
			// The final false argument matches the MetaSOPClasses pattern, where only entries
			// named "(Retired)" pass true; none of these frames are marked that way.
			TalairachBrainAtlasFrameofReference = new UID("1.2.840.10008.1.4.1.1", UIDType.FrameOfReference, "Talairach Brain Atlas Frame of Reference", false);
			SPM2T1FrameofReference = new UID("1.2.840.10008.1.4.1.2", UIDType.FrameOfReference, "SPM2 T1 Frame of Reference", false);
			SPM2T2FrameofReference = new UID("1.2.840.10008.1.4.1.3", UIDType.FrameOfReference, "SPM2 T2 Frame of Reference", false);
			SPM2PDFrameofReference = new UID("1.2.840.10008.1.4.1.4", UIDType.FrameOfReference, "SPM2 PD Frame of Reference", false);
			SPM2EPIFrameofReference = new UID("1.2.840.10008.1.4.1.5", UIDType.FrameOfReference, "SPM2 EPI Frame of Reference", false);
			SPM2FILT1FrameofReference = new UID("1.2.840.10008.1.4.1.6", UIDType.FrameOfReference, "SPM2 FIL T1 Frame of Reference", false);
			SPM2PETFrameofReference = new UID("1.2.840.10008.1.4.1.7", UIDType.FrameOfReference, "SPM2 PET Frame of Reference", false);
			SPM2TRANSMFrameofReference = new UID("1.2.840.10008.1.4.1.8", UIDType.FrameOfReference, "SPM2 TRANSM Frame of Reference", false);
			SPM2SPECTFrameofReference = new UID("1.2.840.10008.1.4.1.9", UIDType.FrameOfReference, "SPM2 SPECT Frame of Reference", false);
			// The last UID component goes past 9 here (10 through 18), so these strings must be
			// kept as text and must not be sorted or compared numerically by component.
			SPM2GRAYFrameofReference = new UID("1.2.840.10008.1.4.1.10", UIDType.FrameOfReference, "SPM2 GRAY Frame of Reference", false);
			SPM2WHITEFrameofReference = new UID("1.2.840.10008.1.4.1.11", UIDType.FrameOfReference, "SPM2 WHITE Frame of Reference", false);
			SPM2CSFFrameofReference = new UID("1.2.840.10008.1.4.1.12", UIDType.FrameOfReference, "SPM2 CSF Frame of Reference", false);
			SPM2BRAINMASKFrameofReference = new UID("1.2.840.10008.1.4.1.13", UIDType.FrameOfReference, "SPM2 BRAINMASK Frame of Reference", false);
			SPM2AVG305T1FrameofReference = new UID("1.2.840.10008.1.4.1.14", UIDType.FrameOfReference, "SPM2 AVG305T1 Frame of Reference", false);
			SPM2AVG152T1FrameofReference = new UID("1.2.840.10008.1.4.1.15", UIDType.FrameOfReference, "SPM2 AVG152T1 Frame of Reference", false);
			SPM2AVG152T2FrameofReference = new UID("1.2.840.10008.1.4.1.16", UIDType.FrameOfReference, "SPM2 AVG152T2 Frame of Reference", false);
			SPM2AVG152PDFrameofReference = new UID("1.2.840.10008.1.4.1.17", UIDType.FrameOfReference, "SPM2 AVG152PD Frame of Reference", false);
			SPM2SINGLESUBJT1FrameofReference = new UID("1.2.840.10008.1.4.1.18", UIDType.FrameOfReference, "SPM2 SINGLESUBJT1 Frame of Reference", false);
			// These two entries move to the .2 branch and restart their last component at 1, so
			// they do not continue the 1 to 18 sequence above.
			ICBM452T1FrameofReference = new UID("1.2.840.10008.1.4.2.1", UIDType.FrameOfReference, "ICBM 452 T1 Frame of Reference", false);
			ICBMSingleSubjectMRIFrameofReference = new UID("1.2.840.10008.1.4.2.2", UIDType.FrameOfReference, "ICBM Single Subject MRI Frame of Reference", false);
		}

		#endregion
	}
}
