/*
 * Builds a small textured 3D orientation label from OBJ geometry and draws it in a corner of the
 * view, turned to match the view's rotation. The geometry comes either from an embedded OBJ text
 * with six textures made from six images, or from an OBJ file whose MTL file supplies colours and
 * textures. Initialize parses the lines into per-material lists of 12 floats per vertex, then uses
 * ComponentFilter to find the bounding box. It then builds labelTransformation, and UploadVertices
 * turns each list into a GPU buffer. Render must be called only after construction, because the
 * CPU-side vertex lists are dropped during upload, and Dispose releases each part's texture and
 * buffer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using WelroVo.Enums;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using File = System.IO.File;
using ShaderResourceView = SharpDX.Direct3D11.ShaderResourceView;

namespace WelroVo
{
  /// <summary>
  /// Owns one LabelPart per material name and a single model transform that centres and normalises
  /// the whole label.
  /// </summary>
  public class DicomLabel3D : IDisposable
  {
    #region Fields

    private bool disposed = false;
    /// <summary>
    /// Model transform built in Initialize as centre translation, then uniform scaling, then the
    /// caller's rotation.
    /// </summary>
    private Matrix labelTransformation = Matrix.Identity;
    /// <summary>
    /// Keyed by material name; the image-based constructor uses "0" to "5", and the file
    /// constructor uses the MTL "newmtl" names, so a repeated name makes Dictionary.Add throw.
    /// </summary>
    private Dictionary<string, LabelPart> materials = new Dictionary<string, LabelPart>();
    private float size = 0.1f;
    /// <summary>
    /// Fractions of the view, where (0,0) is top-left and (1,1) bottom-right after the mapping in
    /// Render.
    /// </summary>
    private PointF position = new PointF(0.9f, 0.9f);

    #endregion

    #region Other

    /// <summary>
    /// Uses the image orientation of the images to create the view direction labels.
    /// </summary>
    public DicomLabel3D(DicomImageCollection Images)
    {
      // Needs at least six images, and the embedded OBJ text has to select these parts with
      // "usemtl 0" to "usemtl 5" for its faces to land in them.
      for (int i = 0; i < 6; i++)
      {
        materials.Add(i.ToString(), new LabelPart(true) { Texture = LabelTexture(Images[i]) });
      }

      // Line endings are normalised so that no trailing carriage return reaches the float and int
      // parsing.
      string[] lines = Properties.Resources.ObjFile.Replace("\r\n", "\n").Split('\n');
      Initialize("", Matrix.Identity, lines);
    }


    /// <summary>
    /// Implements the 3D label with the information in the specified obj file.
    /// </summary>
    /// <param name="ObjFileName">The name of the 3D label file.</param>
    public DicomLabel3D(string ObjFileName) : this(ObjFileName, new Matrix(1, 0, 0, 0, 0, 0, 1, 0, 0, -1, 0, 0, 0, 0, 0, 1)) { }

    /// <summary>
    /// Implements the 3D label with the information in the specified obj file.
    /// </summary>
    /// <param name="ObjFileName">The name of the obj file for the 3D label.</param>
    /// <param name="Rotation">Options setting the initial orientation of the label.</param>
    public DicomLabel3D(string ObjFileName, Matrix Rotation)
    {
      // The default rotation used by the one-argument constructor maps a vertex (0,1,0) to (0,0,1)
      // and (0,0,1) to (0,-1,0), a quarter turn about X.
      string[] lines = File.ReadAllLines(ObjFileName);
      Initialize(ObjFileName, Rotation, lines);
    }

    /// <summary>
    /// Parses OBJ lines into the current material's float list, then derives labelTransformation
    /// from the combined bounding box, then uploads every part; this order matters because
    /// UploadVertices clears the lists the bounding box reads.
    /// </summary>
    void Initialize(string fileName, Matrix rotation, string[] lines)
    {
      List<Vector3> vertices = new List<Vector3>();
      List<Vector3> textures = new List<Vector3>();
      List<Vector3> normals = new List<Vector3>();
      LabelPart material = null;

      // OBJ indices are 1-based, so a dummy entry at index 0 lets a parsed index address the lists
      // directly.
      vertices.Add(new Vector3());
      textures.Add(new Vector3());
      normals.Add(new Vector3());

      foreach (string line in lines)
      {
        // Faces must come after a "usemtl" line, because they are appended to the current
        // material, which starts as null.
        if (line.StartsWith("f"))
        {
          string[] faceparts = line.TrimEnd(' ').Split(' ');
          // Splits an n-gon into a fan around its last corner with reversed winding: "f a b c d"
          // gives n=0 as (d,c,b) and n=1 as (d,b,a), and a triangle "f a b c" gives (c,b,a).
          for (int n = 0; n < faceparts.Length - 3; n++)
          {
            for (int corner = 0; corner < 3; corner++)
            {
              // Corner 0 always picks the last field; corners 1 and 2 step back by n+1 and n+2
              // from the end, and the "f" token at index 0 is never reached.
              int offset = corner == 0 ? 0 : (corner + n) % faceparts.Length;
              // Appending "//" guarantees at least three fields: "5" becomes ["5","",""], and
              // "5//3" becomes ["5","","3","",""].
              string[] indices = (faceparts[faceparts.Length - offset - 1] + "//").Split('/');
              int vertexindex = int.Parse(indices[0]);
              List<float> vertexfloats = material.Vertices;
              vertexfloats.Add(vertices[vertexindex].X);
              vertexfloats.Add(vertices[vertexindex].Y);
              vertexfloats.Add(vertices[vertexindex].Z);
              // Each vertex is 12 floats: position with w=1, texture coordinate with w=1, and
              // normal with w=0. Render's stride and VertexCount both rely on this layout.
              vertexfloats.Add(1);
              if (!string.IsNullOrWhiteSpace(indices[1]))
              {
                int textureindex = int.Parse(indices[1]);
                vertexfloats.Add(textures[textureindex].X);
                vertexfloats.Add(textures[textureindex].Y);
                vertexfloats.Add(textures[textureindex].Z);
                vertexfloats.Add(1);
              }
              else
              {
                vertexfloats.AddRange(new float[] { 0, 0, 0, 1 });
              }
              if (!string.IsNullOrWhiteSpace(indices[2]))
              {
                int normalindex = int.Parse(indices[2]);
                vertexfloats.Add(normals[normalindex].X);
                vertexfloats.Add(normals[normalindex].Y);
                vertexfloats.Add(normals[normalindex].Z);
                vertexfloats.Add(0);
              }
              else
              {
                // Missing normals become four zeros, keeping the 12-float stride.
                vertexfloats.AddRange(new float[4]);
              }
            }
          }
        }
        else if (line.StartsWith("vt"))
        {
          string[] vertextexturefields = line.TrimEnd(' ').Split(' ');
          // V is flipped to 1 - v, so an OBJ coordinate of 0.25 becomes 0.75 in texture space.
          textures.Add(new Vector3(float.Parse(vertextexturefields[1], CultureInfo.InvariantCulture), 1 - float.Parse(vertextexturefields[2], CultureInfo.InvariantCulture), 0));
        }
        else if (line.StartsWith("vn"))
        {
          string[] vertexnormalfields = line.TrimEnd(' ').Split(' ');
          normals.Add(new Vector3(float.Parse(vertexnormalfields[1], CultureInfo.InvariantCulture), float.Parse(vertexnormalfields[2], CultureInfo.InvariantCulture), float.Parse(vertexnormalfields[3], CultureInfo.InvariantCulture)));
        }
        else if (line.StartsWith("v"))
        {
          // This branch comes after the "vt" and "vn" tests because those lines also start with
          // "v".
          string[] vertexfields = line.TrimEnd(' ').Split(' ');
          vertices.Add(new Vector3(float.Parse(vertexfields[1], CultureInfo.InvariantCulture), float.Parse(vertexfields[2], CultureInfo.InvariantCulture), float.Parse(vertexfields[3], CultureInfo.InvariantCulture)));
        }
        else if (line.StartsWith("mtllib"))
        {
          string directory = Path.GetDirectoryName(fileName);
          LabelPart newMaterial = null;
          // The MTL path is resolved relative to the OBJ file's directory.
          string mtlfilename = Path.Combine(directory, line.Split(' ')[1]);
          string[] materialLines = File.ReadAllLines(mtlfilename);
          foreach (string material1 in materialLines)
          {
            if (material1.StartsWith("#") || string.IsNullOrWhiteSpace(material1)) continue;

            string[] fs = material1.TrimEnd(' ').Split(' ');
            if (fs[0] == "newmtl")
            {
              newMaterial = new LabelPart(false);
              // Every MTL material gets the non-label lighting values; Ka, Kd, Ks and map_Kd lines
              // must follow a "newmtl" line, which sets newMaterial.
              materials.Add(fs[1], newMaterial);
            }
            else if (fs[0] == "Ka")
            {
              newMaterial.AmbientColor = ToVector(fs);
            }
            else if (fs[0] == "Kd")
            {
              newMaterial.DiffuseColor = ToVector(fs);
            }
            else if (fs[0] == "Ks")
            {
              newMaterial.SpecularColor = ToVector(fs);
            }
            else if (fs[0] == "map_Kd")
            {
              DicomImage image = new DicomImage();
              try
              {
                // Substring(7) skips "map_Kd " so that a texture path containing spaces is kept
                // whole; the imported image is disposed once it has been rendered into a texture.
                image.Import(Path.Combine(directory, material1.Substring(7)));
                newMaterial.Texture = LabelTexture(image);
              }
              finally
              {
                image?.Dispose();
              }
            }
          }
        }
        else if (line.StartsWith("usemtl"))
        {
          // Throws KeyNotFoundException if the name is neither an MTL material nor one of "0" to
          // "5".
          material = materials[line.Split(' ')[1]];
        }
      }


      // Every material needs at least one vertex here, since Max and Min on an empty sequence
      // throw.
      float[] sizes = new float[3], averageCentre = new float[3];
      ComponentFilter filter = new ComponentFilter();
      // The shared filter is re-pointed at X, Y and then Z, and each pass scans every part's
      // positions for that axis.
      for (filter.ComponentIndex = 0; filter.ComponentIndex < 3; filter.ComponentIndex++)
      {
        float max = materials.Values.Select(filter.MaxOfComponent).Max();
        float min = materials.Values.Select(filter.MinOfComponent).Min();
        averageCentre[filter.ComponentIndex] = (min + max) / 2;
        sizes[filter.ComponentIndex] = max - min;
      }

      // Row vectors are multiplied left to right, so vertices are centred first; for example, X
      // from -1 to 3 gives a centre of 1.
      labelTransformation *= Matrix.Translation(-new Vector3(averageCentre));

      // Scales the largest extent to 2: with sizes (4,2,1) the factor is 0.5, so X spans -1 to 1
      // and the label fits the cube from -1 to 1.
      labelTransformation *= Matrix.Scaling(2 / sizes.Max());

      labelTransformation *= rotation;

      foreach (LabelPart material1 in materials.Values)
      {
        material1.UploadVertices();
      }
    }

    private Vector3 ToVector(string[] fields)
    {
      return new Vector3(float.Parse(fields[1], CultureInfo.InvariantCulture), float.Parse(fields[2], CultureInfo.InvariantCulture), float.Parse(fields[3], CultureInfo.InvariantCulture));
    }
    #endregion

    #region Internal/private

    /// <summary>
    /// Returns texture with the labels.
    /// </summary>
    static Texture2DWrapper LabelTexture(DicomImage image)
    {
      // Renders the image once at its own pixel size onto a black offscreen viewport, and returns
      // the resulting texture, which the caller then owns.
      using (DicomPixelRenderer renderer = new DicomPixelRenderer())
      {
        using (DeviceContextPair context = renderer.GetRenderContext())
        {
          using (BltSession session = new BltSession(renderer))
          {
            ImageFrame frame = new ImageFrame(image);
            Rectangle bounds = new Rectangle(Point.Empty, image.Size);
            ViewportState viewport = new ViewportState(session, new System.Drawing.Drawing2D.Matrix(), bounds, bounds, Color.Black, 1, 1, null, 1f, RenderFlags.Offscreen);
            viewport.IsActive(true);
            viewport.IsLocked(false);
            Texture2DWrapper texture = image.RenderToSurface(renderer, frame, viewport);
            // A temporary shader resource view exists only to generate the mip chain, so the small
            // on-screen label samples smoothly.
            using (ShaderResourceView view = new ShaderResourceView(DirectXRenderer.GetInstance().D3DDevice, Texture2DWrapper.ToTexture(texture)))
            {
              context.Context3D.GenerateMips(view);
            }
            return texture;
          }
        }
      }
    }
    /// <summary>
    /// Builds a 1x1 RGB DICOM image for an untextured material; each channel is scaled by 255 and
    /// truncated, so 0.5 becomes 127.
    /// </summary>
    static DicomImage LabelTexture(Color3 colour)
    {
      DicomDataSet dicomdataset = new DicomDataSet();
      dicomdataset.Add(Keyword.Rows, 1);
      dicomdataset.Add(Keyword.Columns, 1);
      dicomdataset.Add(Keyword.SamplesPerPixel, 3);
      dicomdataset.Add(Keyword.PhotometricInterpretation, "RGB");
      dicomdataset.Add(Keyword.PixelData, new byte[]
      {
        (byte)(colour.Red * 255f),
        (byte)(colour.Green * 255f),
        (byte)(colour.Blue * 255f)
      });
      return new DicomImage(dicomdataset);
    }

    /// <summary>
    /// Draws the 3D label at the correct orientation.
    /// </summary>
    internal void Render(DicomPixelRenderer renderer, DeviceContextPair contexts, SharpDX.Rectangle bounds, Matrix transform)
    {
      // The current cull mode is captured so it can be put back after the label is drawn with
      // back-face culling.
      CullMode onestep = contexts.Context3D.Rasterizer.State.Description.CullMode;
      renderer.Resources().ApplyCullMode(CullMode.Back);
      DeviceContext1 devicecontext1_ = contexts.Context3D;
      ShaderSet aj = renderer.Config();
      devicecontext1_.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
      devicecontext1_.InputAssembler.InputLayout = aj.InputLayout3DLabel;
      devicecontext1_.VertexShader.Set(aj.vertexShader3DLabel);
      Matrix _;
      Matrix matrix1;
      // Keeps only the orthogonal Q factor of the view transform, so the label follows the view's
      // rotation but ignores its zoom and shear.
      transform.DecomposeLQ(out _, out matrix1);
      // The Y flip and inversion turn the view rotation into the rotation applied to the label.
      matrix1 = Matrix.Scaling(1, -1, 1) * matrix1;
      matrix1.Invert();
      float muggins0 = (float)bounds.Height / (float)bounds.Width;
      // Keeps the label square on non-square bounds: for 800x400 the ratio is 0.5, so the ortho
      // volume is 2 wide and 1 high.
      matrix1 *= Matrix.OrthoLH(Math.Min(1 / muggins0, 1) * 2, Math.Min(muggins0, 1) * 2, 0, 5);
      // The scaling is applied after projection, so Size is a fraction of the view; at 800x400 the
      // default 0.1 becomes 0.05.
      matrix1 *= Matrix.Scaling(Size * Math.Min(1 / muggins0, muggins0));
      Matrix onestep1 = matrix1;
      // Maps Position to normalised device coordinates with Y flipped: the default (0.9, 0.9)
      // gives (0.8, -0.8), near the bottom-right. The 0.25 depth offset keeps the label's shallow
      // depth range above zero.
      matrix1 = onestep1 * Matrix.Translation(Position.X * 2 - 1, -(Position.Y * 2 - 1), 0.25f);
      // The model transform comes first, so vertices are centred and scaled before the view
      // rotation and the corner placement.
      Matrix matrix2 = labelTransformation * matrix1;
      renderer.UploadProjectionMatrix(matrix2);
      using (DepthStencilState depthstencilstate = new DepthStencilState(renderer.Device(), DepthStencilStateDescription.Default()))
        devicecontext1_.OutputMerger.DepthStencilState = depthstencilstate;
      foreach (LabelPart ononestep in materials.Values)
      {
        RenderParams ay = ononestep.Material;
        // Light and view vectors are taken through the view transform and back out of label model
        // space, so the shading follows the current orientation.
        Matrix matrix3 = transform * Matrix.Invert(labelTransformation);
        ay.Direction = Vector3.TransformNormal(ay.Direction, matrix3);
        ay.Direction.Normalize();
        Vector3 vector = Vector3.TransformNormal(Vector3.UnitZ, matrix3);
        vector.Normalize();
        // The normalised sum of light and view directions is stored as a halfway vector for the
        // pixel shader.
        ay.Normal = ay.Direction + vector;
        ay.Normal.Normalize();
        renderer.BindParameterBuffer(devicecontext1_, ay);
        devicecontext1_.PixelShader.Set(aj.ps3DLabelGrey);
        renderer.BindShaderResource(ononestep.Texture, 0, contexts);
        // Stride is 12 floats (48 bytes), matching the vertex layout written in Initialize.
        VertexBufferBinding vertexBufferBinding = new VertexBufferBinding(ononestep.VertexBuffer, Utilities.SizeOf<float>() * 12, 0);
        devicecontext1_.InputAssembler.SetVertexBuffers(0, vertexBufferBinding);
        devicecontext1_.Draw(ononestep.VertexCount, 0);
      }
      // Leaves the input assembler in triangle-strip topology, and restores the cull mode captured
      // at the start.
      devicecontext1_.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleStrip;
      renderer.Resources().ApplyCullMode(onestep);
    }

    #endregion

    #region Properties


    /// <summary>
    /// Gets or sets the size of the label as a proportion of the view, the default is 0.1
    /// </summary>
    public float Size
    {
      get
      {
        return this.size;
      }
      set
      {
        this.size = value;
      }
    }

    /// <summary>
    /// Gets or sets the position of the label in relation to the unit cube, for normal projection
    /// </summary>
    public PointF Position
    {
      get
      {
        return this.position;
      }
      set
      {
        this.position = value;
      }
    }

    #endregion

    #region Nested type: LabelPart

    /// <summary>
    /// Holds one material of the 3D label with its vertices and texture.
    /// </summary>
    class LabelPart : IDisposable
    {
      public Vector3 AmbientColor;
      public Vector3 DiffuseColor;
      public Vector3 SpecularColor;
      public Texture2DWrapper Texture;
      public Buffer VertexBuffer;
      public int VertexCount;
      public RenderParams Material;
      public List<float> Vertices = new List<float>();

      /// <summary>
      /// Image-based label parts and MTL material parts get different RenderParams values, while
      /// both share the light direction (-1,1,1).
      /// </summary>
      public LabelPart(bool isLabel)
      {
        if (isLabel)
        {
          this.Material.Thickness = 1;
          this.Material.Density = 0;
          this.Material.Depth = 0;
          this.Material.Radius = 1;
          this.Material.Direction = new Vector3(-1, 1, 1);
        }
        else
        {
          this.Material.Thickness = 0.6f;
          this.Material.Density = 0.4f;
          this.Material.Depth = 0.2f;
          this.Material.Radius = 5;
          this.Material.Direction = new Vector3(-1, 1, 1);
        }
      }

      public void Dispose()
      {
        Texture2DWrapper texture = this.Texture;
        if ((texture != null))
        {
          ((IDisposable)texture).Dispose();
        }
        Buffer buf = this.VertexBuffer;
        if ((buf != null))
        {
          buf.Dispose();
        }
      }

      public void UploadVertices()
      {
        // Materials without a texture get a 1x1 texture of their diffuse colour, so every part can
        // bind slot 0 in Render.
        if (this.Texture == null)
        {
          DicomImage dicomImage = DicomLabel3D.LabelTexture((Color3)this.DiffuseColor);
          try
          {
            this.Texture = DicomLabel3D.LabelTexture(dicomImage);
          }
          finally
          {
            if (dicomImage != null) ((IDisposable)dicomImage).Dispose();
          }
        }
        // Twelve floats per vertex, so 36 floats give 3 vertices; parts with no faces get no
        // buffer.
        this.VertexCount = Vertices.Count() / 12;
        if (this.VertexCount > 0)
        {
          this.VertexBuffer = Buffer.Create<float>(DirectXRenderer.GetInstance().D3DDevice, BindFlags.VertexBuffer, this.Vertices.ToArray(), 0, ResourceUsage.Default, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
        }
        // The CPU copy is released after upload, so bounds must be computed before this call.
        this.Vertices = null;
      }

    }
    #endregion

    #region private class

    /// <summary>
    /// Selects one position axis out of the 12-float vertex stride for the bounding-box pass in
    /// Initialize.
    /// </summary>
    private sealed class ComponentFilter
    {
      public int ComponentIndex;
      /// <summary>
      /// The delegates are created once and reused across parts; they read ComponentIndex on each
      /// call, so changing it re-targets them.
      /// </summary>
      public Func<float, int, bool> maxPredicate;
      public Func<float, int, bool> minPredicate;

      internal float MaxOfComponent(LabelPart part)
      {
        if (maxPredicate == null)
        {
          maxPredicate = MatchesMaxComponent;
        }
        // The index overload of Where keeps positions i with i % 12 == ComponentIndex, so index 0
        // reads X, 1 reads Y and 2 reads Z of each vertex.
        return part.Vertices.Where(maxPredicate).Max();
      }
      internal bool MatchesMaxComponent(float value, int index)
      {
        return index % 12 == ComponentIndex;
      }

      internal float MinOfComponent(LabelPart part)
      {
        if (minPredicate == null)
        {
          minPredicate = MatchesMinComponent;
        }
        return part.Vertices.Where(minPredicate).Min();
      }
      internal bool MatchesMinComponent(float value, int index)
      {
        return index % 12 == ComponentIndex;
      }

    }
    #endregion

    #region IDisposable

    protected virtual void Dispose(bool disposing)
    {
      if (!disposed)
      {
        // The disposed flag ensures each part's texture and buffer are released only once, however
        // many times Dispose is called.
        foreach (LabelPart part in materials.Values) { part.Dispose(); }

        disposed = true;
      }
    }

    /// <summary>
    /// Frees the memory allocated by this 3D label.
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }



    #endregion

  }
}
