using System;
using System.Drawing;
using System.Windows.Forms;
using ceTe.BelleTor.Viewer;

internal partial class BookmarkPanel {
    // Methods
    internal BookmarkPanel(ZoomToolbar toolbar, ViewerPanel viewerPanel, ceTe.BelleTor.Viewer.PdfViewer viewer) {
        this.toolbar = toolbar;
        this.viewerPanel = viewerPanel;
        this.viewer = viewer;
        // Row height and margins drive painting, hit testing and the scroll range together.
        this.rowHeight = 18;
        this.marginLeft = 4;
        this.marginTop = 2;
        // Starts empty, and itemCount starts at zero, so painting and clicks before any load touch
        // no row.
        this.bookmarks = new Bookmark[0];
        this.pen = new Pen(Color.Gray);
        this.scrollBar = new VScrollBar();
        this.BackColor = Color.White;
        // Double buffering keeps the rows from flickering on each repaint.
        this.DoubleBuffered = true;
        this.Controls.Add(this.scrollBar);
        this.scrollBar.Scroll += new ScrollEventHandler(this.OnScroll);
        this.Resize += new EventHandler(this.PositionScrollBar);
        this.MouseWheel += new MouseEventHandler(this.OnMouseWheel);
        this.MouseDown += new MouseEventHandler(this.FocusOnClick);
        this.MouseClick += new MouseEventHandler(this.ForwardMouseClick);
        this.MouseMove += new MouseEventHandler(this.HandleMouseMove);
        this.Enter += new EventHandler(this.OnEnterFocus);
    }

    /// <summary>
    /// Each removal matches its handler, because delegates compare by target and method.
    /// </summary>
    private void ReleaseManaged() {
        this.scrollBar.Scroll -= new ScrollEventHandler(this.OnScroll);
        this.Resize -= new EventHandler(this.PositionScrollBar);
        this.MouseWheel -= new MouseEventHandler(this.OnMouseWheel);
        this.MouseDown -= new MouseEventHandler(this.FocusOnClick);
        this.MouseClick -= new MouseEventHandler(this.ForwardMouseClick);
        this.MouseMove -= new MouseEventHandler(this.HandleMouseMove);
        this.Enter -= new EventHandler(this.OnEnterFocus);
        this.pen.Dispose();
    }

    /// <summary>
    /// Scrolls the rows to the scroll bar's value, in pixels.
    /// </summary>
    private void ScrollTo(int value) {
        this.position = value;
        this.Invalidate();
    }

    internal void LoadBookmarks(BookmarkList list) {
        this.bookmarkList = list;
        this.tree = new BookmarkTree(list);
        this.UpdateRows();
    }

    internal void ExpandAll(bool expanded) {
        // The tree is null until LoadBookmarks runs.
        if (this.tree != null) {
            this.tree.ExpandAll(expanded);
            this.UpdateRows();
        }
    }

    internal void GoToBookmark(Bookmark bookmark) {
        this.selectedBookmark = bookmark;
        // The page number is passed less one, so page 1 goes to index 0.
        this.viewerPanel.GoToPage(bookmark.PageNumber - 1);
        this.Invalidate();
    }

    /// <summary>
    /// Needs a loaded tree.
    /// </summary>
    private void UpdateRows() {
        this.bookmarks = this.tree.Rows();
        this.itemCount = this.bookmarks.Length;
        // The maximum is in pixels; for example, 10 rows give 2 + 10 × 18 = 182.
        this.scrollBar.Maximum = this.marginTop + this.itemCount * this.rowHeight;
        // Kept at least 1 so that a zero-height panel still gives a valid page step.
        this.scrollBar.LargeChange = Math.Max(1, this.Height);
        this.Invalidate();
    }

    /// <summary>
    /// A left click on the box before a bookmark with children opens or closes it; elsewhere on
    /// the row it goes to the bookmark's page.
    /// </summary>
    protected override void OnMouseClick(MouseEventArgs e) {
        base.OnMouseClick(e);
        // Example: Y 40 with position 20 gives (40 + 20 − 2) / 18 = 3. Division truncates toward
        // zero, so a click in the top margin counts as row 0.
        int row = (e.Y + this.position - this.marginTop) / this.rowHeight;
        if (e.Button != MouseButtons.Left || row < 0 || row >= this.itemCount) {
            return;
        }
        Bookmark bookmark = this.bookmarks[row];
        // The toggle zone ends 12 pixels past the indent; at level 2 that means X below 4 + 32 +
        // 12 = 48.
        if (bookmark.ChildBookmarks.Count > 0 && e.X < this.marginLeft + bookmark.Level * 16 + 12) {
            bookmark.Expanded = !bookmark.Expanded;
            this.UpdateRows();
        } else {
            this.GoToBookmark(bookmark);
        }
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        for (int i = 0; i < this.itemCount; i++) {
            Bookmark bookmark = this.bookmarks[i];
            int x = this.marginLeft + bookmark.Level * 16;
            int y = this.marginTop + i * this.rowHeight - this.position;
            // Rows wholly above or below the visible height are skipped.
            if (y + this.rowHeight < 0 || y > this.Height) {
                continue;
            }
            if (bookmark == this.selectedBookmark) {
                e.Graphics.FillRectangle(SystemBrushes.ControlLight, 0, y, this.Width, this.rowHeight);
            }
            if (bookmark.ChildBookmarks.Count > 0) {
                // An 8-pixel box with a minus sign; the vertical stroke added when collapsed turns
                // it into a plus.
                e.Graphics.DrawRectangle(this.pen, x, y + 5, 8, 8);
                e.Graphics.DrawLine(this.pen, x + 2, y + 9, x + 6, y + 9);
                if (!bookmark.Expanded) {
                    e.Graphics.DrawLine(this.pen, x + 4, y + 7, x + 4, y + 11);
                }
            }
            // The text starts where the toggle zone ends, 12 pixels past the indent.
            TextRenderer.DrawText(e.Graphics, bookmark.Text, this.Font, new Point(x + 12, y + 2), this.ForeColor);
        }
    }
}
