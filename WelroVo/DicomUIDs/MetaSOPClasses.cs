/*
 * Declares DICOM meta SOP class UIDs as shared read-only UID instances, each with its value, the
 * MetaSOPClass type, a display name and a final flag. Entries whose name ends in "(Retired)" pass
 * true as that flag and carry Obsolete, so any use compiles with a warning. The two print classes
 * that are not retired pass false and carry no Obsolete attribute. Advanced browsability hides
 * every entry from default IntelliSense.
 */
using System;
using System.ComponentModel;
using WelroVo.Enums;

namespace WelroVo.DicomUIDs
{
    public static class MetaSOPClasses
    {
        /// <summary>
        /// Obsolete without its error argument yields a compiler warning, not an error, so existing
        /// callers still build.
        /// </summary>
        [Obsolete("Retired UID should not be used in new implementations.")]
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID DetachedPatientManagementMeta = new UID(
            "1.2.840.10008.3.1.2.1.4",
            UIDType.MetaSOPClass,
            "Detached Patient Management Meta SOP Class (Retired)",
            true);

        [Obsolete("Retired UID should not be used in new implementations.")]
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID DetachedResultsManagementMeta = new UID(
            "1.2.840.10008.3.1.2.5.4",
            UIDType.MetaSOPClass,
            "Detached Results Management Meta SOP Class (Retired)",
            true);

        [Obsolete("Retired UID should not be used in new implementations.")]
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID DetachedStudyManagementMeta = new UID(
            "1.2.840.10008.3.1.2.5.5",
            UIDType.MetaSOPClass,
            "Detached Study Management Meta SOP Class (Retired)",
            true);

        /// <summary>
        /// Not retired: the flag is false and Obsolete is absent, so this entry can be used without
        /// warnings.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID BasicGrayscalePrint = new UID(
            "1.2.840.10008.5.1.1.9",
            UIDType.MetaSOPClass,
            "Basic Grayscale Print Management Meta SOP Class",
            false);

        /// <summary>
        /// The .1 suffix extends the Basic Grayscale value above, so the parent stays current while
        /// this child is retired.
        /// </summary>
        [Obsolete("Retired UID should not be used in new implementations.")]
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID ReferencedGrayscalePrintManagementMeta = new UID(
            "1.2.840.10008.5.1.1.9.1",
            UIDType.MetaSOPClass,
            "Referenced Grayscale Print Management Meta SOP Class (Retired)",
            true);

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID BasicColorPrint = new UID(
            "1.2.840.10008.5.1.1.18",
            UIDType.MetaSOPClass,
            "Basic Color Print Management Meta SOP Class",
            false);

        [Obsolete("Retired UID should not be used in new implementations.")]
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID ReferencedColorPrintManagementMeta = new UID(
            "1.2.840.10008.5.1.1.18.1",
            UIDType.MetaSOPClass,
            "Referenced Color Print Management Meta SOP Class (Retired)",
            true);

        [Obsolete("Retired UID should not be used in new implementations.")]
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID PullStoredPrintManagementMeta = new UID(
            "1.2.840.10008.5.1.1.32",
            UIDType.MetaSOPClass,
            "Pull Stored Print Management Meta SOP Class (Retired)",
            true);

        /// <summary>
        /// This is the only retired entry outside the 5.1.1 print arc and the 3.1.2 detached arcs.
        /// </summary>
        [Obsolete("Retired UID should not be used in new implementations.")]
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID GeneralPurposeWorklist = new UID(
            "1.2.840.10008.5.1.4.32",
            UIDType.MetaSOPClass,
            "General Purpose Worklist Management Meta SOP Class (Retired)",
            true);
    }
}
