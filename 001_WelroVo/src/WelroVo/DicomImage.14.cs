/*
 * Holds the shared defaults of DicomImage and converts points between screen, image-pixel and
 * world (3D) coordinates, along with the nested job, buffer and cache types used when rendering.
 * Conversions start from an ImagePosition built by PosInfo for the displayed size, so world points
 * are projected onto its row and column vectors and divided by its per-axis scale. Screen
 * coordinates come from applying the display matrix to those image points, and ScreenToWorld
 * reverses this by inverting a copy of the matrix. The render job classes offer shallow copies, so
 * the copies share their arrays with the source object.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Media.Media3D;
using WelroVo;
using WelroVo.Enums;

namespace WelroVo
{    
    /// <summary>
    /// DICOM Image Object
    /// </summary>
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Describes where the image plane sits in world space: Origin is the world point of image
        /// (0,0), and RowVector and ColumnVector give the along-row and along-column directions,
        /// with ScaleX and ScaleY giving the world distance per pixel in each direction.
        /// </summary>
        internal struct ImagePosition
        {
            public Vector3D RowVector;
            public Vector3D ColumnVector;
            public Point3D Origin;
            public bool IsValid;
            public double ScaleX;
            public double ScaleY;
            public System.Drawing.SizeF PixelSpacing;
            /// <summary>
            /// Get the normal vector for the image patient position
            /// </summary>
            public Vector3D Normal
            {
                get
                {
                    // Row × column, so row (1,0,0) and column (0,1,0) give (0,0,1); the result is
                    // unit length only when the two vectors are unit length and perpendicular.
                    return Vector3D.CrossProduct(RowVector, ColumnVector);
                }
            }
        }

        /// <summary>
        /// Runs once, before the first instance is created or any static member is used, so every
        /// image starts from these shared defaults.
        /// </summary>
        static DicomImage()
        {
            DefaultPriority = 0;
            MaxCacheSize = 1024;
            ActiveCount = 4;
            DefaultCacheTypes = CacheTypes.Display | CacheTypes.LookupTables;
            XScale = 1;
            YScale = 1;
            ZScale = 1;
            FrameLabels = new string[] { "LE", "RT", "PR", "DI", "PA", "PL", "CR", "CD", "D", "V", "R", "M", "L" };
            // Entry i equals 1 << i, so BitMasks[3] is 0x08.
            BitMasks = new byte[] { 0x01, 0x02, 0x04, 0x08, 0x10, 0x20, 0x40, 0x80 };
        }

        internal bool IsFeatureUsed(PresentationStateFeatures Features)
        {
            // True if any flag in Features is also in PresentationStateFeaturesUsed, so passing no
            // flags always gives false.
            return (Features & PresentationStateFeaturesUsed) != 0;
        }

        #region Layout
        /// <summary>
        /// Get the world point for a screen point
        /// </summary>
        /// <param name="ScreenLocation">The point in screen (window) coordinates</param>
        /// <param name="Matrix">The matrix being used to scale the image</param>
        /// <param name="Size">The physical size of the image being displayed</param>
        public virtual Point3D? ScreenToWorld(PointF ScreenLocation, Matrix Matrix, Size Size)
        {
            // Matrix.Invert changes the matrix it is called on, so the copy keeps the caller's
            // matrix unchanged.
            Matrix = Matrix.Clone();
            PointF[] pos = new PointF[1];
            pos[0] = ScreenLocation;
            Matrix.Invert();
            // Turns the screen point back into image pixel coordinates before they are mapped into
            // world space.
            Matrix.TransformPoints(pos);            
            return ImageToWorld(pos[0]);
        }

        /// <summary>
        /// Gets the image pixel co-ordinate for a world location
        /// </summary>
        /// <param name="WorldLocation">The world point</param>
        /// <param name="Size">The displayed image size</param>
        /// <returns>A point in image pixel co-ordinates</returns>
        public virtual PointF WorldToImage(Point3D WorldLocation, Size Size)
        {
            // The offset from Origin is projected onto each unit direction and divided by that
            // axis's spacing: with Origin (0,0,0), RowVector (1,0,0), ScaleX 0.5 and world
            // (10,4,0), X is 10 / 0.5 = 20. A zero scale yields an infinite or NaN coordinate, not
            // an exception.
            ImagePosition ci = PosInfo(Size);
            return new System.Drawing.PointF()
            {
                X = (float)(Vector3D.DotProduct(WorldLocation - ci.Origin, ci.RowVector) / ci.ScaleX),
                Y = (float)(Vector3D.DotProduct(WorldLocation - ci.Origin, ci.ColumnVector) / ci.ScaleY)
            };
        }

        /// <summary>
        /// Gets the screen co-ordinates for a world point
        /// </summary>
        /// <param name="WorldLocation">The world location</param>
        /// <param name="Size">The size of the displayed image</param>
        /// <returns>A point in screen coordinates</returns>
        public virtual PointF WorldToScreen(Point3D WorldLocation, Size Size)
        {
            ImagePosition ci = PosInfo(Size);
            PointF p = new System.Drawing.PointF();
            p.X = (float)(Vector3D.DotProduct(WorldLocation - ci.Origin, ci.RowVector) / ci.ScaleX);
            p.Y = (float)(Vector3D.DotProduct(WorldLocation - ci.Origin, ci.ColumnVector) / ci.ScaleY);
            // Uses the same projection as WorldToImage, then maps the pixel point through the
            // display matrix for this size.
            return DicomUtilities.TransformPoint(Matrix(Size), p);
        }
        #endregion

        #region Rendering

        internal class ViewCache
        {
            internal int[] XIndices;
            internal int[] YIndices;
            internal Point[] ScreenPoints;
            internal Point[] TransformedPoints;
            internal Matrix Transform;
            internal DateTime CachedAt;
            internal string Key = "";
        }

        internal class TempFileWebBrowser : System.Windows.Forms.WebBrowser
        {
            internal string FilePath;

            protected override void Dispose(bool disposing)
            {
                // File.Exists is false for a null or missing path, so an unset FilePath skips the
                // delete. The file is removed on both the disposing and finalizer paths.
                if (File.Exists(FilePath))
                {
                    File.Delete(FilePath);
                }
                base.Dispose(disposing);
            }
        }

        private class RenderJob : DicomUtilities.AsyncOperation
        {
            public DrawType Kind;
            public int OffsetX;
            public int OffsetY;
            public int OffsetZ;
            public float[] Weights;
            public int Stride;
        }

        private class ImageRenderJob : RenderJob
        {
            public int Width2;
            public byte[] Pixels2;
            public int Height;
            public int Depth;
            public int Channels;
            public float[] Gradients;
            public int[] Indices;

            public ImageRenderJob ShallowCopy()
            {
                // The copy shares every array (Pixels2, Gradients, Indices, Weights) with the
                // source, so writing into an array through one is seen through the other.
                return MemberwiseClone() as ImageRenderJob;
            }
        }

        private class PixelRenderJob : RenderJob
        {
            public byte[] RawBytes;
            public ushort[] Samples;
            public Rectangle SourceArea;
            public Rectangle TargetArea;
            public int SourceX;
            public int SourceY;
            public int TargetX;
            public int TargetY;
            public bool Flipped;
            public float[] Levels;
            public int[] Conversions;
            public int Rows;
            public int Columns;

            public PixelRenderJob ShallowCopy()
            {
                // Only the fields are copied; RawBytes, Samples, Levels and Conversions stay
                // shared between the copy and the source.
                return MemberwiseClone() as PixelRenderJob;
            }
        }

        internal class RenderBuffers : DicomUtilities.AsyncOperation, ICloneable
        {
            public byte[] Bytes2;
            public ushort[] Words;
            public DrawType Mode;
            public int FrameWidth;
            public int FrameHeight;
            public int FrameCount2;
            public List<Array> Buffers;
            public int Version;
            public DrawType PreviousMode;
            public byte[] PreviousBytes;
            public ushort[] PreviousWords;
            public uint[] PackedValues;
            public int Alignment;
            public int Padding;
            public PixelRenderState Palette;
            public int[] LookupTable;
            public int[] ColumnMap;
            public int Threshold;
            public int Bias;
            public int Flags;
            public int Origin;
            public int Extent;

            public object Clone()
            {
                // Shallow clone: Buffers, the lookup arrays and Palette are the same instances in
                // both objects.
                return MemberwiseClone();
            }
        }

        internal enum LookupTables2
        {
            Lowest = 0,
            Low = 1,
            Medium = 2,
            High = 3,
            Highest = 4
        }

		internal delegate void CineSequence(object sender, DicomImage Image, RectangleF RenderToArea, DicomLabel Label, RectangleF Area, bool Labels, bool Graphics);
        
        #endregion
	}        
}
