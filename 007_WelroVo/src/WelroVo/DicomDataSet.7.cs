/*
 * Builds a new dataset holding a chosen subset of this dataset's frames, and computes cached
 * arrays of pixel-value bin counts for one frame. ExtractFrames clones the dataset, trims the
 * per-frame functional groups to the requested 1-based frame numbers, and gives the copy a new
 * instance UID. It then appends frame-extraction and contributing-equipment records and attaches a
 * pixel reader limited to those frames. ComputePixelValues first searches changeLog for a stored
 * result with matching range and bin size, and otherwise counts pixels in parallel and stores the
 * new array there.
 */
using System;
using System.Linq;

using System.Threading.Tasks;
using System.Collections.Generic;

using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
  public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
  {
    internal DicomDataSet ExtractFrames(IEnumerable<uint> Frames, DicomDataSet Extract)
    {
      DicomDataSet Result = default;
      DicomDataSetCollection SourceEquipmentSeq, FunctGrp;

      Result = Clone(false) as DicomDataSet;
      Result.Add(Keyword.NumberOfFrames, Frames.Count());

      if (Result[Keyword.PerFrameFunctionalGroupsSequence].Exists)
      {
        SourceEquipmentSeq = Result[Keyword.PerFrameFunctionalGroupsSequence].Value as DicomDataSetCollection;
        FunctGrp = new DicomDataSetCollection();

        // Frame numbers are 1-based, so frame 1 selects item 0 of the source functional groups.
        foreach (int I in Frames) FunctGrp.Add(SourceEquipmentSeq[I - 1]);
        Result.Add(Keyword.PerFrameFunctionalGroupsSequence, FunctGrp);
      }

      Result.RemovePrivateAttributes();
      Result.InstanceUID = DicomGlobal.NewUID();

      if (Extract != null)
      {
        // Uses this dataset's InstanceUID, which stays the source UID because only Result's UID
        // was replaced above.
        Extract.Add(Keyword.MultiFrameSourceSOPInstanceUID, InstanceUID);

        if (Result[Keyword.FrameExtractionSequence].Exists)
        {
          (Result[Keyword.FrameExtractionSequence].Value as DicomDataSetCollection).Add(Extract);
        }
        else Result.AddSequenceItem(Keyword.FrameExtractionSequence, Extract);
      }

      DicomDataSet Info;

      Info = new DicomDataSet();
      Info.Add(Keyword.Manufacturer, "Example Imaging Ltd");
      Info.Add(Keyword.ManufacturerModelName, "WelroVo.NET");
      Info.Add(Keyword.ContributionDateTime, DateTime.Now);

      DicomDataSet Item = new DicomDataSet();
      Item.Add(Keyword.CodeValue, "109105");
      Item.Add(Keyword.CodingSchemeDesignator, "DCM");
      Item.Add(Keyword.CodeMeaning, "Frame Extracting Equipment");

      Info.AddSequenceItem(Keyword.PurposeOfReferenceCodeSequence, Item);

      // An existing ContributingEquipmentSequence is extended rather than replaced, so earlier
      // equipment items are kept.
      if (!Result[Keyword.ContributingEquipmentSequence].Exists) Result.AddSequenceItem(Keyword.ContributingEquipmentSequence, Info);
      else (Result[Keyword.ContributingEquipmentSequence].Value as DicomDataSetCollection).Add(Info);

      PixelDataReader Out = Result.Pixels.WithFrameIndexes(Frames, this);

      Result.Add(new DicomAttribute(Result, Out));

      return Result;
    }

    internal int[] ReadPixels(int MinValue, int MaxValue, int BinSize, DicomDataSet Settings, PixelRequest Request)
    {
      return ComputePixelValues(MinValue, MaxValue, BinSize, Settings, Request);
    }

    internal PixelRequest CreatePixelRequest(RequestType ReqType)
    {
      int Frame = 1;
      float MaxPixelsPerSide;

      // For a 512x256 image this gives min(100/512, 100/256) ≈ 0.195.
      MaxPixelsPerSide = Math.Min(100.0f / Size.Width, 100.0f / Size.Height);

      // With the registry word set to 1, the middle frame is used: 5 frames gives frame 3, and 4
      // frames gives frame 2.
      if (DicomGlobal.GetRegWord("AutoWindowFrame", 0) == 1) Frame = (FrameCount + 1) / 2;

      return CreatePixelRequest(MaxPixelsPerSide, Frame, ReqType);
    }

    internal int[] ComputePixelValues(int MinValue, int MaxValue, int BinSize, DicomDataSet Settings, PixelRequest Request)
    {
      int[] FirstMatch;
      int Bytes, nBits, highBit;

      bool signed;

      LookupState State = new LookupState();

      State.Low = BinSize;
      State.High = MinValue;
      State.Value2 = MaxValue;

      // A stored result is returned as the same array instance, so callers share it with the
      // cache.
      FirstMatch = changeLog.Where(State.MatchesMapping).Select(DelegateCache.Instance.GetValues).FirstOrDefault();

      if (FirstMatch != null) return FirstMatch;

      PixelDataReader Data = Pixels;

      // This is the number of bins. For example, MinValue 0, MaxValue 4095 and BinSize 16 give
      // 4095/16 + 1 = 256.
      State.Index = (State.Value2 - State.High) / State.Low + 1;
      State.Counts = DicomUtilities.CreateIntArray((long)State.Index);

      Array.Clear(State.Counts, 0, State.Index);

      Bytes = this.Bytes;

      nBits = GetAttributeValueOr(Keyword.BitsStored, 8);
      highBit = GetAttributeValueOr(Keyword.HighBit, 7);
      signed = PixelRepresentation > 0;

      // Need to reshift all values

      if (nBits > 16 || highBit != nBits - 1 || (signed && nBits != 16)) State.Bits = 32 - nBits;
      else State.Bits = 0;

      State.Mask = ((1 << nBits) - 1) << State.Bits;
      State.Shift = State.Bits + nBits - highBit - 1;

      if (Request == null) Request = CreatePixelRequest(RequestType.Synchronous);

      HistogramBuilder Builder = new HistogramBuilder();
      Builder.Mapping = State;

      if (Bytes == 1)
      {
        PixelFrame Source = Data.ReadSignedFrame(Request.Frame, Settings, Request, true);
        Builder.Bytes2 = Source.GetBytes();
        // Addition binds tighter than the shift, so this is (1 << (HighBit + 1)) - 1. A HighBit of
        // 7 gives 255.
        Builder.Bitmask = (1 << GetAttributeValueOr(Keyword.HighBit, 8) + 1) - 1;
        Parallel.For(0, Source.GetLength(), Builder.CountUnsignedBytes);
      }
      else if (Bytes == 2)
      {
        PixelFrame Source = Data.ReadByteFrame(Request.Frame, Settings, Request, true);
        Builder.Words = Source.GetWords();

        if (signed)
        {
          // The mask-only counter is used only when no shifting is needed and each bin holds one
          // value.
          if (State.Shift == 0 && State.Bits == 0 && State.Low == 1) Parallel.For(0, Source.GetLength(), Builder.CountWithMask);
          else Parallel.For(0, Source.GetLength(), Builder.CountShifted);
        }
        else
        {
          // The unsigned fast path also requires MinValue 0, so a pixel value can serve directly
          // as a bin index.
          if (State.Shift == 0 && State.Bits == 0 && State.High == 0 && State.Low == 1) Parallel.For(0, Source.GetLength(), Builder.CountMasked);
          else Parallel.For(0, Source.GetLength(), Builder.CountLongShifted);
        }
      }

      // Offset holds MinValue, Start holds MaxValue and Count2 holds BinSize, so a later call with
      // the same parameters can find this array through the lookup at the top.
      changeLog.Add(new ChangeRecord { Offset = State.High, Start = State.Value2, Count2 = State.Low, Table = State.Counts });

      return State.Counts;
    }

    public void GetMinAndMax(out float Min, out float Max, float Centile, bool Scale)
    {
      // The single Scale flag is applied to both the LUT and the rescale step.
      GetMinAndMax(out Min, out Max, Centile, Scale, Scale);
    }

    public void GetMinAndMax(out float Min, out float Max, float Centile, bool ScaleLUT, bool ScaleRescale)
    {
      GetPixelValueRange(out Min, out Max, Centile, ScaleLUT, ScaleRescale, null);
    }
  }
}
