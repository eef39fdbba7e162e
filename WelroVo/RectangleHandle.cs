/*
 * Holds a bounds rectangle together with a texture that it keeps as its own clone. Callers keep
 * the texture they pass in and must dispose what GetInner hands back.
 */
using System;
using System.Drawing;

internal class RectangleHandle : IDisposable {
	internal Rectangle Bounds;
	private TextureWrapper inner;
	private bool disposed;

	internal RectangleHandle(TextureWrapper texture, Rectangle bounds) {
		ReplaceInner(texture);
		Bounds = bounds;
	}

	public bool IsEmpty { get { return this.inner == null; } }

	internal TextureWrapper GetInner() {

		return inner?.Clone();
	}

	internal void ReplaceInner(TextureWrapper texture) {
		inner?.Dispose();
		inner = texture?.Clone();
	}

	protected virtual void ReleaseResources(bool disposing) {
		// Guards against repeat calls from Dispose and the finalizer.
		if(disposed) {
			return;
		}

		inner?.Dispose();
		disposed = true;
	}

	~RectangleHandle() {
		this.ReleaseResources(false);
	}

	public void Dispose() {
		this.ReleaseResources(true);
		GC.SuppressFinalize(this);
	}
}
