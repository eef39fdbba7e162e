// Stand-in for the PDF engine: the document is parsed by the PdfPig package, which reads the page
// count, each page's size and the outline; the engine's own parser is not rebuilt.
using System.Collections.Generic;
using System.Drawing;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Outline;

namespace ceTe.BelleTor.Viewer
{
    /// <summary>
    /// A PDF document opened from its bytes.
    /// </summary>
    public class PdfDocument
    {
        private SizeF[] pageSizes;
        private BookmarkList outline;

        /// <summary>
        /// Reads the whole document at once; PdfPig gives a turned page's size as it is shown.
        /// </summary>
        public PdfDocument(byte[] data)
        {
            outline = new BookmarkList();
            using (UglyToad.PdfPig.PdfDocument document = UglyToad.PdfPig.PdfDocument.Open(data))
            {
                pageSizes = new SizeF[document.NumberOfPages];
                for (int i = 0; i < pageSizes.Length; i++)
                {
                    Page page = document.GetPage(i + 1);
                    pageSizes[i] = new SizeF((float)page.Width, (float)page.Height);
                }
                Bookmarks bookmarks;
                if (document.TryGetBookmarks(out bookmarks))
                    AddBookmarks(outline, bookmarks.Roots);
            }
        }

        internal int PageCount
        {
            get { return pageSizes.Length; }
        }

        internal BookmarkList Outline
        {
            get { return outline; }
        }

        /// <summary>
        /// The page's size in points; the index is zero-based.
        /// </summary>
        internal SizeF GetPageSize(int index)
        {
            return pageSizes[index];
        }

        /// <summary>
        /// A bookmark that points to no page of this document gets page number 0.
        /// </summary>
        private static void AddBookmarks(BookmarkList list, IReadOnlyList<BookmarkNode> nodes)
        {
            foreach (BookmarkNode node in nodes)
            {
                DocumentBookmarkNode target = node as DocumentBookmarkNode;
                Bookmark bookmark = new Bookmark(node.Title, target == null ? 0 : target.PageNumber);
                AddBookmarks(bookmark.ChildBookmarks, node.Children);
                list.Add(bookmark);
            }
        }
    }
}
