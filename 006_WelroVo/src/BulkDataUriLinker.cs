/*
 * Walks each attribute of a DICOM data set, asks the resolver for a URI from the attribute's path,
 * and stores that URI as a string on the attribute the path targets.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.Serialization.Json;
using System.Xml.Serialization;
using WelroVo;

internal abstract class BulkDataUriLinker
{
    static List<string> bulkDataVrs;
    public static void LinkBulkDataUris(DicomDataSet dataSet, System.Func<SequencePath, System.Uri> resolver)
    {
        dataSet.ForEachAttribute((path)=>
        {
            System.Uri uri = resolver(path);
            // A null result leaves the attribute's existing BulkDataUri unchanged.
            if(uri!=null)
                path.TargetAttribute.BulkDataUri = uri.ToString();
        });
    }
    static BulkDataUriLinker()
    {
        bulkDataVrs = new List<string> { "FL", "FD", "IS", "LT", "OB", "OD", "OF", "OW", "SL", "SS", "ST", "UL", "UN", "US", "UT" };
    }
}
