/*
 * Builds a GPU 3D texture and its spatial geometry from either the frames of one DICOM image or
 * one frame per image in a series. Every constructor runs the same sequence: setFramesFromImages
 * fills and orders Slices, optionally resamples them to even spacing and checks that they are
 * consistent. setGeometry then derives the size, voxel spacing, unit-cube-to-world matrix, centre
 * and extent from Slices. createTexture renders each slice to a 2D buffer, in parallel, and copies
 * it into one depth layer of VolumeTexture. Both later steps read Slices, Width, Height and
 * FrameCount, so this order must be kept.
 */
namespace WelroVo
{
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using System.Threading.Tasks;
   using System.Windows.Media.Media3D;
   using WelroVo.Internal;
   using SharpDX;
   using SharpDX.Direct3D11;

   /// <summary>
   /// Implements a 3D volume of all the frames in a DICOM image.
   /// </summary>
   public class DicomVolume : Component
   {
      /// <summary>
      /// X and Y take the in-plane pixel spacings (X from PixelSpacingY, Y from PixelSpacingX), and
      /// Z takes the distance between slices measured along the slice normal, all set by
      /// setGeometry.
      /// </summary>
      internal Vector3 VoxelSize;
      internal Texture3D VolumeTexture;
      /// <summary>
      /// Row-vector matrix that maps the unit cube (0..1 on each axis) to world space: x=1 is the
      /// last column, y=1 the last row, z=1 the last slice, and the origin is the first slice's
      /// ImagePosition.
      /// </summary>
      internal SharpDX.Matrix SliceTransform;
      /// <summary>
      /// Width and Height are the first slice's pixel size, and FrameCount is the slice count after
      /// any resampling; createTexture relies on all three.
      /// </summary>
      internal int Width;
      internal int Height;
      internal int FrameCount;
      internal SharpDX.Matrix InverseTransform;

      private Point3D centre;
      private Point3D extent;
      private readonly DicomImage image;
      /// <summary>
      /// Static, so Dispose calls on every volume instance share one lock.
      /// </summary>
      private static readonly Object SyncRoot = new object();

      /// <summary>
      /// Constructs a volume from a DICOM image.
      /// </summary>
      /// <param name="Image">The image from which the volume will be constructed.</param>
      public DicomVolume(DicomImage Image)
         : this(Image, 1)
      {
      }

      internal int ParallelDegree = DicomGlobal.NextSequenceNumber();
      /// <summary>
      /// Field initialisers run before any constructor body, so the list already exists when
      /// setFramesFromImages adds to it.
      /// </summary>
      internal List<SliceInfo> Slices = new List<SliceInfo>();

      /// <summary>
      /// Constructs a volume from a series of DICOM images.
      /// </summary>
      /// <param name="Images">The images from which the volume will be constructed.</param>
      /// <param name="EvenSpacing">
      /// If false (the default), the slice spacing will be determined from the attributes
      /// in the images. If true, the all slices will be evenly spaced at 
      /// the value specified in <paramref name="Spacing"/>.
      /// </param>
      /// <param name="Spacing">
      /// The slice spacing used if <paramref name="EvenSpacing"/> is true.
      /// </param>
      public DicomVolume(IEnumerable<DicomImage> Images, Boolean EvenSpacing, Single Spacing)
      {
         // First throws on an empty sequence, and the sequence is enumerated again by Count and by
         // ToList, so it should give the same items each time.
         this.image = Images.First();

         // A series of more than one image uses one slice per image; a single image uses one slice
         // per frame of that image.
         if (Images.Count() > 1)
         {
            setFramesFromImages(Images.Count(), false, null, Images, 1, EvenSpacing, Spacing);
         }
         else
         {
            // PrimaryImage reads the field set above, so the assignment must come first.
            setFramesFromImages(this.PrimaryImage.FrameCount, true, this.PrimaryImage, null, 1, EvenSpacing, Spacing);
         }

         setGeometry();
         // createTexture needs the Width, Height and FrameCount that setGeometry sets.
         createTexture();
      }

