/*
 * A Windows Forms control that lays out a collection of DICOM images in a grid of rows and columns
 * and paints them through a renderer, which is DirectX when it is available and compatible and GDI
 * otherwise. Changes to images, labels or layout arrive as events. The control turns them into
 * invalidated pixel rectangles and marshals the work to the UI thread. During cine playback these
 * rectangles are collected and flushed by a periodic timer. OnPaint guards against overlapping
 * paints, raises DrawStart and DrawEnd, and hands off to DrawImages, which renders each visible
 * cell, draws the viewer labels and presents the result. Several behaviours can be overridden
 * through registry words read with DicomGlobal.GetRegWord.
 */
using WelroVo.Delegates;
using WelroVo.Enums;
using WelroVo.EventArguments;
using WelroVo.Internal;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Matrix = System.Drawing.Drawing2D.Matrix;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Region = System.Drawing.Region;
using Size = System.Drawing.Size;

namespace WelroVo
{
	/// <summary>
	/// Dicom viewer control that extends a standard Microsoft .Net program control.
	/// </summary>
	[ToolboxItem(true),
	 Guid("D0CC2EF0-B707-42ba-8FA7-1DF567D3CD6B"), 
	 System.Drawing.ToolboxBitmap(typeof(DicomViewer), "WelroVoIcon")]
	public class DicomViewer : Control
	{
		private short cellSpacing = 0;
		private short border = 0;
		private int currentIndex = 0;
		private short multiColumns = 1;
		private short multiRows = 1;
		private DicomImageCollection images;
		/// <summary>
		/// Union of the pixel areas waiting to be invalidated by the cine timer; it is only read or
		/// replaced while holding invalidateLock.
		/// </summary>
		private Rectangle invalidatedArea = Rectangle.Empty;
		private TimerUtilities.PeriodicTimer timer = null;
		/// <summary>
		/// MillisecondCounter value at the end of the last paint, used by OnCineTimer to throttle
		/// redraws.
		/// </summary>
		private int lastPaintTime;
		private int cineUpdateTime;
		/// <summary>
		/// True while this control is inside OnPaint; a second paint arriving during that time is
		/// deferred by re-invalidating its clip.
		/// </summary>
		private volatile bool painting;
		/// <summary>
		/// Count of paints in progress across all viewers, shared by every instance and changed
		/// only through Interlocked.
		/// </summary>
		private static volatile int activePaintCount;
		internal static bool workerStarted;
		/// <summary>
		/// Number of consecutive recoverable SharpDX failures; it is reset to 0 after a successful
		/// present and limits re-initialisation to three attempts.
		/// </summary>
		private int directXErrorCount;
		/// <summary>
		/// Pixel frames resolved from the images shown in the last paint.
		/// </summary>
		private List<PixelFrame> pixelFrames;
		/// <summary>
		/// Guard that makes nested calls to UpdateImageControls return at once.
		/// </summary>
		private bool updatingControls;
		private bool autoDisplay;
		private SizeF pixelSize;
		private readonly DicomLabelCollection labels;
		internal IRenderTarget renderer;
		/// <summary>
		/// Control styles of the last released renderer, so that ViewerModeSet can clear them
		/// before applying the new renderer's styles.
		/// </summary>
		private ControlStyles previousStyles;
		private bool vSync;
		private bool showLabels = true;
		private readonly object invalidateLock = new object();
		private Enums.ViewerMode viewerMode = Enums.ViewerMode.DirectX;
		/// <summary>
		/// Copied from the registry-backed DefaultHitMargin once, when the control is created;
		/// later changes to the default do not affect existing viewers.
		/// </summary>
		private int hitMargin = DefaultHitMargin;
		private Size lastControlSize = Size.Empty;
		internal int startupCode = DicomGlobal.NextSequence();

		#region events

		/// <summary>
		/// Event occurs when the control is about to draw. The drawing can be cancelled.
		/// </summary>
		public event DrawStartHandler DrawStart;

		/// <summary>
		/// Event occurs when the control has finished drawing.
		///
		/// Allows the developer to draw additional information.
		/// </summary>
		public event PaintEventHandler DrawEnd;

		/// <summary>
		/// Event occurs when the data passed to the images collection has changed.
		/// </summary>
		public event DataChangedHandler DataChanged;

		/// <summary>
		/// Event occurs when an exception is raised while drawing an image.
		/// </summary>
		public event DrawExceptionHandler DrawException;

		/// <summary>
		/// Event occurs when the display of the images has changed i.e. the matrix property of the images
		/// </summary>
		public event DisplayChangedHandler DisplayChanged;

		#endregion

		/// <summary>
		/// Reads registry overrides for the viewer mode. ForceDirectX is checked first, so it wins
		/// when both words are set. Returns null when neither override is set.
		/// </summary>
		private Enums.ViewerMode? GetForcedViewerMode()
		{
			if (DicomGlobal.GetRegWord("ForceDirectX", 0) > 0)
				return Enums.ViewerMode.DirectX;
			if (DicomGlobal.GetRegWord("ForceGDI", 0) > 0)
				return Enums.ViewerMode.Gdi;
			return null;
		}

		public Enums.ViewerMode ViewerMode
		{
			get
			{
				return viewerMode;
			}
			set
			{
				// A forced mode from the registry replaces the requested value, so setting this
				// property cannot move away from a forced mode.
				Enums.ViewerMode? forced = GetForcedViewerMode();
				Enums.ViewerMode mode = forced.HasValue ? GetForcedViewerMode().Value : value;

				// The old renderer is released first so that its control styles are saved in
				// previousStyles. ViewerModeSet then builds a renderer for the new mode and swaps
				// the styles.
				if (mode != ViewerMode)
				{
					ReleaseRenderer();
					viewerMode = mode;
					ViewerModeSet();
					Invalidate();
				}
			}
		}

		/// <summary>
		/// Reports the mode of the renderer actually in use. This can be Gdi even when ViewerMode
		/// is DirectX, because ViewerModeSet falls back to GDI when DirectX is not initialised or
		/// not compatible. If no renderer exists yet, one is created first.
		/// </summary>
		public Enums.ViewerMode ActualViewerMode
		{
			get
			{
				if (renderer == null)
					ViewerModeSet();
				return renderer.Mode();
			}
		}

