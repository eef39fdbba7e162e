/*
 * Turns one frame of a DICOM data set into a list of GPU textures, cutting the image into tiles
 * whose sizes come from an 8192 limit and returning each tile with its rectangle in source pixels.
 * A frame already cached on the data set is returned as a copy when AllUnflagged is true.
 * Otherwise the frame's pixel surface is fetched and each tile is uploaded through the shared
 * DirectXContext device. The new list is stored back on the data set only when asked. The surface
 * is disposed on every exit.
 */
using System;
using System.Drawing;
using Device = SharpDX.Direct3D11.Device;
using DXGI = SharpDX.DXGI;
using D3D11 = SharpDX.Direct3D11;
using System.Linq;
using SharpDX.Direct3D;
using WelroVo;
using WelroVo.Internal;
using WelroVo.Enums;
using BindFlags = SharpDX.Direct3D11.BindFlags;
using CpuAccessFlags = SharpDX.Direct3D11.CpuAccessFlags;
using D2D = SharpDX.Direct2D1;
using FeatureLevel = SharpDX.Direct3D.FeatureLevel;
using ResourceOptionFlags = SharpDX.Direct3D11.ResourceOptionFlags;
using ResourceUsage = SharpDX.Direct3D11.ResourceUsage;
using SampleDescription = SharpDX.DXGI.SampleDescription;
using BitmapInterpolationMode = SharpDX.Direct2D1.BitmapInterpolationMode;
using CompatibilityMode = SharpDX.Direct2D1.CompatibilityMode;
using DebugLevel = SharpDX.Direct2D1.DebugLevel;

