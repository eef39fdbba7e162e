/*
 * Checks a data set's command group for one implementation version name or an implementation class
 * UID prefix, and derives per-frame values for cine playback. GetFrameRates uses the first usable
 * source among RecommendedDisplayFrameRate, CineRate and the attribute chosen by
 * FrameIncrementPointer. It then passes every value through a cached delegate.
 */
using System;
using System.Linq;

namespace WelroVo
{
	public partial class DicomDataSet
	{
		internal static bool HasItlVersion(DicomDataSet A_0) {
			// Returns false when the data set or its command group is null, so the indexer is only
			// reached on an existing command.
			return (A_0 != null && A_0.Command != null) && A_0.Command[Enums.Keyword.ImplementationVersionName].String == "ITLDICOM3R1";
		}

		internal static bool HasImplementationClassPrefix(DicomDataSet A_0) {
			// The pattern is anchored at the start only, and "1?[0-9]{2}" accepts ".45." or
			// ".145." but not ".245.".
			return (A_0 != null && A_0.Command != null) && System.Text.RegularExpressions.Regex.IsMatch(A_0.Command[Enums.Keyword.ImplementationClassUID].String, "^1\\.2\\.826\\.0\\.1\\.3680043\\.1\\.1\\.4\\.2\\.1?[0-9]{2}\\.");
		}

		internal float[] GetFrameRates() {
			// This single 0 is returned when no source yields a value.
			var list = new System.Collections.Generic.List<float> { 0 };
			var dicomAttribute = this[Enums.Keyword.RecommendedDisplayFrameRate];
			var dicomAttribute2 = this[Enums.Keyword.CineRate];
			if (dicomAttribute.ExistsWithValue && dicomAttribute.String != "" && int.Parse(dicomAttribute.String) != 0) {
				// Integer division: a rate of 30 gives 1000 / 30 = 33, stored as 33f.
				list = new System.Collections.Generic.List<float> { 1000 / int.Parse(dicomAttribute.String) };
			}
			else if (dicomAttribute2.ExistsWithValue && dicomAttribute2.String != "" && int.Parse(dicomAttribute2.String) != 0) {
				list = new System.Collections.Generic.List<float> { 1000 / int.Parse(dicomAttribute2.String) };
			}
			else {
				var dicomAttribute4 = this[Enums.Keyword.FrameIncrementPointer];
				if (dicomAttribute4.ExistsWithValue && dicomAttribute4.ByteLength >= 4) {
					// Any value other than the two compared below leaves the default list.
					var num = dicomAttribute4.GetBigEndianUInt32At(0);
					if (num == BufferAllocator.c(Enums.Keyword.FrameTime)) {
						var dicomAttribute3 = this[Enums.Keyword.FrameTime];
						if (dicomAttribute3.ExistsWithValue) {
							list = new System.Collections.Generic.List<float> { (int)BufferAllocator.h(dicomAttribute3.String) };
						}
					}
					else if (num == BufferAllocator.c(Enums.Keyword.FrameTimeVector)) {
						var dicomAttribute5 = this[Enums.Keyword.FrameTimeVector];
						// A vector with fewer than two entries leaves the default list.
						if (dicomAttribute5.ExistsWithValue && dicomAttribute5.Count >= 2) {
							list = new System.Collections.Generic.List<float>();
							var array = dicomAttribute5.Value as string[];
							for (var i = 0; i < array.Length; i++) {
								var arg = array[i];
								list.Add((int)BufferAllocator.h(arg));
							}
						}
					}
				}
			}

			// The delegate is created once and reused, and Select passes it each value with its
			// index.
			if (DelegateCache.ValueClamp == null) {
				DelegateCache.ValueClamp = DelegateCache.Instance.ValueOrHundred;
			}

			Func<float, int, float> selector = DelegateCache.ValueClamp;
			return list.Select(selector).ToArray<float>();
		}
	}
}
