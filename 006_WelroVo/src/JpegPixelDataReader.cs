/*
 * Reads the first pixel-data fragment in full, cleans it up and picks a JPEG transfer syntax from
 * its content before storing it with AppendFragment; later phases go to the base reader unchanged.
 * Leading 8-byte headers starting with 0xFE 0xFF are stripped, byte pairs are swapped when the
 * data looks swapped, and a trailing such header is dropped, so that the marker checks see the
 * codestream's first bytes.
 */
using WelroVo;
using DicomUIDs = WelroVo.DicomUIDs;

using System;

internal class JpegPixelDataReader : EncapsulatedPixelReader
{
    internal JpegPixelDataReader(string uid)
        : base(uid)
    {
    }

    internal override uint GetEncodedLength(FragmentedValueCodec codec, Phase phase, DicomDataSet dataSet, uint length)
    {
        if (phase != Phase.First)
        {
            return base.GetEncodedLength(codec, phase, dataSet, length);
        }

        byte[] data = ImageUtilities.NewByteArray((long)length);
        uint result = codec.ReadByteArrayDispatch(phase, ref data, length, TagKind.Default2, GetComponentCount(dataSet));

        // Each header is 8 bytes with a 32-bit length at offset 4, and that length is skipped too
        // only when it is at most 4. A length of 4 drops 12 bytes, while a length of 100 drops
        // only 8.
        while (data.Length >= 8 && data[0] == 0xFE && data[1] == 0xFF)
        {
            uint itemLength = BitConverter.ToUInt32(data, 4);
            uint skip = 8U;
            if (itemLength <= 4U)
            {
                skip += itemLength;
            }
            if (skip > data.Length)
            {
                break;
            }
            byte[] trimmed = new byte[data.Length - (long)skip];
            Array.Copy(data, (long)skip, trimmed, 0L, data.Length - skip);
            data = trimmed;
        }

        // A non-0xFF first byte followed by 0xFF means the pairs are stored swapped, and swapping
        // every pair puts 0xFF first. An odd final byte is left in place.
        if (data.Length >= 2 && data[0] != 0xFF && data[1] == 0xFF)
        {
            for (int i = 0; i + 1 < data.Length; i += 2)
            {
                ImageUtilities.Swap(ref data[i], ref data[i + 1]);
            }
        }

        if (data.Length >= 8 && data[data.Length - 8] == 0xFE && data[data.Length - 7] == 0xFF)
        {
            Array.Resize(ref data, data.Length - 8);
        }

        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0x4F)
        {
            transferSyntax = DicomUIDs.TransferSyntaxes.JPEG2000Lossy;
        }
        else
        {
            // With no marker found, the fragment is flagged as loaded and the syntax stays
            // unchanged. Start-of-frame kinds other than the three below also leave it unchanged.
            ImageCodecBase.JpegMarker? marker = ImageCodecBase.TryGetMarkerLength(data);
            if (!marker.HasValue)
            {
                isLoaded = true;
            }
            else
            {
                ImageCodecBase.JpegMarker frameMarker = marker.Value;
                if (frameMarker == ImageCodecBase.JpegMarker.StartOfFrame0)
                {
                    transferSyntax = DicomUIDs.TransferSyntaxes.JPEGBaseline;
                }
                if (frameMarker == ImageCodecBase.JpegMarker.StartOfFrame1)
                {
                    transferSyntax = DicomUIDs.TransferSyntaxes.JPEGExtended;
                }
                if (frameMarker == ImageCodecBase.JpegMarker.StartOfFrame3)
                {
                    transferSyntax = DicomUIDs.TransferSyntaxes.JPEGLossless;
                }
            }
        }

        AppendFragment(data);
        return result;
    }
}
