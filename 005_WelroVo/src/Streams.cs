/*
 * Two data sources for the element reader/writer base class. EmptyDataSource has a fixed explicit
 * little-endian syntax, reports zero length and writes nothing. StreamDataSource reads from or
 * writes to a caller-supplied stream. Its position query and mode-based seek both call ParseTo to
 * the end before touching the stream.
 */
using System;
using System.IO;
using WelroVo;
using System.IO.Compression;

class EmptyDataSource : DataSourceBase
{
	internal EmptyDataSource()
		: base(ParseMode.Write)
	{
		// Writes are discarded here because WriteElement does nothing and OpenStream and the seek
		// methods throw, so this source only records element lengths.
		SizeOnly = true;
		this.TransferSyntax = DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian;
	}

	#region Stream Methods

	internal override long Length()
	{
		return 0;
	}

	internal override void WriteElement(DataElement element, uint length)
	{
	}

	internal override void WriteHeader(DataElement element)
	{
		// Headers add no bytes, so the element's recorded length is reset to zero.
		ElementIo.SetLength(element, 0);
	}

	internal override Stream OpenStream()
	{
		throw new NotImplementedException("Internal Error - StreamCopy");
	}

	internal override void SeekWithMode(long position, ParseMode mode)
	{
		throw new NotImplementedException("Internal Error - Seek");
	}

	internal override void SetPosition(long position)
	{
		throw new NotImplementedException();
	}

	#endregion
}

class StreamDataSource : DataSourceBase
{
	internal StreamDataSource(Stream stream, bool leaveOpen, ParseMode mode, bool lengthKnown, Func<Int32, Stream> frameStreamFactory = null)
		: base(mode)
	{
		this.SourceStream = stream;
		this.LengthKnown = lengthKnown;
		this.FrameStreams.SetFactory(frameStreamFactory);
	}

	#region Stream Methods

	internal override long Length()
	{
		if (this.LengthKnown)
		{
			// Otherwise zero is returned, so Length is never queried on a stream that may not
			// support it.
			return this.SourceStream.Length;
		}
		return 0;
	}

	internal override Stream OpenStream()
	{
		return StreamUtil.Copy(this.SourceStream);
	}

	internal override void SeekWithMode(long position, ParseMode mode)
	{
		// ParseTo runs before the raw seek, so parsing is brought up to date before the underlying
		// position changes.
		this.ParseTo(DataElement.End, mode, true);
		this.SourceStream.Seek(position, SeekOrigin.Begin);
	}

	internal override void SetPosition(long position)
	{
		this.SourceStream.Seek(position, SeekOrigin.Begin);
	}

	internal override UInt64 GetPosition(ParseMode mode)
	{
		this.ParseTo(DataElement.End, mode, true);
		return (ulong)this.SourceStream.Position;
	}

	internal override bool IsSeekable()
	{
		// Unless the ForceSeekableStream setting is positive, only FileStream sources qualify. The
		// stream must also support seeking, files must stay open after reading, and nesting depth
		// must be zero.
		if (DicomGlobal.GetRegWord("ForceSeekableStream", 0) <= 0)
		{
			if (this.SourceStream as FileStream == null)
			{
				return false;
			}
		}
		if (!this.SourceStream.CanSeek)
		{
			return false;
		}
		if (this.GetSettings().CloseFilesAfterReading)
		{
			return false;
		}
		return (this.NestingDepth() == 0);
	}

	internal override void WriteElement(DataElement element, uint length)
	{
		// uint.MaxValue is mapped to the reader's undefined-length marker before writing.
		if (length == uint.MaxValue)
		{
			length = ReaderBase.UndefinedLength;
		}
		ElementIo.Write(this.SourceStream, length, element, false);
		if (ElementIo.GetLength(element) == 0)
		{
			// The flag is set only here and never cleared.
			this.HasEmptyElement = true;
		}
	}

	internal override void WriteHeader(DataElement element)
	{
		// Only the tag is written, as an int.
		ElementIo.Write(this.SourceStream, (int)(ElementIo.GetTag(element)));
		ElementIo.SetLength(element, 0);
	}

	#endregion

	#region Special Methods

	public bool IsCompressed()
	{
		// This is true only when the source stream itself is a DeflateStream. A wrapper around one
		// is not detected.
		return (this.SourceStream as DeflateStream != null);
	}

	#endregion
}