internal partial class CurvedMprRenderer : SharpDX.Component, IRenderer, IDisposable
{
	// Methods
	internal static FrameList CreateTiledTexture(ImageFrame frame, bool cache)
	{
		FrameList cached = null;
		PixelSurface surface = null;
		Size extent;
		int bitsAllocated;
		int pixelRepresentation;
		int width = default(int);
		int height = default(int);
		int planeRows = default(int);
		int samplesPerPixel = default(int);
		int tileWidth = default(int);
		int tileHeight = default(int);
		int tilesAcross = default(int);
		int tilesDown = default(int);
		FrameList tiles = default(FrameList);
		int tileY = default(int);
		int rowsInTile = default(int);
		int tileX = default(int);
		int columnsInTile = default(int);
		DXGI.Format format = default(DXGI.Format);
		int rowPitch = default(int);
		int offset = default(int);
		Array pixels = default(Array);
		int writeIndex = default(int);
		byte[] source = default(byte[]);
		byte[] packed = default(byte[]);
		int plane = default(int);
		int planeOffset = default(int);
		int row = default(int);
		int column = default(int);
		SharpDX.DataStream stream = default(SharpDX.DataStream);
		PixelRequest request;
		DicomImage image;
		DicomDataSet dataSet;
		int frameNumber;

		image = frame.Image;
		dataSet = image.DataSet;
		request = frame.Request;
		frameNumber = frame.Frame;

		// Frame numbers start at 1 and the frames array at 0, so frame 1 is frames[0].
		if (image.DataSet.frames != null && image.DataSet.frames[frameNumber - 1] != null)
		{
			cached = image.DataSet.frames[frameNumber - 1];
			if ((cached.AllUnflagged() == true))
			{
				return cached.Copy();
			}
		}

		surface = dataSet.Pixels.t(frameNumber, dataSet, request, !image.HasTextureCache());
		try
		{
			extent = surface.Extent;
			bitsAllocated = dataSet.BitsAllocated;
			pixelRepresentation = dataSet.PixelRepresentation;
			width = extent.Width;
			height = extent.Height;
			// PlanarConfig 1 stores colour planes one after another, so the planes are stacked
			// vertically in the texture (height times 3). For example, Planes 3 gives
			// samplesPerPixel 3 when interleaved and 1 when planar.
			planeRows = ((dataSet.PlanarConfig != 1) ? 1 : 3);
			samplesPerPixel = dataSet.Planes / planeRows;
			// Grayscale tiles are 8192x8192, interleaved colour tiles are 2048 columns by 8192
			// rows, and planar colour tiles are 8192 columns by 2048 rows.
			tileWidth = 8192 / ((samplesPerPixel != 1) ? 4 : 1);
			tileHeight = 8192 / ((planeRows != 1) ? 4 : 1);
			// Ceiling division: a width of 10000 with tileWidth 8192 gives 2 tiles across.
			tilesAcross = (width + tileWidth - 1) / tileWidth;
			tilesDown = (height + tileHeight - 1) / tileHeight;
			tiles = new FrameList();
			tileY = 0;
			while ((tileY < tilesDown))
			{
				// Edge tiles are clipped: a height of 10000 gives 8192 rows, then 1808.
				rowsInTile = Math.Min(tileHeight, height - tileY * tileHeight);
				tileX = 0;
				while ((tileX < tilesAcross))
				{
					columnsInTile = Math.Min(tileWidth, width - tileX * tileWidth);
					// The format depends only on bits allocated and pixel representation (0
					// unsigned, 1 signed). Any bit depth other than 8 or less, or exactly 16,
					// throws.
					if (bitsAllocated <= 8 && pixelRepresentation == 0)
					{
						format = DXGI.Format.R8_UInt;
					}
					else if (bitsAllocated <= 8 && pixelRepresentation == 1)
					{
						format = DXGI.Format.R8_SInt;
					}
					else if (bitsAllocated == 16 && pixelRepresentation == 0)
					{
						format = DXGI.Format.R16_UInt;
					}
					else if (bitsAllocated == 16 && pixelRepresentation == 1)
					{
						format = DXGI.Format.R16_SInt;
					}
					else
					{
						throw new Exception("Unsupported format");
					}

					// rowPitch is the byte width of a full image row, and offset is the tile's
					// top-left byte. For example, width 10000 with 2 bytes and 1 sample gives
					// rowPitch 20000, and tile (1,0) starts at 16384.
					rowPitch = width * dataSet.Bytes * samplesPerPixel;
					offset = rowPitch * tileY * tileHeight + tileWidth * dataSet.Bytes * samplesPerPixel * tileX;
					pixels = surface.Pixels();
					// With several planar tiles, a tile's rows are not contiguous within each
					// plane. Each plane's tile rows are therefore copied into one packed buffer,
					// indexing one byte per sample with plane p starting at p*width*height, so the
					// upload then uses a pitch of columnsInTile and offset 0.
					if ((tilesAcross * tilesDown > 1) && (dataSet.PlanarConfig == 1))
					{
						writeIndex = 0;
						source = pixels as byte[];
						packed = new byte[rowsInTile * columnsInTile * 3];
						plane = 0;
						while ((plane < 3))
						{
							planeOffset = offset + plane * width * height;
							row = 0;
							while ((row < rowsInTile))
							{
								column = 0;
								while ((column < columnsInTile))
								{
									packed[writeIndex++] = source[planeOffset + (row * rowPitch) + column];
									column++;
								}

								row++;
							}

							plane++;
						}

						pixels = packed;
						rowPitch = columnsInTile;
						offset = 0;
					}

					// The stream's pointer and rowPitch form the texture's initial data. The
					// stream is disposed once the texture has been created.
					stream = ArrayFactory.a(pixels, offset);
					try
					{
						using (Texture2DHandle texture = new Texture2DHandle(((Device)DirectXContext.GetInstance().D3DDevice), new D3D11.Texture2DDescription
						{
							Height = rowsInTile * planeRows,
							Width = columnsInTile * samplesPerPixel,
							Format = format,
							MipLevels = 1,
							SampleDescription = new SampleDescription(1, 0),
							Usage = ResourceUsage.Default,
							BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
							CpuAccessFlags = CpuAccessFlags.None,
							OptionFlags = ResourceOptionFlags.GenerateMipMaps,
							ArraySize = 1
						}, new SharpDX.DataRectangle(stream.DataPointer, rowPitch)))
						{
							tiles.AddItem(texture, new Rectangle(tileX * tileWidth, tileY * tileHeight, columnsInTile, rowsInTile));
						}
					}
					finally
					{
						if ((stream != null))
						{
							stream.Dispose();
						}
					}

					tileX++;
				}

				tileY++;
			}

			// The list is stored only when the caller passes cache and the image's cache mode
			// includes Texture.
			if ((cache == true) && ((image.CacheMode & CacheTypes.Texture) == CacheTypes.Texture))
			{
				image.DataSet.SetFrame(tiles, frameNumber);
			}

			return tiles;
		}
		finally
		{
			if ((surface != null))
			{
				((IDisposable)surface).Dispose();
			}
		}
	}
}
