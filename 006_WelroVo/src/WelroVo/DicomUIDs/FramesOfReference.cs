/*
 * Publishes twenty fixed DICOM frame-of-reference UIDs as static readonly fields of one static
 * class. The static constructor builds every UID with the type UIDType.FrameOfReference, a display
 * name and a retired flag of false. The runtime runs it once, before the first access to any
 * field. Callers only read the fields and never build or change them. The first eighteen values
 * share the arc 1.2.840.10008.1.4.1 with final components 1 to 18. The two ICBM values use
 * 1.2.840.10008.1.4.2.1 and 1.2.840.10008.1.4.2.2.
 */
using System;
using WelroVo.Enums;

namespace WelroVo.DicomUIDs
{
    public static class FramesOfReference
    {
        /// <summary>
        /// Each readonly field may only be assigned here or in its initializer. The null
        /// initializers below run first, so these assignments are the values callers see. If any
        /// UID constructor throws, the failure surfaces as a TypeInitializationException on the
        /// first use of the class, and the class stays unusable for the rest of the application
        /// domain. A new entry needs both a field declaration and an assignment in this body.
        /// Without the assignment, the field keeps the null from its initializer.
        /// </summary>
        static FramesOfReference()
        {
            FramesOfReference.TalairachBrainAtlasFrameofReference = new UID("1.2.840.10008.1.4.1.1", UIDType.FrameOfReference, "Talairach Brain Atlas Frame of Reference", false);
            FramesOfReference.SPM2T1FrameofReference = new UID("1.2.840.10008.1.4.1.2", UIDType.FrameOfReference, "SPM2 T1 Frame of Reference", false);
            FramesOfReference.SPM2T2FrameofReference = new UID("1.2.840.10008.1.4.1.3", UIDType.FrameOfReference, "SPM2 T2 Frame of Reference", false);
            FramesOfReference.SPM2PDFrameofReference = new UID("1.2.840.10008.1.4.1.4", UIDType.FrameOfReference, "SPM2 PD Frame of Reference", false);
            FramesOfReference.SPM2EPIFrameofReference = new UID("1.2.840.10008.1.4.1.5", UIDType.FrameOfReference, "SPM2 EPI Frame of Reference", false);
            FramesOfReference.SPM2FILT1FrameofReference = new UID("1.2.840.10008.1.4.1.6", UIDType.FrameOfReference, "SPM2 FIL T1 Frame of Reference", false);
            FramesOfReference.SPM2PETFrameofReference = new UID("1.2.840.10008.1.4.1.7", UIDType.FrameOfReference, "SPM2 PET Frame of Reference", false);
            FramesOfReference.SPM2TRANSMFrameofReference = new UID("1.2.840.10008.1.4.1.8", UIDType.FrameOfReference, "SPM2 TRANSM Frame of Reference", false);
            FramesOfReference.SPM2SPECTFrameofReference = new UID("1.2.840.10008.1.4.1.9", UIDType.FrameOfReference, "SPM2 SPECT Frame of Reference", false);
            FramesOfReference.SPM2GRAYFrameofReference = new UID("1.2.840.10008.1.4.1.10", UIDType.FrameOfReference, "SPM2 GRAY Frame of Reference", false);
            FramesOfReference.SPM2WHITEFrameofReference = new UID("1.2.840.10008.1.4.1.11", UIDType.FrameOfReference, "SPM2 WHITE Frame of Reference", false);
            FramesOfReference.SPM2CSFFrameofReference = new UID("1.2.840.10008.1.4.1.12", UIDType.FrameOfReference, "SPM2 CSF Frame of Reference", false);
            FramesOfReference.SPM2BRAINMASKFrameofReference = new UID("1.2.840.10008.1.4.1.13", UIDType.FrameOfReference, "SPM2 BRAINMASK Frame of Reference", false);
            FramesOfReference.SPM2AVG305T1FrameofReference = new UID("1.2.840.10008.1.4.1.14", UIDType.FrameOfReference, "SPM2 AVG305T1 Frame of Reference", false);
            FramesOfReference.SPM2AVG152T1FrameofReference = new UID("1.2.840.10008.1.4.1.15", UIDType.FrameOfReference, "SPM2 AVG152T1 Frame of Reference", false);
            FramesOfReference.SPM2AVG152T2FrameofReference = new UID("1.2.840.10008.1.4.1.16", UIDType.FrameOfReference, "SPM2 AVG152T2 Frame of Reference", false);
            FramesOfReference.SPM2AVG152PDFrameofReference = new UID("1.2.840.10008.1.4.1.17", UIDType.FrameOfReference, "SPM2 AVG152PD Frame of Reference", false);
            FramesOfReference.SPM2SINGLESUBJT1FrameofReference = new UID("1.2.840.10008.1.4.1.18", UIDType.FrameOfReference, "SPM2 SINGLESUBJT1 Frame of Reference", false);
            // The last two entries move to the next arc, 1.4.2, and restart their final component
            // at 1.
            FramesOfReference.ICBM452T1FrameofReference = new UID("1.2.840.10008.1.4.2.1", UIDType.FrameOfReference, "ICBM 452 T1 Frame of Reference", false);
            FramesOfReference.ICBMSingleSubjectMRIFrameofReference = new UID("1.2.840.10008.1.4.2.2", UIDType.FrameOfReference, "ICBM Single Subject MRI Frame of Reference", false);
        }
        /// <summary>
        /// The null initializer is overwritten by the static constructor before any caller can read
        /// the field.
        /// </summary>
        public static readonly UID TalairachBrainAtlasFrameofReference = null;
        public static readonly UID SPM2T1FrameofReference = null;
        public static readonly UID SPM2T2FrameofReference = null;
        public static readonly UID SPM2PDFrameofReference = null;
        public static readonly UID SPM2EPIFrameofReference = null;
        public static readonly UID SPM2FILT1FrameofReference = null;
        public static readonly UID SPM2PETFrameofReference = null;
        public static readonly UID SPM2TRANSMFrameofReference = null;
        public static readonly UID SPM2SPECTFrameofReference = null;
        public static readonly UID SPM2GRAYFrameofReference = null;
        public static readonly UID SPM2WHITEFrameofReference = null;
        public static readonly UID SPM2CSFFrameofReference = null;
        public static readonly UID SPM2BRAINMASKFrameofReference = null;
        public static readonly UID SPM2AVG305T1FrameofReference = null;
        public static readonly UID SPM2AVG152T1FrameofReference = null;
        public static readonly UID SPM2AVG152T2FrameofReference = null;
        public static readonly UID SPM2AVG152PDFrameofReference = null;
        public static readonly UID SPM2SINGLESUBJT1FrameofReference = null;
        public static readonly UID ICBM452T1FrameofReference = null;
        public static readonly UID ICBMSingleSubjectMRIFrameofReference = null;
    }
}
