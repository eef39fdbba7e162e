/*
 * Turns image-plane geometry and CPU-side values into GPU resources, and renders a batch of images
 * into page tiles. Vertex methods fill the shared constantBuffer field with per-corner data and
 * bind it to input slot 0. Texture methods write values into a DataStream, describe a texture of
 * matching size, wrap it in a shader resource view and bind that view to a slot. RenderBatch pairs
 * Images and Tiles by index and builds each tile's draw list.
 */
using System;
using System.Drawing;
using SharpDX;
using System.Collections.Generic;
using System.Linq;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System.Runtime.InteropServices;
using WelroVo;
using Buffer = SharpDX.Direct3D11.Buffer;
using Rectangle = System.Drawing.Rectangle;

internal partial class ImageRenderer
{
    // Vertex buffer holding the plane's corners, positions and normals
    private void SetCornerVertices(ImageFrame frame, float depth, Size size, PointF[] corners, Vector3 direction, Matrix transform)
    {
        // Scales the plane so its short side spans -1 to 1 and keeps the aspect ratio: a 512x256
        // image gives shortSide 256, scaleX 2 and scaleY 1, so corners at (±2, ±1) before the
        // transform.
        int shortSide = Math.Min(size.Width, size.Height);
        float scaleX = (float)size.Width / (float)shortSide;
        float scaleY = (float)size.Height / (float)shortSide;

        // Corner order is (-x,-y), (+x,-y), (-x,+y), (+x,+y), and it must match corners[0..3],
        // because each position is written next to the corner with the same index.
        Vector3 position0 = new Vector3(-scaleX, -scaleY, 0);
        position0 = Vector3.TransformCoordinate(position0, transform);
        Vector3 position1 = new Vector3(scaleX, -scaleY, 0);
        position1 = Vector3.TransformCoordinate(position1, transform);
        Vector3 position2 = new Vector3(-scaleX, scaleY, 0);
        position2 = Vector3.TransformCoordinate(position2, transform);
        Vector3 position3 = new Vector3(scaleX, scaleY, 0);
        position3 = Vector3.TransformCoordinate(position3, transform);
        // In parallel view every corner keeps the same normal, equal to direction.
        Vector3 normal0 = direction;
        Vector3 normal1 = direction;
        Vector3 normal2 = direction;
        Vector3 normal3 = direction;

        if (!frame.Image3D().ParallelView)
        {
            // Perspective view: normals point from a viewpoint in front of the plane
            Vector3 origin = Vector3.TransformCoordinate(Vector3.Zero, transform);
            // The viewpoint sits on the screen normal, three plane diagonals in front of the
            // transformed origin, so the plane size sets the distance. A diagonal of length 2 puts
            // it 6 units away.
            Vector3 centre = origin;
            Vector3 screenNormal = frame.Image3D().ScreenNormal();
            Vector3 diagonal = position0 - position3;
            Vector3 viewpoint = centre + screenNormal * diagonal.Length() * 3;

            // Each normal runs from the origin towards the corner offset by the viewpoint, then is
            // rescaled to the length of direction so the magnitude matches the parallel case.
            normal0 = position0 + viewpoint - origin;
            normal0.Normalize();
            normal0 *= direction.Length();

            normal1 = position1 + viewpoint - origin;
            normal1.Normalize();
            normal1 *= direction.Length();

            normal2 = position2 + viewpoint - origin;
            normal2.Normalize();
            normal2 *= direction.Length();

            normal3 = position3 + viewpoint - origin;
            normal3.Normalize();
            normal3 *= direction.Length();

            // In perspective view all four positions are replaced by the transformed origin, so
            // the per-corner normals alone tell the corners apart.
            Vector3 common = origin;
            position3 = common;
            position2 = common;
            position1 = common;
            position0 = common;
        }

        // Normalizing and rescaling by direction's length leaves parallel-view normals equal to
        // direction. It gives perspective normals a length equal to direction's length.
        normal1.Normalize();
        normal1 *= direction.Length();
        normal0.Normalize();
        normal0 *= direction.Length();
        normal2.Normalize();
        normal2 *= direction.Length();
        normal3.Normalize();
        normal3 *= direction.Length();

        // Create vertex buffer
        this.constantBuffer = Buffer.Create<float>(
            this.Device(),
            BindFlags.VertexBuffer,
            new float[]
            {
                corners[0].X, corners[0].Y, depth, 1, position0.X, position0.Y, position0.Z, 1, normal0.X, normal0.Y, normal0.Z, 0,
                corners[1].X, corners[1].Y, depth, 1, position1.X, position1.Y, position1.Z, 1, normal1.X, normal1.Y, normal1.Z, 0,
                corners[2].X, corners[2].Y, depth, 1, position2.X, position2.Y, position2.Z, 1, normal2.X, normal2.Y, normal2.Z, 0,
                corners[3].X, corners[3].Y, depth, 1, position3.X, position3.Y, position3.Z, 1, normal3.X, normal3.Y, normal3.Z, 0,
            });

        using (Buffer buffer = this.constantBuffer)
        {
            // Each vertex is 12 floats (48 bytes): the screen corner as (x, y, depth, 1), the
            // transformed position with w = 1, and the normal with w = 0 so a matrix's translation
            // does not move it.
            VertexBufferBinding binding = new VertexBufferBinding(this.constantBuffer, Utilities.SizeOf<float>() * 12, 0);
            using (RenderContext context = this.Owner())
            {
                context.d3dContext.InputAssembler.SetVertexBuffers(0, binding);
            }
        }
    }

