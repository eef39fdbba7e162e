/*
 * Serves JPEG 2000 image data from DICOM datasets over HTTP using JPIP. The constructor sets
 * default compression options, starts a timer that drops stale channel contexts, and starts a
 * background thread that accepts requests. Each accepted request is first passed to any
 * CheckRequest subscribers and then handled on the thread pool. A request with cnew=http opens a
 * channel: the GetDataSet handler supplies the dataset, PrepareJPIP builds a cache item, and the
 * item is stored under its CID so that later requests can find it through the cid query value. The
 * cache is shared by request threads and the timer callback, and every access locks the dictionary
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Internal;
using JpipCacheItem = WelroVo.Internal.JpipServerInternal.JpipCacheItem;

namespace WelroVo
{
	/// <summary>
	/// Serve images in a DicomDataset using JPIP.
	/// </summary>
	public class JpipServer : IDisposable
	{
		HttpListener m_Listener = new HttpListener();
		Timer m_Timer;
		private int m_Delay;

		/// <summary>
		/// The delay to be added to each response in milliseconds.
		/// </summary>
		public int Delay
		{
			get { return m_Delay; }
			set { m_Delay = value; }
		}
		/// <summary>
		/// Seconds since last access after which CheckTimeouts removes a context.
		/// </summary>
		private int cachelife = 60;
		WelroVo.DicomCodecs.Jpeg2000CompressionOptions m_Options;
		/// <summary>
		/// Channel contexts keyed by CID; lock this dictionary for every read or write because pool
		/// threads and the timer use it concurrently.
		/// </summary>
		Dictionary<string, JpipCacheItem> m_Cache = new Dictionary<string, JpipCacheItem>();
		/// <summary>
		/// The CompressionOptions to use for each DataSet.
		/// </summary>
		public WelroVo.DicomCodecs.Jpeg2000CompressionOptions Options
		{
			get { return m_Options; }
			set { m_Options = value; }
		}
		/// <summary>
		/// The maximum time in seconds a Jpip context will be cached.
		/// </summary>
		public int CacheLife
		{
			get { return cachelife; }
			set { cachelife = value; }
		}

		/// <summary>
		/// Delegate for fetching the dataset for a JPIP request.
		/// </summary>
		/// <param name="BaseUri">The path of the request after the first path segment.</param>
		/// <param name="FullUri">The full uri of the request.</param>
		/// <returns>The dataset holding the image to serve.</returns>
		public delegate DicomDataSet GetDataSetHandler(string BaseUri, Uri FullUri);

		CheckRequestHandler m_CheckRequest;
		GetDataSetHandler m_GetDataSet;

		/// <summary>
		/// Create the JpipServer.
		/// </summary>
		/// <param name="Address">The Http address to listen on. Must include the trailing /</param>
		public JpipServer(string Address)
		{
			// Defaults for new channels; PrepareJPIP hands each new cache item its own clone of
			// these options.
			m_Options = new WelroVo.DicomCodecs.Jpeg2000CompressionOptions();
			m_Options.Levels = 5;
			m_Options.Layers = 10;
			m_Options.PrecinctSize = 32;
			m_Options.ForJpip = true;
			m_Options.Rate = 1;
			// First sweep after 10 s, then every 10 s, so with CacheLife 60 a context last used at
			// time t is removed at the first sweep after t+60, which is at most about t+70.
			m_Timer = new Timer(CheckTimeouts, null, 10000, 10000);

			// HttpListener prefixes must end in '/', so Address needs the trailing slash.
			m_Listener.Prefixes.Add(Address);
			m_Listener.Start();
			Thread t = new Thread(ListenLoop);
			t.Start();
		}

		internal void ListenLoop()
		{
			HttpListenerContext l_Context = null;
			// As a background thread it does not keep the process alive.
			Thread.CurrentThread.IsBackground = true;
			while (true)
			{
				try
				{
					// Blocks until a request arrives; any exception, such as the one thrown after
					// Dispose closes the listener, ends the loop.
					l_Context = m_Listener.GetContext();
				}
				catch
				{
					break;
				}
				if (m_CheckRequest != null)
				{
					try
					{
						// A subscriber rejects a request by throwing: the client gets 400 with the
						// exception message, and the request is never queued.
						m_CheckRequest(l_Context);
					}
					catch (Exception e)
					{
						// Errors while writing the rejection are ignored so that the accept loop
						// keeps running.
						try
						{
							DicomLog.Log(new JpipLoggable(), LogLevel.L_ERROR, e.Message);
							l_Context.Response.StatusCode = 400;
							l_Context.Response.StatusDescription = e.Message;
							l_Context.Response.Close();
						}
						catch
						{ }
						continue;
					}
				}
				// Handled on the thread pool so a slow request does not hold up accepting the next
				// one.
				ThreadPool.QueueUserWorkItem(HandleRequest, l_Context);
			}
		}

		void CheckTimeouts(object state)
		{
			DateTime l_Check = DateTime.Now.AddSeconds(-CacheLife);
			// Keys are collected first because removing entries while enumerating the dictionary
			// would throw.
			List<string> l_Remove = new List<string>();
			lock (m_Cache)
			{
				foreach (KeyValuePair<string, JpipCacheItem> l_Item in m_Cache)
				{
					if (l_Item.Value.LastAccess < l_Check)
						l_Remove.Add(l_Item.Key);
				}
				foreach (string l_CID in l_Remove)
					m_Cache.Remove(l_CID);
			}
		}

		/// <summary>
		/// Event for checking JPIP file requests.
		/// </summary>
		public event CheckRequestHandler CheckRequest
		{
			// Lock-free subscribe: retries the CompareExchange until no other thread changed the
			// delegate between the read and the swap.
			add
			{
				CheckRequestHandler handler;
				CheckRequestHandler subscribedHandler;
				handler = m_CheckRequest;
				do
				{
					subscribedHandler = handler;
					handler = System.Threading.Interlocked.CompareExchange(ref m_CheckRequest, subscribedHandler + value, subscribedHandler);
				} while (handler != subscribedHandler);
			}
			remove
			{
				CheckRequestHandler handler;
				CheckRequestHandler subscribedHandler;
				handler = m_CheckRequest;
				do
				{
					subscribedHandler = handler;
					handler = System.Threading.Interlocked.CompareExchange(ref m_CheckRequest, subscribedHandler - value, subscribedHandler);
				} while (handler != subscribedHandler);
			}
		}

		/// <summary>
		/// Event for fetching datasets from JPIP requests.
		/// </summary>
		/// <remarks>
		/// An instance of this delegate must be passed to the JpipServer before it will work.
		/// </remarks>
		public event GetDataSetHandler GetDataSet
		{
			add
			{
				GetDataSetHandler handler;
				GetDataSetHandler subscribedHandler;
				handler = m_GetDataSet;
				do
				{
					subscribedHandler = handler;
					handler = System.Threading.Interlocked.CompareExchange(ref m_GetDataSet, subscribedHandler + value, subscribedHandler);
				} while (handler != subscribedHandler);
			}
			remove
			{
				GetDataSetHandler handler;
				GetDataSetHandler subscribedHandler;
				handler = m_GetDataSet;
				do
				{
					subscribedHandler = handler;
					handler = System.Threading.Interlocked.CompareExchange(ref m_GetDataSet, subscribedHandler - value, subscribedHandler);
				} while (handler != subscribedHandler);
			}
		}

		/// <summary>
		/// Overload used by QueueUserWorkItem; it swallows exceptions because an unhandled
		/// exception on a pool thread would end the process.
		/// </summary>
		internal void HandleRequest(object state)
		{
			try
			{
				HandleRequest(state as HttpListenerContext);
			}
			catch
			{ }
		}

		internal void HandleRequest(HttpListenerContext context)
		{
			JpipCacheItem l_Context;
			JpipLoggable l_Loggable = new JpipLoggable();
			DicomLog.Log(l_Loggable, LogLevel.L_JPIP, context.Request.RawUrl + " from " + context.Request.RemoteEndPoint.ToString());
			System.Nullable<Size> l_FSize = new Nullable<Size>();
			System.Nullable<Size> l_RSize = new Nullable<Size>();
			System.Nullable<Point> l_ROffset = new Nullable<Point>();
			System.Nullable<int> l_Len = new Nullable<int>();
			System.Collections.Generic.List<int> l_ModelIndexes = null;
			try
			{
				// Artificial per-response delay in milliseconds; 0 skips it.
				if (Delay != 0)
					Thread.Sleep(Delay);

				//  is it a channel request??? cnew=http
				if (context.Request.QueryString["cnew"] == "http")
				{
					if (m_GetDataSet == null)
						throw new DicomException(999, "No GetDataSet event defined");

					Uri l_Url = context.Request.Url;
					// BaseUri is the path after the first segment: for "/jpip/a/b" the next '/'
					// after index 2 is at 5, giving "a/b".
					DicomDataSet l_Dataset = m_GetDataSet(
						l_Url.LocalPath.Substring(l_Url.LocalPath.IndexOf('/', 2) + 1),
						l_Url);

					l_Context = PrepareJPIP(l_Dataset, context);

					Dictionary<string, JpipCacheItem> l_Cache = m_Cache;

					lock (l_Cache)
					{
						// A duplicate CID makes Add throw, which becomes a 400 response.
						m_Cache.Add(l_Context.CID, l_Context);
					}

					//  Channel headers
					context.Response.AddHeader("JPIP-cnew", "cid=" + l_Context.CID + ",path=jpip,transport=http");
				}
				else
				{
					Dictionary<string, JpipCacheItem> l_Cache = m_Cache;

					lock (l_Cache)
					{
						// A missing or unknown cid makes the lookup throw, so the request ends
						// with 400.
						l_Context = m_Cache[context.Request.QueryString["cid"]];
					}
				}

				//  Response headers
				if (context.Request.QueryString["tid"] == "0")
					context.Response.AddHeader("JPIP-tid", "???"); //  Task ID
				context.Response.ContentType = "image/jpp-stream";

				if (context.Request.QueryString["rsiz"] != null)
				{
					// Value is "width,height"; rsiz=640,480 gives Size(640, 480).
					l_RSize = new Nullable<Size>(new Size(Int(context, "rsiz", 0), Int(context, "rsiz", 1)));
				}
				if (context.Request.QueryString["fsiz"] != null)
				{
					l_FSize = new Nullable<Size>(new Size(Int(context, "fsiz", 0), Int(context, "fsiz", 1)));
				}
				if (context.Request.QueryString["roff"] != null)
				{
					l_ROffset = new Nullable<Point>(new Point(Int(context, "roff", 0), Int(context, "roff", 1)));
				}
				if (context.Request.QueryString["len"] != null)
				{
					l_Len = int.Parse(context.Request.QueryString["len"]);
				}

				if (context.Request.QueryString["model"] != null)
				{
					// Only parts starting with P are used; "P3:7" sets Cache[3] = 7, "P3:x" sets
					// Cache[3] = 0 because a failed TryParse yields 0, and "P3" has no second
					// element, so it throws and is skipped.
					string[] modelparts = context.Request.QueryString["model"].Split(new Char[] { ',' });
					for (int l_Scan = 0; l_Scan < modelparts.Length; ++l_Scan)
					{
						string part = modelparts[l_Scan];
						if (part.StartsWith("P"))
						{//  P<start>:<stop>
							int start;
							int stop = int.MaxValue;
							try
							{
								string[] startstop = part.Substring(1).Split(new Char[] { ':' });
								if (int.TryParse(startstop[0], out start))
								{
									int.TryParse(startstop[1], out stop);
									l_Context.Cache[start] = stop;
								}
							}
							catch
							{
								continue;
							}
						}
					}
				}

				// Response headers describing the region are sent only when a frame or region size
				// was requested.
				if (l_FSize.HasValue || l_RSize.HasValue)
				{
					context.Response.AddHeader("JPIP-roff", "0,0");
					if (l_RSize.HasValue)
						context.Response.AddHeader("JPIP-rsiz", context.Request.QueryString["rsiz"]);
					context.Response.AddHeader("JPIP-stream", "0,<0:0>0");
					context.Response.AddHeader("JPIP-context", "jpxl<0>=0");
				}

				// The response is built in memory first, so its full length is known before
				// writing and logging.
				System.IO.MemoryStream ms = new MemoryStream();

				l_Context.GetData(ms, l_FSize, l_ROffset, l_RSize, l_Len, l_ModelIndexes);

				context.Response.OutputStream.Write(ms.ToArray(), 0, (int)ms.Length);
				DicomLog.Log(l_Loggable, LogLevel.L_JPIP, "Done - " + ms.Length.ToString() + " bytes");
			}
			catch (FileNotFoundException fnf)
			{
				// Missing source files give 404; all other failures give 400.
				context.Response.StatusCode = 404;
				context.Response.StatusDescription = fnf.Message;
				DicomLog.Log(l_Loggable, LogLevel.L_ERROR, fnf.Message);
			}
			catch (Exception e)
			{
				context.Response.StatusCode = 400;
				context.Response.StatusDescription = e.Message;
				DicomLog.Log(l_Loggable, LogLevel.L_ERROR, e.Message);
			}
			finally
			{
				// Runs on success and on failure, so every request's response is closed.
				context.Response.Close();
			}
		}

		/// <summary>
		/// Returns the index-th comma-separated integer of a query value; a missing element or a
		/// non-numeric value throws, which HandleRequest turns into a 400 response.
		/// </summary>
		internal int Int(HttpListenerContext context, string name, int index)
		{
			return int.Parse(context.Request.QueryString[name].Split(new char[] { ',' })[index]);
		}

		internal JpipCacheItem PrepareJPIP(DicomDataSet dataSet, HttpListenerContext context)
		{
			// The stream query value is required; if it is missing or not numeric, int.Parse
			// throws and channel creation fails with 400.
			JpipCacheItem l_Item = new JpipCacheItem(
					int.Parse(context.Request.QueryString["stream"]),
					dataSet,
					this.Options.Clone() as WelroVo.DicomCodecs.Jpeg2000CompressionOptions);
			JpipServerInternal.PrepareJPIP(dataSet, l_Item, m_Options);
			return l_Item;
		}

		/// <summary>
		/// Close the current server. The server can no longer be used after this method.
		/// </summary>
		public void Dispose()
		{
			// Closing the listener makes the blocked GetContext call throw, which stops
			// ListenLoop.
			m_Listener.Close();
		}

		/// <summary>
		/// Log source for JPIP messages; each instance is named JS1, JS2 and so on from a shared
		/// counter, Id is always 0, and its level follows the Jpip codec's LogLevel.
		/// </summary>
		internal class JpipLoggable : Loggable
		{
			static int m_LoggableCount;

			string m_Name;

			public int Id
			{
				get { return 0; }
			}

			public string Name
			{
				get { return m_Name; }
			}

			public LogLevel FileLogLevel
			{
				get { return WelroVo.DicomCodecs.Jpip.LogLevel; }
			}

			internal JpipLoggable()
			{
				// Interlocked keeps names unique when several pool threads create loggables at
				// once.
				m_Name = "JS" + Interlocked.Increment(ref m_LoggableCount).ToString();
			}
		}
	}
}
