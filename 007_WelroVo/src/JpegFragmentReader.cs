/*
 * Reads one frame of encapsulated pixel data, strips leading item headers, undoes pairwise byte
 * swapping and drops a trailing sequence delimiter, then sets transferSyntaxUid from the
 * codestream's first marker before appending the bytes with AddBytes.
 */
using System;
using WelroVo;

/// <summary>
/// reads JPEG encapsulated pixel data, detecting the actual compression from the data
/// </summary>
internal class JpegFragmentReader : FragmentedPixelData
{
    /// <summary>
    /// constructor
    /// </summary>
    internal JpegFragmentReader(string szFileName)
        : base(szFileName)
    {
    }

    /// <summary>
    /// data read function
    /// </summary>
    internal override uint CopyFrameBytes(DicomDataCodec ex, Priority2 dc, DicomDataSet xr, uint ce)
    {
        // A nonzero dc skips all cleanup and uses the base read unchanged.
        if (dc != 0)
        {
            return base.CopyFrameBytes(ex, dc, xr, ce);
        }

        byte[] ln = DicomUtilities.CreateByteArray(ce);
        // The returned count comes from this read, not from the bytes kept after stripping.
        uint result = ex.ReadByteArrayValue(dc, ref ln, ce, ReadOptions.a, this.GetFrameLength(xr));

        // strip leading item headers (and a short offset table)
        while (ln.Length >= 8 && ln[0] == 0xfe && ln[1] == 0xff)
        {
            uint lLength = BitConverter.ToUInt32(ln, 4);
            uint lt = 8;
            // A length of 4 or less counts as a short offset table and is skipped as well, e.g.
            // length 4 gives lt 12; longer lengths strip only the 8-byte header and keep the
            // fragment.
            if (lLength <= 4)
                lt += lLength;
            // Stops rather than copying past the end of the buffer.
            if (lt > ln.Length)
                break;

            byte[] stripped = new byte[ln.Length - lt];
            Array.Copy(ln, lt, stripped, 0L, ln.Length - lt);
            ln = stripped;
        }

        // byte swapped data
        if (ln.Length >= 2 && ln[0] != 0xff && ln[1] == 0xff)
        {
            // Each byte pair is swapped; an odd final byte stays in place.
            for (int i = 0; i + 1 < ln.Length; i += 2)
                DicomUtilities.Swap(ref ln[i], ref ln[i + 1]);
        }

        // remove trailing sequence delimiter
        if (ln.Length >= 8 && ln[ln.Length - 8] == 0xfe && ln[ln.Length - 7] == 0xff)
        {
            Array.Resize<byte>(ref ln, ln.Length - 8);
        }

        if (ln.Length >= 2 && ln[0] == 0xff && ln[1] == 0x4f)
        {
            // The 0xff 0x4f start marks a JPEG 2000 codestream.
            transferSyntaxUid = (string)DicomUIDs.TransferSyntaxes.JPEG2000Lossy;
        }
        else
        {
            JpegCodec.JpegMarker? marker = JpegCodec.FindMarker(ln);
            if (!marker.HasValue)
            {
                // With no marker found, transferSyntaxUid is left unchanged.
                isCached = true;
            }
            else
            {
                switch (marker.Value)
                {
                    case JpegCodec.JpegMarker.StartOfFrameBaseline:
                        transferSyntaxUid = (string)DicomUIDs.TransferSyntaxes.JPEGBaseline;
                        break;

                    case JpegCodec.JpegMarker.StartOfFrameExtended:
                        transferSyntaxUid = (string)DicomUIDs.TransferSyntaxes.JPEGExtended;
                        break;

                    case JpegCodec.JpegMarker.StartOfFrameLossless:
                        transferSyntaxUid = (string)DicomUIDs.TransferSyntaxes.JPEGLossless;
                        break;
                }
            }
        }

        // The bytes are appended even when no marker was recognised.
        this.AddBytes(ln);
        return result;
    }
}
