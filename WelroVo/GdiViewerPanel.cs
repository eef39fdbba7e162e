/*
 * Provides the GDI+ drawing surface for the viewer. Paint calls get a GdiRenderer over the
 * supplied Graphics, while the state, background and invalidation hooks do nothing. SetImages
 * prepares display frames in parallel, one RenderWorker call per image index, and reads the states
 * array at the same index as the image list.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;

using WelroVo;
using WelroVo.Enums;

internal class GdiViewerPanel : IViewerSurface, IDisposable {


	/// <summary>
	/// Each read builds a fresh RenderContext, so changes made to a returned context are not kept.
	/// </summary>
	public RenderContext State {
		get {
			return new RenderContext();
		}
	}
	public void LoadImage(DicomImage image, ViewState state) {
		image.DrawGdi(state, this);
	}
	public void Dispose() {}


	/// <summary>
	/// Custom painting inside WM_PAINT with double buffering, which avoids flicker between erase
	/// and draw.
	/// </summary>
	public ControlStyles Styles() {

		return (ControlStyles.UserPaint |
				ControlStyles.AllPaintingInWmPaint |
				ControlStyles.DoubleBuffer);
	}

	public void ApplyState(RenderContext context) { }

	public void PaintBackground(Color color, PaintEventArgs e, RenderContext context) { }

	public void SaveState(RenderContext context) { }

	public void Invalidate(Rectangle area) { }



	public IGraphicsContext BeginPaint(PaintEventArgs e) {

		return new GdiRenderer(e.Graphics);
	}

	public ViewerMode Mode {
		get {
			return ViewerMode.Gdi;
		}
	}

	public bool IsAttached(DicomViewer viewer) {

		return true;
	}

	public bool IsReady() {

		return false;
	}
	/// <summary>
	/// Returns before any work when viewer is null. Otherwise RenderImage may run on several
	/// threads at once, so states needs at least images.Count entries.
	/// </summary>
	public void SetImages(List<DicomImage> images,
			ViewState[] states,
			DicomViewer viewer) {
		var worker = new RenderWorker();
		worker.States = states;
		worker.Images = images;
		worker.Viewer = viewer;
		if(worker.Viewer == null) {
			return;
		}

		Parallel.For(0, worker.Images.Count, worker.RenderImage);
	}
	public IGraphicsContext CreateContext(DicomViewer viewer) {

		return new GdiRenderer(viewer.CreateGraphics());
	}

	private sealed class RenderWorker {
		public ViewState[] States;
		public List<DicomImage> Images;
		public DicomViewer Viewer;

		/// <summary>
		/// Each guard returns early and leaves the frame uncreated: no Display cache flag, image
		/// not visible, an empty clip rectangle, no pixel data, or a projection.
		/// </summary>
		internal void RenderImage(int index) {
			ViewState state = States[index];
			DicomImage image = this.Images[index];
			if((image.CacheMode & CacheTypes.Display) == 0) {
				return;
			}

			if(!this.Viewer.IsImageVisible(index, default(Rectangle?), image)) {
				return;
			}

			Rectangle bounds = state.GetClipBounds();
			if(bounds.Width <= 0) {
				return;
			}

			bounds = state.GetClipBounds();
			if(bounds.Height <= 0) {
				return;
			}

			if(image.DataSet.Pixels == null) {
				return;
			}

			if(image is IProjection) {
				return;
			}

			WelroVo.Internal.PixelRequest request = image.DataSet.CreateZoomedPixelRequest(state.GetTransform(), state.GetBorderWidth(), RequestType.Display);
			image.DataSet.Pixels.CreateFrame(state.GetBorderWidth(), image.DataSet, request, true);
		}
	}
}
