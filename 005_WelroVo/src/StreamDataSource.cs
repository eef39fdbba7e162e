using System;
using System.IO;

//A data source based on the CLR Stream class
internal class StreamDataSource : DataSourceBase
{
    //the main stream read/written
    private Stream stream;

    private bool ownsStream;

    internal StreamDataSource(Stream stream, ReadContext context, bool ownsStream, Func<int, Stream> streamFactory = null) : base(context)
    {
        this.stream = stream;
        this.ownsStream = ownsStream;
        this.ab.a(streamFactory);
    }

    //returns the length of the stream, or 0 when the flag is not set
    internal override long GetLength()
    {
        // The length is reported only when this source owns the stream; a borrowed stream reports
        // 0 even if it has data.
        if (ownsStream)
        {
            return stream.Length;
        }
        return 0L;
    }

    internal override Stream OpenStream()
    {
        return StreamUtil.b(stream);
    }

    //Moves the position to a different point in the stream
    internal override void SeekTo(long position, ReadContext context)
    {
        // This call runs with the context before the stream is repositioned or read, so it must
        // stay ahead of the stream access.
        bd(DataWriter.a, context, true);
        stream.Seek(position, SeekOrigin.Begin);
    }

    //Indicates the position in the stream
    internal override ulong GetPosition(ReadContext context)
    {
        bd(DataWriter.a, context, true);
        return (ulong)stream.Position;
    }

    internal override bool ShouldCloseStream()
    {
        // Closing is considered only for seekable file streams. Every other stream always returns
        // false here.
        if (!(stream is FileStream))
            return false;
        if (!stream.CanSeek)
            return false;
        if (!ba().CloseFilesAfterReading)
            return false;
        return p() == 0;
    }

    //writes a number of bytes to the stream. If the length is MaxValue the default length is used
    internal override void WriteData(DataWriter writer, uint length)
    {
        // uint.MaxValue is a sentinel meaning "use the default length", so it can never be
        // requested as a literal byte count.
        if (length == uint.MaxValue)
        {
            length = ContentBase.g;
        }

        StreamHelper.rt(stream, length, writer, false);

        // When the helper reports zero for the writer afterwards, the content is flagged as done.
        if (StreamHelper.g(writer) == 0u)
        {
            ((ContentBase)this).l = true;
        }
    }

    internal override void Prepare(DataWriter writer)
    {
        StreamHelper.rt(stream, (int)StreamHelper.d(writer));
        // The writer's value is reset to 0 after the stream step, so Prepare must run before
        // WriteData.
        StreamHelper.b(writer, 0u);
    }
}
