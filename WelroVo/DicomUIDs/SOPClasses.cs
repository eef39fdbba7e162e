/*
 * Holds the program's catalogue of DICOM SOP class identifiers as public static readonly UID
 * fields on a static class, with no methods and no logic of its own. Each field is built from a
 * dotted identifier string, a UIDType kind (Service, NonImageObject or an image depth such as
 * Image8Bit or Image16Bit) and a readable description. Retired entries pass true as a fourth
 * argument and also carry the Obsolete and EditorBrowsable attributes, while current entries leave
 * the fourth argument off. Callers only read the fields. The entries run in ascending identifier
 * order, so related classes sit together by numeric branch.
 */
using System;
using System.ComponentModel;
using WelroVo.Enums;
using static System.ComponentModel.EditorBrowsableState;

namespace WelroVo.DicomUIDs
{
    /// <summary>
    /// List of standard Dicom SOP Classes UID's.
    /// </summary>
    /// <remarks>This list is derived from Part 6 of the standart.</remarks>
    public static class SOPClasses
    {
        #region SOP Classes

        /// <summary>
        /// Static readonly fields, not const, so callers read the value at run time and editing an
        /// entry here takes effect without recompiling them. The fields are set in textual order
        /// when the class is first touched; none refers to another, so the order has no effect on
        /// the values.
        /// </summary>
        public static readonly UID Verification = new UID("1.2.840.10008.1.1", UIDType.Service, 
            "Verification SOP Class");

        /// <summary>
        /// Typed NonImageObject although it sits between two Service entries under 1.2.840.10008.1.
        /// The kind follows the entry, so copying a neighbour's arguments when adding a field here
        /// would give the wrong kind.
        /// </summary>
        public static readonly UID MediaStorageDirectory = new UID("1.2.840.10008.1.3.10", UIDType.NonImageObject,
            "Media Storage Directory Storage");

        /// <summary>
        /// Retired entries follow one pattern: Obsolete makes every reference a compiler warning,
        /// EditorBrowsable(Advanced) can hide the member from code completion, and the trailing
        /// true marks the UID as retired. Keep all three, plus "(Retired)" in the description, in
        /// step when adding or retiring an entry.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID BasicStudyContentNotification = new UID("1.2.840.10008.1.9", UIDType.Service,
            "Basic Study Content Notification SOP Class (Retired)", true);

        /// <summary>
        /// The Push model is current and the Pull model below is retired, so new storage commitment
        /// code should use this one.
        /// </summary>
        public static readonly UID StorageCommitmentPush = new UID("1.2.840.10008.1.20.1", UIDType.Service, 
            "Storage Commitment Push Model SOP Class");

