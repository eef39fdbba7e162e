using System.ComponentModel;

namespace ceTe.BelleTor.Viewer
{
    internal partial class LoadingBar
    {
        /// <summary>
        /// Hides the bar and cancels a search that is still running.
        /// </summary>
        private void CloseBar()
        {
            Visible = false;
            BackgroundWorker worker = _viewer.Panel.SearchWorker;
            if (worker != null && worker.IsBusy)
                worker.CancelAsync();
        }
    }
}
