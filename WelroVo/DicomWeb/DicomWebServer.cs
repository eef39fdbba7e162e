/*
 * Configures ASP.NET Web API routes for DICOMweb services (STOW, QIDO, WADO, bulk data, worklist
 * and subscriptions) and exposes events through which the host answers the requests. Each server
 * puts itself in a static weak-reference registry at construction, and every route it maps carries
 * its registry index as the ServerIndex default, so a request can find its owning server through
 * GetServerById. Configure must be called once per HttpConfiguration; it maps only the services
 * whose prefixes are non-empty. When the STOW, QIDO and WADO prefixes are equal, it installs a
 * custom controller selector that picks the controller by HTTP method and query string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using System.Web.Http.Routing;

namespace WelroVo.DicomWeb
{
    /// <summary>
    /// Each instance owns one slot in the static registry, and its routes point back to that slot,
    /// so several servers can share one process.
    /// </summary>
    public class DicomWebServer
    {
        /// <summary>
        /// Registry of every server constructed in the process, indexed by construction order.
        /// Entries are only appended, so an index stays valid for the life of the process. Weak
        /// references let a server be collected while its slot remains.
        /// </summary>
        private static readonly List<WeakReference<DicomWebServer>> instanceRefs;
        /// <summary>
        /// Created by MapWadoRoutes from the bulk-data base URI, so it stays null until WADO routes
        /// have been mapped.
        /// </summary>
        internal PathSegment bulkDataStore;

        /// <summary>
        /// Position of this server in instanceRefs. It is placed in each route's defaults as
        /// ServerIndex.
        /// </summary>
        private readonly int instanceRef;

        /// <summary>
        /// Holds the Async argument of Configure, which is the only shown code that sets it.
        /// </summary>
        internal bool useAsync;

        /// <summary>
        /// Holds the string BaseUri + "/" + WadoPrefix that MapStowRoutes builds. For example,
        /// BaseUri "base" and WadoPrefix "wado" give "base/wado".
        /// </summary>
        private string wadoUrl;
        private string _wadoPreferredTransferSyntax;

        static DicomWebServer()
        {
            instanceRefs = new List<WeakReference<DicomWebServer>>();
        }

        public DicomWebServer()
        {
            // The lock makes reading Count and appending one step, so two servers built at the
            // same time cannot get the same index.
            lock (instanceRefs)
            {
                instanceRef = instanceRefs.Count;
                instanceRefs.Add(new WeakReference<DicomWebServer>(this));
            }
        }

        internal string WadoUrlForStow
        {
            get => wadoUrl;
            set => wadoUrl = value;
        }

        public string WadoPreferredTransferSyntax
        {
            get => _wadoPreferredTransferSyntax;
            set => _wadoPreferredTransferSyntax = value;
        }


        /// <summary>
        /// Looks up the server that owns a route through its ServerIndex. It returns null if that
        /// server has been garbage-collected. An index outside the registry makes the list indexer
        /// throw.
        /// </summary>
        internal static DicomWebServer GetServerById(int instanceRef)
        {
            instanceRefs[instanceRef].TryGetTarget(out var webServer);
            return webServer;
        }

        public void Configure(HttpConfiguration Configuration, string BaseUri,
            string StowPrefix, string QidoPrefix, string WadoPrefix,
            string WorklistPrefix, string BulkPrefix,
            bool Async = false, bool streamResponse = false)
        {
            // Stored before any route is mapped, so the value is set by the time requests arrive.
            useAsync = Async;
            // Only this library's own controllers are taken from its assembly: testing the others
            // (e.g. DicomImage3D, whose WPF signatures Mono cannot load) would stop the lookup.
            Configuration.Services.Replace(typeof(IHttpControllerTypeResolver), new DefaultHttpControllerTypeResolver(t =>
                (t.Assembly != typeof(DicomWebServer).Assembly || t.Namespace == typeof(Internal.RestfulController).Namespace)
                && t.IsClass && t.IsVisible && !t.IsAbstract && typeof(IHttpController).IsAssignableFrom(t) && t.Name.EndsWith("Controller")));

            // Streamed responses are turned on only for self-hosted configurations and only when
            // the caller asks for them. Other hosts ignore the flag.
            if (Configuration is System.Web.Http.SelfHost.HttpSelfHostConfiguration httpSelfHostConfig && streamResponse)
            {
                httpSelfHostConfig.TransferMode = System.ServiceModel.TransferMode.StreamedResponse;
            }
            if (!string.IsNullOrEmpty(StowPrefix))
            {
                // STOW receives the full WADO base URI, not just the prefix, so that
                // WadoUrlForStow holds a complete address.
                MapStowRoutes(Configuration, StowPrefix, BaseUri + "/" + WadoPrefix);
            }
            if (!string.IsNullOrEmpty(QidoPrefix))
            {
                MapQidoRoutes(Configuration, QidoPrefix);
            }
            if (!string.IsNullOrEmpty(WadoPrefix))
            {
                // WADO gets both the bare BulkPrefix, used for its route template, and the
                // absolute bulk base URI, used for bulkDataStore. Without this call bulkDataStore
                // stays null.
                MapWadoRoutes(Configuration, WadoPrefix, BulkPrefix, BaseUri + "/" + BulkPrefix);
            }
            if (!string.IsNullOrEmpty(WorklistPrefix))
            {
                MapWorklistRoutes(Configuration, WorklistPrefix);
                // Subscription routes always sit under the literal "workitems" and are mapped only
                // when a worklist prefix is given.
                MapSubscriptionRoutes(Configuration, "workitems");
            }

            // When the three prefixes are equal, their routes share one URL space.
            // ControllerSelector then routes GET requests that carry a query string to qido,
            // whichever route matched.
            if ((StowPrefix == QidoPrefix) && (StowPrefix == WadoPrefix))
            {
                Configuration.Services.Replace(typeof(IHttpControllerSelector), new ControllerSelector(Configuration));
            }
        }

        /// <summary>
        /// Synchronous STOW notification. RaiseStowReceived does nothing when no handler is
        /// attached.
        /// </summary>
        public event Delegates.StowReceivedDelegate StowReceived;

        internal void RaiseStowReceived(StowEventArgs stowEventArgs)
        {
            StowReceived?.Invoke(stowEventArgs);
        }

        public event Delegates.StowReceivedDelegateAsync StowReceivedAsync;

        /// <summary>
        /// Awaits the handler's task when a handler is attached; otherwise the returned task
        /// completes at once.
        /// </summary>
        internal async Task InvokeStowReceivedAsync(StowEventArgs stowEventArgs)
        {
            if (StowReceivedAsync != null)
                await StowReceivedAsync(stowEventArgs);
        }

        internal void MapStowRoutes(HttpConfiguration Configuration, string StowPrefix, string WadoPrefix)
        {
            // Lifts the self-host request size limit to Int32.MaxValue so that large STOW uploads
            // are not rejected by the host.
            if (Configuration is System.Web.Http.SelfHost.HttpSelfHostConfiguration config)
                config.MaxReceivedMessageSize = Int32.MaxValue;

            WadoUrlForStow = WadoPrefix;
            // The POST constraint leaves other methods on this path free to match later routes.
            // studyuid is optional, so both "prefix/studies" and "prefix/studies/{uid}" reach
            // Post.
            Configuration.Routes.MapHttpRoute("Stow",
                StowPrefix + "/studies/{studyuid}",
                new { controller = "stow", ServerIndex = instanceRef, action = "Post", studyuid = RouteParameter.Optional },
                new { httpMethod = new HttpMethodConstraint(new HttpMethod[] { HttpMethod.Post }) }
            );

            // Matches the bare prefix and sends it to the "option" controller.
            Configuration.Routes.MapHttpRoute("StowOptions",
                StowPrefix,
                new { controller = "option", ServerIndex = instanceRef }
            );
        }

        // generate WADO URL - caller needs to know syntax
        internal string ResolveSequencePath(SequencePath path)
        {
            // Precondition: MapWadoRoutes must already have run, or bulkDataStore is null and this
            // throws a NullReferenceException.
            return bulkDataStore.BuildPath(path);
        }


        // public API to expose the QIDO event
        public event Delegates.QidoReceivedDelegate QidoReceived;

        // internal use to invoke the QIDO event
        internal void RaiseQidoReceived(QidoEventArgs queryEventArgs)
        {
            // Handlers run on the calling thread. With no handler attached the call does nothing.
            QidoReceived?.Invoke(queryEventArgs);
        }

        public event Delegates.QidoReceivedDelegateAsync QidoReceivedAsync;

        /// <summary>
        /// Used instead of RaiseQidoReceived when handlers are asynchronous; it completes at once
        /// when none is attached.
        /// </summary>
        internal async Task InvokeQidoReceivedAsync(QidoEventArgs queryEventArgs)
        {
            if (QidoReceivedAsync != null)
                await QidoReceivedAsync(queryEventArgs);
        }

        // this adds QIDO to the local Web Site url space
        internal void MapQidoRoutes(HttpConfiguration Configuration, string QidoPrefix)
        {
            // QIDO handlers

            Configuration.Routes.MapHttpRoute("QidoPatient",
                QidoPrefix + "/patients",
                new { controller = "qido", ServerIndex = instanceRef, level = "patients", studyuid = "", seriesuid = "", action = "Get" }
            );
            // Empty-string defaults give the action a studyuid and seriesuid value even though
            // this template has no such segments.
            Configuration.Routes.MapHttpRoute("QidoStudy",
                QidoPrefix + "/studies",
                new { controller = "qido", ServerIndex = instanceRef, level = "studies", studyuid = "", seriesuid = "", action = "Get" }
            );
            // studyuid comes from the path here, while QidoSeries1 below fixes it to empty, so
            // both search forms reach the same action at series level.
            Configuration.Routes.MapHttpRoute("QidoSeries",
                QidoPrefix + "/studies/{studyuid}/series",
                new { controller = "qido", ServerIndex = instanceRef, level = "series" }
            );
            // Series query across all studies: studyuid defaults to empty because the path has no
            // study segment.
            Configuration.Routes.MapHttpRoute("QidoSeries1",
                QidoPrefix + "/series",
                new { controller = "qido", ServerIndex = instanceRef, level = "series", studyuid = "" }
            );

            // Both UIDs come from the path. The next two routes cover instance queries scoped only
            // by study, or not scoped at all, by setting the missing UIDs to empty.
            Configuration.Routes.MapHttpRoute("QidoInstance",
                QidoPrefix + "/studies/{studyuid}/series/{seriesuid}/instances",
                new { controller = "qido", ServerIndex = instanceRef, level = "instances" }
            );
            Configuration.Routes.MapHttpRoute("QidoInstance1",
                QidoPrefix + "/studies/{studyuid}/instances",
                new { controller = "qido", ServerIndex = instanceRef, level = "instances", seriesuid = "" }
            );
            Configuration.Routes.MapHttpRoute("QidoInstance2",
                QidoPrefix + "/instances",
                new { controller = "qido", ServerIndex = instanceRef, level = "instances", studyuid = "", seriesuid = "" }
            );


            // Bare QIDO prefix with no level default, mapped to the qido controller.
            Configuration.Routes.MapHttpRoute("QidoOptions",
                QidoPrefix,
                new { controller = "qido", ServerIndex = instanceRef}
            );
        }

        /// <summary>
        /// Synchronous WADO notification. The Async variant below is awaited instead when handlers
        /// return tasks.
        /// </summary>
        public event Delegates.WadoReceivedDelegate WadoReceived;

        internal void RaiseWadoReceived(WadoEventArgs wadoEventArgs)
        {
            WadoReceived?.Invoke(wadoEventArgs);
        }

        public event Delegates.WadoReceivedDelegateAsync WadoReceivedAsync;

        internal async Task InvokeWadoReceivedAsync(WadoEventArgs wadoEventArgs)
        {
            // Same pattern as the STOW and QIDO async invokers: nothing happens when no handler is
            // attached.
            if (WadoReceivedAsync != null)
                await WadoReceivedAsync(wadoEventArgs);
        }

        internal void MapWadoRoutes(HttpConfiguration Configuration, string WadoPrefix, string BulkPrefix, string baseUri)
        {
            // Builds the bulk-data path store that ResolveSequencePath uses, rooted at the
            // absolute bulk URI.
            bulkDataStore = new PathSegment(baseUri, 2000);

            // The catch-all {*attributes} takes every remaining path segment after the instance
            // UID, so attribute paths of any depth reach the bulkdata controller.
            Configuration.Routes.MapHttpRoute("BulkData",
                BulkPrefix + "/{studyuid}/{seriesuid}/{instanceuid}/{*attributes}",
                new { controller = "bulkdata", ServerIndex = instanceRef }
            );

            // Bare bulk prefix, mapped to the same bulkdata controller.
            Configuration.Routes.MapHttpRoute("BulkDataOptions",
                BulkPrefix,
                new { controller = "bulkdata", ServerIndex = instanceRef }
            );

            // Web API tries routes in the order they were added, and the first template that
            // matches wins. The rendered routes come first, from the most specific level (frames)
            // down to studies.
            Configuration.Routes.MapHttpRoute("WadoFrameRendered",
                WadoPrefix + "/studies/{studyuid}/series/{seriesuid}/instances/{instanceuid}/frames/{frames}/rendered",
                new { controller = "wadoRendered", ServerIndex = instanceRef, level = "frames" }
            );
            Configuration.Routes.MapHttpRoute("WadoInstanceRendered",
                WadoPrefix + "/studies/{studyuid}/series/{seriesuid}/instances/{instanceuid}/rendered",
                new { controller = "wadoRendered", ServerIndex = instanceRef, level = "instances" }
            );
            Configuration.Routes.MapHttpRoute("WadoSeriesRendered",
                WadoPrefix + "/studies/{studyuid}/series/{seriesuid}/rendered",
                new { controller = "wadoRendered", ServerIndex = instanceRef, level = "series" }
            );
            Configuration.Routes.MapHttpRoute("WadoStudyRendered",
                WadoPrefix + "/studies/{studyuid}/rendered",
                new { controller = "wadoRendered", ServerIndex = instanceRef, level = "studies" }
            );

            // Plain WADO-RS retrieval uses the same hierarchy as the rendered routes. The level
            // default tells the wadoRS controller how deep the request goes.
            Configuration.Routes.MapHttpRoute("WadoFrame",
                WadoPrefix + "/studies/{studyuid}/series/{seriesuid}/instances/{instanceuid}/frames/{frames}/",
                new { controller = "wadoRS", ServerIndex = instanceRef, level = "frames" }
            );
            Configuration.Routes.MapHttpRoute("WadoInstance",
                WadoPrefix + "/studies/{studyuid}/series/{seriesuid}/instances/{instanceuid}/",
                new { controller = "wadoRS", ServerIndex = instanceRef, level = "instances" }
            );
            Configuration.Routes.MapHttpRoute("WadoSeries",
                WadoPrefix + "/studies/{studyuid}/series/{seriesuid}/",
                new { controller = "wadoRS", ServerIndex = instanceRef, level = "series" }
            );
            Configuration.Routes.MapHttpRoute("WadoStudy",
                WadoPrefix + "/studies/{studyuid}/",
                new { controller = "wadoRS", ServerIndex = instanceRef, level = "studies" }
            );

            // Metadata retrieval exists only at the instance, series and study levels; there is no
            // frame level.
            Configuration.Routes.MapHttpRoute("WadoInstanceMetaData",
                WadoPrefix + "/studies/{studyuid}/series/{seriesuid}/instances/{instanceuid}/metadata",
                new { controller = "wadoRSMetaData", ServerIndex = instanceRef, level = "instances" }
            );
            Configuration.Routes.MapHttpRoute("WadoSeriesMetaData",
                WadoPrefix + "/studies/{studyuid}/series/{seriesuid}/metadata",
                new { controller = "wadoRSMetaData", ServerIndex = instanceRef, level = "series" }
            );
            Configuration.Routes.MapHttpRoute("WadoStudyMetaData",
                WadoPrefix + "/studies/{studyuid}/metadata",
                new { controller = "wadoRSMetaData", ServerIndex = instanceRef, level = "studies" }
            );

            // Three option routes share the bare WADO prefix, each naming a different controller,
            // so their order decides which one matches first.
            Configuration.Routes.MapHttpRoute("WadoOptions",
                WadoPrefix,
                new { controller = "wadoRS", ServerIndex = instanceRef }
            );

            Configuration.Routes.MapHttpRoute("WadoMetadataOptions",
                WadoPrefix,
                new { controller = "WadoRSMetaData", ServerIndex = instanceRef }
            );

            Configuration.Routes.MapHttpRoute("WadoRenderedOptions",
                WadoPrefix,
                new { controller = "WadoRendered", ServerIndex = instanceRef }
            );

            // thumbnails must come after rendered

            Configuration.Routes.MapHttpRoute("WadoStudyThumbnail",
                WadoPrefix + "/studies/{studyuid}/thumbnail",
                new { controller = "wadoThumbnail", ServerIndex = instanceRef, level = "studies" }
            );
            // Thumbnail levels carry the same level values as the other WADO controllers.
            Configuration.Routes.MapHttpRoute("WadoSeriesThumbnail",
                WadoPrefix + "/studies/{studyuid}/series/{seriesuid}/thumbnail",
                new { controller = "wadoThumbnail", ServerIndex = instanceRef, level = "series" }
            );
            Configuration.Routes.MapHttpRoute("WadoInstanceThumbnail",
                WadoPrefix + "/studies/{studyuid}/series/{seriesuid}/instances/{instanceuid}/thumbnail",
                new { controller = "wadoThumbnail", ServerIndex = instanceRef, level = "instances" }
            );
            Configuration.Routes.MapHttpRoute("WadoFrameThumbnail",
                WadoPrefix + "/studies/{studyuid}/series/{seriesuid}/instances/{instanceuid}/frames/{frames}/thumbnail",
                new { controller = "wadoThumbnail", ServerIndex = instanceRef, level = "frames" }
            );
        }

        /// <summary>
        /// Synchronous worklist notification, raised through RaiseWorklistReceived.
        /// </summary>
        public event Delegates.WorklistReceivedDelegate WorklistReceived;

        internal void RaiseWorklistReceived(WorklistEventArgs wadoEventArgs)
        {
            WorklistReceived?.Invoke(wadoEventArgs);
        }

        public event Delegates.WorklistReceivedDelegateAsync WorklistReceivedAsync;

        /// <summary>
        /// Awaits the async worklist handler when one is attached.
        /// </summary>
        internal async Task InvokeWorklistReceivedAsync(WorklistEventArgs wadoEventArgs)
        {
            if (WorklistReceivedAsync != null)
                await WorklistReceivedAsync(wadoEventArgs);
        }

        internal void MapWorklistRoutes(HttpConfiguration Configuration, string WorklistPrefix)
        {
            // worklist 
            // As for STOW, only POST matches, so a GET on the same path reaches GetWorkitems.
            Configuration.Routes.MapHttpRoute("CreateWorkItem",
                "workitems/",
                new { controller = "Worklist", ServerIndex = instanceRef, action = "CreateWorkItem" },
                new { httpMethod = new HttpMethodConstraint(new HttpMethod[] { HttpMethod.Post }) }
            );

            // Has no action default, so the Worklist controller's action is picked by HTTP method.
            // The same holds for the worklist routes below.
            Configuration.Routes.MapHttpRoute("GetWorkitems",
                WorklistPrefix + "/",
                new { controller = "Worklist", ServerIndex = instanceRef }
            );

            // The "state" and "update" routes take two segments after the prefix, so they cannot
            // be confused with the one-segment RetrieveWorkitem path.
            Configuration.Routes.MapHttpRoute("ChangeWorkitemState",
                WorklistPrefix + "/{transactionUID}/state",
                new { controller = "Worklist", ServerIndex = instanceRef }
            );

            Configuration.Routes.MapHttpRoute("UpdateWorkitemState",
                WorklistPrefix + "/{transactionUID}/update",
                new { controller = "Worklist", ServerIndex = instanceRef }
            );

            // One UID segment. CancelWorkItem adds "/cancelrequest", so its path has a different
            // segment count.
            Configuration.Routes.MapHttpRoute("RetrieveWorkitem",
                WorklistPrefix + "/{workitemUID}",
                new { controller = "Worklist", ServerIndex = instanceRef }
            );

            Configuration.Routes.MapHttpRoute("CancelWorkItem",
                WorklistPrefix + "/{workitemUID}/cancelrequest",
                new { controller = "Worklist", ServerIndex = instanceRef }
            );
        }

        internal void MapSubscriptionRoutes(HttpConfiguration Configuration, string WorklistPrefix)
        {
            // SubscribeWorkItem and SuspendSubscribeWorkitem differ by the trailing "/suspend"
            // segment, so each request matches only one of them.
            Configuration.Routes.MapHttpRoute("SubscribeWorkItem",
                WorklistPrefix + "/{resource}/subscribers/{subcriberAETitle}",
                new { controller = "Subscription", ServerIndex = instanceRef }
            );

            Configuration.Routes.MapHttpRoute("SuspendSubscribeWorkitem",
                WorklistPrefix + "/{resource}/subscribers/{suspendAETitle}/suspend",
                new { controller = "Subscription", ServerIndex = instanceRef }
            );

        }



        /// <summary>
        /// Installed only by Configure when the STOW, QIDO and WADO prefixes are equal. It
        /// overrides the controller chosen by the route for GET, OPTIONS and POST.
        /// </summary>
        internal class ControllerSelector : DefaultHttpControllerSelector
        {
            public ControllerSelector(HttpConfiguration config) : base(config)
            {
            }

            public override HttpControllerDescriptor SelectController(HttpRequestMessage request)
            {
                IDictionary<string, HttpControllerDescriptor> controllers = GetControllerMapping();
                HttpControllerDescriptor controllerDescriptor = null;

                var routeData = request.GetRouteData();
                if (request.Method == HttpMethod.Get)
                {
                    // A GET counts as a query if it has parsed query pairs or if a "?" appears
                    // anywhere in the absolute URI.
                    if (request.GetQueryNameValuePairs().Any() || request.RequestUri.AbsoluteUri.Contains("?"))
                    {
                        string controllerName = routeData.Values["controller"].ToString();
                        controllers.TryGetValue(controllerName, out controllerDescriptor);
                        // Case-sensitive comparison against the route defaults' exact spelling.
                        // Worklist and subscription queries keep their own controller instead of
                        // going to qido.
                        if (controllerName.Equals("Subscription") || controllerName.Equals("Worklist"))
                            return controllerDescriptor;
                        // Every other GET with a query goes to qido, even when a WADO route
                        // matched the path.
                        controllers.TryGetValue("qido", out controllerDescriptor);
                    }
                    else
                    {
                        string controllerName = routeData.Values["controller"].ToString();
                        controllers.TryGetValue(controllerName, out controllerDescriptor);
                    }
                }
                else if (request.Method == HttpMethod.Options)
                {
                    // Every OPTIONS request goes to the "Option" controller, whatever the route
                    // named.
                    controllers.TryGetValue("Option", out controllerDescriptor);
                }
                else if (request.Method == HttpMethod.Post)
                {
                    string controllerName = routeData.Values["controller"].ToString();
                    controllers.TryGetValue(controllerName, out controllerDescriptor);
                }

                // If the method is not GET, OPTIONS or POST, or the name lookup found nothing, the
                // default selection logic decides.
                if (controllerDescriptor == null)
                    return base.SelectController(request);
                return controllerDescriptor;
            }
        }
    }
}
