using System.Drawing.Drawing2D;

namespace WelroVo.EventArguments
{
    /// <summary>
    /// Information supplied to observers when user smoothing needed. Technical.
    /// </summary>
    public class UserSmoothingArgs
    {
        /// <summary>
        /// Destination byte buffer
        /// </summary>
        public System.Array Destination;
        /// <summary>
        /// Size of destination buffer
        /// </summary>
        public System.Drawing.Size DestinationSize;
        /// <summary>
        /// Area to map into
        /// </summary>
        public System.Drawing.Rectangle MapArea;
        /// <summary>
        /// Matrix representing draw parameters
        /// </summary>
        public Matrix Matrix;
        /// <summary>
        /// Source byte buffer
        /// </summary>
        public System.Array Source;
        /// <summary>
        /// Subsection of source image to take
        /// </summary>
        public System.Drawing.Rectangle SourceArea;
        /// <summary>
        /// Area to draw
        /// </summary>
        public System.Drawing.Rectangle AreaToDraw;
    }
}
