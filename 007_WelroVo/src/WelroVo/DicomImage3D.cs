/*
 * Renders a DICOM volume as a 3D image through one world-to-display view matrix, which maps world
 * coordinates onto a normalized display square running from -1 to 1 on each axis. Rotation,
 * scaling, translation and view-plane calls each multiply or replace that matrix and then call
 * ChangeView, which raises the position-changed event and clears the cached display.
 * Screen-to-world conversions run backwards through the inverted matrix (DisplayToWorld), and cut
 * planes, slab clip planes, image-plane mappings and pixel scales are all derived from it. The
 * lighting, sampling and transfer-function fields are inputs for the DirectX volume renderer, and
 * their setters call Update or ChangeView so the next render sees the new values. SubImage and
 * RenderLabelMask render offscreen to a float texture and copy it row by row back into managed
 * arrays.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Media.Media3D;
using WelroVo.Enums;
using WelroVo.Internal;
using SharpDX;
using SharpDX.Direct3D11;
using Color = System.Drawing.Color;
using Math = System.Math;
using Matrix = SharpDX.Matrix;
using Point = System.Drawing.Point;
using RectangleF = System.Drawing.RectangleF;

namespace WelroVo
{
        public class DicomImage3D
            : DicomImage, IProjection
        {
                /// <summary>
                /// Backing field for RenderMode. It also decides whether GetSlabClipPlanes produces
                /// planes and whether SubImage is allowed.
                /// </summary>
                private RenderMode3D renderMode;
                /// <summary>
                /// Slab thickness in world units, measured along the screen normal. Only the
                /// Minimum, Maximum and Average modes use it, and only when it is above zero.
                /// </summary>
                private float slabThickness;

                /// <summary>
                /// Gets the collection of Labels associated with the image.
                /// </summary>
                public Collection<DicomLabel3D> Labels3D
                {
                        get
                        {
                                // Returns the same collection instance every time, so callers add
                                // and remove 3D labels on it directly.
                                return labels3D;
                        }
                }

                /// <summary>
                /// Readonly, so the collection instance is never replaced, although its contents
                /// can change.
                /// </summary>
                private readonly Collection<DicomLabel3D> labels3D = new Collection<DicomLabel3D>();

                /// <summary>
                /// List of planes that clip the rendered volume.
                /// </summary>
                public List<Vector4> CutPlanes = new List<Vector4>();

                // input parameters, set before calling Render
                private float diffuseReflection = 0.4f;

                /// <summary>
                /// Pixel-value range that the transfer colour table is spread across.
                /// SetTransferFunction and BuildDefaultTransferFunction set it.
                /// </summary>
                internal float transferMin;
                internal float transferMax;
                /// <summary>
                /// Colour table for the transfer function. SetTransferFunction stores any entry
                /// whose source alpha is zero as fully transparent black.
                /// </summary>
                internal SharpDX.Color[] transferColours;
                /// <summary>
                /// Kept at 1 or above by the DownSample setter and handed to the renderer through
                /// EffectiveDownSample.
                /// </summary>
                private float downSample = 1;
                /// <summary>
                /// Default early-ray-termination value. Only the EarlyRayTermination setter changes
                /// it.
                /// </summary>
                private float earlyRayTermination = 0.95f;
                /// <summary>
                /// Default light direction. It is stored as given and not normalized here.
                /// </summary>
                private Vector3 lightDirection = new Vector3(0, 1, 1);
                private float lightIntensity = 0.6f;

                /// <summary>
                /// Starts as true. Changing it through ParallelView calls Update only when the
                /// value actually changes.
                /// </summary>
                private bool parallelView = true;

                private float specularExponent = 5;
                private float specularIntensity = 0.4f;
                /// <summary>
                /// The field starts at 0.5. The 0.1 floor is applied only in the Step setter, not
                /// here.
                /// </summary>
                private float step = 0.5f;
                /// <summary>
                /// World-to-display matrix, used as row vectors (v * M, as in SharpDX).
                /// Post-multiplying a new transform therefore applies it in display space, and
                /// pre-multiplying applies it in world space. The constructor's SetViewPlane call
                /// fills it in.
                /// </summary>
                private Matrix viewMatrix;
                private readonly DicomVolume volume;

                /// <summary>
                /// Creates a 3D image from a DICOM volume,
                /// with the specified rendering algorithm.
                /// </summary>
                /// <param name="volume"></param>
                /// <param name="Type"></param>
                public DicomImage3D(DicomVolume volume,
                                                        RenderMode3D Type)
                {
                        // Stored first because RenderMode's ChangeView and the SetViewPlane call
                        // below both need the volume.
                        this.volume = volume;

                        // The image takes its data set from the volume's primary image, so
                        // inherited data-set properties such as Bytes and BitsStored describe that
                        // image.
                        DataSet = volume.PrimaryImage.DataSet;
                        // Goes through the property, so ChangeView runs even though the view
                        // matrix has not been built yet.
                        RenderMode = Type;
                        Step = 0.5f;
                        // Average mode starts with a 5-unit slab. The other modes start at 0,
                        // which makes GetSlabClipPlanes return no planes.
                        SlabThickness = Type == RenderMode3D.Average ? 5f : 0;

                        // Starts with a coronal view centred on the volume at zoom 1. SetViewPlane
                        // turns that into a scale of 2/MaxExtent, so the volume's largest extent
                        // spans the display square.
                        SetViewPlane(WelroVo.Enums.Plane.Coronal, true, 1);
                }

                /// <summary>
                /// Gets or sets the type of render mode DicomImage3D is to use.
                /// </summary>
                public RenderMode3D RenderMode
                {
                        get { return renderMode; }
                        set
                        {
                                // No equality check here, so every assignment clears the display
                                // cache, even when the mode is the same.
                                renderMode = value;
                                ChangeView();
                        }
                }

                /// <summary>
                /// Gets the underlying DICOM volume that this 3-dimensional
                /// image references.
                /// </summary>
                public DicomVolume Volume
                {
                        get { return volume; }
                }

                /// <summary>
                /// Gets the size of the image as rendered on the screen.
                /// The properties Width and Height are derived
                /// from this value.  It is always a square area.
                /// </summary>
                public override Size RenderedSize
                {
                        get
                        {
                                // The side of the square is the largest of the three volume
                                // dimensions. For example, a volume of 512 x 512 x 300 gives 512 x
                                // 512.
                                float Dimension = Math.Max(Volume.Height, Math.Max(Volume.Width,
                                                                                                                                Volume.Depth));
                                // The casts truncate any fractional dimension.
                                return new Size((int) Dimension, (int) Dimension);
                        }
                }

                /// <summary>
                /// Returns the 2D to 3D transformation matrix.
                /// </summary>
                internal Matrix DisplayToWorld
                {
                        get
                        {
                                // SharpDX Matrix is a struct, so Invert changes only this local
                                // copy and viewMatrix is left alone. Each read inverts the matrix
                                // again.
                                Matrix M = Matrix3D;
                                M.Invert();
                                return M;
                        }
                }

                /// <summary>
                /// Gets or sets the down sampling factor used to reduce the
                /// size of the volume before rendering.
                /// </summary>
                /// <remarks>The value must be at least 1.  The default value
                /// is 1.  Higher values reduce quality but improve performance.</remarks>
                public float DownSample
                {
                        get { return downSample; }
                        set
                        {
                                // Any value below 1, including 0 and negative numbers, is stored
                                // as 1. Update runs only if the clamped value differs from the
                                // current one.
                                float Clamped = Math.Max(1, value);
                                if (Clamped != downSample)
                                {
                                        downSample = Clamped;
                                        Update();
                                }
                        }
                }

                /// <summary>
                /// Gets or sets the thickness of the averaged slab.
                /// </summary>
                public float SlabThickness
                {
                        get { return slabThickness; }
                        set
                        {
                                // Exact float comparison, so Update is skipped only when the value
                                // is identical.
                                if (slabThickness != value)
                                {
                                        slabThickness = value;
                                        Update();
                                }
                        }
                }

                /// <summary>
                /// Gets or sets the rendering step.
                /// </summary>
                /// <remarks>The step determines the spacing for sampling along each ray.  Larger values
                /// increase performance through reducing sampling but this will reduce image quality.</remarks>
                public float Step
                {
                        get { return step; }
                        set
                        {
                                // The comparison uses the requested value, before the 0.1 floor is
                                // applied.
                                if (step != value)
                                {
                                        // Any request below 0.1 is stored as 0.1. For example,
                                        // setting 0.05 gives a step of 0.1.
                                        step = Math.Max(value, 0.1f);
                                        Update();
                                }
                        }
                }

                /// <summary>
                /// Gets or sets the diffuse reflection value.
                /// </summary>
                public float DiffuseReflection
                {
                        get { return diffuseReflection; }
                        set
                        {
                                // Unlike DownSample, Step and SlabThickness, this setter and the
                                // lighting setters below call Update on every assignment, even
                                // when the value has not changed.
                                diffuseReflection = value;
                                Update();
                        }
                }

                /// <summary>
                /// Gets or sets the specular exponent.
                /// </summary>
                public float SpecularExponent
                {
                        get { return specularExponent; }
                        set
                        {
                                specularExponent = value;
                                Update();
                        }
                }

                /// <summary>
                /// Gets or sets the intensity value for the specular reflection (if any).
                /// </summary>
                public float SpecularIntensity
                {
                        get { return specularIntensity; }
                        set
                        {
                                specularIntensity = value;
                                Update();
                        }
                }

                /// <summary>
                /// Gets or sets the intensity of the light used for diffuse and
                /// specular reflections.
                /// </summary>
                public float LightIntensity
                {
                        get { return lightIntensity; }
                        set
                        {
                                lightIntensity = value;
                                Update();
                        }
                }

                /// <summary>
                /// Gets or sets the direction of illumination.
                /// </summary>
                public Vector3 LightDirection
                {
                        get { return lightDirection; }
                        set
                        {
                                // The vector is stored as given, without normalization.
                                lightDirection = value;
                                Update();
                        }
                }

                /// <summary>
                /// Gets or sets the early ray termination value.
                /// </summary>
                public float EarlyRayTermination
                {
                        get { return earlyRayTermination; }
                        set
                        {
                                earlyRayTermination = value;
                                Update();
                        }
                }

                internal bool ParallelView
                {
                        get { return parallelView; }
                        set
                        {
                                // Update runs only when the flag actually flips.
                                if (value != parallelView)
                                {
                                        parallelView = value;
                                        Update();
                                }
                        }
                }

                /// <summary>
                /// Gets or sets the current 3-dimensional view matrix.
                /// </summary>
                /// <remarks>For advanced users only.</remarks>
                public Matrix Matrix3D
                {
                        get { return viewMatrix; }
                        set
                        {
                                // Replaces the whole matrix without validation. DisplayToWorld,
                                // PixelToWorld and every plane calculation rely on inverting it.
                                viewMatrix = value;
                                ChangeView();
                        }
                }

                /// <summary>
                /// Translates the image by the specified number of pixels.
                /// </summary>
                /// <param name="Offset"></param>
                /// <param name="Size"></param>
                public void TranslatePixels(SizeF Offset, Size Size)
                {
                        // Uses the smaller side because the normalized square spans the smaller
                        // display dimension, as in ScreenToNormalized. A shift of
                        // 2*pixels/Dimension is therefore the same distance in normalized units.
                        // For example, 30 px on an 800x600 display gives 2*30/600 = 0.1.
                        int Dimension = Math.Min(Size.Width, Size.Height);
                        // Post-multiplied, so the shift is applied after the view transform, in
                        // display space, and follows the screen axes whatever the current
                        // rotation.
                        viewMatrix *= Matrix.Translation(2 * Offset.Width / Dimension,
                                                                        2 * Offset.Height / Dimension, 0);
                        ChangeView();
                }

                /// <summary>
                /// Rotates the volume by the specified angle, in degrees,
                /// about the specified axis.
                /// </summary>
                /// <param name="Angle"></param>
                /// <param name="Axis"></param>
                /// <param name="Viewer"></param>
                public void Rotate(float Angle,
                                                        Vector3D Axis,
                                                        DicomViewer Viewer = null)
                {
                        // Vector3D is a struct, so normalizing changes only this local copy of the
                        // axis. Normalization keeps RotationAxis from being given a scaled axis.
                        Axis.Normalize();
                        // Post-multiplied, so the rotation turns about the display-space axis
                        // through the display origin, which is the centre of the normalized
                        // square.
                        viewMatrix *= Matrix.RotationAxis(Axis.ToV3F(), DicomUtilities.DegreesToRadians(Angle));
                        ChangeView();
                }

                /// <summary>
                /// Changes the scale of the volume by the specified multiplying factor.
                /// For example, a value of 2.0 doubles the size of the volume.
                /// </summary>
                /// <param name="p"></param>
                public void Scale(float p)
                {
                        // Post-multiplied uniform scaling about the display origin. A factor of 2
                        // doubles the on-screen size, and a factor of 0 collapses the matrix.
                        viewMatrix *= Matrix.Scaling(p);
                        ChangeView();
                }

                /// <summary>
                /// Translates the image by the specified number of mm, in world coordinates.
                /// </summary>
                /// <param name="Offset"></param>
                public void TranslateMm(Vector3D Offset)
                {
                        // Pre-multiplied, so the offset moves world points, in mm, before the view
                        // transform is applied.
                        viewMatrix = Matrix.Translation(Offset.ToV3F()) * viewMatrix;
                        ChangeView();
                }

                /// <summary>
                /// Translates the volume in the direction normal to the screen.
                /// </summary>
                /// <param name="Z"></param>
                public void TranslateNormal(float Z)
                {
                        // Z is in world units along the current screen normal, so the volume moves
                        // along the viewing direction, not across the screen.
                        Vector3 Offset = ScreenNormal() * Z;
                        TranslateMm(new Vector3D(Offset.X, Offset.Y, Offset.Z));
                }

                /// <summary>
                /// Sets the view to the specified plane, with the up vector
                /// appropriate for that plane.
                /// </summary>
                /// <param name="Plane">Plane to which to set the view.</param>
                /// <param name="Recentre">Whether the view should be centred on the volume.</param>
                /// <param name="Zoom">Zoom with respect to the volume; zero keeps the current zoom.</param>
                public void SetViewPlane(WelroVo.Enums.Plane Plane,
                                                                          bool Recentre,
                                                                          float Zoom)
                {
                        Vector3 Centre;

                        // Recentre uses the volume centre. Otherwise the centre stays the world
                        // point that currently sits at the display origin, which is the
                        // translation part of the inverse matrix.
                        if (Recentre)
                        {
                                Centre = Volume.Centre.ToV3F();
                        }
                        else
                        {
                                Centre = DisplayToWorld.TranslationVector;
                        }

                        // A zoom of zero keeps the current scale. With a rotation times a uniform
                        // scale, the length of the first matrix row equals that scale. For an
                        // affine matrix, the fourth component of that row is zero.
                        if (Zoom == 0)
                        {
                                Vector4 XAxis = viewMatrix.Row1;
                                Zoom = XAxis.Length();
                        }
                        else
                        {
                                // Turns a zoom relative to the volume into a matrix scale. For
                                // example, with MaxExtent 400 and Zoom 1, the scale is 0.005, so
                                // 400 mm maps onto the 2 normalized units of the display square.
                                Zoom *= 2f / Volume.MaxExtent;
                        }

                        switch (Plane)
                        {
                                // An unrecognised plane leaves the matrix alone, and ChangeView is
                                // not called.
                                default:
                                        break;

                                case WelroVo.Enums.Plane.Unchanged:
                                        // Transforming UnitY with w = 0 gives the world direction
                                        // of the display's Y axis. The current up direction is
                                        // therefore kept while the view is recentred or rezoomed.
                                        Vector3 Up = (Vector3) Vector4.Transform(Vector4.UnitY, DisplayToWorld);
                                        SetViewMatrix(Centre, ScreenNormal(), Up, Zoom);
                                        break;

                                // Each standard plane sets a fixed world normal and up vector.
                                // Sagittal looks along -X with -Z up, coronal along +Y with -Z up,
                                // and axial along +Z with +Y up.
                                case WelroVo.Enums.Plane.Sagittal:
                                        SetViewMatrix(Centre, -Vector3.UnitX, -Vector3.UnitZ, Zoom);
                                        break;

                                case WelroVo.Enums.Plane.Coronal:
                                        SetViewMatrix(Centre, Vector3.UnitY, -Vector3.UnitZ, Zoom);
                                        break;

                                case WelroVo.Enums.Plane.Axial:
                                        SetViewMatrix(Centre, Vector3.UnitZ, Vector3.UnitY, Zoom);
                                        break;
                        }
                }


                /// <summary>
                /// Moves the screen normal to the specified vector.  The Up vector
                /// defines the orientation.  Zoom is specified with respect
                /// to the volume, at 1.0 the image will fit exactly to the
                /// display size given in calls to Render.
                /// </summary>
                /// <param name="Centre"></param>
                /// <param name="Normal"></param>
                /// <param name="Up"></param>
                /// <param name="Zoom"></param>
                public void SetViewPlane(Point3D Centre,
                                                                  Vector3D Normal,
                                                                  Vector3D Up,
                                                                  float Zoom)
                {
                        // Uses the same 2/MaxExtent conversion as the plane overload. Here a Zoom
                        // of 0 is not treated specially and becomes a zero scale.
                        SetViewMatrix(Centre.ToV3F(),
                                                 Normal.ToV3F(),
                                                 Up.ToV3F(), Zoom*2/Volume.MaxExtent);
                }

                /// <summary>
                /// Translates pixel coordinates from screen to image.
                /// </summary>
                /// <param name="ScreenLocation">The point in the viewer on a 2-dimensional screen.
                /// The coordinates should fall within the area of the viewer.</param>
                /// <param name="Viewer"></param>
                /// <returns>The location in the image that corresponds with the specified location in
                /// the screen display.
                /// </returns>
                /// <remarks>Returns null.  Method not valid on 3D images.</remarks>
                public override PointF? ScreenToImage(PointF ScreenLocation,
                                                                                           DicomViewer Viewer)
                {
                        // 3D images have no 2D image coordinate space, so this always returns
                        // null.
                        return null;
                }

                /// <summary>
                /// Converts pixel coordinates from image to screen.
                /// </summary>
                /// <param name="ImageCoordinates">The coordinates within the image.  These should fall within
                /// the coordinates of the Image.</param>
                /// <param name="Viewer"></param>
                /// <returns>The screen coordinate position of the given image position.
                /// </returns>
                /// <remarks>Returns null.  Method not valid on 3D images.</remarks>
                public override PointF? ImageToScreen(PointF ImageCoordinates,
                                                                                           DicomViewer Viewer)
                {
                        // Always returns null, as ScreenToImage does.
                        return null;
                }

                /// <summary>
                /// Clears the cached rendered image.
                /// </summary>
                protected virtual void ChangeView()
                {
                        // Every change to the view or the transfer function comes here. It raises
                        // the position-changed event and then drops only the display cache. It
                        // does not call Update.
                        OnPositionChanged();
                        ClearCaches(CacheTypes.Display);
                }

                internal override void DrawGdi(ViewportState DrawParams,
                                                                           IRenderTarget Renderer)
                {
                        // GDI drawing is not supported for 3D images. It always throws, with error
                        // code 557.
                        throw new DicomException(557);
                }

                internal override Texture2DWrapper MainDxRender(DicomPixelRenderer Renderer,
                                                                                                        ImageFrame Source,
                                                                                                        ViewportState DrawParams)
                {
                        // DirectX rendering goes through the renderer's volume path, not the 2D
                        // slice path.
                        return Renderer.RenderVolume(Source, DrawParams);
                }

                internal override float EffectiveDownSample()
                {
                        // The down-sample factor is passed on unchanged, so it is always 1 or
                        // more.
                        return DownSample;
                }

                /// <summary>
                /// Rotates the volume's rotation by the given angle, applied in
                /// the world coordinate space specified by the centre and axis.
                /// </summary>
                /// <param name="Angle"></param>
                /// <param name="Axis"></param>
                /// <param name="Centre"></param>
                public void RotateWorld(float Angle,
                                                                 Vector3D Axis,
                                                                 Vector3D Centre)
                {
                        // Vector3D is a struct, so normalizing changes only this local copy.
                        Axis.Normalize();
                        Vector3 Position = Centre.ToV3F();
                        Vector3 RotationAxis = Axis.ToV3F();
                        // Builds translate(-Centre) * rotate * translate(+Centre), which is a
                        // rotation about the world point Centre.
                        Matrix m = Matrix.Translation(Position);
                        m.Invert();

                        m *= Matrix.RotationAxis(RotationAxis,
                                                                         DicomUtilities.DegreesToRadians(Angle));
                        m *= Matrix.Translation(Position);
                        // The rotation comes before the existing view matrix, so it acts in world
                        // space. Centre maps to itself, and the rest of the volume turns around
                        // it.
                        m *= viewMatrix;
                        viewMatrix = m;
                        ChangeView();
                }

                /// <summary>
                /// Returns the farthest (or nearest if Forward is false) vertex to the screen.
                /// The result is expressed as the distance in mm from the screen to the nearest
                /// point in the volume.  The result will be positive if the translated volume is
                /// farther from the screen and negative otherwise.
                /// </summary>
                /// <param name="Forward"></param>
                /// <returns></returns>
                public float DistanceToFarVertex(bool Forward)
                {
                        // Plane through the world point under the display centre, with the screen
                        // normal as its normal.
                        Plane3D? ScreenPlane = ImagePlane(Frame);
                        // Signed distance from the screen plane to each point that the volume
                        // enumerates.
                        IEnumerable<double> DistancesToScreen =
                                Volume.EnumeratePoints().Select(Point => ScreenPlane.Value.GetDistance(Point));
                        // Forward gives the largest distance; otherwise the smallest is negated.
                        // For example, distances from -20 to 30 return 30 for Forward and 20
                        // otherwise.
                        return (float) (Forward ? DistancesToScreen.Max() :
                                        -DistancesToScreen.Min());
                }

                internal void SetViewMatrix(Vector3 Centre, Vector3 Normal,
                                                Vector3 Up, float Zoom)
                {
                        // Replaces the matrix outright, so earlier rotations, scaling and
                        // translations are discarded.
                        viewMatrix = MatrixExtensions.CreateFrameMatrix(Centre, Normal, Up, Zoom);
                        ChangeView();
                }

                protected internal override bool IsLabelValid(DicomLabel Label)
                {
                        // Labels whose scale mode is doLabelScaleImage are rejected, and every
                        // other scale mode is accepted.
                        return Label.ScaleMode != ScaleMode.doLabelScaleImage;
                }

                /// <summary>
                /// Returns the plane of the volume normal to the view.
                /// </summary>
                /// <param name="Frame1"></param>
                /// <returns></returns>
                public override Plane3D? ImagePlane(Int32 Frame1)
                {
                        // Pixel (50, 50) of a 100x100 display is its centre, which normalizes to
                        // (0, 0). Centre is therefore the world point at the display origin,
                        // whatever the real display size.
                        Point3D Centre = PixelToWorld(new PointF(50, 50),
                                                                                   new Size(100, 100));

                        Vector3 Normal = new Vector3(0, 0, 1);

                        // TransformNormal ignores translation, so display +Z becomes a world
                        // direction. It is normalized because the inverse matrix can include
                        // scaling.
                        Normal = Vector3.TransformNormal(Normal,
                                                                                        DisplayToWorld);
                        Normal.Normalize();

                        return new Plane3D(new
                                                                                           Vector3D(Normal.X,
                                                                                                                Normal.Y,
                                                                                                                Normal.Z), Centre);
                }

                /// <summary>
                /// Inverse of ScreenToNormalized. It maps normalized -1..1 onto the centred square
                /// of the smaller side and adds half of the leftover width or height as a margin.
                /// </summary>
                private static PointF Normalize(Vector4 Location, Size DisplaySize)
                {
                        int Dimension = Math.Min(DisplaySize.Width, DisplaySize.Height);
                        // For an 800x600 display, Dimension is 600, Dx is 100 and Dy is 0.
                        // Normalized (0, 0) then lands at (400, 300), and (-1, -1) at (100, 0).
                        float Dx = (DisplaySize.Width - Dimension)/2f;
                        float Dy = (DisplaySize.Height - Dimension)/2f;
                        return new PointF((Location.X + 1) * Dimension/2 + Dx,
                                          (Location.Y + 1) * Dimension/2 + Dy);
                }

                protected override System.Drawing.Drawing2D.Matrix CoreMatrix(SizeF OutputSize,
                                                                                          bool UseAspect,
                                                                                          StretchModes? Mode,
                                                                                          float? LocalZoom,
                                                                                          SizeF? ScreenPixelSize,
                                                                                          PointF Offset,
                                                                                          bool ForceBounding)
                {
                        // Returns an identity 2D matrix whatever arguments are passed.
                        return new System.Drawing.Drawing2D.Matrix();
                }

                internal override PointF WorldToImage(Point3D WorldLocation,
                                                                                           Size DisplaySize,
                                                                                           Int32 Frame)
                {
                        // Vector3.Transform gives a Vector4 with an implicit w of 1. Normalize
                        // uses only X and Y, so depth is dropped.
                        return Normalize(Vector3.Transform(WorldLocation.ToV3F(), viewMatrix), DisplaySize);
                }

                /// <summary>
                /// Converts a location in world coordinates to screen coordinates.
                /// </summary>
                /// <param name="WorldLocation"></param>
                /// <param name="DisplaySize"></param>
                /// <returns></returns>
                internal override PointF WorldToScreen(Point3D WorldLocation,
                                                                                            Size DisplaySize)
                {
                        // Screen and image coordinates are the same for this class, so this only
                        // forwards to WorldToImage with the current frame.
                        return WorldToImage(WorldLocation, DisplaySize,
                                                                Frame);
                }

                internal override Point3D? ScreenToWorld(PointF ScreenLocation,
                                                                                              Size Size)
                {
                        // Always returns a value, so callers can read .Value without a null check.
                        return PixelToWorld(ScreenLocation, Size);
                }

                internal float GetWorldLengthPerPixel(Size DisplaySize)
                {
                        // Measures the world distance between pixels (0, 0) and (1, 0). The result
                        // is the world length covered by one horizontal pixel at this display
                        // size.
                        Point3D? A = ScreenToWorld(new PointF(0f, 0f), DisplaySize);
                        Point3D V = A.Value;

                        A = ScreenToWorld(new PointF(1, 0), DisplaySize);
                        Vector3D B = A.Value - V;
                        return (float) B.Length;
                }

                /// <summary>
                /// Allows the user to control the transfer function that translates
                /// pixel values in the volume into distinct colours for display.
                /// </summary>
                /// <param name="Min"></param>
                /// <param name="Max"></param>
                /// <param name="Colours"></param>
                public void SetTransferFunction(float Min,
                                                                                 float Max,
                                                                                 Color[] Colours)
                {
                        // Min and Max are stored as given. The renderer spreads the colour table
                        // across this range.
                        transferMin = Min;
                        transferMax = Max;
                        transferColours = new SharpDX.Color[Colours.Length];

                        // The loop variable named Dimension is just the colour index.
                        for (int Dimension = 0;
                             Dimension < Colours.Length;
                             Dimension++)
                        {
                                // Any fully transparent source colour becomes transparent black,
                                // whatever its RGB. Other colours are converted through ToC.
                                transferColours[Dimension] = Colours[Dimension].A == 0 ? new SharpDX.Color(0, 0, 0, 0) : Colours[Dimension].ToC();
                        }

                        // Uses ChangeView rather than Update, so only the display cache is
                        // cleared.
                        ChangeView();
                }

                /// <summary>
                /// Allows the user to control the transfer function that translates
                /// pixel values in the volume into distinct colours for display.  This function
                /// is less efficient than the array specification, but is a much more human
                /// readable form.
                /// </summary>
                /// <param name="ColourList">Function to control the transfer function.  A list
                /// of pairs of values.  Each pair is an integer index of a pixel value in the
                /// 3D volume and a colour mapping for the value.  The method maps the full range of
                /// colours between values that are supplied, expanding or compressing them to fit
                /// the range of the volume's pixel depth.  This range is never more than 1024 colours.</param>
                public void SetTransferFunction(IEnumerable<KeyValuePair<int, Color>> ColourList)
                {
                        // OrderBy is deferred, so First, Last and every ElementAt below sort and
                        // enumerate the list again. An empty list makes First throw
                        // InvalidOperationException.
                        var Sorted = ColourList.OrderBy(Pair => Pair.Key);
                        int MinKey = Sorted.First().Key;
                        int MaxKey = Sorted.Last().Key;
                        float Factor = 1;
                        // The key range is inclusive, and the table is capped at 1024 entries. For
                        // example, keys 0 and 4095 give a KeyCount of 4096, so Factor is 4,
                        // KeyCount becomes 1024, and entry i samples key position 4i.
                        int KeyCount = MaxKey - MinKey + 1;
                        if (KeyCount > 1024)
                        {
                                Factor = KeyCount/1024f;
                                KeyCount = 1024;
                        }

                        Color[] Data = new Color[KeyCount];
                        int ImageIndex = -1;
                        Color val1 = Color.Transparent;
                        Color val2 = Color.Transparent;
                        int Key = 0;
                        int NextKey = 0;

                        // Each table entry samples a key position and interpolates linearly
                        // between the two sorted pairs around it.
                        for (int KeyIndex = 0; KeyIndex < KeyCount; KeyIndex++)
                        {
                                float Position = KeyIndex*Factor + MinKey;
                                // Moves forward to the segment whose next key is at or above
                                // Position. The ImageIndex < 0 test makes the first pass load the
                                // first segment.
                                while (ImageIndex < 0 ||
                                       Position > Sorted.ElementAt(ImageIndex + 1).Key)
                                {
                                        ImageIndex++;
                                        val1 = Sorted.ElementAt(ImageIndex).Value;
                                        val2 = Sorted.ElementAt(ImageIndex + 1).Value;
                                        Key = Sorted.ElementAt(ImageIndex).Key;
                                        NextKey = Sorted.ElementAt(ImageIndex + 1).Key;
                                        // A colour with zero alpha is replaced by all-zero
                                        // channels, so transparent end points blend toward black
                                        // instead of toward their stored RGB.
                                        if (val1.A == 0)
                                                val1 = Color.FromArgb(0, 0, 0, 0);
                                        if (val2.A == 0)
                                                val2 = Color.FromArgb(0, 0, 0, 0);
                                }

                                // Weight is 0 at Key and 1 at NextKey. For example, with pairs (0,
                                // opaque black) and (100, opaque white), entry 50 has a weight of
                                // 0.5, and each colour channel becomes (int)127.5 = 127.
                                float Weight = (Position - Key)/
                                               (NextKey - Key);
                                Data[KeyIndex] =
                                        Color.FromArgb((int)
                                                       (val1.A*(1 - Weight) +
                                                        val2.A*Weight),
                                                       (int)
                                                       (val1.R*(1 - Weight) + val2.R*Weight),
                                                       (int)
                                                       (val1.G*(1 - Weight) + val2.G*Weight),
                                                       (int)
                                                       (val1.B*(1 - Weight) + val2.B*Weight));
                        }

                        // The table covers MinKey to MaxKey. Its alpha-zero entries become
                        // transparent black in the array overload.
                        SetTransferFunction(MinKey, MaxKey, Data);
                }

                /// <summary>
                /// Returns the direction normal to the screen, in world coordinates.
                /// </summary>
                /// <returns></returns>
                public Vector3 ScreenNormal()
                {
                        // Display +Z turned into a world direction. TransformNormal ignores
                        // translation, and the result is normalized because the inverse matrix can
                        // include scale.
                        Vector3 Result =
                                Vector3.TransformNormal(Vector3.UnitZ, DisplayToWorld);
                        Result.Normalize();
                        return Result;
                }

                /// <summary>
                /// Plane clipping, implements the cut planes that remove part of the 3D
                /// volume from the display.
                /// </summary>
                /// <param name="Label"></param>
                /// <param name="DisplayArea"></param>
                public void Clip(DicomLabel Label,
                                                  Size DisplayArea)
                {
                        // The label's area is read in display pixels and then turned into world
                        // points at the display plane (depth 0).
                        RectangleF Area = Label.Area;

                        if (Label.LabelType == LabelType.Rectangle)
                        {
                                // Only rectangles pass through DicomUtilities.Normalize before
                                // their corners are taken.
                                Area = DicomUtilities.Normalize(Area);
                        }

                        Vector3 Origin = PixelToWorld(Area.Location, DisplayArea).ToV3F();
                        Vector3 Corner = PixelToWorld(Area.Location + Area.Size, DisplayArea).ToV3F();

                        switch (Label.LabelType)
                        {
                                // A rectangle adds four planes, one for each edge, in the order
                                // top, right, bottom, left. The side each plane faces follows that
                                // order.
                                case LabelType.Rectangle:
                                        Vector3 TopRight = PixelToWorld(new PointF(Area.Right, Area.Top), DisplayArea).ToV3F();
                                        Vector3 BottomLeft = PixelToWorld(new PointF(Area.Left, Area.Bottom), DisplayArea).ToV3F();

                                        AddCutPlane(Origin, TopRight);
                                        AddCutPlane(TopRight, Corner);
                                        AddCutPlane(Corner, BottomLeft);
                                        AddCutPlane(BottomLeft, Origin);
                                        break;

                                case LabelType.Line:
                                        // A line adds a single plane through the segment, running
                                        // along the viewing direction.
                                        AddCutPlane(Origin, Corner);
                                        break;

                                // Each consecutive pair of label points adds one plane, so n
                                // points give n-1 planes.
                                case LabelType.Polygon:
                                        for (int PointIndex = 0; PointIndex <
                                                                 Label.Points.Count() - 1; PointIndex++)
                                        {
                                                Vector3 A = PixelToWorld(Label.Points[PointIndex], DisplayArea).ToV3F();
                                                Vector3 B = PixelToWorld(Label.Points[PointIndex + 1], DisplayArea).ToV3F();
                                                AddCutPlane(A, B);
                                        }
                                        break;

                                default:
                                        // Any other label type throws, with error code 530.
                                        throw new DicomException(530);
                        }
                }

                /// <summary>
                /// Although the normal to the cut plane should be passed in, because we are looking
                /// down the screen normal it is always correct to use the screen normal.
                /// </summary>
                /// <param name="A"></param>
                /// <param name="B"></param>
                private void AddCutPlane(Vector3 A,
                                           Vector3 B)
                {
                        // The cut plane contains the edge AB and the screen normal, so it cuts
                        // straight through the volume along the viewing direction.
                        Vector3 ScreenNormal = this.ScreenNormal();
                        // The cross product is perpendicular to both the edge and the view
                        // direction. Swapping A and B flips the normal, and with it the side of
                        // the plane.
                        Vector3 PlaneNormal = Vector3.Cross(B - A, ScreenNormal);
                        PlaneNormal.Normalize();
                        // Stored as (normal, d), where points P on the plane satisfy dot(normal,
                        // P) = d. Planes are only ever appended here; this class never clears
                        // CutPlanes.
                        float Distance = Vector3.Dot(PlaneNormal, A);
                        CutPlanes.Add(new Vector4(PlaneNormal, Distance));
                }

                internal static PointF ScreenToNormalized(PointF Point, Size DisplaySize)
                {
                        // Maps pixels onto -1..1 across the centred square of the smaller side.
                        // For an 800x600 display, Dimension is 600, so pixel (400, 300) maps to
                        // (0, 0) and pixel (100, 0) maps to (-1, -1).
                        int Dimension = Math.Min(DisplaySize.Width, DisplaySize.Height);
                        return new PointF((Point.X*2 - (DisplaySize.Width - Dimension))/Dimension - 1,
                                          (Point.Y*2 - (DisplaySize.Height - Dimension))/Dimension - 1);
                }

                /// <summary>
                /// Transforms a point specified in pixel coordinates to the
                /// corresponding point in the 3D volume.
                /// </summary>
                /// <param name="Point"></param>
                /// <param name="DisplaySize"></param>
                /// <returns></returns>
                public Point3D PixelToWorld(PointF Point,
                                                                         Size DisplaySize)
                {
                        // The point is normalized and then placed at depth 0, on the display
                        // plane. TransformCoordinate divides by w after applying the inverse view.
                        Point = ScreenToNormalized(Point, DisplaySize);
                        Vector3 V = Vector3.TransformCoordinate(new Vector3(Point.X, Point.Y, 0),
                                                                                                        DisplayToWorld);
                        return new Point3D(V.X, V.Y, V.Z);
                }

                internal override ImagePlaneMapping CalculatePosInfo(Size sz,
                                                                                           Int32 Frame)
                {
                        // An empty size falls back to 200x100 so that the divisions below never
                        // use a zero width or height.
                        ImagePlaneMapping Info = new ImagePlaneMapping {IsFlipped = true};

                        if (sz == Size.Empty)
                        {
                                sz = new Size(200, 100);
                        }

                        // A is the world position of the top-left pixel. B and C are the top-right
                        // and bottom-left corners, which give the horizontal and vertical edge
                        // vectors.
                        Point3D A = ScreenToWorld(PointF.Empty, sz).Value;
                        Point3D B = ScreenToWorld(new PointF(sz.Width, 0), sz).Value;
                        Point3D C = ScreenToWorld(new PointF(0, sz.Height), sz).Value;

                        Info.Axis1 = B - A;
                        Info.Axis2 = C - A;
                        // Angle2 receives the world length per pixel across the width, and
                        // Distance the world length per pixel down the height. Both are taken
                        // before the axes are normalized.
                        Info.Angle2 = Info.Axis1.Length / sz.Width;
                        Info.Distance = Info.Axis2.Length / sz.Height;
                        Info.PlaneSize = new SizeF((float) Info.Axis1.Length,
                                           (float) Info.Axis2.Length);

                        // Normalized only after the per-pixel lengths and PlaneSize have been
                        // taken from their raw lengths.
                        Info.Axis1.Normalize();
                        Info.Axis2.Normalize();

                        Info.Origin = A;
                        return Info;
                }

                public SizeF CurrentPixelScale(Size DisplaySize)
                {
                        // Only the horizontal one-pixel step is measured. The same value is
                        // returned for both axes, which matches the uniform scale of the view
                        // matrix.
                        Point3D A = PixelToWorld(new PointF(0, 0), DisplaySize);
                        Vector3D B = PixelToWorld(new PointF(1, 0), DisplaySize) - A;
                        float XY = (float)B.Length;
                        return new SizeF(XY, XY);
                }

                internal byte[] GetLut8Bytes()
                {
                        // Casting through object compiles whatever ScreenLUT returns. At run time
                        // it succeeds only if the result is really a byte[].
                        return (byte[]) (object) (ScreenLUT(8));
                }

                internal IEnumerable<Vector4> GetSlabClipPlanes()
                {
                        List<Vector4> Result = new List<Vector4>();

                        // Slabs exist only for the Minimum, Maximum and Average modes with a
                        // positive thickness. Otherwise the list comes back empty and no planes
                        // are added.
                        if ((RenderMode == RenderMode3D.Minimum ||
                             RenderMode == RenderMode3D.Maximum ||
                             RenderMode == RenderMode3D.Average) &&
                            (SlabThickness > 0))
                        {
                                // Half the slab as a world vector along the screen normal. For
                                // example, a thickness of 5 gives offsets of ±2.5 units.
                                Vector3 HalfThickness = ScreenNormal() *SlabThickness/2;
                                // Despite its name, this holds a world position: the point for
                                // pixel (0, 0) of a 100x100 display, which is normalized (-1, -1),
                                // a corner on the display plane.
                                Vector3 SliceNormal =
                                        PixelToWorld(new PointF(0, 0), new Size(100, 100)).ToV3F();

                                // Display-to-world followed by Volume.InverseMatrix. The plane is
                                // therefore expressed in the space that InverseMatrix maps into.
                                Matrix mx = DisplayToWorld*Volume.InverseMatrix;

                                Vector3 v = Vector3.TransformNormal(Vector3.UnitX, mx);
                                Vector3 u = Vector3.TransformNormal(Vector3.UnitY, mx);

                                // The cross product of the mapped display X and Y axes is the
                                // normal of the display plane in that space.
                                Vector3 Normal = Vector3.Cross(v, u);

                                Normal.Normalize();
                                // The first plane passes through the display-plane point shifted
                                // half a slab forward and faces along the normal.
                                Vector3 A = Vector3.TransformCoordinate(SliceNormal + HalfThickness, Volume.InverseMatrix);

                                float Distance = Vector3.Dot(Normal, A);
                                Result.Add(new Vector4(Normal, Distance));

                                // The second plane faces the other way and passes through the
                                // point shifted half a slab back. Together the two planes bound a
                                // slab of SlabThickness centred on the display plane.
                                Normal = -Normal;
                                A = Vector3.TransformCoordinate(SliceNormal - HalfThickness, Volume.InverseMatrix);
                                Distance = Vector3.Dot(Normal, A);
                                Result.Add(new Vector4(Normal, Distance));
                        }

                        return Result;
                }

                /// <summary>
                /// Extracts an image of the volume, offset in pixels into the the volume.
                /// The 3D volume is converted to a 2D image that can be written to
                /// file as a single slice (film format).
                /// </summary>
                /// <param name="Offset"></param>
                /// <param name="OutputSize"></param>
                /// <param name="Magnification"></param>
                /// <param name="Frame"></param>
                /// <param name="Scaling"></param>
                /// <returns></returns>
                public override DicomImage SubImage(Point Offset,
                                                                                         Size OutputSize,
                                                                                         float Magnification,
                                                                                         Int32 Frame,
                                                                                         ScaleMode Scaling)
                {
                        // Only Maximum mode can be extracted. Every other mode throws, with error
                        // code 731 and the mode name.
                        if (RenderMode != RenderMode3D.Maximum)
                        {
                                throw new DicomException(731, RenderMode.ToString());
                        }

                        Size DisplaySize = Size;

                        // Output and display sizes are both multiplied by Magnification and
                        // truncated. For example, 256x256 at 2.0 gives 512x512.
                        OutputSize.Width = (int) (OutputSize.Width*Magnification);
                        OutputSize.Height = (int) (OutputSize.Height*Magnification);

                        DisplaySize = new Size((int) (Size.Width*Magnification),
                                               (int) (Size.Height*Magnification));

                        // One float per output pixel, filled from the rendered texture below.
                        float[] PixelData = new float[OutputSize.Height*OutputSize.Width];

                        using (DicomPixelRenderer Renderer = new DicomPixelRenderer())
                        {
                                // A synchronous request covering the whole output rectangle, so
                                // the texture is ready when RenderTransformed returns.
                                PixelRequest Request = new PixelRequest(new RectangleF(PointF.Empty,
                                                                                                                                           OutputSize),
                                                                                                                1.0f,
                                                                                                                RequestType.Synchronous,
                                                                                                                1,
                                                                                                                1);

                                System.Drawing.Drawing2D.Matrix TransformMatrix = new System.Drawing.Drawing2D.Matrix();
                                TransformMatrix.Scale(Magnification,
                                                                          Magnification);

                                using (Texture2DWrapper Texture = RenderTransformed(DisplaySize,
                                                                                                                 TransformMatrix,
                                                                                                                 1,
                                                                                                                 Request,
                                                                                                                 Renderer, null,
                                                                                                                 Offset))
                                {
                                        DataBox Data;
                                        using (DeviceContextPair MappedArea = Renderer.GetRenderContext())
                                        {
                                                // Maps the texture for CPU reading. It stays mapped
                                                // until the UnmapSubresource call after the copy.
                                                Data = MappedArea.Context3D.MapSubresource(Texture2DWrapper.ToTexture(Texture),
                                                                                                                   0,
                                                                                                                   MapMode.Read,
                                                                                                                   MapFlags.None);
                                        }

                                        // Copies row by row using RowPitch, because a mapped
                                        // Direct3D row can be longer than Width floats. Each row
                                        // copies exactly OutputSize.Width values.
                                        for (int Slice = 0;
                                             Slice < OutputSize.Height;
                                             Slice++)
                                        {
                                                Marshal.Copy(DicomUtilities.OffsetPointer(Data.DataPointer, Slice*Data.RowPitch),
                                                                                 PixelData,
                                                                                 Slice*
                                                                                 OutputSize.Width,
                                                                                 OutputSize.Width);
                                        }

                                        using (DeviceContextPair MappedArea = Renderer.GetRenderContext())
                                        {
                                                // Unmaps only after every row has been copied out of
                                                // the mapped memory.
                                                MappedArea.Context3D.UnmapSubresource(Texture2DWrapper.ToTexture(Texture), 0);
                                        }
                                }
                        }

                        // NaN pixels are left out when deciding signedness. The image is signed
                        // only if some real value is negative. An all-NaN result counts as
                        // unsigned.
                        IEnumerable<float> Buffer = PixelData.Where(Value => !float.IsNaN(Value));
                        bool Signed = Buffer.Any() && Buffer.Min() < 0;
                        DicomDataSet Ds = DataSet.Clone(true, false) as DicomDataSet;
                        Ds.RemoveMatching(false);
                        // The copy is set up as a single uncompressed frame. Its rescale slope is
                        // 1 and intercept 0, so stored values equal the rendered values.
                        Ds.SetTransferSyntax(DicomUIDs.TransferSyntaxes.
                                  ExplicitVRLittleEndian);
                        Ds.SetString(Keyword.NumberOfFrames, "1");
                        Ds.Add(Keyword.RescaleIntercept, 0);
                        Ds.Add(Keyword.RescaleSlope, 1);
                        Ds.Add(Keyword.PixelRepresentation,
                                   Signed ? 1 : 0);
                        Ds.SetPlanarConfiguration(0);
                        // Rows and columns come from the magnified output size, cast to ushort.
                        Ds.SetUShort(Enums.Keyword.Rows, (ushort) OutputSize.Height);
                        Ds.SetUShort(Enums.Keyword.Columns, (ushort) OutputSize.Width);

                        // SetPlaneGeometry receives the world positions of pixel (0, 0) and of its
                        // right and lower neighbours, all computed at OutputSize.
                        Point3D Centre = ScreenToWorld(new PointF(0, 0), OutputSize).Value;
                        Point3D px = ScreenToWorld(new PointF(1, 0), OutputSize).Value;
                        Point3D py = ScreenToWorld(new PointF(0, 1), OutputSize).Value;

                        Ds.SetPlaneGeometry(Centre, px, py);
                        Ds.PopulateFrameGroups(Frame);
                        Ds.SetString(Enums.Keyword.
                                 PhotometricInterpretation, "MONOCHROME2");

                        // One-byte data. NaN pixels get b1, which is 1 << (BitsStored - 1) for
                        // signed data, so 128 when BitsStored is 8, and 0 otherwise. Other values
                        // are truncated and clamped to 0..255.
                        if (Bytes == 1)
                        {
                                byte b1 = (byte) (Signed ? 1 << (DataSet.BitsStored - 1) : 0);
                                byte[] Array = System.Array.ConvertAll<float, byte>(PixelData,
                                                                       Value => float.IsNaN(Value)
                                                                                    ? b1
                                                                                    : (byte) Math.Max(0, Math.Min(255, (int) Value)));
                                Ds.Add(new
                                               DicomAttribute(Keyword.PixelData,
                                                              Array, Ds));
                        }
                        else
                        {
                                // Two-byte data. Values are clamped to the signed 16-bit range and
                                // then cast to ushort. With the default unchecked conversion, a
                                // negative value keeps its two's-complement bit pattern; for
                                // example, -5 is stored as 65531.
                                ushort us = (ushort) (Signed
                                                                              ? 1 << (DataSet.BitsStored - 1)
                                                                              : 0);
                                ushort[] Buffer1 = System.Array.ConvertAll<float, ushort>(PixelData,
                                                                           Value => float.IsNaN(Value)
                                                                                        ? us
                                                                                        : (ushort) Math.Max(short.MinValue, Math.Min(32767, (int) Value)));
                                Ds.Add(new
                                               DicomAttribute(Keyword.PixelData,
                                                              Buffer1, Ds));
                        }

                        // The result is an ordinary 2D image built from the new data set, with no
                        // link back to this volume.
                        return new DicomImage(Ds);
                }

                internal void RenderLabelMask(DicomLabel Label,
                                                out RectangleF Bounds, out float[] Mask,
                                                float Zoom)
                {
                        // ComputeTransform supplies both the label transform and its pixel Bounds.
                        // Bounds is returned to the caller unchanged.
                        Matrix tx = Label.ComputeTransform(out Bounds,
                                                             Zoom);

                        // Scales by 2/min(height, width), so the smaller side of the bounds spans
                        // 2 normalized units. For example, bounds of 200x100 give a scale of 0.02.
                        tx *= Matrix.Scaling(1f/Math.Min(Bounds.Height, Bounds.Width)*2);

                        // ToSize truncates, so fractional bounds lose their partial pixel.
                        Size MaskSize = Bounds.Size.ToSize();
                        Mask = new float[MaskSize.Height*MaskSize.Width];

                        // Mask is allocated before this check, so the out parameter is always set.
                        // With zero area it stays an empty array and nothing is rendered.
                        if (MaskSize.Width*MaskSize.Height == 0)
                        {
                                return;
                        }

                        using (DicomPixelRenderer Renderer = new DicomPixelRenderer())
                        {
                                PixelRequest Request = new PixelRequest(new RectangleF(PointF.Empty,
                                                                                                                                           MaskSize),
                                                                                                                1.0f,
                                                                                                                RequestType.Synchronous,
                                                                                                                1,
                                                                                                                1);

                                // The 2D transform is identity. The inverse of the label transform
                                // goes to the renderer instead, so only the label's bounding area
                                // is rendered.
                                using (Texture2DWrapper Texture = RenderTransformed(MaskSize,
                                                                                                                 new System.Drawing.Drawing2D.Matrix(),
                                                                                                                 1,
                                                                                                                 Request,
                                                                                                                 Renderer, MatrixExtensions.GetInverse(tx), Point.Empty))
                                {
                                        DataBox Data;
                                        using (DeviceContextPair MappedArea = Renderer.GetRenderContext())
                                        {
                                                Data = MappedArea.Context3D.MapSubresource(Texture2DWrapper.ToTexture(Texture),
                                                                                                                   0,
                                                                                                                   MapMode.Read,
                                                                                                                   MapFlags.None);
                                        }

                                        // Rows are copied using RowPitch for the same reason as in
                                        // SubImage: mapped rows can be longer than the mask width.
                                        for (int Slice = 0;
                                             Slice < MaskSize.Height;
                                             Slice++)
                                        {
                                                Marshal.Copy(DicomUtilities.OffsetPointer(Data.DataPointer, Slice*
                                                                                                Data.RowPitch),
                                                                                 Mask,
                                                                                 Slice*MaskSize.Width,
                                                                                 MaskSize.
                                                                                         Width);
                                        }

                                        using (DeviceContextPair MappedArea = Renderer.GetRenderContext())
                                        {
                                                MappedArea.Context3D.UnmapSubresource(Texture2DWrapper.ToTexture(Texture), 0);
                                        }
                                }
                        }
                }

                internal override ViewerMode CaptureMode()
                {
                        // 3D images are always captured through the DirectX path.
                        return ViewerMode.DirectX;
                }

                internal void BuildDefaultTransferFunction()
                {
                        // Min and Max come from the image's window and are used only for the range
                        // at the end.
                        TryGetWindow(out float Min, out float Max, true);
                        // The default table always has 256 entries.
                        int Count = 256;
                        transferColours = new SharpDX.Color[Count];

                        for (int Index = 0;
                             Index < Count;
                             Index++)
                        {
                                // In the lower half, each colour is Index/2 times a packed
                                // constant. Integer division means each pair of indices gets the
                                // same colour.
                                if (Index < Count/2)
                                {
                                        transferColours[Index] = new SharpDX.Color((Index/2)*0x03020204);
                                }
                                else
                                {
                                        // In the upper half, v runs from Count - 64 down to 129 as
                                        // Index rises. Subtracting v*0x200 from a packed constant
                                        // therefore changes the colour steadily across the half.
                                        int v = (Count - (Index/2));
                                        transferColours[Index] = new
                                                SharpDX.Color(0xFF00FFFF - v*0x200);
                                }

                                // The last entry is overwritten with all bits set.
                                if (Index == Count - 1)
                                {
                                        transferColours[Index] = new SharpDX.Color(uint.MaxValue);
                                }
                        }

                        // The range is Min ± Max/4. For example, Min 100 and Max 400 give a
                        // transfer range of 0 to 200.
                        transferMin = Min - Max/4;
                        transferMax = Min + Max/4;
                }
        }
}
