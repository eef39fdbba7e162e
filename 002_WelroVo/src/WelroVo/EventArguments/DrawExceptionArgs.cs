/*
 * Bundles an exception raised while drawing with the DicomViewer and the integer index it
 * concerns, plus one writable flag.
 */
using System;

namespace WelroVo.EventArguments
{ 
    public class DrawExceptionArgs
    {
        private readonly DicomViewer _sViewer;
        private readonly Exception _eException;
        private readonly int _iIndex;
        private bool _DrawExceptionOnViewer;

        /// <summary>
        /// Viewer, index and exception are fixed once built. Only DrawExceptionOnViewer can change
        /// afterwards, and it starts true.
        /// </summary>
        internal DrawExceptionArgs(DicomViewer viewer, int index, Exception exception)
        {
            _sViewer = viewer;
            _eException = exception;
            DrawExceptionOnViewer = true;
            _iIndex = index;
        }

        public DicomViewer Viewer
        {
            get { return _sViewer; }
        }

        public Exception Exception
        {
            get { return _eException; }
        }

        public int Index
        {
            get { return _iIndex; }
        }

        public bool DrawExceptionOnViewer
        {
            get { return _DrawExceptionOnViewer; }
            set { _DrawExceptionOnViewer = value; }
        }
    }
}
