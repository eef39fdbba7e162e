/*
 * Picks the lookup-table state used to draw one frame. It loads a candidate state from this image
 * and the options, and returns the cached state when the two compare equal. Otherwise it returns
 * an empty state for UNCHANGED drawing, or reuses a shared cached state, or configures the
 * candidate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        private LutState ResolveFrame(DrawType drawType, int frame, IList<Color> colours, DrawOptions options, int bytesPerSample, DicomDataSet dataSet, bool flag)
        {
            LutState loaded = new LutState();
            loaded.LoadImage(this, drawType, frame, options, flag, dataSet);
            LutState result = null;

            // A zero comparison means the cached state still matches these inputs, so it is
            // returned unchanged.
            if (cache != null && cache.CompareTo(loaded) == 0)
            {
                return cache;
            }

            if (cache != null)
            {
                cache = null;
            }

            if (drawType == DrawType.UNCHANGED)
            {
                result = new LutState();
            }
            else
            {
                // The sample range covers every value the sample width can hold; for example, 2
                // bytes per sample gives 0 to (1 << 16) - 1 = 65535.
                bool needsRender = this.NeedsRenderPass(drawType, 0, (1 << (bytesPerSample * 8)) - 1, frame, colours, options, flag, dataSet);
                if (needsRender)
                {
                    result = LutState.AcquireFromCache(loaded);
                }
                // Reached when no render pass is needed or the shared cache had no match, so the
                // loaded candidate is configured and returned.
                if (result == null)
                {
                    result = loaded;
                    result.Configure(this, drawType, 0, (1 << (bytesPerSample * 8)) - 1, frame, colours, options, flag, dataSet, needsRender);
                }
            }

            return result;
        }
    }
}
