using System;
using System.Runtime.InteropServices;


namespace ceTe.BelleTor.Viewer
{
    /// <summary>
    /// Provides data for the PrintingPage event.
    /// </summary>
    public class PagePrintingEventArgs : EventArgs
    {

        // Fields
        private PdfDocument document;
        private int pageIndex;
        private bool cancel;
        // Properties

        /// <summary>
        /// The active document in memory for the PdfViewer.
        /// </summary>
        /// <value>The active document for the PdfViewer.</value>
        public PdfDocument Document
        {
            get
            {
                return document;
            }
        }
        /// <summary>
        /// The current page number.
        /// </summary>
        /// <value>The number of the page that is in the process of printing.</value>
        public int PageNumber
        {
            get
            {
                // The stored index is zero-based, so the number reported is one-based: index 0
                // prints as page 1.
                return pageIndex + 1;
            }
        }

        /// <summary>
        /// Specifies whether or not the print job should be canceled.
        /// </summary>
        /// <value>
        /// 	<b>true</b> to cancel the print job; otherwise, <b>false</b>.
        /// </value>
        public bool CancelPrintingPage
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return cancel;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                // Set by an event handler to stop the printing of this page.
                cancel = value;
            }
        }
        // Methods
        internal PagePrintingEventArgs(PdfDocument document, int pageIndex)
        {
            this.document = document;
            // Kept zero-based; only PageNumber adds one.
            this.pageIndex = pageIndex;
        }
    }
}
