/*
 * Issues HTTP requests against the /workitems resource of a server: creating, querying,
 * retrieving, updating and changing the state of work items, requesting cancellation, and managing
 * subscriptions. The public methods share one pattern. They check arguments where they have checks
 * and build the URL. Calls that send a body turn data sets into a multipart body through
 * WebContent and RestfulRequest. They create an HttpClientHandler only for https addresses, add
 * ExtraHeaders and accept headers, then block on the request and store the response in the
 * inherited Result before returning it or the data sets parsed from it. No method depends on
 * another having run first. Offset, Limit, IncludeAll and UseFuzzyMatching are instance settings
 * read only by Query, while UseNamesInQuery is also read by Subscribe.
 */
using global::System;
using global::System.Collections.Generic;
using global::System.Linq;
using global::System.Net.Http;
using global::System.Text;
using global::System.Threading.Tasks;
using global::WelroVo;
using global::WelroVo.Enums;
using global::WelroVo.DicomWeb;
using global::WelroVo.DicomWeb.WebClient;
using SystemHttpClient = global::System.Net.Http.HttpClient;

namespace WelroVo.DicomWeb.WebClient
{
    /// <summary>
    /// Every request method here is synchronous: it waits on the HTTP task's Result. It leaves the
    /// last response in the inherited Result property and also returns either that response or data
    /// parsed from it.
    /// </summary>
    public class WorkItemWebClient : DicomWebClient
    {
        /// <summary>
        /// An offset of 0 means no offset parameter is sent; Query appends offset= only for
        /// positive values.
        /// </summary>
        private int _offset = 0;
        /// <summary>
        /// int.MaxValue acts as "no limit": Query sends limit= only when the value is below it, so
        /// a value of 50 yields limit=50.
        /// </summary>
        private int _limit = int.MaxValue;
        /// <summary>
        /// Passed to BuildSequenceQuery in Query and to BuildSequenceFilter in Subscribe; how it
        /// shapes each attribute term is decided there.
        /// </summary>
        private bool _useNamesInQuery = true;
        /// <summary>
        /// On by default, so Query adds includefield=all unless this is cleared.
        /// </summary>
        private bool _includeAll = true;
        /// <summary>
        /// Off by default; when set, Query adds fuzzymatching=true.
        /// </summary>
        private bool _useFuzzyMatching = false;
        
        /// <summary>
        /// Negative values are accepted but behave like 0, since only values above 0 are sent.
        /// </summary>
        public int Offset
        {
            get { return _offset; }
            set { _offset = value; }
        }
        
        /// <summary>
        /// Setting this back to int.MaxValue removes the limit parameter from later queries.
        /// </summary>
        public int Limit
        {
            get { return _limit; }
            set { _limit = value; }
        }
        
        public bool UseNamesInQuery
        {
            get { return _useNamesInQuery; }
            set { _useNamesInQuery = value; }
        }
        
        public bool IncludeAll
        {
            get { return _includeAll; }
            set { _includeAll = value; }
        }
        
        public bool UseFuzzyMatching
        {
            get { return _useFuzzyMatching; }
            set { _useFuzzyMatching = value; }
        }

        /// <summary>
        /// Destination is only handed to the base constructor; the request methods build every URL
        /// from the inherited BaseAddress.
        /// </summary>
        public WorkItemWebClient(string Destination) : base(Destination)
        {
        }