      internal DicomVolume(DicomImage Image, Int32 ThreadCount)
      {
         // Here the image is passed directly, so setting this.image afterwards does not affect
         // slice creation.
         setFramesFromImages(Image.FrameCount, true, Image, null, ThreadCount, false, 0);
         this.image = Image;
         setGeometry();
         createTexture();
      }

      /// <summary>
      /// Constructs a volume from a series of DICOM images.
      /// </summary>
      /// <param name="Images">The images from which the volume will be constructed.</param>
      public DicomVolume(IEnumerable<DicomImage> Images)
         : this(Images, 1)
      {
      }

      /// <summary>
      /// Same as the public series constructor but always uses the attribute-derived spacing, with
      /// no even resampling.
      /// </summary>
      internal DicomVolume(IEnumerable<DicomImage> Images, Int32 ThreadCount)
      {
         this.image = Images.First();
         
         if (Images.Count() > 1)
         {
            setFramesFromImages(Images.Count(), false, null, Images, ThreadCount, false, 0);
         }
         else
         {
            setFramesFromImages(this.PrimaryImage.FrameCount, true, this.PrimaryImage, null, ThreadCount, false, 0);
         }
         
         setGeometry();
         createTexture();
      }

      /// <summary>
      /// Gets the physical center of the volume in space.
      /// </summary>
      public Point3D Centre
      {
         get { return centre; }
         set { centre = value; }
      }

      /// <summary>
      /// Gets the dimensions of the volume's extents in space.
      /// </summary>
      public Point3D Extent
      {
         get { return extent; }
         set { extent = value; }
      }

      internal Single MinVoxelSize
      {
         // Smallest of the three voxel spacings, e.g. (0.7, 0.7, 2.5) gives 0.7.
         get { return Math.Min(VoxelSize[0], Math.Min(VoxelSize[1], VoxelSize[2])); }
      }

      internal DicomImage PrimaryImage
      {
         get { return image; }
      }

      internal Single MaxExtent
      {
         // Largest world-space side of the bounding box computed in setGeometry.
         get { return (Single) Math.Max(Math.Max(this.Extent.X, this.Extent.Y), this.Extent.Z); }
      }

