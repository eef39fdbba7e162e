/*
 * Copies encapsulated frame data item by item from a codec into the data set's reader and records
 * where each item's bytes lie in a source stream. At the lowest priority, CopyFrameBytes reads the
 * first item as an offset table and each later matching item as a fragment view. Other priorities
 * go to the base class. Initialize later rebinds the recorded views to Source.
 */
using System.IO;
using WelroVo;

class StreamFragmentReader: FragmentStreamReader
{
  private readonly Stream sourceStream;
  internal StreamFragmentReader(Stream stream, string transferSyntax): base(transferSyntax)
  {
    this.sourceStream = stream;
  }

  internal override uint CopyFrameBytes(DicomDataCodec codec, Priority2 priority, DicomDataSet dataSet, uint frame)
  {
    ushort firstItemTag;
    uint length, itemTotalLength;
    bool offsetsRead;
    int I;
    DicomDataCodec reader = dataSet.Reader;
    length = 0;
    // Only Lowest walks the items here. Low and Highest defer to the base class, and any other
    // priority returns 0.
    if(priority == Priority2.Lowest)
    {
      length += GetHeaderSize(reader, uint.MaxValue);
      firstItemTag = 57344;
      itemTotalLength = 0;
      offsetsRead = false;
      while(firstItemTag == 57344)
      {
        // A tag other than 57344 ends the loop, so that item's length is never added to the total.
        length += codec.ReadUInt16AndUInt32(priority, ref firstItemTag, ref itemTotalLength);
        reader.ReadUInt16AndUInt32(Priority2.Low, ref firstItemTag, ref itemTotalLength);
        if(firstItemTag != 57344)
          break;
        if(!offsetsRead)
        {
          // The first item is read as 32-bit offsets, so a 16-byte item gives 4 entries.
          FragmentOffsets = DicomUtilities.CreateUIntArray(itemTotalLength / 4);
          for(I = 0; I < itemTotalLength / 4; ++I)
          {
            length += codec.ReadUInt32Value(priority, ref FragmentOffsets[I], ReadOptions.a);
            reader.ReadUInt32Value(Priority2.Low, ref FragmentOffsets[I], ReadOptions.a);
          }
          offsetsRead = true;
          this.Attach(this.sourceStream, reader.BytesWritten, 0);
        }
        else
        {
          StreamView view = new StreamView(this.sourceStream, reader.BytesWritten, itemTotalLength);
          codec.TransferTo(reader, itemTotalLength);
          // The fragment is flushed before it is recorded, because recording may read its
          // bytes; the write position is then put back at the end.
          reader.WriteElement(ReadOptions.a, Priority2.Low, true);
          // Subtracting 8 header bytes and basePosition makes the fragment's start offset relative
          // to basePosition.
          this.AddFragment(view, reader.BytesWritten - itemTotalLength - 8 - this.basePosition);
          this.sourceStream.Position = reader.BytesWritten;
        }
        length += itemTotalLength;
      }
      reader.WriteElement(ReadOptions.a, Priority2.Low, true);
    }
    else if(priority == Priority2.Low || priority == Priority2.Highest)
    {
      length = base.CopyFrameBytes(codec, priority, dataSet, frame);
    }
    return length;
  }

  internal override void Initialize()
  {
    PixelStream.f(ref Source);
    // The recorded fragments are bound again, item by item, to the reopened stream.
    long position = this.basePosition;
    bool finished = false;
    for(int group = 0; group < FragmentGroups.Count; ++group)
    {
      for(int I = 0; I < FragmentGroups[group].Count; ++I)
        FragmentGroups[group][I] = new StreamView(Source, ref position, ref finished);
    }
  }
}
