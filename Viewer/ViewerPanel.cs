/*
 * Shows rendered pages by copying a back-buffer bitmap under bufferLock on each paint, then
 * setting drawEvent so that RequestRedrawAndWait can block until a paint has happened. Initialize
 * creates the buffer and the history list, and starts a background cursor thread with its own
 * Graphics. Toolbar and menu handlers wrap navigation, zoom, tool and search actions and pass
 * exceptions to the owning PdfViewer. Searches run on a BackgroundWorker whose argument picks word
 * or character search, with options taken from two menu items. Dispose stops the thread, the
 * worker and the loader before it frees the buffer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.ComponentModel;
using System.Resources;

namespace ceTe.BelleTor.Viewer
{
    internal partial class ViewerPanel : Control
    {
        private PageRenderer renderer;
        private int value1;
        private bool selectionDrawPending;
        private int value2;
        private bool flag2;
        private bool flag3;
        private int value3;
        private int value4;
        private bool flag4;
        private MatchOptions matchOptions;
        private unsafe void* nativeHandle1;
        /// <summary>
        /// Set by the three Activate methods to one of three tools. Each tool is created on first
        /// use and reused on later switches.
        /// </summary>
        private CursorTool currentTool;
        private PanningTool panningTool;
        private NoneTool noneTool;
        private ViewChangedEventArgs viewChangedArgs;
        private TextSelectionTool textSelectionTool;
        private PdfViewer viewer;
        /// <summary>
        /// Set after each paint and by SignalDraw. As an AutoResetEvent it releases one waiter and
        /// then resets, so each RequestRedrawAndWait uses up one signal.
        /// </summary>
        private AutoResetEvent drawEvent;
        private int paintCount;
        private unsafe void* nativeHandle2;
        /// <summary>
        /// Created at the control's size in Initialize and drawn at the origin without scaling.
        /// DrawBuffer reads it only while holding bufferLock, which other code can reach as
        /// BufferLock.
        /// </summary>
        private Bitmap backBuffer;
        private Point point1;
        private Point point2;
        private object bufferLock;
        private LoadingBar loadingBar;
        private PageInfo lastPageInfo;
        private Thread cursorThread;
        /// <summary>
        /// Set true before the cursor thread starts, and set false in ReleaseResources just before
        /// that thread is joined.
        /// </summary>
        private bool cursorThreadRunning;
        private int value5;
        private int value6;
        private int value7;
        private int value8;
        /// <summary>
        /// Zoom percentages that InitializeZoomLevels fills in ascending order after a first entry
        /// of 1.
        /// </summary>
        private List<float> zoomLevels;
        private int value9;
        private int value10;
        private int value11;
        private int value12;
        private int value13;
        private Rectangle selection;
        private string searchText;
        private string text1;
        /// <summary>
        /// 0 means no options, 1 match case, 2 whole word and 3 both, as SetMatchOptions sets it.
        /// ToMatchOptions maps it to MatchOptions.
        /// </summary>
        private int matchMode;
        private int value14;
        private int value15;
        private ToolStrip searchToolStrip;
        private SearchBox searchBox;
        private ToolStripButton searchButton;
        private ToolStripButton nextButton;
        private ToolStripButton toolButton;
        private ToolStripDropDownButton optionsButton;
        private ToolStripMenuItem wholeWordItem;
        private ToolStripMenuItem matchCaseItem;
        private static int firstSearchMode = 1;
        private static int secondSearchMode = 2;
        private PageInfo currentPageInfo;
        private bool forceRefresh;
        private bool flag5;
        private bool stateFlag;
        private bool flag6;
        private bool flag7;
        private bool flag8;
        private bool flag9;
        private bool flag10;
        private bool flag11;
        private bool flag12;
        private TimeSpan duration;
        private Dictionary<int, List<PageInfo>> pageInfos;
        private View displayedView;
        /// <summary>
        /// Back and forward history with historyNode as the current entry. historyNode is null
        /// until InitialView is set or ResetHistory runs, so PushView needs one of these first.
        /// </summary>
        private LinkedList<View> history;
        private LinkedListNode<View> historyNode;
        private View initialView;
        private bool flag13;
        private bool flag14;
        private int value16;
        private int value17;
        private int value18;
        /// <summary>
        /// Null after StopSearchWorker has disposed it.
        /// </summary>
        private BackgroundWorker searchWorker;
        private PageLoader pageLoader;
        private RenderState renderState;
        private bool flag15;

        /// <summary>
        /// Unhooks the event handlers first, so that UI events no longer reach the panel while it
        /// is torn down. It then stops the cursor thread, a running search and the page loader, and
        /// frees the strip renderer and the back buffer last.
        /// </summary>
        private void ReleaseResources()
        {
            ContextMenuStrip = null;
            Resize -= OnPanelResize;

            if (toolButton != null)
                toolButton.Click -= OnToolButtonClick;

            if (searchButton != null)
                searchButton.Click -= OnSearchButtonClick;

            if (nextButton != null)
                nextButton.Click -= OnNextButtonClick;

            if (optionsButton != null)
                optionsButton.DropDownItemClicked -= OnOptionsItemClicked;

            if (searchToolStrip != null)
                searchToolStrip.MouseEnter -= OnSearchStripMouseEnter;

            Thread thread = cursorThread;
            // An aborted thread is not joined. Otherwise the running flag is cleared first, and
            // Join blocks until the cursor thread has finished.
            if (thread != null && thread.ThreadState != System.Threading.ThreadState.Aborted)
            {
                cursorThreadRunning = false;
                cursorThread.Join();
            }

            // An idle worker is left alone here. A busy one is cancelled, unhooked and disposed by
            // StopSearchWorker.
            if (searchWorker != null && searchWorker.IsBusy)
                StopSearchWorker();

            PageLoader loader = pageLoader;
            if (loader != null)
            {
                loader.Dispose();
                pageLoader = null;
            }

            ToolStrip toolStrip = searchToolStrip;
            // A renderer is disposed only if it implements IDisposable, but the strip's Renderer
            // is cleared in either case.
            if (toolStrip != null && toolStrip.Renderer != null)
            {
                IDisposable disposableRenderer = searchToolStrip.Renderer as IDisposable;
                if (disposableRenderer != null)
                    disposableRenderer.Dispose();
                searchToolStrip.Renderer = null;
            }

            Bitmap bitmap = backBuffer;
            if (bitmap != null)
            {
                bitmap.Dispose();
                backBuffer = null;
            }
        }

        private void ReleaseUnmanagedResources()
        {
        }

        /// <summary>
        /// The finally blocks make sure the base control is disposed even when releasing this
        /// panel's own resources throws. The exception still propagates after that.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    ReleaseResources();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    ReleaseUnmanagedResources();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }

        internal bool StateFlag
        {
            get { return stateFlag; }
            set { stateFlag = value; }
        }
        internal PdfViewer Viewer { get { return viewer; } }
        internal PageInfo CurrentPageInfo { get { return currentPageInfo; } }
        internal Dictionary<int, List<PageInfo>> PageInfos { get { return pageInfos; } }
        internal View DisplayedView { get { return displayedView; } }
        /// <summary>
        /// DrawBuffer reads this bitmap while holding BufferLock.
        /// </summary>
        internal Bitmap Buffer { get { return backBuffer; } }
        internal object BufferLock { get { return bufferLock; } }
        internal LoadingBar LoadingBar { get { return loadingBar; } }
        internal PageInfo LastPageInfo { get { return lastPageInfo; } }
        internal BackgroundWorker SearchWorker { get { return searchWorker; } }
        internal int Value6 { get { return value6; } }
        internal int Value8 { get { return value8; } }
        internal string SearchText
        {
            get { return searchText; }
            set { searchText = value; }
        }
        internal int MatchMode
        {
            get { return matchMode; }
            set { matchMode = value; }
        }
        internal ToolStrip SearchToolStrip { get { return searchToolStrip; } }
        internal RenderState RenderState { get { return renderState; } }
        internal PageLoader PageLoader { get { return pageLoader; } }
        internal PageRenderer Renderer
        {
            get { return renderer; }
            set { renderer = value; }
        }
        /// <summary>
        /// Setting this also adds the view at the front of history and makes it the current entry.
        /// Entries already in the list stay.
        /// </summary>
        internal View InitialView { get { return initialView; } set { initialView = value; historyNode = history.AddFirst(value); } }
        internal LinkedListNode<View> HistoryNode
        {
            get
            {
                return historyNode;
            }
            set
            {
                historyNode = value;
            }
        }
        /// <summary>
        /// Blocks until DrawBuffer or SignalDraw sets drawEvent. Painting runs on the UI thread, so
        /// the paint this waits for needs the calling thread to be a different one. A signal left
        /// over from an earlier paint releases the wait at once.
        /// </summary>
        internal void RequestRedrawAndWait()
        {
            Invalidate();
            drawEvent.WaitOne();
        }
        /// <summary>
        /// Releases a waiter in RequestRedrawAndWait without a paint. If nobody is waiting, the
        /// event stays set and the next wait returns at once.
        /// </summary>
        internal void SignalDraw() { drawEvent.Set(); }

        /// <summary>
        /// Like the other handlers below, runs its action and passes any exception to the owning
        /// PdfViewer's HandleException. When viewer is null the exception is dropped.
        /// </summary>
        internal void OnFirstPage(object sender, EventArgs e)
        {
            try { GoFirstPage(); }
            catch (Exception ex)
            {
                PdfViewer owner = viewer; if (owner != null) { owner.HandleException(ex); }
            }
        }
        internal void OnPreviousPage(object sender, EventArgs e)
        {

            try { GoPreviousPage(); }
            catch (Exception ex)
            {
                PdfViewer owner = viewer; if (owner != null) { owner.HandleException(ex); }
            }
        }
        internal void OnNextPage(object sender, EventArgs e)
        {

            try { GoNextPage(); }
            catch (Exception ex)
            {
                PdfViewer owner = viewer; if (owner != null) { owner.HandleException(ex); }
            }
        }
        internal void OnLastPage(object sender, EventArgs e)
        {
            try { GoLastPage(); }
            catch (Exception ex)
            {
                PdfViewer owner = viewer; if (owner != null) { owner.HandleException(ex); }
            }
        }
        internal void OnTypedPage(object sender, EventArgs e)
        {
            try { GoTypedPage(); }
            catch (Exception ex)
            {
                PdfViewer owner = viewer; if (owner != null) { owner.HandleException(ex); }
            }
        }
        internal void OnZoomText(object sender, EventArgs e)
        {
            try { ApplyZoomText(); }
            catch (Exception ex)
            {
                PdfViewer owner = viewer;
                if (owner != null) { owner.HandleException(ex); }
            }
        }
        /// <summary>
        /// Removes every percent sign and the surrounding spaces, then parses with the current
        /// culture. For example " 150 % " gives 150. Text that does not parse gives 0, because
        /// TryParse sets result to 0 on failure.
        /// </summary>
        internal float ParseZoomPercent(string text)
        {
            text = text.Replace("%", "").Trim();
            float result = 0;
            float.TryParse(text, out result);
            return result;
        }
        internal void OnZoomIn(object sender, EventArgs e)
        {

            try { ZoomIn(); }
            catch (Exception ex)
            {
                PdfViewer owner = viewer; if (owner != null) { owner.HandleException(ex); }
            }
        }
        internal void OnZoomOut(object sender, EventArgs e)
        {

            try { ZoomOut(); }
            catch (Exception ex)
            {
                PdfViewer owner = viewer; if (owner != null) { owner.HandleException(ex); }
            }
        }
        internal void OnPanningClicked(object sender, EventArgs e)
        {

            try { ActivatePanning(); }
            catch (Exception ex)
            {
                PdfViewer owner = viewer; if (owner != null) { owner.HandleException(ex); }
            }
        }
        internal void OnTextSelectionClicked(object sender, EventArgs e)
        {

            try { ActivateTextSelection(); }
            catch (Exception ex)
            {
                PdfViewer owner = viewer; if (owner != null) { owner.HandleException(ex); }
            }
        }
        internal void OnForcedRefresh(object sender, EventArgs e)
        {

            // forceRefresh is set before RefreshView runs. Unlike the handlers around it, this one
            // does not route exceptions to HandleException.
            forceRefresh = true; RefreshView();
        }
        internal void OnFitToWidth(object sender, EventArgs e)
        {

            try { FitToWidth(); }
            catch (Exception ex)
            {
                PdfViewer owner = viewer; if (owner != null) { owner.HandleException(ex); }
            }
        }
        /// <summary>
        /// History holds views for back and forward. Once it has more than 30 entries the oldest is
        /// dropped unless it is the current one. An equal view is not added again.
        /// </summary>
        internal void PushView(View view)
        {
            // This check runs before the new view is added. With 31 entries, for example, one is
            // dropped and the new view brings the count back to 31.
            if (history.Count > 30 && history.First != historyNode)
                history.RemoveFirst();
            if (!historyNode.Value.Equals(view))
            {
                // A view at the same location as the current entry, when that entry is not the
                // first, cuts the forward entries. With the same start page the current entry is
                // then the last node, so removing it and calling AddLast puts the new view in its
                // place.
                if (historyNode.Previous != null && historyNode.Value.IsSameLocation(view))
                {
                    if (historyNode.Value.StartPageNumber == view.StartPageNumber)
                    {
                        RemoveHistoryAfter(historyNode);
                        history.Remove(historyNode);
                        historyNode = history.AddLast(view);
                    }
                    else
                    {
                        RemoveHistoryAfter(historyNode);
                        // A different start page keeps the current entry and adds the new view
                        // right after it.
                        historyNode = history.AddAfter(historyNode, view);
                    }
                }
                else
                {
                    RemoveHistoryAfter(historyNode);
                    // Any other view discards the forward entries and becomes the new current
                    // entry after the old one.
                    historyNode = history.AddAfter(historyNode, view);
                }
            }
        }
        /// <summary>
        /// Removes every node after the given one, ending the forward history; the next node is read before
        /// each removal since a removed node's Next is null.
        /// </summary>
        internal void RemoveHistoryAfter(LinkedListNode<View> node)
        {
            if (node.Next != null)
            {
                LinkedListNode<View> current = node.Next;
                // The owning list is read from the node itself, so the loop removes from whichever
                // list the node belongs to.
                LinkedList<View> list = node.List;
                while (current != null)
                {
                    LinkedListNode<View> next = current.Next;
                    list.Remove(current);
                    current = next;
                }
            }
        }
        internal void OnPreviousView(object sender, EventArgs e)
        {

            try { GoPreviousView(); }
            catch (Exception ex)
            {
                PdfViewer owner = viewer; if (owner != null) { owner.HandleException(ex); }
            }
        }
        internal void OnNextView(object sender, EventArgs e)
        {
            try { GoNextView(); }
            catch (Exception ex)
            {
                PdfViewer owner = viewer; if (owner != null) { owner.HandleException(ex); }
            }
        }
        internal void ResetHistory()
        {
            history.Clear();
            // History starts again with one entry, the view captured now, and that entry is
            // current.
            historyNode = history.AddFirst(CaptureView());
        }
        internal void StartSearchFromBox()
        {
            // Nothing starts when the box is empty or a search is already running. The text is
            // trimmed only after this check.
            if (searchBox.Text != "" && !searchWorker.IsBusy)
            {
                string text = searchBox.Text.Trim();
                StartSearch(text);
            }
        }
        internal void ActivateTextSelection()
        {
            // Nothing happens when the viewer already reports this mode, so the event is raised
            // only when the mode changes.
            if (viewer.CursorMode != CursorMode.TextSelectionMode)
            {
                // The if on this line guards only the creation of the tool. The assignment to
                // currentTool and the Activate call run on every switch into this mode.
                if (textSelectionTool == null) textSelectionTool = new TextSelectionTool(this); currentTool = textSelectionTool; textSelectionTool.Activate();
                CursorModeChangedEventArgs e = new CursorModeChangedEventArgs(CursorMode.TextSelectionMode);
                viewer.RaiseCursorModeChanged(e);
            }
        }
        internal void ActivatePanning()
        {
            if (viewer.CursorMode != CursorMode.PanningMode)
            {
                // As in ActivateTextSelection, only the construction is conditional, so the same
                // PanningTool is reused after the first switch.
                if (panningTool == null) panningTool = new PanningTool(this); currentTool = panningTool; panningTool.Activate();
                CursorModeChangedEventArgs e = new CursorModeChangedEventArgs(CursorMode.PanningMode);
                viewer.RaiseCursorModeChanged(e);
            }
        }
        internal void ActivateDefaultCursor()
        {
            if (viewer.CursorMode != CursorMode.None)
            {
                // The same pattern applies to NoneTool, which is created once and then
                // reactivated.
                if (noneTool == null) noneTool = new NoneTool(this); currentTool = noneTool; noneTool.Activate();
                CursorModeChangedEventArgs e = new CursorModeChangedEventArgs(CursorMode.None);
                viewer.RaiseCursorModeChanged(e);
            }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            try
            {
                // Each paint copies the back buffer and then runs AfterPaint. A
                // ThreadAbortException raised during this is caught here and not passed on.
                DrawBuffer(e.Graphics);
                AfterPaint();
            }
            catch (ThreadAbortException)
            {
            }
        }
        private void Initialize(Size size)
        {
            {
                DoubleBuffered = true;
                Size = size;
                MinimumSize = new Size(50, 50);
                bufferLock = new object();
                // Reading Handle makes sure the window handle exists. A Graphics for that handle
                // then serves as the reference when the bitmap is created at the control's current
                // Width and Height.
                IntPtr handle = Handle;
                backBuffer = new Bitmap(Width, Height, Graphics.FromHwnd(handle));
                BackColor = Color.FromArgb(86, 86, 86);
                Resize += new System.EventHandler(this.OnPanelResize);
            }
            // The Linked list to store the View History
            {
                history = new LinkedList<View>();
                // historyNode stays null until InitialView or ResetHistory adds the first entry.
                historyNode = null;
            }
            // Thread to draw the cursor
            {
                Thread l = new Thread(DrawCursorLoop);
                cursorThread = l;
                l.Name = "Draw Cursur";
                // As a background thread it does not keep the process running when the foreground
                // threads end.
                l.IsBackground = true;
                cursorThreadRunning = true;
                Graphics graphics = CreateGraphics();
                // The Graphics created here is passed to DrawCursorLoop as its start argument, so
                // the thread draws through its own object and not through one from a paint event.
                cursorThread.Start(graphics);
            }
        }
        private void DrawBuffer(Graphics graphics)
        {
            try
            {
                // Holding bufferLock during the copy keeps other code that locks BufferLock from
                // changing the bitmap mid-draw. Monitor.Exit in the finally block releases the
                // lock even if drawing throws.
                System.Threading.Monitor.Enter(bufferLock);
                {
                    Point point = new Point(0, 0);
                    graphics.DrawImageUnscaled(backBuffer, point);
                    paintCount++;
                    // Setting drawEvent after the copy releases one RequestRedrawAndWait caller,
                    // and paintCount counts the paints that have completed.
                    drawEvent.Set();
                }
            }
            finally
            {
                Monitor.Exit(bufferLock);
            }
        }
        private void InitializeZoomLevels()
        {
            // The percentages run 6.25, 12.5, 25, 33.3, 50, 66.7, 75, 100, 150, 200, 300 and on up
            // to 6400. 6.25 is rounded to two decimals so it stays exact, while the thirds and
            // larger values are rounded to one. These are the same precisions that ToZoomPercent
            // uses below and above 10.
            float val3 = (float)Math.Round((double)0.0625f * 100, 2);
            float val1 = (float)Math.Round((double)0.125f * 100, 1);
            float val1_3 = (float)Math.Round((double)(1f / 3) * 100, 1);
            float val1_5 = (float)Math.Round((double)(2f / 3) * 100, 1);
            zoomLevels = new List<float>(23)
            {
                1,
                val3,
                val1,
                (float)Math.Round((double)0.25f * 100, 1),
                val1_3,
                (float)Math.Round((double)0.50f * 100, 1),
                val1_5,
                (float)Math.Round((double)0.75f * 100, 1),

                (float)Math.Round((double)1 * 100, 1),
                (float)Math.Round((double)1.5 * 100, 1),
                (float)Math.Round((double)2 * 100, 1),
                (float)Math.Round((double)3 * 100, 1),

                (float)Math.Round((double)4 * 100, 1),
                (float)Math.Round((double)6 * 100, 1),
                (float)Math.Round((double)8 * 100, 1),
                (float)Math.Round((double)12 * 100, 1),

                (float)Math.Round((double)16 * 100, 1),
                (float)Math.Round((double)24 * 100, 1),
                (float)Math.Round((double)32 * 100, 1),
                (float)Math.Round((double)64 * 100, 1)
            };
        }
        private void OnSearchStripMouseEnter(object sender, EventArgs e)
        {
            try
            {
                // Any non-default panel cursor is reset when the mouse enters the search strip.
                // The assignment is skipped when the cursor is already the default.
                if (Cursor != Cursors.Default)
                {
                    Cursor = Cursors.Default;
                }
            }
            catch (Exception ex)
            {
                PdfViewer owner = viewer;
                if (owner != null) { owner.HandleException(ex); }
            }
        }
        /// <summary>
        /// Next and Search both read the trimmed box text. Next passes it to SearchNext, while
        /// Search starts a new search through StartSearch.
        /// </summary>
        private void OnNextButtonClick(object sender, EventArgs e)
        {

            try
            {
                string rtext = searchBox.Text.Trim();
                SearchNext(rtext);
            }
            catch (Exception ex)
            {
                PdfViewer owner = viewer;
                if (owner != null) { owner.HandleException(ex); }
            }
        }
        private void OnSearchButtonClick(object sender, EventArgs e)
        {
            try
            {
                string rtext = searchBox.Text.Trim();
                StartSearch(rtext);
            }
            catch (Exception ex)
            {
                PdfViewer owner = viewer;
                if (owner != null) { owner.HandleException(ex); }
            }
        }
        private void OnToolButtonClick(object sender, EventArgs e)
        {
            try
            {
                ToolButtonAction();
            }
            catch (Exception ex)
            {
                PdfViewer owner = viewer;
                if (owner != null) { owner.HandleException(ex); }
            }
        }
        private void OnOptionsItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            try
            {
                // Clicking either option flips its check state. SetMatchOptions then recomputes
                // matchMode from both items, so a click on any other item leaves the mode as it
                // was.
                if (e.ClickedItem == matchCaseItem)
                {
                    if (!matchCaseItem.Checked)
                        matchCaseItem.CheckState = CheckState.Checked;
                    else
                        matchCaseItem.CheckState = CheckState.Unchecked;
                }
                else if (e.ClickedItem == wholeWordItem)
                {
                    if (!wholeWordItem.Checked)
                        wholeWordItem.CheckState = CheckState.Checked;
                    else
                        wholeWordItem.CheckState = CheckState.Unchecked;
                }
                SetMatchOptions(matchCaseItem.Checked, wholeWordItem.Checked);
            }
            catch (Exception ex)
            {
                PdfViewer owner = viewer;
                if (owner != null) { owner.HandleException(ex); }
            }
        }

        private void InitializeSearchWorker()
        {
            searchWorker = new BackgroundWorker();
            // Progress reporting and cancellation are turned on because OnSearchProgressChanged is
            // attached and StopSearchWorker calls CancelAsync.
            searchWorker.WorkerReportsProgress = true;
            searchWorker.WorkerSupportsCancellation = true;

            searchWorker.DoWork += new DoWorkEventHandler(OnSearchDoWork);
            searchWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnSearchCompleted);
            searchWorker.ProgressChanged += new ProgressChangedEventHandler(OnSearchProgressChanged);
        }

        private void OnSearchDoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker temporary = sender as BackgroundWorker;

            // The argument picks the search: 1 runs word search, 2 runs character search, and any
            // other value does nothing. A null argument converts to 0 and is ignored in the same
            // way.
            int pdfThread = Convert.ToInt32(e.Argument);
            switch (pdfThread)
            {
                case 1:
                    {
                        RunWordSearch(temporary, e);
                        break;
                    }
                case 2:
                    {
                        RunCharacterSearch(temporary, e);
                        break;
                    }
            }
        }
        private void StopSearchWorker()
        {
            // CancelAsync only asks the worker to stop. The handlers are then detached so its
            // completion and progress events no longer call into this panel, and the worker is
            // disposed and the field cleared.
            searchWorker.CancelAsync();

            searchWorker.DoWork -= new DoWorkEventHandler(OnSearchDoWork);
            searchWorker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(OnSearchCompleted);
            searchWorker.ProgressChanged -= new ProgressChangedEventHandler(OnSearchProgressChanged);
            IDisposable temporary = searchWorker;
            if (temporary != null) { temporary.Dispose(); }

            searchWorker = null;
        }
        /// <summary>
        /// Turns a zoom factor into a percent whose precision depends on its size. 0.0625 gives
        /// 6.25 (two decimals below 10), 0.6667 gives 66.67 rounded to 66.7 (one decimal between 10
        /// and 100), and 1.5 gives 150. Exactly 10 falls to the last branch and stays 10.
        /// </summary>
        private float ToZoomPercent(float rvalue)
        {
            double temp = rvalue * 100;
            if (temp < 10)
                rvalue = (float)Math.Round(temp, 2);
            else if (temp < 100 && temp > 10)
                rvalue = (float)Math.Round(temp, 1);
            else
                rvalue = (float)Math.Round(temp);

            return rvalue;
        }
        private unsafe string ReadUnicodeString(void* sproduct)
        {
            void* buffer;

            // The first call, with a null buffer and zero size, returns the size to allocate. The
            // second call fills that buffer, which is then read as a null-terminated UTF-16 string
            // and freed.
            uint num = NativeMethods.GetText(sproduct, null, 0);
            buffer = NativeMethods.AllocateMemory(num);
            NativeMethods.GetText(sproduct, buffer, num);
            string value = Marshal.PtrToStringUni((IntPtr)buffer);
            NativeMethods.FreeMemory(buffer);

            return value;
        }
        /// <summary>
        /// Sets both menu items and encodes them: match case alone gives 1, whole word alone 2,
        /// both 3 and neither 0.
        /// </summary>
        private void SetMatchOptions(bool match, bool whole)
        {
            matchCaseItem.Checked = match;
            wholeWordItem.Checked = whole;

            if (matchCaseItem.Checked && !wholeWordItem.Checked)
                matchMode = 1;
            else if (wholeWordItem.Checked && !matchCaseItem.Checked)
                matchMode = 2;
            else if (wholeWordItem.Checked && matchCaseItem.Checked)
                matchMode = 3;
            else
                matchMode = 0;
        }
        /// <summary>
        /// Maps matchMode to a MatchOptions value and also stores it in matchOptions. The value 3,
        /// and any value outside 0 to 2, gives All.
        /// </summary>
        private Enum ToMatchOptions(int boolMatchOptions)
        {
            switch (boolMatchOptions)
            {
                case 0:
                    {
                        matchOptions = MatchOptions.None;
                        break;
                    }
                case 1:
                    {
                        matchOptions = MatchOptions.CaseSensitive;
                        break;
                    }
                case 2:
                    {
                        matchOptions = MatchOptions.WholeWordOnly;
                        break;
                    }
                default:
                    {
                        matchOptions = MatchOptions.All;
                        break;
                    }
            }
            return matchOptions;
        }
    }

}