        /// <summary>
        /// Differs from the Push entry above only in its last component (.2 against .1) and in the
        /// retired markers, so any code that recognises either one must compare the whole string.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID StorageCommitmentPull = new UID("1.2.840.10008.1.20.2", UIDType.Service, 
            "Storage Commitment Pull Model SOP Class (Retired)", true);

        /// <summary>
        /// Procedural Event Logging is ...1.40 and Substance Administration Logging is ...1.42. No
        /// entry here uses ...1.41, so the last component is not a running index.
        /// </summary>
        public static readonly UID ProceduralEventLogging = new UID("1.2.840.10008.1.40", UIDType.Service, 
            "Procedural Event Logging SOP Class");

        /// <summary>
        /// A current Service entry like its logging neighbour, so it takes neither the Obsolete nor
        /// the EditorBrowsable attribute and passes no fourth argument.
        /// </summary>
        public static readonly UID SubstanceAdministrationLogging = new UID("1.2.840.10008.1.42", UIDType.Service, 
            "Substance Administration Logging SOP Class");

        /// <summary>
        /// First of the retired management classes under 1.2.840.10008.3.1.2. The branch component
        /// sets them apart (.1 patient, .2 visit, .3 study, .5 results, .6 interpretation), and
        /// each of these ends in .1.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID DetachedPatientManagement = new UID("1.2.840.10008.3.1.2.1.1", UIDType.Service, 
            "Detached Patient Management SOP Class (Retired)", true);

        /// <summary>
        /// Any code that still names this field, for example to recognise classes sent by older
        /// peers, compiles with the Obsolete warning unless that warning is suppressed at the point
        /// of use.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID DetachedVisitManagement = new UID("1.2.840.10008.3.1.2.2.1", UIDType.Service, 
            "Detached Visit Management SOP Class (Retired)", true);

        /// <summary>
        /// ...3.1.2.3.1 opens the study branch, which also holds Study Component Management (.2)
        /// and the current Modality Performed Procedure Step entries (.3 to .5).
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID DetachedStudyManagement = new UID("1.2.840.10008.3.1.2.3.1", UIDType.Service, 
            "Detached Study Management SOP Class (Retired)", true);

        /// <summary>
        /// Last retired member of the ...3.1.2.3 branch. The very next component, .3, belongs to a
        /// current class, so retirement cannot be inferred from the branch.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID StudyComponentManagement = new UID("1.2.840.10008.3.1.2.3.2", UIDType.Service, 
            "Study Component Management SOP Class (Retired)", true);

        /// <summary>
        /// The Procedure Step classes here share the prefix 1.2.840.10008.3.1.2.3 with the retired
        /// study management entries above. Only the final component tells them apart, so compare
        /// whole strings, never prefixes.
        /// </summary>
        public static readonly UID ModalityPerformedProcedureStep = new UID("1.2.840.10008.3.1.2.3.3", UIDType.Service,
            "Modality Performed Procedure Step SOP Class");

        /// <summary>
        /// Retrieve variant at ...3.1.2.3.4. It differs from the base procedure step identifier by
        /// one final digit and is a separate Service entry.
        /// </summary>
        public static readonly UID ModalityPerformedProcedureStepRetrieve = new UID("1.2.840.10008.3.1.2.3.4", UIDType.Service,
            "Modality Performed Procedure Step Retrieve SOP Class");

        /// <summary>
        /// The Notification variant at ...3.1.2.3.5 closes the current trio of performed procedure
        /// step entries.
        /// </summary>
        public static readonly UID ModalityPerformedProcedureStepNotification = new UID("1.2.840.10008.3.1.2.3.5", UIDType.Service, 
            "Modality Performed Procedure Step Notification SOP Class");

        /// <summary>
        /// Results management sits on branch .5 of ...3.1.2. No entry in this list uses branch .4.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID DetachedResultsManagement = new UID("1.2.840.10008.3.1.2.5.1", UIDType.Service, 
            "Detached Results Management SOP Class (Retired)", true);

        /// <summary>
        /// Interpretation management on branch .6 is the last of the retired detached management
        /// classes.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID DetachedInterpretationManagement = new UID("1.2.840.10008.3.1.2.6.1", UIDType.Service, 
            "Detached Interpretation Management SOP Class (Retired)", true);

        /// <summary>
        /// A service class identifier rather than a single SOP class. It is listed with the SOP
        /// classes and typed as Service.
        /// </summary>
        public static readonly UID StorageServiceClass = new UID("1.2.840.10008.4.2", UIDType.Service, "Storage Service Class");

        /// <summary>
        /// Print management entries start here under 1.2.840.10008.5.1.1 and are mostly typed
        /// Service. Film session is .1 and film box is .2.
        /// </summary>
        public static readonly UID BasicFilmSession = new UID("1.2.840.10008.5.1.1.1", UIDType.Service, 
            "Basic Film Session SOP Class");

        /// <summary>
        /// Film box is .2 in the print branch. The next entry jumps to .4 because no .3 entry is
        /// listed.
        /// </summary>
        public static readonly UID BasicFilmBox = new UID("1.2.840.10008.5.1.1.2", UIDType.Service, 
            "Basic Film Box SOP Class");

        /// <summary>
        /// The grayscale image box is ...5.1.1.4 and its colour sibling extends it to ...4.1, so
        /// only an exact string comparison keeps the two apart.
        /// </summary>
        public static readonly UID BasicGrayscaleImageBox = new UID("1.2.840.10008.5.1.1.4", UIDType.Service, 
            "Basic Grayscale Image Box SOP Class");

        /// <summary>
        /// A current Service entry and a child of the grayscale box identifier, in spite of the two
        /// being siblings by name.
        /// </summary>
        public static readonly UID BasicColorImageBox = new UID("1.2.840.10008.5.1.1.4.1", UIDType.Service, 
            "Basic Color Image Box SOP Class");

        /// <summary>
        /// The referenced image box (...4.2) is retired while ...4 and ...4.1 above stay current.
        /// Retirement is marked per leaf, not per branch.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID ReferencedImageBox = new UID("1.2.840.10008.5.1.1.4.2", UIDType.Service, 
            "Referenced Image Box SOP Class (Retired)", true);

        /// <summary>
        /// Print Job, Basic Annotation Box and Printer follow at ...14, ...15 and ...16, and all
        /// are current Service entries.
        /// </summary>
        public static readonly UID PrintJob = new UID("1.2.840.10008.5.1.1.14", UIDType.Service,  "Print Job SOP Class");

        /// <summary>
        /// Annotation box at ...5.1.1.15, between Print Job and Printer, typed Service.
        /// </summary>
        public static readonly UID BasicAnnotationBox = new UID("1.2.840.10008.5.1.1.15", UIDType.Service, 
            "Basic Annotation Box SOP Class");

        /// <summary>
        /// Printer is ...16, and the configuration retrieval class extends it with .376, so a
        /// prefix match on this identifier would also catch that entry.
        /// </summary>
        public static readonly UID Printer = new UID("1.2.840.10008.5.1.1.16", UIDType.Service,  "Printer SOP Class");

        /// <summary>
        /// Printer Configuration Retrieval at ...16.376 is a current Service entry whose identifier
        /// is a child of the Printer identifier.
        /// </summary>
        public static readonly UID PrinterConfigurationRetrieval = new UID("1.2.840.10008.5.1.1.16.376", UIDType.Service, 
            "Printer Configuration Retrieval SOP Class");

        /// <summary>
        /// VOI LUT Box at ...5.1.1.22 keeps the Service kind shared by the surrounding print
        /// entries.
        /// </summary>
        public static readonly UID VOILUTBox = new UID("1.2.840.10008.5.1.1.22", UIDType.Service,  "VOI LUT Box SOP Class");

        /// <summary>
        /// Presentation LUT is typed NonImageObject although it sits among print entries typed
        /// Service. The kind is set per entry, not per numeric branch.
        /// </summary>
        public static readonly UID PresentationLUT = new UID("1.2.840.10008.5.1.1.23", UIDType.NonImageObject,
            "Presentation LUT SOP Class");

        /// <summary>
        /// Image Overlay Box (...24) is retired and typed NonImageObject. Its child ...24.1 below
        /// is also retired but typed Service, so parent and child carry different kinds.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID ImageOverlayBox = new UID("1.2.840.10008.5.1.1.24", UIDType.NonImageObject, 
            "Image Overlay Box SOP Class (Retired)", true);

        /// <summary>
        /// A retired Service entry whose identifier is a child of the retired ...24 identifier
        /// above.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID BasicPrintImageOverlayBox = new UID("1.2.840.10008.5.1.1.24.1", UIDType.Service, 
            "Basic Print Image Overlay Box SOP Class (Retired)", true);

        /// <summary>
        /// The retired entries from here to Pull Print Request (...26 to ...31) mix NonImageObject
        /// and Service kinds, so check each one before copying it.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID PrintQueueManagement = new UID("1.2.840.10008.5.1.1.26", UIDType.NonImageObject,
            "Print Queue Management SOP Class (Retired)", true);

        /// <summary>
        /// Stored Print at ...27 is retired and NonImageObject. No ...28 entry is listed.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID StoredPrint = new UID("1.2.840.10008.5.1.1.27", UIDType.NonImageObject, 
            "Stored Print Storage SOP Class (Retired)", true);

        /// <summary>
        /// Hardcopy grayscale (...29) and hardcopy colour (...30) are retired storage classes typed
        /// NonImageObject rather than with an image depth kind.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID HardcopyGrayscale = new UID("1.2.840.10008.5.1.1.29", UIDType.NonImageObject, 
            "Hardcopy Grayscale Image Storage SOP Class (Retired)", true);

        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID HardcopyColor = new UID("1.2.840.10008.5.1.1.30", UIDType.NonImageObject, 
            "Hardcopy Color Image Storage SOP Class (Retired)", true);

        /// <summary>
        /// Pull Print Request at ...31 is the last retired print entry and, unlike the four before
        /// it, is typed Service.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID PullPrintRequest = new UID("1.2.840.10008.5.1.1.31", UIDType.Service, 
            "Pull Print Request SOP Class (Retired)", true);

        /// <summary>
        /// Media Creation Management at ...5.1.1.33 is current and typed Service. Unlike its
        /// neighbours, its field name and description both end in UID.
        /// </summary>
        public static readonly UID MediaCreationManagementUID =new UID("1.2.840.10008.5.1.1.33", UIDType.Service, 
            "Media Creation Management SOP Class UID");

        /// <summary>
        /// From here on the kind also records pixel depth (Image8Bit, Image16Bit, Image32Bit,
        /// Image1Bit) instead of only "image". Choose it per entry when adding one.
        /// </summary>
        public static readonly UID ComputedRadiography = new UID("1.2.840.10008.5.1.4.1.1.1", UIDType.Image16Bit, 
            "Computed Radiography Image Storage");

        /// <summary>
        /// The digital X-ray classes branch from Computed Radiography (...1.1.1), so a prefix match
        /// on the CR identifier would also hit all six digital X-ray entries.
        /// </summary>
        public static readonly UID DigitalXRay_Presentation = new UID("1.2.840.10008.5.1.4.1.1.1.1", UIDType.Image16Bit, 
            "Digital X-Ray Image Storage - For Presentation");

        /// <summary>
        /// "1.2.840.10008.5.1.4.1.1.1.1.1" extends the For Presentation identifier by one
        /// component. Each one is a separate class, so matching must be exact. The same holds for
        /// every For Presentation / For Processing pair below.
        /// </summary>
        public static readonly UID DigitalXRay_Processing = new UID("1.2.840.10008.5.1.4.1.1.1.1.1", UIDType.Image16Bit, 
            "Digital X-Ray Image Storage - For Processing");

        /// <summary>
        /// The mammography pair sits at ...1.1.1.2 and ...1.1.1.2.1, and both are Image16Bit.
        /// </summary>
        public static readonly UID DigitalMammographyXRay_Presentation = new UID("1.2.840.10008.5.1.4.1.1.1.2",
            UIDType.Image16Bit, "Digital Mammography X-Ray Image Storage - For Presentation");

        /// <summary>
        /// The Processing variant of mammography is exactly one component longer than its
        /// Presentation entry.
        /// </summary>
        public static readonly UID DigitalMammographyXRay_Processing = new UID("1.2.840.10008.5.1.4.1.1.1.2.1",
            UIDType.Image16Bit, "Digital Mammography X-Ray Image Storage - For Processing");

        /// <summary>
        /// The intra-oral pair uses branch .3 under the digital X-ray node and follows the same
        /// Presentation/Processing layout as the two pairs before it.
        /// </summary>
        public static readonly UID DigitalIntraoralXRay_Presentation = new UID("1.2.840.10008.5.1.4.1.1.1.3",
            UIDType.Image16Bit, "Digital Intra-oral X-Ray Image Storage - For Presentation");

        /// <summary>
        /// Processing twin at ...1.1.1.3.1. It is the last of the six digital X-ray entries and,
        /// like all of them, Image16Bit.
        /// </summary>
        public static readonly UID DigitalIntraoralXRay_Processing = new UID("1.2.840.10008.5.1.4.1.1.1.3.1",
            UIDType.Image16Bit, "Digital Intra-oral X-Ray Image Storage - For Processing");

        /// <summary>
        /// CT is ...1.1.2 and the next entry, Enhanced CT, extends it with .1. Both are Image16Bit.
        /// </summary>
        public static readonly UID CT = new UID("1.2.840.10008.5.1.4.1.1.2", UIDType.Image16Bit, "CT Image Storage");
        /// <summary>
        /// Enhanced CT is a separate class whose identifier begins with the CT one, so a prefix
        /// test on CT would match it too.
        /// </summary>
        public static readonly UID EnhancedCT = new UID("1.2.840.10008.5.1.4.1.1.2.1", UIDType.Image16Bit,  "Enhanced CT Image Storage");

        /// <summary>
        /// The retired multi-frame ultrasound entry is ...1.1.3 and the current one is ...1.1.3.1.
        /// The names differ only by the "Old" prefix, so check the name before adding a new entry.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID OldUltrasoundMultiframe = new UID("1.2.840.10008.5.1.4.1.1.3", UIDType.Image8Bit,
            "Ultrasound Multi-frame Image Storage (Retired)", true);

        /// <summary>
        /// Current multi-frame ultrasound, Image8Bit like the retired entry. Only the trailing .1
        /// and the retired markers tell the two apart.
        /// </summary>
        public static readonly UID UltrasoundMultiframe = new UID("1.2.840.10008.5.1.4.1.1.3.1", UIDType.Image8Bit, 
            "Ultrasound Multi-frame Image Storage");
        /// <summary>
        /// MR branch ...1.1.4, with .1 Enhanced MR, .2 spectroscopy and .3 enhanced colour as its
        /// children.
        /// </summary>
        public static readonly UID MR = new UID("1.2.840.10008.5.1.4.1.1.4", UIDType.Image16Bit, "MR Image Storage");
        /// <summary>
        /// Enhanced MR at ...4.1 shares the Image16Bit kind of plain MR.
        /// </summary>
        public static readonly UID EnhancedMR = new UID("1.2.840.10008.5.1.4.1.1.4.1", UIDType.Image16Bit, "Enhanced MR Image Storage");
        /// <summary>
        /// Spectroscopy is typed Image16Bit in this table, although its description does not
        /// mention an image.
        /// </summary>
        public static readonly UID MRSpectroscopy = new UID("1.2.840.10008.5.1.4.1.1.4.2", UIDType.Image16Bit, 
            "MR Spectroscopy Storage");
        /// <summary>
        /// Enhanced MR colour is Image8Bit, the only entry of the MR branch not typed Image16Bit.
        /// </summary>
        public static readonly UID EnhancedMRColorImage = new UID("1.2.840.10008.5.1.4.1.1.4.3", UIDType.Image8Bit, 
            "Enhanced MR Color Image Storage");

        /// <summary>
        /// The retired nuclear medicine entry is ...1.1.5. The current one is ...1.1.20 further
        /// down, not a sub-branch of this one.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID OldNuclearMedicine = new UID("1.2.840.10008.5.1.4.1.1.5", UIDType.Image16Bit, 
            "Nuclear Medicine Image Storage (Retired)", true);

        /// <summary>
        /// As with the multi-frame pair, the current entry adds ".1" to the retired identifier.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID OldUltrasound = new UID("1.2.840.10008.5.1.4.1.1.6", UIDType.Image8Bit,
            "Ultrasound Image Storage (Retired)", true);

        /// <summary>
        /// Current ultrasound at ...6.1 keeps the Image8Bit kind of the retired ...6 entry.
        /// </summary>
        public static readonly UID Ultrasound = new UID("1.2.840.10008.5.1.4.1.1.6.1", UIDType.Image8Bit, 
            "Ultrasound Image Storage");
        /// <summary>
        /// Enhanced US Volume (...6.2) is Image16Bit, while its ultrasound siblings are Image8Bit.
        /// </summary>
        public static readonly UID EnhancedUSVolume = new UID("1.2.840.10008.5.1.4.1.1.6.2", UIDType.Image16Bit, 
            "Enhanced US Volume Storage");

        /// <summary>
        /// Secondary capture at ...1.1.7. Its four multi-frame children follow as .1 to .4, each
        /// with its own kind.
        /// </summary>
        public static readonly UID SecondaryCapture = new UID("1.2.840.10008.5.1.4.1.1.7", UIDType.Image8Bit,
            "Secondary Capture Image Storage");

        /// <summary>
        /// The single-bit multi-frame capture is still typed Image8Bit. The kind is not derived
        /// from the name.
        /// </summary>
        public static readonly UID MultiFrameSingleBitSC = new UID("1.2.840.10008.5.1.4.1.1.7.1", UIDType.Image8Bit, 
            "Multi-frame Single Bit Secondary Capture Image Storage");

        /// <summary>
        /// Grayscale byte capture at ...7.2, typed Image8Bit.
        /// </summary>
        public static readonly UID MultiFrameGrayscaleByteSC = new UID("1.2.840.10008.5.1.4.1.1.7.2", UIDType.Image8Bit, 
            "Multi-frame Grayscale Byte Secondary Capture Image Storage");

        /// <summary>
        /// Word secondary capture is Image16Bit while its byte and true-colour siblings are
        /// Image8Bit.
        /// </summary>
        public static readonly UID MultiFrameGrayscaleWordSC = new UID("1.2.840.10008.5.1.4.1.1.7.3", UIDType.Image16Bit, 
            "Multi-frame Grayscale Word Secondary Capture Image Storage");

        /// <summary>
        /// True colour capture at ...7.4 ends the secondary capture branch.
        /// </summary>
        public static readonly UID MultiFrameTrueColorSC = new UID("1.2.840.10008.5.1.4.1.1.7.4", UIDType.Image8Bit, 
            "Multi-frame True Color Secondary Capture Image Storage");

        /// <summary>
        /// Standalone overlay (...8) and standalone curve (...9) are retired NonImageObject
        /// entries.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID StandaloneOverlay = new UID("1.2.840.10008.5.1.4.1.1.8", UIDType.NonImageObject, 
            "Standalone Overlay Storage (Retired)", true);

        /// <summary>
        /// The retired curve identifier ...1.1.9 is the parent of every waveform identifier below,
        /// and all of those except the trial one are current.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID StandaloneCurve = new UID("1.2.840.10008.5.1.4.1.1.9", UIDType.NonImageObject, 
            "Standalone Curve Storage (Retired)", true);

        /// <summary>
        /// Trial waveform storage is ...9.1, and the current ECG classes below extend it (...9.1.1
        /// to ...9.1.3). Retiring this entry must leave those untouched.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID WaveformTrial = new UID("1.2.840.10008.5.1.4.1.1.9.1", UIDType.NonImageObject, 
            "Waveform Storage - Trial (Retired)", true);

        /// <summary>
        /// The waveform entries from here on are current and typed NonImageObject. Each modality
        /// group takes its own third-from-last component (9.1 ECG, 9.2 hemodynamic, 9.3
        /// electrophysiology, 9.4 audio, 9.5 pulse, 9.6 respiratory).
        /// </summary>
        public static readonly UID TwelveLeadECGWaveform = new UID("1.2.840.10008.5.1.4.1.1.9.1.1", UIDType.NonImageObject, 
            "12-lead ECG Waveform Storage");

        /// <summary>
        /// General ECG at ...9.1.2 sits between twelve-lead (.1) and ambulatory (.3) in the ECG
        /// group.
        /// </summary>
        public static readonly UID GeneralECGWaveform = new UID("1.2.840.10008.5.1.4.1.1.9.1.2", UIDType.NonImageObject, 
            "General ECG Waveform Storage");

        /// <summary>
        /// Ambulatory ECG at ...9.1.3 closes the ECG group.
        /// </summary>
        public static readonly UID AmbulatoryECGWaveform = new UID("1.2.840.10008.5.1.4.1.1.9.1.3", UIDType.NonImageObject, 
            "Ambulatory ECG Waveform Storage");

        /// <summary>
        /// Hemodynamic waveform is the only member of group 9.2 listed here.
        /// </summary>
        public static readonly UID HemodynamicWaveform = new UID("1.2.840.10008.5.1.4.1.1.9.2.1", UIDType.NonImageObject, 
            "Hemodynamic Waveform Storage");

        /// <summary>
        /// Cardiac electrophysiology is the only member of group 9.3 listed here.
        /// </summary>
        public static readonly UID CardiacElectrophysiologyWaveform = new UID("1.2.840.10008.5.1.4.1.1.9.3.1", UIDType.NonImageObject, 
            "Cardiac Electrophysiology Waveform Storage");

        /// <summary>
        /// Audio group 9.4 has two members, basic voice (.1) and general audio (.2).
        /// </summary>
        public static readonly UID BasicVoiceAudioWaveform = new UID("1.2.840.10008.5.1.4.1.1.9.4.1", UIDType.NonImageObject, 
            "Basic Voice Audio Waveform Storage");

        public static readonly UID GeneralAudioWaveform = new UID("1.2.840.10008.5.1.4.1.1.9.4.2", UIDType.NonImageObject, 
            "General Audio Waveform Storage");

        /// <summary>
        /// Arterial pulse at ...9.5.1, the only member of its group.
        /// </summary>
        public static readonly UID ArterialPulseWaveform = new UID("1.2.840.10008.5.1.4.1.1.9.5.1", UIDType.NonImageObject, 
            "Arterial Pulse Waveform Storage");

        /// <summary>
        /// Respiratory waveform at ...9.6.1 is the last waveform entry.
        /// </summary>
        public static readonly UID RespiratoryWaveform = new UID("1.2.840.10008.5.1.4.1.1.9.6.1", UIDType.NonImageObject, 
            "Respiratory Waveform Storage");

        /// <summary>
        /// Standalone modality LUT (...10) and standalone VOI LUT (...11) are retired
        /// NonImageObject entries.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID StandaloneModalityLUT = new UID("1.2.840.10008.5.1.4.1.1.10", UIDType.NonImageObject, 
            "Standalone Modality LUT Storage (Retired)", true);

        /// <summary>
        /// Its identifier ...1.1.11 is the parent of the current presentation state classes below,
        /// so a prefix test on it would match those as well.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID StandaloneVOILUT = new UID("1.2.840.10008.5.1.4.1.1.11", UIDType.NonImageObject, 
            "Standalone VOI LUT Storage (Retired)", true);

        /// <summary>
        /// The presentation state classes extend the retired Standalone VOI LUT identifier
        /// (...1.1.11). They are current even though their parent branch is retired.
        /// </summary>
        public static readonly UID GrayscaleSoftcopyPresentationState = new UID("1.2.840.10008.5.1.4.1.1.11.1", UIDType.NonImageObject, 
            "Grayscale Softcopy Presentation State Storage SOP Class");

        /// <summary>
        /// Colour presentation state at ...11.2, typed NonImageObject.
        /// </summary>
        public static readonly UID ColorSoftcopyPresentationState = new UID("1.2.840.10008.5.1.4.1.1.11.2", UIDType.NonImageObject, 
            "Color Softcopy Presentation State Storage SOP Class");

        /// <summary>
        /// Pseudo-colour presentation state at ...11.3.
        /// </summary>
        public static readonly UID PseudoColorSoftcopyPresentationState = new UID("1.2.840.10008.5.1.4.1.1.11.3", UIDType.NonImageObject, 
            "Pseudo-Color Softcopy Presentation State Storage SOP Class");

        /// <summary>
        /// Blending presentation state at ...11.4.
        /// </summary>
        public static readonly UID BlendingSoftcopyPresentationState = new UID("1.2.840.10008.5.1.4.1.1.11.4", UIDType.NonImageObject, 
            "Blending Softcopy Presentation State Storage SOP Class");

        /// <summary>
        /// XA/XRF grayscale presentation state at ...11.5. Unlike its four siblings, its
        /// description does not end with SOP Class.
        /// </summary>
        public static readonly UID XA_XRFGrayscaleSoftcopyPresentationState = new UID("1.2.840.10008.5.1.4.1.1.11.5",
            UIDType.NonImageObject, "XA/XRF Grayscale Softcopy Presentation State Storage");

        /// <summary>
        /// X-ray angiographic is ...12.1 and Enhanced XA extends it to ...12.1.1. Both are
        /// Image16Bit.
        /// </summary>
        public static readonly UID XRayAngiographic = new UID("1.2.840.10008.5.1.4.1.1.12.1", UIDType.Image16Bit, 
            "X-Ray Angiographic Image Storage");

        /// <summary>
        /// Enhanced XA is a current child of the angiographic identifier above and a separate
        /// class.
        /// </summary>
        public static readonly UID EnhancedXAImage = new UID("1.2.840.10008.5.1.4.1.1.12.1.1", UIDType.Image16Bit, 
            "Enhanced XA Image Storage");

        /// <summary>
        /// Radiofluoroscopic (...12.2) and Enhanced XRF (...12.2.1) repeat the angiographic layout.
        /// </summary>
        public static readonly UID XRayRadiofluoroscopic = new UID("1.2.840.10008.5.1.4.1.1.12.2", UIDType.Image16Bit, 
            "X-Ray Radiofluoroscopic Image Storage");

        public static readonly UID EnhancedXRFImage = new UID("1.2.840.10008.5.1.4.1.1.12.2.1", UIDType.Image16Bit, 
            "Enhanced XRF Image Storage");

        /// <summary>
        /// Bi-plane angiography is retired, while the sibling identifiers ...12.1 and ...12.2 and
        /// their Enhanced children above stay current.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID XRayAngiographicBiPlane = new UID("1.2.840.10008.5.1.4.1.1.12.3", UIDType.Image16Bit, 
            "X-Ray Angiographic Bi-Plane Image Storage (Retired)", true);

        /// <summary>
        /// The 3D X-ray classes share the ...13.1 branch (.1 angiographic, .2 craniofacial, .3
        /// breast tomosynthesis), and all are Image16Bit.
        /// </summary>
        public static readonly UID XRay3DAngiographicImage = new UID("1.2.840.10008.5.1.4.1.1.13.1.1", UIDType.Image16Bit, 
            "X-Ray 3D Angiographic Image Storage");

        public static readonly UID XRay3DCraniofacialImage = new UID("1.2.840.10008.5.1.4.1.1.13.1.2", UIDType.Image16Bit, 
            "X-Ray 3D Craniofacial Image Storage");

        public static readonly UID BreastTomosynthesisImage = new UID("1.2.840.10008.5.1.4.1.1.13.1.3", UIDType.Image16Bit, 
            "Breast Tomosynthesis Image Storage");

        /// <summary>
        /// The intravascular OCT pair uses ...14.1 for Presentation and ...14.2 for Processing as
        /// siblings, unlike the digital X-ray pairs, where Processing is a child of Presentation.
        /// </summary>
        public static readonly UID IntravascularOpticalCoherenceTomographyImageForPresentation = new UID("1.2.840.10008.5.1.4.1.1.14.1",
            UIDType.Image16Bit, "Intravascular Optical Coherence Tomography Image Storage - For Presentation");

        public static readonly UID IntravascularOpticalCoherenceTomographyImageForProcessing = new UID("1.2.840.10008.5.1.4.1.1.14.2", 
            UIDType.Image16Bit, "Intravascular Optical Coherence Tomography Image Storage - For Processing");

        /// <summary>
        /// Current nuclear medicine at ...1.1.20, Image16Bit like the retired ...1.1.5.
        /// </summary>
        public static readonly UID NuclearMedicine = new UID("1.2.840.10008.5.1.4.1.1.20", UIDType.Image16Bit, 
            "Nuclear Medicine Image Storage");

        /// <summary>
        /// Raw Data at ...1.1.66 is the parent of the registration, fiducials and segmentation
        /// entries (...66.1 to ...66.5).
        /// </summary>
        public static readonly UID RawData = new UID("1.2.840.10008.5.1.4.1.1.66", UIDType.NonImageObject, "Raw Data Storage");

        /// <summary>
        /// Spatial registration at ...66.1, typed NonImageObject.
        /// </summary>
        public static readonly UID SpatialRegistration = new UID("1.2.840.10008.5.1.4.1.1.66.1", UIDType.NonImageObject, 
            "Spatial Registration Storage");

        public static readonly UID SpatialFiducials = new UID("1.2.840.10008.5.1.4.1.1.66.2", UIDType.NonImageObject, 
            "Spatial Fiducials Storage");

        /// <summary>
        /// Deformable registration at ...66.3 is NonImageObject, like the rigid registration entry.
        /// </summary>
        public static readonly UID DeformableSpatialRegistration = new UID("1.2.840.10008.5.1.4.1.1.66.3",
            UIDType.NonImageObject, "Deformable Spatial Registration Storage");

        /// <summary>
        /// Segmentation and Surface Segmentation sit next to each other but carry different kinds
        /// (Image16Bit and Image1Bit), so each is set on its own.
        /// </summary>
        public static readonly UID Segmentation = new UID("1.2.840.10008.5.1.4.1.1.66.4", UIDType.Image16Bit, "Segmentation Storage");

        /// <summary>
        /// Surface segmentation at ...66.5 is the only entry in the class typed Image1Bit.
        /// </summary>
        public static readonly UID SurfaceSegmentation = new UID("1.2.840.10008.5.1.4.1.1.66.5", UIDType.Image1Bit,
            "Surface Segmentation Storage");

        /// <summary>
        /// Real World Value Mapping at ...1.1.67 is typed NonImageObject.
        /// </summary>
        public static readonly UID RealWorldValueMapping = new UID("1.2.840.10008.5.1.4.1.1.67", UIDType.NonImageObject, "Real World Value Mapping Storage");

        /// <summary>
        /// The visible light classes sit under ...77.1: .1 endoscopic, .2 microscopic, .3 slide
        /// coordinates, .4 photographic, .5 ophthalmic and .6 whole slide.
        /// </summary>
        public static readonly UID VLEndoscopic = new UID("1.2.840.10008.5.1.4.1.1.77.1.1", UIDType.Image8Bit, "VL Endoscopic Image Storage");
        /// <summary>
        /// Video Endoscopic adds one component to VL Endoscopic. Both are current and separate,
        /// like the microscopic and photographic video pairs below.
        /// </summary>
        public static readonly UID VideoEndoscopic = new UID("1.2.840.10008.5.1.4.1.1.77.1.1.1", UIDType.Image8Bit, "Video Endoscopic Image Storage");
        /// <summary>
        /// VL Microscopic at ...77.1.2, with Video Microscopic as its .1 child.
        /// </summary>
        public static readonly UID VLMicroscopic = new UID("1.2.840.10008.5.1.4.1.1.77.1.2", UIDType.Image8Bit, "VL Microscopic Image Storage");

        public static readonly UID VideoMicroscopic = new UID("1.2.840.10008.5.1.4.1.1.77.1.2.1", UIDType.Image8Bit, 
            "Video Microscopic Image Storage");

        /// <summary>
        /// Slide-coordinates microscopy at ...77.1.3 has no video child listed.
        /// </summary>
        public static readonly UID VLSlideCoordinatesMicroscopic = new UID("1.2.840.10008.5.1.4.1.1.77.1.3", UIDType.Image8Bit, 
            "VL Slide-Coordinates Microscopic Image Storage");

        /// <summary>
        /// VL Photographic at ...77.1.4, with Video Photographic at ...77.1.4.1.
        /// </summary>
        public static readonly UID VLPhotographic = new UID("1.2.840.10008.5.1.4.1.1.77.1.4", UIDType.Image8Bit, "VL Photographic Image Storage");

        public static readonly UID VideoPhotographic = new UID("1.2.840.10008.5.1.4.1.1.77.1.4.1", UIDType.Image8Bit, 
            "Video Photographic Image Storage");

        /// <summary>
        /// The two ophthalmic photography entries differ only in the last component and in their
        /// kind, which here matches the bit depth in the name.
        /// </summary>
        public static readonly UID OphthalmicPhotography8Bit = new UID("1.2.840.10008.5.1.4.1.1.77.1.5.1", UIDType.Image8Bit,
            "Ophthalmic Photography 8 Bit Image Storage");

        public static readonly UID OphthalmicPhotography16Bit = new UID("1.2.840.10008.5.1.4.1.1.77.1.5.2",
            UIDType.Image16Bit, "Ophthalmic Photography 16 Bit Image Storage");

        /// <summary>
        /// Stereometric relationship at ...77.1.5.3 sits in the ophthalmic photography branch but
        /// is typed NonImageObject.
        /// </summary>
        public static readonly UID StereometricRelationship = new UID("1.2.840.10008.5.1.4.1.1.77.1.5.3", UIDType.NonImageObject, 
            "Stereometric Relationship Storage");

        /// <summary>
        /// Ophthalmic tomography at ...77.1.5.4 is typed Image16Bit.
        /// </summary>
        public static readonly UID OphthalmicTomographyImage = new UID("1.2.840.10008.5.1.4.1.1.77.1.5.4", 
            UIDType.Image16Bit, "Ophthalmic Tomography Image Storage");

        /// <summary>
        /// Whole slide microscopy at ...77.1.6 is Image16Bit, while the other VL microscopic
        /// entries are Image8Bit.
        /// </summary>
        public static readonly UID VLWholeSlideMicroscopyImage = new UID("1.2.840.10008.5.1.4.1.1.77.1.6", UIDType.Image16Bit, 
            "VL Whole Slide Microscopy Image Storage");

        /// <summary>
        /// The ophthalmic measurement classes ...78.1 to ...78.8 are all typed NonImageObject.
        /// </summary>
        public static readonly UID LensometryMeasurements = new UID("1.2.840.10008.5.1.4.1.1.78.1", UIDType.NonImageObject, 
            "Lensometry Measurements Storage");

        public static readonly UID AutorefractionMeasurements = new UID("1.2.840.10008.5.1.4.1.1.78.2", UIDType.NonImageObject, 
            "Autorefraction Measurements Storage");

        public static readonly UID KeratometryMeasurements = new UID("1.2.840.10008.5.1.4.1.1.78.3", UIDType.NonImageObject, 
            "Keratometry Measurements Storage");

        /// <summary>
        /// Subjective refraction at ...78.4 is the middle of the refraction-related measurement
        /// entries.
        /// </summary>
        public static readonly UID SubjectiveRefractionMeasurements = new UID("1.2.840.10008.5.1.4.1.1.78.4", 
            UIDType.NonImageObject, "Subjective Refraction Measurements Storage");

        public static readonly UID VisualAcuityMeasurements = new UID("1.2.840.10008.5.1.4.1.1.78.5", UIDType.NonImageObject, 
            "Visual Acuity Measurements Storage");

        public static readonly UID SpectaclePrescriptionReport = new UID("1.2.840.10008.5.1.4.1.1.78.6", UIDType.NonImageObject, 
            "Spectacle Prescription Report Storage");

        public static readonly UID OphthalmicAxialMeasurements = new UID("1.2.840.10008.5.1.4.1.1.78.7", UIDType.NonImageObject, 
            "Ophthalmic Axial Measurements Storage");

        /// <summary>
        /// Intraocular lens calculations at ...78.8 closes the measurement branch.
        /// </summary>
        public static readonly UID IntraocularLensCalculations = new UID("1.2.840.10008.5.1.4.1.1.78.8", UIDType.NonImageObject, 
            "Intraocular Lens Calculations Storage");

        /// <summary>
        /// Macular grid report (...79.1) and visual field perimetry (...80.1) each occupy their own
        /// branch.
        /// </summary>
        public static readonly UID MacularGridThicknessandVolumeReport = new UID("1.2.840.10008.5.1.4.1.1.79.1",
            UIDType.NonImageObject, "Macular Grid Thickness and Volume Report Storage");

        public static readonly UID OphthalmicVisualFieldStaticPerimetryMeasurements = new UID("1.2.840.10008.5.1.4.1.1.80.1",
            UIDType.NonImageObject, "Ophthalmic Visual Field Static Perimetry Measurements Storage");

        /// <summary>
        /// The four SR Trial entries (...88.1 to ...88.4) are retired. The current SR classes use
        /// two-digit last components (...88.11, ...88.22, ...88.33 and so on), so an 88.x
        /// identifier with a single-digit x is a trial one.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID TextSRTrial = new UID("1.2.840.10008.5.1.4.1.1.88.1", UIDType.NonImageObject, 
            "Text SR Storage - Trial (Retired)", true);

        /// <summary>
        /// Audio SR trial at ...88.2, retired.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID AudioSRTrial = new UID("1.2.840.10008.5.1.4.1.1.88.2", UIDType.NonImageObject,
            "Audio SR Storage - Trial (Retired)", true);

        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID DetailSRTrial = new UID("1.2.840.10008.5.1.4.1.1.88.3", UIDType.NonImageObject, 
            "Detail SR Storage - Trial (Retired)", true);

        /// <summary>
        /// Comprehensive SR trial at ...88.4 is the last retired SR entry before the current
        /// ...88.11.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID ComprehensiveSRTrial = new UID("1.2.840.10008.5.1.4.1.1.88.4", UIDType.NonImageObject, 
            "Comprehensive SR Storage - Trial (Retired)", true);

        /// <summary>
        /// Basic Text SR at ...88.11 is the first current SR class. The SR entries after it skip
        /// many numbers (.22, .33, .40, .50 and so on).
        /// </summary>
        public static readonly UID BasicTextSR = new UID("1.2.840.10008.5.1.4.1.1.88.11", UIDType.NonImageObject, 
            "Basic Text SR Storage");

        public static readonly UID EnhancedSR = new UID("1.2.840.10008.5.1.4.1.1.88.22", UIDType.NonImageObject,  
            "Enhanced SR Storage");

        /// <summary>
        /// Comprehensive SR at ...88.33 is the current counterpart of the ...88.4 trial entry.
        /// </summary>
        public static readonly UID ComprehensiveSR = new UID("1.2.840.10008.5.1.4.1.1.88.33", UIDType.NonImageObject, 
            "Comprehensive SR Storage");

        /// <summary>
        /// Procedure Log at ...88.40 is in the SR branch although its description does not mention
        /// SR.
        /// </summary>
        public static readonly UID ProcedureLog = new UID("1.2.840.10008.5.1.4.1.1.88.40", UIDType.NonImageObject,  
            "Procedure Log Storage");

        /// <summary>
        /// The CAD SR classes are mammography at .50, chest at .65 and colon at .69, all typed
        /// NonImageObject.
        /// </summary>
        public static readonly UID MammographyCADSR = new UID("1.2.840.10008.5.1.4.1.1.88.50", UIDType.NonImageObject, 
            "Mammography CAD SR Storage");

        /// <summary>
        /// Key Object Selection at ...88.59 lies between the mammography and chest CAD entries.
        /// </summary>
        public static readonly UID KeyObjectSelectionDocument = new UID("1.2.840.10008.5.1.4.1.1.88.59", UIDType.NonImageObject, 
            "Key Object Selection Document Storage");

        public static readonly UID ChestCADSR = new UID("1.2.840.10008.5.1.4.1.1.88.65", UIDType.NonImageObject,  
            "Chest CAD SR Storage");

        /// <summary>
        /// Radiation dose SR at ...88.67, typed NonImageObject.
        /// </summary>
        public static readonly UID XRayRadiationDoseSR = new UID("1.2.840.10008.5.1.4.1.1.88.67", UIDType.NonImageObject, 
            "X-Ray Radiation Dose SR Storage");

        public static readonly UID ColonCADSR = new UID("1.2.840.10008.5.1.4.1.1.88.69", UIDType.NonImageObject,  
            "Colon CAD SR Storage");

        /// <summary>
        /// Implantation Plan SR at ...88.70 is the last SR entry.
        /// </summary>
        public static readonly UID ImplantationPlanSR = new UID("1.2.840.10008.5.1.4.1.1.88.70", UIDType.NonImageObject, 
            "Implantation Plan SR Storage");

        /// <summary>
        /// Encapsulated documents are ...104.1 PDF, .2 CDA and .3 STL, all typed NonImageObject.
        /// </summary>
        public static readonly UID EncapsulatedPDF = new UID("1.2.840.10008.5.1.4.1.1.104.1", UIDType.NonImageObject, 
            "Encapsulated PDF Storage");

        public static readonly UID EncapsulatedCDA = new UID("1.2.840.10008.5.1.4.1.1.104.2", UIDType.NonImageObject, 
            "Encapsulated CDA Storage");

        public static readonly UID EncapsulatedSTL = new UID("1.2.840.10008.5.1.4.1.1.104.3", UIDType.NonImageObject, 
            "Encapsulated STL Storage");

        /// <summary>
        /// PET (...1.1.128) and Enhanced PET (...1.1.130) are Image16Bit, and the two current PET
        /// entries are siblings, not parent and child.
        /// </summary>
        public static readonly UID PositronEmissionTomography = new UID("1.2.840.10008.5.1.4.1.1.128", UIDType.Image16Bit, 
            "Positron Emission Tomography Image Storage");

        /// <summary>
        /// Standalone PET Curve (...1.1.129) is retired and falls between two current PET entries.
        /// Numeric neighbours say nothing about retirement.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID StandalonePETCurve = new UID("1.2.840.10008.5.1.4.1.1.129", UIDType.NonImageObject, 
            "Standalone PET Curve Storage (Retired)", true);

        public static readonly UID EnhancedPETImage = new UID("1.2.840.10008.5.1.4.1.1.130", UIDType.Image16Bit, 
            "Enhanced PET Image Storage");

        /// <summary>
        /// Basic structured display at ...1.1.131 is typed NonImageObject.
        /// </summary>
        public static readonly UID BasicStructuredDisplay = new UID("1.2.840.10008.5.1.4.1.1.131", UIDType.NonImageObject, 
            "Basic Structured Display Storage");

        /// <summary>
        /// In the RT branch ...1.1.481, .1 image and .2 dose carry image kinds, and .3 to .9 are
        /// NonImageObject.
        /// </summary>
        public static readonly UID RT = new UID("1.2.840.10008.5.1.4.1.1.481.1", UIDType.Image16Bit,  "RT Image Storage");

        /// <summary>
        /// RT Dose is the only entry typed Image32Bit.
        /// </summary>
        public static readonly UID RTDose = new UID("1.2.840.10008.5.1.4.1.1.481.2", UIDType.Image32Bit, 
            "RT Dose Storage");

        public static readonly UID RTStructureSet = new UID("1.2.840.10008.5.1.4.1.1.481.3", UIDType.NonImageObject, 
            "RT Structure Set Storage");

        public static readonly UID RTBeamsTreatmentRecord = new UID("1.2.840.10008.5.1.4.1.1.481.4", UIDType.NonImageObject, 
            "RT Beams Treatment Record Storage");

        /// <summary>
        /// RT Plan at ...481.5 sits between the beams record (.4) and the brachy record (.6).
        /// </summary>
        public static readonly UID RTPlan = new UID("1.2.840.10008.5.1.4.1.1.481.5", UIDType.NonImageObject,  
            "RT Plan Storage");
        
        public static readonly UID RTBrachyTreatmentRecord = new UID("1.2.840.10008.5.1.4.1.1.481.6", UIDType.NonImageObject, 
            "RT Brachy Treatment Record Storage");

        public static readonly UID RTTreatmentSummaryRecord = new UID("1.2.840.10008.5.1.4.1.1.481.7", UIDType.NonImageObject, 
            "RT Treatment Summary Record Storage");

        /// <summary>
        /// Ion plan (...481.8) and ion beams record (...481.9) follow the conventional plan and
        /// records.
        /// </summary>
        public static readonly UID RTIonPlan = new UID("1.2.840.10008.5.1.4.1.1.481.8", UIDType.NonImageObject,  
            "RT Ion Plan Storage");

        public static readonly UID RTIonBeamsTreatmentRecord = new UID("1.2.840.10008.5.1.4.1.1.481.9", UIDType.NonImageObject,
            "RT Ion Beams Treatment Record Storage");

        /// <summary>
        /// The DICOS classes under ...1.1.501 are all typed Image16Bit, including the threat
        /// detection report.
        /// </summary>
        public static readonly UID DICOSCTImage = new UID("1.2.840.10008.5.1.4.1.1.501.1", UIDType.Image16Bit, "DICOS CT Image Storage");

        /// <summary>
        /// The DICOS X-ray pair sits at ...501.2.1 and ...501.2.2, siblings under ...501.2.
        /// </summary>
        public static readonly UID DICOSDigitalXRayImageForPresentation = new UID("1.2.840.10008.5.1.4.1.1.501.2.1", 
            UIDType.Image16Bit, "DICOS Digital X-Ray Image Storage - For Presentation");

        public static readonly UID DICOSDigitalXRayImageForProcessing = new UID("1.2.840.10008.5.1.4.1.1.501.2.2", UIDType.Image16Bit,
            "DICOS Digital X-Ray Image Storage - For Processing");

        public static readonly UID DICOSThreatDetectionReport = new UID("1.2.840.10008.5.1.4.1.1.501.3", UIDType.Image16Bit, 
            "DICOS Threat Detection Report Storage");

        /// <summary>
        /// Eddy current single-frame (...601.1) and multi-frame (...601.2) are both Image16Bit and
        /// are the last storage entries before the query/retrieve models.
        /// </summary>
        public static readonly UID EddyCurrentImage = new UID("1.2.840.10008.5.1.4.1.1.601.1", UIDType.Image16Bit,  
            "Eddy Current Image Storage");

        public static readonly UID EddyCurrentMultiframeImage = new UID("1.2.840.10008.5.1.4.1.1.601.2", UIDType.Image16Bit,
            "Eddy Current Multi-frame Image Storage");

        /// <summary>
        /// Query/Retrieve models come in FIND, MOVE, GET triplets whose last component is 1, 2 and
        /// 3 respectively. Patient Root is ...2.1.x and Study Root is ...2.2.x.
        /// </summary>
        public static readonly UID PatientRootQR_FIND = new UID("1.2.840.10008.5.1.4.1.2.1.1", UIDType.Service,
            "Patient Root Query/Retrieve Information Model - FIND");

        public static readonly UID PatientRootQR_MOVE = new UID("1.2.840.10008.5.1.4.1.2.1.2", UIDType.Service, 
            "Patient Root Query/Retrieve Information Model - MOVE");

        public static readonly UID PatientRootQR_GET = new UID("1.2.840.10008.5.1.4.1.2.1.3", UIDType.Service, 
            "Patient Root Query/Retrieve Information Model - GET");

        /// <summary>
        /// The Study Root triplet ...2.2.1 to ...2.2.3 keeps the FIND, MOVE, GET order of Patient
        /// Root.
        /// </summary>
        public static readonly UID StudyRootQR_FIND = new UID("1.2.840.10008.5.1.4.1.2.2.1", UIDType.Service, 
            "Study Root Query/Retrieve Information Model - FIND");

        public static readonly UID StudyRootQR_MOVE = new UID("1.2.840.10008.5.1.4.1.2.2.2", UIDType.Service, 
            "Study Root Query/Retrieve Information Model - MOVE");

        public static readonly UID StudyRootQR_GET = new UID("1.2.840.10008.5.1.4.1.2.2.3", UIDType.Service, 
            "Study Root Query/Retrieve Information Model - GET");

        /// <summary>
        /// The Patient/Study Only triplet (...2.3.x) is retired as a whole, so all three members
        /// carry the same markers.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID PatientStudyOnlyQR_FIND = new UID("1.2.840.10008.5.1.4.1.2.3.1", UIDType.Service, 
            "Patient/Study Only Query/Retrieve Information Model - FIND (Retired)", true);

        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID PatientStudyOnlyQR_MOVE = new UID("1.2.840.10008.5.1.4.1.2.3.2", UIDType.Service, 
            "Patient/Study Only Query/Retrieve Information Model - MOVE (Retired)", true);

        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID PatientStudyOnlyQR_GET = new UID("1.2.840.10008.5.1.4.1.2.3.3", UIDType.Service, 
            "Patient/Study Only Query/Retrieve Information Model - GET (Retired)", true);

        /// <summary>
        /// Composite Instance Root Retrieve has no FIND member, so its numbering starts at .2 for
        /// MOVE. The Without Bulk Data GET below uses the next branch (...2.5.3).
        /// </summary>
        public static readonly UID CompositeInstanceRootRetrieve_MOVE = new UID("1.2.840.10008.5.1.4.1.2.4.2",
            UIDType.Service, "Composite Instance Root Retrieve - MOVE");

        /// <summary>
        /// GET member of the composite instance root retrieve pair, at ...2.4.3.
        /// </summary>
        public static readonly UID CompositeInstanceRootRetrieve_GET = new UID("1.2.840.10008.5.1.4.1.2.4.3", UIDType.Service,
            "Composite Instance Root Retrieve - GET");

        /// <summary>
        /// Without Bulk Data GET is ...2.5.3, so branch .5 has no .1 or .2 member listed.
        /// </summary>
        public static readonly UID CompositeInstanceRootRetrieveWithoutBulkData_GET = new UID("1.2.840.10008.5.1.4.1.2.5.3",
            UIDType.Service, "Composite Instance Retrieve Without Bulk Data - GET");

        /// <summary>
        /// Modality worklist FIND at ...5.1.4.31 has no MOVE or GET companion in this list.
        /// </summary>
        public static readonly UID ModalityWorklistQRFIND = new UID("1.2.840.10008.5.1.4.31", UIDType.Service, 
            "Modality Worklist Information Model - FIND");

        /// <summary>
        /// General purpose worklist branch ...32 holds .1 FIND, .2 scheduled step and .3 performed
        /// step, all typed Service.
        /// </summary>
        public static readonly UID GeneralPurposeWorklistQRFIND = new UID("1.2.840.10008.5.1.4.32.1", UIDType.Service, 
            "General Purpose Worklist Information Model - FIND");

        public static readonly UID GeneralPurposeScheduledProcedureStep = new UID("1.2.840.10008.5.1.4.32.2", UIDType.Service, 
            "General Purpose Scheduled Procedure Step SOP Class");

        public static readonly UID GeneralPurposePerformedProcedureStep = new UID("1.2.840.10008.5.1.4.32.3", UIDType.Service,
            "General Purpose Performed Procedure Step SOP Class");

        /// <summary>
        /// Instance availability notification at ...33, typed Service.
        /// </summary>
        public static readonly UID InstanceAvailabilityNotification = new UID("1.2.840.10008.5.1.4.33", UIDType.Service, 
            "Instance Availability Notification SOP Class");

        /// <summary>
        /// The RT delivery and machine verification Trial entries (...34.1 to ...34.3) are retired.
        /// Their current counterparts are ...34.7 to ...34.9 further down, not sub-branches of
        /// these.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID RTBeamsDeliveryInstructionTrial = new UID("1.2.840.10008.5.1.4.34.1", UIDType.NonImageObject,
            "RT Beams Delivery Instruction Storage - Trial (Retired)", true);

        /// <summary>
        /// The retired machine verification trial entries are typed Service, while the delivery
        /// instruction trial above is NonImageObject. The current ...34.7 to ...34.9 entries keep
        /// that split.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID RTConventionalMachineVerificationTrial = new UID("1.2.840.10008.5.1.4.34.2", 
            UIDType.Service, "RT Conventional Machine Verification - Trial (Retired)", true);

        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID RTIonMachineVerificationTrial = new UID("1.2.840.10008.5.1.4.34.3", UIDType.Service, 
            "RT Ion Machine Verification - Trial (Retired)", true);

        /// <summary>
        /// The whole Trial unified worklist branch (...34.4 and its children .1 to .4) is retired.
        /// The current branch is ...34.6 with the same child numbering.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID UnifiedWorklistandProcedureStepServiceClassTrial = new UID("1.2.840.10008.5.1.4.34.4",
            UIDType.Service, "Unified Worklist and Procedure Step Service Class - Trial (Retired)", true);

        /// <summary>
        /// Trial push at ...34.4.1. Its current counterpart is ...34.6.1.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID UnifiedProcedureStepPushTrial = new UID("1.2.840.10008.5.1.4.34.4.1", UIDType.Service, 
            "Unified Procedure Step - Push SOP Class - Trial (Retired)", true);

        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID UnifiedProcedureStepWatchTrial = new UID("1.2.840.10008.5.1.4.34.4.2", UIDType.Service, 
            "Unified Procedure Step - Watch SOP Class - Trial (Retired)", true);

        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID UnifiedProcedureStepPullTrial = new UID("1.2.840.10008.5.1.4.34.4.3", UIDType.Service, 
            "Unified Procedure Step - Pull SOP Class - Trial (Retired)", true);

        /// <summary>
        /// Event trial at ...34.4.4 is the last retired unified procedure step entry. No ...34.5
        /// entry is listed.
        /// </summary>
        [EditorBrowsable(Advanced)]
        [Obsolete("Retired UID - should not be used in new implementions")]
        public static readonly UID UnifiedProcedureStepEventTrial = new UID("1.2.840.10008.5.1.4.34.4.4", UIDType.Service, 
            "Unified Procedure Step - Event SOP Class - Trial (Retired)", true);

        /// <summary>
        /// The current unified worklist branch mirrors the Trial one: .1 Push, .2 Watch, .3 Pull,
        /// .4 Event.
        /// </summary>
        public static readonly UID UnifiedWorklistandProcedureStepServiceClass = new UID("1.2.840.10008.5.1.4.34.6",
            UIDType.Service, "Unified Worklist and Procedure Step Service Class");

        /// <summary>
        /// Current push at ...34.6.1, typed Service.
        /// </summary>
        public static readonly UID UnifiedProcedureStepPush = new UID("1.2.840.10008.5.1.4.34.6.1", UIDType.Service, 
            "Unified Procedure Step - Push SOP Class");

        public static readonly UID UnifiedProcedureStepWatch = new UID("1.2.840.10008.5.1.4.34.6.2", UIDType.Service, 
            "Unified Procedure Step - Watch SOP Class");

        public static readonly UID UnifiedProcedureStepPull = new UID("1.2.840.10008.5.1.4.34.6.3", UIDType.Service, 
            "Unified Procedure Step - Pull SOP Class");

        /// <summary>
        /// Event at ...34.6.4 closes the current unified branch.
        /// </summary>
        public static readonly UID UnifiedProcedureStepEvent = new UID("1.2.840.10008.5.1.4.34.6.4", UIDType.Service, 
            "Unified Procedure Step - Event SOP Class");

        /// <summary>
        /// Current counterpart of the ...34.1 trial entry, typed NonImageObject like it.
        /// </summary>
        public static readonly UID RTBeamsDeliveryInstruction = new UID("1.2.840.10008.5.1.4.34.7", UIDType.NonImageObject, 
            "RT Beams Delivery Instruction Storage ");

        /// <summary>
        /// Current conventional machine verification at ...34.8, counterpart of ...34.2.
        /// </summary>
        public static readonly UID RTConventionalMachineVerification = new UID("1.2.840.10008.5.1.4.34.8", UIDType.Service, 
            "RT Conventional Machine Verification ");

        /// <summary>
        /// Ion machine verification at ...34.9, counterpart of ...34.3.
        /// </summary>
        public static readonly UID RTIonMachineVerification = new UID("1.2.840.10008.5.1.4.34.9", UIDType.Service, 
            "RT Ion Machine Verification ");

        /// <summary>
        /// The relevant patient information queries are ...37.1 general, .2 breast and .3 cardiac,
        /// all typed Service.
        /// </summary>
        public static readonly UID GeneralRelevantPatientInformationQuery = new UID("1.2.840.10008.5.1.4.37.1", UIDType.Service, 
            "General Relevant Patient Information Query");

        public static readonly UID BreastImagingRelevantPatientInformationQuery = new UID("1.2.840.10008.5.1.4.37.2", UIDType.Service, 
            "Breast Imaging Relevant Patient Information Query");

        public static readonly UID CardiacRelevantPatientInformationQuery = new UID("1.2.840.10008.5.1.4.37.3", UIDType.Service, 
            "Cardiac Relevant Patient Information Query");

        /// <summary>
        /// Hanging Protocol, Color Palette and the implant template groups each use a four-member
        /// branch: .1 is the storage class (NonImageObject), and .2, .3 and .4 are FIND, MOVE and
        /// GET (Service).
        /// </summary>
        public static readonly UID HangingProtocol = new UID("1.2.840.10008.5.1.4.38.1", UIDType.NonImageObject, "Hanging Protocol Storage");

        /// <summary>
        /// Hanging protocol FIND at ...38.2.
        /// </summary>
        public static readonly UID HangingProtocolQRFIND = new UID("1.2.840.10008.5.1.4.38.2", UIDType.Service, 
            "Hanging Protocol Information Model - FIND");

        public static readonly UID HangingProtocolQRMOVE = new UID("1.2.840.10008.5.1.4.38.3", UIDType.Service, 
            "Hanging Protocol Information Model - MOVE");

        public static readonly UID HangingProtocolQRGET = new UID("1.2.840.10008.5.1.4.38.4", UIDType.Service, 
            "Hanging Protocol Information Model - GET");

        /// <summary>
        /// The colour palette branch ...39 mirrors hanging protocol, with storage at .1 followed by
        /// FIND, MOVE and GET.
        /// </summary>
        public static readonly UID ColorPalette = new UID("1.2.840.10008.5.1.4.39.1", UIDType.NonImageObject, "Color Palette Storage");

        public static readonly UID ColorPaletteQRFIND = new UID("1.2.840.10008.5.1.4.39.2", UIDType.Service, 
            "Color Palette Information Model - FIND");

        public static readonly UID ColorPaletteQRMOVE = new UID("1.2.840.10008.5.1.4.39.3", UIDType.Service, 
            "Color Palette Information Model - MOVE");

        public static readonly UID ColorPaletteQRGET = new UID("1.2.840.10008.5.1.4.39.4", UIDType.Service, 
            "Color Palette Information Model - GET");

        /// <summary>
        /// Product characteristics (...41) and substance approval (...42) are single Service query
        /// entries with no storage entry beside them.
        /// </summary>
        public static readonly UID ProductCharacteristicsQuery = new UID("1.2.840.10008.5.1.4.41", UIDType.Service, 
            "Product Characteristics Query SOP Class");

        public static readonly UID SubstanceApprovalQuery = new UID("1.2.840.10008.5.1.4.42", UIDType.Service, 
            "Substance Approval Query SOP Class");

        /// <summary>
        /// Generic implant template: .1 is storage and .2 to .4 are FIND, MOVE, GET. Assembly (44)
        /// and group (45) templates repeat this layout.
        /// </summary>
        public static readonly UID GenericImplantTemplate = new UID("1.2.840.10008.5.1.4.43.1", UIDType.NonImageObject, 
            "Generic Implant Template Storage ");

        public static readonly UID GenericImplantTemplateQRFIND = new UID("1.2.840.10008.5.1.4.43.2", UIDType.Service, 
            "Generic Implant Template Information Model - FIND");

        public static readonly UID GenericImplantTemplateQRMOVE = new UID("1.2.840.10008.5.1.4.43.3", UIDType.Service, 
            "Generic Implant Template Information Model - MOVE");

        public static readonly UID GenericImplantTemplateQRGET = new UID("1.2.840.10008.5.1.4.43.4", UIDType.Service, 
            "Generic Implant Template Information Model - GET");

        /// <summary>
        /// The assembly template branch ...44 repeats the ...43 layout.
        /// </summary>
        public static readonly UID ImplantAssemblyTemplate = new UID("1.2.840.10008.5.1.4.44.1", UIDType.NonImageObject, 
            "Implant Assembly Template Storage ");

        public static readonly UID ImplantAssemblyTemplateQRFIND = new UID("1.2.840.10008.5.1.4.44.2", UIDType.Service, 
            "Implant Assembly Template Information Model - FIND");

        public static readonly UID ImplantAssemblyTemplateQRMOVE = new UID("1.2.840.10008.5.1.4.44.3", UIDType.Service, 
            "Implant Assembly Template Information Model - MOVE");

        public static readonly UID ImplantAssemblyTemplateQRGET = new UID("1.2.840.10008.5.1.4.44.4", UIDType.Service, 
            "Implant Assembly Template Information Model - GET");

        /// <summary>
        /// Implant template group ...45 is the last branch in the class.
        /// </summary>
        public static readonly UID ImplantTemplateGroup = new UID("1.2.840.10008.5.1.4.45.1", UIDType.NonImageObject, 
            "Implant Template Group Storage ");

        public static readonly UID ImplantTemplateGroupQRFIND = new UID("1.2.840.10008.5.1.4.45.2", UIDType.Service, 
            "Implant Template Group Information Model - FIND");

        public static readonly UID ImplantTemplateGroupQRMOVE = new UID("1.2.840.10008.5.1.4.45.3", UIDType.Service, 
            "Implant Template Group Information Model - MOVE");

        /// <summary>
        /// ...45.4 GET is the final field. New entries go above the endregion marker so they stay
        /// inside the SOP Classes region.
        /// </summary>
        public static readonly UID ImplantTemplateGroupQRGET = new UID("1.2.840.10008.5.1.4.45.4", UIDType.Service, 
            "Implant Template Group Information Model - GET");
            
        #endregion
    }
}
