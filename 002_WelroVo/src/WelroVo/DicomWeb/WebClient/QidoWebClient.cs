/*
 * Builds and sends a DICOMweb QIDO search and gathers the JSON replies into one
 * DicomDataSetCollection. QueryAsync first sets the resource path and paging parameters on the
 * Destination URL. It then walks the paths of the query dataset and adds one query parameter per
 * attribute it selects. Finally it sends one GET per entry in TransferSyntaxes. The paging and
 * matching settings are read from the fields when QueryAsync runs, so they must be set before the
 * call, and each response outcome is written to the inherited transport log.
 */
using WelroVo.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.Net;
using System.Net.Http.Formatting;

namespace WelroVo.DicomWeb.WebClient
{
  public class QidoWebClient : DicomWebClient
  {
    /// <summary>
    /// By default the query starts at the first result, has no practical cap on count, uses exact
    /// matching, puts names in parameters and includes all default keywords.
    /// </summary>
    private int intOffset = 0;
    private bool boolFuzzyMatch = false;
    private bool boolUseNamesInQuery = true;
    private int intLimit = int.MaxValue;
    private bool boolIncludeAll = true;

    /// <summary>
    /// QueryAsync sends a separate request for each entry here, with that value in a
    /// transfer-syntax header, so the default list leads to one request.
    /// </summary>
    private List<string> lstTransferSyntaxes = new List<string>() { "1.2.840.10008.1.2.1" };

    public QidoWebClient(string Destination) : base(Destination) { }

    #region Properties
    /// <summary>
    /// True to use names (vs. groupxxx,elementxxx) in query
    /// </summary>
    public bool UseNamesInQuery { get => boolUseNamesInQuery; set => boolUseNamesInQuery = value; }
    /// <summary>
    /// Offset in query
    /// </summary>
    public int Offset { get => intOffset; set => intOffset = value; }
    /// <summary>
    /// Limit in query
    /// </summary>
    public int Limit { get => intLimit; set => intLimit = value; }
    /// <summary>
    /// True to include all default keywords
    /// </summary>
    public bool IncludeAll { get => boolIncludeAll; set => boolIncludeAll = value; }
    /// <summary>
    /// True to use fuzzy matching in query
    /// </summary>
    public bool UseFuzzyMatching { get => boolFuzzyMatch; set => boolFuzzyMatch = value; }
    /// <summary>
    /// If this is set to an empty list, QueryAsync sends no request and returns an empty
    /// collection.
    /// </summary>
    public List<string> TransferSyntaxes { get => lstTransferSyntaxes; set => lstTransferSyntaxes = value; }


    #endregion

