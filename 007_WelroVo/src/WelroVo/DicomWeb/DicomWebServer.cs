/*
 * Registers ASP.NET Web API routes for DICOMweb store (STOW), query (QIDO) and retrieve (WADO)
 * endpoints, and raises the matching events when those requests are handed back to the server.
 * Every route carries this instance's position in a shared static list as its Guid default, and
 * FindServer maps that number back to the instance. Configure registers only the services whose
 * prefix is non-empty. It also sets WadoUrlForStow and bulkDataPath along the way, so
 * ResolveBulkPath works only after the WADO routes have been registered.
 */
using WelroVo.DicomWeb.Delegates;
using System;
using System.Collections.Generic;
using System.Web.Http;
using System.Web.Http.SelfHost;

namespace WelroVo.DicomWeb
{
    public class DicomWebServer
    {
        /// <summary>
        /// Weak references let the list hold servers without keeping them alive. Entries are never
        /// removed, so indices stay stable, and a collected server's slot remains in the list as a
        /// dead reference.
        /// </summary>
        private static readonly List<WeakReference<DicomWebServer>> servers;

        /// <summary>
        /// Null until RegisterWadoRoutes runs; replaced on each later call.
        /// </summary>
        internal PathSegment bulkDataPath;
        /// <summary>
        /// Position of this server in servers, fixed at construction and placed in the Guid default
        /// of every route it maps.
        /// </summary>
        private readonly int serverIndex;
        private string wadoUrlForStow;

        public DicomWebServer()
        {
            // Reading Count and adding under one lock keeps two concurrent constructors from
            // taking the same index.
            lock (servers)
            {
                serverIndex = servers.Count;
                servers.Add(new WeakReference<DicomWebServer>(this));
            }
        }

        internal string WadoUrlForStow
        {
            get
            {
                return wadoUrlForStow;
            }
            set
            {
                wadoUrlForStow = value;
            }
        }

        /// <summary>
        /// Returns null if the server at that index has been garbage-collected, and throws
        /// ArgumentOutOfRangeException for an index that was never handed out. The list is read
        /// without the lock.
        /// </summary>
        internal static DicomWebServer FindServer(int index)
        {
            DicomWebServer dicomWebServer;
            servers[index].TryGetTarget(out dicomWebServer);
            return dicomWebServer;
        }

        /// <summary>
        /// For example, with BaseUri "B", WadoPrefix "wado" and BulkPrefix "bulk", STOW is given
        /// "B/wado" and the bulk path is built from "B/bulk". BulkPrefix is not checked on its own
        /// and is used whenever WADO routes are registered.
        /// </summary>
        public void Configure(HttpConfiguration Configuration, string BaseUri, string StowPrefix, string QidoPrefix, string WadoPrefix, string BulkPrefix)
        {
            if (!string.IsNullOrEmpty(StowPrefix))
            {
                // The WADO base URL is passed to STOW even when WadoPrefix is empty, in which case
                // it ends in a bare "/".
                RegisterStowRoutes(Configuration, StowPrefix, BaseUri + "/" + WadoPrefix);
            }
            if (!string.IsNullOrEmpty(QidoPrefix))
            {
                RegisterQidoRoutes(Configuration, QidoPrefix);
            }
            if (!string.IsNullOrEmpty(WadoPrefix))
            {
                RegisterWadoRoutes(Configuration, WadoPrefix, BulkPrefix, BaseUri + "/" + BulkPrefix);
            }
        }

        public event StowReceivedDelegate StowReceived;

        /// <summary>
        /// Subscribers run synchronously on the calling thread, and with no subscribers nothing
        /// happens. The same holds for the QIDO and WADO raisers below.
        /// </summary>
        internal void RaiseStowReceived(StowEventArgs args)
        {
            StowReceived?.Invoke(args);
        }

        internal void RegisterStowRoutes(HttpConfiguration configuration, string stowPrefix, string wadoUrl)
        {
            HttpSelfHostConfiguration selfHostConfiguration = configuration as HttpSelfHostConfiguration;
            if (selfHostConfiguration != null)
            {
                // Raises the self-host message size limit to int.MaxValue so large uploads are not
                // rejected. A plain HttpConfiguration keeps its own limit.
                selfHostConfiguration.MaxReceivedMessageSize = 2147483647L;
            }
            WadoUrlForStow = wadoUrl;
            // Because Studyuid is optional, both prefix/studies and prefix/studies/{studyuid}
            // reach the stow controller.
            configuration.Routes.MapHttpRoute("Stow", stowPrefix + "/studies/{studyuid}", new
            {
                Controller = "stow",
                Guid = serverIndex,
                Studyuid = RouteParameter.Optional
            });
        }

        /// <summary>
        /// Throws NullReferenceException if called before RegisterWadoRoutes has created
        /// bulkDataPath.
        /// </summary>
        internal string ResolveBulkPath(SequencePath path)
        {
            return bulkDataPath.BuildPath(path);
        }

        public event QidoReceivedDelegate QidoReceived;

        internal void RaiseQidoReceived(QidoEventArgs args)
        {
            QidoReceived?.Invoke(args);
        }

