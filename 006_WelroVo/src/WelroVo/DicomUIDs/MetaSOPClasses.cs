/*
 * Exposes nine DICOM meta SOP class UIDs as static readonly fields. The static constructor fills
 * every field with the type UIDType.MetaSOPClass. Six entries are built with a retired flag of
 * true, carry "(Retired)" in their names and have the Obsolete attribute. The other three pass
 * false and have no attribute. Anyone changing an entry should keep the flag, the name suffix and
 * the attribute in step.
 */
using System;
using System.ComponentModel;
using WelroVo.Enums;

namespace WelroVo.DicomUIDs
{
    public static class MetaSOPClasses
    {
        /// <summary>
        /// This runs once, before the first field access, and replaces the null initializers. The
        /// last constructor argument is the retired flag; for example, BasicGrayscalePrint passes
        /// false and ReferencedGrayscalePrint passes true.
        /// </summary>
        static MetaSOPClasses()
        {
            MetaSOPClasses.DetachedPatient = new UID("1.2.840.10008.3.1.2.1.4", UIDType.MetaSOPClass, "Detached Patient Management Meta SOP Class (Retired)", true);
            MetaSOPClasses.DetachedResults = new UID("1.2.840.10008.3.1.2.5.4", UIDType.MetaSOPClass, "Detached Results Management Meta SOP Class (Retired)", true);
            MetaSOPClasses.DetachedStudy = new UID("1.2.840.10008.3.1.2.5.5", UIDType.MetaSOPClass, "Detached Study Management Meta SOP Class (Retired)", true);
            MetaSOPClasses.BasicGrayscalePrint = new UID("1.2.840.10008.5.1.1.9", UIDType.MetaSOPClass, "Basic Grayscale Print Management Meta SOP Class", false);
            MetaSOPClasses.ReferencedGrayscalePrint = new UID("1.2.840.10008.5.1.1.9.1", UIDType.MetaSOPClass, "Referenced Grayscale Print Management Meta SOP Class (Retired)", true);
            MetaSOPClasses.BasicColorPrint = new UID("1.2.840.10008.5.1.1.18", UIDType.MetaSOPClass, "Basic Color Print Management Meta SOP Class", false);
            MetaSOPClasses.ReferencedColorPrint = new UID("1.2.840.10008.5.1.1.18.1", UIDType.MetaSOPClass, "Referenced Color Print Management Meta SOP Class (Retired)", true);
            MetaSOPClasses.PullStoredPrint = new UID("1.2.840.10008.5.1.1.32", UIDType.MetaSOPClass, "Pull Stored Print Management Meta SOP Class (Retired)", true);
            MetaSOPClasses.GeneralPurposeWorklist = new UID("1.2.840.10008.5.1.4.32", UIDType.MetaSOPClass, "General Purpose Worklist Management Meta SOP Class", false);
        }
        /// <summary>
        /// Obsolete makes each use of the field raise a compiler warning with this message.
        /// EditorBrowsableState.Advanced can hide the field from code completion in editors that
        /// honor the setting.
        /// </summary>
        [Obsolete("Retired UID - should not be used in new implementions"), EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID DetachedPatient = null;
        [Obsolete("Retired UID - should not be used in new implementions"), EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID DetachedResults = null;
        [Obsolete("Retired UID - should not be used in new implementions"), EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID DetachedStudy = null;
        /// <summary>
        /// This entry has no attribute, to match its retired flag of false.
        /// </summary>
        public static readonly UID BasicGrayscalePrint = null;
        [Obsolete("Retired UID - should not be used in new implementions"), EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID ReferencedGrayscalePrint = null;
        public static readonly UID BasicColorPrint = null;
        [Obsolete("Retired UID - should not be used in new implementions"), EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID ReferencedColorPrint = null;
        [Obsolete("Retired UID - should not be used in new implementions"), EditorBrowsable(EditorBrowsableState.Advanced)]
        public static readonly UID PullStoredPrint = null;
        public static readonly UID GeneralPurposeWorklist = null;
    }
}