      private void createTexture()
      {
         using (var renderer = new ImageRenderer())
         {
            // No volume can be built without a usable renderer, so this fails with error 719
            // before any resource is allocated.
            if (!renderer.CanRender(null))
            {
               throw new DicomException((ErrorContext) null, 719);
            }

            var buffers = new Texture2DResource[FrameCount];
            var firstFrame = new ImageFrame(Slices[0].Image, Slices[0].FrameIndex, null);
            var scaling = ImageParameters.af(firstFrame.image, null);
            // Each texture dimension is capped at 2048; e.g. a 4096x4096 source gives a 2048x2048
            // layer.
            var textureHeight = Math.Min(Height, 2048);
            var textureWidth = Math.Min(Width, 2048);
            var textureDepth = Math.Min(FrameCount, 2048);

            using (var drawList = renderer.Render(firstFrame, scaling, ViewFlags.Visible, false, true, null, false))
            {
               // The first frame is rendered here so its buffer's pixel format can define the 3D
               // texture format; all later layers are copied into that format.
               buffers[0] = drawList.Single().GetSource();

               VolumeTexture = ToDispose(new Texture3D(renderer.Device(), new Texture3DDescription
                  {
                     Height = textureHeight,
                     Width = textureWidth,
                     Depth = textureDepth,
                     Format = buffers[0].Description().Format,
                     MipLevels = 0,
                     Usage = ResourceUsage.Default,
                     BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
                     CpuAccessFlags = CpuAccessFlags.None,
                     OptionFlags = ResourceOptionFlags.GenerateMipMaps
                  }));
            }

            // This scale maps the source size onto the capped texture size and is applied only
            // when rescaling is in use.
            var transform = new System.Drawing.Drawing2D.Matrix((Single) textureWidth / Width, 0, 0, (Single) textureHeight / Height, 0, 0);
            var useRescaling = textureHeight != Height || textureWidth != Width;
            var firstToRender = 1;

            // When rescaling, the unscaled first buffer does not fit the smaller texture, so it is
            // released and frame 0 is rendered again through the smoothing shader.
            if (useRescaling)
            {
               firstToRender = 0;
               buffers[0].Dispose();
            }

            // Each iteration writes only its own buffers slot, so the array needs no lock;
            // parallelism is limited by DicomGlobal.ThreadCount.
            Parallel.For(firstToRender, FrameCount, new ParallelOptions { MaxDegreeOfParallelism = DicomGlobal.ThreadCount }, (currentFrame) =>
            {
               var frame = new ImageFrame(Slices[currentFrame].Image, Slices[currentFrame].FrameIndex, null);
               var frameParameters = ImageParameters.af(frame.image, null);

               using (var frameList = renderer.Render(frame, frameParameters, ViewFlags.Visible, false, true, null, false))
               {
                  if (useRescaling)
                  {
                     // The smoothing shader resamples the rendered frame to the capped size using
                     // the first frame's scaling parameters and the scale matrix above.
                     buffers[currentFrame] = renderer.ApplySmoothingShader(frameList, frame, new System.Drawing.Size(textureWidth, textureHeight), scaling, transform, false);
                  }
                  else
                  {
                     buffers[currentFrame] = frameList.Single().GetSource();
                  }
               }
            });

            using (var context = renderer.Owner())
            {
               // The copies run in order on one device context after the parallel rendering, and
               // each buffer is released as soon as it lands in depth layer currentFrame of mip 0.
               for (var currentFrame = 0; currentFrame < FrameCount; currentFrame++)
               {
                  context.d3dContext.CopySubresourceRegion(Texture2DResource.ToTexture2D(buffers[currentFrame]), 0, null, VolumeTexture, 0, 0, 0, currentFrame);
                  buffers[currentFrame].Dispose();
               }

               renderer.BindVolumeTexture(VolumeTexture, context);
            }
         }
      }

      private void setGeometry()
      {
         Vector3 normal;
         
         if (Slices.Count == 1)
         {
            // With one slice there is no second position to measure, so the step falls back to
            // PixelSpacingY along Z.
            normal = new Vector3(0, 0, Slices[0].PixelSpacingY);
         }
         else
         {
            // The step between the first two slices; for positions (0,0,0) and (0,0,2.5) it is
            // (0,0,2.5).
            normal = Slices[1].ImagePosition - Slices[0].ImagePosition;
         }

         Width = Slices[0].Width;
         Height = Slices[0].Height;
         FrameCount = this.Slices.Count;

         // The unit normal of the slice plane; rows (1,0,0) and columns (0,1,0) give (0,0,1).
         var normalisedNormal = Vector3.Cross(Slices[0].RowDirection, Slices[0].ColumnDirection);
         normalisedNormal.Normalize();

         var dot = Vector3.Dot(normalisedNormal, normal);
         VoxelSize.X = Slices[0].PixelSpacingY;
         VoxelSize.Y = Slices[0].PixelSpacingX;
         // Projecting the step onto the normal gives the slice spacing whatever the slice shift
         // in-plane; in the example above the dot is 2.5. Abs keeps it positive when slices run
         // against the normal.
         VoxelSize.Z = Math.Abs(dot);

         SliceTransform = new SharpDX.Matrix();
         // Pixel centres span Width-1 spacings, e.g. 512 columns at 0.5 give a row vector of
         // length 255.5.
         SliceTransform.Row1 = (new SharpDX.Vector4(Slices[0].RowDirection * VoxelSize.X * (Width - 1), 0));
         SliceTransform.Row2 = (new SharpDX.Vector4(Slices[0].ColumnDirection * VoxelSize.Y * (Height - 1), 0));
         // For several slices the Z row reaches from the first to the last slice position, so z=1
         // lands on the last slice.
         SliceTransform.Row3 = (new SharpDX.Vector4(Slices.Count == 1 ? normalisedNormal * VoxelSize.Z : (Slices[Slices.Count - 1].ImagePosition - Slices[0].ImagePosition), 0));
         SliceTransform.Row4 = (new SharpDX.Vector4(Slices[0].ImagePosition, 1));

         InverseTransform = MatrixHelper.InvertInPlace(SliceTransform); 

         // maxCorner starts at Single.MaxValue and is only lowered by Math.Min, so it ends holding
         // the lowest coordinate on each axis; minCorner, starting at the most negative float and
         // raised by Math.Max, ends holding the highest.
         var maxCorner = new Single[] { Single.MaxValue, Single.MaxValue, Single.MaxValue };
         var minCorner = new Single[] { Single.MinValue, Single.MinValue, Single.MinValue };

         for (var corner = 0; corner < 8; corner++)
         {
            // The three low bits of corner pick the cube vertex, e.g. corner 5 (binary 101) gives
            // (1,0,1); all 8 vertices are visited.
            var x = corner & 1;
            var y = (corner & 2) >> 1;
            var z = (corner & 4) >> 2;

            var corner3D = new Vector3(x, y, z);
            var transformed = Vector3.TransformCoordinate(corner3D, SliceTransform);
            maxCorner[0] = Math.Min(maxCorner[0], transformed.X);
            minCorner[0] = Math.Max(minCorner[0], transformed.X);
            maxCorner[1] = Math.Min(maxCorner[1], transformed.Y);
            minCorner[1] = Math.Max(minCorner[1], transformed.Y);
            maxCorner[2] = Math.Min(maxCorner[2], transformed.Z);
            minCorner[2] = Math.Max(minCorner[2], transformed.Z);
         }

         Centre = new Point3D((minCorner[0] + maxCorner[0]) / 2, (minCorner[1] + maxCorner[1]) / 2, (minCorner[2] + maxCorner[2]) / 2);
         // Highest minus lowest on each axis, so every component is zero or positive.
         Extent = new Point3D(minCorner[0] - maxCorner[0], minCorner[1] - maxCorner[1], minCorner[2] - maxCorner[2]);
      }