		/// <summary>
		/// Subscribes to the image and label collections so that data and display changes turn into
		/// invalidation. The control is registered in DicomGlobal.WeakObjects through a weak
		/// reference. UpdateCineTimer runs while cineUpdateTime is still 0, so no cine timer exists
		/// until CineUpdateTime is set to a positive value.
		/// </summary>
		public DicomViewer()
		{
			images = new DicomImageCollection();
			images.DataChanged += UpdateCurrentIndex;
			images.DisplayChanged += HandleImagesDisplayChanged;

			cellSpacing = 0;
			border = 0;
			currentIndex = 0;
			multiColumns = 1;
			multiRows = 1;
			pixelSize = new SizeF(0.3f, 0.3f);
			labels = new DicomLabelCollection();
			Labels.LabelsChanged += OnLabelChanged;
			BackColour = Color.Black;
			HandleDestroyed += OnHandleDestroyed;
			UpdateCineTimer();
			DicomGlobal.WeakObjects.Add(new WeakReference(this));
			// A registry-forced mode is applied at construction, which overrides the DirectX
			// default held in viewerMode.
			if (GetForcedViewerMode().HasValue)
			{
				ReleaseRenderer();
				ViewerMode = GetForcedViewerMode().Value;
			}
		}

		/// <summary>
		/// Sets workerStarted, which IsPaintBusy consults, and starts a background thread that
		/// calls LicenseManager.GetMachineIdList once per process.
		/// </summary>
		static DicomViewer()
		{
			workerStarted = true;
			new Thread(() => LicenseManager.GetMachineIdList()).Start();
		}

		/// <summary>
		/// Cine timer callback. It returns without doing anything when fewer than MinRedrawInterval
		/// milliseconds (default 5) have passed since the last paint, so the pending area stays
		/// queued for a later tick. The area is swapped out under the lock and invalidated after
		/// the lock is released.
		/// </summary>
		private void OnCineTimer(object state)
		{
			int minRedrawInterval = DicomGlobal.GetRegWord("MinRedrawInterval", 5);
			if (DicomGlobal.MillisecondCounter < lastPaintTime + minRedrawInterval)
				return;

			Rectangle area;
			lock (invalidateLock)
			{
				if (invalidatedArea.IsEmpty)
					return;
				area = invalidatedArea;
				invalidatedArea = Rectangle.Empty;
			}
			InvalidateAndRaise(area);
		}

		/// <summary>
		/// Skips the base background erase when images are shown on a black background in run mode
		/// and not on Mono, because DrawImages fills the background itself through
		/// renderer.FillBackground.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e)
		{
			if (Images != null && Images.Count != 0 && BackColour == Color.Black && RunMode
				&& DicomGlobal.RunningPlatform != ColourSpace.Mono)
				return;
			base.OnPaintBackground(e);
		}

		private void OnHandleDestroyed(object sender, EventArgs e)
		{
			StopCineTimer();
		}

		private void StopCineTimer()
		{
			if (timer != null)
				timer.Stop();
			timer = null;
		}

