/*
 * Describes a received frame by its number, the DicomDataSet instance it belongs to and the
 * association it arrived on. All three properties are publicly settable. With no explicit
 * constructor, a new object starts at 0 and nulls.
 */
using System;

namespace WelroVo.EventArguments
{
    public class FrameReceivedArgs : EventArgs
    {
        private int _iframeNumber;
        private DicomDataSet _sInstance;
        private DicomAssociation _sAssociation;

        public int FrameNumber
        {
            get { return _iframeNumber; }
            set { _iframeNumber = value; }
        }
        public DicomDataSet Instance
        {
            get { return _sInstance; }
            set { _sInstance = value; }
        }

        public DicomAssociation Association
        {
            get { return _sAssociation; }
            set { _sAssociation = value; }
        }
    }
}
