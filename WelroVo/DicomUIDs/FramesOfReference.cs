/*
 * Declares the DICOM well-known frame of reference UIDs as shared read-only UID instances, each
 * built from its dotted value, the FrameOfReference type, a display name and a false last
 * argument. In the other UID tables that false argument goes with entries that carry no Obsolete
 * attribute. Static field initializers run in textual order when the class is first used, so every
 * field is set before any is read. Entries are grouped by the arc after 1.2.840.10008.1.4 and
 * listed in ascending numeric order.
 */
using System.ComponentModel;
using WelroVo.Enums;

namespace WelroVo.DicomUIDs
{
    public static class FramesOfReference
    {
        /// <summary>
        /// Arc 1.4.1 holds Talairach as member 1 and the SPM2 entries as members 2 through 18, so
        /// new members should keep the numeric order.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID TalairachBrainAtlas = new UID(
            "1.2.840.10008.1.4.1.1",
            UIDType.FrameOfReference,
            "Talairach Brain Atlas Frame of Reference",
            false);

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID SPM2T1 = new UID(
            "1.2.840.10008.1.4.1.2",
            UIDType.FrameOfReference,
            "SPM2 T1 Frame of Reference",
            false);

        /// <summary>
        /// Advanced browsability hides each field from default IntelliSense lists while leaving it
        /// public and usable from code.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID SPM2T2 = new UID(
            "1.2.840.10008.1.4.1.3",
            UIDType.FrameOfReference,
            "SPM2 T2 Frame of Reference",
            false);

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID SPM2PD = new UID(
            "1.2.840.10008.1.4.1.4",
            UIDType.FrameOfReference,
            "SPM2 PD Frame of Reference",
            false);

        /// <summary>
        /// Because the field is static readonly, the reference cannot be reassigned after type
        /// initialization, so every read returns the same instance.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID SPM2EPI = new UID(
            "1.2.840.10008.1.4.1.5",
            UIDType.FrameOfReference,
            "SPM2 EPI Frame of Reference",
            false);

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID SPM2FILT1 = new UID(
            "1.2.840.10008.1.4.1.6",
            UIDType.FrameOfReference,
            "SPM2 FIL T1 Frame of Reference",
            false);

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID SPM2PET = new UID(
            "1.2.840.10008.1.4.1.7",
            UIDType.FrameOfReference,
            "SPM2 PET Frame of Reference",
            false);

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID SPM2TRANSM = new UID(
            "1.2.840.10008.1.4.1.8",
            UIDType.FrameOfReference,
            "SPM2 TRANSM Frame of Reference",
            false);

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID SPM2SPECT = new UID(
            "1.2.840.10008.1.4.1.9",
            UIDType.FrameOfReference,
            "SPM2 SPECT Frame of Reference",
            false);

        /// <summary>
        /// Member 10 sorts before member 2 under ordinal string comparison ("...1.4.1.10" &lt;
        /// "...1.4.1.2"), so sorting these values as strings does not reproduce this declaration
        /// order.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID SPM2GRAY = new UID(
            "1.2.840.10008.1.4.1.10",
            UIDType.FrameOfReference,
            "SPM2 GRAY Frame of Reference",
            false);

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID SPM2WHITE = new UID(
            "1.2.840.10008.1.4.1.11",
            UIDType.FrameOfReference,
            "SPM2 WHITE Frame of Reference",
            false);

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID SPM2CSF = new UID(
            "1.2.840.10008.1.4.1.12",
            UIDType.FrameOfReference,
            "SPM2 CSF Frame of Reference",
            false);

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID SPM2BRAINMASK = new UID(
            "1.2.840.10008.1.4.1.13",
            UIDType.FrameOfReference,
            "SPM2 BRAINMASK Frame of Reference",
            false);

        /// <summary>
        /// The four AVG entries (members 14 to 17) differ only in their final token, so an edit
        /// here must change both the value's last number and the name together.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID SPM2AVG305T1 = new UID(
            "1.2.840.10008.1.4.1.14",
            UIDType.FrameOfReference,
            "SPM2 AVG305T1 Frame of Reference",
            false);

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID SPM2AVG152T1 = new UID(
            "1.2.840.10008.1.4.1.15",
            UIDType.FrameOfReference,
            "SPM2 AVG152T1 Frame of Reference",
            false);

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID SPM2AVG152T2 = new UID(
            "1.2.840.10008.1.4.1.16",
            UIDType.FrameOfReference,
            "SPM2 AVG152T2 Frame of Reference",
            false);

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID SPM2AVG152PD = new UID(
            "1.2.840.10008.1.4.1.17",
            UIDType.FrameOfReference,
            "SPM2 AVG152PD Frame of Reference",
            false);

        /// <summary>
        /// Member 18 is the last SPM2 entry; arc 1.4.1 ends here and the next entry moves to arc
        /// 1.4.2.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID SPM2SINGLESUBJT1 = new UID(
            "1.2.840.10008.1.4.1.18",
            UIDType.FrameOfReference,
            "SPM2 SINGLESUBJT1 Frame of Reference",
            false);

        /// <summary>
        /// Arc 1.4.2 holds the two ICBM entries, members 1 and 2.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID ICBM452T1 = new UID(
            "1.2.840.10008.1.4.2.1",
            UIDType.FrameOfReference,
            "ICBM 452 T1 Frame of Reference",
            false);

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID ICBMSingleSubjectMRI = new UID(
            "1.2.840.10008.1.4.2.2",
            UIDType.FrameOfReference,
            "ICBM Single Subject MRI Frame of Reference",
            false);

        /// <summary>
        /// Arc 1.4.3 groups three coordinate systems, with the robotic-arm system as member 2
        /// between the two IEC 61217 entries.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID IEC61217FixedCoordinateSystem = new UID(
            "1.2.840.10008.1.4.3.1",
            UIDType.FrameOfReference,
            "IEC 61217 Fixed Coordinate System Frame of Reference",
            false);

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID StandardRoboticArmCoordinateSystem = new UID(
            "1.2.840.10008.1.4.3.2",
            UIDType.FrameOfReference,
            "Standard Robotic-Arm Coordinate System Frame of Reference",
            false);

        /// <summary>
        /// The two IEC 61217 display names differ only in Fixed versus Table Top.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID IEC61217TableTopCoordinateSystem = new UID(
            "1.2.840.10008.1.4.3.3",
            UIDType.FrameOfReference,
            "IEC 61217 Table Top Coordinate System Frame of Reference",
            false);

        /// <summary>
        /// Arcs 1.4.4 and 1.4.5 each hold a single member, SRI24 and Colin27.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID SRI24 = new UID(
            "1.2.840.10008.1.4.4.1",
            UIDType.FrameOfReference,
            "SRI24 Frame of Reference",
            false);

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID Colin27 = new UID(
            "1.2.840.10008.1.4.5.1",
            UIDType.FrameOfReference,
            "Colin27 Frame of Reference",
            false);

        /// <summary>
        /// Arc 1.4.6 holds the three LPBA40 variants, which differ only in the suffix after the
        /// slash in the display name.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID LPBA40AIR = new UID(
            "1.2.840.10008.1.4.6.1",
            UIDType.FrameOfReference,
            "LPBA40/AIR Frame of Reference",
            false);

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID LPBA40FLIRT = new UID(
            "1.2.840.10008.1.4.6.2",
            UIDType.FrameOfReference,
            "LPBA40/FLIRT Frame of Reference",
            false);

        /// <summary>
        /// This is the last declared entry, so a new arc added after it keeps the ascending order
        /// the table follows.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID LPBA40SPM5 = new UID(
            "1.2.840.10008.1.4.6.3",
            UIDType.FrameOfReference,
            "LPBA40/SPM5 Frame of Reference",
            false);
    }
}
