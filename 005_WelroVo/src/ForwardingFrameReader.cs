/*
 * Wraps another PixelDataSource and a data set held in a RenderOptions object, and hands most work
 * to them. Frame decoding goes to the wrapped source unless UseDrawName is set. Size and fragment
 * answers come from the data set, and cloning is refused.
 */
using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Internal;

internal class ForwardingFrameReader : NativePixelReaderBase, PixelDataSource.IRenderOptionsProvider
{
	internal PixelDataSource.RenderOptions state = new PixelDataSource.RenderOptions();

	internal ForwardingFrameReader()
	{
	}

	internal ForwardingFrameReader(PixelDataSource source, DicomDataSet dataSet, string transferSyntax)
	{
		this.state.Source = source;
		this.state.DataSet = dataSet;
		this.TransferSyntaxName = transferSyntax;
	}

	/// <summary>
	/// The VR is computed from the stored data set, not from any data set passed in by the caller.
	/// </summary>
	internal override CVRType GetValueRepresentation()
	{
		return DicomAttribute.DetermineVr(this.state.DataSet, this.GetTransferSyntax());
	}

	public PixelDataSource.RenderOptions Options()
	{
		return this.state;
	}

	internal override PixelDataSource Clone3(bool deep)
	{
		// Every clone request fails with DicomException 109, whether shallow or deep.
		throw new DicomException(109);
	}

	internal override uint GetDataLength(DicomElementCodec codec, Alignment2 alignment, DicomDataSet dataSet, uint length)
	{
		// The passed length is ignored, and the value comes only from ReadPixelData.
		return this.ReadPixelData(codec, alignment, dataSet);
	}

	internal override uint GetFragmentCount(DicomDataSet dataSet)
	{
		// This reads the stored data set's BitsAllocated and ignores the argument.
		return this.state.DataSet.BitsAllocated > 8 ? 2U : 1U;
	}

	internal override void ApplyFrame(int frame, DicomDataSet dataSet)
	{
		this.state.Source.ApplyFrame(frame, dataSet);
	}

	internal override uint GetMaxFrameSize(DicomDataSet dataSet, string transferSyntax)
	{
		long num;
		// When bits are not whole bytes, the total bit count is rounded up to bytes and then down
		// to even. For example, 300 bits gives (300+15)/8 = 39, and masking gives 38.
		if ((dataSet.BitsAllocated & 7) == 0)
			num = dataSet.NativeFrameLength * dataSet.FrameCount;
		else
			num = ((long)dataSet.BasicExpandedFrameLengthInBits * dataSet.FrameCount + 15L) / 8L & -2L;
		// The result is returned as uint, so a total of 2^32 bytes or more is rejected.
		if (num >= 4294967296L)
			throw new DicomException((DicomElementCodec)null, 706);
		return (uint)(num + 1L & -2L);
	}

	internal override string GetColorModel(DicomDataSet dataSet)
	{
		return this.state.GetInterpretation(dataSet);
	}

	internal override PixelSurface DecodeFrame(int frame, DicomDataSet dataSet, PixelRequest request, bool standalone)
	{
		if (this.state.UseDrawName)
			return this.b(frame, dataSet, request, this.state);
		// The stored data set is passed on in place of the caller's dataSet.
		return this.state.Source.DecodeFrame(frame, this.state.DataSet, request, standalone);
	}
}
