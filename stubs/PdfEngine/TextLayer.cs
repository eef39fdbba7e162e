// Stand-in for the PDF engine's text layer: the stand-in engine extracts no text from the pages,
// so a search finds nothing.
namespace ceTe.BelleTor.Viewer
{
    internal class TextLayer
    {
        private PdfDocument document;

        internal TextLayer(PdfDocument document)
        {
            this.document = document;
        }

        /// <summary>
        /// Tells whether the page holds the text; the stand-in has no text to match.
        /// </summary>
        internal bool Find(int pageIndex, string text, MatchOptions options)
        {
            return false;
        }
    }
}
