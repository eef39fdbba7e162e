/*
 * In Left mode, reads encapsulated pixel data from the reader and mirrors it into the dataset's
 * own reader as it goes. The first item is the offset table, which is stored in FrameOffsets and
 * then used to initialize the stream at the target's current length. Later items are copied byte
 * for byte. Center and Justify delegate to the base class, and other modes return 0.
 * ReleaseResources reopens the Source file stream.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;
using WelroVo;

internal class StreamFrameCodec : FragmentReader
{
  readonly Stream s;

  internal StreamFrameCodec(Stream fs, String ts) : base(ts)
  {
    s = fs;
  }

  internal override UInt32 GetDataLength(DicomElementCodec reader, Alignment2 mode, DicomDataSet ds, UInt32 length)
  {
    DicomElementCodec target = ds.Reader;
    UInt32 count = 0;

    if (mode != Alignment2.Left)
    {
      if (mode == Alignment2.Center || mode == Alignment2.Justify)
      {
        count = base.GetDataLength(reader, mode, ds, length);
      }

      return count;
    }

    // The length is written as UInt32.MaxValue because the total size is not known until the loop
    // ends.
    count += PixelDataSource.WriteElementHeader(target, UInt32.MaxValue);
    UInt16 tg = 57344;
    UInt32 vl = 0;
    Boolean offsetsRead = false;

    while (tg == 57344)
    {
      count += reader.TransferTagHeader(mode, ref tg, ref vl);
      // The target receives the same tag and length, including the closing tag that ends the loop.
      target.TransferTagHeader(Alignment2.Center, ref tg, ref vl);

      if (tg != 57344)
      {
        break;
      }

      if (!offsetsRead)
      {
        // Entries are four bytes each, so a vl of 16 gives 4 offsets.
        FrameOffsets = ArrayFactory.CreateUInts((long)(vl / 4));

        for (int ix = 0; ix < vl / 4; ix++)
        {
          count += reader.TransferUInt32(mode, ref FrameOffsets[ix], ByteOrder.a);
          target.TransferUInt32(Alignment2.Center, ref FrameOffsets[ix], ByteOrder.a);
        }

        offsetsRead = true;
        // The fragments that follow start at the target's length once the offset table has been
        // written.
        this.Initialize(s, target.Length, 0L);
      }
      else
      {
        new ChunkReader(s, target.Length, (long)vl);
        // Copies the vl payload bytes of this fragment from the reader into the target.
        reader.CopyTo(target, vl);
      }

      count += vl;
    }

    // Completes the target element after all items have been written.
    target.WriteElementValue(ByteOrder.a, Alignment2.Center, true);
    return count;
  }

  internal override void ReleaseResources()
  {
    RefCountedFileStream.ReopenFileStream(ref Source);
  }
}
