/*
 * Works out how long each frame should be shown, in seconds, from the data set's timing
 * attributes, and converts its pixel data to another transfer syntax. GetFrameTimes tries
 * RecommendedDisplayFrameRate, then CineRate, then whichever attribute FrameIncrementPointer
 * names, and uses the first that qualifies. The nested helper classes hold the attributes and
 * supply the per-frame delegates that the LINQ projections call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelroVo.Enums;

namespace WelroVo
{
  public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
  {
    /// <summary>
    /// Builds a lazy sequence of milliseconds. Each later branch replaces the default only if its
    /// checks pass, and the whole sequence is scaled to seconds at the end.
    /// </summary>
    internal float[] GetFrameTimes()
    {
      DicomAttribute incrementPointer;
      uint pointerTag;
      IEnumerable<float> times;
      CineInfo cine = new CineInfo();
      DicomAttribute timeVector;
      FrameRateReader frameTime;
      string[] values;
      // Default of one zero per frame, kept if no branch below replaces it.
      times = Enumerable.Select(Enumerable.Range(0, FrameCount), CachedPredicates.Instance.ConvertToFloat);
      cine.ValueAttribute = this[Keyword.RecommendedDisplayFrameRate];
      cine.AlternateAttribute = this[Keyword.CineRate];
      // The rate must parse as a nonzero integer because ParsePrimaryRate divides by it.
      if (cine.ValueAttribute.ExistsWithValue && cine.ValueAttribute.String != "" && int.Parse(cine.ValueAttribute.String) != 0)
      {
        times = Enumerable.Select(Enumerable.Range(0, FrameCount), cine.ParsePrimaryRate);
      }
      else if (cine.AlternateAttribute.ExistsWithValue && cine.AlternateAttribute.String != "" && int.Parse(cine.AlternateAttribute.String) != 0)
      {
        times = Enumerable.Select(Enumerable.Range(0, FrameCount), cine.ParseAlternateRate);
      }
      else
      {
        incrementPointer = this[Keyword.FrameIncrementPointer];
        // At least four bytes are needed to read one tag from the pointer.
        if (incrementPointer.ExistsWithValue && incrementPointer.DataLength >= 4)
        {
          // The first four bytes, read big-endian, form the tag that is compared with the
          // FrameTime and FrameTimeVector tags.
          pointerTag = incrementPointer.ReadBigEndianUInt32(0);
          if (pointerTag == DicomHelpers.KeywordToTag(Keyword.FrameTime))
          {
            frameTime = new FrameRateReader
            {
              RateAttribute = this[Keyword.FrameTime]
            };
            if (frameTime.RateAttribute.ExistsWithValue)
            {
              times = Enumerable.Select(Enumerable.Range(0, FrameCount), frameTime.ParseRate);
            }
          }
          else if (pointerTag == DicomHelpers.KeywordToTag(Keyword.FrameTimeVector))
          {
            timeVector = this[Keyword.FrameTimeVector];
            // Here the result has one entry per vector value rather than one per FrameCount.
            if (timeVector.ExistsWithValue && timeVector.Count >= 2)
            {
              values = timeVector.Value as string[];
              // A Value that is not a string array leaves the zero defaults in place.
              if (values != null)
              {
                times = Enumerable.Select(values, DicomHelpers.ParseFloatInvariant);
              }
            }
          }
        }
      }
      // The lazy sequence is only evaluated here, so 33 ms becomes 0.033 s.
      return times.Select(CachedPredicates.Instance.ApplyScale).ToArray();
    }
    /// <summary>
    /// The codec state is configured from the current Pixels. forceRecompression is ORed in, so it
    /// can force recompression but never cancel it.
    /// </summary>
    internal DicomDataSet ConvertPixels(string transferSyntax, bool forceRecompression)
    {
      CodecState state;
      state = new CodecState();
      state.Reconfigure(Pixels, transferSyntax);
      state.NeedsRecompression |= forceRecompression;
      return CompressPixelData(state);
    }

    /// <summary>
    /// The display and cine rates; each frame lasts 1000 / rate milliseconds, with integer
    /// division, so 30 gives 33.
    /// </summary>
    private sealed class CineInfo
    {
      public DicomAttribute ValueAttribute;
      public DicomAttribute AlternateAttribute;

      internal float ParsePrimaryRate(int frame)
      {
        return 1000 / int.Parse(ValueAttribute.String);
      }

      internal float ParseAlternateRate(int frame)
      {
        return 1000 / int.Parse(AlternateAttribute.String);
      }
    }

    /// <summary>
    /// FrameTime, the same number of whole milliseconds for every frame.
    /// </summary>
    private sealed class FrameRateReader
    {
      public DicomAttribute RateAttribute;

      internal float ParseRate(int frame)
      {
        return (int)DicomHelpers.ParseFloatInvariant(RateAttribute.String);
      }
    }

    private sealed class CachedPredicates
    {
      public static readonly CachedPredicates Instance = new CachedPredicates();

      /// <summary>
      /// No timing data: every frame lasts 0.
      /// </summary>
      internal float ConvertToFloat(int frame)
      {
        return 0f;
      }

      /// <summary>
      /// Milliseconds to seconds, so 40 becomes 0.04.
      /// </summary>
      internal float ApplyScale(float time)
      {
        return time / 1000f;
      }
    }
  }
}
