/*
 * Loads a Wavefront OBJ mesh and draws it as a small 3D orientation label in a corner of a
 * Direct3D 11 view; its materials come from MTL files or from six caller-supplied DICOM images.
 * Import parses the lines into one MeshPart per material, each holding interleaved 12-float
 * vertices. It then builds the model matrix that centres and scales the mesh, and uploads every
 * part to a GPU buffer. Textures come from Import2DImage, which renders a DicomImage through a
 * throwaway CurvedMprRenderer. Draw2 relies on the model matrix and each part's buffer and
 * texture, so it must run after construction and before Dispose.
 */
using System.Linq;
using System.Collections.Generic;
using SharpDX;
using System.IO;
using System.Drawing;
using SharpDX.Direct3D11;

namespace WelroVo
{
	public class DicomLabel3D : System.IDisposable
	{
		bool disposed = false;
		/// <summary>
		/// Built once in Import as centre, then scale, then rotation, and read by Draw2 both for
		/// placing the mesh and for mapping lighting directions.
		/// </summary>
		Matrix model = Matrix.Identity;
		/// <summary>
		/// Keyed by MTL material name, or by "0" to "5" for image parts; usemtl looks names up
		/// here, and a duplicate name makes Add throw.
		/// </summary>
		readonly System.Collections.Generic.Dictionary<string, MeshPart> groups = new Dictionary<string, MeshPart>();

		/// <summary>
		/// Applied after projection, so with a square view the mesh's longest side covers a tenth
		/// of the view width at 0.1.
		/// </summary>
		float size = 0.1f;
		public float Size
		{
			get { return this.size; }
			set { this.size = value; }
		}
		/// <summary>
		/// Label centre as fractions of the view with the origin at the top left; (0.9, 0.9) lands
		/// at device coordinates (0.8, -0.8), near the bottom right.
		/// </summary>
		System.Drawing.PointF position = new System.Drawing.PointF(0.9f, 0.9f);
		public System.Drawing.PointF Position
		{
			get { return this.position; }
			set { this.position = value; }
		}
		/// <summary>
		/// Gives the six images to groups "0" to "5" before parsing the embedded OBJ text, so its
		/// usemtl lines can select them by those names.
		/// </summary>
		public DicomLabel3D(DicomImageCollection Images)
		{
			for (int i = 0; i < 6; i++)
				groups.Add(i.ToString(), new MeshPart(true) { Texture = Import2DImage(Images[i]) });
			string[] objstr = WelroVo.Properties.Resources.ObjFile.Replace("\r\n", "\n").Split('\n');
			Import("", Matrix.Identity, objstr);
		}
		/// <summary>
		/// Under SharpDX's row-vector convention this maps (x, y, z) to (x, -z, y), so the file's y
		/// axis becomes z.
		/// </summary>
		public DicomLabel3D(string ObjFileName)
			: this(ObjFileName, new Matrix(1, 0, 0, 0,
										   0, 0, 1, 0,
										   0, -1, 0, 0,
										   0, 0, 0, 1))
		{
		}
		public DicomLabel3D(string ObjFileName, Matrix Rotation)
		{
			Import(ObjFileName, Rotation, System.IO.File.ReadAllLines(ObjFileName));
		}

