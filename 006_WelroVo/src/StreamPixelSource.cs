/*
 * In the first phase, this decoder passes its stream and the reader's value length to SetStream,
 * then copies the value's fragments through the codec. Later phases read pixels through the base
 * class.
 */
using System.IO;
using WelroVo;

internal class StreamPixelSource : StreamPixelDecoder
{
    private readonly Stream stream;

    internal StreamPixelSource(
        Stream stream)
    {
        this.stream = stream;
    }

    internal override uint GetEncodedLength(FragmentedValueCodec codec, Phase phase, DicomDataSet dataSet, uint length)
    {
        FragmentedValueCodec reader = dataSet.Reader;
        uint total = 0u;
        // Odd lengths are rounded up to even, so 7 becomes 8.
        if ((length & 1u) > 0u)
        {
            length++;
        }

        if (phase == Phase.First)
        {
            total += PixelDataDecoder.b(reader, length);
            this.SetStream(this.stream, reader.ValueLength, 0L);
            codec.CopyFragments(reader, length);
            reader.WriteValue(TagKind.Default2, Phase.Second, true);
            total += length;
            return total;
        }

        if (phase == Phase.Second || phase == Phase.Last)
        {
            total += this.ReadPixels(codec, phase, dataSet);
        }
        else
        {
            total += length;
        }

        return total;
    }

    internal override void Release()
    {
        // On release, the Reader is handed to ReopenableStream.ReopenFile.
        ReopenableStream.ReopenFile(ref this.Reader);
    }
}
