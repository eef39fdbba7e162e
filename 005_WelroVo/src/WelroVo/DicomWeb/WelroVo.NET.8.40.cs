/*
 * Exposes DICOMweb STOW, QIDO and WADO endpoints by registering ASP.NET Web API routes on a
 * caller's HttpConfiguration, and raises one event per service. Each server adds itself to a
 * static weak-reference list when constructed and puts its list index into every route's defaults,
 * so GetInstance can turn the index in the route values back into the server. Configure must run
 * before requests are served. It sets the WADO base URI used by STOW and builds the bulk-data
 * helper that GetBulkDataUri relies on.
 */
using System;
using System.Web.Http;
using System.Web.Http.SelfHost;
using WelroVo.DicomWeb.Delegates;

namespace WelroVo.DicomWeb
{
	public class DicomWebServer
	{
		/// <summary>
		/// The list only grows, so an index once handed out keeps pointing at the same slot. Weak
		/// references let a server be garbage-collected, after which its slot has no target.
		/// </summary>
		private static System.Collections.Generic.List<WeakReference<DicomWebServer>> instances;

		private int instanceIndex;

		private string wadoBaseUri;

		internal dm bulkData;

		public DicomWebServer()
		{
			lock (instances)
			{
				// The index is the server's position in the list, so the first server gets 0 and
				// the second gets 1. Reading Count and adding inside one lock stops two concurrent
				// constructors from getting the same index.
				this.instanceIndex = instances.Count;
				instances.Add(new WeakReference<DicomWebServer>(this));
			}
		}

		internal static DicomWebServer GetInstance(int index)
		{
			DicomWebServer server;
			// Returns null when the server has been collected. An index outside the list throws
			// ArgumentOutOfRangeException.
			instances[index].TryGetTarget(out server);
			return server;
		}

		public void Configure(HttpConfiguration Configuration, string BaseUri, string StowPrefix, string QidoPrefix, string WadoPrefix, string BulkPrefix)
		{
			if (!string.IsNullOrEmpty(StowPrefix))
			{
				this.ConfigureStow(Configuration, StowPrefix, BaseUri + "/" + WadoPrefix);
			}
			if (!string.IsNullOrEmpty(QidoPrefix))
			{
				this.ConfigureQido(Configuration, QidoPrefix);
			}
			if (!string.IsNullOrEmpty(WadoPrefix))
			{
				this.ConfigureWado(Configuration, WadoPrefix, BulkPrefix, BaseUri + "/" + BulkPrefix);
			}
		}

		public event StowReceivedDelegate StowReceived;

		internal string WadoBaseUri
		{
			get
			{
				return this.wadoBaseUri;
			}
			set
			{
				this.wadoBaseUri = value;
			}
		}

		internal void OnStowReceived(StowEventArgs args)
		{
			// With no subscribers the event is null, and the call does nothing.
			this.StowReceived?.Invoke(args);
		}

		internal void ConfigureStow(HttpConfiguration configuration, string prefix, string wadoUri)
		{
			// Only the self-hosted configuration has this size cap. Raising it to int.MaxValue
			// lets large uploads through, while other hosts keep their own limits.
			if (configuration is HttpSelfHostConfiguration)
			{
				(configuration as HttpSelfHostConfiguration).MaxReceivedMessageSize = int.MaxValue;
			}
			this.WadoBaseUri = wadoUri;
			// Because studyuid is optional, both prefix/studies and prefix/studies/{uid} reach the
			// stow controller.
			configuration.Routes.MapHttpRoute("Stow", prefix + "/studies/{studyuid}", (object)new
			{
				controller = "stow",
				instance = this.instanceIndex,
				studyuid = RouteParameter.Optional
			});
		}

		internal string GetBulkDataUri(SequencePath path)
		{
			// bulkData is assigned only in ConfigureWado. This call therefore needs Configure to
			// have run with a non-empty WadoPrefix; otherwise bulkData is null and the call
			// throws.
			return this.bulkData.c(path);
		}

		public event QidoReceivedDelegate QidoReceived;

		internal void OnQidoReceived(QidoEventArgs args)
		{
			this.QidoReceived?.Invoke(args);
		}

