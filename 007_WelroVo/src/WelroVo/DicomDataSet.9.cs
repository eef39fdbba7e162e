/*
 * Derives per-frame display durations in seconds from the data set's timing attributes, and builds
 * a pixel-transcoded copy of the data set. Frame times come from the first usable source:
 * recommended display frame rate, then cine rate, then the attribute named by the frame increment
 * pointer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using WelroVo.Enums;

namespace WelroVo
{
	public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
	{
		internal float[] GetFrameTimes()
		{
			// When no source yields a value, the result is a single zero duration.
			var frameTimes = new List<float> { 0f };

			var displayRate = this[Keyword.RecommendedDisplayFrameRate];
			var cineRate = this[Keyword.CineRate];

			if (displayRate.ExistsWithValue && displayRate.String != "" && int.Parse(displayRate.String) != 0)
			{
				frameTimes = new List<float>();
				// Integer division in milliseconds, so a rate of 30 gives 33, which becomes 0.033
				// seconds.
				frameTimes.Add(1000 / int.Parse(displayRate.String));
			}
			else if (cineRate.ExistsWithValue && cineRate.String != "" && int.Parse(cineRate.String) != 0)
			{
				frameTimes = new List<float>();
				frameTimes.Add(1000 / int.Parse(cineRate.String));
			}
			else
			{
				var pointer = this[Keyword.FrameIncrementPointer];
				if (pointer.ExistsWithValue && pointer.DataLength >= 4)
				{
					// The first four bytes hold the tag of the attribute that carries the timing.
					var tag = pointer.GetUInt32At(0);
					if (tag == DicomUtilities.KeywordValue(Keyword.FrameTime))
					{
						var frameTime = this[Keyword.FrameTime];
						if (frameTime.ExistsWithValue)
						{
							frameTimes = new List<float>();
							// The int cast drops any fractional milliseconds.
							frameTimes.Add((int)DicomUtilities.ParseFloat(frameTime.String));
						}
					}
					else if (tag == DicomUtilities.KeywordValue(Keyword.FrameTimeVector))
					{
						var vector = this[Keyword.FrameTimeVector];
						if (vector.ExistsWithValue && vector.Count >= 2)
						{
							frameTimes = new List<float>();
							var values = vector.Value as string[];
							var index = 0;
							while (index < values.Length)
							{
								var value = values[index];
								frameTimes.Add((int)DicomUtilities.ParseFloat(value));
								index++;
							}
						}
					}
				}
			}

			// Converts the collected milliseconds to seconds.
			return frameTimes.Select(frameTime => frameTime / 1000.0f).ToArray();
		}

		internal DicomDataSet WithPixelOptions(string syntax, bool force)
		{
			var state = new TranscodeState();
			state.ConfigureFromSyntax(Pixels, syntax);
			// Forcing requests a transcode even when the syntax alone would not require one.
			state.RequiresTranscode = state.RequiresTranscode || force;
			return CreateCompressedCopy(state);
		}
	}
}
