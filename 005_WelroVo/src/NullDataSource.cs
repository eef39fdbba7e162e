/*
 * Represents an empty data source: it reports zero length, writes nothing for any requested
 * length, and throws NotImplementedException when asked to open a stream or seek.
 */
using System;
using System.IO;

//A data source that holds no data
internal class NullDataSource : DataSourceBase
{
    internal NullDataSource() : base(ReadContext.d)
    {
        this.h = true;
        this.m = WelroVo.DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian;
    }

    internal override long GetLength()
    {
        return 0L;
    }

    /// <summary>
    /// The length argument is ignored, so no bytes reach the writer.
    /// </summary>
    internal override void WriteData(DataWriter writer, uint length)
    {
    }

    internal override void Prepare(DataWriter writer)
    {
        StreamHelper.b(writer, 0u);
    }

    internal override Stream OpenStream()
    {
        throw new NotImplementedException("Internal Error - StreamCopy");
    }

    internal override void SeekTo(long position, ReadContext context)
    {
        throw new NotImplementedException("Internal Error - Seek");
    }
}
