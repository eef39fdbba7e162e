/*
 * Side pane control that switches between a bookmark panel and a thumbnail panel and shows a
 * right-click context menu over either one. The button clicks call ShowBookmarks or
 * ShowThumbnails. The enlarge and shrink menu items rescale thumbnailSize and rebuild the
 * thumbnail panel. Ctrl+F opens the viewer panel's search. The private event handlers catch
 * exceptions and pass them to the PdfViewer's HandleException when a viewer is set. Dispose(true)
 * runs Cleanup, which detaches handlers and disposes the context menu and both panels.
 */
using ceTe.BelleTor.Viewer;
internal partial class ZoomToolbar : System.Windows.Forms.UserControl {
    // Fields
    private ceTe.BelleTor.Viewer.PdfViewer viewer;
    private ViewerPanel viewerPanel;
    private System.Windows.Forms.Button bookmarksButton;
    private System.Windows.Forms.Button pagesButton;
    private System.Windows.Forms.Button closeButton;
    private System.Windows.Forms.ToolTip toolTip;
    private System.Windows.Forms.Label titleLabel;
    private System.Windows.Forms.Panel headerPanel;
    private System.Windows.Forms.Panel buttonPanel;
    private System.Windows.Forms.Panel contentPanel;
    private bool panelOpen;
    /// <summary>
    /// The enlarge and shrink handlers clear this before the thumbnail panel is rebuilt;
    /// ThumbnailsCreated exposes it read-only.
    /// </summary>
    private bool thumbnailsCreated;
    private bool thumbnailsVisible;
    private bool bookmarksButtonVisible;
    private bool bookmarksVisible;
    private int splitPosition;
    private BookmarkPanel bookmarkPanel;
    private ThumbnailPanel thumbnailPanel;
    private System.Windows.Forms.ContextMenu contextMenu;
    private System.Windows.Forms.MenuItem enlargeMenuItem;
    private System.Windows.Forms.MenuItem shrinkMenuItem;
    private System.Windows.Forms.MenuItem goToBookmarkMenuItem;
    private System.Windows.Forms.MenuItem separatorMenuItem;
    private System.Windows.Forms.MenuItem expandAllMenuItem;
    private System.Windows.Forms.MenuItem collapseAllMenuItem;
    private System.Windows.Forms.MenuItem hidePaneMenuItem;
    private int preferredWidth;
    /// <summary>
    /// In the code shown, only the enlarge and shrink handlers change this. Enlarging keeps a new
    /// size only below 1000 per side, and shrinking keeps one only above 100 per side.
    /// </summary>
    private System.Drawing.Size thumbnailSize;

    // Methods
    internal ZoomToolbar(ceTe.BelleTor.Viewer.PdfViewer viewer) {
        // succeeded becomes true only after BuildLayout returns. If BuildLayout throws, the
        // finally block disposes the base control and the exception still leaves the constructor,
        // so the caller gets no partly built toolbar.
        bool succeeded = false;
        try {
            this.viewer = viewer;
            this.BuildLayout();
            // Default panel width of 400 pixels, set after the layout code in BuildLayout() has run.
            this.preferredWidth = 400;
            succeeded = true;
        }
        finally {
            if (!succeeded) {
                base.Dispose(true);
            }
        }
    }

    internal void HandleFindShortcut(object sender, System.Windows.Forms.KeyEventArgs e) {
        // Exact match, so only Ctrl+F triggers search; Ctrl+Shift+F or Ctrl+Alt+F do nothing.
        // viewerPanel must already be assigned through ViewerPanel.
        if ((e.KeyData) == (System.Windows.Forms.Keys.F | System.Windows.Forms.Keys.Control)) {
            this.viewerPanel.ShowSearch();
        }
    }

    // Properties
    internal ThumbnailPanel Thumbnails {
        get {
            return this.thumbnailPanel;
        }
    }

    internal System.Windows.Forms.Button PagesButton {
        get {
            return this.pagesButton;
        }
    }

    internal System.Windows.Forms.Button BookmarksButton {
        get {
            return this.bookmarksButton;
        }
    }

    internal int PreferredWidth {
        get {
            return this.preferredWidth;
        }
        set {
            this.preferredWidth = value;
        }
    }

    internal BookmarkPanel Bookmarks {
        get {
            return this.bookmarkPanel;
        }
    }

    internal bool ThumbnailsCreated {
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        get {
            return this.thumbnailsCreated;
        }
    }

    internal bool PanelOpen {
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        get {
            return this.panelOpen;
        }
    }

    internal ViewerPanel ViewerPanel {
        get {
            return this.viewerPanel;
        }
        set {
            this.viewerPanel = value;
        }
    }

