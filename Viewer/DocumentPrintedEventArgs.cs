using System;

namespace ceTe.BelleTor.Viewer {
    /// <summary>
    /// Provides data for the DocumentPrinted event.
    /// </summary>
    public class DocumentPrintedEventArgs : EventArgs {
        // Fields
        private PdfDocument document;
        // Properties

        /// <summary>
        /// The active document in memory for the PdfViewer.
        /// </summary>
        /// <value>
        /// The active document for the PdfViewer.
        /// </value>
        public PdfDocument Document {
            get {
                // Returns the document passed to the constructor; it cannot be changed afterwards.
                return document;
            }
        }
        // Methods
        internal DocumentPrintedEventArgs(PdfDocument document) {
            // The document is stored as given; null is not checked.
            this.document = document;
        }
    }
}
