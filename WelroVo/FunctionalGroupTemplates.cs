/*
 * Builds fixed lookup tables that group Keyword values under a parent sequence keyword. A static
 * constructor fills two shared lists once. SequenceTemplates holds SharedEntry records, each with
 * a sequence keyword, a per-frame flag, an optional modality filter and its child PerFrameEntry
 * list. SliceKeywords holds a separate list of PerFrameEntry items. Callers can use
 * SharedEntry.MatchesModality to skip templates whose filter does not fit the current modality
 * string.
 */
using System.Collections.Generic;
using WelroVo.Enums;

internal static class FunctionalGroupTemplates
{
    /// <summary>
    /// Set once by the static constructor. The list keeps the order written there, and callers can
    /// reach and change both it and its entries.
    /// </summary>
    internal static List<SharedEntry> SequenceTemplates;
    /// <summary>
    /// Kept apart from SequenceTemplates because it has no parent sequence keyword.
    /// </summary>
    internal static List<PerFrameEntry> SliceKeywords;

    /// <summary>
    /// The runtime runs this once, before either static field is first read, so both lists are
    /// filled before any caller can see them.
    /// </summary>
    static FunctionalGroupTemplates()
    {
        // Only FrameContentSequence passes true for the per-frame flag. The four CT sequences pass
        // "CT" as the filter, so MatchesModality accepts them only for exactly "CT". Every other
        // template passes null and matches any modality. Each child here uses the one-keyword
        // constructor, so it is marked required.
        SequenceTemplates = new List<SharedEntry>
        {
            new SharedEntry(Keyword.PixelMeasuresSequence, false, null, new List<PerFrameEntry>
            {
                new PerFrameEntry(Keyword.PixelSpacing),
                new PerFrameEntry(Keyword.SliceThickness),
            }),
            new SharedEntry(Keyword.FrameContentSequence, true, null, new List<PerFrameEntry>
            {
                new PerFrameEntry(Keyword.FrameAcquisitionNumber),
                new PerFrameEntry(Keyword.FrameReferenceDateTime),
                new PerFrameEntry(Keyword.FrameAcquisitionDateTime),
                new PerFrameEntry(Keyword.FrameAcquisitionDuration),
                new PerFrameEntry(Keyword.CardiacCyclePosition),
                new PerFrameEntry(Keyword.RespiratoryCyclePosition),
                new PerFrameEntry(Keyword.DimensionIndexValues),
                new PerFrameEntry(Keyword.TemporalPositionIndex),
                new PerFrameEntry(Keyword.StackID),
                new PerFrameEntry(Keyword.InStackPositionNumber),
                new PerFrameEntry(Keyword.FrameComments),
                new PerFrameEntry(Keyword.FrameLabel),
            }),
            new SharedEntry(Keyword.PlanePositionSequence, false, null, new List<PerFrameEntry>
            {
                new PerFrameEntry(Keyword.ImagePositionPatient),
            }),
            new SharedEntry(Keyword.PlaneOrientationSequence, false, null, new List<PerFrameEntry>
            {
                new PerFrameEntry(Keyword.ImageOrientationPatient),
            }),
            new SharedEntry(Keyword.FrameAnatomySequence, false, null, new List<PerFrameEntry>
            {
                new PerFrameEntry(Keyword.FrameLaterality),
            }),
            new SharedEntry(Keyword.PixelValueTransformationSequence, false, null, new List<PerFrameEntry>
            {
                new PerFrameEntry(Keyword.RescaleIntercept),
                new PerFrameEntry(Keyword.RescaleSlope),
                new PerFrameEntry(Keyword.RescaleType),
            }),
            new SharedEntry(Keyword.FrameVOILUTSequence, false, null, new List<PerFrameEntry>
            {
                new PerFrameEntry(Keyword.WindowCenter),
                new PerFrameEntry(Keyword.WindowWidth),
                new PerFrameEntry(Keyword.WindowCenterWidthExplanation),
                new PerFrameEntry(Keyword.VOILUTFunction),
            }),
            new SharedEntry(Keyword.PatientOrientationInFrameSequence, false, null, new List<PerFrameEntry>
            {
                new PerFrameEntry(Keyword.PatientOrientation),
            }),
            new SharedEntry(Keyword.CTAcquisitionDetailsSequence, false, "CT", new List<PerFrameEntry>
            {
                new PerFrameEntry(Keyword.RotationDirection),
                new PerFrameEntry(Keyword.RevolutionTime),
                new PerFrameEntry(Keyword.SingleCollimationWidth),
                new PerFrameEntry(Keyword.TotalCollimationWidth),
                new PerFrameEntry(Keyword.TableHeight),
                new PerFrameEntry(Keyword.GantryDetectorTilt),
                new PerFrameEntry(Keyword.DataCollectionDiameter),
            }),
            new SharedEntry(Keyword.CTExposureSequence, false, "CT", new List<PerFrameEntry>
            {
                new PerFrameEntry(Keyword.ExposureTimeInms),
                new PerFrameEntry(Keyword.XRayTubeCurrentInmA),
                new PerFrameEntry(Keyword.ExposureInmAs),
                new PerFrameEntry(Keyword.ExposureModulationType),
                new PerFrameEntry(Keyword.EstimatedDoseSaving),
                new PerFrameEntry(Keyword.CTDIvol),
                new PerFrameEntry(Keyword.CTDIPhantomTypeCodeSequence),
            }),
            new SharedEntry(Keyword.CTReconstructionSequence, false, "CT", new List<PerFrameEntry>
            {
                new PerFrameEntry(Keyword.ReconstructionAlgorithm),
                new PerFrameEntry(Keyword.ConvolutionKernel),
                new PerFrameEntry(Keyword.ConvolutionKernelGroup),
                new PerFrameEntry(Keyword.ReconstructionDiameter),
                new PerFrameEntry(Keyword.ReconstructionFieldOfView),
                new PerFrameEntry(Keyword.ReconstructionPixelSpacing),
                new PerFrameEntry(Keyword.ReconstructionAngle),
                new PerFrameEntry(Keyword.ImageFilter),
            }),
            new SharedEntry(Keyword.CTXRayDetailsSequence, false, "CT", new List<PerFrameEntry>
            {
                new PerFrameEntry(Keyword.KVP),
                new PerFrameEntry(Keyword.FocalSpots),
                new PerFrameEntry(Keyword.FilterType),
                new PerFrameEntry(Keyword.FilterMaterial),
                new PerFrameEntry(Keyword.CalciumScoringMassFactorPatient),
                new PerFrameEntry(Keyword.CalciumScoringMassFactorDevice),
                new PerFrameEntry(Keyword.EnergyWeightingFactor),
            }),
        };
        // The one-keyword constructor sets both PrimaryKeyword and ContextKeyword to SliceLocation
        // and marks the entry required.
        SliceKeywords = new List<PerFrameEntry>
        {
            new PerFrameEntry(Keyword.SliceLocation),
        };
    }

