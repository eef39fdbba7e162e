namespace ceTe.BelleTor.Viewer
{
    internal partial class PageLoader
    {
        /// <summary>
        /// Sets up the engine for the document: the panel's renderer, the text layer, and a cache
        /// of at most 8 rendered pages.
        /// </summary>
        private void Initialize()
        {
            syncRoot = new object();
            _viewer = _panel.Viewer;
            _panel.Renderer = new PageRenderer(_document);
            _textLayer = new TextLayer(_document);
            _resourceCache = new ResourceCache(this, 8);
        }

        private void ReleaseResources()
        {
            _resourceCache.Dispose();
        }
    }
}
