/*
 * Produces the display lookup state for drawing one frame: a candidate is loaded from the draw
 * settings and, if it compares equal to the instance's cached buffer, that buffer is returned;
 * otherwise a new state is built.
 */
namespace WelroVo
{
    using WelroVo.Enums;
    using System;
    using System.Collections.Generic;
    using System.Drawing;

    public partial class DicomImage : IDisposable
    {
        private DisplayLutState BuildBuffer
        	(
		DrawType     drawType,
		int          frame,
		IList<Color> colours,
		ChannelId    channel,
		int          bytesPerSample,

		DicomDataSet dataSet,

		bool         option
	)
	{
	bool needsLut = false;

	DisplayLutState candidate, result;

	candidate = new DisplayLutState();

	candidate.LoadImage
	  (
	  this,
	  drawType,
	  frame,
	  channel,
	  option,
	  dataSet
	  );

	result = null;

	if (this.cachedBuffer != null && this.cachedBuffer.CompareTo(candidate) == 0)
	   return this.cachedBuffer;

	this.cachedBuffer = null;

	if (drawType == DrawType.UNCHANGED)
	   {
	   result = new DisplayLutState();
	   }
	else
	   {
	   // The upper bound is the largest sample value: 2 bytes gives 1 << 16, minus 1, so 65535.
	   needsLut = this.RequiresLutPass(drawType, 0, (1 << (bytesPerSample << 3)) - 1, frame, colours, channel, option, dataSet);

	   if (needsLut)
	      result = DisplayLutState.GetCached(candidate);

	   // This is reached when no LUT pass is needed or no shared state matched, so the candidate
	   // is filled in place.
	   if (result == null)
	      {
	      result = candidate;

	      result.Apply
	        (
	        this,
	        drawType,
	        0,
	        (1 << (bytesPerSample << 3)) - 1,
	        frame,
	        colours,
	        channel,
	        option,
	        dataSet,
	        needsLut
	        );
	      }
	   }

	return result;
	}
    }
}
