/*
 * Renders one tile of a parallel job by pairing the layer state and image stored at the same
 * index. Tiles are skipped before any loading when a check fails, the viewport is empty, or the
 * image cannot supply pixels.
 */
using System;
using WelroVo;

internal partial class DicomPixelRenderer : SharpDX.DisposeCollector, IRenderTarget, IDisposable {
	private sealed partial class ParallelRenderJob {
		internal void RenderTile(int index) {
			var state = Layers[index];
			var image = Images[index];
			if (!Viewer.a(index, default(System.Drawing.Rectangle?), image)) {
				return;
			}

			// A zero or negative viewport width or height means there is nothing to draw.
			if (state.Viewport().Width <= 0 || state.Viewport().Height <= 0) {
				return;
			}

			if (image.DataSet.Pixels == null || image is IProjection) {
				return;
			}

			// The loaded tiles are disposed as soon as the layer options have been set from them.
			using (var tiles = LoadDicomTiles(new ImageFrame(image), true)) {
				state.Options(tiles.g());
			}
		}
	}

	private struct ColorMatrixSet {
		public SharpDX.Matrix Projection;
		public SharpDX.Matrix View;
		public SharpDX.Matrix World;
		public SharpDX.Matrix Transform;
	}
}
