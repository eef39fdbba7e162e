/*
 * Part of the dataset class that chooses a drawing mode from the photometric interpretation and
 * sample size, decides which read exceptions may be ignored, builds pixel requests through a frame
 * decompressor, and splits multi-frame datasets into frame subsets. FrameSubSet and FrameSubSets
 * both go through BuildFrameSubSet. That method clones the dataset and keeps only the chosen
 * frames' per-frame functional groups. It assigns a new instance UID, records contributing
 * equipment and replaces the pixel data with a subset of the source frames. FrameSubSets runs one
 * single-frame build per distinct frame in parallel and returns the results in ascending frame
 * order.
 */
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Internal;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;

namespace WelroVo
{
    /// <summary>
    /// DicomDataSet class
    /// </summary>
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, System.IDisposable
    {
        /// <summary>
        /// Named interpretations are matched first, then any other value starting with "YBR", then
        /// monochrome by sample size; for example RGB with Bytes 2 gives RGB16, while RGB with
        /// Bytes 3 gives UNCHANGED.
        /// </summary>
        internal DrawType DetermineDrawType()
        {
            var pi = UncompressedPI;
            var bytes = Bytes;
            switch (pi)
            {
                case "RGB":
                    if (bytes == 1)
                        return DrawType.RGB;
                    if (bytes == 2)
                        return DrawType.RGB16;
                    return DrawType.UNCHANGED;
                case "BGR":
                    return DrawType.BGR;
                case "YBR_RCT":
                    return DrawType.YBR_RCT;
                case "YBR_ICT":
                    return DrawType.YBR_ICT;
                case "PALETTE COLOR":
                    if (bytes == 1)
                        return DrawType.PALETTE8;
                    if (bytes == 2)
                        return DrawType.PALETTE16;
                    return DrawType.UNCHANGED;
            }

            // Only values not matched by the switch reach this check, so a value such as
            // "YBR_FULL" maps to YBR.
            if (pi.StartsWith("YBR"))
                return DrawType.YBR;

            if (IsMonochrome())
            {
                // When HasValidBitsAllocated holds, BitsAllocated alone decides and Bytes is
                // ignored: 1 gives MONO8 and any other value gives MONO32.
                if (HasValidBitsAllocated())
                    return BitsAllocated == 1 ? DrawType.MONO8 : DrawType.MONO32;
                if (bytes == 1)
                    return DrawType.MONO8;
                if (bytes == 2)
                    return DrawType.MONO16;
                if (bytes == 4)
                    return DrawType.MONO32;
            }

            // Non-monochrome data, or monochrome with Bytes other than 1, 2 or 4, ends here.
            return DrawType.UNCHANGED;
        }

        /// <summary>
        /// The result is an OR of several tests. A DicomException code listed in IgnoreExceptions
        /// counts, as does code 0x3A when the codec supports random access or pixel data has a
        /// value. So does code 0x1BC when data after the pixels may be skipped.
        /// </summary>
        private bool ShouldIgnoreException(DataElementCodec behaviours, Exception ex = null)
        {
            bool ignore = false;
            var dex = ex as DicomException;
            if (dex != null)
            {
                if (behaviours.GetReadBehaviours().IgnoreExceptions != null)
                    ignore |= behaviours.GetReadBehaviours().IgnoreExceptions.Any(c => c == dex.Code);
                ignore |= (dex.Code == 0x3A && (behaviours.SupportsRandomAccess() || GetAttributeByKeyword(Keyword.PixelData).ExistsWithValue)) || dex.Code == 0x1BC && CanSkipAfterPixels(behaviours.GetReadBehaviours());
            }

            // This test does not depend on the exception, even when ex is null. So with pixel data
            // present and IgnoreAfterPixels set, every exception is ignored.
            ignore |= CanSkipAfterPixels(behaviours.GetReadBehaviours());
            return ignore;
        }

        private bool CanSkipAfterPixels(ReadBehaviours behaviours)
        {
            // Returns false whenever pixel data is absent or empty, whatever IgnoreAfterPixels
            // says.
            return GetAttributeByKeyword(Keyword.PixelData).ExistsWithValue ? behaviours.IgnoreAfterPixels : false;
        }

        internal PixelRequest CreateZoomedPixelRequest(Matrix scale, int extractFrame, RequestType type)
        {
            // The matrix is reduced to a single zoom factor before the scalar overload is called.
            return CreatePixelRequest(DicomGlobal.Zoom(scale), extractFrame, type);
        }
        internal PixelRequest CreatePixelRequest(float scale, int extractFrame, RequestType type)
        {
            IDecompressor wice = null;
            // A decompressor is looked up for OriginalTS only when pixel data has a value.
            if (this[Keyword.PixelData].ExistsWithValue)
                wice = GetFrameDecompressor(OriginalTS, extractFrame, false);
            if (wice != null)
                return wice.BestRequest(scale, type, this, extractFrame);

            // The fallback ignores the requested scale and asks for the full unit bounds at scale
            // 1.0 with the dataset's Planes.
            return new PixelRequest(PixelRequest.UnitBounds, 1.0f, type, extractFrame, Planes);
        }

        /// <summary>Return a new dataset containing the nominated frames
        /// <para>NOTE: This will also create a new SOPInstanceUID.</para>
        /// </summary>
        /// <param name="Frames">A collection of frames to include</param>
        /// <returns>A DicomDataSet containing the nominated frames</returns>
        public DicomDataSet FrameSubSet(IEnumerable<uint> Frames)
        {
            return BuildFrameSubSet(Frames, null);
        }
        /// <summary>Return datasets containing the nominated frames.
        /// <para>NOTE: Each dataset will have a unique SOPInstanceUID.</para>
        /// </summary>
        /// <param name="Frames">A collection of frames to extract</param>
        /// <returns>A DicomDataSetCollection containing the nominated frames</returns>
        public DicomDataSetCollection FrameSubSets(IEnumerable<uint> Frames)
        {
            if (Frames == null || !Frames.Any())
                throw new Exception("Frames cannot be null or empty");
            // Duplicates are removed and the result is fixed as an array, so ElementAt inside the
            // loop indexes stable data and no key is added twice; {3,1,3} becomes {3,1}.
            Frames = Frames.Distinct().ToArray();
            DicomDataSetCollection col = new();
            // Results are keyed by frame number, and since the keys are distinct each TryAdd
            // succeeds.
            ConcurrentDictionary<uint, DicomDataSet> state = new();
            Parallel.For(
                0,
                Frames.Count(),
                new ParallelOptions { MaxDegreeOfParallelism = DicomGlobal.ThreadCount },
                (i) => state.TryAdd(Frames.ElementAt(i),
                    FrameSubSet(new[] { Frames.ElementAt(i) })));

            // Ordering by key makes the output independent of input order and of completion order;
            // {3,1} yields frame 1 then frame 3.
            col.Add(from s
                    in state
                    orderby s.Key
                    select s.Value);
            return col;
        }
        /// <summary>
        /// When extracting is not null, it is filled with the source UID and validation types and
        /// appended to the FrameExtractionSequence.
        /// </summary>
        internal DicomDataSet BuildFrameSubSet(IEnumerable<uint> Frames, DicomDataSet extracting)
        {
            if (Frames == null || !Frames.Any())
                throw new Exception("Frames cannot be null or empty");
            Frames = Frames.Distinct();
            var ds = this.Clone(false) as DicomDataSet;

            if (extracting != null)
                extracting.ValidationTypes = ds.ValidationTypes;

            // NumberOfFrames becomes the count of distinct requested frames.
            ds.Add(Keyword.NumberOfFrames, Frames.Count());

            // For a single frame, Tag carries that frame number.
            if (Frames.Count() == 1)
                ds.Tag = Frames.First();

            if (ds[Keyword.PerFrameFunctionalGroupsSequence].Exists)
            {
                var allvals = ds[Keyword.PerFrameFunctionalGroupsSequence].Value as DicomDataSetCollection;
                var perframe = new DicomDataSetCollection();
                // Frame numbers are treated as 1-based, so frame 1 selects item 0.
                foreach (var i in Frames)
                    perframe.Add(allvals[(int)i - 1]);
                ds.Add(Keyword.PerFrameFunctionalGroupsSequence, perframe);
            }

            ds.RemovePrivateAttributes(false);
            // The new UID goes on the copy, while the source keeps its own.
            ds.InstanceUID = DicomGlobal.NewUID();

            if (extracting != null)
            {
                // InstanceUID here is the source dataset's, so the extraction item points back to
                // the multi-frame original.
                extracting.Add(Keyword.MultiFrameSourceSOPInstanceUID, InstanceUID);
                if (ds[Keyword.FrameExtractionSequence].Exists)
                    (ds[Keyword.FrameExtractionSequence].Value as DicomDataSetCollection).Add(extracting);
                else
                    ds.AddSequenceItem(Keyword.FrameExtractionSequence, extracting);
            }

            // An equipment item stamped with the current time is appended to any existing
            // ContributingEquipmentSequence or starts a new one.
            DicomDataSet equipment = new() {
                { Keyword.Manufacturer, "Example Imaging Ltd" },
                {Keyword.ManufacturerModelName,"WelroVo.NET" },
                {Keyword.ContributionDateTime, DateTime.Now }};
            equipment.AddSequenceItem(Keyword.PurposeOfReferenceCodeSequence, new() {
                {Keyword.CodeValue,"109105" },
                {Keyword.CodingSchemeDesignator,"DCM" },
                {Keyword.CodeMeaning, "Frame Extracting Equipment" }});
            if (ds[Keyword.ContributingEquipmentSequence].Exists)
                (ds[Keyword.ContributingEquipmentSequence].Value as DicomDataSetCollection).Add(equipment);
            else
                ds.AddSequenceItem(Keyword.ContributingEquipmentSequence, equipment);

            // The copy's pixel attribute is replaced by a subset of this dataset's frames.
            ds.Add(new DicomAttribute(ds, ds.Pixels.Subset(Frames, this)));

            if (Frames.Count() == 1)
            {
                MergeAttribute(ds, Keyword.SharedFunctionalGroupsSequence);
                MergeAttribute(ds, Keyword.PerFrameFunctionalGroupsSequence);
            }
            return ds;
        }
    }
}