		/// <summary>
		/// Only acts in run mode, so a viewer on a design surface never gets a timer. A
		/// non-positive period stops the timer. Otherwise the timer is recreated with the new
		/// period. When the SyncTimer registry word is set, its callbacks are synchronised with
		/// this control.
		/// </summary>
		private void UpdateCineTimer()
		{
			if (!RunMode)
				return;

			if (CineUpdateTime <= 0)
			{
				StopCineTimer();
				return;
			}

			if (timer != null)
				timer.Stop();
			timer = new TimerUtilities.PeriodicTimer(new TimerCallback(OnCineTimer), null, CineUpdateTime);
			if (DicomGlobal.GetRegWord("SyncTimer", 0) > 0)
				timer.SetSynchronizingObject(this);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (renderer != null)
				{
					renderer.Dispose();
					renderer = null;
				}
				StopCineTimer();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Refresh the control.
		/// </summary>
		public override void Refresh()
		{
			Refresh(false);
		}
		/// <summary>
		/// Calls Update on the UI thread. When called from another thread it blocks on Invoke until
		/// the update has run there.
		/// </summary>
		public void SafeUpdate()
		{
			while (true)
			{
				if (InvokeRequired)
				{
					Invoke(new Action(Update));
					return;
				}
				break;
			}
			Update();
		}
		/// <summary>
		/// Refresh the control.
		/// </summary>
		/// <param name="Synchronous">Refreshes the control ensuring that the image is displayed. The default behaviour speeds up the repaint action so that the user does not
		/// wait for the control to repaint. However other actions may temporarily take over which can result in the image not being displayed until an update is requested.
		/// This overloaded version will cause the DicomViewer class to force an update on the control guaranteeing that the image is requested if neccesary.</param>
		public void Refresh(bool Synchronous)
		{
			try
			{
				if (!InvokeRequired)
				{
					base.Refresh();
				}
				else if (Synchronous)
				{
					Invoke(new Action(base.Refresh));
				}
				else
				{
					Invalidate();
					BeginInvoke(new Action(Update));
				}
			}
			catch (Exception e)
			{
				Logger.Log(null, LogLevel.Error, "Error in Refresh:" + e);
			}
		}

		/// <summary>
		/// True unless the control is sited on a design surface that reports DesignMode; a control
		/// without a Site counts as running.
		/// </summary>
		internal bool RunMode
		{
			get
			{
				while (true)
				{
					if (Site != null) return !Site.DesignMode;
					break;
				}
				return true;
			}
		}
		protected override void OnSizeChanged(EventArgs e)
		{
			base.OnSizeChanged(e);
			// Ignores an empty size and repeats of the last handled size. A hidden control is
			// skipped only when the InvalidateVisibleOnResize word is 0 or less (default 1).
			// GcCollectOnResize (default 1) forces a garbage collection after each handled resize.
			if (Size == Size.Empty || Size == lastControlSize)
				return;
			if (!Visible && DicomGlobal.GetRegWord("InvalidateVisibleOnResize", 1) <= 0)
				return;

			Invalidate();
			if (DicomGlobal.GetRegWord("GcCollectOnResize", 1) > 0)
				GC.Collect();
			lastControlSize = Size;
		}
		/// <summary>
		/// Runs asynchronously on the UI thread when called from elsewhere. RaiseDataChanged
		/// invalidates the whole control. UpdateImageControls(false) then hides every attached cell
		/// control, and the next DrawImages shows again those whose cell is visible.
		/// </summary>
		private void MajorDataChange()
		{
			try
			{
				if (InvokeRequired)
				{
					BeginInvoke(new Action(MajorDataChange));
					return;
				}
				RaiseDataChanged();
				UpdateImageControls(false);
			}
			catch (Exception e)
			{
				Logger.Log(null, LogLevel.Error, "Error in MajorDataChange:" + e);
			}
		}
		/// <summary>
		/// Scales a rectangle given as fractions of the client area into pixels and truncates the
		/// result. For example, (0.5, 0, 0.5, 1) on an 800x600 client gives (400, 0, 400, 600).
		/// </summary>
		internal Rectangle ToPixelRectangle(RectangleF area)
		{
			Rectangle size = GetClientBounds();
			return Rectangle.Truncate(new RectangleF(
					area.Left * size.Width,
					area.Top * size.Height,
					area.Width * size.Width,
					area.Height * size.Height));
		}

		/// <summary>
		/// Turns an image display change into pixel invalidation. Calls with ActualArea false are
		/// re-posted to the UI thread. Calls with ActualArea true continue on the calling thread,
		/// because InvalidateArea either queues the area for the cine timer or marshals with
		/// Invoke.
		/// </summary>
		internal void HandleImagesDisplayChanged(object sender, DicomImage image, RectangleF area, DicomLabel label, bool ActualArea, bool UpdateNow)
		{
			if (renderer == null)
				return;

			if (InvokeRequired && !ActualArea)
			{
				try
				{
					BeginInvoke(new ImageDisplayChangeCallback(HandleImagesDisplayChanged), sender, image, area, label, ActualArea, UpdateNow);
				}
				catch (Exception e)
				{
					Logger.Log(null, LogLevel.Error, "Error in ImagesDisplayChanged:" + e);
				}
				return;
			}

			if (!area.IsEmpty)
				InvalidateArea(ToPixelRectangle(area), ActualArea);

			Rectangle rect = Rectangle.Empty;
			// An image with its own Area is invalidated there. Otherwise every cell on the current
			// page that holds this image is unioned. When a label is given, only that label's
			// bounds within each such cell are used.
			if (!image.Area.IsEmpty)
			{
				rect = ToPixelRectangle(image.Area);
			}
			else
			{
				lock (images)
				{
					int last = Math.Min(images.Count, CurrentIndex + multiRows * multiColumns);
					for (int cell = CurrentIndex; cell < last; cell++)
					{
						if (images[cell] != image)
							continue;

						Rectangle cellArea = GetCellBounds(cell, image);
						if (label != null)
						{
							Matrix[] matrix = image.CreateTransforms(GetCellBounds(cell, image), Matrix(cell));
							cellArea = label.GetBounds(matrix, cellArea, image, renderer.CreateViewerRenderer(this));
						}
						rect = rect == Rectangle.Empty ? cellArea : Rectangle.Union(rect, cellArea);
					}
				}
			}

			if (rect != Rectangle.Empty)
				InvalidateArea(rect, ActualArea);

			if (UpdateNow)
				SafeUpdate();
		}

		/// <summary>
		/// While cine playback is active (CineUpdateTime &gt; 0), actual-area changes are only
		/// accumulated, and OnCineTimer flushes them at most once per tick. All other changes are
		/// invalidated immediately.
		/// </summary>
		private void InvalidateArea(Rectangle rectangle, bool actualArea)
		{
			if (actualArea && CineUpdateTime > 0)
			{
				lock (invalidateLock)
				{
					invalidatedArea = Rectangle.Union(invalidatedArea, rectangle);
				}
				return;
			}

			InvalidateAndRaise(rectangle);
		}

		/// <summary>
		/// Invalidates the rectangle and raises DisplayChanged on the UI thread. When called from
		/// another thread it waits with Invoke. Errors are logged.
		/// </summary>
		private void InvalidateAndRaise(Rectangle rectangle)
		{
			try
			{
				if (InvokeRequired)
				{
					Invoke(new Action<Rectangle>(InvalidateAndRaise), rectangle);
				}
				else
				{
					Invalidate(rectangle);
					RaiseDisplayChanged(rectangle);
				}
			}
			catch (Exception e)
			{
				Logger.Log(null, LogLevel.Error, "Error in InvalidateAndOnDisplayChanged:" + e);
			}
		}

		/// <summary>
		/// Keeps currentIndex within a shrinking collection. When AutoDisplay is on and an image
		/// was added, it jumps to the last full page. For example, with 10 images on a 2x2 grid the
		/// index becomes 6, which shows images 6 to 9.
		/// </summary>
		internal void UpdateCurrentIndex(object sender, int count, bool imageAdded)
		{
			if (currentIndex >= count && count > 0)
				currentIndex = count - 1;
			if (imageAdded && AutoDisplay)
				currentIndex = Math.Max(0, count - multiRows * multiColumns);
			MajorDataChange();
		}

		/// <summary>
		/// Exceptions from DataChanged subscribers are logged so that the invalidation and the
		/// DisplayChanged raise after it still run.
		/// </summary>
		internal void RaiseDataChanged()
		{
			try
			{
				DataChangedHandler handler = DataChanged;
				if (handler != null)
					handler(this);
			}
			catch (Exception e)
			{
				Logger.Log(null, LogLevel.Error, "Error in DataChanged:" + e);
			}
			Invalidate();
			RaiseDisplayChanged(Rectangle.Empty);
		}

		/// <summary>
		/// Raises DrawException and returns the handler's DrawExceptionOnViewer choice, which
		/// decides whether error text is painted over the failed area.
		/// </summary>
		internal bool RaiseDrawException(DicomViewer viewer, int index, Exception exception)
		{
			var args = new DrawExceptionArgs(viewer, index, exception);
			DrawExceptionHandler handler = DrawException;
			if (handler != null)
				handler(this, args);
			return args.DrawExceptionOnViewer;
		}

		/// <summary>
		/// Subscribers receive a region built from the rectangle; data changes pass
		/// Rectangle.Empty.
		/// </summary>
		internal void RaiseDisplayChanged(Rectangle area)
		{
			DisplayChangedHandler handler = DisplayChanged;
			if (handler != null)
				handler(this, new Region(area));
		}

		/// <summary>
		/// Rectangle area that forms the hit margin when testing for an image hit / label hit. This is a percentage value. The greater the value
		/// the greater the hit area will be.
		/// </summary>
		public int HitMargin
		{
			get
			{
				return hitMargin;
			}
			set
			{
				hitMargin = value;
			}
		}
		/// <summary>
		/// Stored in the registry under HitMargin with a default of 3. It is read each time the
		/// property is accessed.
		/// </summary>
		public static int DefaultHitMargin
		{
			get
			{
				return DicomGlobal.GetRegWord("HitMargin", 3);
			}
			set
			{
				DicomGlobal.SetRegWord("HitMargin", value);
			}
		}
		/// <summary>
		/// The period passed to the cine PeriodicTimer. Setting the same value does nothing; any
		/// other value recreates or stops the timer.
		/// </summary>
		public int CineUpdateTime
		{
			get
			{
				return cineUpdateTime;
			}
			set
			{
				if (value == cineUpdateTime)
					return;
				cineUpdateTime = value;
				UpdateCineTimer();
			}
		}

		public bool ShowLabels
		{
			get
			{
				return showLabels;
			}
			// Invalidate followed by Update repaints synchronously, so this setter must run on the
			// UI thread.
			set
			{
				if (showLabels == value)
					return;
				showLabels = value;
				Invalidate();
				Update();
			}
		}

		internal Point ScreenOffset
		{
			get
			{
				return PointToScreen(new Point(0, 0));
			}
		}

		/// <summary>
		/// Returns the labels found at the given point.
		/// </summary>
		public DicomLabelCollection LabelHits(Point p, bool ViewerLabels, bool ImageLabels)
		{
			var hits = new DicomLabelCollection();
			RectangleF bounds = default(RectangleF);
			Matrix[] matrices = CreateDrawMatrices();
			using (var canvas = new GdiCanvas(CreateGraphics()))
			{
				if (ViewerLabels)
				{
					lock (Labels)
					{
						foreach (DicomLabel label in Labels)
						{
							label.LayoutChildren((parent, child, transforms) => HitTestLabel(canvas, p, child, hits, transforms, Rectangle.Empty, null),
								matrices, null, ref bounds);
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
						Rectangle area = GetCellBounds(imageIndex, image);
						Matrix[] imageMatrices = image.CreateTransforms(area, matrix);
						RectangleF imageBounds = default(RectangleF);
						lock (image.Labels)
						{
							foreach (DicomLabel label in image.Labels)
							{
								label.LayoutChildren((parent, child, transforms) => HitTestLabel(canvas, p, child, hits, transforms, area,
										image == null ? null : image.LabelImage(label)),
									imageMatrices, null, ref imageBounds);
							}
						}
					}
				}
			}
			return hits;
		}

		/// <summary>
		/// Lays the label out through DrawLabel to obtain its transformed bounds, adds the label to
		/// hits when HitTest succeeds, and returns the bounds so that LayoutChildren can place
		/// child labels.
		/// </summary>
		private TransformedBounds HitTestLabel(GdiCanvas canvas, Point point, DicomLabel label, DicomLabelCollection hits, Matrix[] matrices, Rectangle area, DicomImage image)
		{
			TransformedBounds bounds = label.DrawLabel(canvas, matrices, area, image, false, null);
			if (label.HitTest(point, image, this, matrices, bounds, area))
				((Collection<DicomLabel>)hits).Add(label);
			return bounds;
		}

		/// <summary>
		/// True only when the cell overlaps the area with positive width and height; cells that
		/// merely touch at an edge do not count.
		/// </summary>
		public bool isImageDisplayed(int Index, Rectangle Area)
		{
			Rectangle intersection = Rectangle.Intersect(CellArea(Index), Area);
			return intersection.Width > 0 && intersection.Height > 0;
		}

		/// <summary>
		/// With no area given, the test uses the full control size. Cells off the current page have
		/// empty bounds and so return false.
		/// </summary>
		internal bool IsImageDisplayedIn(int index, Rectangle? area, DicomImage image)
		{
			Rectangle cell = GetCellBounds(index, image);
			if (!area.HasValue)
				area = new Rectangle(new Point(0, 0), Size);
			Rectangle intersection = Rectangle.Intersect(cell, area.Value);
			if (intersection.Width <= 0)
				return false;
			return intersection.Height > 0;
		}

		public bool isImageDisplayed(int Index)
		{
			return IsImageDisplayedIn(Index, null, null);
		}

		public Matrix Matrix(int Index)
		{
			return GetImageMatrix(Index, null);
		}

		/// <summary>
		/// Maps image coordinates to control coordinates: the image's own matrix followed by a
		/// translation to the cell origin. ImagePosition inverts this matrix to map a control point
		/// back into the image.
		/// </summary>
		internal Matrix GetImageMatrix(int index, DicomImage image)
		{
			if (image == null)
				image = Images[index];
			Rectangle cell = GetCellBounds(index, image);
			Matrix matrix = image.Matrix(this);
			matrix.Translate(cell.X, cell.Y, MatrixOrder.Append);
			return matrix;
		}

		internal int CountVisibleImages()
		{
			int count = 0;
			for (int i = 0; i < Images.Count; i++)
			{
				if (isImageDisplayed(i))
					count++;
			}
			return count;
		}

		/// <summary>
		/// Returns true only when this control is already painting. Otherwise it increments the
		/// shared counter. When another viewer is also painting and workerStarted is set, the
		/// increment is undone at once and painting stays false. In all other cases painting is
		/// set.
		/// </summary>
		private bool IsPaintBusy()
		{
			if (painting)
				return true;

			if (Interlocked.Increment(ref activePaintCount) > 1 && workerStarted)
			{
				EndPaint();
				return false;
			}

			painting = true;
			return false;
		}

		private void EndPaint()
		{
			Interlocked.Decrement(ref activePaintCount);
			painting = false;
		}

		/// <summary>
		/// A busy paint re-invalidates its clip so that it is retried later. The licence check runs
		/// only when images are present. An empty clip or a DrawStart cancel still ends in the
		/// finally block, so DrawEnd is raised and EndPaint runs in every case. lastPaintTime is
		/// updated there for the cine throttle.
		/// </summary>
		protected override void OnPaint(PaintEventArgs pe)
		{
			if (IsPaintBusy())
			{
				Invalidate(pe.ClipRectangle);
				return;
			}

			try
			{
				if (Images.Count > 0)
					LicenseGuard.EnsureViewerLicensed();

				base.OnPaint(pe);
				if (pe.ClipRectangle.IsEmpty)
					return;

				var args = new DrawStartEventArgs();
				DrawStartHandler drawStart = DrawStart;
				if (drawStart != null)
					drawStart(this, pe, args);
				if (args.CancelPaint)
					return;

				ViewerModeSet();
				DrawImages(pe);
			}
			catch (Exception e)
			{
				Logger.Log(null, LogLevel.Error, "Display Exception: " + e);
			}
			finally
			{
				try
				{
					PaintEventHandler drawEnd = DrawEnd;
					if (drawEnd != null)
						drawEnd(this, pe);
					lastPaintTime = DicomGlobal.MillisecondCounter;
				}
				finally
				{
					EndPaint();
				}
			}
		}

		/// <summary>
		/// Works on a snapshot of the images, so collection changes during the paint cannot shift
		/// indices. A ViewportState is built for every image, and RenderImagesParallel prepares
		/// them before any drawing. Per-image failures are collected so that the remaining images
		/// still draw. The error text for them is painted last, after the present, using the GDI
		/// Graphics of the paint.
		/// </summary>
		internal void DrawImages(PaintEventArgs pe)
		{
			var errors = new List<PaintErrorInfo>();
			if (renderer.HasNoDirtyRegion())
				return;

			List<DicomImage> displayImages = Images.ToList();
			var frames = new List<PixelFrame>();
			try
			{
				UpdateImageControls(true);
				var states = new ViewportState[displayImages.Count];
				for (int i = 0; i < displayImages.Count; i++)
				{
					DicomImage image = displayImages[i];
					Rectangle cell = GetCellBounds(i, image);
					Rectangle clip = Rectangle.Intersect(cell, pe.ClipRectangle);
					Matrix matrix = Matrix(i);
					states[i] = new ViewportState(null, matrix, cell, clip, BackColor, image.Frame, i, this, image.EffectiveDownSample(), RenderFlags.Normal);
				}

				renderer.RenderImagesParallel(displayImages, states, this);
				using (DeviceContextPair context = renderer.GetRenderContext())
				{
					RenderSurface surface = renderer.CreateRenderer(pe);
					renderer.FillBackground(BackColor, pe, context);

					for (int i = 0; i < displayImages.Count; i++)
					{
						DicomImage image = displayImages[i];
						ViewportState state = states[i];
						// The state's Options buffer is disposed for every image, including those
						// that were not displayed.
						state.Source(surface);

						if (isImageDisplayed(i))
						{
							if (state.Viewport().Width > 0 && state.Viewport().Height > 0)
							{
								using (new DataSetRenderer(image.DataSet))
								{
									try
									{
										renderer.RenderImage(image, state);
									}
									catch (Exception ex)
									{
										bool report = true;
										try
										{
											report = RaiseDrawException(this, i, ex);
										}
										catch
										{
										}
										if (report)
										{
											errors.Add(new PaintErrorInfo
											{
												area = state.Bounds(),
												paintArgs = pe,
												message = ex.Message
											});
										}
										Logger.LogException(null, ex, "Error drawing image: ");
									}
								}
							}

							PixelFrame frame = image.ResolveSource(this);
							if (frame != null)
								frames.Add(frame);
						}

						AttributeBuffer options = state.Options();
						if (options != null)
							options.Dispose();
					}

					// Labels and the two optional overlays are drawn between BeginDraw2 and
					// EndDraw2. EndDraw2 runs even if label drawing throws, and this must happen
					// before Present2.
					pixelFrames = frames;
					Matrix[] matrices = CreateDrawMatrices();
					renderer.BeginDraw2(context);
					try
					{
						if (ShowLabels)
							Labels.DrawLabels(surface, matrices, ClientRectangle, null);
						ShowViewerMode(surface, matrices);
						ShowUpdateArea(surface, pe.ClipRectangle, matrices);
					}
					finally
					{
						renderer.EndDraw2(context);
					}

					renderer.Present2(pe.ClipRectangle);
					if (!renderer.IsCompatible(this))
						throw new Exception("Display Failed");
					directXErrorCount = 0;
				}
			}
			catch (SharpDX.SharpDXException se)
			{
				int code = se.ResultCode.Code;
				bool recoverable = code == -2003238900
					|| code == -2005270523
					|| code == -2005270521
					|| code == -2003238894
					|| se.ResultCode == (SharpDX.Result)SharpDX.DXGI.ResultCode.DeviceRemoved
					|| se.ResultCode == (SharpDX.Result)SharpDX.DXGI.ResultCode.DeviceReset
					|| se.ResultCode == (SharpDX.Result)SharpDX.DXGI.ResultCode.AccessLost
					|| se.ResultCode == (SharpDX.Result)SharpDX.DXGI.ResultCode.DeviceHung
					|| se.ResultCode == (SharpDX.Result)SharpDX.DXGI.ResultCode.RemoteOufOfMemory;

				if (this.directXErrorCount < 3 && recoverable)
				{
					this.directXErrorCount++;
					Logger.LogException(null, se, string.Format("Dx exception occurred in Paint [{0}], re-initializing ({1})\t{2}", se.ResultCode, this.directXErrorCount, se.Message));
					this.renderer.Dispose();
					DirectXRenderer.GetInstance().Initialize(96f);
					this.renderer = new DicomPixelRenderer(this);
					Refresh(true);
				}
				else
				{
					ReportDrawError(pe, errors, se);
				}
			}
			catch (Exception e2)
			{
				ReportDrawError(pe, errors, e2);
			}

			foreach (PaintErrorInfo error in errors)
				DrawErrorText(error.paintArgs, error.area, error.message);
		}

		/// <summary>
		/// Reports a failure of the whole paint. DrawException receives index 0, and the error area
		/// is the full client rectangle. Exceptions thrown by the handler itself are ignored.
		/// </summary>
		private void ReportDrawError(PaintEventArgs A_0, List<PaintErrorInfo> A_1, Exception A_2)
		{
			var flag = true;

			try
			{
				flag = RaiseDrawException(this, 0, A_2);
			}
			catch
			{
			}

			if (flag)
			{
				A_1.Add(new PaintErrorInfo
				{
					area = ClientRectangle,
					paintArgs = A_0,
					message = A_2.Message
				});
			}

			Logger.LogException(null, A_2, "Drawing error: ");
		}

		/// <summary>
		/// Clears the area with the back colour and centres the message in a lighter brush; a black
		/// background gives grey (128, 128, 128). When the area differs from the clip being
		/// painted, the area is invalidated so that another paint follows.
		/// </summary>
		private void DrawErrorText(PaintEventArgs A_0, Rectangle A_1, string A_2)
		{
			StringFormat stringFormat = new StringFormat();
			stringFormat.LineAlignment = StringAlignment.Center;
			stringFormat.Alignment = StringAlignment.Center;
			var brush = new SolidBrush(Color.FromArgb((byte)(128 + BackColor.R), (byte)(128 + BackColor.G), (byte)(128 + BackColor.B)));
			A_0.Graphics.FillRectangle(new SolidBrush(BackColor), A_1);
			A_0.Graphics.DrawString("Error while drawing image: " + A_2, Font, brush, A_1, stringFormat);
			if (A_0.ClipRectangle != A_1)
			{
				Invalidate(A_1);
			}
		}

		/// <summary>
		/// Attaches or updates the per-image control for each cell. A control is shown only when
		/// its cell is non-empty and the argument is true. It is inset by the image's border pen
		/// width; for example, a width of 2 turns a 323x295 cell at (5, 5) into 319x291 at (7, 7).
		/// Errors are logged, and the guard flag is always cleared.
		/// </summary>
		internal void UpdateImageControls(bool A_0)
		{
			if (updatingControls)
				return;
			try
			{
				updatingControls = true;
				List<DicomImage> list = Images.ToList();
				for (int jA = 0; jA < list.Count; jA++)
				{
					DicomImage dicomImage = list[jA];
					Rectangle rectangle = GetCellBounds(jA, dicomImage);
					bool flag = !rectangle.IsEmpty & A_0;
					Control control = dicomImage.AttachControl(this, flag);
					if (control == null)
						continue;
					var borderWidth = (int) dicomImage.BorderPen.Width;
					rectangle.Inflate(-borderWidth, -borderWidth);
					control.Bounds = rectangle;
					control.Visible = flag;
				}
			}
			catch (Exception error)
			{
				DicomGlobal.Log("Error Updating Control : " + error.Message);
			}
			finally
			{
				updatingControls = false;
			}
		}

		/// <summary>
		/// Draws straight onto a new Graphics outside the paint cycle, so the next paint of that
		/// area replaces it.
		/// </summary>
		public void DrawLabel(DicomLabel Label)
		{
			Matrix[] matrices = CreateDrawMatrices();
			var canvas = new GdiCanvas(CreateGraphics());
			Label.Draw(canvas, matrices, ClientRectangle, null);
		}

		/// <summary>
		/// Returns four matrices: two identity entries, one that scales 0 to 1 fractions to client
		/// pixels, and one that scales 0 to 1000 units to client pixels. On an 800x600 client,
		/// (500, 500) in the last matrix maps to (400, 300).
		/// </summary>
		internal Matrix[] CreateDrawMatrices()
		{
			var matrices = new Matrix[4];
			matrices[0] = new Matrix(1f, 0f, 0f, 1f, 0f, 0f);
			matrices[1] = matrices[0];
			matrices[2] = new Matrix(ClientSize.Width, 0f, 0f, ClientSize.Height, 0f, 0f);
			matrices[3] = new Matrix(ClientSize.Width / 1000f, 0f, 0f, ClientSize.Height / 1000f, 0f, 0f);
			return matrices;
		}

		internal Rectangle GetClientBounds()
		{
			return new Rectangle(0, 0, ClientSize.Width, ClientSize.Height);
		}

		public bool AutoDisplay
		{
			get
			{
				return autoDisplay;
			}
			set
			{
				autoDisplay = value;
			}
		}

		public virtual Color BackColour
		{
			get
			{
				return BackColor;
			}
			set
			{
				BackColor = value;
				Invalidate();
			}
		}

		/// <summary>
		/// Subtracts the gaps between cells and the outer border from the client size, then divides
		/// by the grid size. For example, width 1000, spacing 10, border 5 and 3 columns give (1000
		/// - 20 - 10) / 3 = 323. MultiColumns and MultiRows must be at least 1, because both this
		/// method and GetCellOrigin divide by them.
		/// </summary>
		internal Size GetCellSize()
		{
			Rectangle bounds = GetClientBounds();
			return new Size((bounds.Width - CellSpacing * (multiColumns - 1) - Border * 2) / multiColumns,
				(bounds.Height - CellSpacing * (multiRows - 1) - Border * 2) / multiRows);
		}

		/// <summary>
		/// The index is made relative to the current page and split into column and row. With the
		/// numbers above, page position 4 is column 1, row 1, and x = 1 * (1000 + 10 - 10) / 3 + 5
		/// = 338, which is the first cell's 5 + 323 plus 10 spacing.
		/// </summary>
		internal Point GetCellOrigin(int index)
		{
			index -= CurrentIndex;
			Rectangle bounds = GetClientBounds();
			int column = index % multiColumns;
			int row = index / multiColumns;
			return new Point(column * (bounds.Width + CellSpacing - Border * 2) / multiColumns + Border,
				row * (bounds.Height + CellSpacing - Border * 2) / multiRows + Border);
		}

		public Rectangle CellArea(int index)
		{
			return GetCellBounds(index, null);
		}

		/// <summary>
		/// An image with its own fractional Area is placed there whatever page is shown. Other
		/// images get a grid cell only when their index lies in [CurrentIndex, CurrentIndex + rows
		/// * columns). With a null image, an index past the end returns Rectangle.Empty.
		/// </summary>
		internal Rectangle GetCellBounds(int index, DicomImage image)
		{
			if (image == null)
			{
				lock (Images)
				{
					if (index >= Images.Count)
						return Rectangle.Empty;
					image = Images[index];
				}
			}

			if (image.Area != RectangleF.Empty)
				return ToPixelRectangle(image.Area);

			if (index < CurrentIndex || index >= CurrentIndex + MultiRows * MultiColumns)
				return Rectangle.Empty;

			Point origin = GetCellOrigin(index);
			Size size = GetCellSize();
			return new Rectangle(origin.X, origin.Y, size.Width, size.Height);
		}

		public short CellSpacing
		{
			get
			{
				return cellSpacing;
			}
			set
			{
				cellSpacing = value;
				Invalidate();
			}
		}

		public short Border
		{
			get
			{
				return border;
			}
			set
			{
				border = value;
				Invalidate();
			}
		}

		[Browsable(false)]
		public DicomImage CurrentImage
		{
			get
			{
				if (CurrentIndex < 0 || CurrentIndex >= Images.Count)
					return null;
				return Images[CurrentIndex];
			}
		}

		public int CurrentIndex
		{
			get
			{
				return currentIndex;
			}
			// The value is not clamped. MajorDataChange runs only when the index actually changes.
			set
			{
				int previous = currentIndex;
				currentIndex = value;
				if (previous != value)
					MajorDataChange();
			}
		}

		/// <summary>
		/// Searches from the last image backwards, so where cells overlap the image drawn last,
		/// which is on top, wins. Returns -1 when no cell contains the point.
		/// </summary>
		public virtual int ImageIndex(Point p)
		{
			for (int i = Images.Count - 1; i >= 0; i--)
			{
				if (CellArea(i).Contains(p))
					return i;
			}
			return -1;
		}

		public virtual int[] ImageIndices(Point p)
		{
			var list = new List<int>();
			for (int i = Images.Count - 1; i >= 0; i--)
			{
				if (CellArea(i).Contains(p))
					list.Add(i);
			}
			return list.ToArray();
		}

		public PointF ImagePosition(Point Point)
		{
			int imageIndex = ImageIndex(Point);
			if (imageIndex == -1)
				return PointF.Empty;
			return MatrixExtensions.TransformPoint(MatrixExtensions.GetGdiInverse(Matrix(imageIndex)), Point);
		}

		[Browsable(false)]
		public DicomImageCollection Images
		{
			get
			{
				return images;
			}
			// Moves both event subscriptions from the old collection to the new one so that the
			// old collection no longer drives this viewer. It then raises the data change and
			// repaints at once.
			set
			{
				if (images == value)
					return;
				images.DataChanged -= UpdateCurrentIndex;
				images.DisplayChanged -= HandleImagesDisplayChanged;
				images = value;
				images.DataChanged += UpdateCurrentIndex;
				images.DisplayChanged += HandleImagesDisplayChanged;
				MajorDataChange();
				Update();
			}
		}

		public short MultiColumns
		{
			get
			{
				return multiColumns;
			}
			set
			{
				if (multiColumns == value)
					return;
				multiColumns = value;
				MajorDataChange();
			}
		}

		public short MultiRows
		{
			get
			{
				return multiRows;
			}
			set
			{
				if (multiRows == value)
					return;
				multiRows = value;
				MajorDataChange();
			}
		}

		public SizeF PixelSize
		{
			get
			{
				return pixelSize;
			}
			// Every assignment triggers MajorDataChange, even when the value has not changed.
			set
			{
				pixelSize = value;
				MajorDataChange();
			}
		}

		[Browsable(false)]
		public DicomLabelCollection Labels
		{
			get
			{
				return labels;
			}
		}

		/// <summary>
		/// Invalidates only the label's bounds when the label and a renderer exist. Otherwise the
		/// whole client area is invalidated.
		/// </summary>
		private void OnLabelChanged(object sender, DicomLabel label)
		{
			Rectangle area;
			if (label == null || renderer == null)
			{
				area = GetClientBounds();
			}
			else
			{
				Matrix[] matrices = CreateDrawMatrices();
				area = label.GetBounds(matrices, ClientRectangle, null, renderer.CreateViewerRenderer(this));
			}
			Invalidate(area);
		}

		/// <summary>
		/// Builds download tasks for the displayed images whose pixels are a FrameSource: a fetch
		/// task when the source needs data for the current view, and a refinement task when it
		/// needs refinement. The count is checked again under the lock because the collection can
		/// shrink during the loop. Failures for a single image are swallowed so that the rest are
		/// still checked.
		/// </summary>
		internal List<DownloadTask> BuildPixelRequests()
		{
			var list = new List<DownloadTask>();
			try
			{
				for (int index = 0; index < Images.Count; index++)
				{
					try
					{
						if (!isImageDisplayed(index))
							continue;

						DicomImage image;
						lock (Images)
						{
							if (index >= Images.Count)
								break;
							image = Images[index];
						}

						if (!(image.DataSet.Pixels is FrameSource))
							continue;

						var source = image.DataSet.GetPixelSource(image.DataSet.OriginalTS, image.Frame, true) as IPixelSource;
						PixelRequest request = CreatePixelRequest(image);
						if (source == null)
							continue;

						if (source.NeedsFetch(request))
							list.Add(new DisplayPixelRequest(image, this, true, false));
						if (source.NeedsRefinement(request))
							list.Add(new DisplayPixelRequest(image, this, false, true));
					}
					catch { }
				}
			}
			catch { }

			return list;
		}
		/// <summary>
		/// Maps a cell-sized rectangle at the origin through the inverse of the image matrix, which
		/// excludes the cell translation, into image space. It normalises the result by the image
		/// size, clips it to PixelRequest.FullArea, and pairs it with the zoom taken from the
		/// matrix. An image not in the collection is treated as index 0.
		/// </summary>
		internal PixelRequest CreatePixelRequest(DicomImage image)
		{
			Matrix matrix = image.Matrix(this);
			Matrix matrix2 = MatrixExtensions.GetGdiInverse(matrix);

			var index = Images.IndexOf(image);
			if (index < 0)
				index = 0;

			var Point = System.Drawing.Point.Empty;
			var area = GetCellBounds(index, image);
			Rectangle r1;

			r1 = new Rectangle(Point, area.Size);
			r1.Offset(-DisplayRectangle.Left, -DisplayRectangle.Top);

			RectangleF rectangleF2 = DicomUtilities.NormalizeRectangle(MatrixExtensions.TransformRectangle(matrix2, r1, true), image.Size);
			rectangleF2.Intersect(PixelRequest.FullArea);

			return new PixelRequest(rectangleF2, DicomGlobal.Zoom(matrix), RequestType.Display, image.Frame, image.DataSet.Planes);
		}

		/// <summary>
		/// Makes a Control for DicomImage in cell
		/// </summary>
		/// <remarks>
		/// <para>Example to make buttons</para>
		/// <code>
		/// Control dicomViewer1_MakeControl(MakeControlArgs args)
		/// {
		/// 	Button button  = new Button();
		/// 	button.Text = args.Image.ParentCollection.IndexOf(args.Image).ToString(CultureInfo.InvariantCulture);
		/// 	return button;
		/// }</code>
		/// </remarks>
		public event MakeControlHandler MakeControl;

		/// <summary>
		/// Returns the control built by the MakeControl handler, or null when no handler is
		/// attached.
		/// </summary>
		internal Control CreateImageControl(DicomImage A_0)
		{
			MakeControlHandler handler = MakeControl;
			if (handler != null)
			{
				return handler(new MakeControlArgs {Image = A_0});
			}
			return null;
		}

		public void AdjustMultiRowsColumns()
		{
			AdjustMultiRowsColumns(Images.Count);
		}

		/// <summary>
		/// Starts from the first image and makes a near-square grid. For 5 images, the square root
		/// is 2.236, which gives 3 columns (ceiling) and 2 rows (rounded). For 7 images, the root
		/// 2.646 gives a 3x3 grid. The requested number is capped at the image count, and an empty
		/// collection leaves the layout unchanged.
		/// </summary>
		public void AdjustMultiRowsColumns(int NumberOfImagesToDisplay)
		{
			if (!Images.Any())
				return;

			CurrentIndex = 0;
			double root = Math.Sqrt(Math.Min(NumberOfImagesToDisplay, Images.Count));
			double columnCount = Math.Ceiling(root);
			double rowCount = Math.Round(root);
			MultiColumns = Convert.ToInt16(columnCount);
			MultiRows = Convert.ToInt16(rowCount);
		}

		#region Graphic initialization

		/// <summary>
		/// Keeps the current renderer while it stays compatible. Otherwise it tries a
		/// DicomPixelRenderer in run mode when DirectX is requested and initialised, disposing it
		/// if it is incompatible, and falls back to GdiViewerPanel. The old renderer's styles are
		/// cleared before the new renderer's styles are set.
		/// </summary>
		private void ViewerModeSet()
		{
			if (renderer != null)
			{
				if (renderer.IsCompatible(this))
					return;
				ReleaseRenderer();
			}

			if (RunMode && ViewerMode == Enums.ViewerMode.DirectX && DirectXRenderer.IsInitialized())
			{
				var directX = new DicomPixelRenderer(this);
				if (directX.IsCompatible(this))
					renderer = directX;
				else
					directX.Dispose();
			}

			if (renderer == null)
				renderer = new GdiViewerPanel();

			SetStyle(previousStyles, false);
			SetStyle(renderer.GetControlStyles(), true);
		}

		private void ReleaseRenderer()
		{
			if (renderer != null)
			{
				previousStyles = renderer.GetControlStyles();
				renderer.Dispose();
				renderer = null;
			}
		}

		public bool VSync
		{
			get
			{
				return vSync;
			}
			set
			{
				vSync = value;
			}
		}

		/// <summary>
		/// Debug overlay, enabled by the ShowViewerMode registry word, that writes the active
		/// renderer mode in red text over the control.
		/// </summary>
		private void ShowViewerMode(RenderSurface A_0, Matrix[] A_1)
		{
			if (DicomGlobal.GetRegWord("ShowViewerMode", 0) > 0)
			{
				var dicomLabel = new DicomLabel();
				dicomLabel.LabelType = LabelType.Text;
				dicomLabel.Text = renderer.Mode().ToString();
				dicomLabel.ScaleMode = Enums.ScaleMode.doLabelScaleCell;
				dicomLabel.Area = new RectangleF(.01f, .01f, .98f, .98f);
				dicomLabel.TextBrush = Brushes.IndianRed;
				dicomLabel.Draw(A_0, A_1, ClientRectangle, null);
			}
		}

		/// <summary>
		/// Debug overlay, enabled by the ShowUpdateArea registry word, that outlines the clip
		/// rectangle being repainted.
		/// </summary>
		private void ShowUpdateArea(RenderSurface A_0, Rectangle A_1, Matrix[] A_2)
		{
			if (DicomGlobal.GetRegWord("ShowUpdateArea", 0) > 0)
			{
				var dicomLabel = new DicomLabel();
				dicomLabel.LabelType = LabelType.Rectangle;
				dicomLabel.ScaleMode = Enums.ScaleMode.doLabelScaleOutput;
				dicomLabel.Area = A_1;
				dicomLabel.Pen = new Pen(Color.IndianRed, 2);
				dicomLabel.Draw(A_0, A_2, ClientRectangle, null);
			}
		}

		#endregion

		/// <summary>
		/// Removes all images and labels from the control.
		/// </summary>
		public void Clear()
		{
			Images.Clear();
			Labels.Clear();
		}
		/// <summary>
		/// One queued error message together with the area to paint it over and the paint arguments
		/// whose Graphics it uses.
		/// </summary>
		private class PaintErrorInfo
		{
			public Rectangle area;
			public string message;
			public PaintEventArgs paintArgs;
		}

		/// <summary>
		/// Matches HandleImagesDisplayChanged so that the call can be re-posted to the UI thread
		/// with BeginInvoke.
		/// </summary>
		private delegate void ImageDisplayChangeCallback(object sender, DicomImage image, RectangleF area, DicomLabel label, bool actualArea, bool updateNow);
	}
}
