using System;
using System.Drawing;
using System.Windows.Forms;

namespace ceTe.BelleTor.Viewer
{
    /// <summary>
    /// Dragging with the left button moves the page under the mouse.
    /// </summary>
    internal class PanningTool : CursorTool
    {
        private Point lastPoint;

        internal PanningTool(ViewerPanel viewerPanel) : base(viewerPanel)
        {
        }

        internal override void Activate()
        {
            Panel.Cursor = Cursors.Hand;
        }

        internal override void MouseDown(Point point, MouseButtons mouseButtons)
        {
            // The start point is recorded for any button.
            lastPoint = point;
        }

        internal override void MouseMove(Point point, MouseButtons mouseButtons)
        {
            // Only Left alone pans; with another button also held nothing moves.
            if (mouseButtons != MouseButtons.Left)
                return;
            // Moving the mouse 10 pixels right passes a width of −10.
            Panel.Pan(new Size(lastPoint.X - point.X, lastPoint.Y - point.Y));
            // Each move pans only by the step since the previous event.
            lastPoint = point;
        }

        internal override void MouseUp(Point point, MouseButtons mouseButtons)
        {
        }
    }

    /// <summary>
    /// Dragging with the left button spans the selection frame from where the button went down.
    /// </summary>
    internal class TextSelectionTool : CursorTool
    {
        private Point startPoint;

        internal TextSelectionTool(ViewerPanel viewerPanel) : base(viewerPanel)
        {
        }

        internal override void Activate()
        {
            Panel.Cursor = Cursors.IBeam;
        }

        internal override void MouseDown(Point point, MouseButtons mouseButtons)
        {
            startPoint = point;
            // Every press clears the selection, so a click without a drag leaves it empty.
            Panel.Selection = Rectangle.Empty;
        }

        internal override void MouseMove(Point point, MouseButtons mouseButtons)
        {
            // Min and Max keep the width and height non-negative when dragging up or left.
            if (mouseButtons == MouseButtons.Left)
                Panel.Selection = Rectangle.FromLTRB(Math.Min(startPoint.X, point.X), Math.Min(startPoint.Y, point.Y), Math.Max(startPoint.X, point.X), Math.Max(startPoint.Y, point.Y));
        }

        internal override void MouseUp(Point point, MouseButtons mouseButtons)
        {
        }
    }

    /// <summary>
    /// The mouse does nothing on the pages.
    /// </summary>
    internal class NoneTool : CursorTool
    {
        internal NoneTool(ViewerPanel viewerPanel) : base(viewerPanel)
        {
        }

        internal override void Activate()
        {
            Panel.Cursor = Cursors.Default;
        }

        internal override void MouseDown(Point point, MouseButtons mouseButtons)
        {
        }

        internal override void MouseMove(Point point, MouseButtons mouseButtons)
        {
        }

        internal override void MouseUp(Point point, MouseButtons mouseButtons)
        {
        }
    }
}
