/*
 * Loads Wavefront OBJ geometry and its MTL materials into one mesh per material, scales it into a
 * unit-sized model and draws it as a small oriented overlay in a viewer viewport. Parsing fills
 * each LabelMesh's flat vertex list, with each vertex taking 12 floats: position, texture
 * coordinate and normal, each as 4 components. The bounding box over all meshes then sets
 * userModelMatrix, and ReBuildBuffer uploads every list to a GPU vertex buffer and drops it.
 * Render combines that matrix with the inverted rotation of the world matrix, an orthographic
 * projection, Size and Position, and draws each mesh with its own lighting and texture.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using WelroVo.Enums;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;

namespace WelroVo
{
	/// <summary>
	/// Provides the ability to load, edit and render 3d labels on a <see cref="DicomViewer"/>.
	/// </summary>
	public class DicomLabel3D : System.IDisposable
	{
		#region Label Loading and Editing

		/// <summary>
		/// Meshes keyed by material name; usemtl lines look names up here, so a name must be added
		/// before the faces that use it.
		/// </summary>
		Dictionary<string, LabelMesh> labelMeshDict = new Dictionary<string, LabelMesh>();
		/// <summary>
		/// Centers the model on the origin, scales its largest extent to 2 units, then applies the
		/// load rotation; Render reuses it for both the projection and the light transform.
		/// </summary>
		SharpDX.Matrix userModelMatrix = SharpDX.Matrix.Identity;

		/// <summary>
		/// Create new label with some basic shapes and default orientation markings.
		/// </summary>
		/// <param name="Images">An array of images to use for the default orientation marking textures.</param>
		public DicomLabel3D(DicomImageCollection Images)
		{
			// Six unlit meshes keyed "0" to "5", each textured from one of the first six images;
			// faces in the embedded OBJ text reach them through usemtl with those names.
			for (var i = 0; i < 6; ++i)
				labelMeshDict.Add(i.ToString(), new LabelMesh(true) {tex = convertToDxImage(Images[i])});

			// Normalizes line endings so Split('\n') leaves no trailing '\r' in the last token of
			// a line.
			var lines = Properties.Resources.ObjFile.Replace("\r\n", "\n").Split('\n');
			LoadObjLines("", SharpDX.Matrix.Identity, lines);
		}

		/// <summary>
		/// Load new label from an Obj file.
		/// </summary>
		/// <param name="ObjFileName">The Obj file name to load.</param>
		public DicomLabel3D(string ObjFileName) : this(ObjFileName, new SharpDX.Matrix(1f, 0, 0, 0, 0, 0, 1, 0, 0, -1, 0, 0, 0, 0, 0, 1)) { }

		/// <summary>
		/// Load new label from an Obj file using specific rotation.
		/// </summary>
		/// <param name="ObjFileName">The Obj file name to load.</param>
		/// <param name="Rotation">The rotation to use for loading the Obj file.</param>
		public DicomLabel3D(string ObjFileName, SharpDX.Matrix Rotation)
		{
			// The file path also serves as the base from which mtllib paths are resolved.
			LoadObjLines(ObjFileName, Rotation, File.ReadAllLines(ObjFileName));
		}

		void LoadObjLines(string DirToMaterialGroup, SharpDX.Matrix Rotation, string[] Lines)
		{
			var positions = new List<Vector3>();
			var normals = new List<Vector3>();
			var texcoords = new List<Vector3>();

			LabelMesh g = null;
			// OBJ indices start at 1, so a zero entry at index 0 lets index n read list entry n
			// directly.
			positions.Add(Vector3.Zero);
			normals.Add(Vector3.Zero);
			texcoords.Add(Vector3.Zero);

			for (var currLine = 0; currLine < Lines.Length; ++currLine)
			{
				var line = Lines[currLine];

				if (line.StartsWith("#") || string.IsNullOrWhiteSpace(line))
					continue;

				// Trailing spaces are trimmed so Split yields no empty final token; parts[0] is
				// the keyword.
				var parts = line.TrimEnd(' ').Split(' ');

				// "vt" and "vn" must be tested before "v", because StartsWith("v") also matches
				// them.
				if (line.StartsWith("vt"))
				{
					// V is stored as 1 - v because OBJ puts the texture origin at the bottom left
					// and Direct3D puts it at the top left.
					texcoords.Add(new Vector3(float.Parse(parts[1], CultureInfo.InvariantCulture), 1 - float.Parse(parts[2], CultureInfo.InvariantCulture), 0));
				}
				else if (line.StartsWith("vn"))
				{
					normals.Add(new Vector3(float.Parse(parts[1], CultureInfo.InvariantCulture), float.Parse(parts[2], CultureInfo.InvariantCulture), float.Parse(parts[3], CultureInfo.InvariantCulture)));
				}
				else if (line.StartsWith("v"))
				{
					positions.Add(new Vector3(float.Parse(parts[1], CultureInfo.InvariantCulture), float.Parse(parts[2], CultureInfo.InvariantCulture), float.Parse(parts[3], CultureInfo.InvariantCulture)));
				}
				else if (line.StartsWith("usemtl"))
				{
					// Later faces are appended to this mesh; an unknown name throws
					// KeyNotFoundException.
					g = labelMeshDict[parts[1]];
				}
				else if (line.StartsWith("mtllib"))
				{
					// Material files are resolved relative to the directory of the OBJ file.
					var matDir = Path.GetDirectoryName(DirToMaterialGroup);
					LabelMesh matGroup = null;

					var matGroupLines = File.ReadAllLines(Path.Combine(matDir, parts[1]));

					for (var currMatGroupLine = 0; currMatGroupLine < matGroupLines.Length; ++currMatGroupLine)
					{
						var matGroupLine = matGroupLines[currMatGroupLine];

						if (matGroupLine.StartsWith("#") || string.IsNullOrWhiteSpace(matGroupLine))
							continue;

						var matParts = matGroupLine.TrimEnd(' ').Split(' ');

						// Each newmtl starts a lit mesh; a name already in the dictionary makes
						// Add throw.
						if (matParts[0] == "newmtl")
						{
							matGroup = new LabelMesh(false);
							labelMeshDict.Add(matParts[1], matGroup);
						}
						else if (matParts[0] == "Ka")
							matGroup.ambient = readColor(matParts);
						else if (matParts[0] == "Kd")
							matGroup.diffuse = readColor(matParts);
						else if (matParts[0] == "Ks")
							matGroup.specular = readColor(matParts);
						else if (matParts[0] == "map_Kd")
						{
							using (var image = new DicomImage())
							{
								// Substring(7) skips "map_Kd " and keeps the rest, so file names
								// containing spaces survive.
								image.Import(Path.Combine(matDir, matGroupLine.Substring(7)));
								matGroup.tex = convertToDxImage(image);
							}
						}
					}
				}
				else if (line.StartsWith("f"))
				{
					// Fan triangulation: a face with n vertices has parts.Length = n + 1 and
					// yields n - 2 triangles.
					for (var currTriangle = 0; currTriangle < parts.Length - 3; currTriangle++)
					{
						for (var currvert = 0; currvert < 3; currvert++)
						{
							// Vertices are read from the end of the line. For "f a b c d" this
							// gives (d,c,b) then (d,b,a), a fan around the last vertex in reversed
							// order.
							var part = currvert == 0 ? 0 : (currvert + currTriangle) % parts.Length;
							// Appending "//" guarantees at least three fields. For example, "5"
							// becomes ["5","",""] and "5/2/3" becomes ["5","2","3","",""].
							var part_ = (parts[parts.Length - part - 1] + "//").Split('/');
							var index = int.Parse(part_[0]);
							var vertex = g.vertices;

							vertex.Add(positions[index].X);
							vertex.Add(positions[index].Y);
							vertex.Add(positions[index].Z);
							// A w of 1 marks a point; normals get w = 0 further down, so
							// translations don't move them.
							vertex.Add(1);

							if (!string.IsNullOrWhiteSpace(part_[1]))
							{
								var i1 = int.Parse(part_[1]);

								vertex.Add(texcoords[i1].X);
								vertex.Add(texcoords[i1].Y);
								vertex.Add(texcoords[i1].Z);
								vertex.Add(1);
							}
							else
								vertex.AddRange(new float[] { 0, 0, 0, 1 });

							if (!string.IsNullOrWhiteSpace(part_[2]))
							{
								var i2 = int.Parse(part_[2]);
								vertex.Add(normals[i2].X);
								vertex.Add(normals[i2].Y);
								vertex.Add(normals[i2].Z);
								vertex.Add(0);
							}
							else
								vertex.AddRange(new float[4]);
						}
					}
				}
			}

			// temp collects the extent per axis and temp2 the center, across every mesh that has
			// vertices.
			var temp = new float[3];
			var temp2 = new float[3];

			for (var i1 = 0; i1 < 3; i1++)
			{
				// ind % 12 == i1 selects the x, y or z position component of each vertex. At least
				// one face must have been read, or Max throws on an empty sequence.
				var temp3 = labelMeshDict.Values.Where(m => m.vertices.Count > 0).Select(m => m.vertices.Where((p, ind) => (ind % 12) == i1).Max()).Max();
				var temp4 = labelMeshDict.Values.Where(m => m.vertices.Count > 0).Select(m => m.vertices.Where((p, ind) => (ind % 12) == i1).Min()).Min();
				temp2[i1] = (temp4 + temp3) / 2;
				temp[i1] = temp3 - temp4;
			}

			// Example: x in [-3,5], y in [-2,2], z in [0,2] gives center (1,0,1) and extents
			// (8,4,2). Translating by -(1,0,1) and scaling by 2/8 maps x onto [-1,1]; rotation
			// comes last.
			userModelMatrix = SharpDX.Matrix.Translation(-new Vector3(temp2));
			userModelMatrix *= SharpDX.Matrix.Scaling(2 / temp.Max());
			userModelMatrix *= Rotation;

			// Runs after the loop so every mesh, including the default ones, gets its buffer and
			// fallback texture.
			foreach (var mat in labelMeshDict.Values)
				mat.ReBuildBuffer();
		}

		/// <summary>
		/// Reads fields 1 to 3 as the red, green and blue components of a Ka, Kd or Ks line.
		/// </summary>
		Vector3 readColor(string[] Parts)
		{
			return new Vector3(float.Parse(Parts[1], CultureInfo.InvariantCulture), float.Parse(Parts[2], CultureInfo.InvariantCulture), float.Parse(Parts[3], CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Renders the DICOM image into a texture on a temporary device, without annotations, then
		/// builds its mip chain through a view on the shared device.
		/// </summary>
		static DxTexture convertToDxImage(DicomImage Image)
		{
			var generateMips = true;

			using (var device = new Device3D())
			using (var context = device.CreateContext())
			using (var target = new TextureTarget(device))
			{
				var frame = new ImageFrame(Image);
				var bounds = new System.Drawing.Rectangle(System.Drawing.Point.Empty, Image.Size);
				var parameters = new RenderParameters(target, new System.Drawing.Drawing2D.Matrix(), bounds, bounds, System.Drawing.Color.Black, 1, 1, null, 1f, RenderMode.Texture);
				parameters.SetGenerateMips(generateMips);
				parameters.SetAnnotations(false);

				var texture = Image.RenderTexture(device, frame, parameters);

				if (generateMips)
				{
					using (var view = new ShaderResourceView(SharedDevice.Instance().Device, DxTexture.GetResource(texture)))
						context.ImmediateContext.GenerateMips(view);
				}

				return texture;
			}
		}

		/// <summary>
		/// Builds a 1x1 RGB DICOM image from a color in the range 0 to 1; the casts truncate, so
		/// 0.5 becomes 127.
		/// </summary>
		static DicomImage convertToDicom(Color3 imgColor)
		{
			var directImage = new DicomDataSet();
			directImage.Add(Keyword.Rows, 1);
			directImage.Add(Keyword.Columns, 1);
			directImage.Add(Keyword.SamplesPerPixel, 3);
			directImage.Add(Keyword.PhotometricInterpretation, "RGB");
			directImage.Add(Keyword.PixelData, new byte[] { (byte)(imgColor.Red * 255), (byte)(imgColor.Green * 255), (byte)(imgColor.Blue * 255) });
			return new DicomImage(directImage);
		}

		#endregion

		#region Label Rendering

		/// <summary>
		/// Render this label using the specified viewport and world <see cref="Matrix"/>.
		/// </summary>
		/// <param name="DxDevice">The DxDevice on which to render.</param>
		/// <param name="DxContext">The context in which to render.</param>
		/// <param name="Viewport">The viewport in which to render.</param>
		/// <param name="WorldMatrix">The WorldMatrix to use to render.</param>
		internal void Render(Device3D DxDevice, ContextCube DxContext, Rectangle Viewport, Matrix WorldMatrix)
		{
			// The current cull mode is saved so it can be restored after drawing.
			var currCullMode = DxContext.ImmediateContext.Rasterizer.State.Description.CullMode;
			DxDevice.GetRasterizer().SetCullMode(CullMode.Back);

			var immContext = DxContext.ImmediateContext;

			var shader3DLabel = DxDevice.GetLabel3DShaders();

			immContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
			immContext.InputAssembler.InputLayout = shader3DLabel.shaderInputLayout;
			immContext.VertexShader.Set(shader3DLabel.vertexShader3DLabel);

			Matrix scale, view;
			// Splits the world matrix into a lower-triangular part and an orthonormal part; only
			// the orthonormal rotation is used.
			WorldMatrix.DecomposeLQ(out scale, out view);

			// Flips y and inverts the view rotation to orient the label.
			var proj = SharpDX.Matrix.Scaling(1, -1, 1) * view;
			proj.Invert();

			var viewSizeRatio = (float)Viewport.Height / (float)Viewport.Width;
			// The shorter viewport side spans 2 units. For an 800x400 viewport, the ratio is 0.5
			// and the volume is 2 wide and 1 tall.
			proj *= SharpDX.Matrix.OrthoLH(System.Math.Min(1 / viewSizeRatio, 1) * 2, System.Math.Min(viewSizeRatio, 1) * 2, 0, 5);
			// Continuing that example, the model is scaled by Size * 0.5.
			proj *= SharpDX.Matrix.Scaling(Size * System.Math.Min(1 / viewSizeRatio, viewSizeRatio));
			// Maps Position from 0..1 onto -1..1 with y flipped; the default (0.9,0.9) lands at
			// (0.8,-0.8), near the bottom-right corner, with z 0.25 inside the 0 to 5 depth range.
			proj *= SharpDX.Matrix.Translation(Position.X * 2 - 1, -(Position.Y * 2 - 1), 0.25f);
			// Model normalization is applied before the view and projection.
			proj = userModelMatrix * proj;

			DxDevice.SetWorldMatrix(proj);

			using (var depthStencilState = new DepthStencilState(DxDevice.GetDevice(), DepthStencilStateDescription.Default()))
				immContext.OutputMerger.DepthStencilState = depthStencilState;

			foreach (var mat in labelMeshDict.Values)
			{
				var matLight = mat.matLighting;

				// Carries the light direction and the view axis into model space so lighting
				// follows the displayed orientation.
				var invMatrix = WorldMatrix * SharpDX.Matrix.Invert(userModelMatrix);

				matLight.Direction = Vector3.TransformNormal(matLight.Direction, invMatrix);
				matLight.Direction.Normalize();

				var temp = Vector3.TransformNormal(Vector3.UnitZ, invMatrix);
				temp.Normalize();
				// The half vector is the normalized sum of the light and view directions, as used
				// for Blinn-Phong specular.
				matLight.halfVector = matLight.Direction + temp;
				matLight.halfVector.Normalize();

				DxDevice.UpdateMatProps(immContext, matLight);
				immContext.PixelShader.Set(shader3DLabel.ps3DLabelGrey);

				DxDevice.SetTexture(mat.tex, 0, DxContext);

				// The stride of 12 floats (48 bytes) matches the vertex layout built during
				// parsing.
				var vertexBufferBinding = new VertexBufferBinding(mat.buffer, SharpDX.Utilities.SizeOf<float>() * 12, 0);
				immContext.InputAssembler.SetVertexBuffers(0, vertexBufferBinding);

				immContext.Draw(mat.vertexCount, 0);
			}

			// Restores the strip topology and the saved cull mode for the rendering that follows.
			immContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleStrip;
			DxDevice.GetRasterizer().SetCullMode(currCullMode);
		}

		#endregion

		#region Properties

		/// <summary>
		/// Scale factor applied in Render, relative to the shorter viewport side.
		/// </summary>
		float size = 0.1f;

		/// <summary>
		/// Get or set the relative size of this label.
		/// </summary>
		public float Size
		{
			get { return size; }
			set { size = value; }
		}

		/// <summary>
		/// Viewport-relative coordinates from 0 to 1, with y growing downward.
		/// </summary>
		System.Drawing.PointF position = new System.Drawing.PointF(0.9f, 0.9f);

		/// <summary>
		/// Get or set the relative position of this label.
		/// </summary>
		public System.Drawing.PointF Position
		{
			get { return position; }
			set { position = value; }
		}

		#endregion

		#region IDisposable

		bool disposed;

		protected virtual void Dispose(bool disposing)
		{
			// The disposed flag makes repeated calls do nothing.
			if (disposed)
				return;

			foreach (var l in labelMeshDict.Values)
				l.Dispose();

			disposed = true;
		}

		~DicomLabel3D()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}

		#endregion

		#region LabelMesh

		/// <summary>
		/// One material group: lighting, texture, and a vertex list staged until ReBuildBuffer
		/// uploads it.
		/// </summary>
		class LabelMesh : System.IDisposable
		{
			public Vector3 ambient, diffuse, specular;

			public DxTexture tex;
			public List<float> vertices = new List<float>();

			public SharpDX.Direct3D11.Buffer buffer;
			public int vertexCount;
			public MaterialLighting matLighting;

			public LabelMesh(bool Default)
			{
				// Default meshes are fully ambient, so their texture shows regardless of light
				// direction; other materials mix ambient, diffuse and specular.
				if (Default)
				{
					matLighting.AmbientFactor = 1;
					matLighting.DiffuseFactor = 0;
					matLighting.SpecularFactor = 0;
					matLighting.SpecularPower = 1;

					matLighting.Direction = new Vector3(-1, 1, 1);
				}
				else
				{
					matLighting.AmbientFactor = 0.6f;
					matLighting.DiffuseFactor = 0.4f;
					matLighting.SpecularFactor = 0.2f;
					matLighting.SpecularPower = 5;

					matLighting.Direction = new Vector3(-1, 1, 1);
				}
			}

			public void Dispose()
			{
				if (tex != null)
					tex.Dispose();

				if (buffer != null)
					buffer.Dispose();
			}

			public void ReBuildBuffer()
			{
				// Materials without map_Kd get a 1x1 texture of their Kd color.
				if (tex == null)
				{
					using (var image = convertToDicom(new Color3(diffuse.X, diffuse.Y, diffuse.Z)))
						tex = convertToDxImage(image);
				}

				// Each vertex takes 12 floats; empty meshes get no buffer and are drawn with zero
				// vertices.
				vertexCount = vertices.Count / 12;

				if (vertexCount > 0)
					buffer = SharpDX.Direct3D11.Buffer.Create(SharedDevice.Instance().Device, BindFlags.VertexBuffer, vertices.ToArray());

				// Dropping the staged list means this method can run only once per mesh.
				vertices = null;
			}
		}

		#endregion
	}
}
