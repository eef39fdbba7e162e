/*
 * Decodes one frame by choosing a decompressor for the data set's original transfer syntax, sizing
 * a byte buffer for the request, and decompressing into it. The default request, cache lookup,
 * decompressor choice and zoom adjustment run under a lock on the data set. Allocation and
 * decompression run outside that lock.
 */
using System.Drawing;
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Internal;

internal class DecompressingFrameReader : PixelDataSource
{
	private DicomDataSet ds;

	public DecompressingFrameReader(DicomDataSet ds)
	{
		this.ds = ds;
		base.TransferSyntaxName = ds.OriginalTS;
	}

	internal override PixelSurface DecodeFrame(int frame, DicomDataSet dataSet, PixelRequest request, bool standalone)
	{
		IDecompressor decompressor = null;
		lock (dataSet)
		{
			if (request == null)
				request = new PixelRequest(PixelRequest.UnitArea, 1f, RequestType.Synchronous, frame, dataSet.Planes);
			PixelSurface cached;
			if (this.TryGetPixelFrame(frame, out cached, request, dataSet))
				return cached;
			decompressor = dataSet.GetDecompressor(this.GetTransferSyntax(), frame, true);
			// The request's zoom is replaced with the decompressor's best match, so GetScaledSize
			// below uses the adjusted size.
			PixelRequest best = decompressor.BestRequest(request.Zoom, request.Synchronous, dataSet, request.Frame);
			request.Zoom = best.Zoom;
		}
		Size size = request.GetScaledSize(dataSet);
		// For example, 512x512 with 3 components at 1 byte each gives 786432 bytes.
		byte[] numArray = new byte[size.Width * size.Height * request.Components * dataSet.Bytes];
		DecompressionArguments arguments = new DecompressionArguments(dataSet, null, numArray, dataSet.OriginalTS, request, frame);
		DownloadMonitor monitor = decompressor as DownloadMonitor;
		// A synchronous request whose decompressor is a DownloadMonitor, with jb returning false,
		// is queued on JpipWorkers, and this thread blocks on the request's event until it is
		// signalled.
		if (request.Synchronous == RequestType.Synchronous && monitor != null && !monitor.jb(request))
		{
			JpipWorkers.Enqueue(new FrameLoadRequest(dataSet, request, 20000, true, true, frame));
			request.Event.WaitOne();
		}
		// A non-null Tiles.a is thrown here, so Decompress never runs for that request.
		if (request.Tiles != null && request.Tiles.a != null)
			throw request.Tiles.a;
		decompressor.Decompress(arguments);
		return new PixelSurface(numArray, dataSet, request);
	}
}