    internal bool BookmarksButtonVisible {
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        get {
            return this.bookmarksButtonVisible;
        }
        [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        set {
            this.bookmarksButtonVisible = value;
            // Keeps the stored flag and the button's visibility in step; bookmarksButton must
            // exist before this setter runs.
            this.bookmarksButton.Visible = value;
        }
    }

    // Methods
    private void Cleanup() {
        // Removing with new delegate instances works because delegates compare equal by target and
        // method. Each control is null-checked, so Cleanup also copes with members that were never
        // created or were already released.
        this.Resize -= new System.EventHandler(this.OnResize);
        if (this.bookmarksButton != null) {
            this.bookmarksButton.Click -= new System.EventHandler(this.OnBookmarksButtonClick);
        }
        if (this.pagesButton != null) {
            this.pagesButton.Click -= new System.EventHandler(this.OnPagesButtonClick);
        }
        if (this.closeButton != null) {
            this.closeButton.Click -= new System.EventHandler(this.OnCloseClick);
        }
        if (this.enlargeMenuItem != null) {
            this.enlargeMenuItem.Click -= new System.EventHandler(this.OnEnlargeThumbnails);
        }
        if (this.shrinkMenuItem != null) {
            this.shrinkMenuItem.Click -= new System.EventHandler(this.OnShrinkThumbnails);
        }
        if (this.goToBookmarkMenuItem != null) {
            this.goToBookmarkMenuItem.Click -= new System.EventHandler(this.OnGoToBookmark);
        }
        if (this.expandAllMenuItem != null) {
            this.expandAllMenuItem.Click -= new System.EventHandler(this.OnExpandAll);
        }
        if (this.collapseAllMenuItem != null) {
            this.collapseAllMenuItem.Click -= new System.EventHandler(this.OnCollapseAll);
        }
        if (this.hidePaneMenuItem != null) {
            this.hidePaneMenuItem.Click -= new System.EventHandler(this.OnHidePane);
        }
        if (this.contentPanel != null) {
            this.contentPanel.MouseMove -= new System.Windows.Forms.MouseEventHandler(this.OnContentMouseMove);
        }
        if (this.contentPanel != null) {
            this.contentPanel.MouseLeave -= new System.EventHandler(this.OnContentMouseLeave);
        }
        ThumbnailPanel thumbnails = this.thumbnailPanel;
        if (thumbnails != null) {
            thumbnails = this.thumbnailPanel;
            thumbnails.MouseDown -= new System.Windows.Forms.MouseEventHandler(this.OnThumbnailMouseDown);
        }
        // Handlers are detached before the menu and panels are disposed. Each field is then nulled
        // so later null checks, such as the one in ForwardMouseDown, treat the panel as gone.
        if (this.contextMenu != null) {
            this.contextMenu.Dispose();
            this.contextMenu = null;
        }
        if (this.bookmarkPanel != null) {
            this.bookmarkPanel.Dispose();
            this.bookmarkPanel = null;
        }
        if (this.thumbnailPanel != null) {
            this.thumbnailPanel.Dispose();
            this.thumbnailPanel = null;
        }
    }

    private void ReleaseUnmanaged() {
    }

    internal void ForwardMouseDown(System.Windows.Forms.MouseEventArgs e) {
        // Does nothing when no thumbnail panel exists, for example after Cleanup.
        ThumbnailPanel thumbnails = this.thumbnailPanel;
        if (thumbnails != null) {
            thumbnails.GoToClickedPage(e);
        }
    }

    internal void ShowPanelContextMenu(object sender, System.Windows.Forms.MouseEventArgs e) {
        if (e.Button == System.Windows.Forms.MouseButtons.Right) {
            // The click arrives in bookmark-panel coordinates. Adding the content panel's and
            // bookmark panel's offsets converts it to toolbar coordinates for ContextMenu.Show.
            // This assumes the bookmark panel sits directly in the content panel, which sits
            // directly in the toolbar. Example: content panel at (0,40), bookmark panel at (5,10)
            // and a click at (20,30) give (25,80).
            int top = this.contentPanel.Top + this.bookmarkPanel.Top;
            int left = this.contentPanel.Left + this.bookmarkPanel.Left;
            System.Drawing.Point point = new System.Drawing.Point(e.X + left, e.Y + top);
            this.contextMenu.Show(this, point);
        }
    }

    private void OnBookmarksButtonClick(object sender, System.EventArgs e) {
        try {
            this.ShowBookmarks();
        } catch (System.Exception ex) {
            ceTe.BelleTor.Viewer.PdfViewer viewer = this.viewer;
            if (viewer != null) {
                viewer.HandleException(ex);
            }
        }
    }

    private void OnPagesButtonClick(object sender, System.EventArgs e) {
        try {
            this.ShowThumbnails();
        } catch (System.Exception ex) {
            ceTe.BelleTor.Viewer.PdfViewer viewer = this.viewer;
            if (viewer != null) {
                viewer.HandleException(ex);
            }
        }
    }

    private void OnResize(object sender, System.EventArgs e) {
        try {
            // Attached to this control's Resize event (Cleanup detaches it there), so
            // RememberWidth runs on every size change.
            this.RememberWidth();
        } catch (System.Exception ex) {
            ceTe.BelleTor.Viewer.PdfViewer viewer = this.viewer;
            if (viewer != null) {
                viewer.HandleException(ex);
            }
        }
    }

    private void OnEnlargeThumbnails(object sender, System.EventArgs e) {
        try {
            System.Drawing.Size size;
            // Scales by 1.2 and truncates, so 200 x 260 becomes 240 x 312. The result is kept only
            // if both sides stay below 1000 (0x3e8). Otherwise the old size remains, but the panel
            // is still rebuilt below.
            System.Drawing.Size scaled = new System.Drawing.Size((int)(this.thumbnailSize.Width * 1.2), (int)(this.thumbnailSize.Height * 1.2));
            size = scaled;
            if ((size.Width < 0x3e8) && (size.Height < 0x3e8)) {
                this.thumbnailSize = size;
            }
            // Thumbnails have to be rebuilt at the new size, so the flag is cleared and the panel
            // disposed before ShowThumbnails() recreates it.
            this.thumbnailsCreated = false;
            this.thumbnailPanel.Dispose();
            this.thumbnailPanel = null;
            this.ShowThumbnails();
        } catch (System.Exception ex) {
            ceTe.BelleTor.Viewer.PdfViewer viewer = this.viewer;
            if (viewer != null) {
                viewer.HandleException(ex);
            }
        }
    }

    private void OnShrinkThumbnails(object sender, System.EventArgs e) {
        try {
            System.Drawing.Size size;
            // Scales by 0.8 and truncates, keeping the result only if both sides exceed 100. For
            // example, 150 x 200 becomes 120 x 160 and is kept. But 120 x 150 gives 96 x 120,
            // which is rejected because 96 <= 100. The panel is rebuilt either way.
            System.Drawing.Size scaled = new System.Drawing.Size((int)(this.thumbnailSize.Width * 0.8), (int)(this.thumbnailSize.Height * 0.8));
            size = scaled;
            if ((size.Width > 100) && (size.Height > 100)) {
                this.thumbnailSize = size;
            }
            this.thumbnailsCreated = false;
            this.thumbnailPanel.Dispose();
            this.thumbnailPanel = null;
            this.ShowThumbnails();
        } catch (System.Exception ex) {
            ceTe.BelleTor.Viewer.PdfViewer viewer = this.viewer;
            if (viewer != null) {
                viewer.HandleException(ex);
            }
        }
    }

    private void OnThumbnailMouseDown(object sender, System.Windows.Forms.MouseEventArgs e) {
        try {
            if (e.Button == System.Windows.Forms.MouseButtons.Right) {
                // Same offset conversion as ShowPanelContextMenu, using the thumbnail panel's
                // position inside the content panel.
                int top = this.contentPanel.Top + this.thumbnailPanel.Top;
                int left = this.contentPanel.Left + this.thumbnailPanel.Left;
                System.Drawing.Point point = new System.Drawing.Point(e.X + left, e.Y + top);
                this.contextMenu.Show(this, point);
            }
        } catch (System.Exception ex) {
            ceTe.BelleTor.Viewer.PdfViewer viewer = this.viewer;
            if (viewer != null) {
                viewer.HandleException(ex);
            }
        }
    }

    private void OnContentMouseLeave(object sender, System.EventArgs e) {
        try {
            // Only the VSplit cursor is reset when the pointer leaves the content panel; any other
            // cursor on the toolbar stays as it is.
            if (this.Cursor == System.Windows.Forms.Cursors.VSplit) {
                this.Cursor = System.Windows.Forms.Cursors.Default;
            }
        } catch (System.Exception ex) {
            ceTe.BelleTor.Viewer.PdfViewer viewer = this.viewer;
            if (viewer != null) {
                viewer.HandleException(ex);
            }
        }
    }

    [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
    protected override void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing) {
        // Cleanup runs first, with base.Dispose(true) in finally so the base control is disposed
        // even if Cleanup throws. The other branch calls ReleaseUnmanaged and then
        // base.Dispose(false), also through finally.
        if (disposing) {
            try {
                this.Cleanup();
            } finally {
                base.Dispose(true);
            }
        } else {
            try {
                this.ReleaseUnmanaged();
            } finally {
                base.Dispose(false);
            }
        }
    }
}
