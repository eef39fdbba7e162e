/*
 * Walks every attribute of a DICOM data set, asks the caller's resolver for a URI from each
 * attribute's sequence path, and stores that URI's string as the attribute's bulk data URI.
 */
using System;
using System.Collections.Generic;
using WelroVo;

internal abstract class BulkDataUriRewriter
{
	private sealed class BulkDataUriContext
	{
		public Func<SequencePath, Uri> UriResolver;

		internal void RewriteAttribute(SequencePath A_0)
		{
			Uri uri = UriResolver(A_0);
			// A null result leaves the attribute's existing bulk data URI unchanged.
			if (uri != (Uri)null)
			{
				A_0.TargetAttribute.BulkDataUri = uri.ToString();
			}
		}
	}

	private static List<string> knownVrs;

	public static void RewriteBulkDataUris(DicomDataSet A_0, Func<SequencePath, Uri> A_1)
	{
		BulkDataUriContext obj = new BulkDataUriContext();
		obj.UriResolver = A_1;
		A_0.ForEachAttribute(obj.RewriteAttribute);
	}

	static BulkDataUriRewriter()
	{
		knownVrs = new List<string>
		{
			"FL", "FD", "IS", "LT", "OB", "OD", "OF", "OW", "SL", "SS",
			"ST", "UL", "UN", "US", "UT"
		};
	}

	protected BulkDataUriRewriter()
	{
	}
}
