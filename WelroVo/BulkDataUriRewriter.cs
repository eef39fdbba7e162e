/*
 * Asks makeUri for a URI at each path ForEachAttribute supplies and, when one is returned, stores
 * its string as that attribute's BulkDataUri.
 */
using System;
using WelroVo;

internal abstract class BulkDataUriRewriter
{
    public static void SetBulkDataUris(DicomDataSet dataSet, Func<SequencePath, Uri> makeUri)
    {
        dataSet.ForEachAttribute(new Action<SequencePath>(path =>
        {
            var uri = makeUri(path);
            if (uri != null)
                path.TargetAttribute.BulkDataUri = uri.ToString();
        }));
    }

    protected BulkDataUriRewriter()
    {
    }
}
