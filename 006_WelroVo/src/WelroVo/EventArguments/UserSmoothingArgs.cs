/*
 * Carries the areas, sizes, source and destination arrays and transform Matrix as public mutable
 * fields, with no checks.
 */
using System.Drawing.Drawing2D;
using WelroVo;
using System;
using System.Drawing;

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
