/*
 * Carries one worklist request and its outcome between the web layer and a handler. Each internal
 * constructor fills the fields that fit its kind of call, and the handler reads them, then fills
 * Results or Warnings and calls SetSuccess or SetFailed. Every constructor starts Status at
 * InternalServerError, so a handler that reports nothing leaves the request failed. QueryDataSet
 * turns the stored query-string pairs into a matching data set at the requested level. It expands
 * includefield=all into a fixed list of keyword paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using WelroVo.Enums;
using WelroVo.DicomWeb.Internal;

namespace WelroVo.DicomWeb
{
  /// <summary>
  /// Worklist event arguments
  /// </summary>
  public class WorklistEventArgs
  {
    /// <summary>
    /// Worklist event arguments
    /// </summary>
    internal WorklistEventArgs(WorkItemOperation operation)
    {
      Operation = operation;
      // The status stays a server error until SetSuccess replaces it.
      Status = HttpStatusCode.InternalServerError;
    }

    /// <summary>
    /// Worklist event arguments
    /// </summary>
    internal WorklistEventArgs(WorkItemOperation operation, DicomDataSet workItem, HttpRequestMessage request, string transactionUID)
    {
      Operation = operation;
      // For RequestCancellation the data set is the cancellation reason, so WorkItem stays null,
      // and for every other operation the reverse holds.
      if (operation == WorkItemOperation.RequestCancellation)
        ReasonForCancellation = workItem;
      else
        WorkItem = workItem;
      Request = request;
      Status = HttpStatusCode.InternalServerError;
      // The same string is read as a transaction UID for ChangeState and Update and as a work item
      // UID otherwise, e.g. Update with "1.2.3" sets TransactionUID and leaves WorkItemUID null.
      if (operation == WorkItemOperation.ChangeState || operation == WorkItemOperation.Update)
        TransactionUID = transactionUID;
      else
        WorkItemUID = transactionUID;
    }

    /// <summary>
    /// Worklist event arguments
    /// </summary>
    internal WorklistEventArgs(WorkItemOperation operation, string workItemUID, string transferSyntax, HttpRequestMessage request)
    {
      Operation = operation;
      WorkItemUID = workItemUID;
      Request = request;
      TransferSyntax = transferSyntax;
      Status = HttpStatusCode.InternalServerError;
    }

    /// <summary>
    /// Worklist event arguments
    /// </summary>
    internal WorklistEventArgs(WorkItemOperation operation, List<KeyValuePair<string, string>> queryStrings, QueryRoot root, QueryLevel level, HttpRequestMessage request)
    {
      Operation = operation;
      Request = request;
      Status = HttpStatusCode.InternalServerError;
      Root = root;
      Level = level;
      QueryStrings = queryStrings;
      Limit = ContentTypeProvider.GetValue(queryStrings, "limit", int.MaxValue);
      Offset = ContentTypeProvider.GetValue(queryStrings, "offset", 0);
      // The key must be exactly "fuzzymatching" and the value exactly "true". A missing key yields
      // a default pair whose Value is null, so the flag is false, and with duplicate keys the
      // first one decides.
      FuzzyMatching = queryStrings.FirstOrDefault(value => value.Key == "fuzzymatching").Value == "true";
    }

    /// <summary>
    /// Get the query data set
    /// </summary>
    public DicomDataSet QueryDataSet()
    {
      // A new data set is built on each call, so later changes to QueryStrings show up in the next
      // call.
      DicomDataSet ds = new DicomDataSet();
      // Every level is written as its enum name in upper case, so IMAGE gives "IMAGE".
      switch (Level)
      {
        case QueryLevel.IMAGE:
          ds.Add(Keyword.QueryRetrieveLevel, "IMAGE");
          break;
        default:
          ds.Add(Keyword.QueryRetrieveLevel, Level.ToString().ToUpper());
          break;
      }
      // Instances made by the non-query constructors have no query strings, so their data set
      // holds only the level.
      if (QueryStrings != null)
      {
        foreach (KeyValuePair<string, string> parameters in QueryStrings)
          switch (parameters.Key)
          {
            // includefield asks for a return key, so the attribute is added with a null value
            // rather than a match value.
            case "includefield":
              switch (parameters.Value)
              {
                // "all" adds each path in IncludeAllFields as an empty return key.
                case "all":
                  foreach (List<Keyword> include in IncludeAllFields.Select(value => Internal.RestfulController.ParseKeywordPath(value)))
                    Internal.RestfulController.SetElementValue(ds, include, null);
                  break;
                default:
                  List<Keyword> keyword = Internal.RestfulController.ParseKeywordPath(parameters.Value);
                  Internal.RestfulController.SetElementValue(ds, keyword, null);
                  break;
              }
              break;
            default:
              // Every other key is read as a keyword path, and its value becomes the value to
              // match.
              List<Keyword> k = Internal.RestfulController.ParseKeywordPath(parameters.Key);
              string v = parameters.Value;
              Internal.RestfulController.SetElementValue(ds, k, v);
              break;
          }
      }
      return ds;
    }

    /// <summary>
    /// Operation
    /// </summary>
    public WorkItemOperation Operation { get; internal set; }

    /// <summary>
    /// Worklist UID
    /// </summary>
    public string WorkItemUID { get; internal set; }

    /// <summary>
    /// Transaction UID
    /// </summary>
    public string TransactionUID { get; internal set; }

    /// <summary>
    /// Worklist item
    /// </summary>
    public DicomDataSet WorkItem { get; private set; }

    /// <summary>
    /// Reason for cancellation
    /// </summary>
    public DicomDataSet ReasonForCancellation { get; private set; }

    /// <summary>
    /// Http request message
    /// </summary>
    public HttpRequestMessage Request { get; private set; }

    /// <summary>
    /// Query strings
    /// </summary>
    public List<KeyValuePair<string, string>> QueryStrings { get; internal set; }

    /// <summary>
    /// Query/retrieve root
    /// </summary>
    public QueryRoot Root { get; private set; }

    /// <summary>
    /// Query/retrieve level
    /// </summary>
    public QueryLevel Level { get; private set; }

    /// <summary>
    /// Transfer syntax
    /// </summary>
    public string TransferSyntax { get; set; }

    /// <summary>
    /// Requested content type
    /// </summary>
    public List<ContentType> RequestedContentTypes { get; set; }

    /// <summary>
    /// Page size
    /// </summary>
    public int Limit { get; set; }

    /// <summary>
    /// Page 
    /// </summary>
    public int Offset { get; set; }

    /// <summary>
    /// Results
    /// </summary>
    public DicomDataSetCollection Results { get; set; }

    /// <summary>
    /// Warnings
    /// </summary>
    public List<string> Warnings { get; } = new List<string>();

    /// <summary>
    /// Fuzzy matching
    /// </summary>
    public bool FuzzyMatching { get; }

    /// <summary>
    /// AE title of subscriber
    /// </summary>
    public string SubscriberAETitle { get; internal set; }

    /// <summary>
    /// Deletion lock
    /// </summary>
    public bool DeletionLock { get; internal set; }

    /// <summary>
    /// Subscribe target resource
    /// </summary>
    public SubscribeTargetResource SubscribeTargetResource { get; internal set; }

    #region Internal
    /// <summary>
    /// Filled by SetSuccess or SetFailed, and internal, so handlers outside the assembly cannot set
    /// it directly.
    /// </summary>
    internal DicomDataSet ResponseDataSet { get; set; }

    internal HttpStatusCode Status { get; set; }

    /// <summary>
    /// Set success
    /// </summary>
    public void SetSuccess()
    {
      // A new data set replaces any earlier response, so the last SetSuccess or SetFailed call
      // wins.
      ResponseDataSet = new DicomDataSet();
      // A Status of 0 marks success in the response data set.
      ResponseDataSet.Add(Keyword.Status, 0);
      Status = HttpStatusCode.OK;
    }

    /// <summary>
    /// Set failed
    /// </summary>
    public void SetFailed(int status, string errorComment = null)
    {
      ResponseDataSet = new DicomDataSet();
      // The caller's status number goes into the data set as given, while the HTTP status below
      // stays a server error whatever that number is.
      ResponseDataSet.Add(Keyword.Status, status);
      // A null or empty comment adds no ErrorComment attribute.
      if (!string.IsNullOrEmpty(errorComment))
        ResponseDataSet.Add(Keyword.ErrorComment, errorComment);
      Status = HttpStatusCode.InternalServerError;
    }
    #endregion

    /// <summary>
    /// Return keys added for includefield=all. Plain entries are single keywords, and each dotted
    /// entry names a code sequence and then an attribute inside it, which ParseKeywordPath turns
    /// into a two-keyword path.
    /// </summary>
    static readonly List<string> IncludeAllFields = new List<string>(new string[] {
      // Universal matching/return
      Keyword.SpecificCharacterSet.ToString(),
      Keyword.SOPClassUID.ToString(),
      Keyword.SOPInstanceUID.ToString(),
      // Scheduled Procedure Step Matching
      Keyword.ProcedureStepState.ToString(),
      string.Format("{0}.{1}", Keyword.ScheduledStationNameCodeSequence, Keyword.CodeValue),
      string.Format("{0}.{1}", Keyword.ScheduledStationNameCodeSequence, Keyword.CodingSchemeDesignator),
      string.Format("{0}.{1}", Keyword.ScheduledStationNameCodeSequence, Keyword.CodeMeaning),
      // Patient
      Keyword.StudyInstanceUID.ToString(),
      Keyword.PatientName.ToString(),
      Keyword.PatientID.ToString(),
      Keyword.PatientSex.ToString(),
      Keyword.PatientBirthDate.ToString(),
      // Study
      Keyword.StudyDate.ToString(),
      Keyword.StudyDescription.ToString(),
      Keyword.AccessionNumber.ToString()
    });
  }

}
