using System.Collections.Generic;
using System.IO;

namespace WelroVo.EventArguments
{
    /// <summary>
    /// Information supplied to observers when fragment validation in progress and main events are being raised; observers can change this information to fix the fragments; instance of this class is dereferenced after the return of the main events.
    /// </summary>
    public class ValidateFragmentsArgs
    {
        /// <summary>
        /// The offset table is exposed by reference, so a handler can change entries in place or
        /// replace it.
        /// </summary>
        uint[] _bot;
        /// <summary>
        /// Outer list is per frame, inner list holds that frame's fragment streams in order.
        /// </summary>
        List<List<Stream>> _frags;
        bool _modified;
        DicomDataSet _attB;
        /// <summary>
        /// The basic offset table as supplied in the dataset.
        /// </summary>
        public uint[] BasicOffsetTable
        {
            get
            {
                return _bot;
            }
            // Setting the table or fragments alone has no effect unless Modified is also set true.
            set
            {
                _bot = value;
            }
        }
        /// <summary>
        /// The fragments, one sublist for each frame
        /// </summary>
        public List<List<Stream>> Fragments
        {
            get
            {
                return _frags;
            }
            set
            {
                _frags = value;
            }
        }
        /// <summary>
        /// If True, the fragments will be read from the Fragments member. All fragments need to be supplied, but constituents in fragments may be changed or returned in different order.
        /// </summary>
        public bool Modified
        {
            get
            {
                return _modified;
            }
            // When true, every fragment must be supplied through Fragments, since they are read
            // from there instead of the original data.
            set
            {
                _modified = value;
            }
        }
        /// <summary>
        /// The current dataset
        /// </summary>
        public DicomDataSet DataSet
        {
            get
            {
                return _attB;
            }
            // Only the library assigns the dataset; handlers can read it but not swap it.
            internal set
            {
                _attB = value;
            }
        }
    }
}
