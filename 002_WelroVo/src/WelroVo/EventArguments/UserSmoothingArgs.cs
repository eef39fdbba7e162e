/*
 * Groups, as public mutable fields with no logic, source and destination arrays, their rectangles,
 * a destination size and a transform Matrix.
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
