/*
 * Groups the source and destination arrays, areas, size and transform matrix that a
 * caller-supplied smoothing routine receives.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace WelroVo.EventArguments
{
	public class UserSmoothingArgs
	{
		public Rectangle AreaToDraw;
		public Array Destination;
		public Size DestinationSize;
		public Rectangle MapArea;
		public Matrix Matrix;
		public Array Source;
		public Rectangle SourceArea;
	}
}
