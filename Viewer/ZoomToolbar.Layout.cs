using System;
using System.Drawing;
using System.Windows.Forms;
using ceTe.BelleTor.Viewer;

internal partial class ZoomToolbar {
    /// <summary>
    /// Builds the pane: a strip with the Bookmarks and Pages buttons and, beside it, the content
    /// area with a title bar and a close button. The content area opens on a button click; its
    /// right 4 pixels are the splitter.
    /// </summary>
    private void BuildLayout() {
        // The size that new thumbnail panels are created with.
        this.thumbnailSize = new Size(150, 200);
        this.toolTip = new ToolTip();
        this.buttonPanel = new Panel();
        this.buttonPanel.Dock = DockStyle.Left;
        // The pane shrinks to this strip width whenever it is closed.
        this.buttonPanel.Width = 28;
        this.bookmarksButton = this.AddButton("B", "Bookmarks", 0);
        this.pagesButton = this.AddButton("P", "Pages", 1);
        this.bookmarksButtonVisible = true;
        this.titleLabel = new Label();
        this.titleLabel.Dock = DockStyle.Fill;
        this.titleLabel.TextAlign = ContentAlignment.MiddleLeft;
        this.closeButton = new Button();
        this.closeButton.Text = "x";
        this.closeButton.Dock = DockStyle.Right;
        this.closeButton.Width = 22;
        this.headerPanel = new Panel();
        this.headerPanel.Dock = DockStyle.Top;
        this.headerPanel.Height = 22;
        this.headerPanel.Controls.Add(this.titleLabel);
        // Docking runs from the back of the z-order, so the close button, added later, takes the
        // right edge first and the label fills the rest.
        this.headerPanel.Controls.Add(this.closeButton);
        this.contentPanel = new Panel();
        this.contentPanel.Dock = DockStyle.Fill;
        // The right padding keeps child controls off the 4-pixel splitter strip, so this panel
        // itself gets the mouse there.
        this.contentPanel.Padding = new Padding(0, 0, 4, 0);
        this.contentPanel.Visible = false;
        this.contentPanel.Controls.Add(this.headerPanel);
        this.enlargeMenuItem = new MenuItem("Enlarge Page Thumbnails");
        this.shrinkMenuItem = new MenuItem("Reduce Page Thumbnails");
        this.goToBookmarkMenuItem = new MenuItem("Go to Bookmark");
        // A "-" caption makes the item a separator.
        this.separatorMenuItem = new MenuItem("-");
        this.expandAllMenuItem = new MenuItem("Expand All Bookmarks");
        this.collapseAllMenuItem = new MenuItem("Collapse All Bookmarks");
        this.hidePaneMenuItem = new MenuItem("Hide Pane");
        this.contextMenu = new ContextMenu(new MenuItem[] { this.enlargeMenuItem, this.shrinkMenuItem, this.goToBookmarkMenuItem, this.separatorMenuItem, this.expandAllMenuItem, this.collapseAllMenuItem, this.hidePaneMenuItem });
        this.Controls.Add(this.contentPanel);
        // Added after the content panel, the strip docks first and the content fills what remains.
        this.Controls.Add(this.buttonPanel);
        // The pane starts closed.
        this.Width = this.buttonPanel.Width;

        this.Resize += new System.EventHandler(this.OnResize);
        this.bookmarksButton.Click += new System.EventHandler(this.OnBookmarksButtonClick);
        this.pagesButton.Click += new System.EventHandler(this.OnPagesButtonClick);
        this.closeButton.Click += new System.EventHandler(this.OnCloseClick);
        this.enlargeMenuItem.Click += new System.EventHandler(this.OnEnlargeThumbnails);
        this.shrinkMenuItem.Click += new System.EventHandler(this.OnShrinkThumbnails);
        this.goToBookmarkMenuItem.Click += new System.EventHandler(this.OnGoToBookmark);
        this.expandAllMenuItem.Click += new System.EventHandler(this.OnExpandAll);
        this.collapseAllMenuItem.Click += new System.EventHandler(this.OnCollapseAll);
        this.hidePaneMenuItem.Click += new System.EventHandler(this.OnHidePane);
        this.contentPanel.MouseMove += new System.Windows.Forms.MouseEventHandler(this.OnContentMouseMove);
        this.contentPanel.MouseLeave += new System.EventHandler(this.OnContentMouseLeave);
    }

