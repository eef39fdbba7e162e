/*
 * Scrolling bookmark pane with a vertical scroll bar along its right edge. Scroll-bar events and
 * mouse-wheel moves both end in ScrollTo with the new scroll value. Arrow keys, alone or with
 * Shift, are claimed as input keys, and the click and enter handlers call Focus so those keys
 * reach this control. Clicks go to the owning ZoomToolbar for its context menu. The scroll, wheel,
 * click and focus handlers catch exceptions and pass them to the attached PdfViewer's
 * HandleException, or drop them when no viewer is set.
 */
using ceTe.BelleTor.Viewer;
internal partial class BookmarkPanel : System.Windows.Forms.UserControl {
    // Fields
    private System.Windows.Forms.VScrollBar scrollBar;
    private System.Threading.Thread loadThread;
    private int itemCount;
    private System.ComponentModel.Container components;
    private int position;
    private int rowHeight;
    private System.Resources.ResourceManager resources;
    private ceTe.BelleTor.Viewer.Bookmark[] bookmarks;
    private int marginLeft;
    private int marginTop;
    private int contentWidth;
    private int contentHeight;
    private ZoomToolbar toolbar;
    private ViewerPanel viewerPanel;
    private ceTe.BelleTor.Viewer.PdfViewer viewer;
    private ceTe.BelleTor.Viewer.Bookmark selectedBookmark;
    private ceTe.BelleTor.Viewer.Bookmark hoverBookmark;
    private BookmarkTree tree;
    private ceTe.BelleTor.Viewer.BookmarkList bookmarkList;
    private System.Drawing.Pen pen;
    /// <summary>
    /// Declared volatile, so reads and writes of it are not cached or reordered by the compiler or
    /// JIT; OnScroll adds one for each scroll-bar event.
    /// </summary>
    private volatile int scrollCount;
    private bool shown;

    // Methods
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    protected override bool IsInputKey(System.Windows.Forms.Keys keyData) {
        // Keys.Left to Keys.Down are 37 to 40 and Shift adds 0x10000, so these two ranges accept
        // exactly the four arrow keys, either unmodified or with Shift only. Ctrl or Alt
        // combinations and all other keys fall to the base rule. Returning true makes WinForms
        // deliver the key to this control instead of using it for focus navigation.
        if (keyData <= (System.Windows.Forms.Keys.Shift | System.Windows.Forms.Keys.Down)) {
            if (keyData >= (System.Windows.Forms.Keys.Shift | System.Windows.Forms.Keys.Left)) {
                return true;
            }
            if ((keyData >= System.Windows.Forms.Keys.Left) && (keyData <= System.Windows.Forms.Keys.Down)) {
                return true;
            }
        }
        return base.IsInputKey(keyData);
    }

    internal void PositionScrollBar(object sender, System.EventArgs e) {
        System.Drawing.Point point;
        System.Drawing.Rectangle displayRectangle = this.DisplayRectangle;
        // Pins the bar to the top of the display rectangle's right side and gives it the control's
        // full height; for example, a 200-pixel-wide area with a 17-pixel bar places it at x =
        // 183.
        point = new System.Drawing.Point(displayRectangle.Width - this.scrollBar.Width, 0);
        this.scrollBar.Location = point;
        this.scrollBar.Height = this.Height;
    }

    internal void OnScroll(object sender, System.Windows.Forms.ScrollEventArgs e) {
        System.Exception exception = null;
        try {
            // The count rises before ScrollTo runs, so it still goes up when the scroll then
            // throws.
            this.scrollCount++;
            this.ScrollTo(e.NewValue);
        } catch (System.Exception ex) {
            exception = ex;
            ceTe.BelleTor.Viewer.PdfViewer viewer = this.viewer;
            if (viewer != null) {
                viewer.HandleException(exception);
            }
        }
    }

