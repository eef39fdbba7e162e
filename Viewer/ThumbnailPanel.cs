using System;
using System.Drawing;
using System.Windows.Forms;
using ceTe.BelleTor.Viewer;

/// <summary>
/// The pages as thumbnails in one scrolling column, each in a cell of the thumbnail size plus 20
/// pixels; a left click goes to the page.
/// </summary>
internal class ThumbnailPanel : Panel {
    // Fields
    private ceTe.BelleTor.Viewer.PdfViewer viewer;
    private Size thumbnailSize;

    // Methods
    internal ThumbnailPanel(ceTe.BelleTor.Viewer.PdfViewer viewer, Size thumbnailSize) {
        this.viewer = viewer;
        this.thumbnailSize = thumbnailSize;
        this.AutoScroll = true;
        this.DoubleBuffered = true;
        this.BackColor = Color.FromArgb(86, 86, 86);
        this.LoadPages();
    }

    internal void LoadPages() {
        int count = this.viewer.Document == null ? 0 : this.viewer.Document.PageCount;
        this.AutoScrollMinSize = new Size(this.thumbnailSize.Width + 20, count * (this.thumbnailSize.Height + 20));
        this.Invalidate();
    }

    internal void GoToClickedPage(System.Windows.Forms.MouseEventArgs e) {
        if (e.Button == MouseButtons.Left) {
            this.viewer.Panel.GoToPage((e.Y - this.AutoScrollPosition.Y) / (this.thumbnailSize.Height + 20));
        }
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        this.GoToClickedPage(e);
    }

    /// <summary>
    /// Each page is drawn through the engine, scaled to fit the thumbnail size, with its number
    /// below it.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        if (this.viewer.Document == null) {
            return;
        }
        int cell = this.thumbnailSize.Height + 20;
        for (int i = 0; i < this.viewer.Document.PageCount; i++) {
            int top = i * cell + this.AutoScrollPosition.Y;
            if (top + cell < 0 || top > this.Height) {
                continue;
            }
            SizeF size = this.viewer.Document.GetPageSize(i);
            float scale = Math.Min(this.thumbnailSize.Width / size.Width, this.thumbnailSize.Height / size.Height);
            Rectangle bounds = new Rectangle(10 + this.AutoScrollPosition.X, top + 4, (int)(size.Width * scale), (int)(size.Height * scale));
            this.viewer.Panel.DrawPage(e.Graphics, i, bounds);
            TextRenderer.DrawText(e.Graphics, (i + 1).ToString(), this.Font, new Point(bounds.X, bounds.Bottom + 1), Color.White);
        }
    }
}
