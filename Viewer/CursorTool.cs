/*
 * Base for the viewer's mouse tools. Each subclass keeps the ViewerPanel it was built with, which
 * it reaches through Panel, and handles being activated and the mouse going down, moving and
 * coming up.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ceTe.BelleTor.Viewer
{
    internal abstract class CursorTool
    {
        private ViewerPanel viewerPanel;

        internal CursorTool(ViewerPanel viewerPanel)
        {
            this.viewerPanel = viewerPanel;
        }

        internal abstract void Activate();
        internal abstract void MouseDown(Point point, MouseButtons mouseButtons);
        internal abstract void MouseMove(Point point, MouseButtons mouseButtons);
        internal abstract void MouseUp(Point point, MouseButtons mouseButtons);

        protected ViewerPanel Panel
        {
            get { return viewerPanel; }
        }
    }
}
