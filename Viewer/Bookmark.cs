using System.Collections.ObjectModel;

namespace ceTe.BelleTor.Viewer
{
    /// <summary>
    /// An entry of the document's outline.
    /// </summary>
    public class Bookmark
    {
        private string text;
        private int pageNumber;
        private BookmarkList childBookmarks;
        // Set by the bookmarks panel: the depth of the row and whether its children are listed.
        internal int Level;
        internal bool Expanded;

        internal Bookmark(string text, int pageNumber)
        {
            this.text = text;
            this.pageNumber = pageNumber;
            childBookmarks = new BookmarkList();
        }

        public string Text { get { return text; } }

        /// <summary>
        /// The one-based number of the page the bookmark goes to.
        /// </summary>
        public int PageNumber { get { return pageNumber; } }

        public BookmarkList ChildBookmarks { get { return childBookmarks; } }
    }

    public class BookmarkList : Collection<Bookmark>
    {
        internal BookmarkList()
        {
        }
    }
}