    internal void OnMouseWheel(object sender, System.Windows.Forms.MouseEventArgs e) {
        try {
            System.Drawing.Point location = e.Location;
            System.Drawing.Rectangle clientRectangle = this.ClientRectangle;
            // The wheel is acted on only when its point lies inside this control's client
            // rectangle.
            if (clientRectangle.Contains(location)) {
                // The delta is negated and doubled: one forward notch of 120 gives -240, moving
                // up, and one backward notch gives +240.
                int step = e.Delta * -2;
                // Clamps the target: below zero becomes 0, and past the end becomes Maximum -
                // LargeChange + 1, the highest value the scroll bar itself allows. With Maximum
                // 1000, LargeChange 200 and Value 700, a backward notch gives 940 + 199 = 1139 >
                // 1000, so Value becomes 801.
                if ((this.scrollBar.Value + step) < 0) {
                    this.scrollBar.Value = 0;
                } else if (((this.scrollBar.Value + step) + (this.scrollBar.LargeChange - 1)) > this.scrollBar.Maximum) {
                    int offset = 1 - this.scrollBar.LargeChange;
                    this.scrollBar.Value = this.scrollBar.Maximum + offset;
                } else {
                    this.scrollBar.Value += step;
                }
                this.ScrollTo(this.scrollBar.Value);
            }
        } catch (System.Exception ex) {
            ceTe.BelleTor.Viewer.PdfViewer viewer = this.viewer;
            if (viewer != null) {
                viewer.HandleException(ex);
            }
        }
    }

    internal void FocusOnClick(object sender, System.Windows.Forms.MouseEventArgs e) {
        try {
            // Taking focus on a click lets the arrow keys claimed in IsInputKey reach this panel.
            this.Focus();
        } catch (System.Exception ex) {
            ceTe.BelleTor.Viewer.PdfViewer viewer = this.viewer;
            if (viewer != null) {
                viewer.HandleException(ex);
            }
        }
    }

    internal void ForwardMouseClick(object sender, System.Windows.Forms.MouseEventArgs e) {
        try {
            // Every click is passed on, and ShowPanelContextMenu acts only on the right button.
            this.toolbar.ShowPanelContextMenu(sender, e);
        } catch (System.Exception ex) {
            ceTe.BelleTor.Viewer.PdfViewer viewer = this.viewer;
            if (viewer != null) {
                viewer.HandleException(ex);
            }
        }
    }

    internal void HandleMouseMove(object sender, System.Windows.Forms.MouseEventArgs e) {
    }

    internal void OnEnterFocus(object sender, System.EventArgs e) {
        try {
            this.Focus();
        } catch (System.Exception ex) {
            ceTe.BelleTor.Viewer.PdfViewer viewer = this.viewer;
            if (viewer != null) {
                viewer.HandleException(ex);
            }
        }
    }

    internal void OnLoadIdle(object sender, System.EventArgs e) {
    }

    // Properties
    internal ceTe.BelleTor.Viewer.PdfViewer Viewer {
        get {
            return this.viewer;
        }
        set {
            this.viewer = value;
        }
    }

    internal int Position {
        get {
            return this.position;
        }
        set {
            this.position = value;
        }
    }

    internal ceTe.BelleTor.Viewer.Bookmark SelectedBookmark {
        get {
            return this.selectedBookmark;
        }
        set {
            this.selectedBookmark = value;
        }
    }

    internal System.Resources.ResourceManager Resources {
        get {
            return this.resources;
        }
    }

    internal ceTe.BelleTor.Viewer.Bookmark[] Bookmarks {
        get {
            return this.bookmarks;
        }
        set {
            this.bookmarks = value;
        }
    }

    internal ceTe.BelleTor.Viewer.BookmarkList BookmarkList {
        get {
            return this.bookmarkList;
        }
        set {
            this.bookmarkList = value;
        }
    }

    internal System.Drawing.Pen LinePen {
        get {
            return this.pen;
        }
        set {
            this.pen = value;
        }
    }

    internal bool Shown {
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        get {
            return this.shown;
        }
        [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
        set {
            // Setting Shown also sets Visible, so the flag and the control's visibility change
            // together; setting Visible directly leaves the flag unchanged.
            this.shown = value;
            this.Visible = value;
        }
    }

    // Methods
    [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
    protected override void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing) {
        if (disposing) {
            try {
                // base.Dispose(true) sits in finally, so the base control is still disposed if
                // ReleaseManaged throws.
                this.ReleaseManaged();
            } finally {
                base.Dispose(true);
            }
        } else {
            base.Dispose(false);
        }
    }
}
