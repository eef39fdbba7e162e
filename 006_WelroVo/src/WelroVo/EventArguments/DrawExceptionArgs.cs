using System;

namespace WelroVo.EventArguments
{
    /// <summary>Provides information for a DrawException event</summary>
    public class DrawExceptionArgs
    {
        private readonly DicomViewer viewer;
        private readonly Exception exception;
        private readonly int index;
        private bool drawExceptionOnViewer;

        /// <summary>
        /// The parameter order (Viewer, Index, Exception) differs from the field order. Callers
        /// must pass the index second.
        /// </summary>
        internal DrawExceptionArgs(DicomViewer Viewer, int Index, Exception Exception)
        {
            this.viewer = Viewer;
            this.exception = Exception;
            // This defaults to true, so the exception is drawn on the control unless a handler
            // clears the flag.
            this.drawExceptionOnViewer = true;
            this.index = Index;
        }

        /// <summary>The associated DicomViewer</summary>
        public DicomViewer Viewer { get { return viewer; } }

        /// <summary>The Exception raised</summary>
        public Exception Exception { get { return exception; } }

        /// <summary>The viewer index of the exception</summary>
        public int Index { get { return index; } }

        /// <summary>Sets whether the exception is drawn on the control</summary>
        public bool DrawExceptionOnViewer { get { return drawExceptionOnViewer; } set { drawExceptionOnViewer = value; } }
    }
}