    /// <summary>
    /// Perform a Qido Query
    /// </summary>
    /// <param name="QueryDataSet">Dataset of query parameters</param>
    /// <param name="Level">Query level</param>
    /// <returns>Collection of results or empty collection</returns>
    public DicomDataSetCollection Query(DicomDataSet QueryDataSet, QueryLevel Level = QueryLevel.NONE)
    {
      // Blocks the calling thread until QueryAsync has completed, then returns its collection.
      return QueryAsync(QueryDataSet, Level).Result;
    }
    /// <summary>
    /// Asynchronously Perform a Qido Query
    /// </summary>
    /// <param name="QueryDataSet">Dataset of query parameters</param>
    /// <param name="Level">Query level</param>
    /// <returns>Collection of results or empty collection</returns>
    public async Task<DicomDataSetCollection> QueryAsync(DicomDataSet QueryDataSet, QueryLevel Level = QueryLevel.NONE)
    {
      lstTransportLog.Add("---QueryAsync:" + Level.ToString() + ":" + Destination);
      DicomDataSetCollection collReturn = new DicomDataSetCollection();

      var uri = this.Destination;

      // One trailing slash is dropped so that the path segments added below join with a single
      // separator.
      if (uri.Substring(uri.Length-1)=="/")
      {
        uri = uri.Substring(0,uri.Length - 1);
      }

      if (!uri.EndsWith("/studies") && !uri.EndsWith("/series") && !uri.EndsWith("/instances"))
      {
        switch (Level)
        {
          case QueryLevel.STUDY:
            uri += "/studies?limit=" + intLimit.ToString() + "&offset=" + intOffset.ToString() + "&fuzzymatching=" + boolFuzzyMatch.ToString().ToLower();
            break;
          case QueryLevel.SERIES:
            uri += "/series?limit=" + intLimit.ToString() + "&offset=" + intOffset.ToString() + "&fuzzymatching=" + boolFuzzyMatch.ToString().ToLower();
            break;
          case QueryLevel.INSTANCE:
            uri += "/instances?limit=" + intLimit.ToString() + "&offset=" + intOffset.ToString() + "&fuzzymatching=" + boolFuzzyMatch.ToString().ToLower();
            break;
          default:
            // NONE, and any other level, puts the parameters directly on the base URL with no
            // resource segment.
            uri += "?limit=" + intLimit.ToString() + "&offset=" + intOffset.ToString() + "&fuzzymatching=" + boolFuzzyMatch.ToString().ToLower();
            break;
        }
      }

      string strQuery = "";

      if (QueryDataSet != null)
      {

        // This only ever sets IncludeAll to true, so a false setting leaves the dataset's own
        // value unchanged.
        if (boolIncludeAll) QueryDataSet.IncludeAll = true;

        // An attribute whose keyword is in this list is always sent, however deep its path is.
        var lstKeywords = new List<Keyword>
        {
          Keyword.StudyDate, Keyword.StudyTime, Keyword.AccessionNumber, Keyword.InstanceAvailability,
          Keyword.ModalitiesInStudy, Keyword.ReferringPhysicianName, Keyword.PatientName, Keyword.PatientID,
          Keyword.IssuerofPatientID, Keyword.StudyDescription, Keyword.StudyInstanceUID, Keyword.StudyID,
          Keyword.NumberofStudyRelatedSeries, Keyword.NumberofStudyRelatedInstances, Keyword.RetrieveURL,
          Keyword.Modality, Keyword.SeriesDescription, Keyword.SeriesInstanceUID, Keyword.SOPClassUID,
          Keyword.NumberofSeriesRelatedInstances, Keyword.SeriesNumber, Keyword.SOPInstanceUID, Keyword.InstanceNumber,
          Keyword.SpecificCharacterSet, Keyword.SOPClassUID, Keyword.ImageComments, Keyword.ImageType,
          Keyword.RetrieveURL
        };


        // Recursively walk the dataset paths
        QueryDataSet.Paths.WalkPaths(delegate (SequencePath path)
        {
          // Attributes in this list are sent as query parameters with the value they hold in the
          // dataset.
          if (lstKeywords.Contains(path.TargetAttribute.KeywordCode))
          {
            DicomWebClient.AppendQueryParameter(ref strQuery, DicomWebClient.BuildSequenceQuery(path, this.UseNamesInQuery));
            return;
          }



          // A path outside the list whose ParentAttributes holds exactly one entry adds nothing,
          // and any other path is appended.
          if (path.ParentAttributes.Count == 1) return;

          DicomWebClient.AppendQueryParameter(ref strQuery, DicomWebClient.BuildSequenceQuery(path, this.UseNamesInQuery));
        });
      }

      // If the assembled string is not an absolute URI, no request is sent and the empty
      // collection is returned.
      if (Uri.TryCreate(uri, UriKind.Absolute, out var queryUri))
      {
        HttpClient connection = new HttpClient();

        var builder = new UriBuilder(uri);
        // The paging parameters already in uri and the attribute parameters from the walk are
        // merged with exactly one '&' between them and a single leading '?'.
        string strExisting = builder.Query.TrimStart('?');
        // AppendQueryParameter starts strQuery with '?', and the Query setter adds its own.
        string strAdded = strQuery.TrimStart('?');
        builder.Query = (strExisting.Length > 0 && strAdded.Length > 0) ? strExisting + "&" + strAdded : strExisting + strAdded;
        queryUri = builder.Uri;

        foreach (string strSyntax in lstTransferSyntaxes)
        {
          lstTransportLog.Add("---QueryAsync:Transfer:" + strSyntax);
          // The same HttpClient is reused for every transfer syntax, so the headers are cleared
          // and set again on each pass to keep old values from building up.
          connection.DefaultRequestHeaders.Accept.Clear();
          connection.DefaultRequestHeaders.Remove("transfer-syntax");
          connection.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("multipart/related"));
          connection.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/dicom+json"));
          connection.DefaultRequestHeaders.Add("transfer-syntax", strSyntax);

          var resp = await connection.GetAsync(queryUri).ConfigureAwait(false);
          if (resp.StatusCode == HttpStatusCode.OK)
          {
            // Every successful request adds its results to the same collection, so with several
            // transfer syntaxes it holds the replies from each one.
            var json = await resp.Content.ReadAsStringAsync();

            collReturn.AddFromJson(json);
          }
          else if (resp.StatusCode == HttpStatusCode.NoContent) 
          { 
            // If the header is missing or not a number, TryParse leaves remaining at 0, and that
            // is the value logged.
            resp.Headers.TryGetValues("x-total-remaining", out IEnumerable<string> values);
            double.TryParse(values?.FirstOrDefault(), out double remaining);
            lstTransportLog.Add(strSyntax + ": No results remaining =" + remaining.ToString());
          }
          else
          {
            resp.Headers.TryGetValues("x-total-remaining", out IEnumerable<string> values);
            double.TryParse(values?.FirstOrDefault(), out double remaining);
            // A failed request does not throw; it is only logged, and the loop moves on to the
            // next syntax.
            lstTransportLog.Add(strSyntax + ": " + queryUri.ToString() + "<<<error<<<" + ":total-remaining=" + remaining.ToString() + " status code=" + resp.StatusCode.ToString() + " reason=" + resp.ReasonPhrase + " IsSuccessStatusCode=" + resp.IsSuccessStatusCode.ToString());
          }
        }
      }

      // The collection is empty when no request returned OK.
      return collReturn;
    }


  }
}