    // Rectangular XY plane
    private void BindQuadVertices(float depth, DeviceContext1 context, PointF[] corners, Texture2DDescription description)
    {
        // Each vertex is 6 floats: the corner as (x, y, depth, 1) plus texture coordinates. Corner
        // 0 maps to (0,0), 1 to (1,0), 2 to (0,1) and 3 to (1,1), so the whole texture covers the
        // quad.
        float[] vertices = new[]
        {
            corners[0].X, corners[0].Y, depth, 1, 0f, 0f,
            corners[1].X, corners[1].Y, depth, 1, 1f, 0f,
            corners[2].X, corners[2].Y, depth, 1, 0f, 1f,
            corners[3].X, corners[3].Y, depth, 1, 1f, 1f
        };
        // Create vertex buffer
        this.constantBuffer = Buffer.Create<float>(this.Device(), BindFlags.VertexBuffer, vertices);
        using (Buffer buffer = this.constantBuffer)
        {
            // The stride of 6 floats (24 bytes) must match the layout of the vertices array above.
            VertexBufferBinding binding = new VertexBufferBinding(this.constantBuffer, Utilities.SizeOf<float>() * 6, 0);
            context.InputAssembler.SetVertexBuffers(0, binding);
        }
    }

    private Texture2DResource CreateTextureFromBytes(byte[] data, Format format)
    {
        const int rowWidth = 1024;
        // Rows round up so every byte fits. For 2500 bytes, rows is 3, the stream holds 3072
        // bytes, and the last 572 bytes are left unwritten.
        int rows = (data.Length + rowWidth - 1) / rowWidth;
        using (DataStream stream = new DataStream(rowWidth * rows, false, true))
        {
            stream.Write(data, 0, data.Length);
            // The row pitch is 1024 bytes, which matches the 1024-texel width only when the format
            // uses one byte per texel.
            return this.CreateTextureFromData(new Texture2DDescription()
            {
                ArraySize = 1,
                Format = format,
                BindFlags = BindFlags.ShaderResource,
                Width = rowWidth,
                Height = rows,
                CpuAccessFlags = CpuAccessFlags.None,
                MipLevels = 1,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default
            },
            new DataRectangle(stream.DataPointer, rowWidth));
        }
    }

