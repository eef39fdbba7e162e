/*
 * Holds process-wide JPIP settings in static fields: log level, client certificate, a base URI, a
 * thread count and two events. BuildInstanceUri turns a data set into a JPIP address: a non-empty
 * JpipUriBase takes priority, then the GetUri handlers, and with neither it throws. The static
 * constructor sets the defaults before first use, with an empty base and 4 threads, so callers
 * must either set JpipUriBase or subscribe to GetUri. Both events add and remove handlers with a
 * compare-exchange retry loop rather than a lock, so subscriptions from concurrent threads are not
 * lost. StatusUpdate is raised through RaiseStatusUpdate.
 */
using System;
using WelroVo;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using WelroVo.Delegates;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo.DicomCodecs;

public static class Jpip
{
    /// <summary>
    /// Starts from Logger.CurrentLevel() when the type is initialised.
    /// </summary>
    private static LogLevel logLevel;

    public static LogLevel LogLevel
    {
        get
        {
            return logLevel;
        }
        set
        {
            logLevel = value;
        }
    }

    private static X509Certificate2 clientCertificate;

    /// <summary>
    /// Gets or sets the client certificate.
    /// </summary>
    /// <value>
    /// The client certificate.
    /// </value>
    public static X509Certificate2 ClientCertificate
    {
        get
        {
            return clientCertificate;
        }
        set
        {
            clientCertificate = value;
        }
    }

    /// <summary>
    /// Empty by default, which sends BuildInstanceUri to the GetUri handlers.
    /// </summary>
    private static string jpipUriBase;

    /// <summary>
    /// Gets or sets the Jpip uri base.
    /// </summary>
    /// <value>The Jpip uri base.</value>
    public static string JpipUriBase
    {
        get
        {
            return jpipUriBase;
        }
        set
        {
            jpipUriBase = value;
        }
    }

    /// <summary>
    /// Defaults to 4; the setter accepts any value without a range check.
    /// </summary>
    private static int jpipThreads;

    /// <summary>
    /// Gets or sets the number of threads to use when using Jpip compression.
    /// </summary>
    /// <value>
    /// The jpip threads.
    /// </value>
    public static int JpipThreads
    {
        get
        {
            return jpipThreads;
        }
        set
        {
            jpipThreads = value;
        }
    }

    /// <summary>
    /// The multicast delegate behind GetUri; it is null while no handler is subscribed.
    /// </summary>
    private static GetUrlHandler getUri;

    /// <summary>
    /// Passes the dataset to the delegate and expects the delegate to determine what jpip stream to use and
    /// return the jpip-url.
    /// </summary>
    public static event GetUrlHandler GetUri
    {
        // Reads the current list, combines the new handler into it and publishes the result only
        // if the field still holds the list it read. If another thread changed the field in
        // between, the loop retries with the new list.
        add
        {
            GetUrlHandler getUrlHandler = null;
            GetUrlHandler getUrlHandler2;
            do
            {
                getUrlHandler2 = getUri;
                getUrlHandler = getUrlHandler2;
                getUrlHandler2 = Interlocked.CompareExchange(ref getUri, (GetUrlHandler)Delegate.Combine(getUrlHandler, value),
                    getUrlHandler);
            } while (getUrlHandler2 != getUrlHandler);
        }
        // Same retry loop as add; removing a handler that was never added leaves the list
        // unchanged.
        remove
        {
            GetUrlHandler getUrlHandler = null;
            GetUrlHandler getUrlHandler2;
            do
            {
                getUrlHandler2 = getUri;
                getUrlHandler = getUrlHandler2;
                getUrlHandler2 = Interlocked.CompareExchange(ref getUri,
                    (GetUrlHandler)Delegate.Remove(getUrlHandler, value), getUrlHandler);
            } while (getUrlHandler2 != getUrlHandler);
        }
    }

    /// <summary>The status update event.</summary>
    private static StatusUpdateHandler statusUpdate;

    /// <summary>The status update event.</summary>
    public static event StatusUpdateHandler StatusUpdate
    {
        add
        {
            StatusUpdateHandler statusUpdateHandler = null;
            StatusUpdateHandler statusUpdateHandler2;
            do
            {
                statusUpdateHandler2 = statusUpdate;
                statusUpdateHandler = statusUpdateHandler2;
                statusUpdateHandler2 = Interlocked.CompareExchange(ref statusUpdate,
                    (StatusUpdateHandler)Delegate.Combine(statusUpdateHandler, value), statusUpdateHandler);
            } while (statusUpdateHandler2 != statusUpdateHandler);
        }
        remove
        {
            StatusUpdateHandler statusUpdateHandler = null;
            StatusUpdateHandler statusUpdateHandler2;
            do
            {
                statusUpdateHandler2 = statusUpdate;
                statusUpdateHandler = statusUpdateHandler2;
                statusUpdateHandler2 = Interlocked.CompareExchange(ref statusUpdate,
                    (StatusUpdateHandler)Delegate.Remove(statusUpdateHandler, value), statusUpdateHandler);
            } while (statusUpdateHandler2 != statusUpdateHandler);
        }
    }

    /// <summary>Called when [status update].</summary>
    internal static void RaiseStatusUpdate(DicomDataSet dataSet, PixelRequest request, ProgressiveStatus status)
    {
        // The null-conditional call reads the field once, so with no subscribers nothing is raised
        // and no exception occurs.
        statusUpdate?.Invoke(dataSet, request, status);
    }

    /// <summary>Gets the jpip URI.</summary>
    internal static string BuildInstanceUri(DicomDataSet dataSet)
    {
        // A slash is inserted only when missing: a base of "jpip" and UID "1.2.3" give
        // "jpip/1.2.3", and "jpip/" gives the same result.
        if (!string.IsNullOrEmpty(JpipUriBase))
        {
            return JpipUriBase + (JpipUriBase.EndsWith("/") ? "" : "/") + dataSet.InstanceUID;
        }
        if (getUri == null)
        {
            // Thrown with code 552 when neither a base URI nor a GetUri handler is available.
            throw new DicomException(552);
        }
        // With several handlers subscribed, invoking the multicast delegate returns the last
        // handler's result.
        return getUri(dataSet);
    }

    /// <summary>
    /// Runs once, before the first access to any member, so every getter already sees its default.
    /// </summary>
    static Jpip()
    {
        logLevel = Logger.CurrentLevel();
        jpipUriBase = "";
        jpipThreads = 4;
    }
}