      private void setFramesFromImages(Int32 FrameCount, Boolean OneImage, DicomImage BaseImage, IEnumerable<DicomImage> Images, Int32 ThreadCount, Boolean Even, Single Spacing)
      {
         var images = Images == null ? null : Images.ToList();

         // Slices are built in parallel, so they arrive in any order; the lock guards the list
         // because List is not thread-safe.
         Parallel.For(0, FrameCount, i2 =>
         {
            var frame = new SliceInfo(OneImage ? BaseImage : images[i2], OneImage, i2);

            lock (Slices)
            {
               Slices.Add(frame);
            }
         });

         // Sorting with SliceInfo's own comparison makes the order independent of the parallel
         // build.
         Slices.Sort();

         if (Even && Slices.Count > 1)
         {
            // A spacing of 0 means use the smallest non-zero gap between neighbouring
            // SliceLocation values; duplicate locations are skipped. If all locations are equal,
            // Spacing stays at Single.MaxValue and only one sample is taken.
            if (Spacing == 0)
            {
               Spacing = Single.MaxValue;

               for (var i = 1; i < Slices.Count; i++)
               {
                  var positionDiff = Math.Abs(Slices[i].SliceLocation - Slices[i - 1].SliceLocation);

                  if (positionDiff == 0)
                  {
                     continue;
                  }

                  Spacing = Math.Min(Spacing, positionDiff);
               }
            }

            var evenSlices = new List<SliceInfo>();

            // The extra half step keeps the last location despite rounding in the repeated
            // additions. Example: locations 0, 2, 5 with spacing 2 sample 0, 2, 4 and 6, since 6
            // <= 5 + 1.
            for (var location = Slices[0].SliceLocation; location <= Slices[FrameCount - 1].SliceLocation + Spacing / 2; location += Spacing)
            {
               var nearest = Slices[0];

               // Linear search for the slice closest to the sample; on a tie the earlier slice is
               // kept.
               foreach (var slice in Slices)
               {
                  if (Math.Abs(slice.SliceLocation - location) < Math.Abs(nearest.SliceLocation - location))
                  {
                     nearest = slice;
                  }
               }

               evenSlices.Add(nearest.InterpolateTo(Slices[0], location));
            }

            Slices = evenSlices;
         }
         
         // Runs after resampling, so the resampled slices are the ones checked.
         checkForErroneousFrames();
      }

