/*
 * Turns a data set's pixel samples into a three-dimensional array indexed [column, row, frame].
 * The element type follows the bits allocated, and planes either widen each row or add rows,
 * depending on the planar configuration. Each frame is fetched in turn and transposed in parallel
 * into a flat buffer whose order matches the array's layout. One block copy then fills the result.
 */
namespace WelroVo 
{ 
public partial class DicomAttribute : System.IDisposable
  {
    private System.Array LoadPixelData(DicomDataSet dataSet)
    {
      System.Type type;
      int bytesPerSample;
      int planes;
      System.Array result;
      // Up to 8 bits allocated gives bytes, up to 16 gives ushorts, and anything larger gives
      // 32-bit uints.
      if (dataSet.BitsAllocated <= 8)
      {
        bytesPerSample = 1;
        type = typeof (System.Byte);
      }
      else
      {
        if (dataSet.BitsAllocated <= 16)
        {
          bytesPerSample = 2;
          type = typeof (System.UInt16);
        }
        else
        {
          bytesPerSample = 4;
          type = typeof (System.UInt32);
        }
      }
      int height = dataSet.Size.Height;
      int width = dataSet.Size.Width;
      planes = dataSet.Planes;
      int frames = dataSet.FrameCount;
      // With PlanarConfig 0, the plane samples of each pixel lie side by side, so a row grows by
      // the plane count; otherwise planes are stacked as extra rows. For example, 3 planes of a
      // 4x2 image give width 12 in the first case and height 6 in the second.
      if (dataSet.PlanarConfig == 0)
      {
        width = checked(width*planes);
      }
      else
      {
        height = checked(height*planes);
      }
      // checked makes an oversized image or frame count throw OverflowException instead of
      // wrapping to a wrong size.
      int sampleCount = checked(width*height*frames);
      result = System.Array.CreateInstance(type, width, height, frames);
      dynamic data = null;
      switch (bytesPerSample)
      {
        case 1:
          data = new byte[sampleCount];
          for (int frame = 0; frame < frames; frame++)
          {
            int currentFrame = frame;
            // Frames are requested one-based, hence currentFrame + 1.
            var bytes = pixels.d(currentFrame + 1, dataSet, null, true).x();
            // Each worker handles one column x, so no two workers write the same element.
            System.Threading.Tasks.Parallel.For(0, width, delegate(int x)
              {
                for (int y = 0; y < height; y++)
                {
                  // The source is read row by row (y*width + x), and the target offset is the
                  // row-major position of [x, y, frame] in result. With width 2, height 3 and one
                  // frame, x=1 and y=1 read index 3 and write index 4.
                  data[(x*height + y)*frames + currentFrame] = bytes[y*width + x];
                }
              });
          }
          break;
        case 2:
          data = new ushort[sampleCount];
          for (int frame = 0; frame < frames; frame++)
          {
            int currentFrame = frame;
            var values = pixels.e(currentFrame + 1, dataSet, null, true).y();
            System.Threading.Tasks.Parallel.For(0, width, delegate(int x)
              {
                for (int y = 0; y < height; y++)
                {
                  data[(x*height + y)*frames + currentFrame] = values[y*width + x];
                }
              });
          }
          break;
        case 4:
          data = new uint[sampleCount];
          for (int frame = 0; frame < frames; frame++)
          {
            int currentFrame = frame;
            var values = pixels.f(currentFrame + 1, dataSet, null, true).z();
            System.Threading.Tasks.Parallel.For(0, width, delegate(int x)
              {
                for (int y = 0; y < height; y++)
                {
                  data[(x*height + y)*frames + currentFrame] = values[y*width + x];
                }
              });
          }
          break;
      }
      // data and result share an element type and sample count, so copying data's full byte length
      // fills result exactly.
      System.Buffer.BlockCopy(data, 0, result, 0, System.Buffer.ByteLength(data));
      return result;
    }
  }
}
