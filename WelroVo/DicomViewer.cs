/*
 * A Windows Forms control that shows a DicomImageCollection as a grid of MultiRows by MultiColumns
 * cells, starting at CurrentIndex, and draws viewer-level and image-level labels over it. Changes
 * to the image collection, the labels and the layout properties become either MajorDataChange or
 * the invalidation of one rectangle, and work arriving off the UI thread is marshalled onto it.
 * During a cine run, repaint areas build up in updateRectangle under a lock, and a scheduled timer
 * drains them in PlayDrawWork. OnPaint guards against concurrent drawing, raises DrawStart and
 * DrawEnd, and creates a DirectX or GDI renderer on demand. PaintImages then builds one ViewState
 * per image, loads the images shown, draws labels and reports drawing errors. Registry words read
 * through DicomGlobal override several defaults and switch on diagnostic overlays.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using WelroVo.Delegates;
using WelroVo.Enums;
using WelroVo.EventArguments;
using WelroVo.Internal;
using Size = System.Drawing.Size;
using System.Collections.ObjectModel;

namespace WelroVo
{
    /// <summary>
    /// The Guid attribute gives the class a fixed GUID for COM interop, and the toolbox attributes
    /// make it available in the Windows Forms designer.
    /// </summary>
    [Guid("D0CC2EF0-B707-42ba-8FA7-1DF567D3CD6B")]
    [ToolboxBitmap(typeof(DicomViewer), "WelroVoIcon")]
    [ToolboxItem(true)]
    public class DicomViewer : Control
    {
        /// <summary>
        /// Pixel gaps between cells and around the client area, used by GetCellSize and
        /// GetCellOrigin when they shrink and place the cells.
        /// </summary>
        private short cellSpacing = 0, border = 0;
        /// <summary>
        /// Index of the image in the top-left cell; grid placement counts from here, so images
        /// before it get no grid cell.
        /// </summary>
        private int currentIndex = 0;
        /// <summary>
        /// Grid dimensions; both are integer divisors in GetCellSize and GetCellOrigin, so a zero
        /// value makes those divisions throw.
        /// </summary>
        private short multiColumns = 1, multiRows = 1;
        private DicomImageCollection images;

        /// <summary>
        /// Union of the areas waiting to be painted on the next cine timer tick; the timer thread
        /// and callers both touch it, so every access goes through updateRectangleLockObject.
        /// </summary>
        private Rectangle updateRectangle = Rectangle.Empty;
        private readonly object updateRectangleLockObject = new object();
        private bool showLabels = true;

        /// <summary>
        /// Exists only in run mode while CineUpdateTime is positive; SetupCTimer replaces it, and
        /// StopCTimer disposes it and sets it to null.
        /// </summary>
        private CineTimers.ScheduledTimer ctimer;
        /// <summary>
        /// DicomGlobal.ElapsedMillseconds at the end of the last OnPaint; PlayDrawWork compares
        /// against it to throttle cine redraws.
        /// </summary>
        private int lastDrawTime;
        /// <summary>
        /// Zero, the initial value, turns off both the cine timer and the deferral of draw requests
        /// into updateRectangle.
        /// </summary>
        private int cineUpdateTime = 0;

        public event DrawStartHandler DrawStart;
        public event PaintEventHandler DrawEnd;
        public event DataChangedHandler DataChanged;
        public event DrawExceptionHandler DrawException;
        public event DisplayChangedHandler DisplayChanged;
        public event MakeControlHandler MakeControl;

        /// <summary>
        /// Marks a paint in progress on this instance, while the static drawingCount counts paints
        /// in progress across all viewers.
        /// </summary>
        private volatile bool isDrawing;
        private static volatile int drawingCount;
        /// <summary>
        /// Set to true by the static constructor; IsDrawBusy checks it when the shared drawingCount
        /// shows another paint running.
        /// </summary>
        internal static bool drawingEnabled;
        /// <summary>
        /// Number of back-to-back SharpDX failures retried in PaintImages; a paint that completes
        /// resets it to zero.
        /// </summary>
        private int retryCount;
        private List<PixelData2> renderedImages;
        /// <summary>
        /// Stops LayoutImages from being entered again while it is already moving child controls.
        /// </summary>
        private bool layingOut;
        private bool autoDisplay;
        private SizeF pixelSize;
        /// <summary>
        /// Labels drawn in client coordinates across the whole viewer, apart from the labels owned
        /// by each image.
        /// </summary>
        private readonly DicomLabelCollection labels;
        /// <summary>
        /// Null until MakeResources runs; it is replaced when the mode changes or when a SharpDX
        /// error is retried.
        /// </summary>
        internal IViewerSurface renderer;
        /// <summary>
        /// Styles of the last renderer released, so MakeResources can clear them before applying
        /// the styles of the next renderer.
        /// </summary>
        private ControlStyles previousStyles;
        private bool vSync;

        /// <summary>
        /// The requested mode; ActualViewerMode shows what MakeResources really created, which can
        /// fall back to GDI.
        /// </summary>
        private ViewerMode viewerMode = ViewerMode.DirectX;
        private int hitMargin = DefaultHitMargin;
        private Size lastSize = Size.Empty;
        internal string instanceId = DicomGlobal.NextSequenceText();

        /// <summary>
        /// Returns a mode forced by the registry, or null when neither word is set; ForceDirectX is
        /// checked first, so it wins when both are positive.
        /// </summary>
        private ViewerMode? VMode()
        {
            if (DicomGlobal.GetRegWord("ForceDirectX", 0) > 0)
                return ViewerMode.DirectX;
            if (DicomGlobal.GetRegWord("ForceGDI", 0) > 0)
                return ViewerMode.Gdi;
            return null;
        }

        public ViewerMode ViewerMode
        {
            get { return viewerMode; }
            // A forced mode replaces any assigned value, so with ForceGDI set, assigning DirectX
            // still yields Gdi. The renderer is rebuilt and the viewer invalidated only when the
            // resulting mode differs from the current one.
            set
            {
                ViewerMode? forcedMode = VMode();
                ViewerMode newMode = forcedMode.HasValue ? forcedMode.Value : value;

                if (newMode != ViewerMode)
                {
                    // Releasing first records the old renderer's styles in previousStyles, which
                    // MakeResources clears before it applies the new ones.
                    ReleaseResources();
                    viewerMode = newMode;
                    MakeResources();
                    Invalidate();
                }
            }
        }

        public ViewerMode ActualViewerMode
        {
            // Reads the live renderer, so it needs MakeResources to have run, and it can differ
            // from ViewerMode after a fallback to GdiViewerPanel.
            get { return renderer.Mode; }
        }

        /// <summary>
        /// Cine timer callback, run off the UI thread. Ticks are skipped until MinRedrawInterval ms
        /// (default 5) have passed since the last paint. For example, with lastDrawTime 1000 a tick
        /// at 1003 returns and leaves the pending area for a later tick. Otherwise the pending area
        /// is taken and cleared, then invalidated synchronously through
        /// InvalidateAndOnDisplayChanged.
        /// </summary>
        private void PlayDrawWork(object threadStateObject)
        {
            Rectangle rectangleToPaint;

            // skip if the minimum redraw interval in milliseconds has not yet passed
            int minRedrawInterval = DicomGlobal.GetRegWord("MinRedrawInterval", 5);
            if (DicomGlobal.ElapsedMillseconds < this.lastDrawTime + minRedrawInterval)
            {
                return;
            }

            // The read and the reset happen under one lock, so an area added by another thread
            // afterwards stays for the next tick and is not lost.
            lock (this.updateRectangleLockObject)
            {
                if (this.updateRectangle.IsEmpty)
                {
                    return; // nothing to paint
                }

                rectangleToPaint = this.updateRectangle;
                this.updateRectangle = Rectangle.Empty;
            }

            this.InvalidateAndOnDisplayChanged(rectangleToPaint);
        }

        /// <summary>
        /// The base background fill is skipped only when all four hold: images are present, the
        /// back colour is black, the viewer is in run mode, and the global MultimediaTimer setting
        /// is anything other than Corner.West. In that case only the renderer's PaintBackground in
        /// PaintImages fills the background.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // We need to implement our own OnPaintBackground to avoid
            // flickering.
            if (Images != null && Images.Count != 0 &&
                BackColour == Color.Black
                && this.RunMode
                && DicomGlobal.MultimediaTimer != Corner.West)
            {
                return;
            }
            base.OnPaintBackground(e);
        }

        /// <summary>
        /// Margin used when hit-testing labels.
        /// </summary>
        public int HitMargin
        {
            // The field starts from DefaultHitMargin when the viewer is constructed, so a later
            // change to the default does not reach existing viewers.
            get { return hitMargin; }
            set { hitMargin = value; }
        }

        /// <summary>
        /// Default value for HitMargin. This defaults to 3 unless otherwise specified by the registry value HitMargin.
        /// </summary>
        public static int DefaultHitMargin
        {
            // Read from the registry on every access (3 when absent); the setter writes the
            // registry, which affects viewers constructed afterwards.
            get { return DicomGlobal.GetRegWord("HitMargin", 3); }
            set { DicomGlobal.SetRegWord("HitMargin", value); }
        }

        /// <summary>
        /// Sets/returns the time delay in milliseconds between each update for cine runs.
        /// </summary>
        public int CineUpdateTime
        {
            get { return cineUpdateTime; }
            // The timer is rebuilt only when the value changes; zero or a negative value makes
            // SetupCTimer stop it.
            set
            {
                if (cineUpdateTime != value)
                {
                    cineUpdateTime = value;
                    SetupCTimer();
                }
            }
        }

        /// <summary>
        /// Turns drawing on globally and starts the license manager's machine ID lookup on its own
        /// thread, so type initialisation does not wait for it.
        /// </summary>
        static DicomViewer()
        {
            drawingEnabled = true;
            new Thread(() => LicenseManager.GetMachineIdList()).Start();
        }

        /// <summary>
        /// Hooks the collection events before anything else, so collection changes drive index
        /// adjustment and invalidation from the start. SetupCTimer here stops any timer, because
        /// CineUpdateTime is still 0. The weak reference lets the global instance list track the
        /// viewer without keeping it alive. A registry-forced mode is applied through the
        /// ViewerMode setter.
        /// </summary>
        public DicomViewer()
        {
            images = new DicomImageCollection();
            images.DataChanged += AdjustCurrentIndex;
            images.DisplayChanged += OnImagesDisplayChanged;
            cellSpacing = 0;
            border = 0;
            currentIndex = 0;
            multiColumns = 1;
            multiRows = 1;
            pixelSize = new SizeF(0.3f, 0.3f);
            labels = new DicomLabelCollection();
            Labels.LabelsChanged += PlayLabelsChanged;
            BackColour = System.Drawing.Color.Black;
            HandleDestroyed += OnHandleDestroying;
            SetupCTimer();
            DicomGlobal.WeakInstances.Add(new WeakReference(this));
            if (VMode().HasValue)
            {
                ReleaseResources();
                ViewerMode = VMode().Value;
            }
        }

        /// <summary>
        /// Stops the cine timer once the window handle is gone, because PlayDrawWork invalidates
        /// through Invoke, which needs a handle.
        /// </summary>
        private void OnHandleDestroying(object sender, EventArgs e)
        {
            this.StopCTimer();
        }

        /// <summary>
        /// Safe to call repeatedly: a null timer is skipped and the field always ends up null.
        /// </summary>
        private void StopCTimer()
        {
            if (ctimer != null)
            {
                ctimer.Dispose();
            }
            ctimer = null;
        }

        /// <summary>
        /// Design mode never gets a timer. Any existing timer is disposed before it is replaced, so
        /// only one fires per viewer. The due time and the period are both CineUpdateTime, so a
        /// value of 40 gives a first tick after 40 ms and one every 40 ms after that. A positive
        /// SyncTimer registry word also calls the timer's Change with this viewer.
        /// </summary>
        private void SetupCTimer()
        {
            if (!RunMode)
            {
                return;
            }

            if (CineUpdateTime <= 0)
            {
                StopCTimer();
                return;
            }

            if (ctimer != null)
            {
                ctimer.Dispose();
            }
            ctimer = new CineTimers.ScheduledTimer(new TimerCallback(PlayDrawWork), null, CineUpdateTime, CineUpdateTime);

            if (DicomGlobal.GetRegWord("SyncTimer", 0) > 0)
            {
                ctimer.Change(this);
            }
        }

        /// <summary>
        /// Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The renderer and the timer are released only on the disposing path, not when the
            // object is finalised.
            if (disposing)
            {
                if (this.renderer != null)
                {
                    this.renderer.Dispose();
                    this.renderer = null;
                }
                StopCTimer();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Force the control to update.
        /// </summary>
        public override void Refresh()
        {
            // The parameterless override takes the asynchronous path, so a worker thread calling
            // Refresh does not wait for the paint.
            Refresh(false);
        }

        /// <summary>
        /// Runs Update on the UI thread; Invoke blocks the calling thread until the paint has
        /// finished.
        /// </summary>
        public void SafeUpdate()
        {
            if (InvokeRequired)
            {
                Invoke(new Action(Update));
                return;
            }

            Update();
        }

        /// <summary>
        /// On the UI thread the flag is ignored and base.Refresh runs directly. From another
        /// thread, Synchronous waits for a full refresh through Invoke; otherwise the viewer is
        /// invalidated and an Update is queued with BeginInvoke. Any exception, such as one raised
        /// when no handle exists yet, is logged and not rethrown.
        /// </summary>
        public void Refresh(bool Synchronous)
        {
            try
            {
                if (InvokeRequired)
                {
                    if (Synchronous)
                    {
                        Invoke(new Action(base.Refresh));
                    }
                    else
                    {
                        Invalidate();
                        BeginInvoke(new Action(Update));
                    }
                }
                else
                {
                    base.Refresh();
                }
            }
            catch (Exception exception)
            {
                Logger.LogMessage(null, LogLevel.L_ERROR, "Error in Refresh:" + exception);
            }
        }

        /// <summary>
        /// Specifies whether the viewer is in Run mode or Design mode.
        /// </summary>
        internal bool RunMode
        {
            // A viewer that is not sited, such as one created in code, counts as being in run
            // mode.
            get
            {
                if (Site != null)
                {
                    return !Site.DesignMode;
                }

                return true;
            }
        }

        /// <summary>
        /// OnSizeChanged.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            // Empty sizes and repeats of the last handled size are ignored. When the viewer is
            // hidden and InvalidateVisibleOnResize is 0 or less, it returns before lastSize is
            // stored, so the next resize compares against the older size. With GcCollectOnResize
            // at its default of 1, every handled resize forces a garbage collection.
            base.OnSizeChanged(e);

            if (Size == Size.Empty || Size == lastSize)
            {
                return;
            }

            if (!Visible && DicomGlobal.GetRegWord("InvalidateVisibleOnResize", 1) <= 0)
            {
                return;
            }

            Invalidate();

            if (DicomGlobal.GetRegWord("GcCollectOnResize", 1) > 0)
            {
                GC.Collect();
            }

            lastSize = Size;
        }

        /// <summary>
        /// Raises DataChanged, invalidates the whole viewer and lays out child controls hidden
        /// (showControls false); the next paint lays them out again as visible. From another thread
        /// the call is posted with BeginInvoke, so the caller does not wait.
        /// </summary>
        void MajorDataChange()
        {
            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(MajorDataChange));
                }
                else
                {
                    RaiseDataChanged();
                    LayoutImages(false);
                }
            }
            catch (Exception exception)
            {
                Logger.LogMessage(null, LogLevel.L_ERROR, "Error in MajorDataChange:" + exception);
            }
        }

        /// <summary>
        /// Convert a relative area (fractions of the client size) to a rectangle in client pixels.
        /// </summary>
        internal Rectangle ToClientRectangle(RectangleF rel)
        {
            // Scales the fractions by the client size and truncates. For example, (0.5, 0.25, 0.5,
            // 0.5) in an 800x600 client gives (400, 150, 400, 300).
            Rectangle ca = GetClientBounds();

            return Rectangle.Truncate(new RectangleF(rel.Left * ca.Width, rel.Top * ca.Height,
                rel.Width * ca.Width, rel.Height * ca.Height));
        }

        /// <summary>
        /// Handler for the image collection's DisplayChanged. Calls without draw that arrive from
        /// another thread are posted to the UI thread; calls with draw run on the caller's thread,
        /// because they only take locks and later invalidate through Invoke. A non-empty relArea is
        /// invalidated first. The image's own Area is then used, or else the union of every visible
        /// cell holding this image, narrowed to the label's bounds when a label is given. When
        /// update is set, the viewer is repainted at once.
        /// </summary>
        internal void OnImagesDisplayChanged(object sender, DicomImage image, RectangleF relArea, DicomLabel label, bool draw, bool update)
        {
            // Nothing is invalidated before a renderer exists, because label bounds need
            // renderer.CreateContext.
            if (renderer == null)
            {
                return;
            }

            if (InvokeRequired && !draw)
            {
                try
                {
                    BeginInvoke(new DisplayImageHandler(OnImagesDisplayChanged), new object[] { sender, image, relArea, label, draw, update });
                }
                catch (Exception e)
                {
                    Logger.LogMessage(null, LogLevel.L_ERROR, "Error in ImagesDisplayChanged:" + e);
                }
                return;
            }

            if (!relArea.IsEmpty)
            {
                InvalidateAndOnDisplayChanged(ToClientRectangle(relArea), draw);
            }

            Rectangle rectangle = Rectangle.Empty;

            if (!image.Area.IsEmpty)
            {
                rectangle = ToClientRectangle(image.Area);
            }
            else
            {
                lock (images)
                {
                    // Only the visible grid range is scanned. For example, 10 images with
                    // CurrentIndex 8 in a 2x2 grid gives last = min(10, 12) = 10, so indices 8 and
                    // 9 are checked.
                    int last = Math.Min(images.Count, CurrentIndex + multiRows * multiColumns);

                    for (int index = CurrentIndex; index < last; index++)
                    {
                        // Reference comparison: the same DicomImage instance can sit in several
                        // cells, and each matching cell is added to the union.
                        if (!ReferenceEquals(images[index], image))
                        {
                            continue;
                        }

                        Rectangle cellRectangle = GetCellRectangle(index, image);
                        if (label != null)
                        {
                            Matrix[] xforms = image.CreateTransforms(GetCellRectangle(index, image), Matrix(index));
                            cellRectangle = label.GetBounds(xforms, cellRectangle, image, renderer.CreateContext(this));
                        }

                        rectangle = rectangle == Rectangle.Empty ? cellRectangle : Rectangle.Union(rectangle, cellRectangle);
                    }
                }
            }

            if (rectangle != Rectangle.Empty)
            {
                this.InvalidateAndOnDisplayChanged(rectangle, draw);
            }

            if (update)
            {
                SafeUpdate();
            }
        }

        /// <summary>
        /// Invalidate an area, or during a cine run add it to the area painted on the next timer tick.
        /// </summary>
        /// <param name="Rect">Area to redraw.</param>
        /// <param name="Draw">Whether the area may be deferred to the cine timer.</param>
        private void InvalidateAndOnDisplayChanged(Rectangle Rect, bool Draw)
        {
            // While a cine run is active (CineUpdateTime > 0), draw requests only add to the
            // pending area, and PlayDrawWork paints it on the next tick; other requests are
            // invalidated at once.
            if (Draw && CineUpdateTime > 0)
            {
                lock (updateRectangleLockObject)
                {
                    updateRectangle = Rectangle.Union(updateRectangle, Rect);
                }
                return;
            }

            InvalidateAndOnDisplayChanged(Rect);
        }

        /// <summary>
        /// Invoke blocks a calling worker or timer thread until the invalidation and the
        /// DisplayChanged event have run on the UI thread; failures are logged.
        /// </summary>
        private void InvalidateAndOnDisplayChanged(Rectangle Rect)
        {
            try
            {
                if (InvokeRequired)
                {
                    Invoke(new Action<Rectangle>(InvalidateAndOnDisplayChanged), new object[] { Rect });
                }
                else
                {
                    Invalidate(Rect);
                    RaiseDisplayChanged(Rect);
                }
            }
            catch (Exception exception)
            {
                Logger.LogMessage(null, LogLevel.L_ERROR, "Error in InvalidateAndOnDisplayChanged:" + exception);
            }
        }

        /// <summary>
        /// Handler for the collection's DataChanged, given the new image count. An index past the
        /// end is clamped, for example 7 with a count of 5 becomes 4, while a count of 0 leaves the
        /// index unchanged. After an add with AutoDisplay on, the index jumps to the last page, for
        /// example 10 images in a 2x2 grid gives 6, showing images 6 to 9. The field is written
        /// directly, so MajorDataChange runs just once.
        /// </summary>
        internal void AdjustCurrentIndex(object sender, int count, bool added)
        {
            if (currentIndex >= count && count > 0)
            {
                currentIndex = count - 1;
            }

            if (added && AutoDisplay)
            {
                currentIndex = Math.Max(0, count - multiRows * multiColumns);
            }

            MajorDataChange();
        }

        /// <summary>
        /// Exceptions from DataChanged handlers are logged, so the invalidation and the
        /// DisplayChanged event still happen; DisplayChanged then gets a region built from
        /// Rectangle.Empty.
        /// </summary>
        internal void RaiseDataChanged()
        {
            try
            {
                DataChangedHandler dataChanged = this.DataChanged;
                if (dataChanged != null)
                {
                    dataChanged(this);
                }
            }
            catch (Exception exception)
            {
                Logger.LogMessage(null, LogLevel.L_ERROR, "Error in DataChanged:" + exception);
            }

            Invalidate();
            RaiseDisplayChanged(Rectangle.Empty);
        }

        /// <summary>
        /// Returns whatever DrawExceptionOnViewer holds after the handlers ran, which tells
        /// PaintImages whether to paint the error text in the viewer.
        /// </summary>
        internal bool RaiseDrawException(DicomViewer viewer, int index, Exception exception)
        {
            DrawExceptionArgs args = new DrawExceptionArgs(viewer, index, exception);

            DrawExceptionHandler drawException = this.DrawException;
            if (drawException != null)
            {
                drawException(this, args);
            }

            return args.DrawExceptionOnViewer;
        }

        internal void RaiseDisplayChanged(Rectangle area)
        {
            // The handler is copied to a local before the null check, so a concurrent unsubscribe
            // cannot make the call null; a new Region is built for each raise.
            DisplayChangedHandler displayChanged = this.DisplayChanged;

            if (displayChanged != null)
            {
                displayChanged(this, new Region(area));
            }
        }

        /// <summary>
        /// Refreshes every viewer label and every label on the changed image except those scaled
        /// with the image (doLabelScaleImage); it does nothing while labels are hidden. Each
        /// collection is locked while it is being enumerated.
        /// </summary>
        void InvokeOrSyncInvalidate(DicomImage changedImage)
        {
            if (!this.ShowLabels)
            {
                return;
            }

            lock (Labels)
            {
                // update the viewer's labels
                foreach (var label in Labels)
                {
                    label.Update();
                }
            }

            lock (changedImage.Labels)
            {
                foreach (var label in changedImage.Labels)
                {
                    if (label.ScaleMode != ScaleMode.doLabelScaleImage)
                    {
                        label.Update();
                    }
                }
            }
        }

        /// <summary>
        /// Specifies whether labels are shown.
        /// </summary>
        public bool ShowLabels
        {
            get { return showLabels; }
            // Repaints synchronously by calling Update directly, not through SafeUpdate.
            set
            {
                if (showLabels != value)
                {
                    showLabels = value;
                    Invalidate();
                    Update();
                }
            }
        }

        /// <summary>
        /// Names the display the viewer is shown on, so a renderer set up for one viewer serves
        /// another only on the same display.
        /// </summary>
        internal string DisplayAdapter
        {
            get { return Screen.FromControl(this).DeviceName; }
        }

        internal Point ScreenOffset
        {
            // The client origin in screen coordinates.
            get { return PointToScreen(new Point(0, 0)); }
        }

        /// <summary>
        /// Hit-tests by rendering each label through a GdiRenderer over the control's Graphics and
        /// asking DragPoint whether the point lands on it. Viewer labels use the viewer matrices
        /// and an empty area. Image labels are tested only for the topmost image under the point,
        /// using that cell's transforms. VisitLabelTree walks nested labels, so children can be hit
        /// as well. The result can mix viewer labels and image labels.
        /// </summary>
        public DicomLabelCollection LabelHits(Point p, bool ViewerLabels, bool ImageLabels)
        {
            DicomLabelCollection hitLabels = new DicomLabelCollection();
            RectangleF bounds = default(RectangleF);
            Matrix[] xforms = GetImageMatrices();

            using (GdiRenderer target = new GdiRenderer(CreateGraphics()))
            {
                if (ViewerLabels)
                {
                    lock (Labels)
                    {
                        foreach (DicomLabel label in Labels)
                        {
                            // The lambda returns the rendered bounds so VisitLabelTree can build
                            // up the combined bounds.
                            label.VisitLabelTree((parent, child, matrices) => HitLabel(target, p, child, hitLabels, matrices, Rectangle.Empty, null), xforms, null, ref bounds);
                        }
                    }
                }

                if (ImageLabels)
                {
                    int imageIndex = ImageIndex(p);
                    if (imageIndex != -1)
                    {
                        DicomImage image = Images[imageIndex];
                        Matrix matrix = Matrix(imageIndex);
                        Rectangle area = GetCellRectangle(imageIndex, image);
                        Matrix[] imageXforms = image.CreateTransforms(area, matrix);
                        RectangleF imageBounds = default(RectangleF);

                        lock (image.Labels)
                        {
                            foreach (DicomLabel label in image.Labels)
                            {
                                // The loop variable is copied into a local so the lambda captures
                                // the label for this iteration.
                                DicomLabel current = label;
                                current.VisitLabelTree((parent, child, matrices) => HitLabel(target, p, child, hitLabels, matrices, area, image == null ? null : image.LabelImage(current)), imageXforms, null, ref imageBounds);
                            }
                        }
                    }
                }
            }

            return hitLabels;
        }

        private TransformedBounds HitLabel(GdiRenderer target, Point point, DicomLabel label, DicomLabelCollection hits, Matrix[] xforms, Rectangle area, DicomImage image)
        {
            // The label is rendered first because DragPoint needs the TransformedBounds it
            // produces to test the point.
            TransformedBounds result = label.RenderLabel(target, xforms, area, image, false, null);
            if (label.DragPoint(point, image, this, xforms, result, area))
            {
                hits.Add(label);
            }
            return result;
        }

        public bool isImageDisplayed(int Index, Rectangle area)
        {
            // An image with no visible cell has an empty CellArea, so the intersection is empty
            // and the result is false.
            var clippedRectangle = Rectangle.Intersect(CellArea(Index), area);
            return (clippedRectangle.Width > 0) && (clippedRectangle.Height > 0);
        }

        internal bool IsImageVisible(int Index, Rectangle? Area, DicomImage Image)
        {
            // When Image is null, GetCellRectangle looks it up, and when no area is given the
            // whole control from (0,0) is used.
            Rectangle imgRect = this.GetCellRectangle(Index, Image);
            if (!Area.HasValue)
            {
                Area = new Rectangle(new Point(0, 0), Size);
            }
            Rectangle clippedRectangle = Rectangle.Intersect(imgRect, Area.Value);
            return (clippedRectangle.Width > 0) && (clippedRectangle.Height > 0);
        }

        public bool isImageDisplayed(int Index)
        {
            return IsImageVisible(Index, null, null);
        }

        /// <summary>
        /// Return the current graphics matrix for the specified image index.
        /// </summary>
        /// <param name="Index"></param>
        public Matrix Matrix(int Index)
        {
            // Images[Index] is indexed directly here, so an index outside the collection throws.
            return GetImageMatrix(Index, null);
        }

        /// <summary>
        /// The image's own transform is followed by a translation to the cell origin, appended so
        /// it applies last. For example, with the cell at (400, 0), a point that the image matrix
        /// maps to (10, 20) ends at (410, 20) in client pixels.
        /// </summary>
        internal Matrix GetImageMatrix(int Index, DicomImage Image)
        {
            if (Image == null)
            {
                Image = Images[Index];
            }
            Rectangle rectangle = GetCellRectangle(Index, Image);
            Matrix matrix = Image.Matrix(this);
            matrix.Translate(rectangle.X, rectangle.Y, MatrixOrder.Append);
            return matrix;
        }

        internal int CountDisplayedImages()
        {
            // Counts images whose cell overlaps the whole control, including images placed by
            // their own Area.
            int count = 0;
            for (int i = 0; i < Images.Count; i++)
            {
                if (isImageDisplayed(i))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Returns true when this instance is already painting. Otherwise it increments the shared
        /// count. When another paint is already running and drawingEnabled is set, it decrements
        /// the count again and returns false without marking this instance as drawing. In any other
        /// case it sets isDrawing and returns false.
        /// </summary>
        private bool IsDrawBusy()
        {
            if (isDrawing)
            {
                return true;
            }

            if (Interlocked.Increment(ref drawingCount) > 1 && drawingEnabled)
            {
                EndDraw();
                return false;
            }

            isDrawing = true;
            return false;
        }

        private void EndDraw()
        {
            // Interlocked keeps the shared count consistent across the viewers painting on
            // different threads.
            Interlocked.Decrement(ref drawingCount);
            isDrawing = false;
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            // A busy paint invalidates its clip again, so the area is painted by a later paint
            // instead of being dropped.
            if (IsDrawBusy())
            {
                Invalidate(pe.ClipRectangle);
                return;
            }

            try
            {
                // The license check runs only when there are images to show.
                if (Images.Count > 0)
                {
                    LicenseEnforcer.EnsureViewerLicensed();
                }

                base.OnPaint(pe);
                Rectangle clipRectangle = pe.ClipRectangle;
                // An empty clip returns early, but the finally block still raises DrawEnd, stores
                // lastDrawTime and ends the draw.
                if (clipRectangle.IsEmpty)
                {
                    return;
                }

                DrawStartEventArgs drawStartEventArgs = new DrawStartEventArgs();
                var drawStart = this.DrawStart;
                if (drawStart != null)
                {
                    drawStart(this, pe, drawStartEventArgs);
                }

                // A DrawStart handler can cancel the paint by setting CancelPaint; DrawEnd still
                // fires.
                if (drawStartEventArgs.CancelPaint)
                {
                    return;
                }

                MakeResources();
                PaintImages(pe);
            }
            catch (Exception exception)
            {
                Logger.LogMessage(null, LogLevel.L_ERROR, "Display Exception: " + exception);
            }
            finally
            {
                try
                {
                    PaintEventHandler drawEnd = this.DrawEnd;
                    if (drawEnd != null)
                    {
                        drawEnd(this, pe);
                    }
                    this.lastDrawTime = DicomGlobal.ElapsedMillseconds;
                }
                finally
                {
                    // The inner finally ends the draw even when a DrawEnd handler throws.
                    EndDraw();
                }
            }
        }

        /// <summary>
        /// While the renderer reports IsReady, this method returns without painting. Images are
        /// copied to a list first, so changes to the collection during the paint cannot shift
        /// indices. Errors are gathered during the paint and drawn with GDI afterwards.
        /// </summary>
        internal void PaintImages(PaintEventArgs pe)
        {
            List<DrawErrorInfo> errors = new List<DrawErrorInfo>();

            if (renderer.IsReady())
            {
                return;
            }

            List<DicomImage> images = Images.ToList();
            List<PixelData2> pixelData = new List<PixelData2>();

            try
            {
                // Child controls are shown and moved to their current cells before the images are
                // drawn.
                LayoutImages(true);

                // One ViewState is built for every image, including images off screen, whose cell
                // and clip are then empty.
                ViewState[] viewports = new ViewState[images.Count];
                for (int i = 0; i < images.Count; i++)
                {
                    DicomImage dicomImage = images[i];
                    Rectangle rectangle = this.GetCellRectangle(i, dicomImage);
                    Rectangle clippedRectangle = Rectangle.Intersect(rectangle, pe.ClipRectangle);
                    Matrix matrix = this.Matrix(i);
                    viewports[i] = new ViewState(null, matrix, rectangle, clippedRectangle, BackColor, dicomImage.Frame, i, this, dicomImage.EffectiveDownSample(), RenderOptions.All, false);
                }

                renderer.SetImages(images, viewports, this);

                using (RenderContext context = renderer.State)
                {
                    IGraphicsContext graphics = renderer.BeginPaint(pe);
                    renderer.PaintBackground(BackColor, pe, context);

                    for (int index = 0; index < images.Count; index++)
                    {
                        DicomImage dicomImage = images[index];
                        ViewState viewport = viewports[index];
                        viewport.SetImageSource(graphics);

                        // Only displayed images with a non-empty clip are loaded, each under a
                        // read lock on its data set. A load failure is reported for that image
                        // only, and the remaining images still draw.
                        if (isImageDisplayed(index))
                        {
                            Rectangle imageBounds = viewport.GetClipBounds();
                            if (imageBounds.Width > 0 && imageBounds.Height > 0)
                            {
                                using (new ReadLockScope(dicomImage.DataSet))
                                {
                                    try
                                    {
                                        renderer.LoadImage(dicomImage, viewport);
                                    }
                                    catch (Exception ex)
                                    {
                                        bool drawOnViewer = true;
                                        try
                                        {
                                            drawOnViewer = RaiseDrawException(this, index, ex);
                                        }
                                        catch
                                        { }

                                        if (drawOnViewer)
                                        {
                                            // The error box covers only the failed image's
                                            // viewport bounds, not the whole viewer.
                                            errors.Add(new DrawErrorInfo { Bounds = viewport.GetBounds(), PaintArgs = pe, Message = ex.Message });
                                        }

                                        Logger.LogException(null, ex, "Error drawing image: ");
                                    }
                                }
                            }

                            // The frame is rendered even when loading failed; non-null results are
                            // kept in renderedImages for this paint.
                            PixelData2 pixels = dicomImage.RenderFrame(this);
                            if (pixels != null)
                            {
                                pixelData.Add(pixels);
                            }
                        }

                        // The render item list is disposed for every viewport, whether or not it
                        // was displayed.
                        RenderItemList drawList = viewport.GetRenderOptions();
                        if (drawList != null)
                        {
                            drawList.Dispose();
                        }
                    }

                    this.renderedImages = pixelData;
                    Matrix[] xforms = GetImageMatrices();

                    // ApplyState and SaveState bracket the overlay drawing; SaveState sits in
                    // finally, so it runs even if a label throws.
                    renderer.ApplyState(context);
                    try
                    {
                        if (ShowLabels)
                        {
                            Labels.DrawLabelOnFrame(graphics, xforms, ClientRectangle, null, 0, false);
                        }
                        DrawViewerMode(graphics, xforms);
                        DrawUpdateArea(graphics, pe.ClipRectangle, xforms);
                    }
                    finally
                    {
                        renderer.SaveState(context);
                    }

                    renderer.Invalidate(pe.ClipRectangle);

                    // A renderer that has lost its attachment raises a generic exception, which
                    // the general catch turns into a whole-viewer error.
                    if (!renderer.IsAttached(this))
                    {
                        throw new Exception("Display Failed");
                    }

                    this.retryCount = 0;
                }
            }
            catch (SharpDX.SharpDXException ex)
            {
                // The count goes up on each retry and goes back to zero only after a paint that
                // succeeds.
                int code = ex.ResultCode.Code;
                // Only the four listed SharpDX result codes are retried, and at most 3 times in a
                // row. Each retry disposes the renderer, reinitialises the shared DirectX context
                // at 96 DPI and builds a new CurvedMprRenderer before asking for a synchronous
                // repaint. Any other code, or a fourth consecutive failure, is reported like any
                // other drawing exception.
                if (this.retryCount < 3 && (code == -2003238900 || code == -2005270523 || code == -2005270521 || code == -2003238894))
                {
                    this.retryCount++;
                    this.renderer.Dispose();
                    GraphicsDevice.Instance().Initialize(96f);
                    this.renderer = new CurvedMprRenderer(this);
                    Refresh(true);
                }
                else
                {
                    this.OnPaint(pe, errors, ex);
                }
            }
            catch (Exception ex)
            {
                // Any other exception becomes a whole-client error entry through the OnPaint
                // overload.
                this.OnPaint(pe, errors, ex);
            }

            // Errors are drawn after the renderer's output, so the error text sits on top.
            foreach (DrawErrorInfo error in errors)
            {
                DrawError(error.PaintArgs, error.Bounds, error.Message);
            }
        }

        /// <summary>
        /// Reports a failure of the whole paint: handlers get index 0 because the failure is not
        /// tied to one image, and the error box covers the whole client area.
        /// </summary>
        void OnPaint(PaintEventArgs pe, List<DrawErrorInfo> errors, Exception ex)
        {
            bool drawOnViewer = true;

            try
            {
                drawOnViewer = RaiseDrawException(this, 0, ex);
            }
            catch
            { }

            if (drawOnViewer)
            {
                errors.Add(new DrawErrorInfo { Bounds = ClientRectangle, PaintArgs = pe, Message = ex.Message });
            }

            Logger.LogException(null, ex, "Drawing error: ");
        }

        /// <summary>
        /// Fills the area with the back colour and centres the message in it. Each channel of the
        /// text colour is the back colour's channel plus 128, so a black background gives grey
        /// (128, 128, 128) text. When the paint's clip is not exactly this area, the area is
        /// invalidated so another paint covers all of it.
        /// </summary>
        void DrawError(PaintEventArgs pe, Rectangle area, string message)
        {
            var centeredStringFormat = new StringFormat
            {
                LineAlignment = StringAlignment.Center,
                Alignment = StringAlignment.Center
            };

            int backColorBrightness = 128;

            var errorBrush = new SolidBrush(Color.FromArgb(
                (byte)(backColorBrightness + BackColor.R),
                (byte)(backColorBrightness + BackColor.G),
                (byte)(backColorBrightness + BackColor.B)
                                ));

            pe.Graphics.FillRectangle(new SolidBrush(BackColor), area);
            pe.Graphics.DrawString("Error while drawing image: " + message, this.Font, errorBrush, area, centeredStringFormat);

            if (pe.ClipRectangle != area)
            {
                Invalidate(area);
            }
        }

        /// <summary>
        /// Places each image's optional child control on its cell. A control is visible only when
        /// its cell is non-empty and showControls is true. Images with no control (null) are
        /// skipped. The layingOut flag is reset in finally even if a control throws.
        /// </summary>
        internal void LayoutImages(bool showControls)
        {
            if (layingOut)
            {
                return;
            }

            try
            {
                layingOut = true;
                List<DicomImage> images = Images.ToList();
                for (int i = 0; i < images.Count; i++)
                {
                    DicomImage img = images[i];
                    Rectangle rectangle = GetCellRectangle(i, img);
                    bool visible = !rectangle.IsEmpty & showControls;
                    Control imageControl = img.GetViewerControl(this, visible);
                    if (imageControl != null)
                    {
                        imageControl.Bounds = rectangle;
                        imageControl.Visible = visible;
                    }
                }
            }
            finally
            {
                layingOut = false;
            }
        }

        /// <summary>
        /// Draw a label.
        /// </summary>
        /// <param name="Label"></param>
        public void DrawLabel(DicomLabel Label)
        {
            // Draws straight onto a Graphics from CreateGraphics, outside OnPaint, using the
            // viewer matrices and the client rectangle.
            Matrix[] xforms = GetImageMatrices();
            GdiRenderer coords = new GdiRenderer(CreateGraphics());
            Label.ProcessLabels(coords, xforms, ClientRectangle, null);
        }

        /// <summary>
        /// Compute the 4 output-to-screen matrices for drawing.
        /// </summary>
        internal Matrix[] GetImageMatrices()
        {
            Matrix[] matrices = new Matrix[4];

            matrices[0] = new Matrix(1, 0, 0, 1, 0, 0);
            matrices[1] = matrices[0];
            matrices[2] = new Matrix(ClientSize.Width, 0, 0, ClientSize.Height, 0, 0);
            matrices[3] = new Matrix(ClientSize.Width / 1000.0f, 0, 0, ClientSize.Height / 1000.0f, 0, 0);

            return matrices;
        }

        internal Rectangle GetClientBounds()
        {
            return new Rectangle(0, 0, ClientSize.Width, ClientSize.Height);
        }

        ///Whether the viewer moves CurrentIndex to show newly added images.
        ///Default false.
        public bool AutoDisplay
        {
            get { return autoDisplay; }
            set { autoDisplay = value; }
        }

        /// <summary>
        /// The background colour of this control.
        /// </summary>
        public virtual System.Drawing.Color BackColour
        {
            // Wraps BackColor and also invalidates; the constructor sets it to black, which
            // OnPaintBackground checks.
            get { return BackColor; }
            set
            {
                BackColor = value;
                this.Invalidate();
            }
        }

        internal Size GetCellSize()
        {
            // Spacing sits between cells and the border on both edges, then integer division
            // splits the rest. For example, an 800x600 client with spacing 4, border 10 and a 2x2
            // grid gives (800-4-20)/2 = 388 by (600-4-20)/2 = 288.
            Rectangle ca = GetClientBounds();
            return new Size((ca.Width - CellSpacing * (multiColumns - 1) - Border * 2) / multiColumns,
                                        (ca.Height - CellSpacing * (multiRows - 1) - Border * 2) / multiRows);
        }

        internal Point GetCellOrigin(int index)
        {
            // The position is relative to CurrentIndex and filled row by row. Continuing the
            // example, CurrentIndex+3 gives column 1, row 1, so X = 1*(800+4-20)/2+10 = 402, which
            // is 10+388+4. Y = 1*(600+4-20)/2+10 = 302, which is 10+288+4.
            index -= CurrentIndex;
            Rectangle ca = GetClientBounds();
            int x = index % multiColumns;
            int y = index / multiColumns;
            return new Point(x * (ca.Width + CellSpacing - Border * 2) / multiColumns + Border,
                                        y * (ca.Height + CellSpacing - Border * 2) / multiRows + Border);
        }

        /// <summary>
        /// Return the rectangle (position within the viewer) of the image card with the specified index into the display.
        /// </summary>
        /// <param name="index">Index in the Images collection of the required image card.</param>
        /// <returns>Rectangle of the specified image card.</returns>
        public Rectangle CellArea(int index)
        {
            return GetCellRectangle(index, null);
        }

        /// <summary>
        /// Return the rectangle of the image card with the specified index into the display.
        /// </summary>
        ///<param name="index">Index in the Images collection of the required image card.</param>
        ///<param name="image">Image at the specified Index. This avoids looking it up, and allows the area to be determined when an image is supplied that is not actually in the Images collection.</param>
        ///<returns>Rectangle of the specified image card.</returns>
        internal Rectangle GetCellRectangle(int index, DicomImage image)
        {
            // With no image given, the lookup happens under the collection lock, and an index past
            // the end gives Rectangle.Empty.
            if (image == null)
            {
                lock (Images)
                {
                    if (index >= Images.Count)
                        return Rectangle.Empty;

                    image = Images[index];
                }
            }

            // An image with its own Area is placed by those client fractions, whatever its grid
            // position, even outside the visible range.
            if (image.Area != RectangleF.Empty)
            {
                return ToClientRectangle(image.Area);
            }

            // Grid-placed images outside CurrentIndex up to CurrentIndex + rows*columns have no
            // cell, and callers treat the empty rectangle as not displayed.
            if (index < CurrentIndex || index >= CurrentIndex + MultiRows * MultiColumns)
                return Rectangle.Empty;

            Point cp = GetCellOrigin(index);
            Size cs = GetCellSize();
            return new Rectangle(cp.X, cp.Y, cs.Width, cs.Height);
        }

        /// <summary>
        /// The spacing surrounding each image in the viewer.
        /// </summary>
        public short CellSpacing
        {
            get { return cellSpacing; }
            set
            {
                // Only invalidates: child controls keep their old bounds until the next paint runs
                // LayoutImages.
                cellSpacing = value;
                Invalidate();
            }
        }

        /// <summary>
        /// The border around the edge of the viewer.
        /// </summary>
        public short Border
        {
            get { return border; }
            set
            {
                border = value;
                Invalidate();
            }
        }

        /// <summary>
        /// The DicomImage shown at CurrentIndex, or null if CurrentIndex is out of range.
        /// </summary>
        [Browsable(false)]
        public DicomImage CurrentImage
        {
            get
            {
                // Null rather than an exception when CurrentIndex is out of range.
                if (CurrentIndex < 0 || CurrentIndex >= Images.Count)
                {
                    return null;
                }
                return Images[CurrentIndex];
            }
        }

        /// <summary>
        /// The DicomImage display position. This index selects the top left most image frame shown in the viewer. The number of frames shown is set by <i>MultiRows</i> and <i>MultiColumns</i>.
        /// </summary>
        public int CurrentIndex
        {
            get { return currentIndex; }
            set
            {
                // Not clamped here; AdjustCurrentIndex clamps only when the collection changes.
                // MajorDataChange runs only on a real change.
                int oldValue = currentIndex;
                currentIndex = value;

                if (oldValue != value)
                {
                    MajorDataChange();
                }
            }
        }

        /// <summary>
        /// Return the index of the image at a specified location (in the control's pixel coordinate system) in the viewer.
        /// </summary>
        public virtual int ImageIndex(Point p)
        {
            // Searches from the last image back, so when cells overlap, such as images with their
            // own Area, the later image wins; it returns -1 on a miss.
            for (int result = Images.Count - 1; result >= 0; result--)
            {
                if (CellArea(result).Contains(p))
                {
                    return result;
                }
            }
            return -1;
        }

        /// <summary>
        /// Return the indices of the image at a specified location (in the control's pixel coordinate system) in the viewer.
        /// </summary>
        public virtual int[] ImageIndices(Point p)
        {
            List<int> hits = new List<int>();

            // Collects every image containing the point, topmost first, in the same order
            // ImageIndex searches.
            for (int imageIndex = Images.Count - 1; imageIndex >= 0; imageIndex--)
            {
                if (CellArea(imageIndex).Contains(p))
                {
                    hits.Add(imageIndex);
                }
            }

            return hits.ToArray();
        }

        /// <summary>
        /// Return the position in image coordinates of a point in the viewer.
        /// </summary>
        /// <param name="Point"></param>
        public PointF ImagePosition(Point Point)
        {
            // Inverts the image's client matrix to map the client point into image coordinates. A
            // miss returns PointF.Empty, which looks the same as a real hit at (0, 0).
            int imageIndex = ImageIndex(Point);
            if (imageIndex == -1)
            {
                return PointF.Empty;
            }
            return MatrixExtensions.TransformPoint(MatrixExtensions.GetInverse(Matrix(imageIndex)), (PointF)Point);
        }

        /// <summary>
        /// A DicomImageCollection of DicomImages to be displayed.
        /// </summary>
        [Browsable(false)]
        public DicomImageCollection Images
        {
            get { return images; }
            set
            {
                // The old collection is unhooked so it no longer drives this viewer, then the new
                // one is hooked, and the viewer relays out and repaints synchronously.
                if (images != value)
                {
                    images.DataChanged -= AdjustCurrentIndex;
                    images.DisplayChanged -= OnImagesDisplayChanged;
                    images = value;
                    images.DataChanged += AdjustCurrentIndex;
                    images.DisplayChanged += OnImagesDisplayChanged;
                    MajorDataChange();
                    Update();
                }
            }
        }

        /// <summary>
        /// The number of images that will be displayed on the same row in the viewer.
        /// </summary>
        public short MultiColumns
        {
            get { return multiColumns; }
            set
            {
                // A real change relays out through MajorDataChange.
                if (multiColumns != value)
                {
                    multiColumns = value;
                    MajorDataChange();
                }
            }
        }

        /// <summary>
        /// The number of images that will be displayed on the same column in the viewer.
        /// </summary>
        public short MultiRows
        {
            get { return multiRows; }
            set
            {
                if (multiRows != value)
                {
                    multiRows = value;
                    MajorDataChange();
                }
            }
        }

        /// <summary>
        /// The size of screen pixels, in millimetres.
        /// </summary>
        public SizeF PixelSize
        {
            get { return pixelSize; }
            set
            {
                // Always triggers MajorDataChange, even when the value is unchanged.
                pixelSize = value;
                MajorDataChange();
            }
        }

        /// <summary>
        /// The collection of region-of-interest labels held by this viewer.
        /// </summary>
        [Browsable(false)]
        public DicomLabelCollection Labels
        {
            get { return labels; }
        }

        /// <summary>
        /// Invalidates the area of a changed label, or the whole viewer if no label is given.
        /// </summary>
        private void PlayLabelsChanged(object o, DicomLabel rep)
        {
            // A null label invalidates the whole viewer. Otherwise only the label's bounds under
            // the viewer matrices are invalidated, which needs a renderer for CreateContext.
            Rectangle rect;

            if (rep == null)
            {
                rect = GetClientBounds();
            }
            else
            {
                Matrix[] xforms = GetImageMatrices();
                rect = rep.GetBounds(xforms, ClientRectangle, null, renderer.CreateContext(this));
            }

            Invalidate(rect);
        }

        /// <summary>
        /// Builds background pixel jobs for the displayed images whose data set holds
        /// CompressedPixelData. A decoder that CanDecode the request gives one ViewerRequest, and
        /// one that IsReady gives another with the flags reversed. Exceptions for one image are
        /// swallowed, so only that image is skipped.
        /// </summary>
        internal List<ImageRequest> BuildPixelJobs()
        {
            List<ImageRequest> jobs = new List<ImageRequest>();

            try
            {
                for (int index = 0; index < Images.Count; index++)
                {
                    try
                    {
                        if (!isImageDisplayed(index))
                        {
                            continue;
                        }

                        DicomImage image;
                        lock (Images)
                        {
                            // The collection can shrink between the visibility check and this
                            // lock; the jobs built so far are returned.
                            if (index >= Images.Count)
                            {
                                return jobs;
                            }
                            image = Images[index];
                        }

                        // Only images whose pixels are held by CompressedPixelData get jobs. One image
                        // can get both a decompress job and a compress job.
                        if (!(image.DataSet.Pixels is CompressedPixelData))
                        {
                            continue;
                        }

                        // Asks for the decompressor matching the data set's original transfer
                        // syntax and the image's current frame.
                        IPixelDecoder session = image.DataSet.GetFrameDecompressor(image.DataSet.OriginalTS, image.Frame, true) as IPixelDecoder;
                        PixelRequest request = CreatePixelRequest(image);

                        if (session == null)
                        {
                            continue;
                        }

                        if (session.CanDecode(request))
                        {
                            jobs.Add(new ViewerRequest(image, this, true, false));
                        }

                        if (session.IsReady(request))
                        {
                            jobs.Add(new ViewerRequest(image, this, false, true));
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return jobs;
        }

        internal PixelRequest CreatePixelRequest(DicomImage image)
        {
            // Maps the cell's extent back through the inverse image matrix into image space,
            // normalises it by the image size and clamps it to PixelRequest.UnitBounds. The zoom
            // comes from the forward matrix. An image not in the collection uses index 0, but only
            // to size the cell.
            Matrix matrix = image.Matrix(this);
            Matrix inverse = MatrixExtensions.GetInverse(matrix);

            int index = Images.IndexOf(image);
            if (index < 0)
            {
                index = 0;
            }

            Rectangle area = new Rectangle(Point.Empty, GetCellRectangle(index, image).Size);
            // Shifts the area by the DisplayRectangle origin before it is transformed.
            area.Offset(-DisplayRectangle.Left, -DisplayRectangle.Top);

            RectangleF region = DicomHelpers.NormalizeRectangle(MatrixExtensions.TransformRectangle(inverse, area, true), image.Size);
            region.Intersect(PixelRequest.UnitBounds);

            return new PixelRequest(region, DicomGlobal.Zoom(matrix), RequestType.Display, image.Frame, image.DataSet.Planes);
        }

        internal Control CreateLabelControl(DicomImage image)
        {
            // A MakeControl subscriber supplies the child control for an image; with no subscriber
            // there is none.
            MakeControlHandler makeControl = this.MakeControl;
            if (makeControl != null)
            {
                return makeControl(new MakeControlArgs { Image = image });
            }
            return null;
        }

        public void AdjustMultiRowsColumns()
        {
            AdjustMultiRowsColumns(Images.Count);
        }

        public void AdjustMultiRowsColumns(int NumberOfImagesToDisplay)
        {
            // An empty collection leaves the grid unchanged.
            if (!Images.Any())
            {
                return;
            }

            CurrentIndex = 0;
            // The grid is sized from the square root of the count, with columns rounded up and
            // rows rounded to nearest. For example, 5 images gives 2.236, so 3 columns by 2 rows,
            // and 10 gives 3.162, so 4 by 3. Each setter raises its own MajorDataChange.
            double root = Math.Sqrt(Math.Min(NumberOfImagesToDisplay, Images.Count));
            MultiColumns = Convert.ToInt16(Math.Ceiling(root));
            MultiRows = Convert.ToInt16(Math.Round(root));
        }

        private void MakeResources()
        {
            // A renderer still attached to this viewer is kept, and the styles are not reapplied;
            // a detached one is released before a new one is made.
            if (renderer != null)
            {
                if (renderer.IsAttached(this))
                {
                    return;
                }
                ReleaseResources();
            }

            // DirectX is tried only in run mode, in DirectX mode, and once the shared context is
            // initialised. Otherwise, or if it cannot render, GdiViewerPanel is used.
            if (RunMode && ViewerMode == ViewerMode.DirectX && GraphicsDevice.IsInitialized())
            {
                CurvedMprRenderer directXRenderer = new CurvedMprRenderer(this);
                if (directXRenderer.IsAttached(this))
                {
                    renderer = directXRenderer;
                }
                else
                {
                    directXRenderer.Dispose();
                }
            }

            if (renderer == null)
            {
                renderer = new GdiViewerPanel();
            }

            SetStyle(previousStyles, false);
            SetStyle(renderer.Styles(), true);
        }

        private void ReleaseResources()
        {
            if (this.renderer != null)
            {
                this.previousStyles = this.renderer.Styles();
                this.renderer.Dispose();
                this.renderer = null;
            }
        }

        public bool VSync
        {
            get { return vSync; }
            set { vSync = value; }
        }

        /// <summary>
        /// A diagnostic overlay, drawn only when the ShowViewerMode registry word is positive, that
        /// writes the renderer's mode near the edges of the viewer.
        /// </summary>
        private void DrawViewerMode(IGraphicsContext graphics, Matrix[] xforms)
        {
            if (DicomGlobal.GetRegWord("ShowViewerMode", 0) <= 0)
            {
                return;
            }

            DicomLabel modeLabel = new DicomLabel { LabelType = LabelType.Text };
            modeLabel.Text = renderer.Mode.ToString();
            modeLabel.ScaleMode = ScaleMode.doLabelScaleCell;
            modeLabel.Area = new RectangleF(0.01f, 0.01f, 0.98f, 0.98f);
            modeLabel.TextBrush = Brushes.IndianRed;
            modeLabel.ProcessLabels(graphics, xforms, ClientRectangle, null);
        }

        private void DrawUpdateArea(IGraphicsContext graphics, Rectangle area, Matrix[] xforms)
        {
            // A diagnostic overlay, drawn only when the ShowUpdateArea registry word is positive,
            // that outlines the clip rectangle being painted in output coordinates.
            if (DicomGlobal.GetRegWord("ShowUpdateArea", 0) <= 0)
            {
                return;
            }

            new DicomLabel
            {
                LabelType = LabelType.Rectangle,
                ScaleMode = ScaleMode.doLabelScaleOutput,
                Area = area,
                Pen = new Pen(Color.IndianRed, 2f)
            }.ProcessLabels(graphics, xforms, ClientRectangle, null);
        }

        /// <summary>
        /// Holds one drawing failure collected during PaintImages, drawn with DrawError once
        /// rendering has finished.
        /// </summary>
        private class DrawErrorInfo
        {
            public Rectangle Bounds;
            public string Message;
            public PaintEventArgs PaintArgs;
        }

        /// <summary>
        /// Matches the signature of OnImagesDisplayChanged so the call can be posted to the UI
        /// thread with BeginInvoke.
        /// </summary>
        private delegate void DisplayImageHandler(object sender, DicomImage image, RectangleF relArea, DicomLabel label, bool draw, bool update);
    }
}
