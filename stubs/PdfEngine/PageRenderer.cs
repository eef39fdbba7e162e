// Stand-in for the PDF engine's rasteriser: every page is rendered as a blank white page of its
// size; the engine's drawing of the page content is not rebuilt.
using System;
using System.Drawing;

namespace ceTe.BelleTor.Viewer
{
    internal class PageRenderer
    {
        private PdfDocument document;

        internal PageRenderer(PdfDocument document)
        {
            this.document = document;
        }

        /// <summary>
        /// Renders the page at one pixel per point.
        /// </summary>
        internal CachedResource Render(int index)
        {
            SizeF size = document.GetPageSize(index);
            Bitmap bitmap = new Bitmap(Math.Max(1, (int)size.Width), Math.Max(1, (int)size.Height));
            using (Graphics graphics = Graphics.FromImage(bitmap))
                graphics.Clear(Color.White);
            return new CachedResource(bitmap);
        }
    }
}
