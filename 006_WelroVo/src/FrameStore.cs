/*
 * Keeps pixel data as one array per frame, which the base class's loading paths fill and which is
 * handed back unchanged on request. DecodeFrame takes a one-based frame number, while the store is
 * zero-based.
 */
using System;
using WelroVo;
using WelroVo.Internal;

internal class FrameStore : PixelDataDecoder2, IStatusSink
{
  internal Array[] Frames;

  internal override PixelImageData DecodeFrame(int frameNumber, DicomDataSet ds, 
     PixelRequest required, bool isFirst)
  {
    // Frame 1 reads Frames[0]; the dataset is passed along with the raw array.
    return(new PixelImageData(Frames[frameNumber-1], ds));
  }

   /// <summary>
  /// Make a new, empty array for the given number of frames
  /// </summary>
  protected override void AllocateFrames(int frameCount, DicomDataSet ds)
  {
    Frames = new Array[frameCount];
  }


  protected override void SetFrame(Array frame, int i ,DicomDataSet ds)
  {
    Frames[i] = frame;
  }
  protected override void DecodeFrames(DicomDataSet ds)
  {
    Array[] newarray = new Array[ds.FrameCount];
    for (int i = 0; i < ds.FrameCount; i++){
      newarray[i] = ExpandPixelBytes(Frames[i] as byte[], ds);
    }
    Frames = newarray;
  }

  protected override void SetAllFrames(Array[] frameArray, DicomDataSet ds)
  {
    Frames = frameArray;
  }


  internal override PixelDataDecoder Duplicate(bool deep)
  {
    // MemberwiseClone shares the Frames array, so a deep copy gives the clone its own outer array
    // and a Clone of each non-null frame.
    FrameStore pd = (FrameStore)this.MemberwiseClone();
    if (deep)
    {
      if (Frames != null)
      {
        pd.Frames = new Array[Frames.Length];
        for (int i = 0; i < Frames.Length; i++)
        {
          if (Frames[i] != null)
          {
            pd.Frames[i] = (Array)Frames[i].Clone();
          }
        }
      }
      PixelDataDecoder.SetupClone(pd);
    }
    return pd;
  }

  internal override Array GetFrames(DicomDataSet ds)
  {
    return Frames;
  }
}
