using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace WelroVo.DicomCodecs
{
    /// <summary>
    /// Settings for jpip image retrieval
    /// </summary>
    public static class Jpip
    {
        /// <summary>
        /// The initial level is read once from Logger when the class is first used; later
        /// changes to the Logger level are not picked up here.
        /// </summary>
        private static Enums.LogLevel logLevel = Logger.DefaultLevel;
        /// <summary>
        /// Loglevel for jpip connections
        /// </summary>
        public static Enums.LogLevel LogLevel
        {
            get { return logLevel; }
            set { logLevel = value; }
        }

        /// <summary>
        /// Null means no client certificate is configured.
        /// </summary>
        private static X509Certificate2 clientCertificate = null;
        /// <summary>
        /// CLient certificate to use in the jpip connection
        /// </summary>
        public static X509Certificate2 ClientCertificate
        {
            get { return clientCertificate; }
            set { clientCertificate = value; }
        }

        /// <summary>
        /// Empty by default, so BuildUri throws unless this is set or a GetUri handler is attached.
        /// </summary>
        private static string jpipUriBase = "";
        public static string JpipUriBase
        {
            get { return jpipUriBase; }
            set { jpipUriBase = value; }
        }

        /// <summary>
        /// Stored as given; no range check is applied, so zero or negative values reach the
        /// connection unchanged.
        /// </summary>
        private static int jpipThreads = 4;
        /// <summary>
        /// Number of thread to use in the jpip connection. Defalt value is 4.
        /// </summary>
        public static int JpipThreads
        {
            get { return jpipThreads; }
            set { jpipThreads = value; }
        }

        /// <summary>
        /// When several handlers are combined, invoking the delegate returns only the last
        /// handler's URL.
        /// </summary>
        private static Delegates.GetUrlHandler getUri = null;
        /// <summary>
        /// If set, the url to use for retrieving the jpip data. If null, the JpipUriBase will be concatenated
        /// with the value of the SopInstanceUid element to form the final URL
        /// </summary>
        public static event Delegates.GetUrlHandler GetUri
        {
            add { getUri = (Delegates.GetUrlHandler)Delegate.Combine(getUri, value); }
            remove { getUri = (Delegates.GetUrlHandler)Delegate.Remove(getUri, value); }
        }

        private static Delegates.StatusUpdateHandler statusUpdate = null;
        /// <summary>
        /// Handler called with status updates when apart of the image is available during jpip retrieval
        /// </summary>
        public static event Delegates.StatusUpdateHandler StatusUpdate
        {
            add { statusUpdate = (Delegates.StatusUpdateHandler)Delegate.Combine(statusUpdate, value); }
            remove { statusUpdate = (Delegates.StatusUpdateHandler)Delegate.Remove(statusUpdate, value); }
        }

        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        internal static void RaiseStatusUpdate(DicomDataSet ds, Internal.PixelRequest request, Enums.ProgressiveStatus status)
        {
            if(statusUpdate != null)
                statusUpdate(ds, request, status);
        }

        internal static string BuildUri(DicomDataSet ds)
        {
            if(getUri != null)
                return getUri(ds);
            else if(jpipUriBase == null || jpipUriBase == "")
                throw new DicomException(552);
            else if(jpipUriBase.EndsWith("/"))
                return jpipUriBase + ds.InstanceUID;
            else
                return jpipUriBase + "/" + ds.InstanceUID;
        }
    }
}
