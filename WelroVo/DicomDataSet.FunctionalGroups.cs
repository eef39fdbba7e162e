/*
 * Derives pixel-format properties (photometric interpretation, planes, bit depths, planar
 * configuration, frame count, rescale) from the dataset's attributes, using defaults when they are
 * absent, and finds the functional group items for a frame. FunctionalGroupDataSet checks the
 * Shared Functional Groups sequence (5200,9229) first, then the Per-Frame sequence (5200,9230) for
 * the requested frame. The attribute lookups built on it differ in whether the root-level value or
 * the functional group value takes precedence. Settings read through DicomGlobal.GetRegWord change
 * the handling of missing frames, 24-bit allocation and PET rescale values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net.Http;
using WelroVo.Internal;

using WelroVo.Enums;
using System.ServiceModel;

namespace WelroVo
{
    /// <summary>
    /// Class representing a collection of DICOM elements
    /// </summary>
	public partial class DicomDataSet : IEnumerable<DicomAttribute>, System.IDisposable
	{
        /// <summary>
        /// Falls back to "MONOCHROME2" when the attribute is missing or empty, so Planes and
        /// PlanarConfig always have a value to test.
        /// </summary>
        internal string EffectivePhotometricInterpretation
        {
            get
            {
                DicomAttribute da = GetAttributeByKeyword(Keyword.PhotometricInterpretation);
                if (da.ExistsWithValue)
                    return da.String;
                return "MONOCHROME2";
            }
        }
        public string UncompressedPI
        {
            get
            {
                // When pixel data is attached, the pixel object reports the interpretation for
                // this dataset, which may differ from the attribute value.
                if (Pixels != null)
                    return Pixels.GetPhotometricInterpretation(this);

                return EffectivePhotometricInterpretation;
            }
        }

        /// <summary>
        /// Gets the number of planes per frame
        /// </summary>
        internal int Planes
        {
            get
            {
                // Samples Per Pixel is masked to its low four bits, so 17 gives 1, and it defaults
                // to 1 when missing. Any RGB or YBR interpretation then forces 3, whatever the
                // attribute says.
                int retval = GetIntOrDefault(Keyword.SamplesPerPixel, 1) & 0xf;
                if (EffectivePhotometricInterpretation.StartsWith("RGB") || EffectivePhotometricInterpretation.StartsWith("YBR"))
                    retval = 3;

                return retval;
            }
        }

        /// <summary>
        /// Get the Functional Group dataset
        /// </summary>
        /// <param name="FunctionalGroup">group for functional classification</param>
        /// <param name="FunctionalElement">element for functional classification</param>
        /// <param name="Frame">frame number, starting at 1</param>
        /// <returns>functional group dataset</returns>
        public DicomDataSet FunctionalGroupDataSet(int FunctionalGroup, int FunctionalElement, int Frame)
        {
            DicomDataSet result = null;
            // Only the first item of the shared sequence is searched, and the result is the first
            // item of the requested macro's sequence within it.
            if (this[0x5200, 0x9229].ExistsWithValue)//shared
            {
                var sharedFGS = this[0x5200, 0x9229].Value as DicomDataSetCollection;
                if (sharedFGS != null && sharedFGS.Count > 0)
                {
                    //group of shared FGS
                    DicomDataSet dsParentOfGroup = sharedFGS[0];
                    if (dsParentOfGroup[FunctionalGroup, FunctionalElement].Exists)
                    {
                        var g = dsParentOfGroup[FunctionalGroup, FunctionalElement].Value as DicomDataSetCollection;
                        result = g == null ? null : g.FirstOrDefault();
                    }
                }
            }
            // A shared match wins, so the Frame argument is ignored for macros found in the shared
            // group.
            if (result != null) return result;

            if (!this[0x5200, 0x9230].ExistsWithValue) return null;
            var perFrameFGS = this[0x5200, 0x9230].Value as DicomDataSetCollection;
            if (perFrameFGS == null) return null;

            // The requested frame is past the last per-frame item. Setting 0 (the default) throws
            // error 713, setting 1 returns Empty, and setting 2 reads frame 1's item instead.
            if (perFrameFGS.Count < Frame)
            {
                switch (DicomGlobal.GetRegWord("MissingPerFrameFunctionalGroupHandling", 0))
                {
                    case 0:
                        throw new DicomException(713, Frame);
                    case 1:
                        return Empty;
                    case 2:
                        Frame = 1;
                        break;
                }
            }
            // Frame is 1-based, so frame 3 reads item index 2.
            var d = perFrameFGS[Frame - 1];
            if (d[FunctionalGroup, FunctionalElement].Exists)
            {
                var dd = d[FunctionalGroup, FunctionalElement].Value as DicomDataSetCollection;
                if (dd == null) return null;
                DicomDataSet ddd = dd.FirstOrDefault();
                return ddd;
            }
            return null;
        }

        /// <summary>
        /// Get the Functional Group dataset
        /// </summary>
        /// <param name="Macro">keyword for the group for functional classification</param>
        /// <param name="Frame">frame number, starting at 1</param>
        /// <returns>functional group dataset</returns>
        public DicomDataSet FunctionalGroupDataSet(Keyword Macro, int Frame)
        {
            return FunctionalGroupDataSet(
                DicomGlobal.KeywordGroup(Macro), DicomGlobal.KeywordElement(Macro), Frame);
        }

        /// <summary>
        /// When a functional group item is found, its attribute is returned even if it is absent
        /// there, and the root is not consulted. The root value is used only when there is no item,
        /// and DefaultAttribute is returned when neither applies.
        /// </summary>
        public DicomAttribute FunctionalGroupOrRootLevelAttribute(Keyword FunctionalAttribute, int Frame, Keyword keyword)
        {
            DicomDataSet ds = FunctionalGroupDataSet(FunctionalAttribute, Frame);
            if (ds != null)
                return ds[keyword];
            if (this[keyword].ExistsWithValue)
                return this[keyword];
            return DicomAttribute.DefaultAttribute;
        }

        /// <summary>
        /// Uses the same lookup order as the keyword overload, but returns null rather than
        /// DefaultAttribute when nothing is found.
        /// </summary>
        public DicomAttribute FunctionalGroupOrRootLevelAttribute(int FunctionalGroup, int FunctionalElement, int Frame, int Group, int Element)
        {
            DicomDataSet ds = FunctionalGroupDataSet(FunctionalGroup, FunctionalElement, Frame);
            if (ds != null)
                return ds[Group, Element];
            if (this[Group, Element].ExistsWithValue)
                return this[Group, Element];
            return null;
        }

        /// <summary>
        /// Uses the opposite order to FunctionalGroupOrRootLevelAttribute. A root-level attribute
        /// that exists, even with no value, takes precedence over the functional group.
        /// </summary>
        public DicomAttribute FindAttribute(Keyword Macro, Keyword Item, int Frame)
        {
            if (this[Item].Exists)
                return this[Item];
            DicomDataSet ds = FunctionalGroupDataSet(Macro, Frame);
            if (ds != null)
                return ds[Item];
            return DicomAttribute.DefaultAttribute;
        }

        internal int CalculatedFrameCount
        {
            get
            {
                try
                {
                    // For MPEG syntaxes, the value returned is CachedFrameCount as it stands after
                    // GetFrameDecompressor is called for frame 1.
                    if (DicomHelpers.IsMpegSyntax(OriginalTS))
                    {
                        GetFrameDecompressor(OriginalTS, 1, false);
                    }
                    else
                    {
                        DicomAttribute da = GetAttributeByKeyword(Keyword.NumberOfFrames);
                        // A Number Of Frames of "0" gives 1. Any exception, such as a non-numeric
                        // string, makes the property return 1.
                        CachedFrameCount = da.ExistsWithValue ? Math.Max(1, int.Parse(da.String)) : 1;
                    }
                    return CachedFrameCount;
                }
                catch { return 1; }
            }
        }

        internal int BitsAllocated
        {
            get
            {
                // The default is Bits Stored rounded up to a multiple of 8, so 12 gives (12+7)/8*8
                // = 16. Without Bits Stored, the default is 8.
                int bb = (GetIntOrDefault(Keyword.BitsStored, 8) + 7) / 8 * 8;
                int retval = GetIntOrDefault(Keyword.BitsAllocated, bb);
                if (retval == 24 && DicomGlobal.GetRegWord("Treat24BitsAs8", 0) > 0)
                {
                    Logger.LogMessage(null, LogLevel.L_WARN, "Treating 24 bit bpp as 8");
                    retval = 8;
                }
                return retval;
            }
        }
        internal int BitsStored
        {
            get
            {
                // BitsAllocated only reads the Bits Stored attribute, not this property, so the
                // two defaults do not recurse.
                return GetIntOrDefault(Keyword.BitsStored, BitsAllocated);
            }
        }
        internal int HighBit
        {
            get
            {
                // The default is the top bit of the allocation, so 16 bits allocated gives 15.
                return GetIntOrDefault(Keyword.HighBit, BitsAllocated - 1);
            }
        }
        internal int PixelRepresentation
        {
            get
            {
                return GetIntOrDefault(Keyword.PixelRepresentation, 0);
            }
        }
        internal int PlanarConfig
        {
            get
            {
                // A single plane always reports 0, and otherwise any positive Planar Configuration
                // value becomes 1.
                if (Planes == 1)
                    return 0;
                return GetIntOrDefault(Keyword.PlanarConfiguration, 0)>0?1:0;
            }
        }


        /// <summary>
        /// Every present value is read with ReadUInt16, and notPresent is used only when the
        /// attribute is missing or empty.
        /// </summary>
        internal int GetIntOrDefault(Keyword Item, int notPresent)
        {
            DicomAttribute da = GetAttributeByKeyword(Item);
            if (da.ExistsWithValue)
                return da.ReadUInt16();

            return notPresent;
        }

        /// <summary>
        /// The outputs start at identity (slope 1, intercept 0), and only monochrome images read
        /// values. Each read has its own try block, so an unparsable intercept is logged and the
        /// slope is still read.
        /// </summary>
        internal void GetRescaleSlopeAndIntercept(out float slope, out float intercept, bool checkPet, int frame)
        {
            slope = 1.0f;
            intercept = 0.0f;

            if (!IsMonochrome())
                return;

            try
            {
                // FindAttribute prefers a root-level Rescale value over the Pixel Value
                // Transformation macro for the frame.
                DicomAttribute da = FindAttribute(Keyword.PixelValueTransformationSequence, Keyword.RescaleIntercept, frame);
                if (da.ExistsWithValue)
                    intercept = DicomHelpers.ParseFloatInvariant(da.String);
            }
            catch (Exception ex) { Logger.LogException(null, ex, "Error getting offset"); }

            try
            {
                DicomAttribute da = FindAttribute(Keyword.PixelValueTransformationSequence, Keyword.RescaleSlope, frame);
                if (da.ExistsWithValue)
                    slope = DicomHelpers.ParseFloatInvariant(da.String);
            }
            catch (Exception ex) { Logger.LogException(null, ex, "Error getting slope"); }

            // A zero slope would map every pixel to the intercept, so it is replaced with 1.
            if (slope == 0.0)
                slope = 1.0f;

            // For PET image classes, when checkPet is set, the slope is below 0.01 and
            // ForcePetRescale is 0, the values are replaced with slope 1 and intercept 0.1.
            if (checkPet && slope < 0.01f && DicomHelpers.IsPetImageClass(SOPClass)
                && DicomGlobal.GetRegWord("ForcePetRescale", 0) == 0)
            {
                slope = 1.0f;
                intercept = 0.1f;
            }
        }
    }
}
