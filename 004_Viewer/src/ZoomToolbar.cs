using ceTe.BelleTor.Viewer;
internal partial class ZoomToolbar : System.Windows.Forms.UserControl {
    // Fields
    private ceTe.BelleTor.Viewer.PdfViewer viewer;
    private ViewerPanel viewerPanel;
    private System.Windows.Forms.Button firstButton;
    private System.Windows.Forms.Button secondButton;
    private System.Windows.Forms.Button thirdButton;
    private System.Windows.Forms.ToolTip toolTip;
    private System.Windows.Forms.Label titleLabel;
    private System.Windows.Forms.Panel headerPanel;
    private System.Windows.Forms.Panel buttonPanel;
    private System.Windows.Forms.Panel contentPanel;
    private bool panelOpen;
    private bool thumbnailsCreated;
    private bool thumbnailsVisible;
    private bool firstButtonVisible;
    private bool bookmarksVisible;
    private int splitPosition;
    private BookmarkPanel bookmarkPanel;
    private ThumbnailPanel thumbnailPanel;
    private System.Windows.Forms.ContextMenu contextMenu;
    private System.Windows.Forms.MenuItem enlargeMenuItem;
    private System.Windows.Forms.MenuItem shrinkMenuItem;
    private System.Windows.Forms.MenuItem menuItem3;
    private System.Windows.Forms.MenuItem menuItem4;
    private System.Windows.Forms.MenuItem menuItem5;
    private System.Windows.Forms.MenuItem menuItem6;
    private System.Windows.Forms.MenuItem menuItem7;
    private int preferredWidth;
    private System.Drawing.Size thumbnailSize;

