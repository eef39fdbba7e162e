using WelroVo.Enums;
using WelroVo.Internal;

/// <summary>
/// A decompressor that decodes progressively in the background (JPIP): JpipWorkers take its two
/// locks, and ImageRequest drives download and decode through TryValidate.
/// </summary>
internal interface IPixelDecoder
{
	/// <summary>The request read lock object.</summary>
	object Owner { get; }
	/// <summary>The background read lock object.</summary>
	object Buffer { get; }
	/// <summary>Writes a status update to the log.</summary>
	void SetTransferSyntax(string message);
	void ReleaseRequest(PixelRequest request);
	bool TryDecode(PixelRequest request);
	bool TryValidate(ImageRequest request);
	void SetByteSwap(bool download, bool decompress);
	void SetRowOrder(bool download, bool decompress);
	ProgressiveStatus DownloadStatus(PixelRequest request);
	/// <summary>Priority from the time since data last arrived.</summary>
	int GetFrameCount();
	/// <summary>Whether the request is not downloaded yet and no download is running.</summary>
	bool CanDecode(PixelRequest request);
	/// <summary>Whether the request still needs decoding and no decode is running.</summary>
	bool IsReady(PixelRequest request);
}