    private Button AddButton(string text, string toolTip, int row) {
        Button button = new Button();
        button.Text = text;
        // Buttons are 24 pixels square and 26 pixels apart; row 1 starts at y 28.
        button.Bounds = new Rectangle(2, 2 + row * 26, 24, 24);
        this.toolTip.SetToolTip(button, toolTip);
        this.buttonPanel.Controls.Add(button);
        return button;
    }

    /// <summary>
    /// Opens the bookmarks, made from the open document's outline on first use.
    /// </summary>
    private void ShowBookmarks() {
        if (this.bookmarkPanel == null) {
            // The panel is created only once, so bookmarks load only if a document is open at that
            // moment.
            this.bookmarkPanel = new BookmarkPanel(this, this.viewerPanel, this.viewer);
            this.AddContent(this.bookmarkPanel);
            if (this.viewer.Document != null) {
                this.bookmarkPanel.LoadBookmarks(this.viewer.Document.Outline);
            }
        }
        this.ShowContent("Bookmarks", true);
    }

    /// <summary>
    /// Opens the page thumbnails, made again at the current size after they were disposed.
    /// </summary>
    private void ShowThumbnails() {
        if (this.thumbnailPanel == null) {
            this.thumbnailPanel = new ThumbnailPanel(this.viewer, this.thumbnailSize);
            this.thumbnailPanel.MouseDown += new System.Windows.Forms.MouseEventHandler(this.OnThumbnailMouseDown);
            this.AddContent(this.thumbnailPanel);
            this.thumbnailsCreated = true;
        }
        this.ShowContent("Pages", false);
    }

    /// <summary>
    /// Brought to the front so it is docked after the title bar and fills what is left.
    /// </summary>
    private void AddContent(Control content) {
        content.Dock = DockStyle.Fill;
        this.contentPanel.Controls.Add(content);
        content.BringToFront();
    }

    private void ShowContent(string title, bool bookmarks) {
        // Exactly one of the two views is marked visible.
        this.bookmarksVisible = bookmarks;
        this.thumbnailsVisible = !bookmarks;
        if (this.bookmarkPanel != null) {
            this.bookmarkPanel.Shown = bookmarks;
        }
        if (this.thumbnailPanel != null) {
            this.thumbnailPanel.Visible = !bookmarks;
        }
        this.titleLabel.Text = title;
        this.contentPanel.Visible = true;
        this.panelOpen = true;
        // Reopens at the last width remembered while open.
        this.Width = this.preferredWidth;
    }

    /// <summary>
    /// While the pane is open its width is the width it opens at next time.
    /// </summary>
    private void RememberWidth() {
        if (this.panelOpen) {
            this.preferredWidth = this.Width;
        }
    }

    private void OnCloseClick(object sender, System.EventArgs e) {
        this.contentPanel.Visible = false;
        this.panelOpen = false;
        // RememberWidth skips while the pane is closed, so this strip width does not overwrite the
        // open width.
        this.Width = this.buttonPanel.Width;
    }

    private void OnGoToBookmark(object sender, System.EventArgs e) {
        if (this.bookmarkPanel != null && this.bookmarkPanel.SelectedBookmark != null) {
            this.bookmarkPanel.GoToBookmark(this.bookmarkPanel.SelectedBookmark);
        }
    }

    private void OnExpandAll(object sender, System.EventArgs e) {
        if (this.bookmarkPanel != null) {
            this.bookmarkPanel.ExpandAll(true);
        }
    }

    private void OnCollapseAll(object sender, System.EventArgs e) {
        if (this.bookmarkPanel != null) {
            this.bookmarkPanel.ExpandAll(false);
        }
    }

    private void OnHidePane(object sender, System.EventArgs e) {
        this.OnCloseClick(sender, e);
    }

    /// <summary>
    /// Over the splitter the cursor turns to VSplit, and dragging it sets the pane's width, at
    /// least 100 pixels.
    /// </summary>
    private void OnContentMouseMove(object sender, System.Windows.Forms.MouseEventArgs e) {
        // Only the rightmost 4 pixels act as the splitter.
        if (e.X < this.contentPanel.Width - 4) {
            return;
        }
        this.Cursor = System.Windows.Forms.Cursors.VSplit;
        if (e.Button == System.Windows.Forms.MouseButtons.Left) {
            // For example, Left 28 with X 200 gives 228; the width never drops below 100.
            this.Width = Math.Max(100, this.contentPanel.Left + e.X);
        }
    }
}
