using System;

namespace ceTe.BelleTor.Viewer
{
    /// <summary>
    /// What the mouse does on the pages.
    /// </summary>
    public enum CursorMode
    {
        None,
        PanningMode,
        TextSelectionMode
    }

    /// <summary>
    /// Provides data for the CursorModeChanged event.
    /// </summary>
    public class CursorModeChangedEventArgs : EventArgs
    {
        private CursorMode cursorMode;

        internal CursorModeChangedEventArgs(CursorMode cursorMode)
        {
            this.cursorMode = cursorMode;
        }

        /// <summary>
        /// The mode now in force.
        /// </summary>
        public CursorMode CursorMode
        {
            get { return cursorMode; }
        }
    }

    /// <summary>
    /// How the zoom follows the size of the viewer: None keeps the zoom that was set, FitWidth fits
    /// the page's width and FitPage the whole page.
    /// </summary>
    public enum ZoomMode
    {
        None,
        FitWidth,
        FitPage
    }
}
