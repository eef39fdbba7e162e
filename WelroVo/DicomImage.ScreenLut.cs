using System;
using System.Collections.Generic;
using System.Drawing;
using WelroVo.Enums;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Builds the screen lookup table for the given bit depth.
        /// </summary>
        /// <param name="Bits">
        /// The number of significant bits in the underlying Dicom pixels.
        /// </param>
        /// <returns>The Array holding the lookup table entries</returns>
        protected Array ScreenLUT(int Bits)
        {
            // Bit depths of 8 or less use an 8-bit table; anything wider uses a 16-bit table.
            DrawType drawType = Bits <= 8 ? DrawType.MONO8 : DrawType.MONO16;
            PresentationLutState lut = BuildLut(drawType, Bits, null, DrawTarget.Lowest, DataSet.Bytes, null, false);

            if (drawType != DrawType.MONO8)
                return lut.GetGreenWords();

            return lut.GetGreenBytes();
        }

        private PresentationLutState BuildLut(DrawType drawType, int bits, IList<Color> colors, DrawTarget target, int bytes, DicomDataSet presentationState, bool explicitWindow)
        {
            bool prepared = false;
            PresentationLutState request = new PresentationLutState();
            request.Initialize(this, drawType, bits, target, explicitWindow, presentationState);
            PresentationLutState lut = null;

            // A cached table is reused only for the image's own colours and when it compares equal
            // to a request built from the same inputs, so any change in draw type, bits, target or
            // presentation state forces a rebuild.
            if (colors == null && pixelSource != null && pixelSource.CompareTo(request) == 0)
            {
                lut = pixelSource;
                return lut;
            }

            // The cache is cleared before rebuilding, so it stays empty if caching is off.
            pixelSource = null;

            if (drawType == DrawType.UNCHANGED)
            {
                lut = new PresentationLutState();
            }
            else
            {
                // The input range covers every stored value for the byte width, for example 0 to
                // 65535 when bytes is 2.
                prepared = PrepareRender(drawType, 0, (1 << bytes * 8) - 1, bits, colors, target, explicitWindow, presentationState);
                if (prepared)
                    lut = PresentationLutState.Rent(request);

                // The request itself is configured when no prepared table could be rented.
                if (lut == null)
                {
                    lut = request;
                    lut.Configure(this, drawType, 0, (1 << bytes * 8) - 1, bits, colors, target, explicitWindow, presentationState, prepared);
                }
            }

            // The new table is cached only for the image's own colours and when the LookupTables
            // bit is set in CacheMode.
            if (colors == null && ((int)CacheMode & (int)CacheTypes.LookupTables) > 0)
                pixelSource = lut;

            return lut;
        }
    }
}
