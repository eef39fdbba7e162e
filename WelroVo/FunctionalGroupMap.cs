/*
 * Builds a fixed lookup table that pairs each DICOM functional group sequence keyword with the
 * attribute keywords it contains, plus a separate one-item list for slice location. The static
 * constructor fills both lists once, before the class's static fields are first used. Each
 * SequenceRule carries a required flag and an optional modality, and MatchesModality lets a caller
 * skip rules tied to another modality. Each KeywordItem carries a primary keyword, a secondary
 * keyword and its own required flag.
 */
using WelroVo.Enums;
using System.Collections.Generic;

internal static class FunctionalGroupMap
{
    /// <summary>
    /// Entries follow the order of the Add calls below. Only the FrameContentSequence rule is
    /// marked required, and only the four CT rules name a modality.
    /// </summary>
    internal static List<SequenceRule> SequenceRules;
    internal static List<KeywordItem> SliceLocationKeywords;

    static FunctionalGroupMap()
    {
        // Every item here uses the one-argument KeywordItem constructor, so each listed attribute
        // is required and its secondary keyword equals its primary one.
        SequenceRules = new List<SequenceRule>();
        SequenceRules.Add(new SequenceRule(Keyword.PixelMeasuresSequence, false, null, new List<KeywordItem> { new KeywordItem(Keyword.PixelSpacing), new KeywordItem(Keyword.SliceThickness) }));
        SequenceRules.Add(new SequenceRule(Keyword.FrameContentSequence, true, null, new List<KeywordItem> { new KeywordItem(Keyword.FrameAcquisitionNumber), new KeywordItem(Keyword.FrameReferenceDateTime), new KeywordItem(Keyword.FrameAcquisitionDateTime), new KeywordItem(Keyword.FrameAcquisitionDuration), new KeywordItem(Keyword.CardiacCyclePosition), new KeywordItem(Keyword.RespiratoryCyclePosition), new KeywordItem(Keyword.DimensionIndexValues), new KeywordItem(Keyword.TemporalPositionIndex), new KeywordItem(Keyword.StackID), new KeywordItem(Keyword.InStackPositionNumber), new KeywordItem(Keyword.FrameComments), new KeywordItem(Keyword.FrameLabel) }));
        SequenceRules.Add(new SequenceRule(Keyword.PlanePositionSequence, false, null, new List<KeywordItem> { new KeywordItem(Keyword.ImagePositionPatient) }));
        SequenceRules.Add(new SequenceRule(Keyword.PlaneOrientationSequence, false, null, new List<KeywordItem> { new KeywordItem(Keyword.ImageOrientationPatient) }));
        SequenceRules.Add(new SequenceRule(Keyword.FrameAnatomySequence, false, null, new List<KeywordItem> { new KeywordItem(Keyword.FrameLaterality) }));
        SequenceRules.Add(new SequenceRule(Keyword.PixelValueTransformationSequence, false, null, new List<KeywordItem> { new KeywordItem(Keyword.RescaleIntercept), new KeywordItem(Keyword.RescaleSlope), new KeywordItem(Keyword.RescaleType) }));
        SequenceRules.Add(new SequenceRule(Keyword.FrameVOILUTSequence, false, null, new List<KeywordItem> { new KeywordItem(Keyword.WindowCenter), new KeywordItem(Keyword.WindowWidth), new KeywordItem(Keyword.WindowCenterWidthExplanation), new KeywordItem(Keyword.VOILUTFunction) }));
        SequenceRules.Add(new SequenceRule(Keyword.PatientOrientationInFrameSequence, false, null, new List<KeywordItem> { new KeywordItem(Keyword.PatientOrientation) }));
        // The "CT" string limits this rule and the next three to CT, and MatchesModality compares
        // it case-sensitively.
        SequenceRules.Add(new SequenceRule(Keyword.CTAcquisitionDetailsSequence, false, "CT", new List<KeywordItem> { new KeywordItem(Keyword.RotationDirection), new KeywordItem(Keyword.RevolutionTime), new KeywordItem(Keyword.SingleCollimationWidth), new KeywordItem(Keyword.TotalCollimationWidth), new KeywordItem(Keyword.TableHeight), new KeywordItem(Keyword.GantryDetectorTilt), new KeywordItem(Keyword.DataCollectionDiameter) }));
        SequenceRules.Add(new SequenceRule(Keyword.CTExposureSequence, false, "CT", new List<KeywordItem> { new KeywordItem(Keyword.ExposureTimeInms), new KeywordItem(Keyword.XRayTubeCurrentInmA), new KeywordItem(Keyword.ExposureInmAs), new KeywordItem(Keyword.ExposureModulationType), new KeywordItem(Keyword.EstimatedDoseSaving), new KeywordItem(Keyword.CTDIvol), new KeywordItem(Keyword.CTDIPhantomTypeCodeSequence) }));
        SequenceRules.Add(new SequenceRule(Keyword.CTReconstructionSequence, false, "CT", new List<KeywordItem> { new KeywordItem(Keyword.ReconstructionAlgorithm), new KeywordItem(Keyword.ConvolutionKernel), new KeywordItem(Keyword.ConvolutionKernelGroup), new KeywordItem(Keyword.ReconstructionDiameter), new KeywordItem(Keyword.ReconstructionFieldOfView), new KeywordItem(Keyword.ReconstructionPixelSpacing), new KeywordItem(Keyword.ReconstructionAngle), new KeywordItem(Keyword.ImageFilter) }));
        SequenceRules.Add(new SequenceRule(Keyword.CTXRayDetailsSequence, false, "CT", new List<KeywordItem> { new KeywordItem(Keyword.KVP), new KeywordItem(Keyword.FocalSpots), new KeywordItem(Keyword.FilterType), new KeywordItem(Keyword.FilterMaterial), new KeywordItem(Keyword.CalciumScoringMassFactorPatient), new KeywordItem(Keyword.CalciumScoringMassFactorDevice), new KeywordItem(Keyword.EnergyWeightingFactor) }));
        // Unlike SequenceRules, this list names attributes without any enclosing sequence keyword.
        SliceLocationKeywords = new List<KeywordItem>();
        SliceLocationKeywords.Add(new KeywordItem(Keyword.SliceLocation));
    }

