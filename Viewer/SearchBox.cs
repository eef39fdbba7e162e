/*
 * Tool-strip text box named "SearchTextBox" that keeps its ViewerPanel. If construction throws, it
 * disposes itself and rethrows the exception.
 */
using System.Resources;
using System.Windows.Forms;

namespace ceTe.BelleTor.Viewer
{
    internal class SearchBox : ToolStripTextBox
    {
        internal ViewerPanel viewerPanel;

        internal SearchBox(ViewerPanel viewerPanel)
        {
            try
            {
                this.viewerPanel = viewerPanel;
                this.Name = "SearchTextBox";
            }
            catch
            {
                base.Dispose(true);
                throw;
            }
        }
    }
}