		internal void ConfigureQido(HttpConfiguration configuration, string prefix)
		{
			// Each QIDO route fixes level from the shape of its path, so one controller serves the
			// studies, series and instances queries.
			configuration.Routes.MapHttpRoute("QidoStudy", prefix + "/studies", (object)new
			{
				controller = "qido",
				instance = this.instanceIndex,
				level = "studies",
				studyUid = "",
				outputMode = ""
			});
			configuration.Routes.MapHttpRoute("QidoSeries", prefix + "/studies/{studyuid}/series", (object)new
			{
				controller = "qido",
				instance = this.instanceIndex,
				level = "series"
			});
			// This route has no study in its path, so studyuid and seriesuid get empty defaults here.
			configuration.Routes.MapHttpRoute("QidoSeries1", prefix + "/series", (object)new
			{
				controller = "qido",
				instance = this.instanceIndex,
				level = "series",
				studyuid = "",
				seriesuid = ""
			});
			configuration.Routes.MapHttpRoute("QidoInstance", prefix + "/studies/{studyuid}/series/{seriesuid}/instances", (object)new
			{
				controller = "qido",
				instance = this.instanceIndex,
				level = "instances"
			});
			configuration.Routes.MapHttpRoute("QidoInstance1", prefix + "/studies/{studyuid}/instances", (object)new
			{
				controller = "qido",
				instance = this.instanceIndex,
				level = "instances",
				seriesuid = ""
			});
			configuration.Routes.MapHttpRoute("QidoInstance2", prefix + "/instances", (object)new
			{
				controller = "qido",
				instance = this.instanceIndex,
				level = "instances",
				studyuid = "",
				outputMode = ""
			});
		}

		public event WadoReceivedDelegate WadoReceived;

		internal void OnWadoReceived(WadoEventArgs args)
		{
			this.WadoReceived?.Invoke(args);
		}

		internal void ConfigureWado(HttpConfiguration configuration, string prefix, string bulkPrefix, string bulkBaseUri)
		{
			this.bulkData = new dm(bulkBaseUri, 2000);
			// The catch-all takes every remaining segment, so bulk/1/2/3/a/b yields attributes
			// "a/b".
			configuration.Routes.MapHttpRoute("BulkData", bulkPrefix + "/{studyuid}/{seriesuid}/{instanceuid}/{*attributes}", (object)new
			{
				controller = "bulkdata",
				instance = this.instanceIndex
			});
			// Web API tries routes in registration order. The rendered and metadata URIs end in an
			// extra literal segment, so they cannot match the plain wadoRS templates, which stop
			// after the uid.
			configuration.Routes.MapHttpRoute("WadoFrameRendered", prefix + "/studies/{studyuid}/series/{seriesuid}/instances/{instanceuid}/frames/{frames}/rendered", (object)new
			{
				controller = "wadoRendered",
				instance = this.instanceIndex,
				level = "frames"
			});
			configuration.Routes.MapHttpRoute("WadoInstanceRendered", prefix + "/studies/{studyuid}/series/{seriesuid}/instances/{instanceuid}/rendered", (object)new
			{
				controller = "wadoRendered",
				instance = this.instanceIndex,
				level = "instances"
			});
			configuration.Routes.MapHttpRoute("WadoSeriesRendered", prefix + "/studies/{studyuid}/series/{seriesuid}/rendered", (object)new
			{
				controller = "wadoRendered",
				instance = this.instanceIndex,
				level = "series"
			});
			configuration.Routes.MapHttpRoute("WadoStudyRendered", prefix + "/studies/{studyuid}/rendered", (object)new
			{
				controller = "wadoRendered",
				instance = this.instanceIndex,
				level = "studies"
			});
			configuration.Routes.MapHttpRoute("WadoFrame", prefix + "/studies/{studyuid}/series/{seriesuid}/instances/{instanceuid}/frames/{frames}/", (object)new
			{
				controller = "wadoRS",
				instance = this.instanceIndex,
				level = "frames"
			});
			configuration.Routes.MapHttpRoute("WadoInstance", prefix + "/studies/{studyuid}/series/{seriesuid}/instances/{instanceuid}/", (object)new
			{
				controller = "wadoRS",
				instance = this.instanceIndex,
				level = "instances"
			});
			configuration.Routes.MapHttpRoute("WadoSeries", prefix + "/studies/{studyuid}/series/{seriesuid}/", (object)new
			{
				controller = "wadoRS",
				instance = this.instanceIndex,
				level = "series"
			});
			configuration.Routes.MapHttpRoute("WadoStudy", prefix + "/studies/{studyuid}/", (object)new
			{
				controller = "wadoRS",
				instance = this.instanceIndex,
				level = "studies"
			});
			configuration.Routes.MapHttpRoute("WadoInstanceMetaData", prefix + "/studies/{studyuid}/series/{seriesuid}/instances/{instanceuid}/metadata", (object)new
			{
				controller = "wadoRSMetaData",
				instance = this.instanceIndex,
				level = "instances"
			});
			configuration.Routes.MapHttpRoute("WadoSeriesMetaData", prefix + "/studies/{studyuid}/series/{seriesuid}/metadata", (object)new
			{
				controller = "wadoRSMetaData",
				instance = this.instanceIndex,
				level = "series"
			});
			configuration.Routes.MapHttpRoute("WadoStudyMetaData", prefix + "/studies/{studyuid}/metadata", (object)new
			{
				controller = "wadoRSMetaData",
				instance = this.instanceIndex,
				level = "studies"
			});
		}

		static DicomWebServer()
		{
			// Runs before any constructor, so the lock in the constructor never sees a null list.
			instances = new System.Collections.Generic.List<WeakReference<DicomWebServer>>();
		}
	}
}