    /// <summary>
    /// Pairs a primary keyword with a context keyword and a required flag. The setters are private,
    /// so the values are fixed once the constructor returns.
    /// </summary>
    internal class PerFrameEntry
    {
        private Keyword primaryKeyword;
        private Keyword contextKeyword;
        private bool isRequired;

        public Keyword PrimaryKeyword
        {
            get { return primaryKeyword; }
            private set { primaryKeyword = value; }
        }

        public Keyword ContextKeyword
        {
            get { return contextKeyword; }
            private set { contextKeyword = value; }
        }

        public bool IsRequired
        {
            get { return isRequired; }
            private set { isRequired = value; }
        }

        /// <summary>
        /// Uses the same keyword for primary and context and always sets IsRequired to true. Every
        /// entry built in this class goes through this constructor.
        /// </summary>
        public PerFrameEntry(Keyword keyword)
        {
            ContextKeyword = keyword;
            PrimaryKeyword = keyword;
            IsRequired = true;
        }

        /// <summary>
        /// Lets the context keyword differ from the primary keyword and lets the caller choose
        /// whether the entry is required. No template in this class calls it.
        /// </summary>
        public PerFrameEntry(Keyword primary, Keyword context, bool required)
        {
            ContextKeyword = context;
            PrimaryKeyword = primary;
            IsRequired = required;
        }
    }

    /// <summary>
    /// Describes one parent sequence with its child keyword entries. KeywordEntries is a public
    /// field that callers can replace or change, while the other values have private setters.
    /// </summary>
    internal class SharedEntry
    {
        private Keyword sequenceKeyword;
        private bool isPerFrame;
        private string modality;
        /// <summary>
        /// The constructor always overwrites this empty-list initializer with its entries argument.
        /// If a caller passes null, the field ends up null rather than empty.
        /// </summary>
        public List<PerFrameEntry> KeywordEntries = new List<PerFrameEntry>();

        public Keyword SequenceKeyword
        {
            get { return sequenceKeyword; }
            private set { sequenceKeyword = value; }
        }

        public bool IsPerFrame
        {
            get { return isPerFrame; }
            private set { isPerFrame = value; }
        }

        public string Modality
        {
            get { return modality; }
            private set { modality = value; }
        }

        /// <summary>
        /// The list is stored by reference and not copied, so later changes to the caller's list
        /// show through KeywordEntries.
        /// </summary>
        public SharedEntry(Keyword sequence, bool perFrame, string modalityFilter, List<PerFrameEntry> entries)
        {
            SequenceKeyword = sequence;
            KeywordEntries = entries;
            IsPerFrame = perFrame;
            Modality = modalityFilter;
        }

        /// <summary>
        /// A null Modality matches any input, including null. Otherwise the string == operator
        /// compares ordinally and is case sensitive. For example, with Modality "CT", the input
        /// "CT" gives true, while "ct" or null gives false.
        /// </summary>
        internal bool MatchesModality(string modalityName)
        {
            if (Modality != null)
                return Modality == modalityName;
            return true;
        }
    }
}
