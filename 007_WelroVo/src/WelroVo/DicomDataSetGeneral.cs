using System.Collections.Generic;
using WelroVo.Internal;

namespace WelroVo
{
    public partial class DicomDataSet
    {
        /// <summary>
        /// Calculates a sub set of the current dataset containing the request frames
        /// </summary>
        /// <param name="Frames"></param>
        /// <returns></returns>
        public DicomDataSet FrameSubSet(IEnumerable<uint> Frames)
        {
            // Passing null as the second argument requests extraction with no extra option.
            return ExtractFrames(Frames, null);
        }
    }
}
