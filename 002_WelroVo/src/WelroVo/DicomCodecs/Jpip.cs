/*
 * Holds process-wide JPIP settings and callbacks as static state: log level, client certificate,
 * base URI, thread count, and the GetUri and StatusUpdate events. ResolveInstanceUri turns a data
 * set into the address to fetch. It prefers a GetUri subscriber and otherwise appends the instance
 * UID to JpipUriBase. RaiseStatusUpdate passes progress to StatusUpdate subscribers. The event
 * accessors update their delegate fields without locks, retrying until their change lands, so
 * concurrent subscriptions are not lost.
 */
using WelroVo.Enums;
using WelroVo.Internal;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using WelroVo.Delegates;

namespace WelroVo.DicomCodecs
{
	public static class Jpip
	{
		private static LogLevel logLevelBew;

		public static LogLevel LogLevel
		{
			get
			{
				return logLevelBew;
			}
			set
			{
				logLevelBew = value;
			}
		}

		public static X509Certificate2 ClientCertificate
		{
			get;
			set;
		}

		public static string JpipUriBase
		{
			get;
			set;
		}


		/// <summary>
		/// Number of multithreaded connections for JPIP. Default is 4
		/// </summary>
		public static int JpipThreads
		{
			get;
			set;
		}

		private static GetUrlHandler getUriBew;
		private static StatusUpdateHandler statusUpdateBew;

		/// <summary>
		/// Defaults are the logger's default level, an empty base URI and 4 threads; the empty base
		/// URI makes ResolveInstanceUri throw unless a GetUri handler is attached.
		/// </summary>
		static Jpip()
		{
			logLevelBew = Logger.DefaultLevel;
			JpipUriBase = "";
			JpipThreads = 4;
		}

		/// <summary>
		/// Provides the a callback method to allow per-session filtering of the download URL. 
		/// This is useful when different sessions have access to the same StudyInstanceUIDs, but access to different data sets
		/// </summary>
		public static event GetUrlHandler GetUri
		{
			add
			{
				// Compare-and-swap loop: combine onto a snapshot and retry if another thread
				// changed the field in between, so no concurrent subscription is dropped.
				GetUrlHandler obj = getUriBew;
				while (true)
				{
					GetUrlHandler getUrlHandler = obj;
					GetUrlHandler value2 = (GetUrlHandler)Delegate.Combine(getUrlHandler, value);
					obj = System.Threading.Interlocked.CompareExchange(ref getUriBew, value2, getUrlHandler);
					if (obj == getUrlHandler)
					{
						break;
					}
				}
			}
			remove
			{
				// Same retry loop as add, using Delegate.Remove.
				GetUrlHandler getUriBew2 = Jpip.getUriBew;
				while (true)
                {
                    GetUrlHandler getUriBew3 = getUriBew2;
                    GetUrlHandler value2 = (GetUrlHandler)Delegate.Remove(getUriBew3, value);
                    getUriBew2 = System.Threading.Interlocked.CompareExchange(ref Jpip.getUriBew, value2, getUriBew3);
					if (getUriBew2 == getUriBew3)
					{
						break;
					}
				}
			}
		}

		public static event StatusUpdateHandler StatusUpdate
		{
			add
			{
				StatusUpdateHandler statusUpdateHandler2;
				StatusUpdateHandler statusUpdateHandler = statusUpdateBew;
				while (true)
				{
					statusUpdateHandler2 = statusUpdateHandler;
					StatusUpdateHandler statusUpdateBew2 = (StatusUpdateHandler)Delegate.Combine(statusUpdateHandler2, value);
					statusUpdateHandler = System.Threading.Interlocked.CompareExchange(ref statusUpdateBew, statusUpdateBew2, statusUpdateHandler2);
					if (object.ReferenceEquals(statusUpdateHandler, statusUpdateHandler2))
					{
						break;
					}
				}
			}
			remove
			{
				StatusUpdateHandler statusUpdateHandler2;
				StatusUpdateHandler statusUpdateHandler = statusUpdateBew;
				while (true)
				{
					statusUpdateHandler2 = statusUpdateHandler;
					StatusUpdateHandler value2 = (StatusUpdateHandler)Delegate.Remove(statusUpdateHandler2, value);
					statusUpdateHandler = System.Threading.Interlocked.CompareExchange(ref statusUpdateBew, value2, statusUpdateHandler2);
					if (object.ReferenceEquals(statusUpdateHandler, statusUpdateHandler2))
					{
						break;
					}
				}
			}
		}

		/// <summary>
		/// Does nothing when there are no subscribers.
		/// </summary>
		internal static void RaiseStatusUpdate(DicomDataSet affectedDataSet, PixelRequest requestedRegions, ProgressiveStatus status)
		{
			if (statusUpdateBew != null)
			{
				statusUpdateBew(affectedDataSet, requestedRegions, status);
			}
		}

		internal static string ResolveInstanceUri(DicomDataSet requester)
		{
			// A subscriber overrides JpipUriBase entirely; with several subscribers, the last
			// one's return value is used.
			if (getUriBew != null)
			{
				return getUriBew(requester);
			}
			if (string.IsNullOrEmpty(JpipUriBase))
			{
				throw new DicomException(552);
			}
			// Adds a slash only when missing: base "root" or "root/" with UID 1.2.3 both give
			// "root/1.2.3".
			return JpipUriBase + (JpipUriBase.EndsWith("/") ? "" : "/") + requester.InstanceUID;
		}
	}
}
