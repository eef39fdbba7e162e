using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace ceTe.BelleTor.Viewer
{
    internal partial class ViewerPanel
    {
        /// <summary>
        /// The panel shows one page at a time; the search strip is hidden until Ctrl+F or the Find
        /// button, and the panning tool is the tool to start with.
        /// </summary>
        internal ViewerPanel(PdfViewer viewer)
        {
            this.viewer = viewer;
            drawEvent = new AutoResetEvent(false);
            renderState = new RenderState();
            loadingBar = new LoadingBar(viewer);
            loadingBar.Visible = false;
            Controls.Add(loadingBar);
            Initialize(new Size(400, 400));
            InitializeZoomLevels();
            InitializeSearchWorker();
            InitializeSearchStrip();
            ActivatePanning();
        }

        internal Rectangle Selection
        {
            get { return selection; }
            set { selection = value; Invalidate(); }
        }

        private void InitializeSearchStrip()
        {
            searchToolStrip = new ToolStrip();
            searchToolStrip.Visible = false;
            searchBox = new SearchBox(this);
            searchBox.TextBox.MinimumSize = new Size(150, 0);
            searchBox.KeyDown += OnSearchBoxKeyDown;
            searchButton = new ToolStripButton("Find");
            nextButton = new ToolStripButton("Next");
            optionsButton = new ToolStripDropDownButton("Options");
            matchCaseItem = new ToolStripMenuItem("Match case");
            wholeWordItem = new ToolStripMenuItem("Whole words only");
            optionsButton.DropDownItems.AddRange(new ToolStripItem[] { matchCaseItem, wholeWordItem });
            toolButton = new ToolStripButton("Close");
            searchToolStrip.Items.AddRange(new ToolStripItem[] { searchBox, searchButton, nextButton, optionsButton, toolButton });
            searchButton.Click += OnSearchButtonClick;
            nextButton.Click += OnNextButtonClick;
            optionsButton.DropDownItemClicked += OnOptionsItemClicked;
            toolButton.Click += OnToolButtonClick;
            searchToolStrip.MouseEnter += OnSearchStripMouseEnter;
            Controls.Add(searchToolStrip);
        }

        /// <summary>
        /// Shows the first page at the current zoom and starts the history afresh.
        /// </summary>
        internal void Open(PdfDocument document)
        {
            if (pageLoader != null)
                pageLoader.Dispose();
            pageLoader = new PageLoader(document, this);
            renderState.Page = 0;
            point1 = Point.Empty;
            forceRefresh = true;
            RefreshView();
            ResetHistory();
        }

        /// <summary>
        /// The index is zero-based; one outside the document, or the page shown, changes nothing.
        /// </summary>
        internal void GoToPage(int index)
        {
            if (pageLoader == null || index < 0 || index >= pageLoader.Document.PageCount || index == renderState.Page)
                return;
            renderState.Page = index;
            point1 = Point.Empty;
            ShowView();
        }

        /// <summary>
        /// A percent of zero or less, or the zoom shown, changes nothing (so the toolbar showing the
        /// zoom does not end a fitting mode); more than 6400 is cut to 6400. Setting another zoom
        /// ends fitting the page to the panel.
        /// </summary>
        internal void SetZoom(float percent)
        {
            if (percent <= 0 || percent == renderState.Zoom)
                return;
            renderState.ZoomMode = ZoomMode.None;
            renderState.Zoom = Math.Min(percent, 6400);
            ShowView();
        }

        internal void SetZoomMode(ZoomMode mode)
        {
            renderState.ZoomMode = mode;
            ShowView();
        }

        /// <summary>
        /// Moves the page by the delta, kept between the page's edges and 10 pixels of margin.
        /// </summary>
        internal void Pan(Size delta)
        {
            if (currentPageInfo == null)
                return;
            Size page = currentPageInfo.Bounds.Size;
            point1 = new Point(Math.Max(0, Math.Min(point1.X + delta.Width, page.Width + 20 - Width)), Math.Max(0, Math.Min(point1.Y + delta.Height, page.Height + 20 - Height)));
            RefreshView();
        }

        /// <summary>
        /// Draws the page through the engine's cache into bounds, in the graphics' pixels.
        /// </summary>
        internal unsafe void DrawPage(Graphics graphics, int index, Rectangle bounds)
        {
            PageHandle page = new PageHandle(graphics);
            try
            {
                pageLoader.Cache[index].a(&page, bounds.X, bounds.Y, bounds.Width, bounds.Height, 0, 0);
            }
            finally
            {
                page.Free();
                pageLoader.Cache.Unpin(index);
            }
        }

        /// <summary>
        /// Shows the search strip with the cursor in its box.
        /// </summary>
        internal void ShowSearch()
        {
            searchToolStrip.Visible = true;
            searchBox.Focus();
        }

        private void GoFirstPage() { GoToPage(0); }
        private void GoPreviousPage() { GoToPage(renderState.Page - 1); }
        private void GoNextPage() { GoToPage(renderState.Page + 1); }
        private void GoLastPage() { if (pageLoader != null) GoToPage(pageLoader.Document.PageCount - 1); }

        /// <summary>
        /// Goes to the one-based page number typed in the toolbar's page box.
        /// </summary>
        private void GoTypedPage()
        {
            int number;
            if (int.TryParse(viewer.PageText, out number))
                GoToPage(number - 1);
        }

        private void ApplyZoomText() { SetZoom(ParseZoomPercent(viewer.ZoomText)); }

        /// <summary>
        /// Zooms in to the next preset above the zoom shown; past the last preset nothing changes.
        /// </summary>
        private void ZoomIn() { SetZoom(zoomLevels.Find(level => level > renderState.Zoom)); }
        private void ZoomOut() { SetZoom(zoomLevels.FindLast(level => level < renderState.Zoom)); }
        private void FitToWidth() { SetZoomMode(ZoomMode.FitWidth); }

        /// <summary>
        /// Back in the view history.
        /// </summary>
        private void GoPreviousView()
        {
            if (historyNode != null && historyNode.Previous != null)
            {
                historyNode = historyNode.Previous;
                ApplyView(historyNode.Value);
            }
        }

        private void GoNextView()
        {
            if (historyNode != null && historyNode.Next != null)
            {
                historyNode = historyNode.Next;
                ApplyView(historyNode.Value);
            }
        }

        private void ToolButtonAction()
        {
            searchToolStrip.Visible = false;
        }

        private void ShowView()
        {
            if (pageLoader == null)
                return;
            RefreshView();
            PushView(CaptureView());
        }

        private void ApplyView(View view)
        {
            renderState.Page = view.StartPageNumber - 1;
            renderState.ZoomMode = ZoomMode.None;
            renderState.Zoom = view.Zoom;
            point1 = view.Offset;
            RefreshView();
        }

        private View CaptureView()
        {
            return new View(renderState.Page + 1, renderState.Zoom, point1);
        }

        /// <summary>
        /// Draws the current page into the back buffer, centred where it is smaller than the panel
        /// and moved by the pan offset where it is larger. A fitting zoom mode first works out the
        /// zoom from the panel's size. Nothing is drawn again when the view equals the one drawn
        /// last, unless forceRefresh is set.
        /// </summary>
        private void RefreshView()
        {
            if (pageLoader == null)
                return;
            SizeF size = pageLoader.Document.GetPageSize(renderState.Page);
            if (renderState.ZoomMode != ZoomMode.None)
            {
                float fitWidth = (Width - 20) / size.Width;
                float fitPage = Math.Min(fitWidth, (Height - 20) / size.Height);
                renderState.Zoom = Math.Max(1, ToZoomPercent(renderState.ZoomMode == ZoomMode.FitWidth ? fitWidth : fitPage));
            }
            View view = CaptureView();
            if (!forceRefresh && view.Equals(displayedView))
                return;
            forceRefresh = false;
            displayedView = view;
            int width = (int)(size.Width * renderState.Zoom / 100);
            int height = (int)(size.Height * renderState.Zoom / 100);
            Rectangle bounds = new Rectangle(width + 20 > Width ? 10 - point1.X : (Width - width) / 2, height + 20 > Height ? 10 - point1.Y : (Height - height) / 2, width, height);
            currentPageInfo = new PageInfo(renderState.Page, bounds);
            lock (bufferLock)
            {
                using (Graphics graphics = Graphics.FromImage(backBuffer))
                {
                    graphics.Clear(BackColor);
                    DrawPage(graphics, renderState.Page, bounds);
                }
            }
            viewChangedArgs = new ViewChangedEventArgs(renderState.Page + 1, renderState.Zoom);
            Invalidate();
        }

        /// <summary>
        /// After each paint the cursor thread draws the selection again, and the viewer hears of a
        /// view drawn since the last paint.
        /// </summary>
        private void AfterPaint()
        {
            selectionDrawPending = true;
            ViewChangedEventArgs args = viewChangedArgs;
            viewChangedArgs = null;
            if (args != null)
                viewer.OnViewChanged(args);
        }

        /// <summary>
        /// The back buffer follows the panel's size, and the page is drawn again into it.
        /// </summary>
        private void OnPanelResize(object sender, EventArgs e)
        {
            if (Width <= 0 || Height <= 0)
                return;
            lock (bufferLock)
            {
                backBuffer.Dispose();
                backBuffer = new Bitmap(Width, Height);
            }
            loadingBar.Location = new Point((Width - loadingBar.Width) / 2, (Height - loadingBar.Height) / 2);
            OnForcedRefresh(sender, e);
        }

        /// <summary>
        /// Runs on the cursor thread: after each paint it draws the selection frame, if any, over
        /// the page, until cursorThreadRunning is cleared; then it releases its graphics.
        /// </summary>
        private void DrawCursorLoop(object state)
        {
            Graphics graphics = (Graphics)state;
            while (cursorThreadRunning)
            {
                if (selectionDrawPending && !selection.IsEmpty)
                {
                    selectionDrawPending = false;
                    lock (bufferLock)
                        graphics.DrawRectangle(Pens.DodgerBlue, selection);
                }
                Thread.Sleep(20);
            }
            graphics.Dispose();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            currentTool.MouseDown(e.Location, e.Button);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            currentTool.MouseMove(e.Location, e.Button);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            currentTool.MouseUp(e.Location, e.Button);
        }

        private void OnSearchBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
                StartSearchFromBox();
        }

        private void StartSearch(string text)
        {
            StartSearch(text, renderState.Page);
        }

        /// <summary>
        /// The same text again searches on from the page after the one shown.
        /// </summary>
        private void SearchNext(string text)
        {
            StartSearch(text, text == searchText ? renderState.Page + 1 : renderState.Page);
        }

        /// <summary>
        /// A whole-word search runs as a word search, any other as a character search; the
        /// loading bar shows the progress.
        /// </summary>
        private void StartSearch(string text, int startPage)
        {
            if (text == "" || pageLoader == null || searchWorker.IsBusy)
                return;
            searchText = text;
            value14 = startPage;
            loadingBar.Progress.Value = 0;
            loadingBar.StatusLabel.Text = "Searching...";
            loadingBar.Visible = true;
            searchWorker.RunWorkerAsync(matchMode >= 2 ? firstSearchMode : secondSearchMode);
        }

        private void RunWordSearch(BackgroundWorker worker, DoWorkEventArgs e)
        {
            SearchPages(worker, e, (MatchOptions)ToMatchOptions(matchMode));
        }

        /// <summary>
        /// A character search matches inside words, so only the case option is kept.
        /// </summary>
        private void RunCharacterSearch(BackgroundWorker worker, DoWorkEventArgs e)
        {
            SearchPages(worker, e, (MatchOptions)ToMatchOptions(matchMode & 1));
        }

        /// <summary>
        /// Searches every page once, from the start page on and round to the pages before it. The
        /// result is the index of the first page with a match, or -1.
        /// </summary>
        private void SearchPages(BackgroundWorker worker, DoWorkEventArgs e, MatchOptions options)
        {
            int count = pageLoader.Document.PageCount;
            e.Result = -1;
            for (int i = 0; i < count; i++)
            {
                if (worker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }
                int page = (value14 + i) % count;
                worker.ReportProgress(i * 100 / count, page);
                if (pageLoader.TextLayer.Find(page, searchText, options))
                {
                    e.Result = page;
                    return;
                }
            }
        }

        private void OnSearchProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            loadingBar.Progress.Value = e.ProgressPercentage;
            loadingBar.StatusLabel.Text = "Searching page " + ((int)e.UserState + 1);
        }

        /// <summary>
        /// A match goes to its page; with none the bar stays up saying so until it is closed.
        /// </summary>
        private void OnSearchCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null || e.Cancelled)
            {
                loadingBar.Visible = false;
                if (e.Error != null)
                    viewer.HandleException(e.Error);
            }
            else if ((int)e.Result < 0)
            {
                loadingBar.Progress.Value = 100;
                loadingBar.StatusLabel.Text = "No matches for \"" + searchText + "\"";
            }
            else
            {
                loadingBar.Visible = false;
                GoToPage((int)e.Result);
            }
        }
    }
}
