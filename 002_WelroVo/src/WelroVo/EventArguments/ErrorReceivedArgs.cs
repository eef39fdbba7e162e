/*
 * Pairs an exception with the DicomAssociation it relates to. The internal constructor sets both
 * once, and afterwards they can only be read.
 */
using System;

namespace WelroVo.EventArguments
{
    public class ErrorReceivedArgs 
    {
        private readonly Exception _error;
        private readonly DicomAssociation _association;
        internal ErrorReceivedArgs(Exception error, DicomAssociation association)
        {
            this._error = error;
            this._association = association;
        }

        public Exception Error
        {
            get { return _error; }
        }
        public DicomAssociation Association
        {
            get { return _association; }
        }
    }
}
