using System.Linq;
using System;
using WelroVo.Internal;
using System.Security.Cryptography.X509Certificates;
using WelroVo.Delegates;
using WelroVo.Enums;


namespace WelroVo.DicomCodecs
{
    /// <summary>
    /// Provides the ability to configure decompression by WelroVo .NET from a JPIP server.
    /// </summary>
    public static class Jpip
    {
        static LogLevel logLevel;
        /// <summary>
        /// Set the log level to provide more information when debugging errors in JPIP servers.
        /// </summary>
        public static LogLevel LogLevel
        {
            get => logLevel;
            set => logLevel = value;
        }
        static X509Certificate2 clientCertificate;
        /// <summary>
        /// Set the client certificates that can be sent to the server to provide certificate based authentication.
        /// </summary>
        public static X509Certificate2 ClientCertificate
        {
            get => clientCertificate;
            set => clientCertificate = value;
        }
        static string jpipUriBase;
        /// <summary>
        /// Sets the JPIP server uri base that is used when generating the passed in DataSet's uri in the JPIP request.
        /// </summary>
        public static string JpipUriBase
        {
            get => jpipUriBase;
            set => jpipUriBase = value;
        }
        static int jpipThreads;
        /// <summary>
        /// The number of worker threads used in the JPIP decompression library.
        /// </summary>
        public static int JpipThreads
        {
            get => jpipThreads;
            set => jpipThreads = value;
        }
        /// <summary>
        /// Called if the library should lookup the JPIP server uri for a particular dataset.
        /// </summary>
        public static event GetUrlHandler GetUri;
        /// <summary>
        /// The library status has been updated.
        /// </summary>
        public static event StatusUpdateHandler StatusUpdate;
        internal static void RaiseStatusUpdate(DicomDataSet dataSet, PixelRequest request, ProgressiveStatus status)
        {
            // The null-conditional call means raising with no subscribers does nothing.
            StatusUpdate?.Invoke(dataSet, request, status);
        }
        /// <summary>
        /// A GetUri handler takes precedence over JpipUriBase, and only the first handler's return
        /// value is used if several are attached. With neither set, a DicomException with NoUriSet
        /// is thrown.
        /// </summary>
        internal static string ResolveUri(DicomDataSet dataSet)
        {
            if (GetUri != null)
                return GetUri.Invoke(dataSet);
            if (!string.IsNullOrEmpty(JpipUriBase))
                return JpipUriBase + (JpipUriBase.EndsWith("/") ? "" : "/") + dataSet.InstanceUID;
            throw new DicomException(DicomExceptionCode.NoUriSet);
        }
        static Jpip()
        {
            // The starting log level is read from the shared logger once, when the class is first
            // used; later changes to the logger are not picked up here.
            logLevel = Logger.get_Level();
            jpipUriBase = "";
            // Four worker threads unless the caller sets JpipThreads.
            jpipThreads = 4;
        }
    }
}