		/// <summary>
		/// Faces are expanded into their parts' vertex lists rather than indexed, so a corner
		/// shared by several triangles is stored again for each.
		/// </summary>
		private void Import(string FileName, Matrix Rotation, string[] objstr)
		{
			List<Vector3> vectors = new List<Vector3>();
			List<Vector3> normals = new List<Vector3>();
			List<Vector3> texCoords = new List<Vector3>();
			MeshPart currentGroup = null;
			// OBJ indices are 1-based
			vectors.Add(default(Vector3));
			normals.Add(default(Vector3));
			texCoords.Add(default(Vector3));

			foreach (string str in objstr)
			{
				if (str.StartsWith("#")) continue;
				if (string.IsNullOrWhiteSpace(str)) continue;
				// Empty tokens are dropped, so runs of spaces are allowed; values[0] is the
				// keyword.
				var values = str.TrimEnd(' ').Split(' ').Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
				if (str.StartsWith("mtllib"))
				{
					string root = Path.GetDirectoryName(FileName);
					MeshPart m = null;
					var matfile = System.IO.File.ReadAllLines(Path.Combine(root, values[1]));
					foreach (string matstr in matfile)
					{
						if (matstr.StartsWith("#")) continue;
						if (string.IsNullOrWhiteSpace(matstr)) continue;
						string[] mvalues = matstr.TrimEnd(' ').Split(' ');
						// Ka, Kd, Ks and map_Kd must follow a newmtl line, as they write to the
						// part it created last.
						switch (mvalues[0])
						{
							case "newmtl":
								m = new MeshPart(false);
								groups.Add(mvalues[1], m);
								break;
							case "Ka":
								m.Ambient = ColorFromStringArray(mvalues);
								break;
							case "Kd":
								m.Diffuse = ColorFromStringArray(mvalues);
								break;
							case "Ks":
								m.Specular = ColorFromStringArray(mvalues);
								break;
							case "map_Kd":
								using (DicomImage img = new DicomImage())
								{
									// Substring(7) skips "map_Kd ", so the rest of the line,
									// spaces included, is the file name.
									img.Import(Path.Combine(root, matstr.Substring(7)));
									m.Texture = Import2DImage(img);
								}
								break;
						}
					}
				}
				else if (str.StartsWith("usemtl"))
				{
					// Faces go to the part named by the latest usemtl, so one must come before the
					// first f line; an unknown name throws KeyNotFoundException.
					currentGroup = groups[values[1]];
				}
				else if (str.StartsWith("vt"))
				{
					// Tested before "vn" and "v" because StartsWith("v") also matches these lines.
					// v becomes 1 - v because OBJ puts the texture origin at the bottom while
					// Direct3D samples from the top.
					texCoords.Add(new Vector3(float.Parse(values[1], System.Globalization.CultureInfo.InvariantCulture), 1 - float.Parse(values[2], System.Globalization.CultureInfo.InvariantCulture), 0));
				}
				else if (str.StartsWith("vn"))
				{
					normals.Add(new Vector3(float.Parse(values[1], System.Globalization.CultureInfo.InvariantCulture), float.Parse(values[2], System.Globalization.CultureInfo.InvariantCulture), float.Parse(values[3], System.Globalization.CultureInfo.InvariantCulture)));
				}
				else if (str.StartsWith("v"))
				{
					vectors.Add(new Vector3(float.Parse(values[1], System.Globalization.CultureInfo.InvariantCulture), float.Parse(values[2], System.Globalization.CultureInfo.InvariantCulture), float.Parse(values[3], System.Globalization.CultureInfo.InvariantCulture)));
				}
				else if (str.StartsWith("f"))
				{
					// Fans a face of n corners into n - 2 triangles around its last corner,
					// reading corners in reverse. For "f 1 2 3 4" (Length 5), j = 0 gives 4, 3, 2
					// and j = 1 gives 4, 2, 1; k + j stays below Length, so the modulo never
					// wraps.
					for (int j = 0; j < values.Length - 3; j++)
					{
						for (int k = 0; k < 3; k++)
						{
							int jj = (k == 0) ? 0 : (k + j) % values.Length;
							// Appending "//" guarantees at least three fields: "5" gives 5, "", ""
							// and "5//3" gives 5, "", 3, so a missing texture or normal index
							// reads as empty.
							string[] indices = (values[values.Length - jj - 1] + "//").Split('/');
							int ix = int.Parse(indices[0]);
							// Each corner adds 12 floats: position with w 1, texture coordinate
							// with w 1, and normal with w 0, with defaults when an index is
							// absent.
							List<float> li = currentGroup.Vertices;
							li.Add(vectors[ix].X);
							li.Add(vectors[ix].Y);
							li.Add(vectors[ix].Z);
							li.Add(1);
							if (!string.IsNullOrWhiteSpace(indices[1]))
							{
								ix = int.Parse(indices[1]);
								li.Add(texCoords[ix].X);
								li.Add(texCoords[ix].Y);
								li.Add(texCoords[ix].Z);
								li.Add(1);
							}
							else li.AddRange(new[] { 0f, 0f, 0f, 1f });
							if (!string.IsNullOrWhiteSpace(indices[2]))
							{
								ix = int.Parse(indices[2]);
								li.Add(normals[ix].X);
								li.Add(normals[ix].Y);
								li.Add(normals[ix].Z);
								li.Add(0);
							}
							else li.AddRange(new float[4]);
						}
					}
				}
			}

			float[] extent = new float[3], centre = new float[3];
			// Bounds span all parts' positions together, so the parts keep their places relative
			// to each other.
			for (int axis = 0; axis < 3; axis++)
			{
				// Max and Min throw on an empty sequence, so parts that own no face, such as a
				// material no face uses, are left out.
				float vmax = groups.Values.Where(g => g.Vertices.Count > 0).Select(g => g.Vertices.Where((x, i) => i % 12 == axis).Max()).Max();
				float vmin = groups.Values.Where(g => g.Vertices.Count > 0).Select(g => g.Vertices.Where((x, i) => i % 12 == axis).Min()).Min();
				centre[axis] = (vmin + vmax) / 2;
				extent[axis] = vmax - vmin;
			}
			// For x 0 to 4, y 0 to 2 and z 0 to 1, the centre is (2, 1, 0.5) and the scale 2 / 4 =
			// 0.5, so x ends up spanning -1 to 1 before rotation.
			model *= Matrix.Translation(-new Vector3(centre));
			model *= Matrix.Scaling(2f / extent.Max());
			model *= Rotation;

			// UploadBuffer discards each part's float list, so this must be the last use of
			// Vertices.
			foreach (MeshPart part in groups.Values)
				part.UploadBuffer();
		}