        internal void RegisterQidoRoutes(HttpConfiguration configuration, string qidoPrefix)
        {
            // The six QIDO routes cover studies, series and instances, with and without parent
            // UIDs in the path. When a UID is absent from a template, its route value defaults to
            // an empty string, so each action still gets studyuid and seriesuid values.
            configuration.Routes.MapHttpRoute("QidoStudy", qidoPrefix + "/studies", new
            {
                Controller = "qido",
                Guid = serverIndex,
                Action = "studies",
                Studyuid = "",
                Seriesuid = ""
            });
            configuration.Routes.MapHttpRoute("QidoSeries", qidoPrefix + "/studies/{studyuid}/series", new
            {
                Controller = "qido",
                Guid = serverIndex,
                Action = "series"
            });
            configuration.Routes.MapHttpRoute("QidoSeries1", qidoPrefix + "/series", new
            {
                Controller = "qido",
                Guid = serverIndex,
                Action = "series",
                Studyuid = ""
            });
            configuration.Routes.MapHttpRoute("QidoInstance", qidoPrefix + "/studies/{studyuid}/series/{seriesuid}/instances", new
            {
                Controller = "qido",
                Guid = serverIndex,
                Action = "instances"
            });
            configuration.Routes.MapHttpRoute("QidoInstance1", qidoPrefix + "/studies/{studyuid}/instances", new
            {
                Controller = "qido",
                Guid = serverIndex,
                Action = "instances",
                Seriesuid = ""
            });
            configuration.Routes.MapHttpRoute("QidoInstance2", qidoPrefix + "/instances", new
            {
                Controller = "qido",
                Guid = serverIndex,
                Action = "instances",
                Studyuid = "",
                Seriesuid = ""
            });
        }

        public event WadoReceivedDelegate WadoReceived;

        internal void RaiseWadoReceived(WadoEventArgs args)
        {
            WadoReceived?.Invoke(args);
        }

        internal void RegisterWadoRoutes(HttpConfiguration configuration, string wadoPrefix, string bulkPrefix, string bulkUrl)
        {
            // Built from the absolute bulk URL, not from the route prefix, so ResolveBulkPath can
            // produce full links.
            bulkDataPath = new PathSegment(bulkUrl, 2000);
            // The catch-all {*attributes} takes the rest of the path, so a nested attribute path
            // with any number of segments reaches the bulkdata controller.
            configuration.Routes.MapHttpRoute("BulkData", bulkPrefix + "/{studyuid}/{seriesuid}/{instanceuid}/{*attributes}", new
            {
                Controller = "bulkdata",
                Guid = serverIndex
            });
            // Routes ending in "rendered" go to wadoRendered, and those ending in "metadata" go to
            // wadoRSMetaData. The trailing literal segment is the only thing that separates them
            // from the plain wadoRS routes at the same level.
            configuration.Routes.MapHttpRoute("WadoFrameRendered", wadoPrefix + "/studies/{studyuid}/series/{seriesuid}/instances/{instanceuid}/frames/{frames}/rendered", new
            {
                Controller = "wadoRendered",
                Guid = serverIndex,
                Action = "frames"
            });
            configuration.Routes.MapHttpRoute("WadoInstanceRendered", wadoPrefix + "/studies/{studyuid}/series/{seriesuid}/instances/{instanceuid}/rendered", new
            {
                Controller = "wadoRendered",
                Guid = serverIndex,
                Action = "instances"
            });
            configuration.Routes.MapHttpRoute("WadoSeriesRendered", wadoPrefix + "/studies/{studyuid}/series/{seriesuid}/rendered", new
            {
                Controller = "wadoRendered",
                Guid = serverIndex,
                Action = "series"
            });
            configuration.Routes.MapHttpRoute("WadoStudyRendered", wadoPrefix + "/studies/{studyuid}/rendered", new
            {
                Controller = "wadoRendered",
                Guid = serverIndex,
                Action = "studies"
            });
            // The plain retrieve routes, from frames down to a whole study, differ only in path
            // depth and the action name they pass to wadoRS.
            configuration.Routes.MapHttpRoute("WadoFrame", wadoPrefix + "/studies/{studyuid}/series/{seriesuid}/instances/{instanceuid}/frames/{frames}/", new
            {
                Controller = "wadoRS",
                Guid = serverIndex,
                Action = "frames"
            });
            configuration.Routes.MapHttpRoute("WadoInstance", wadoPrefix + "/studies/{studyuid}/series/{seriesuid}/instances/{instanceuid}/", new
            {
                Controller = "wadoRS",
                Guid = serverIndex,
                Action = "instances"
            });
            configuration.Routes.MapHttpRoute("WadoSeries", wadoPrefix + "/studies/{studyuid}/series/{seriesuid}/", new
            {
                Controller = "wadoRS",
                Guid = serverIndex,
                Action = "series"
            });
            configuration.Routes.MapHttpRoute("WadoStudy", wadoPrefix + "/studies/{studyuid}/", new
            {
                Controller = "wadoRS",
                Guid = serverIndex,
                Action = "studies"
            });
            configuration.Routes.MapHttpRoute("WadoInstanceMetaData", wadoPrefix + "/studies/{studyuid}/series/{seriesuid}/instances/{instanceuid}/metadata", new
            {
                Controller = "wadoRSMetaData",
                Guid = serverIndex,
                Action = "instances"
            });
            configuration.Routes.MapHttpRoute("WadoSeriesMetaData", wadoPrefix + "/studies/{studyuid}/series/{seriesuid}/metadata", new
            {
                Controller = "wadoRSMetaData",
                Guid = serverIndex,
                Action = "series"
            });
            configuration.Routes.MapHttpRoute("WadoStudyMetaData", wadoPrefix + "/studies/{studyuid}/metadata", new
            {
                Controller = "wadoRSMetaData",
                Guid = serverIndex,
                Action = "studies"
            });
        }

        /// <summary>
        /// The list is created here, before any instance constructor can lock on it.
        /// </summary>
        static DicomWebServer()
        {
            servers = new List<WeakReference<DicomWebServer>>();
        }
    }
}
