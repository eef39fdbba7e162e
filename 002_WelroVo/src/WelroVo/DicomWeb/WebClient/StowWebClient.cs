using System;

namespace WelroVo.DicomWeb.WebClient
{
    /// <summary>
    ///     Client for handling STOW-RS requests from a DICOMweb Server
    /// </summary>
    public partial class StowWebClient : DicomWebClient
    {
        /// <summary>
        ///     Creates a new instance of the STOW Web Client
        /// </summary>
        /// <param name="Destination">
        ///     Base address of request URLs
        /// </param>
        public StowWebClient(string Destination) : base(Destination)
        {
        }

        /// <summary>
        ///     Store WelroVo with STOW Web Client instance
        /// </summary>
        /// <param name="DataSets">
        ///     Data sets to store
        /// </param>
        /// <param name="Encoding">
        ///     Data set encoding to use
        /// </param>
        /// <param name="TransferSyntax">
        ///     Transfer syntax to use
        /// </param>
        /// <returns>
        ///     Response document from data set store operation
        /// </returns>
        public DicomDataSet Store(DicomDataSetCollection DataSets, DicomDataEncoding Encoding, String TransferSyntax)
        {
            // Blocks the calling thread on StoreAsync via Result, so the call returns only once
            // the upload completes. A failure inside the task surfaces as an AggregateException
            // wrapping the original error, not the error itself; callers catching specific
            // exception types must unwrap it.
            return StoreAsync(DataSets, Encoding, TransferSyntax).Result;
        }
    }
}