		private Vector3 ColorFromStringArray(string[] values)
		{
			return new Vector3(float.Parse(values[1], System.Globalization.CultureInfo.InvariantCulture), float.Parse(values[2], System.Globalization.CultureInfo.InvariantCulture), float.Parse(values[3], System.Globalization.CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Renders the whole image with an identity transform and black background through a
		/// renderer made just for this call, then builds mip levels; the returned texture is owned
		/// by the caller, here a MeshPart that disposes it.
		/// </summary>
		private static TextureWrapper Import2DImage(DicomImage image)
		{
			bool active = true;
			using (CurvedMprRenderer renderer = new CurvedMprRenderer())
			using (RenderContext context = renderer.State)
			using (DeviceRenderContext device = new DeviceRenderContext(renderer))
			{
				ImageFrame request = new ImageFrame(image);
				System.Drawing.Rectangle bounds = new System.Drawing.Rectangle(System.Drawing.Point.Empty, image.Size);
				ViewState view = new ViewState(device, new System.Drawing.Drawing2D.Matrix(), bounds, bounds, System.Drawing.Color.Black, 1, 1, null, 1f, RenderOptions.All, true);
				view.SetActive(active);
				view.SetIsLocked(false);
				TextureWrapper texture = image.RenderPixels(renderer, request, view);
				using (ShaderResourceView resourceView = new ShaderResourceView(GraphicsDevice.Instance().D3dDevice, TextureWrapper.ToTexture2D(texture)))
				{
					context.d3dContext.GenerateMips(resourceView);
				}
				return texture;
			}
		}

		/// <summary>
		/// Builds a 1x1 RGB DICOM image; components are expected in 0 to 1 and are truncated, so
		/// 0.5 becomes 127.
		/// </summary>
		private static DicomImage ImageFromColour(SharpDX.Color3 colour)
		{
			DicomDataSet dicomDataSet = new DicomDataSet();
			dicomDataSet.Add(Enums.Keyword.Rows, 1);
			dicomDataSet.Add(Enums.Keyword.Columns, 1);
			dicomDataSet.Add(Enums.Keyword.SamplesPerPixel, 3);
			dicomDataSet.Add(Enums.Keyword.PhotometricInterpretation, "RGB");
			dicomDataSet.Add(Enums.Keyword.PixelData, new byte[]
			{
				(byte)(colour.Red * 255f),
				(byte)(colour.Green * 255f),
				(byte)(colour.Blue * 255f)
			});
			return new DicomImage(dicomDataSet);
		}

		/// <summary>
		/// Keeps only the orthogonal factor of transform's LQ decomposition, so scaling and
		/// translation held in the lower-triangular factor do not reach the label.
		/// </summary>
		internal void Draw2(CurvedMprRenderer renderer, RenderContext context, SharpDX.Rectangle bounds, Matrix transform)
		{
			// Saved so the caller's cull mode can be restored after the back-face culled draw.
			CullMode cullMode = context.d3dContext.Rasterizer.State.Description.CullMode;
			renderer.GetRenderer().SetCullMode(CullMode.Back);
			DeviceContext1 deviceContext = context.d3dContext;
			ShaderSet shaders = renderer.GetDeviceState();
			deviceContext.InputAssembler.PrimitiveTopology = SharpDX.Direct3D.PrimitiveTopology.TriangleList;
			deviceContext.InputAssembler.InputLayout = shaders.Layout3DLabel;
			deviceContext.VertexShader.Set(shaders.vertexShader3DLabel);

			Matrix lower, rotation;
			transform.DecomposeLQ(out lower, out rotation);
			Matrix pr1 = Matrix.Scaling(1f, -1f, 1f) * rotation;
			pr1.Invert();
			// aspect is height over width; for 800x400 it is 0.5, giving an ortho volume 2 wide
			// and 1 high so units stay square, and a scale of Size * 0.5.
			float aspect = (float)bounds.Height / bounds.Width;
			pr1 *= Matrix.OrthoLH(System.Math.Min(1f / aspect, 1f) * 2f, System.Math.Min(aspect, 1f) * 2f, 0f, 5f);
			pr1 *= Matrix.Scaling(Size * System.Math.Min(1f / aspect, aspect));
			pr1 *= Matrix.Translation(Position.X * 2f - 1f, -(Position.Y * 2f - 1f), 0.25f);

			Matrix mv = model * pr1;
			renderer.SetLabelTransform(mv);
			// Default depth testing lets nearer faces of the label hide farther ones.
			using (DepthStencilState depthState = new DepthStencilState(renderer.GetDevice(), DepthStencilStateDescription.Default()))
			{
				deviceContext.OutputMerger.DepthStencilState = depthState;
			}

			foreach (MeshPart part in groups.Values)
			{
				RenderState state = part.Material;
				// The part's Rotation vector and the view's z direction are both carried through
				// transform times the inverse model matrix; Target becomes their normalized sum,
				// the direction halfway between them.
				Matrix t = transform * Matrix.Invert(model);
				state.Rotation = Vector3.TransformNormal(state.Rotation, t);
				state.Rotation.Normalize();
				Vector3 viewDirection = Vector3.TransformNormal(Vector3.UnitZ, t);
				viewDirection.Normalize();
				state.Target = state.Rotation + viewDirection;
				state.Target.Normalize();
				renderer.UploadConstants(deviceContext, state);
				deviceContext.PixelShader.Set(shaders.ps3DLabelGrey);
				renderer.BindShaderResource(part.Texture, 0, context);
				// A stride of 12 floats (48 bytes) matches the records written by Import.
				VertexBufferBinding vbb = new VertexBufferBinding(part.VertexBuffer, Utilities.SizeOf<float>() * 12, 0);
				deviceContext.InputAssembler.SetVertexBuffers(0, vbb);
				deviceContext.Draw(part.VertexCount, 0);
			}
			// Resets topology to TriangleStrip and restores the saved cull mode before returning.
			deviceContext.InputAssembler.PrimitiveTopology = SharpDX.Direct3D.PrimitiveTopology.TriangleStrip;
			renderer.GetRenderer().SetCullMode(cullMode);
		}

		/// <summary>
		/// The flag keeps parts from being disposed again when Dispose is called more than once.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposed)
				return;
			foreach (MeshPart part in groups.Values)
				part.Dispose();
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

		/// <summary>
		/// Holds one material's colours, texture and vertex floats; UploadBuffer moves the floats
		/// into VertexBuffer.
		/// </summary>
		private class MeshPart : System.IDisposable
		{
			public Vector3 Ambient;
			public Vector3 Diffuse;
			public Vector3 Specular;
			public TextureWrapper Texture;
			public SharpDX.Direct3D11.Buffer VertexBuffer;
			public int VertexCount;
			public RenderState Material;
			public List<float> Vertices = new List<float>();

			/// <summary>
			/// Image parts and MTL parts differ only in Zoom, Distance, Tilt and Spread; both use
			/// Rotation (-1, 1, 1).
			/// </summary>
			public MeshPart(bool fromImage)
			{
				if (fromImage)
				{
					Material.Zoom = 1f;
					Material.Distance = 0f;
					Material.Tilt = 0f;
					Material.Spread = 1f;
					Material.Rotation = new Vector3(-1f, 1f, 1f);
					return;
				}
				Material.Zoom = 0.6f;
				Material.Distance = 0.4f;
				Material.Tilt = 0.2f;
				Material.Spread = 5f;
				Material.Rotation = new Vector3(-1f, 1f, 1f);
			}

			public void Dispose()
			{
				if (Texture != null)
					((System.IDisposable)Texture).Dispose();
				if (VertexBuffer != null)
					VertexBuffer.Dispose();
			}

			/// <summary>
			/// A part with no texture gets one of its Kd colour, black if no Kd was read. Vertices
			/// is nulled afterwards, so a second call throws; a part with no faces keeps
			/// VertexCount 0 and no buffer.
			/// </summary>
			public void UploadBuffer()
			{
				if (Texture == null)
				{
					using (DicomImage image = ImageFromColour((Color3)Diffuse))
					{
						Texture = Import2DImage(image);
					}
				}
				VertexCount = Vertices.Count / 12;
				if (VertexCount > 0)
					VertexBuffer = SharpDX.Direct3D11.Buffer.Create(GraphicsDevice.Instance().D3dDevice, BindFlags.VertexBuffer, Vertices.ToArray(), 0, ResourceUsage.Default, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
				Vertices = null;
			}
		}
	}
}