    /// <summary>
    /// The fields are private and readonly, and the class offers only accessor methods, so an item
    /// cannot change after construction.
    /// </summary>
    internal class KeywordItem
    {
        private readonly Keyword keyword;
        private readonly Keyword secondaryKeyword;
        private readonly bool isRequired;

        /// <summary>
        /// Shorthand constructor: the secondary keyword is set to the primary one and the item is
        /// required. For example, new KeywordItem(Keyword.KVP) yields KVP, KVP and true.
        /// </summary>
        public KeywordItem(Keyword keyword)
        {
            this.secondaryKeyword = keyword;
            this.keyword = keyword;
            this.isRequired = true;
        }

        /// <summary>
        /// Lets a caller give a distinct secondary keyword and mark the item optional. No rule in
        /// this table uses it.
        /// </summary>
        public KeywordItem(Keyword keyword, Keyword secondaryKeyword, bool isRequired)
        {
            this.secondaryKeyword = secondaryKeyword;
            this.keyword = keyword;
            this.isRequired = isRequired;
        }

        public Keyword Keyword()
        {
            return this.keyword;
        }

        public Keyword SecondaryKeyword()
        {
            return this.secondaryKeyword;
        }

        public bool IsRequired()
        {
            return this.isRequired;
        }
    }

    internal class SequenceRule
    {
        private readonly Keyword sequenceKeyword;
        /// <summary>
        /// The constructor replaces this empty list with the caller's list reference, not a copy.
        /// Later edits to that list show up through Items.
        /// </summary>
        public List<KeywordItem> Items = new List<KeywordItem>();
        private readonly bool isRequired;
        private readonly string modality;

        public SequenceRule(Keyword sequenceKeyword, bool isRequired, string modality, List<KeywordItem> items)
        {
            this.sequenceKeyword = sequenceKeyword;
            this.Items = items;
            this.isRequired = isRequired;
            this.modality = modality;
        }

        public Keyword SequenceKeyword()
        {
            return this.sequenceKeyword;
        }

        public bool IsRequired()
        {
            return this.isRequired;
        }

        public string Modality()
        {
            return this.modality;
        }

        /// <summary>
        /// A rule with a null modality matches every input, including null. Otherwise only an
        /// exact, case-sensitive string match counts. For a CT rule, "CT" returns true, while "MR",
        /// "ct" and null return false.
        /// </summary>
        internal bool MatchesModality(string modality)
        {
            if (this.Modality() != null)
            {
                return (this.Modality() == modality);
            }
            return true;
        }
    }
}