        /// <summary>
        /// Posts one new work item to {BaseAddress}/workitems as a multipart body and returns the
        /// raw response, whose status the caller must inspect. The item's InstanceUID is required
        /// but is not placed in the URL.
        /// </summary>
        public HttpResponseMessage Create(DicomDataSet WorkItem, DicomDataEncoding Encoding = DicomDataEncoding.Json, string TransferSyntax = "1.2.840.10008.1.2.1")
        {
            // An empty or null InstanceUID stops the call before any content or connection is
            // built.
            if (string.IsNullOrEmpty(WorkItem.InstanceUID))
            {
                throw new DicomException(999, "WorkItem.InstanceUID cannot be null");
            }
            
            // Wraps the single data set as web content. The first callback picks accept types from
            // Encoding and TransferSyntax, the second gives the root part a content type built
            // from TransferSyntax and every other part an empty one, and Encoder.BuildPath is
            // passed through for path building.
            WebContent Content = WebContent.CreateFromDataSets(new DicomDataSetCollection { WorkItem }, (DataSet) => { return CreateAcceptTypes(Encoding, TransferSyntax); }, (bool IsRoot, string Dummy) => { return new ContentTypeList(ContentType.ParseMulti(IsRoot ? TransferSyntax : "")); }, null, Encoder.BuildPath);
            
            HttpClientHandler Handler = null;

            // A handler is only needed for TLS; plain http addresses fall back to the default
            // HttpClient constructor below.
            if (BaseAddress.StartsWith("https"))
            {
                // Limits the connection to TLS 1.2 and routes server certificate checks to the
                // callback inherited from the base class.
                Handler = new HttpClientHandler()
                {
                    SslProtocols = System.Security.Authentication.SslProtocols.Tls12, 
                    ServerCertificateCustomValidationCallback = ServerCertificateCustomValidationCallback
                };
                // When a client certificate file is configured, it is loaded with CertPassword and
                // offered manually; with no file, the handler still uses TLS but sends no client
                // certificate.
                if (!string.IsNullOrEmpty(CertFile))
                {
                    Handler.ClientCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(CertFile, CertPassword));
                    Handler.CheckCertificateRevocationList = false;
                    Handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                }
            }

            // A handler passed this way is disposed together with the client at the end of this
            // block, so one handler serves exactly one request.
            using (HttpClient Client = (Handler == null ? new SystemHttpClient() : new SystemHttpClient(Handler)))
            {
                // ExtraHeaders become default headers of this short-lived client, so they apply
                // only to this one request.
                if (ExtraHeaders.Any())
                {
                    foreach (var extraHeader in ExtraHeaders)
                        Client.DefaultRequestHeaders.Add(extraHeader.Key, extraHeader.Value);
                }
        
                ConfigureAcceptHeaders(Client, RestfulResponse.XMLResponseMultiPart, null);
                
                // Blocks until the POST completes. The response body is buffered by default, so
                // the returned message stays readable after the client is disposed.
                Result = Client.PostAsync($"{BaseAddress}/workitems", RestfulRequest.BuildContent(Content) as MultipartContent).Result;
                HttpResponseMessage Response = Result;

                return Response;
            }
        }

