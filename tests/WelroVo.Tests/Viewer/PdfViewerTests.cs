using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using ceTe.BelleTor.Viewer;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Outline;
using UglyToad.PdfPig.Outline.Destinations;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace WelroVo.Tests.Viewer
{
    public class PdfViewerTests
    {
        // An A4 page and a 300 x 200 point page, with a bookmark to page 2.
        private static PdfDocument TwoPages()
        {
            PdfDocumentBuilder builder = new PdfDocumentBuilder();
            builder.AddPage(PageSize.A4);
            builder.AddPage(300, 200);
            // PdfPig page numbers start at 1, so this targets the second page.
            ExplicitDestination page2 = new ExplicitDestination(2, ExplicitDestinationType.FitPage, ExplicitDestinationCoordinates.Empty);
            builder.Bookmarks = new Bookmarks(new BookmarkNode[] { new DocumentBookmarkNode("Second", 0, page2, new BookmarkNode[0]) });
            return new PdfDocument(builder.Build());
        }

        [Fact]
        public void OpenedPdfPagesOnAndZoomsIn()
        {
            using (PdfViewer viewer = new PdfViewer())
            {
                viewer.Open(TwoPages());
                viewer.Panel.OnNextPage(null, EventArgs.Empty);
                viewer.Panel.OnZoomIn(null, EventArgs.Empty);

                // Page indexes count from zero, so the second page is index 1.
                Assert.Equal(1, viewer.Panel.CurrentPageInfo.Index);
                // 450 x 300 is the 300 x 200 point second page scaled by 1.5, so one zoom-in step
                // must give that scale.
                Assert.Equal(new Size(450, 300), viewer.Panel.CurrentPageInfo.Bounds.Size);
            }
        }

        // With more than 30 views in the history, going back to the oldest and then taking a new
        // view puts the new view after the oldest and ends the forward history.
        [Fact]
        public void NewViewAfterGoingBackToTheOldestOfAFullHistory()
        {
            using (PdfViewer viewer = new PdfViewer())
            {
                viewer.Open(TwoPages());
                ViewerPanel panel = viewer.Panel;
                // Forty pushes go past the 30-view limit, so the oldest entries have already been
                // dropped when walking back.
                for (int i = 1; i <= 40; i++)
                    panel.PushView(new ceTe.BelleTor.Viewer.View(1, 1f + i / 10f, Point.Empty));
                while (panel.HistoryNode.Previous != null)
                    panel.OnPreviousView(null, EventArgs.Empty);
                var oldest = panel.HistoryNode;

                panel.PushView(new ceTe.BelleTor.Viewer.View(2, 1f, Point.Empty));

                Assert.Same(oldest, panel.HistoryNode.Previous);
                Assert.Null(panel.HistoryNode.Next);
            }
        }

        [Fact]
        public void BookmarksPaneListsOutlineAndGoesToItsPage()
        {
            using (Form form = new Form())
            {
                // Disposing the form disposes the viewer with it.
                PdfViewer viewer = new PdfViewer();
                viewer.Dock = DockStyle.Fill;
                form.Controls.Add(viewer);
                // Button.PerformClick raises Click only when the button can be selected, which
                // needs a visible form.
                form.Show();
                viewer.Open(TwoPages());
                ZoomToolbar pane = viewer.Controls.OfType<ZoomToolbar>().Single();
                pane.BookmarksButton.PerformClick();
                Bookmark bookmark = pane.Bookmarks.Bookmarks.Single();

                pane.Bookmarks.GoToBookmark(bookmark);

                Assert.Equal("Second", bookmark.Text);
                Assert.Equal(1, viewer.Panel.CurrentPageInfo.Index);
            }
        }

        [Fact]
        public void PrintingRaisesEachPageThenTheDocument()
        {
            using (PdfViewer viewer = new PdfViewer())
            using (Bitmap sheet = new Bitmap(850, 1100))
            using (Graphics graphics = Graphics.FromImage(sheet))
            {
                viewer.Open(TwoPages());
                List<string> events = new List<string>();
                viewer.PagePrinting += (s, e) => events.Add("page " + e.PageNumber);
                viewer.DocumentPrinted += (s, e) => events.Add("document");
                PagePrinter printer = viewer.CreatePagePrinter();
                PrintPageEventArgs page;
                // This loop plays the part of PrintDocument, calling again while HasMorePages is
                // true. Each pass needs new args because the handler sets HasMorePages on them.
                do
                {
                    page = new PrintPageEventArgs(graphics, Rectangle.Empty, Rectangle.Empty, null);
                    printer.OnPrintPage(null, page);
                } while (page.HasMorePages);

                // Page numbers start at 1, and the document event comes once, after the last page.
                Assert.Equal(new[] { "page 1", "page 2", "document" }, events);
            }
        }
    }
}