    // 1D texture, limited to 8192 entries
    internal void BindTexture1DFromSequence<T>(
        IEnumerable<T> values,
        int slot,
        Format format,
        CommonShaderStage stage)
        where T : struct
    {
        // Sequences longer than 8192 items throw DicomException with code 567 and the actual
        // count. The sequence is enumerated several times, by each Count call and by the copy
        // loop, so it must give the same items each time.
        if (values.Count() > 8192)
        {
            throw new DicomException(567, (long)values.Count());
        }

        // The stream size is the item count times the marshalled size of T. For example, 256 float
        // values need 1024 bytes.
        using (DataStream stream = new DataStream(values.Count() * Marshal.SizeOf(typeof(T)), true, true))
        {
            using (IEnumerator<T> enumerator = values.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    T value = enumerator.Current;
                    stream.Write<T>(value);
                }
            }
            // The texture width equals the item count, so each value becomes one texel in sequence
            // order.
            using (Texture1D texture = new Texture1D(this.Device(), new Texture1DDescription()
            {
                ArraySize = 1,
                Format = format,
                BindFlags = BindFlags.ShaderResource,
                Width = values.Count(),
                CpuAccessFlags = CpuAccessFlags.None,
                MipLevels = 1,
                Usage = ResourceUsage.Default
            }, new DataStream[] { stream }))
            {
                using (ShaderResourceView view = new ShaderResourceView(this.Device(), texture))
                {
                    stage.SetShaderResource(slot, view);
                }
            }
        }
    }

    private void BindTexture2DFromSequence<T>(IEnumerable<T> values, int slot, Format format, int width, CommonShaderStage stage)
        where T : struct
    {
        // The height rounds up to whole rows. With 1000 values and width 256, height is 4, giving
        // 1024 texels, and the last 24 are left unwritten.
        int height = (values.Count() + width - 1) / width;
        using (DataStream stream = new DataStream(width * height * Marshal.SizeOf(typeof(T)), true, true))
        {
            using (IEnumerator<T> enumerator = values.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    T value = enumerator.Current;
                    stream.Write<T>(value);
                }
            }

            // The row pitch is width times the marshalled size of T, so each row of the stream
            // lines up with one texture row.
            Texture2DResource texture = this.CreateTextureFromData(new Texture2DDescription()
            {
                ArraySize = 1,
                Format = format,
                BindFlags = BindFlags.ShaderResource,
                Width = width,
                Height = height,
                CpuAccessFlags = CpuAccessFlags.None,
                MipLevels = 1,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default
            },
            new DataRectangle(stream.DataPointer, width * Marshal.SizeOf(typeof(T))));
            using (var texture2D = Texture2DResource.ToTexture2D(texture))
            using (ShaderResourceView view = new ShaderResourceView(this.Device(), texture2D))
            {
                stage.SetShaderResource(slot, view);
            }
        }
    }

    // 2D texture from a rectangular grid
    private void BindTexture2DFromGrid<T>(T[,] grid, int slot, Format format)
        where T : struct
    {
        using (DataStream stream = new DataStream(grid.Length * Marshal.SizeOf(typeof(T)), true, true))
        {
            // Dimension 0 of the grid is the texture width and dimension 1 is the height. The grid
            // is indexed [column, row].
            int columns = grid.GetLength(0);
            int rows = grid.GetLength(1);
            // Writing row by row keeps each texture row contiguous. A 3x2 grid is written as
            // [0,0], [1,0], [2,0], [0,1], [1,1], [2,1].
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    stream.Write<T>(grid[column, row]);
                }
            }

            Texture2DResource texture = this.CreateTextureFromData(new Texture2DDescription() { ArraySize = 1, Format = format, BindFlags = BindFlags.ShaderResource, Width = grid.GetLength(0), Height = grid.GetLength(1), CpuAccessFlags = CpuAccessFlags.None, MipLevels = 1, SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Default }, new DataRectangle(stream.DataPointer, grid.GetLength(0) * Marshal.SizeOf(typeof(T))));
            using (var texture2D = Texture2DResource.ToTexture2D(texture))
            using (var view = new ShaderResourceView(this.Device(), texture2D))
            {
                using (RenderContext context = this.Owner())
                {
                    // Unlike the sequence methods, the grid is always bound to the pixel shader
                    // stage of the owner's context.
                    context.d3dContext.PixelShader.SetShaderResource(slot, view);
                }
            }
        }
    }

    /// <summary>
    /// Images and Tiles are parallel, so one index selects both the image and the page tile it is
    /// drawn into.
    /// </summary>
    private sealed class RenderBatch
    {
        public List<DicomImage> Images;
        public DicomViewer Viewer;
        public PageViewport[] Tiles;

        internal void RenderImage(int index)
        {
            PageViewport tile = this.Tiles[index];
            DicomImage image = Images[index];
            // The method returns without drawing when the viewer's check fails, when the tile's
            // image bounds have zero or negative size, when the data set has no pixels, or when
            // the image is an IProjection.
            if (!this.Viewer.a(index, default(Rectangle?), image))
            {
                return;
            }
            if (tile.ImageBounds().Width <= 0 || tile.ImageBounds().Height <= 0)
            {
                return;
            }
            if (image.DataSet.Pixels == null)
            {
                return;
            }
            if (image is IProjection)
            {
                return;
            }

            // The tile receives a duplicate of the draw list, and the original is disposed in
            // finally even if handing it to the tile throws.
            DrawList drawList = ImageRenderer.BuildTextureTiles(new ImageFrame(image), true);
            try
            {
                tile.Context(drawList.Duplicate());
            }
            finally
            {
                if (drawList != null)
                {
                    drawList.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Keeps the projection, world and view matrices together with a further Transform matrix as
    /// one value.
    /// </summary>
    private struct ColorMatrixSet
    {
        public Matrix Projection;
        public Matrix World;
        public Matrix View;
        public Matrix Transform;
    }
}