        /// <summary>
        /// Searches work items with GET {BaseAddress}/workitems, turning the attributes of
        /// QueryDataSet into query terms, and returns the data sets parsed from the response body.
        /// </summary>
        public DicomDataSetCollection Query(DicomDataSet QueryDataSet)
        {
            HttpClientHandler Handler = null;
            
            string URL = $"{BaseAddress}/workitems";
            // Attributes listed here are left out of the URL; at present the list holds only
            // QueryRetrieveLevel.
            List<Keyword> NotToQueryOutput = new List<Keyword>()
            {
                Keyword.QueryRetrieveLevel
            };            
            string OutputSelectors = "";
            // Visits attributes through SequencePath values; each one not excluded becomes a query
            // term built by BuildSequenceQuery.
            QueryDataSet.ForEachAttribute(delegate(SequencePath Path)
            {
                // An excluded keyword is skipped only when its path has exactly one
                // parent-attribute entry; the same keyword reached through a longer path is still
                // sent.
                if (NotToQueryOutput.Contains(Path.TargetAttribute.KeywordCode) && Path.ParentAttributes.Count == 1)
                {
                    return;
                }
                else
                {
                    AppendQueryParameter(ref OutputSelectors, BuildSequenceQuery(Path, UseNamesInQuery));
                }
            });
            // Paging and matching options follow the attribute terms. For example, Offset 20 and
            // Limit 10 with the other settings at their defaults add offset=20, limit=10 and
            // includefield=all, in that order.
            if (Offset > 0)
            {
                AppendQueryParameter(ref OutputSelectors, string.Format("offset={0}", Offset));
            }
            if (Limit < int.MaxValue)
            {
                AppendQueryParameter(ref OutputSelectors, string.Format("limit={0}", Limit));
            }
            if (IncludeAll)
            {
                AppendQueryParameter(ref OutputSelectors, "includefield=all");
            }
            if (UseFuzzyMatching)
            {
                AppendQueryParameter(ref OutputSelectors, "fuzzymatching=true");
            }
            // OutputSelectors starts empty, so with no terms and no options the URL stays the bare
            // /workitems path.
            URL += OutputSelectors;
            
            // This checks the finished URL rather than BaseAddress, which gives the same result
            // because the URL starts with BaseAddress.
            if (URL.StartsWith("https"))
            {
                Handler = new HttpClientHandler()
                {
                    SslProtocols = System.Security.Authentication.SslProtocols.Tls12, 
                    ServerCertificateCustomValidationCallback = ServerCertificateCustomValidationCallback
                };
                if (!string.IsNullOrEmpty(CertFile))
                {
                    Handler.ClientCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(CertFile, CertPassword));
                    Handler.CheckCertificateRevocationList = false;
                    Handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                }
            }
        
