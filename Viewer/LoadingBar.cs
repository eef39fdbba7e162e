/*
 * Builds a small fixed-size strip that holds a progress bar, a close button and an auto-sized
 * status label, laid out in code. Other code reaches the bar and the label through Progress and
 * StatusLabel. A click on the button runs CloseBar, and any exception from it goes to the owning
 * viewer's HandleException. Disposing with disposing true unhooks that click handler before the
 * base control is disposed.
 */
using System;
using System.Resources;
using System.Reflection;
using System.Drawing;
using System.Windows.Forms;

namespace ceTe.BelleTor.Viewer
{
    internal partial class LoadingBar : Control
    {
        private ProgressBar progressBar;
        private Button closeButton;
        private Label statusLabel;
        private ResourceManager _rscManager;
        private PdfViewer _viewer;

        internal LoadingBar(PdfViewer viewer)
        {
            try
            {
                _viewer = viewer;
                InitializeComponent();
            }
            catch
            {
                // If building the child controls throws, what was already created is released
                // before the exception reaches the caller.
                base.Dispose(true);
                throw;
            }
        }

        private void OnCloseClick(object s, EventArgs e)
        {
            try
            {
                CloseBar();
            }
            catch (Exception ex)
            {
                PdfViewer owner = _viewer;
                if (owner != null)
                {
                    owner.HandleException(ex);
                }
            }
        }

        internal ProgressBar Progress { get { return progressBar; } }
        internal Label StatusLabel { get { return statusLabel; } }

        private void DetachEvents()
        {
            if (closeButton != null)
            {
                closeButton.Click -= OnCloseClick;
            }
        }

        /// <summary>
        /// Positions come from the height of 50. Height / 4 is 12, so the progress bar sits at y 14
        /// and ends at y 24. The close button sits at x 284 (the bar's right edge of 274 plus 10)
        /// and y 12. The label sits at y 26, two pixels below the bar.
        /// </summary>
        private void InitializeComponent()
        {
            Size = new Size(310, 50);
            _rscManager = new ResourceManager("ceTe.BelleTor.Viewer.ViewerForNET", Assembly.GetExecutingAssembly());
            BackColor = Color.FromArgb(0, 0, 0);

            progressBar = new ProgressBar();
            progressBar.Size = new Size(270, 10);
            progressBar.BackColor = Color.FromArgb(67, 67, 67);
            progressBar.ForeColor = Color.FromArgb(141, 209, 255);
            progressBar.Style = ProgressBarStyle.Continuous;
            progressBar.Location = new Point(4, Height / 4 + 2);

            closeButton = new Button();
            closeButton.Size = new Size(20, 20);
            closeButton.FlatStyle = FlatStyle.Popup;
            closeButton.Location = new Point(progressBar.Right + 10, Height / 4);
            closeButton.Click += new EventHandler(this.OnCloseClick);
            closeButton.Image = (Image)_rscManager.GetObject("CloseBar");

            Label label = new Label();
            statusLabel = label;
            label.AutoSize = true;
            statusLabel.Location = new Point(4, progressBar.Bottom + 2);
            statusLabel.ForeColor = Color.White;

            Controls.Add(progressBar);
            Controls.Add(closeButton);
            Controls.Add(statusLabel);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DetachEvents();
                }
                finally
                {
                    // The finally block makes sure the base control is disposed even when
                    // detaching the handler throws.
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
}
