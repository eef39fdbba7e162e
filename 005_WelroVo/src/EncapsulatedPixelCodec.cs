/*
 * Keeps encapsulated pixel data as groups of fragments, with frame N served from fragment index
 * N-1. Decode replaces every group with a single fragment taken from a byte array. In Left mode,
 * GetDataLength reads the offset table and then reads fragments until a tag other than 57344
 * appears or the reader cannot seek. It records each fragment with its stream position and then
 * runs fragment validation. ValidateFragments gives a handler the fragments as streams and a copy
 * of the offset table, and rebuilds the groups only when the handler sets Modified.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;
using WelroVo;
using WelroVo.EventArguments;

internal class EncapsulatedPixelCodec : EncapsulatedFrameSource, IFrameCache
{
  internal EncapsulatedPixelCodec(String tsuid)
    : base(AeTitle.FromString(tsuid))
  {
  }

  public void Decode(Object source, String tsuid, DicomDataSet dataSet, Boolean fillFragmentList)
  {
    // Clearing first keeps repeated Decode calls from piling up fragments; a source that is not a
    // byte array reaches AddFragment as null.
    this.FragmentGroups.Clear();
    this.AddFragment(source as Byte[]);
  }

  internal override Int32 GetFragmentIndex(Int32 frame)
  {
    // Frames are 1-based, so frame 1 maps to fragment 0.
    return frame - 1;
  }

  internal override PixelDataSource Clone3(bool deep)
  {
    // MemberwiseClone is shallow, so reference fields stay shared with the original unless the
    // deep branch copies them.
    EncapsulatedPixelCodec clone = MemberwiseClone() as EncapsulatedPixelCodec;

    if (deep)
    {
      this.CopyFragmentGroups(clone);
      PixelDataSource.CopyFields(clone);
    }

    return clone;
  }

  internal override UInt32 GetDataLength(DicomElementCodec reader, Alignment2 mode, DicomDataSet ds, UInt32 length)
  {
    UInt32 offsetLength = 0;
    // The count starts with the bytes consumed while reading the offset table.
    UInt32 count = this.ReadFrameOffsets(reader, mode, ds, ref offsetLength);

    // Modes other than Left only count fragment bytes and store no fragments.
    if (mode != Alignment2.Left)
    {
      count += this.CountFragmentBytes(reader, mode, ds);
      return count;
    }

    UInt16 tg = 57344;

    while (tg == 57344 && reader.IsSeekable())
    {
      UInt32 vl = 0;
      // The position is taken before the header, so the recorded offset points at the item header
      // rather than the payload.
      long position = reader.Position;
      count += reader.TransferTagHeader(mode, ref tg, ref vl);

      // The header bytes of the closing tag are already in count when the loop ends.
      if (tg != 57344)
      {
        break;
      }

      Byte[] data = ArrayFactory.CreateBytes((long)vl);
      count += reader.TransferBytesAuto(mode, ref data, vl, ByteOrder.a, 1u);

      // baseline JPEG fragments stored with swapped bytes start 0xD8FF instead of 0xFFD8
      if (vl >= 2 && data[0] != 255 && data[1] == 255
          && this.GetTransferSyntax() == (String)DicomUIDs.TransferSyntaxes.JPEGBaseline)
      {
        // Swaps byte pairs, so {D8,FF,E0,FF} becomes {FF,D8,FF,E0}; with an odd length the last
        // byte stays in place.
        for (int bot = 0; bot + 1 < data.Length; bot += 2)
        {
          ArrayFactory.Swap<Byte>(ref data[bot], ref data[bot + 1]);
        }
      }

      this.AddFragmentAtOffset(new ChunkReader(data), position);
    }

    // Validation runs only after every fragment has been collected.
    DicomGlobal.ApplyValidateFragments(this, ds);
    return count;
  }

  internal void ValidateFragments(Action<ValidateFragmentsArgs> handler, DicomDataSet dataSet)
  {
    List<List<Stream>> huh = new List<List<Stream>>();

    foreach (List<ChunkReader> chunks in this.FragmentGroups)
    {
      huh.Add(new List<Stream>(chunks.Select<ChunkReader, Stream>(c => c.Payload)));
    }

    ValidateFragmentsArgs args = new ValidateFragmentsArgs();
    args.Fragments = huh;

    if (this.FrameOffsets != null)
    {
      // The handler edits a copy, so the stored table changes only through the Modified path.
      args.BasicOffsetTable = this.FrameOffsets.Clone() as UInt32[];
    }

    args.DataSet = dataSet;
    handler(args);

    if (!args.Modified)
    {
      return;
    }

    // The table is replaced wholesale and may become null if the handler cleared it.
    this.FrameOffsets = args.BasicOffsetTable;
    this.FragmentGroups.Clear();

    foreach (List<Stream> streams in args.Fragments)
    {
      List<ChunkReader> gen = new List<ChunkReader>();
      this.FragmentGroups.Add(gen);

      foreach (Stream stream in streams)
      {
        // Each returned stream is wrapped whole, from offset 0 to its length.
        gen.Add(new ChunkReader(stream, 0L, stream.Length));
      }
    }
  }
}
