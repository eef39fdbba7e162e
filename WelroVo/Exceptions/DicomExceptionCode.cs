namespace WelroVo.Exceptions
{
	/// <summary>
	/// Named error codes for DicomException; each value is the number of its ID_ERR_ entry in the
	/// Errors resource.
	/// </summary>
	internal static class DicomExceptionCode
	{
		internal const int NotSubclassType = 476;
		internal const int DataProviderDoesNotSupportJPIP = 543;
		internal const int UnsupportedInterleaveMode = 558;
		internal const int CannotSeekBOTWhenWritingToNonSeekableStream = 559;
		internal const int SourceImageMissingStudyUID = 560;
		internal const int CollectionContainsZeroDatasets = 563;
		internal const int EmptyMintFile = 564;
		internal const int InvalidDataEncountered = 723;
		internal const int RoutingQueryRetrieveNoMatch = 999;
	}

	/// <summary>
	/// Named error codes for DicomException, by the kind of fault.
	/// </summary>
	internal static class DicomExceptionType
	{
		internal const int UnrecognizedPPM = 522;
		internal const int UnrecognizedPGM = 523;
		internal const int WPFDisplayDoesntMatchFiles = 704;
	}
}
