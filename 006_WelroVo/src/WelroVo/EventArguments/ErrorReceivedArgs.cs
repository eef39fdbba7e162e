using System;

namespace WelroVo.EventArguments
{
    /// <summary>Provides information on how an Error Was Received</summary>
    public class ErrorReceivedArgs
    {
        private readonly Exception error;
        private readonly DicomAssociation assoc;

        /// <summary>
        /// Both values are fixed at construction. Handlers can read them but cannot replace them.
        /// </summary>
        internal ErrorReceivedArgs(Exception error, DicomAssociation assoc)
        {
            this.error = error;
            this.assoc = assoc;
        }

        /// <summary>The Exception that caused the event</summary>
        public Exception Error { get { return error; } }

        /// <summary>The Association active when the Exception was raised</summary>
        public DicomAssociation Association { get { return assoc; } }
    }
}
