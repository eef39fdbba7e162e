/*
 * Exposes a caller-supplied stream to the StoreWriterBase pipeline: it reports the stream's
 * length, hands out a wrapped view of it, and moves blocks between the stream and a ByteOrder
 * context through BinaryHelper. The ready flag set at construction controls whether a real length
 * is reported.
 */
using System.IO;

internal class StreamSource : StoreWriterBase
{
    private bool ownsStream;
    private readonly Stream stream;

    internal StreamSource(Stream stream, bool ownsStream, Alignment2 element, bool isReady)
        : base(element)
    {
        this.stream = stream;
        this.ownsStream = ownsStream;
        this.IsReady = isReady;
    }

    internal override long GetGroupLength()
    {
        // Until ready, the length is reported as 0 rather than read from the stream.
        if (this.IsReady)
        {
            return this.stream.Length;
        }
        return 0L;
    }

    internal override Stream OpenStream()
    {
        return ArrayFactory.WrapStream(this.stream);
    }

    internal override void HandleStage(long position, Alignment2 element)
    {
        this.WriteElementValue(ByteOrder.a, element, true);
        // The element value is written before the stream is repositioned to the absolute offset.
        this.stream.Seek(position, SeekOrigin.Begin);
    }

    internal override ulong GetDataLength(Alignment2 element)
    {
        this.WriteElementValue(ByteOrder.a, element, true);
        return (ulong)this.stream.Position;
    }

    internal override bool IsSeekableStream()
    {
        if (!(this.stream is FileStream))
        {
            return false;
        }
        if (!this.stream.CanSeek)
        {
            return false;
        }
        if (this.GetReadBehaviours().CloseFilesAfterReading)
        {
            return false;
        }
        return this.get_Depth() == 0;
    }

    internal override void WriteBlock(ByteOrder context, uint length)
    {
        // uint.MaxValue asks for the default BlockSize.
        if (length == uint.MaxValue)
        {
            length = BlockSize;
        }
        BinaryHelper.StreamBlock(this.stream, length, context, false);
        // A zero count left in the context marks this source finished.
        if (BinaryHelper.GetCount(context) == 0)
        {
            this.IsFinished = true;
        }
    }

    internal override void CloseContext(ByteOrder context)
    {
        BinaryHelper.StreamBlock(this.stream, (int)BinaryHelper.GetOffset(context));
        // The context's offset is reset after that amount has been streamed.
        BinaryHelper.SetOffset(context, 0);
    }
}