            using (HttpClient Client = (Handler == null ? new SystemHttpClient() : new SystemHttpClient(Handler)))
            {
                // The ResolveLocalhost setting defaults to 1, so the substitution is on unless it
                // is set to 0 or less. The handler choice above was made earlier and is not
                // affected.
                if (DicomGlobal.GetRegWord("ResolveLocalhost", 1) > 0)
                {
                    if (URL.Contains("localhost"))
                    {
                        // string.Replace changes every occurrence, so "localhost" inside a query
                        // value is replaced as well.
                        URL = URL.Replace("localhost", "127.0.0.1");
                    }
                }
        
                if (ExtraHeaders.Any())
                {
                    foreach (var extraHeader in ExtraHeaders)
                        Client.DefaultRequestHeaders.Add(extraHeader.Key, extraHeader.Value);
                }
        
                ConfigureAcceptHeaders(Client, RestfulResponse.XMLResponseMultiPart, null);
                
                // Blocks on the GET, then hands the body to RestfulResponse to parse; its results
                // collection is returned as is.
                Result = Client.GetAsync(URL).Result;
                DicomDataSetCollection Workitems = (new RestfulResponse(Result.Content)).results;
                
                return Workitems;
            }
        }

        /// <summary>
        /// Sends PUT {BaseAddress}/workitems/{TransactionUID}/state with a one-item body that holds
        /// only the transaction UID and the requested state, and returns the raw response.
        /// </summary>
        public HttpResponseMessage ChangeState(UPSState State, string TransactionUID, DicomDataEncoding Encoding = DicomDataEncoding.Json)
        {
            // Both checks run before anything is built. The UID goes into both the body and the
            // URL path, and SCHEDULED is refused as a target state.
            if (string.IsNullOrEmpty(TransactionUID))
            {
                throw new Exception("TransactionUID cannot be null");
            }
            if (State == UPSState.SCHEDULED)
            {
                throw new Exception("State cannot be set to SCHEDULED");
            }
            // The initializer adds exactly two attributes; no other attributes of the work item
            // are sent.
            DicomDataSet Workitem = new DicomDataSet()
            {
                { Keyword.TransactionUID, TransactionUID },
                { Keyword.ProcedureStepState, State }
            };

            // Builds content the same way as Create, but the transfer syntax is fixed to
            // ExplicitVRLittleEndian rather than taken as a parameter; Encoding still drives the
            // accept types.
            WebContent Content = WebContent.CreateFromDataSets(new DicomDataSetCollection { Workitem }, (WorkItem) => { return CreateAcceptTypes(Encoding, DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian); }, (bool IsRoot, string Dummy) => { return new ContentTypeList(ContentType.ParseMulti(IsRoot ? DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian : "")); }, null, Encoder.BuildPath);
            
            HttpClientHandler Handler = null;

            if (BaseAddress.StartsWith("https"))
            {
                Handler = new HttpClientHandler()
                {
                    SslProtocols = System.Security.Authentication.SslProtocols.Tls12, 
                    ServerCertificateCustomValidationCallback = ServerCertificateCustomValidationCallback
                };
                if (!string.IsNullOrEmpty(CertFile))
                {
                    Handler.ClientCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(CertFile, CertPassword));
                    Handler.CheckCertificateRevocationList = false;
                    Handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                }
            }

            using (HttpClient Client = (Handler == null ? new SystemHttpClient() : new SystemHttpClient(Handler)))
            {
                if (ExtraHeaders.Any())
                {
                    foreach (var extraHeader in ExtraHeaders)
                        Client.DefaultRequestHeaders.Add(extraHeader.Key, extraHeader.Value);
                }
        
                ConfigureAcceptHeaders(Client, RestfulResponse.XMLResponseMultiPart, null);
                
                // The route uses TransactionUID as the work item path segment.
                Result = Client.PutAsync($"{BaseAddress}/workitems/{TransactionUID}/state", RestfulRequest.BuildContent(Content) as MultipartContent).Result;
                HttpResponseMessage Response = Result;

                return Response;
            }
        }

        /// <summary>
        /// Posts the given attributes to {BaseAddress}/workitems/{TransactionUID}/update and
        /// returns the raw response; only the attributes present in WorkItem are sent.
        /// </summary>
        public HttpResponseMessage Update(DicomDataSet WorkItem, string TransactionUID, DicomDataEncoding Encoding = DicomDataEncoding.Json, string TransferSyntax = "1.2.840.10008.1.2.1")
        {
            if (string.IsNullOrEmpty(TransactionUID))
            {
                throw new Exception("TransactionUID cannot be null");
            }
            // An empty data set is refused, so an update always carries at least one attribute.
            if (!System.Linq.Enumerable.Any(WorkItem))
            {
                throw new Exception("WorkItem must contain at least 1 element that is to be modified on target WorkItem");
            }
            
            // The collection holds just this one data set, as in Create.
            DicomDataSetCollection UpdatedWorkitems = new DicomDataSetCollection();
            UpdatedWorkitems.Add(WorkItem);
            WebContent Content = WebContent.CreateFromDataSets(UpdatedWorkitems, (DataSet) => { return CreateAcceptTypes(Encoding, TransferSyntax); }, (bool IsRoot, string Dummy) => { return new ContentTypeList(ContentType.ParseMulti(IsRoot ? TransferSyntax : "")); }, null, Encoder.BuildPath);
            
            HttpClientHandler Handler = null;

            if (BaseAddress.StartsWith("https"))
            {
                Handler = new HttpClientHandler()
                {
                    SslProtocols = System.Security.Authentication.SslProtocols.Tls12, 
                    ServerCertificateCustomValidationCallback = ServerCertificateCustomValidationCallback
                };
                if (!string.IsNullOrEmpty(CertFile))
                {
                    Handler.ClientCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(CertFile, CertPassword));
                    Handler.CheckCertificateRevocationList = false;
                    Handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                }
            }

            using (HttpClient Client = (Handler == null ? new SystemHttpClient() : new SystemHttpClient(Handler)))
            {
                if (ExtraHeaders.Any())
                {
                    foreach (var extraHeader in ExtraHeaders)
                        Client.DefaultRequestHeaders.Add(extraHeader.Key, extraHeader.Value);
                }
        
                ConfigureAcceptHeaders(Client, RestfulResponse.XMLResponseMultiPart, null);
                
                string URL = $"{BaseAddress}/workitems/{TransactionUID}/update";
                Result = Client.PostAsync(URL, RestfulRequest.BuildContent(Content) as MultipartContent).Result;
                HttpResponseMessage Response = Result;

                return Response;
            }
        }

        /// <summary>
        /// Fetches one work item with GET {BaseAddress}/workitems/{WorkItemUID} and returns the
        /// first data set parsed from the response, or null when none came back.
        /// </summary>
        public DicomDataSet Retrieve(string WorkItemUID)
        {
            HttpClientHandler Handler = null;
            // WorkItemUID is not checked, so an empty value sends the request to the /workitems/
            // collection path itself.
            string URL = BaseAddress + "/workitems/" + WorkItemUID;

            // The URL starts with BaseAddress, so this scheme check agrees with the methods that
            // test BaseAddress directly.
            if (URL.StartsWith("https"))
            {
                Handler = new HttpClientHandler()
                {
                    SslProtocols = System.Security.Authentication.SslProtocols.Tls12, 
                    ServerCertificateCustomValidationCallback = ServerCertificateCustomValidationCallback
                };
                if (!string.IsNullOrEmpty(CertFile))
                {
                    Handler.ClientCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(CertFile, CertPassword));
                    Handler.CheckCertificateRevocationList = false;
                    Handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                }
            }
            using (HttpClient Client = (Handler == null ? new SystemHttpClient() : new SystemHttpClient(Handler)))
            {
                if (DicomGlobal.GetRegWord("ResolveLocalhost", 1) > 0)
                {
                    if (URL.Contains("localhost"))
                    {
                        URL = URL.Replace("localhost", "127.0.0.1");
                    }
                }
        
                if (ExtraHeaders.Any())
                {
                    foreach (var extraHeader in ExtraHeaders)
                        Client.DefaultRequestHeaders.Add(extraHeader.Key, extraHeader.Value);
                }
        
                // Accept headers here come from a content type list built for
                // ExplicitVRLittleEndian, not from ConfigureAcceptHeaders as in Query.
                ToContentTypes(new List<string> { DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian }).AddAcceptHeaders(Client);

                Result = Client.GetAsync(URL).Result;
                DicomDataSetCollection Collection = (new RestfulResponse(Result.Content)).results;
                // FirstOrDefault drops any extra data sets and gives null for an empty results
                // collection.
                DicomDataSet Dataset = Collection.FirstOrDefault();

                return Dataset;
            }
        }

        /// <summary>
        /// Posts to {BaseAddress}/workitems/{WorkItemUID}/cancelrequest with the optional reason as
        /// the body and returns the raw response.
        /// </summary>
        public HttpResponseMessage RequestCancel(string WorkItemUID, DicomDataSet ReasonForCancellation = null, DicomDataEncoding Encoding = DicomDataEncoding.Json, string TransferSyntax = "1.2.840.10008.1.2.1")
        {
            if (string.IsNullOrEmpty(WorkItemUID))
            {
                throw new Exception("WorkItemUID cannot be null");
            }
            
            DicomDataSetCollection DataSetCollection = new DicomDataSetCollection();
            // The reason is added even when it is null, so the collection always has one entry;
            // how a null entry is encoded is left to WebContent.CreateFromDataSets.
            DataSetCollection.Add(ReasonForCancellation);
            WebContent Content = WebContent.CreateFromDataSets(DataSetCollection, (DataSet) => { return CreateAcceptTypes(Encoding, TransferSyntax); }, (bool IsRoot, string Dummy) => { return new ContentTypeList(ContentType.ParseMulti(IsRoot ? TransferSyntax : "")); }, null, Encoder.BuildPath);
            
            HttpClientHandler Handler = null;

            if (BaseAddress.StartsWith("https"))
            {
                Handler = new HttpClientHandler()
                {
                    SslProtocols = System.Security.Authentication.SslProtocols.Tls12, 
                    ServerCertificateCustomValidationCallback = ServerCertificateCustomValidationCallback
                };
                if (!string.IsNullOrEmpty(CertFile))
                {
                    Handler.ClientCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(CertFile, CertPassword));
                    Handler.CheckCertificateRevocationList = false;
                    Handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                }
            }

            using (HttpClient Client = (Handler == null ? new SystemHttpClient() : new SystemHttpClient(Handler)))
            {
                if (ExtraHeaders.Any())
                {
                    foreach (var extraHeader in ExtraHeaders)
                        Client.DefaultRequestHeaders.Add(extraHeader.Key, extraHeader.Value);
                }
        
                ConfigureAcceptHeaders(Client, RestfulResponse.XMLResponseMultiPart, null);
                
                string URL = $"{BaseAddress}/workitems/{WorkItemUID}/cancelrequest";
                Result = Client.PostAsync(URL, RestfulRequest.BuildContent(Content) as MultipartContent).Result;
                HttpResponseMessage Response = Result;

                return Response;
            }
        }

        /// <summary>
        /// Registers AETitle as a subscriber with a POST that has no body. The URL shape depends on
        /// Resource, always carries the deletionlock flag, and gets a filter parameter when
        /// FilterDataSet yields any terms.
        /// </summary>
        public HttpResponseMessage Subscribe(SubscribeTargetResource Resource, bool DeletionLock, string AETitle, string WorkItemUID, DicomDataSet FilterDataSet)
        {
            // AETitle is checked first, so a missing title fails before the filter is built or
            // Resource is inspected.
            if (String.IsNullOrEmpty(AETitle))
            {
                throw new Exception("AETitle cannot be null for Subscribe transaction");
            }

            List<Keyword> NotToQueryOutput = new List<Keyword>()
            {
                Keyword.QueryRetrieveLevel
            };
            string FilterQueryString = "";
            // A null filter is replaced by an empty data set, which produces no filter terms.
            if (FilterDataSet == null)
            {
                FilterDataSet = new DicomDataSet();
            }
            FilterDataSet.ForEachAttribute(delegate(SequencePath Path)
            {
                if (NotToQueryOutput.Contains(Path.TargetAttribute.KeywordCode) && Path.ParentAttributes.Count == 1)
                {
                    return;
                }
                else
                {
                    // AppendListValue joins the terms into one list, rather than adding them as
                    // separate query parameters as Query does.
                    AppendListValue(ref FilterQueryString, BuildSequenceFilter(Path, UseNamesInQuery));
                }
            });
            if (!string.IsNullOrEmpty(FilterQueryString))
            {
                // The prefix starts with & because it follows the deletionlock parameter, which
                // opens the query string with ?.
                FilterQueryString = "&filter=" + FilterQueryString + ")";
            }
            // After prefixing, any non-empty filter string contains '=', so this is true exactly
            // when the prefix was added.
            bool HasFilter = FilterQueryString.Contains('=');
                
            HttpClientHandler Handler = null;
            string URL = $"{BaseAddress}/workitems/";
                
            // Worklist and FilteredWorklist use fixed UID path segments, and Workitem uses the
            // caller's WorkItemUID; any other value throws.
            switch (Resource)
            {
                case SubscribeTargetResource.Worklist:
                    URL += "1.2.840.10008.5.1.4.34.5/subscribers/" + AETitle;
                    break;
                    
                case SubscribeTargetResource.FilteredWorklist:
                    // FilteredWorklist needs at least one filter term, while the other resources
                    // accept an empty filter.
                    if (!HasFilter)
                    {
                        throw new Exception("FilterDataSet must contain filter values for target resource: FilteredWorklist");
                    }
                    URL += "1.2.840.10008.5.1.4.34.5.1/subscribers/" + AETitle;
                    break;
                        
                case SubscribeTargetResource.Workitem:
                    if (String.IsNullOrEmpty(WorkItemUID))
                    {
                        throw new Exception("WorkitemUID cannot be null for target resource: Workitem");
                    }
                    URL += WorkItemUID + "/subscribers/" + AETitle;
                    break;

                default:
                    throw new Exception($"Invalid Target Resource: {Resource}");
            }
            // A bool interpolates as True or False, so the query reads ?deletionlock=True or
            // ?deletionlock=False.
            URL += $"?deletionlock={DeletionLock}";
            // The filter is appended for any resource, not only FilteredWorklist. For example,
            // Worklist with AE title AE1, no lock and one filter term gives
            // .../subscribers/AE1?deletionlock=False followed by &filter= and the term.
            if (HasFilter)
            {
                URL += FilterQueryString;
            }
                
            if (BaseAddress.StartsWith("https"))
            {
                Handler = new HttpClientHandler()
                {
                    SslProtocols = System.Security.Authentication.SslProtocols.Tls12, 
                    ServerCertificateCustomValidationCallback = ServerCertificateCustomValidationCallback
                };
                if (!string.IsNullOrEmpty(CertFile))
                {
                    Handler.ClientCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(CertFile, CertPassword));
                    Handler.CheckCertificateRevocationList = false;
                    Handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                }
            }
        
            using (HttpClient Client = (Handler == null ? new SystemHttpClient() : new SystemHttpClient(Handler)))
            {
                if (DicomGlobal.GetRegWord("ResolveLocalhost", 1) > 0)
                {
                    if (URL.Contains("localhost"))
                    {
                        URL = URL.Replace("localhost", "127.0.0.1");
                    }
                }
        
                if (ExtraHeaders.Any())
                {
                    foreach (var extraHeader in ExtraHeaders)
                        Client.DefaultRequestHeaders.Add(extraHeader.Key, extraHeader.Value);
                }
        
                // Both accept header helpers are applied: first the content type list, then
                // ConfigureAcceptHeaders.
                ToContentTypes(new List<string> { DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian }).AddAcceptHeaders(Client);
                ConfigureAcceptHeaders(Client, RestfulResponse.XMLResponseMultiPart, null);

                // Null content means the POST carries no body; everything the server receives is
                // in the URL and headers.
                Result = Client.PostAsync(URL, null).Result;
                HttpResponseMessage Response = Result;

                return Response;
            }
        }

        /// <summary>
        /// Removes a subscription with DELETE on the same URL shapes Subscribe uses, but without
        /// deletionlock or filter parameters.
        /// </summary>
        public HttpResponseMessage Unsubscribe(SubscribeTargetResource Resource, string AETitle, string WorkItemUID)
        {
            if (String.IsNullOrEmpty(AETitle))
            {
                throw new Exception("AETitle cannot be null for Subscribe transaction");
            }
            
            string URL = BaseAddress + "/workitems/";
            HttpClientHandler Handler = null;
            switch (Resource)
            {
                case SubscribeTargetResource.Worklist:
                    URL += "1.2.840.10008.5.1.4.34.5/subscribers/" + AETitle;
                    break;
                    
                case SubscribeTargetResource.FilteredWorklist:
                    // Unlike in Subscribe, no filter is required or sent for FilteredWorklist
                    // here.
                    URL += "1.2.840.10008.5.1.4.34.5.1/subscribers/" + AETitle;
                    break;
                    
                case SubscribeTargetResource.Workitem:
                    if (String.IsNullOrEmpty(WorkItemUID))
                    {
                        throw new Exception("WorkitemUID cannot be null for target resource: Workitem");
                    }
                    URL += WorkItemUID + "/subscribers/" + AETitle;
                    break;

                default:
                    throw new Exception($"Invalid Target Resource: {Resource}");
            }

            if (URL.StartsWith("https"))
            {
                Handler = new HttpClientHandler()
                {
                    SslProtocols = System.Security.Authentication.SslProtocols.Tls12, 
                    ServerCertificateCustomValidationCallback = ServerCertificateCustomValidationCallback
                };
                if (!string.IsNullOrEmpty(CertFile))
                {
                    Handler.ClientCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(CertFile, CertPassword));
                    Handler.CheckCertificateRevocationList = false;
                    Handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                }
            }
    
            using (HttpClient Client = (Handler == null ? new SystemHttpClient() : new SystemHttpClient(Handler)))
            {
                // The https decision above used the URL before this substitution, so only the
                // request target changes.
                if (DicomGlobal.GetRegWord("ResolveLocalhost", 1) > 0)
                {
                    if (URL.Contains("localhost"))
                    {
                        URL = URL.Replace("localhost", "127.0.0.1");
                    }
                }
    
                if (ExtraHeaders.Any())
                {
                    foreach (var extraHeader in ExtraHeaders)
                        Client.DefaultRequestHeaders.Add(extraHeader.Key, extraHeader.Value);
                }
    
                ToContentTypes(new List<string> { DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian }).AddAcceptHeaders(Client);
                ConfigureAcceptHeaders(Client, RestfulResponse.XMLResponseMultiPart, null);
    
                // Blocks on the DELETE and returns the raw response.
                Result = Client.DeleteAsync(URL).Result;
                HttpResponseMessage Response = Result;

                return Response;
            }
        }

        /// <summary>
        /// Suspends a worklist-level subscription with a body-less POST to the subscriber URL plus
        /// /suspend; subscriptions to a single work item are refused.
        /// </summary>
        public HttpResponseMessage SuspendGlobalSubscription(SubscribeTargetResource Resource, string AETitle)
        {
            if (String.IsNullOrEmpty(AETitle))
            {
                throw new Exception("AETitle cannot be null for Subscribe transaction");
            }
            
            HttpClientHandler Handler = null;

            string URL = BaseAddress + "/workitems/";
            switch (Resource)
            {
                case SubscribeTargetResource.Worklist:
                    URL += "1.2.840.10008.5.1.4.34.5/subscribers/" + AETitle + "/suspend";
                    break;
                
                case SubscribeTargetResource.FilteredWorklist:
                    URL += "1.2.840.10008.5.1.4.34.5.1/subscribers/" + AETitle + "/suspend";
                    break;
                    
                case SubscribeTargetResource.Workitem:
                    // Workitem is rejected in its own case so the message names the allowed
                    // resources; the default case covers every other value.
                    throw new Exception("Invalid Target Resource: Workitem. Only Worklist and FilteredWorklist are allowed");

                default:
                    throw new Exception($"Invalid Target Resource: {Resource}");
            }
            
            if (BaseAddress.StartsWith("https"))
            {
                Handler = new HttpClientHandler()
                {
                    SslProtocols = System.Security.Authentication.SslProtocols.Tls12, 
                    ServerCertificateCustomValidationCallback = ServerCertificateCustomValidationCallback
                };
                if (!string.IsNullOrEmpty(CertFile))
                {
                    Handler.ClientCertificates.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(CertFile, CertPassword));
                    Handler.CheckCertificateRevocationList = false;
                    Handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                }
            }
        
            using (HttpClient Client = (Handler == null ? new SystemHttpClient() : new SystemHttpClient(Handler)))
            {
                if (DicomGlobal.GetRegWord("ResolveLocalhost", 1) > 0)
                {
                    if (URL.Contains("localhost"))
                    {
                        URL = URL.Replace("localhost", "127.0.0.1");
                    }
                }
        
                if (ExtraHeaders.Any())
                {
                    foreach (var extraHeader in ExtraHeaders)
                        Client.DefaultRequestHeaders.Add(extraHeader.Key, extraHeader.Value);
                }
        
                ToContentTypes(new List<string> { DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian }).AddAcceptHeaders(Client);
                ConfigureAcceptHeaders(Client, RestfulResponse.XMLResponseMultiPart, null);

                // As in Subscribe, the POST has no body and the target is fully described by the
                // URL.
                Result = Client.PostAsync(URL, null).Result;
                HttpResponseMessage Response = Result;

                return Response;
            }
        }
    }
}
