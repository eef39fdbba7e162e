/*
 * Builds and caches per-frame pixel histograms and flattens a sequence attribute into its parent
 * data set. DecodePixelData is the core: it reuses any cached histogram whose range, bin width and
 * frame match, and otherwise decodes the frame through Pixels. It then works out the mask and
 * shift layout from BitsStored, HighBit and PixelRepresentation, and counts samples in parallel
 * with PixelHistogramBuilder before caching the result in frameBlocks. GetMinAndMax passes its
 * arguments on to ComputePixelRange.
 */
using WelroVo.Enums;
using WelroVo.Internal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelroVo
{
   public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
   {
      /// <summary>
      /// Copies attributes from the first item of the keyword's sequence into dataSet and then
      /// removes the keyword, even if it was absent or empty. Private and non-sequence attributes
      /// are copied directly. Each non-private sequence is flattened one level by copying its
      /// items' attributes. A later duplicate tag goes through the same Add call as an earlier one.
      /// </summary>
      private static void MergeAttribute(DicomDataSet dataSet, Keyword keyword)
      {
         if (dataSet[keyword].Exists)
         {
            DicomDataSetCollection items = dataSet[keyword].Value as DicomDataSetCollection;
            DicomDataSet item = items == null ? null : items.FirstOrDefault<DicomDataSet>();
            if (item != null)
            {
               foreach (DicomAttribute current in item)
               {
                  // 21329 is the SQ value representation
                  if (current.IsPrivate || current.VRType != 21329)
                  {
                     // For UN attributes the raw bytes are preferred; when RawData is not a byte
                     // array, the parsed Value is used instead.
                     if (current.VR == "UN")
                     {
                        byte[] raw = current.RawData as byte[];
                        if (raw == null)
                        {
                           dataSet.Add(current.Group, current.Element, current.VR, current.Value);
                        }
                        else
                        {
                           dataSet.Add(current.Group, current.Element, current.VR, raw);
                        }
                     }
                     else
                     {
                        dataSet.Add(current.Group, current.Element, current.VR, current.Value);
                     }
                     continue;
                  }

                  DicomDataSetCollection sequence = current.Value as DicomDataSetCollection;
                  if (sequence == null)
                  {
                     continue;
                  }

                  foreach (DicomDataSet child in sequence)
                  {
                     foreach (DicomAttribute attribute in child)
                     {
                        // Unlike the top level, a nested UN attribute with no raw byte array is
                        // skipped rather than added from Value.
                        if (attribute.VR == "UN")
                        {
                           byte[] raw = attribute.RawData as byte[];
                           if (raw != null)
                           {
                              dataSet.Add(attribute.Group, attribute.Element, attribute.VR, raw);
                           }
                        }
                        else
                        {
                           dataSet.Add(attribute.Group, attribute.Element, attribute.VR, attribute.Value);
                        }
                     }
                  }
               }
            }
         }

         // Removal happens after copying, so the sequence is read before it disappears.
         dataSet.Remove(keyword);
      }

      internal int[] ReadPixels(int start, int end, int depth, DicomDataSet dataSet, PixelRequest request)
      {
         return DecodePixelData(start, end, depth, dataSet, request);
      }

      internal PixelRequest CreatePixelRequest(RequestType requestType)
      {
         // Scale fits the image into a 100 by 100 box, e.g. 512x256 gives min(0.195, 0.39) =
         // 0.195.
         float scale = Math.Min(100f / Size.Width, 100f / Size.Height);
         int frame = 1;
         if (DicomGlobal.GetRegWord("AutoWindowFrame", 0) == 1)
         {
            // With the registry flag set, the middle frame is used: 5 frames give frame 3 and 4
            // frames give frame 2.
            frame = (FrameCount + 1) / 2;
         }

         return CreatePixelRequest(scale, frame, requestType);
      }

      /// <summary>
      /// Returns a histogram of sample values from start to end in bins of depth width, for
      /// request.Frame. A null request falls back to a synchronous default request.
      /// </summary>
      internal int[] DecodePixelData(int start, int end, int depth, DicomDataSet dataSet, PixelRequest request)
      {
         if (request == null)
         {
            request = CreatePixelRequest(RequestType.Synchronous);
         }

         BinMatcher matcher = new BinMatcher
         {
            Depth = depth,
            Start = start,
            Id = end,
            Frame = request.Frame
         };

         // A histogram built earlier for the same start, end, depth and frame is returned as is,
         // so callers share that array and must not modify it.
         int[] cached = frameBlocks.Where(matcher.Matches).Select(state => state.Values).FirstOrDefault();
         if (cached != null)
         {
            return cached;
         }

         PixelDataProvider pixels = Pixels;
         // Bin count includes both ends, e.g. start 0, end 255, depth 4 gives 255/4 + 1 = 64 bins.
         matcher.Bins = (matcher.Id - matcher.Start) / matcher.Depth + 1;
         matcher.Histogram = DicomHelpers.CreateIntArray(matcher.Bins);
         Array.Clear(matcher.Histogram, 0, matcher.Bins);
         int bytes = Bytes;
         int bitsStored = GetIntOrDefault(Keyword.BitsStored, 8);
         int highBit = GetIntOrDefault(Keyword.HighBit, 7);
         bool iSigned = PixelRepresentation > 0;

         // The shifted layout is used when stored bits exceed 16, when the high bit is not the top
         // stored bit, or for signed data narrower than 16 bits. It moves the stored bits to the
         // top of an int so that a right shift sign-extends them.
         if (bitsStored > 16 || highBit != bitsStored - 1 || (iSigned && bitsStored != 16))
         {
            matcher.RightShift = 32 - bitsStored;
         }
         else
         {
            matcher.RightShift = 0;
         }
         // Shift binds looser than subtraction, so this is ((1 << bitsStored) - 1) << RightShift.
         // For example, signed 12-bit data gives RightShift 20 and a mask of 0xFFF << 20.
         matcher.Mask = (1 << bitsStored) - 1 << matcher.RightShift;
         // For signed 12 bits with high bit 11, LeftShift is 20 + 12 - 11 - 1 = 20. For unsigned
         // 12 bits it is 0, leaving the value in place.
         matcher.LeftShift = matcher.RightShift + bitsStored - highBit - 1;

         PixelHistogramBuilder builder = new PixelHistogramBuilder
         {
            Layout = matcher
         };

         // Only 1- and 2-byte samples are counted; any other size returns and caches an all-zero
         // histogram.
         switch (bytes)
         {
            case 1:
               PixelData2 byteFrame = pixels.DecodeMixedWidth(request.Frame, dataSet, request, true);
               builder.Data = byteFrame.Bytes;
               // The mask is 1 << (HighBit + 1) minus 1, so HighBit 7 gives 0xFF. The default of 8
               // here differs from the default of 7 used above.
               builder.Bitmask = (1 << GetIntOrDefault(Keyword.HighBit, 8) + 1) - 1;
               Parallel.For(0, byteFrame.SampleCount, builder.CountBytes);
               break;
            case 2:
               PixelData2 wordFrame = pixels.DecodeNarrow(request.Frame, dataSet, request, true);
               builder.Words = wordFrame.UShorts;
               if (iSigned)
               {
                  // The plain masked path is only taken when no shifting or binning is needed;
                  // signed data also skips the Start test so that a negative start can still be
                  // subtracted.
                  if (matcher.LeftShift != 0 || matcher.RightShift != 0 || matcher.Depth != 1)
                  {
                     Parallel.For(0, wordFrame.SampleCount, builder.CountShiftedWords);
                  }
                  else
                  {
                     Parallel.For(0, wordFrame.SampleCount, builder.CountMaskedWords);
                  }
               }
               else
               {
                  // The masked unsigned path indexes bins by the raw masked value, so it also
                  // requires Start to be zero.
                  if (matcher.LeftShift != 0 || matcher.RightShift != 0 || matcher.Start != 0 || matcher.Depth != 1)
                  {
                     Parallel.For(0, wordFrame.SampleCount, builder.CountShiftedSamples);
                  }
                  else
                  {
                     Parallel.For(0, wordFrame.SampleCount, builder.CountMaskedSamples);
                  }
               }
               break;
         }

         // Cached under the same start, end, depth and frame that the matcher compares against,
         // so the next request with these values finds this histogram.
         frameBlocks.Add(new BinState
         {
            Width = matcher.Start,
            Offset = matcher.Id,
            Depth = matcher.Depth,
            Frame = matcher.Frame,
            Values = matcher.Histogram
         });
         return matcher.Histogram;
      }

      public void GetMinAndMax(out float Min, out float Max, float Centile, bool Scale)
      {
         GetMinAndMax(out Min, out Max, Centile, Scale, Scale);
      }

      public void GetMinAndMax(out float Min, out float Max, float Centile, bool ScaleLUT, bool ScaleRescale)
      {
         ComputePixelRange(out Min, out Max, Centile, ScaleLUT, ScaleRescale, null);
      }

      /// <summary>
      /// The range, bin width and bit layout of one histogram; Matches finds a histogram cached
      /// for the same start, end and bin width.
      /// </summary>
      private sealed class BinMatcher
      {
         public int Depth;
         public int Start;
         public int Id;
         public int Bins;
         public int[] Histogram;
         public int Mask;
         public int LeftShift;
         public int RightShift;
         public int Frame;

         /// <summary>
         /// Width and Offset in the cached state hold Start and Id, matching how DecodePixelData
         /// stores them.
         /// </summary>
         internal bool Matches(BinState state)
         {
            return state.Depth == Depth && state.Offset == Id && state.Width == Start && state.Frame == Frame;
         }
      }

      /// <summary>
      /// Counts one sample into its bin; the methods run from parallel loops, so the word counts
      /// use Interlocked increments.
      /// </summary>
      private sealed class PixelHistogramBuilder
      {
         public BinMatcher Layout;
         public byte[] Data;
         public int Bitmask;
         public ushort[] Words;

         internal void CountBytes(int index)
         {
            // The difference is cast to ushort, so a value below Start wraps to a large number and
            // fails the Bins check.
            ushort bin = (ushort)(((Data[index] & Bitmask) - Layout.Start) / Layout.Depth);
            if (bin < Layout.Bins)
               Layout.Histogram[bin]++;
         }

         internal void CountMaskedWords(int index)
         {
            // The masked word is cast to short before the start is subtracted, so values with the
            // top bit set become negative and fall outside the bins.
            int bin = (short)(Words[index] & Layout.Mask) - Layout.Start;
            if (bin >= 0 && bin < Layout.Histogram.Length)
               Interlocked.Increment(ref Layout.Histogram[bin]);
         }

         internal void CountShiftedWords(int index)
         {
            // The sample is sign-extended as a short, shifted into place and masked. An arithmetic
            // right shift then restores a signed value before it is offset and divided into bins.
            int bin = ((((short)Words[index] << Layout.LeftShift & Layout.Mask) >> Layout.RightShift) - Layout.Start) / Layout.Depth;
            if (bin >= 0 && bin < Layout.Histogram.Length)
               Interlocked.Increment(ref Layout.Histogram[bin]);
         }

         internal void CountMaskedSamples(int index)
         {
            // The value is used directly as the bin index, which relies on Start being 0 and Depth
            // being 1.
            int bin = Words[index] & Layout.Mask;
            if (bin >= 0 && bin < Layout.Histogram.Length)
               Interlocked.Increment(ref Layout.Histogram[bin]);
         }

         internal void CountShiftedSamples(int index)
         {
            // The uint cast makes the right shift logical, so the stored bits come back as a
            // non-negative value before Start is subtracted.
            int bin = (int)((((uint)(Words[index] << Layout.LeftShift & Layout.Mask) >> Layout.RightShift) - Layout.Start) / Layout.Depth);
            if (bin >= 0 && bin < Layout.Histogram.Length)
               Interlocked.Increment(ref Layout.Histogram[bin]);
         }
      }
   }

}
