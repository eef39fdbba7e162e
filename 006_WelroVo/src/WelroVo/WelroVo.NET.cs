/*
 * Adds two internal helpers to the partial DicomDataSet: one tests the command set's
 * implementation class UID against a fixed prefix pattern, the other derives per-frame timing
 * values. GetFrameRates tries RecommendedDisplayFrameRate, then CineRate, then the attribute named
 * by FrameIncrementPointer, and passes every result through SelectorCache.Instance.ScaleOrDefault.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace WelroVo
{
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IEnumerable, IDisposable
    {
        internal static bool HasVendorImplementationClass(DicomDataSet dataSet)
		{
			// A null data set or a missing command set returns false before any attribute lookup.
			if (dataSet == null || dataSet.Command == null)
			{
				return false;
			}
			// The anchored pattern needs two or three digits and a dot after the fixed prefix, so
			// the bare prefix alone does not match.
			return Regex.IsMatch(dataSet.Command[Enums.Keyword.ImplementationClassUID].String, "^1\\.2\\.826\\.0\\.1\\.3680043\\.1\\.1\\.4\\.2\\.1?[0-9]{2}\\.");
		}
        internal float[] GetFrameRates()
		{
            // Starts as a single zero, so one element is returned when no timing attribute
            // applies.
            List<float> list = new List<float>(){0f};
            DicomAttribute displayFrameRate = this[Enums.Keyword.RecommendedDisplayFrameRate];
            DicomAttribute cineRate = this[Enums.Keyword.CineRate];
            if (displayFrameRate.ExistsWithValue && displayFrameRate.String != "" && int.Parse(displayFrameRate.String) != 0)
            {
                list = new List<float>();
                // Integer division truncates: a rate of 30 gives 33, not 33.33, and a zero rate is
                // excluded above so it is never used as a divisor.
                list.Add((float)(1000 / int.Parse(displayFrameRate.String)));
            }
            else if (cineRate.ExistsWithValue && cineRate.String != "" && int.Parse(cineRate.String) != 0)
            {
                list = new List<float>();
                list.Add((float)(1000 / int.Parse(cineRate.String)));
            }
            else
            {
                DicomAttribute frameIncrementPointer = this[Enums.Keyword.FrameIncrementPointer];
                if (frameIncrementPointer.ExistsWithValue && frameIncrementPointer.ByteLength >= 4u)
                {
                    // The first four bytes name the tag the pointer refers to, compared with the
                    // FrameTime and FrameTimeVector tags below.
                    uint num = frameIncrementPointer.GetUInt32Swapped(0);
                    if (num == ImageUtilities.KeywordToUInt(Enums.Keyword.FrameTime))
                    {
                        DicomAttribute frameTime = this[Enums.Keyword.FrameTime];
                        if (frameTime.ExistsWithValue)
                        {
                            list = new List<float>();
                            // The cast to int drops any fraction, so 33.3 becomes 33.
                            list.Add((float)(int)ImageUtilities.ParseFloat(frameTime.String));
                        }
                    }
                    else if (num == ImageUtilities.KeywordToUInt(Enums.Keyword.FrameTimeVector))
                    {
                        DicomAttribute frameTimeVector = this[Enums.Keyword.FrameTimeVector];
                        // With fewer than two entries the zero default is kept.
                        if (frameTimeVector.ExistsWithValue && frameTimeVector.Count >= 2)
                        {
                            list = new List<float>();
                            foreach (string value in frameTimeVector.Value as string[])
                            {
                                list.Add((float)(int)ImageUtilities.ParseFloat(value));
                            }
                        }
                    }
                }
            }
            return list.Select(SelectorCache.Instance.ScaleOrDefault).ToArray();
        }
    }
}