    // Methods
    internal ZoomToolbar(ceTe.BelleTor.Viewer.PdfViewer viewer) {
        // If construction fails part way, the control is disposed so it does not leak its window
        // handle and child controls.
        bool succeeded = false;
        try {
            this.viewer = viewer;
            this.b();
            // Default panel width of 400 pixels, set after the layout code in b() has run.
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
        // Ctrl+F is matched exactly; any extra modifier such as Shift makes it not match.
        if ((e.KeyData) == (System.Windows.Forms.Keys.F | System.Windows.Forms.Keys.Control)) {
            this.viewerPanel.a2();
        }
    }

    // Properties
    internal ThumbnailPanel Thumbnails {
        get {
            return this.thumbnailPanel;
        }
    }

    internal System.Windows.Forms.Button SecondButton {
        get {
            return this.secondButton;
        }
    }

    internal System.Windows.Forms.Button FirstButton {
        get {
            return this.firstButton;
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

    internal bool FirstButtonVisible {
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        get {
            return this.firstButtonVisible;
        }
        [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        set {
            this.firstButtonVisible = value;
            this.firstButton.Visible = value;
        }
    }

    // Methods
    private void Cleanup() {
        // Every handler is detached before the children are disposed so no event reaches a
        // half-disposed panel.
        this.Resize -= new System.EventHandler(this.OnResize);
        if (this.firstButton != null) {
            this.firstButton.Click -= new System.EventHandler(this.OnFirstButtonClick);
        }
        if (this.secondButton != null) {
            this.secondButton.Click -= new System.EventHandler(this.OnSecondButtonClick);
        }
        if (this.thirdButton != null) {
            this.thirdButton.Click -= new System.EventHandler(this.k);
        }
        if (this.enlargeMenuItem != null) {
            this.enlargeMenuItem.Click -= new System.EventHandler(this.OnEnlargeThumbnails);
        }
        if (this.shrinkMenuItem != null) {
            this.shrinkMenuItem.Click -= new System.EventHandler(this.OnShrinkThumbnails);
        }
        if (this.menuItem3 != null) {
            this.menuItem3.Click -= new System.EventHandler(this.a);
        }
        if (this.menuItem5 != null) {
            this.menuItem5.Click -= new System.EventHandler(this.d);
        }
        if (this.menuItem6 != null) {
            this.menuItem6.Click -= new System.EventHandler(this.c);
        }
        if (this.menuItem7 != null) {
            this.menuItem7.Click -= new System.EventHandler(this.b);
        }
        if (this.contentPanel != null) {
            this.contentPanel.MouseMove -= new System.Windows.Forms.MouseEventHandler(this.b);
        }
        if (this.contentPanel != null) {
            this.contentPanel.MouseLeave -= new System.EventHandler(this.OnContentMouseLeave);
        }
        // The field is read into a local and null-checked before the handler is removed.
        ThumbnailPanel thumbnails = this.thumbnailPanel;
        if (thumbnails != null) {
            thumbnails = this.thumbnailPanel;
            thumbnails.MouseDown -= new System.Windows.Forms.MouseEventHandler(this.OnThumbnailMouseDown);
        }
        // Each owned control is disposed and its field nulled, so running Cleanup a second time
        // does nothing.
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
        ThumbnailPanel thumbnails = this.thumbnailPanel;
        if (thumbnails != null) {
            thumbnails.a(e);
        }
    }

    internal void ShowPanelContextMenu(object sender, System.Windows.Forms.MouseEventArgs e) {
        if (e.Button == System.Windows.Forms.MouseButtons.Right) {
            // The mouse position is relative to the bookmark panel; adding the offsets of both
            // parents turns it into this control's coordinates for the menu.
            int top = this.contentPanel.Top + this.bookmarkPanel.Top;
            int left = this.contentPanel.Left + this.bookmarkPanel.Left;
            System.Drawing.Point point = new System.Drawing.Point(e.X + left, e.Y + top);
            this.contextMenu.Show(this, point);
        }
    }

    private void OnFirstButtonClick(object sender, System.EventArgs e) {
        try {
            this.f();
        } catch (System.Exception ex) {
            ceTe.BelleTor.Viewer.PdfViewer viewer = this.viewer;
            if (viewer != null) {
                viewer.HandleException(ex);
            }
        }
    }

    private void OnSecondButtonClick(object sender, System.EventArgs e) {
        try {
            this.g();
        } catch (System.Exception ex) {
            ceTe.BelleTor.Viewer.PdfViewer viewer = this.viewer;
            if (viewer != null) {
                viewer.HandleException(ex);
            }
        }
    }

    private void OnResize(object sender, System.EventArgs e) {
        try {
            this.e();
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
            // Thumbnails grow by 20% per step; 500x700 becomes 600x840.
            System.Drawing.Size scaled = new System.Drawing.Size((int)(this.thumbnailSize.Width * 1.2), (int)(this.thumbnailSize.Height * 1.2));
            size = scaled;
            // Growth is refused once either side would reach 1000 pixels, but the panel is still
            // rebuilt at the old size.
            if ((size.Width < 0x3e8) && (size.Height < 0x3e8)) {
                this.thumbnailSize = size;
            }
            // Thumbnails have to be rebuilt at the new size, so the flag is cleared and the panel
            // disposed before g() recreates it.
            this.thumbnailsCreated = false;
            this.thumbnailPanel.Dispose();
            this.thumbnailPanel = null;
            this.g();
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
            // Shrinking takes 20% off; 200x300 becomes 160x240.
            System.Drawing.Size scaled = new System.Drawing.Size((int)(this.thumbnailSize.Width * 0.8), (int)(this.thumbnailSize.Height * 0.8));
            size = scaled;
            // Both sides must stay above 100 pixels or the size is left as it is; the panel is
            // rebuilt in either case.
            if ((size.Width > 100) && (size.Height > 100)) {
                this.thumbnailSize = size;
            }
            this.thumbnailsCreated = false;
            this.thumbnailPanel.Dispose();
            this.thumbnailPanel = null;
            this.g();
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
                // Same coordinate change as for the bookmark panel, using the thumbnail panel's
                // offset.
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
            // Only the splitter cursor is reset, so a cursor set elsewhere is left alone.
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
        // Managed cleanup runs only on an explicit Dispose; the finalizer path touches only
        // unmanaged state.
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
