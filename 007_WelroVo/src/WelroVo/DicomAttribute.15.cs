/*
 * Defines lazily built dynamic-binder call sites and two small workers that copy one column of a
 * typed array into a dynamically typed target. For a given frame number, each worker loops over
 * the shape's length. It writes each value through an index-set call site, so the target's real
 * indexer is resolved at run time. The flat target position is frame times length times stride,
 * plus element times stride, plus a fixed offset.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;

namespace WelroVo
{
    public partial class DicomAttribute : IDisposable
    {
        /// <summary>
        /// Each call site is created on first use and then reused; the generic signature fixes the
        /// receiver, index and value types passed at invocation.
        /// </summary>
        private static class CallSiteCache
        {
            public static CallSite<Func<CallSite, object, int, byte, object>> ByteWriteSite;

            public static CallSite<Func<CallSite, object, int, ushort, object>> UShortWriteSite;

            public static CallSite<Func<CallSite, object, int, uint, object>> UIntWriteSite;

            public static CallSite<Func<CallSite, Type, object, object>> TypeMemberSite;

            public static CallSite<Action<CallSite, Type, object, int, Array, int, object>> ArrayWriteSite;
        }

        private sealed partial class UShortArrayHolder
        {
            internal void WriteUShortPixels(int A_0)
            {
                for (int i = 0; i < this.Context.Context.Length; i++)
                {
                    if (CallSiteCache.UShortWriteSite == null)
                    {
                        // Index-set binder: the receiver is bound by its runtime type, while the
                        // int index and ushort value keep their static types.
                        CallSiteCache.UShortWriteSite = CallSite<Func<CallSite, object, int, ushort, object>>.Create(Binder.SetIndex(CSharpBinderFlags.None, typeof(DicomAttribute), new CSharpArgumentInfo[]
                        {
                            CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                            CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
                            CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
                        }));
                    }

                    // Reads source element i*Offset+A_0 and writes it to the computed flat
                    // position in the dynamic item; the object result is discarded.
                    CallSiteCache.UShortWriteSite.Target(CallSiteCache.UShortWriteSite, this.Context.Context.Item, A_0 * this.Context.Context.Length * this.Context.Context.Stride + i * this.Context.Context.Stride + this.Context.Index, this.Values[i * this.Context.Context.Offset + A_0]);
                }
            }
        }

        /// <summary>
        /// Pairs an array shape with the fixed starting offset added to every target position.
        /// </summary>
        private sealed class FrameLayout
        {
            public int Offset;
            public DicomAttribute.ArrayContext Shape;
        }

        private sealed class UIntPixelWorker
        {
            public uint[] Values;
            public DicomAttribute.FrameLayout Layout;

            /// <summary>
            /// A_0 selects the frame. With Length 3, Stride 2, Offset 1, A_0 1 and i 2, the target
            /// index is 1*3*2+2*2+1=11.
            /// </summary>
            internal void WriteUIntPixels(int A_0)
            {
                for (int i = 0; i < this.Layout.Shape.Length; i++)
                {
                    if (CallSiteCache.UIntWriteSite == null)
                    {
                        CallSiteCache.UIntWriteSite = CallSite<Func<CallSite, object, int, uint, object>>.Create(Binder.SetIndex(CSharpBinderFlags.None, typeof(DicomAttribute), new CSharpArgumentInfo[]
                        {
                            CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null),
                            CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null),
                            CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType, null)
                        }));
                    }

                    // With Shape.Offset 4, that same step reads Values[2*4+1], which is Values[9].
                    CallSiteCache.UIntWriteSite.Target(CallSiteCache.UIntWriteSite, this.Layout.Shape.Item, A_0 * this.Layout.Shape.Length * this.Layout.Shape.Stride + i * this.Layout.Shape.Stride + this.Layout.Offset, this.Values[i * this.Layout.Shape.Offset + A_0]);
                }
            }
        }

        /// <summary>
        /// Produces the byte content for an attribute on demand from the given data set.
        /// </summary>
        public delegate byte[] DelayedDataRoutine(DicomDataSet ds);
    }
}
