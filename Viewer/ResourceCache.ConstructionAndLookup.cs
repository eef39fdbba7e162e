using System.Collections.Generic;
using System.Threading;
using ceTe.BelleTor.Viewer;

internal partial class ResourceCache {
    // Methods
    internal ResourceCache(PageLoader loader, int capacity) {
        this.loader = loader;
        this.capacity = capacity;
        this.items = new CachedResource[loader.Document.PageCount];
        this.order = new Queue<int>();
        this.pinned = new List<int>();
    }

    /// <summary>
    /// Renders a page on first use, trimming the oldest pages first once capacity pages are held.
    /// The page is pinned until the caller calls Unpin.
    /// </summary>
    internal CachedResource this[int index] {
        get {
            Monitor.Enter(this);
            try {
                if (this.items[index] == null) {
                    if (this.order.Count >= this.capacity) {
                        this.Trim();
                    }
                    this.items[index] = this.loader.Panel.Renderer.Render(index);
                    this.order.Enqueue(index);
                }
                if (!this.pinned.Contains(index)) {
                    this.pinned.Add(index);
                }
                return this.items[index];
            } finally {
                Monitor.Exit(this);
            }
        }
    }
}
