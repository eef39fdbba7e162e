// Stand-in for the PDF engine's rendered page: the bitmap that PageRenderer made, drawn onto the
// device behind a PageHandle.
using System;
using System.Drawing;

internal class CachedResource : IDisposable {
    // Fields
    private Bitmap bitmap;

    // Methods
    internal CachedResource(Bitmap bitmap) {
        this.bitmap = bitmap;
    }

    /// <summary>
    /// Draws the page into the device rectangle. The callers have already swapped width and height
    /// for a turned page, and a blank page looks the same at any rotation or print flag.
    /// </summary>
    internal unsafe void a(PageHandle* page, int x, int y, int width, int height, int rotation, int flag) {
        page->Graphics.DrawImage(this.bitmap, new Rectangle(x, y, width, height));
    }

    public void Dispose() {
        this.bitmap.Dispose();
    }
}
