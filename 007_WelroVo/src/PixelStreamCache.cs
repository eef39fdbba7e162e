/*
 * Supplies compressed frames from a factory that returns a stream for each frame number. When
 * pixel or compressed caching is on, it keeps the streams it opens. Frame 1 is fetched up front to
 * check that a codec can decompress it.
 */
using System.IO;
using System.Collections.Generic;
using WelroVo;
using WelroVo.Enums;

class PixelStreamCache: FragmentCodec
{
  internal System.Func<int, Stream> StreamFactory;
  internal Dictionary<int, Stream> Streams;
  internal PixelStreamCache(string transferSyntax, System.Func<int, Stream> streamFactory, CacheTypes cacheTypes): base(DicomUid.b(transferSyntax))
  {
    this.StreamFactory = streamFactory;
    // Without these flags, Streams stays null and every open calls the factory again.
    if(cacheTypes.HasFlag(CacheTypes.PixelData) || cacheTypes.HasFlag(CacheTypes.CompressedData))
    {
      this.Streams = new Dictionary<int,Stream>();
      this.Streams.Add(1, this.StreamFactory.Invoke(1));
      // A failed check raises error 709 together with the transfer syntax.
      if(!WelroVo.DicomCodecs.CodecGlobal.CanDecompress(this.Streams[1], transferSyntax))
        throw new DicomException(709, transferSyntax);
    }
  }

  internal override Stream OpenFrameStream(int frame, DicomDataSet dataSet)
  {
    Stream result;
    if(this.Streams != null && this.Streams.ContainsKey(frame) && this.Streams[frame] != null)
      result = this.Streams[frame];
    else
    {
      result = this.StreamFactory.Invoke(frame);
      // The raw stream is what gets cached; any padding is added again on each open.
      if(this.Streams != null)
        this.Streams.Add(frame, result);
    }
    // Odd-length frames get one zero byte added, so a 1001-byte frame comes out as 1002 bytes.
    if(result.Length % 2 == 1)
    {
      FragmentStream padded = new FragmentStream();
      padded.AddSegment(result);
      padded.AddSegment(new MemoryStream(new byte[1]));
      return padded;
    }
    return result;
  }

  internal override void ResetFrameCache(DicomDataSet dataSet)
  {
    lock(dataSet)
    {
      base.ResetFrameCache(dataSet);
      if(this.Streams != null)
      {
        foreach(KeyValuePair<int, Stream> entry in this.Streams)
        {
          entry.Value.Close();
        }
        // With the dictionary set to null, later opens are no longer cached.
        this.Streams = null;
      }
    }
  }

  internal override int GetGroupIndex(int frame)
  {
    return frame - 1;
  }

  internal override PixelDataReader Reopen(bool copy)
  {
    // The clone shares the same factory and stream dictionary as this instance.
    return MemberwiseClone() as PixelStreamCache;
  }
}
