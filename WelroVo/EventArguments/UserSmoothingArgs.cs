using System;
using System.Drawing.Drawing2D;
using System.Drawing;

namespace WelroVo.EventArguments
{
    /// <summary>
    /// UserSmoothingArgs is a custom return class for passing parameters to the user buffer filling function
    /// </summary>
    public class UserSmoothingArgs
    {
        
        /// <summary>
        /// The target array that will hold the response from the event.
        /// </summary>
        public Array Destination;

        /// <summary>
        /// The clipping rectangle for the output array
        /// </summary>
        public Rectangle AreaToDraw;

        /// <summary>
        /// The logical size of the overall target.
        /// </summary>
        public Size DestinationSize;

        /// <summary>
        /// The source array of original pixels.
        /// </summary>
        public Array Source;
        
        /// <summary>
        /// The pixel area covered by the source
        /// </summary>
        public Rectangle SourceArea;

        /// <summary>
        /// The transform matrix for the image.
        /// </summary>
        public Matrix Matrix;

        /// <summary>
        /// Left undocumented; like the other fields it stays at its default, an empty rectangle,
        /// unless set.
        /// </summary>
        public Rectangle MapArea;

        public UserSmoothingArgs()
        {

        }

    }
}