      private void checkForErroneousFrames()
      {
         var count = Slices.Count;

         // With zero or one slice there is nothing to compare against.
         if (count < 2)
         {
            return;
         }

         var firstFrame = Slices[0];

         var lastFrame = Slices[count - 1];

         for (var i = 1; i < count; i++)
         {
            var frame = Slices[i];

            for (var j = 0; j < 3; j++)
            {
               if (GraphicsHelper.NotEqualWithTolerance(frame.RowDirection[j], firstFrame.RowDirection[j]))
               {
                  throw new DicomException(532);
               }

               if (GraphicsHelper.NotEqualWithTolerance(frame.ColumnDirection[j], firstFrame.ColumnDirection[j]))
               {
                  throw new DicomException(532);
               }

               // Linear interpolation between the first and last positions; with 5 slices, i=2
               // weights each end by 2/4, giving the midpoint. Any axis more than 1 unit away
               // throws 533.
               var interpolatedPosition = (firstFrame.ImagePosition[j] * (count - i - 1) + lastFrame.ImagePosition[j] * i) / (count - 1);

               if (Math.Abs(interpolatedPosition - frame.ImagePosition[j]) > 1)
               {
                  throw new DicomException(533);
               }
            }

            // Pixel spacing (534), bits stored (535) and pixel size (536) must all match the first
            // slice, since one texture format and one voxel size are used for the whole volume.
            if (GraphicsHelper.NotEqualWithTolerance(frame.PixelSpacingY, firstFrame.PixelSpacingY))
            {
               throw new DicomException(534);
            }

            if (GraphicsHelper.NotEqualWithTolerance(frame.PixelSpacingX, firstFrame.PixelSpacingX))
            {
               throw new DicomException(534);
            }

            if (GraphicsHelper.NotEqualWithTolerance(frame.BitsStored, firstFrame.BitsStored))
            {
               throw new DicomException(535);
            }

            if (GraphicsHelper.NotEqualWithTolerance(frame.Height, firstFrame.Height))
            {
               throw new DicomException(536);
            }

            if (GraphicsHelper.NotEqualWithTolerance(frame.Width, firstFrame.Width))
            {
               throw new DicomException(536);
            }
         }
      }

      /// <summary>
      /// Gets an enumerator to the coordinates of the volume in world space.
      /// </summary>
      internal IEnumerable<Point3D> EnumerateVoxels()
      {
         // Yields the 8 corners of the unit cube mapped to world space, with z changing fastest,
         // then y, then x; no other voxels are enumerated.
         var transform = SliceTransform;

         for (var x = 0; x < 2; x++)
         {
            for (var y = 0; y < 2; y++)
            {
               for (var z = 0; z < 2; z++)
               {
                  var localPoint = Vector3.TransformCoordinate(new Vector3(x, y, z), transform);
                  yield return new Point3D(localPoint.X, localPoint.Y, localPoint.Z);
               }
            }
         }
      }

      /// <summary>
      /// Releases any unmanaged resources used by this object, and indicates whether this is being called from <code>Dispose</code> or the Finalizer. Resources should not be released by the finalizer.
      /// </summary>
      /// <param name="disposing">
      /// If true, the method has been called directly or indirectly by a user's code, so managed and unmanaged resources will be disposed.
      /// If false, the method has been called by the runtime from inside the finalizer and only unmanaged resources will be disposed.
      /// </param>
      protected override void Dispose(Boolean disposing)
      {
         lock (SyncRoot)
         {
            // The texture may be null if construction threw before createTexture assigned it.
            if (VolumeTexture != null)
            {
               VolumeTexture.Dispose();
            }
         }

         // The base Component disposal runs after the texture is released.
         base.Dispose(disposing);
      }
   }
}
