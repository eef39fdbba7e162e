/*
 * Wraps another pixel decoder together with the data set it reads from, keeping both in a
 * RequestOptions object that GetRequestOptions also hands out. Encoded length, plane, photometric
 * and frame requests are forwarded to that codec or options object, mostly against the stored
 * source data set rather than the data set passed in. Stored length is worked out here, including
 * a bit-packed path for allocations that are not whole bytes.
 */
using WelroVo.Internal;
using WelroVo.Enums;
using WelroVo;

internal class CompositePixelDecoder : PixelDecoderBase, PixelDataDecoder.IDecoderOptions
{
    internal RequestOptions Pipeline = new RequestOptions();

    internal CompositePixelDecoder() { }

    internal CompositePixelDecoder(PixelDataDecoder dec, DicomDataSet ds, string s)
    {
        this.Pipeline.Codec = dec;
        this.Pipeline.Source = ds;
        this.transferSyntax = s;
    }

    internal override CVRType ValueRepresentation
    {
        get
        {
            // TransferSyntaxUid is not overridden here, so the base's Implicit VR Little Endian
            // value is used, not the string given to the constructor.
            return DicomAttribute.DetermineVr(this.Pipeline.Source, this.TransferSyntaxUid);
        }
    }

    public RequestOptions GetRequestOptions
    {
        get
        {
            return this.Pipeline;
        }
    }

    internal override PixelDataDecoder Duplicate(bool bIsColour)
    {
        // Always throws; this wrapper cannot be duplicated.
        throw new DicomException(109);
    }

    internal override uint GetEncodedLength(FragmentedValueCodec writer, Phase phase, DicomDataSet ds, uint length)
    {
        return this.ReadPixels(writer, phase, ds);
    }

    internal override uint GetComponentCount(DicomDataSet ds)
    {
        // Reads the pipeline's source data set, not the ds argument.
        if (this.Pipeline.Source.BitsAllocated > 8)
        {
            return (2);
        }
        return (1);
    }

    internal override void SetPlane(int plane, DicomDataSet ds)
    {
        this.Pipeline.Codec.SetPlane(plane, ds);
    }

    internal override uint GetStoredLength(DicomDataSet ds, string tsTo)
    {
        long length;
        if ((ds.BitsAllocated & 7) != 0)
        {
            // Total bits are rounded up to whole bytes and then down to an even count, e.g. 100
            // bits × 3 frames = 300, (300 + 15) / 8 = 39, masked to 38.
            length = ((long)ds.BasicExpandedFrameLengthInBits * ds.FrameCount + 15L) / 8L & -2L;
        }
        else
        {
            length = ds.NativeFrameLength * ds.FrameCount;
        }
        if (length >= 4294967296L)
        {
            throw new DicomException(null, 706);
        }
        return (uint)(length + 1L & -2L);
    }

    internal override string GetPhotometric(DicomDataSet ds)
    {
        return this.Pipeline.ResolveInterpretation(ds);
    }

    internal override PixelImageData DecodeFrame(int frame, DicomDataSet ds, PixelRequest pr, bool WantPixels)
    {
        // Named mode goes through the pipeline; otherwise the wrapped codec decodes against the
        // stored source data set.
        if (this.Pipeline.UseNamedMode)
        {
            return this.b(frame, ds, pr, this.Pipeline);
        }
        return this.Pipeline.Codec.DecodeFrame(frame, this.Pipeline.Source, pr, WantPixels);
    }
}
