/*
 * Parses a DICOMweb HTTP response body into data sets and bulk data. The constructor splits the
 * content into parts, and Add sorts each part by media type. DICOM JSON, XML and binary parts
 * become data sets in results, while other parts with a Content-Location are kept in BulkData
 * under that URI. ResolveInternalUris, called afterwards, lets each data set fetch those stored
 * parts through GetBulkData.
 */
using WelroVo.Enums;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace WelroVo.DicomWeb
{
  public class RestfulResponse
  {
    public DicomDataSetCollection results = new DicomDataSetCollection();
    public Dictionary<Uri, HttpContent> BulkData = new Dictionary<Uri, HttpContent>();
    public static bool XMLResponseMultiPart = true;

    public RestfulResponse(HttpContent content)
    {
      ForEachPart(content, Add);
    }
    internal static Dictionary<HttpContentHeaders, byte[]> ReadHeaderBytes(HttpContent response)
    {
      Dictionary<HttpContentHeaders, byte[]> pairs = new Dictionary<HttpContentHeaders, byte[]>();

      void add(HttpContent part)
      {
        // The body is read in full by blocking on the async read.
        var bytes = part.ReadAsByteArrayAsync().Result; // have to read bytes because content gets disposed
        pairs.Add(part.Headers, bytes);
      }

      ForEachPart(response, add);
      return pairs;
    }

    internal static void ForEachPart(HttpContent response, Action<HttpContent> AddPart)
      {
      // Content that is not multipart is treated as one part and handed straight to the callback.
      if (!response.IsMimeMultipartContent())
        {
        AddPart(response);
        return;
        }

      MultipartMemoryStreamProvider streams = null;

      // workaround for Mono needing this call. 
      Task task = Task.Factory.StartNew(() => streams = response.ReadAsMultipartAsync().Result,
        CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
      // streams is assigned only inside the task, so it must not be read before this wait returns.
      task.Wait();

      foreach (HttpContent content in streams.Contents)
        AddPart(content);
      }

    private void Add(HttpContent content)
      {
      ContentType type = new ContentType(content.Headers.ContentType);
      // The switch uses only the parsed media type; the transfer syntax is passed on to the JSON
      // and XML readers.
      switch (type.Type)
        {
        case "application/dicom+json":
          results.ReadJson(content.ReadAsStreamAsync().Result, type.TransferSyntax);
          break;
        case "application/dicom+xml":
          // XML data sets are read with validation turned off.
          DicomDataSet ds = new DicomDataSet() { ValidationTypes = ValidationTypes.None };
          ds.ReadXml(content.ReadAsStreamAsync().Result, type.TransferSyntax);
          results.Add(ds);
          break;
        case "application/dicom":
          DicomDataSet ds2 = new DicomDataSet(content.ReadAsStreamAsync().Result, (ReadBehaviours)null);
          results.Add(ds2);
          break;
        default:
          // Other types are dropped unless they carry a Content-Location; a repeated location
          // makes Dictionary.Add throw.
          if (content.Headers.ContentLocation != null)
            BulkData.Add(content.Headers.ContentLocation, content);
          break;
        }
      }



    // Get DICOM by Content Type and add it to the appropriate collection

    // Resolve InternalUris if All fetched data is local.
    public void ResolveInternalUris(bool RequireAllData)
      { 
      foreach (DicomDataSet di in results)
        di.MergeBulkData(GetBulkData, RequireAllData);
      }

    // Find a DICOM Reference to local context.
    private HttpContent GetBulkData(Uri Location, String IgnoredType)
      {
      // Returns null for an unknown location; the type argument is not used.
      if (BulkData.ContainsKey(Location))
        return BulkData[Location];
      else return null;
      }

    }
}
