/*
 * Decodes and encodes pixel data in a segmented run-length format. The format has a 64-byte
 * header: a segment count, then 32-bit offsets, one per segment. Each segment holds one byte lane
 * of one colour plane, and the most significant byte comes first. Decompress reads the offset
 * table and expands each segment's packets into the matching byte positions of the destination.
 * Compress converts the source to bytes, writes the header, and then encodes each lane row by row.
 * It pads the output to an even length.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.Drawing;
using WelroVo;
using WelroVo.DicomCodecs;

internal class RleCodec : SimpleCodec
{
  internal RleCodec()
    :
    base(32, false)
  {
  }

  private enum PacketMode
  {
    Run = 0,
    Repeat = 1,
    Start = 2
  }

  public override void Decompress(DecompressionArguments args)
  {
    byte[] data;
    if (args.SourceStream is MemoryStream)
    {
      data = (args.SourceStream as MemoryStream).ToArray();
    }
    else
    {
      data = DicomUtilities.CreateByteArray(args.SourceStream.Length);
      args.SourceStream.Seek(0, SeekOrigin.Begin);
      args.SourceStream.Read(data, 0, (int)args.SourceStream.Length);
    }

    byte[] r;
    // A byte[] destination is decoded in place; ushort or int destinations get a scratch buffer of
    // 2 or 4 bytes per element, copied back at the end.
    if (args.DestinationArray is byte[])
    {
      r = args.DestinationArray as byte[];
    }
    else if (args.DestinationArray is ushort[])
    {
      r = DicomUtilities.CreateByteArray((long)(args.DestinationArray.Length * 2));
    }
    else
    {
      r = DicomUtilities.CreateByteArray((long)(args.DestinationArray.Length * 4));
    }

    uint h = (uint)((args.BitsAllocated + 7) / 8);
    if (data.Length < 64)
      throw new DicomException(61);
    uint header = BitConverter.ToUInt32(data, 0);
    // The header holds room for at most 15 offsets after the count.
    if (header > 15)
      throw new DicomException(61);
    uint planelen = (uint)(args.Size.Width * args.Size.Height * (long)h);
    // A mismatch is tolerated only for a single-segment 16-bit image, which is then read as one
    // byte lane of doubled length.
    if (header != args.Planes * (long)h)
    {
      if (header != 1 || h != 2)
        throw new DicomException(61);
      h = 1;
      planelen *= 2;
    }

    uint planes = header / h;
    uint sourceScale = (uint)((args.BitsAllocated + 7) / 8);
    uint planeStep;
    uint planeSpan;
    // With separate planes, a sample's bytes are contiguous and planes lie planelen apart;
    // interleaved, e.g. 8-bit RGB, gives step 3 and plane 1 starting at byte 1.
    if (args.Planarconfig != 0)
    {
      planeStep = h;
      planeSpan = planelen;
    }
    else
    {
      planeStep = (uint)(args.Planes * (long)sourceScale);
      planeSpan = sourceScale;
    }

    uint innerPixels = planelen * planeStep / h;
    for (int plane = 0; plane < planes; plane++)
    {
      for (int b = 0; b < h; b++)
      {
        uint rptr = 0;
        // Segment b=0 carries the high byte, so for 16-bit it lands at offset 1 and segment 1 at
        // offset 0, a little-endian layout.
        int start = (int)(plane * (long)planeSpan + h - b - 1);
        // Offset slots follow the count at index 0, so segment plane*h+b reads slot plane*h+b+1.
        uint dataptr = BitConverter.ToUInt32(data, (int)(plane * (long)h + b + 1) * 4);
        while (rptr < innerPixels && dataptr < data.Length)
        {
          // Signed header: 0..127 copies count+1 literal bytes, -1..-127 repeats the next byte
          // 1-count times, and -128 is a no-op.
          sbyte count = (sbyte)data[dataptr++];
          if (count >= 0)
          {
            for (int i = 0; i <= count; i++)
            {
              if (rptr < innerPixels && dataptr < data.Length && start + rptr < r.Length)
              {
                r[start + rptr] = data[dataptr++];
                rptr += planeStep;
              }
            }
          }
          else if (count != -128)
          {
            // A repeat header with no value byte after it ends the segment.
            if (dataptr >= data.Length)
              break;
            int repeat = -count;
            byte value = data[dataptr++];
            for (int i = 0; i <= repeat; i++)
            {
              if (rptr < innerPixels && start + rptr < r.Length)
              {
                r[start + rptr] = value;
                rptr += planeStep;
              }
            }
          }
        }
      }
    }

    // BlockCopy moves raw bytes, so the scratch buffer's little-endian order becomes the element
    // values.
    if (!(args.DestinationArray is byte[]))
    {
      Buffer.BlockCopy(r, 0, args.DestinationArray, 0, r.Length);
    }
  }

  public override void Compress(CompressionArguments args)
  {
    uint bytesAlloc = (uint)(args.BitsAllocated + 7) / 8u;
    Array data = args.SourceArray;
    byte[] r;
    if (data is byte[])
    {
      r = data as byte[];
    }
    else if (data is ushort[])
    {
      r = DicomUtilities.CopyUShortsToBytes(data as ushort[]);
    }
    else
    {
      r = DicomUtilities.CopyIntsToBytes(data as int[]);
    }

    // The output buffer is sized at twice the input plus the 64-byte header and one padding byte,
    // since no packet emits more than two bytes per input byte.
    byte[] encodedPixels = DicomUtilities.CreateByteArray((long)r.Length * 2 + 65);
    int width = args.Size.Width;
    int height = args.Size.Height;
    // Write cursor; the first 64 bytes are the header.
    int outPixelGroups = 64;
    BitConverter.GetBytes((uint)args.Planes * bytesAlloc).CopyTo(encodedPixels, 0);
    uint sampleBytes = (uint)((args.BitsAllocated + 7) / 8);
    uint step;
    uint planeStride;
    if (args.Planarconfig != 0)
    {
      step = bytesAlloc;
      planeStride = (uint)(width * height) * bytesAlloc;
    }
    else
    {
      step = (uint)(args.Planes * (long)sampleBytes);
      planeStride = sampleBytes;
    }

    for (uint plane = 0; plane < args.Planes; plane++)
    {
      for (uint b = 0; b < bytesAlloc; b++)
      {
        // High byte first, mirroring the decoder's start offset.
        uint ptr = plane * planeStride + bytesAlloc - b - 1;
        // Records the cursor as this segment's offset before any of its packets are written.
        BitConverter.GetBytes(outPixelGroups).CopyTo(encodedPixels, ((int)(plane * bytesAlloc + b) + 1) * 4);
        for (uint row = 0; row < height; row++)
        {
          byte last = 0;
          int count = 0;
          // Packets never span rows. Run mode counts identical bytes, and Repeat mode gathers
          // differing bytes for a literal packet.
          PacketMode mode = PacketMode.Start;
          for (uint col = 0; col < width; col++)
          {
            byte current = r[(int)ptr];
            ptr += step;
            switch (mode)
            {
              case PacketMode.Start:
                count = 1;
                mode = PacketMode.Run;
                break;
              case PacketMode.Run:
                // A run may grow to 128; e.g. five equal bytes flush as -4 and the value, which
                // the decoder repeats 5 times.
                if (last == current && count <= 127)
                {
                  count++;
                }
                else if (count == 1)
                {
                  mode = PacketMode.Repeat;
                  count++;
                }
                else
                {
                  encodedPixels[outPixelGroups++] = (byte)(-(count - 1));
                  encodedPixels[outPixelGroups++] = last;
                  count = 1;
                }
                break;
              case PacketMode.Repeat:
                // Literals stop at 127 or when a byte repeats. In the repeat case the previous
                // byte starts the new run, so count-1 are emitted and the run begins at 2.
                if (last != current && count <= 126)
                {
                  count++;
                }
                else
                {
                  int literal;
                  int next;
                  if (count <= 126)
                  {
                    literal = count - 1;
                    next = 2;
                  }
                  else
                  {
                    literal = count;
                    next = 1;
                  }
                  mode = PacketMode.Run;
                  encodedPixels[outPixelGroups++] = (byte)(literal - 1);
                  if (step == 1)
                  {
                    // ptr is already past current, so the literal begins count+1 positions back;
                    // with count 4 and step 1, ptr-5..ptr-3 are copied.
                    Array.Copy(r, (int)(ptr - count - 1L), encodedPixels, outPixelGroups, literal);
                  }
                  else
                  {
                    for (int i = 0; i < literal; i++)
                    {
                      encodedPixels[outPixelGroups + i] = r[ptr + (i - count - 1) * (long)step];
                    }
                  }
                  outPixelGroups += literal;
                  count = next;
                }
                break;
            }
            last = current;
          }

          // Flushes the row's pending packet; here ptr sits just past the last byte, so a literal
          // starts count positions back.
          if (mode == PacketMode.Run)
          {
            encodedPixels[outPixelGroups++] = (byte)(-(count - 1));
            encodedPixels[outPixelGroups++] = last;
          }
          else if (mode == PacketMode.Repeat)
          {
            encodedPixels[outPixelGroups++] = (byte)(count - 1);
            if (step == 1)
            {
              Array.Copy(r, (int)(ptr - count), encodedPixels, outPixelGroups, count);
            }
            else
            {
              for (int i = 0; i < count; i++)
              {
                encodedPixels[outPixelGroups + i] = r[ptr + (i - count) * (long)step];
              }
            }
            outPixelGroups += count;
          }
        }
      }
    }

    // The 128 pad byte is skipped as a no-op by the decoder.
    if ((outPixelGroups & 1) != 0)
    {
      encodedPixels[outPixelGroups++] = 128;
    }

    args.DestinationStream.Write(encodedPixels, 0, outPixelGroups);
  }
}
