using System;
using System.Drawing;

namespace ceTe.BelleTor.Viewer
{
    /// <summary>
    /// A place in the document that the view history can go back to: page, zoom and scroll offset.
    /// </summary>
    internal class View
    {
        private int startPageNumber;
        private float zoom;
        private Point offset;

        internal View(int startPageNumber, float zoom, Point offset)
        {
            this.startPageNumber = startPageNumber;
            this.zoom = zoom;
            this.offset = offset;
        }

        internal int StartPageNumber { get { return startPageNumber; } }
        internal float Zoom { get { return zoom; } }
        internal Point Offset { get { return offset; } }

        /// <summary>
        /// The same zoom and offset, on any page.
        /// </summary>
        internal bool IsSameLocation(View view)
        {
            return zoom == view.zoom && offset == view.offset;
        }

        public override bool Equals(object obj)
        {
            View view = obj as View;
            return view != null && view.startPageNumber == startPageNumber && IsSameLocation(view);
        }

        public override int GetHashCode()
        {
            return startPageNumber ^ zoom.GetHashCode() ^ offset.GetHashCode();
        }
    }

    /// <summary>
    /// What the panel shows: the zero-based page, the zoom in percent, and how the zoom follows
    /// the panel's size.
    /// </summary>
    internal class RenderState
    {
        internal int Page;
        internal float Zoom = 100;
        internal ZoomMode ZoomMode;
    }

    /// <summary>
    /// The page drawn in the panel and where, in panel pixels.
    /// </summary>
    internal class PageInfo
    {
        internal int Index;
        internal Rectangle Bounds;

        internal PageInfo(int index, Rectangle bounds)
        {
            Index = index;
            Bounds = bounds;
        }
    }

    /// <summary>
    /// The one-based page number and zoom of a view the panel has drawn.
    /// </summary>
    internal class ViewChangedEventArgs : EventArgs
    {
        internal int PageNumber;
        internal float Zoom;

        internal ViewChangedEventArgs(int pageNumber, float zoom)
        {
            PageNumber = pageNumber;
            Zoom = zoom;
        }
    }

    [Flags]
    internal enum MatchOptions
    {
        None = 0,
        CaseSensitive = 1,
        WholeWordOnly = 2,
        All = 3
    }
}
