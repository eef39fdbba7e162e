/*
 * Writes strided slices of 16-bit and 32-bit source arrays into a dynamically typed target through
 * indexer assignments bound at run time. WordWriter and DWordWriter follow the same steps: for one
 * index they loop i from 0 up to Start, read the source element at i * Step + index, and store it
 * at a flat position built from index, i, Count2 and an offset. Each binder is created on first
 * use and kept in a static call site that every instance shares.
 */
using System;
using WelroVo.Enums;

namespace WelroVo
{
	public partial class DicomAttribute : IDisposable
	{
		public delegate byte[] DelayedDataRoutine(DicomDataSet ds);
		/// <summary>
		/// Call-site fields start null and the writers fill them on first use, so the runtime
		/// binding cost is paid once per site rather than once per element.
		/// </summary>
		private static class CallSiteCache
		{
			public static global::System.Runtime.CompilerServices.CallSite<global::System.Func<global::System.Runtime.CompilerServices.CallSite, object, int, byte, object>> ByteSetIndexSite;
			public static global::System.Runtime.CompilerServices.CallSite<global::System.Func<global::System.Runtime.CompilerServices.CallSite, object, int, ushort, object>> WordSetIndexSite;

			public static global::System.Runtime.CompilerServices.CallSite<global::System.Func<global::System.Runtime.CompilerServices.CallSite, object, int, uint, object>> DWordSetIndexSite;

			public static global::System.Runtime.CompilerServices.CallSite<global::System.Func<global::System.Runtime.CompilerServices.CallSite, global::System.Type, object, object>> StaticGetSite;

			public static global::System.Runtime.CompilerServices.CallSite<global::System.Action<global::System.Runtime.CompilerServices.CallSite, global::System.Type, object, int, global::System.Array, int, object>> ArrayCopySite;
		}

		private sealed partial class WordWriter
		{
			internal void WriteWords(int index)
			{
				for (int i = 0; i < State.Range.Start; i++)
				{
					if (CallSiteCache.WordSetIndexSite == null)
					{
						// The target argument is bound by its runtime type, while the index and
						// value keep their static int and ushort types, so indexer resolution sees
						// exactly those types.
						CallSiteCache.WordSetIndexSite = global::System.Runtime.CompilerServices.CallSite<global::System.Func<global::System.Runtime.CompilerServices.CallSite, object, int, ushort, object>>.Create(global::Microsoft.CSharp.RuntimeBinder.Binder.SetIndex(global::Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, typeof(DicomAttribute), new global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo[3]
						{
							global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null),
							global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.UseCompileTimeType, null),
							global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.UseCompileTimeType, null)
						}));
					}
					// With Start 3, Count2 4, State.Index 1, Step 5 and index 2, the pass for i 1
					// writes Words[7] to position 2*3*4 + 1*4 + 1 = 29.
					CallSiteCache.WordSetIndexSite.Target(CallSiteCache.WordSetIndexSite, State.Range.Value2, index * State.Range.Start * State.Range.Count2 + i * State.Range.Count2 + State.Index, Words[i * State.Range.Step + index]);
				}
			}
		}

		/// <summary>
		/// Offset fills the role that State.Index has in WordWriter, shifting every destination
		/// position by the same amount.
		/// </summary>
		private sealed class DWordCursor
		{
			public int Offset;

			public ArrayDimensions Dimensions;
		}

		private sealed class DWordWriter
		{
			public uint[] DWords;

			public DWordCursor Cursor;

			internal void WriteDWords(int index)
			{
				// A Start of zero or less skips the loop and leaves the target untouched.
				for (int i = 0; i < Cursor.Dimensions.Start; i++)
				{
					if (CallSiteCache.DWordSetIndexSite == null)
					{
						CallSiteCache.DWordSetIndexSite = global::System.Runtime.CompilerServices.CallSite<global::System.Func<global::System.Runtime.CompilerServices.CallSite, object, int, uint, object>>.Create(global::Microsoft.CSharp.RuntimeBinder.Binder.SetIndex(global::Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, typeof(DicomAttribute), new global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo[3]
						{
							global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null),
							global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.UseCompileTimeType, null),
							global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(global::Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.UseCompileTimeType, null)
						}));
					}
					CallSiteCache.DWordSetIndexSite.Target(CallSiteCache.DWordSetIndexSite, Cursor.Dimensions.Value2, index * Cursor.Dimensions.Start * Cursor.Dimensions.Count2 + i * Cursor.Dimensions.Count2 + Cursor.Offset, DWords[i * Cursor.Dimensions.Step + index]);
				}
			}
		}
	}
}
