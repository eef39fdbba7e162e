/*
 * Derives pixel geometry and value-mapping facts from a DICOM data set: bits per sample, planes,
 * frame sizes in bits and bytes, frame count, and rescale slope and intercept. Most numeric
 * properties read through GetAttributeValueOr, which substitutes a default when an attribute is
 * absent or empty, so defaults chain from one property to the next. Functional group lookups try
 * the shared functional groups first and then the per-frame item for a 1-based frame number, and
 * FindAttribute and the rescale helper build on that search.
 */
using System;
using System.Collections.Generic;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
    {
        /// <summary>
        /// An absent CommandDataSetType yields the default 257, so this is true only when the
        /// attribute holds some other value.
        /// </summary>
        internal bool DataSetPresent => GetAttributeValueOr(Keyword.CommandDataSetType, 257) != 257;

        internal int Bytes
        {
            // Rounds bits up to whole bytes, e.g. 12 bits gives (12+7)/8 = 2.
            get { return (BitsAllocated + 7) / 8; }
        }

        /// <summary>
        /// True only when "422" is found after the first character of the photometric
        /// interpretation, since IndexOf must return more than 0.
        /// </summary>
        internal bool ShouldBe422 => EffectivePhotometricInterpretation.IndexOf("422") > 0;

        /// <summary>
        /// Counts bits rather than bytes: 512 columns x 512 rows x 1 plane x 16 bits gives
        /// 4,194,304.
        /// </summary>
        internal uint BasicExpandedFrameLengthInBits =>
            (uint)(GetAttributeByKeyword(Keyword.Columns).GetFirstInt16() * GetAttributeByKeyword(Keyword.Rows).GetFirstInt16() * Planes * BitsAllocated);

        internal uint ExpandedLengthFor(PixelRequest request)
        {
            // Width and height come from the request rather than from Rows and Columns, so the
            // length follows the requested size.
            var size = request.GetSize(this);
            return (uint)(size.Width * size.Height * Planes * ((BitsAllocated + 7) / 8));
        }

        internal uint ExpandedFrameLength
        {
            get
            {
                return (uint)(GetAttributeByKeyword(Keyword.Columns).GetFirstInt16() * GetAttributeByKeyword(Keyword.Rows).GetFirstInt16() * Planes * ((BitsAllocated + 7) / 8));
            }
        }

        internal uint NativeFrameLength
        {
            get
            {
                // A 4:2:2 frame takes two thirds of the expanded size: 100x100 with 3 planes of 8
                // bits expands to 30000 bytes and is stored in 20000.
                if (ShouldBe422) return ExpandedFrameLength * 2 / 3;
                return ExpandedFrameLength;
            }
        }

        internal int FrameCount
        {
            get
            {
                DicomAttribute count = null;
                try
                {
                    // Only a positive cached value is reused; zero means the count has not been
                    // read yet.
                    if (CachedFrameCount > 0) return CachedFrameCount;
                    count = GetAttributeByKeyword(Keyword.NumberOfFrames);
                    // Math.Max turns a zero or negative count into 1. If parsing throws, the catch
                    // returns 1 without caching it.
                    if (count.ExistsWithValue) CachedFrameCount = Math.Max(1, int.Parse(count.String));
                    else CachedFrameCount = 1;
                    return CachedFrameCount;
                }
                catch { return 1; }
            }
            set
            {
                // NumberOfFrames is written only for a multi-frame value or when the set was
                // already multi-frame. Setting 1 on a single-frame set leaves the attribute
                // untouched, though the cache is always updated.
                if (value > 1 || CachedFrameCount > 1) SetString(Keyword.NumberOfFrames, value.ToString());
                CachedFrameCount = value;
            }
        }

        internal int BitsAllocated
        {
            get
            {
                // Without BitsAllocated, BitsStored is rounded up to a multiple of 8 (12 becomes
                // 16). With neither attribute the result is 8. The Treat24BitsAs8 setting turns 24
                // into 8.
                int b = (GetAttributeValueOr(Keyword.BitsStored, 8) + 7) / 8 * 8, r = GetAttributeValueOr(Keyword.BitsAllocated, b);
                if (r == 24 && DicomGlobal.GetRegWord("Treat24BitsAs8", 0) > 0)
                {
                    Logger.Log(null, LogLevel.L_WARN, "Treating 24 bit bpp as 8");
                    r = 8;
                }
                return r;
            }
        }

        internal int BitsStored
        {
            get { return GetAttributeValueOr(Keyword.BitsStored, BitsAllocated); }
        }

        internal int HighBit
        {
            get { return GetAttributeValueOr(Keyword.HighBit, BitsAllocated - 1); }
        }

        public DicomDataSet FunctionalGroupDataSet(int FunctionalGroup, int FunctionalElement, int Frame)
        {
            DicomDataSetCollection pftgs = null, sfgs = null;
            DicomDataSet rs = null;
            // A macro found in the shared groups returns that sequence's first item for every
            // frame.
            if (this[Keyword.SharedFunctionalGroupsSequence].ExistsWithValue)
            {
                sfgs = this[Keyword.SharedFunctionalGroupsSequence].Value as DicomDataSetCollection;
                if (sfgs.Count > 0 && sfgs[0][FunctionalGroup, FunctionalElement].Exists)
                    rs = (sfgs[0][FunctionalGroup, FunctionalElement].Value as DicomDataSetCollection)[0];
            }
            if (rs != null) return rs;
            if (!this[Keyword.PerFrameFunctionalGroupsSequence].ExistsWithValue) return rs;
            pftgs = this[Keyword.PerFrameFunctionalGroupsSequence].Value as DicomDataSetCollection;
            // Frame is 1-based. When it exceeds the number of per-frame items, the setting
            // chooses: 0 throws, 1 returns null, and 2 falls back to the first item.
            if (pftgs.Count < Frame)
            {
                switch (DicomGlobal.GetRegWord("MissingPerFrameFunctionalGroupHandling", 0))
                {
                    case 0: throw new DicomException(713, Frame);
                    case 1: return null;
                    case 2: Frame = 1; break;
                }
            }
            var item = pftgs[Frame - 1];
            if (item[FunctionalGroup, FunctionalElement].Exists) rs = (item[FunctionalGroup, FunctionalElement].Value as DicomDataSetCollection)[0];
            return rs;
        }

        public DicomDataSet FunctionalGroupDataSet(Keyword Macro, int Frame)
        {
            return FunctionalGroupDataSet((int)DicomGlobal.GetGroup(Macro), (int)DicomGlobal.GetElement(Macro), Frame);
        }

        public DicomAttribute FunctionalGroupOrRootLevelAttribute(Keyword FunctionalAttribute, int Frame, Keyword keyword)
        {
            var d = FunctionalGroupDataSet(FunctionalAttribute, Frame);
            if (d != null) return d[keyword];
            // Unlike the numeric overload below, which returns null, this one returns
            // DicomAttribute.CachedAttribute when the root attribute has no value.
            return this[keyword].ExistsWithValue ? this[keyword] : DicomAttribute.CachedAttribute;
        }

        public DicomAttribute FunctionalGroupOrRootLevelAttribute(int FunctionalGroup, int FunctionalElement, int Frame, int Group, int Element)
        {
            var d = FunctionalGroupDataSet(FunctionalGroup, FunctionalElement, Frame);
            if (d != null) return d[Group, Element];
            return this[Group, Element].ExistsWithValue ? this[Group, Element] : null;
        }

        public DicomAttribute FindAttribute(Keyword Macro, Keyword Item, int Frame)
        {
            DicomDataSet t;
            // Checks the root level first, and mere existence suffices. This is the reverse of the
            // order used by FunctionalGroupOrRootLevelAttribute.
            if (this[Item].Exists) return this[Item];
            t = FunctionalGroupDataSet(Macro, Frame);
            if (t != null) return t[Item];
            return DicomAttribute.CachedAttribute;
        }

        internal void GetRescaleSlopeAndIntercept(out float slope, out float intercept, bool adjustPet, int frame)
        {
            DicomAttribute interceptAttribute, slopeAttribute;

            slope = 1f;
            intercept = 0f;
            // Non-monochrome images keep the identity mapping of slope 1 and intercept 0.
            if (!IsMonochrome()) return;
            try
            {
                interceptAttribute = FindAttribute(Keyword.PixelValueTransformationSequence, Keyword.RescaleIntercept, frame);
                // A parse failure is swallowed and the default stays in place.
                if (interceptAttribute.ExistsWithValue) intercept = DicomUtilities.ParseFloat(interceptAttribute.String);
            }
            catch { }
            try
            {
                slopeAttribute = FindAttribute(Keyword.PixelValueTransformationSequence, Keyword.RescaleSlope, frame);
                if (slopeAttribute.ExistsWithValue) slope = DicomUtilities.ParseFloat(slopeAttribute.String);
            }
            catch { }
            // A zero slope would flatten every value, so it becomes 1.
            if (slope == 0) slope = 1f;
            if (!adjustPet) return;
            // The PET adjustment applies only when asked for, the slope is below 0.01, the SOP
            // class is PET, and ForcePetRescale is 0. For example, a slope of 0.005 then becomes 1
            // and the intercept 0.1.
            if (!(slope < .01f)) return;
            if (!DicomUtilities.IsPositronEmissionSop(SOPClass)) return;
            if (DicomGlobal.GetRegWord("ForcePetRescale", 0) != 0) return;
            slope = 1f;
            intercept = 0.1f;
        }

        internal int Planes
        {
            get
            {
                // Only the low four bits of SamplesPerPixel are kept. RGB and YBR interpretations
                // force 3 regardless.
                int r = GetAttributeValueOr(Keyword.SamplesPerPixel, 1) & 15;
                if (EffectivePhotometricInterpretation.StartsWith("RGB") || EffectivePhotometricInterpretation.StartsWith("YBR")) r = 3;
                return r;
            }
        }

        internal int PixelRepresentation { get { return GetAttributeValueOr(Keyword.PixelRepresentation, 0); } }

        internal int PlanarConfig
        {
            get
            {
                // Single-plane data always reports 0. Otherwise any positive PlanarConfiguration
                // is reported as 1.
                if (Planes == 1) return 0;
                return GetAttributeValueOr(Keyword.PlanarConfiguration, 0) > 0 ? 1 : 0;
            }
        }

        internal int GetAttributeValueOr(Keyword keyword, int defaultValue)
        {
            var attribute = GetAttributeByKeyword(keyword);
            // The value is read as the first unsigned 16-bit value and widened to int.
            return !attribute.ExistsWithValue ? defaultValue : attribute.GetFirstUInt16();
        }

        #region "PI related"
        /// <summary>
        /// Uses the pixel data's own view of the uncompressed interpretation when pixel data is
        /// present, otherwise the effective interpretation.
        /// </summary>
        public string UncompressedPI => Pixels != null ? Pixels.GetUncompressedPhotometricInterpretation(this) : EffectivePhotometricInterpretation;
        #endregion "PI related"
    }
}
