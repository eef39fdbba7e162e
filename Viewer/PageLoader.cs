/*
 * Holds the document and panel a page loader works on, plus the state its render and text threads
 * share: a sync object, four auto-reset pause events, continue flags, a resource cache and a text
 * layer. The constructor stores the document and panel, then calls Initialize. Properties hand
 * this state to other types; only ContinueSearch can be written from outside. Dispose takes the
 * managed release path and suppresses finalization.
 */
using System;
using System.Drawing;
using System.Threading;

namespace ceTe.BelleTor.Viewer
{
    internal partial class PageLoader : IDisposable
    {
        internal object syncRoot;
        private ViewerPanel _panel;
        private PdfDocument _document;
        private Rectangle _bounds;
        private ResourceCache _resourceCache;
        private TextLayer _textLayer;
        private Thread _renderThread;
        private bool _renderThreadRunning;
        private Thread _textThread;
        private bool _textThreadRunning;
        /// <summary>
        /// An AutoResetEvent releases one waiting thread per Set and then resets itself, so each
        /// Set lets one waiter through.
        /// </summary>
        private AutoResetEvent _pauseBitmap;
        private AutoResetEvent _pauseScrolling;
        private AutoResetEvent _pauseText;
        private AutoResetEvent _pauseImage;
        private PdfViewer _viewer;
        private Graphics _graphics;
        private bool _continueBitmap;
        private bool _continueScrolling;
        private bool _continueText;
        private bool _continueImage;
        /// <summary>
        /// Read and written through ContinueSearch with no lock around it.
        /// </summary>
        private bool _continueSearch;

        /// <summary>
        /// The panel passed in is kept for the loader's threads and events.
        /// </summary>
        internal PageLoader(PdfDocument document, ViewerPanel panel)
        {
            _document = document;
            _panel = panel;
            // Both fields are set before this call, so Initialize can read the document and panel.
            Initialize();
        }

        private void ReleaseUnmanagedResources()
        {

        }

        internal bool ContinueSearch
        {
            get { return _continueSearch; }
            set { _continueSearch = value; }
        }

        internal PdfDocument Document
        {
            get { return _document; }
        }
        internal ViewerPanel Panel
        {
            get { return _panel; }
        }

        internal TextLayer TextLayer
        {
            get { return _textLayer; }
        }
        internal ResourceCache Cache
        {
            get { return _resourceCache; }
        }
        internal AutoResetEvent PauseBitmap
        {
            get { return _pauseBitmap; }
        }
        internal AutoResetEvent PauseImage
        {
            get { return _pauseImage; }
        }

        /// <summary>
        /// Managed release only when disposing from code; otherwise only the unmanaged step runs.
        /// </summary>
        protected virtual void DisposeCore(bool disposing)
        {
            if (disposing)
            {
                ReleaseResources();
            }
            else
            {
                // This step is empty, so a call that does not come from Dispose frees nothing.
                ReleaseUnmanagedResources();
            }
        }

        /// <summary>
        /// Finalization is suppressed since all cleanup has run here.
        /// </summary>
        public void Dispose()
        {
            DisposeCore(true);
            GC.SuppressFinalize(this);
        }
    }
}
