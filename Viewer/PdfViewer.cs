using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace ceTe.BelleTor.Viewer
{
    /// <summary>
    /// The PDF viewer control: a toolbar, the navigation pane with the bookmarks and page
    /// thumbnails, and the panel that shows the pages.
    /// </summary>
    public class PdfViewer : UserControl
    {
        private ToolStrip toolStrip;
        private ToolStripTextBox pageBox;
        private ToolStripLabel pageCountLabel;
        private ToolStripComboBox zoomBox;
        private ZoomToolbar navigationPane;
        private ViewerPanel viewerPanel;
        private PdfDocument document;
        private string license;
        private CursorMode cursorMode;
        private bool showToolbar = true;
        private bool showThumbnailIcon = true;

        public event EventHandler<CursorModeChangedEventArgs> CursorModeChanged;
        public event EventHandler<PagePrintingEventArgs> PagePrinting;
        public event EventHandler<DocumentPrintedEventArgs> DocumentPrinted;

        /// <summary>
        /// Each toolbar button goes to the panel's command handler; Enter in the page box goes to the
        /// typed page, and Enter or a choice in the zoom box applies the zoom.
        /// </summary>
        public PdfViewer()
        {
            viewerPanel = new ViewerPanel(this);
            viewerPanel.Dock = DockStyle.Fill;
            navigationPane = new ZoomToolbar(this);
            navigationPane.ViewerPanel = viewerPanel;
            navigationPane.Dock = DockStyle.Left;
            viewerPanel.KeyDown += navigationPane.HandleFindShortcut;

            toolStrip = new ToolStrip();
            pageBox = new ToolStripTextBox();
            pageBox.TextBox.MinimumSize = new Size(40, 0);
            pageBox.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) viewerPanel.OnTypedPage(s, e); };
            pageCountLabel = new ToolStripLabel("/ 0");
            zoomBox = new ToolStripComboBox();
            zoomBox.AutoSize = false;
            zoomBox.Width = 70;
            zoomBox.Items.AddRange(new object[] { "25%", "50%", "75%", "100%", "150%", "200%", "400%" });
            zoomBox.SelectedIndexChanged += viewerPanel.OnZoomText;
            zoomBox.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) viewerPanel.OnZoomText(s, e); };

            AddButton("|<", "First page", viewerPanel.OnFirstPage);
            AddButton("<", "Previous page", viewerPanel.OnPreviousPage);
            toolStrip.Items.Add(pageBox);
            toolStrip.Items.Add(pageCountLabel);
            AddButton(">", "Next page", viewerPanel.OnNextPage);
            AddButton(">|", "Last page", viewerPanel.OnLastPage);
            toolStrip.Items.Add(new ToolStripSeparator());
            AddButton("-", "Zoom out", viewerPanel.OnZoomOut);
            toolStrip.Items.Add(zoomBox);
            AddButton("+", "Zoom in", viewerPanel.OnZoomIn);
            AddButton("Fit", "Fit width", viewerPanel.OnFitToWidth);
            toolStrip.Items.Add(new ToolStripSeparator());
            AddButton("Back", "Previous view", viewerPanel.OnPreviousView);
            AddButton("Forward", "Next view", viewerPanel.OnNextView);
            toolStrip.Items.Add(new ToolStripSeparator());
            AddButton("Pan", "Panning tool", viewerPanel.OnPanningClicked);
            AddButton("Select", "Text selection tool", viewerPanel.OnTextSelectionClicked);
            AddButton("Find", "Find text (Ctrl+F)", (s, e) => viewerPanel.ShowSearch());
            AddButton("Print", "Print", OnPrintClick);

            // Docking runs from the last control added: the toolbar takes the top, then the pane
            // the left, and the panel fills the rest.
            Controls.Add(viewerPanel);
            Controls.Add(navigationPane);
            Controls.Add(toolStrip);
        }

        public bool ShowToolbar
        {
            get { return showToolbar; }
            set { showToolbar = value; toolStrip.Visible = value; }
        }

        public bool ShowBookmarkIcon
        {
            get { return navigationPane.BookmarksButtonVisible; }
            set { navigationPane.BookmarksButtonVisible = value; }
        }

        public bool ShowThumbnailIcon
        {
            get { return showThumbnailIcon; }
            set { showThumbnailIcon = value; navigationPane.PagesButton.Visible = value; }
        }

        public ZoomMode ZoomMode
        {
            get { return viewerPanel.RenderState.ZoomMode; }
            set { viewerPanel.SetZoomMode(value); }
        }

        public CursorMode CursorMode
        {
            get { return cursorMode; }
            set
            {
                if (value == CursorMode.PanningMode)
                    viewerPanel.ActivatePanning();
                else if (value == CursorMode.TextSelectionMode)
                    viewerPanel.ActivateTextSelection();
                else
                    viewerPanel.ActivateDefaultCursor();
            }
        }

        internal PdfDocument Document { get { return document; } }
        internal ViewerPanel Panel { get { return viewerPanel; } }
        internal string PageText { get { return pageBox.Text; } }
        internal string ZoomText { get { return zoomBox.Text; } }

        /// <summary>
        /// The license is kept as given; nothing checks it.
        /// </summary>
        public void AddLicense(string license)
        {
            this.license = license;
        }

        public void Open(PdfDocument document)
        {
            this.document = document;
            pageCountLabel.Text = "/ " + document.PageCount;
            viewerPanel.Open(document);
            if (navigationPane.Bookmarks != null)
                navigationPane.Bookmarks.LoadBookmarks(document.Outline);
            if (navigationPane.Thumbnails != null)
                navigationPane.Thumbnails.LoadPages();
        }

        /// <summary>
        /// Prints every page on the default printer.
        /// </summary>
        public void Print()
        {
            using (PrintDocument printDocument = new PrintDocument())
            {
                printDocument.PrintPage += CreatePagePrinter().OnPrintPage;
                printDocument.Print();
            }
        }

        /// <summary>
        /// A printer for all pages of the open document, shrinking pages that do not fit the
        /// printable area.
        /// </summary>
        internal PagePrinter CreatePagePrinter()
        {
            PageLoader loader = viewerPanel.PageLoader;
            PageItem[] pages = new PageItem[document.PageCount];
            for (int i = 0; i < pages.Length; i++)
                pages[i] = new PageItem(i);
            return new PagePrinter(loader, loader.Cache, pages, true, false, false, PrintMode.PrintableArea);
        }

        internal void RaiseCursorModeChanged(CursorModeChangedEventArgs e)
        {
            cursorMode = e.CursorMode;
            EventHandler<CursorModeChangedEventArgs> handler = CursorModeChanged;
            if (handler != null) handler(this, e);
        }

        internal void RaisePagePrinting(PagePrintingEventArgs e)
        {
            EventHandler<PagePrintingEventArgs> handler = PagePrinting;
            if (handler != null) handler(this, e);
        }

        internal void RaiseDocumentPrinted(DocumentPrintedEventArgs e)
        {
            EventHandler<DocumentPrintedEventArgs> handler = DocumentPrinted;
            if (handler != null) handler(this, e);
        }

        /// <summary>
        /// Shows the page number and zoom of the view the panel has just painted.
        /// </summary>
        internal void OnViewChanged(ViewChangedEventArgs e)
        {
            pageBox.Text = e.PageNumber.ToString();
            zoomBox.Text = e.Zoom + "%";
        }

        /// <summary>
        /// Errors from the control's event handlers are shown to the user instead of ending the
        /// program.
        /// </summary>
        internal void HandleException(Exception ex)
        {
            MessageBox.Show(this, ex.Message, "PDF Viewer", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void AddButton(string text, string toolTip, EventHandler onClick)
        {
            ToolStripButton button = new ToolStripButton(text, null, onClick);
            button.ToolTipText = toolTip;
            toolStrip.Items.Add(button);
        }

        private void OnPrintClick(object sender, EventArgs e)
        {
            try { Print(); }
            catch (Exception ex) { HandleException(ex); }
        }
    }
}
