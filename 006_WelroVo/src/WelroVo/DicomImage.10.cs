/*
 * Renders a rectangular block of decoded pixels into a buffer the caller supplies, converting from
 * the source colour layout to the requested draw layout. The single method is a two-level switch.
 * The outer switch picks the source layout and which source array (8, 16 or 32 bit) is read. The
 * inner switch picks the target layout and the per-pixel formula, and each handled pair returns
 * after its row and column loops. Source positions come from the rowOffsets and columnOffsets
 * tables; destination positions come from outputOffset, rowStride and pixelStride. Values are
 * mapped through the lookup arrays held by lut or, for 32 bit data, through the image's Level and
 * Width; a pair with no inner case writes nothing.
 */
using System;

namespace WelroVo
{
	#region DicomImage

	/// <summary>
	/// A class for managing grey scale and palette colour image data.
	/// </summary>
	public partial class DicomImage : IDisposable
	{
		/// <summary>
		/// Converts the pixels of the rows firstRow..endRow and columns firstColumn..endColumn from the
		/// colour type sourceType into the colour type targetType. Pixels are written to output, or to
		/// output16 for 16 bit grey scale output when output is null. Look up tables are read from lut;
		/// MONO32 images are windowed using the Level and Width of the image.
		/// </summary>
		void ConvertPixelRange(byte[] output, ushort[] output16, DrawType targetType, int rowStride, int pixelStride, int bitsPerPixel, int samplesPerPixel,
			DrawType sourceType, byte[] pixels8/*MONO8 image*/, ushort[] pixels16/*MONO16 image*/, uint[] pixels32/*MONO32 image*/, int plane1Offset/*YBR or RGB data*/, int plane2Offset, LutState lut/*Palette colour data*/,
			int[] rowOffsets, int[] columnOffsets, int outputOffset, int firstColumn, int endColumn, int firstRow, int endRow)
		{
			// All eight lookup arrays are fetched once per call, so the inner loops only index
			// arrays. Each array is indexed directly by a raw sample value, so it needs an entry
			// for every sample value that occurs in the source array the chosen case reads.
			ushort[] grey16 = lut.GetVoiLutValues();
			ushort[] red16 = lut.GetModalityLutValues();
			ushort[] green16 = lut.GetVoiLutValuesOrDefault();
			ushort[] blue16 = lut.GetPresentationLutValues();
			byte[] grey8 = lut.GetVoiLutBytes();
			byte[] red8 = lut.GetModalityLutBytes();
			byte[] green8 = lut.GetVoiLutBytesOrDefault();
			byte[] blue8 = lut.GetPresentationLutBytes();
			// These three channel tables are assigned only in the RGB16, RGB and BGR source cases,
			// from the same getters as red8, green8 and blue8.
			byte[] red, green, blue;

			// Moves the base offset to the byte position of firstColumn. For example, firstColumn
			// 4 with pixelStride 3 adds 12 bytes. Rows are not shifted here, because each loop
			// adds rowStride * row itself.
			outputOffset += firstColumn * pixelStride;

			// Every handled inner case returns. An outer break is reached only for a source and
			// target pair with no inner case, and it leaves output as it was.
			switch (sourceType)
			{
				case DrawType.MONO8:

					switch (targetType)
					{
						case DrawType.MONO8:

							// Every case uses this row loop. dest is the byte offset of the row's
							// first output pixel and rowStart is the source index of the row. Each
							// column then adds its columnOffsets entry, so the two tables decide
							// which source sample feeds each output pixel.
							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];

								for (int oy = firstColumn; oy < endColumn; oy++)
								{
									int columnOffset = columnOffsets[oy];
									int source = rowStart + columnOffset;
									// The grey byte table maps each 8 bit sample straight to one
									// output byte.
									output[dest] = grey8[pixels8[source]];
									dest += pixelStride;
								}
							}
							return;

						case DrawType.MONO16:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];

								// When output is a byte buffer, each 16 bit value is written as
								// two bytes in the machine's byte order through BitConverter.
								// Otherwise, output16 receives whole ushort values.
								if (output != null)
								{
									for (int oy = firstColumn; oy < endColumn; oy++)
									{
										int columnOffset = columnOffsets[oy];
										int source = rowStart + columnOffset;
										Array.Copy(BitConverter.GetBytes(grey16[pixels8[source]]), 0, output, dest, 2);
										dest += pixelStride;
									}
								}
								else
								{
									// dest and pixelStride are byte quantities, so they are halved
									// to index ushorts. For example, outputOffset 0, firstColumn
									// 5, pixelStride 2, rowStride 1024 and row 3 give byte dest 10
									// + 3072 = 3082, which is ushort index 1541 = 3 * 512 + 5. An
									// odd byte offset or stride is truncated by the division.
									int step16 = pixelStride / 2;
									dest /= 2; // start index change from byte to short
									for (int oy = firstColumn; oy < endColumn; oy++)
									{
										int columnOffset = columnOffsets[oy];
										int source = rowStart + columnOffset;
										// This is the same grey16 lookup as the byte-buffer
										// branch, stored as one element.
										output16[dest] = grey16[pixels8[source]];
										dest += step16; // change from byte to short
									}
								}
							}
							return;

						case DrawType.RGB:
						case DrawType.BGR:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];

								for (int oy = firstColumn; oy < endColumn; oy++)
								{
									int columnOffset = columnOffsets[oy];
									int source = rowStart + columnOffset;
									// Grey to colour writes the same lookup value into all three
									// channel bytes, so RGB and BGR share this code. Any bytes
									// beyond the third within pixelStride are not written.
									output[dest] =
									output[dest + 1] =
									output[dest + 2] = grey8[pixels8[source]];
									dest += pixelStride;
								}
							}
							return;


						// As with MONO8 output, the target byte is the grey lookup of the sample;
						// no separate palette table is applied.
						case DrawType.PALETTE8:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];

								for (int oy = firstColumn; oy < endColumn; oy++)
								{
									int columnOffset = columnOffsets[oy];
									int source = rowStart + columnOffset;
									output[dest] = grey8[pixels8[source]];
									dest += pixelStride;
								}
							}
							return;
					}

					// A MONO8 source has no other targets, so control leaves the switch without
					// writing.
					break;

				case DrawType.MONO16:

					switch (targetType)
					{
						case DrawType.MONO16:

							// grey16 needs an entry for every 16 bit sample value present in
							// pixels16.
							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];

								if (output != null)
								{
									for (int oy = firstColumn; oy < endColumn; oy++)
									{
										int columnOffset = columnOffsets[oy];
										int source = rowStart + columnOffset;
										Array.Copy(BitConverter.GetBytes(grey16[pixels16[source]]), 0, output, dest, 2);
										dest += pixelStride;
									}
								}
								else
								{
									dest /= 2;
									int step16 = pixelStride / 2;
									for (int oy = firstColumn; oy < endColumn; oy++)
									{
										int columnOffset = columnOffsets[oy];
										int source = rowStart + columnOffset;
										output16[dest] = grey16[pixels16[source]];
										dest += step16;
									}
								}
							}
							return;


						case DrawType.MONO8:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];

								// The fast path is taken when the first and last column offsets
								// equal their own indices, that is 0 at column 0 and endColumn - 1
								// at the last column. It then reads rowStart + column directly and
								// skips the table. Only those two entries are compared, and
								// columnOffsets[0] is read even when firstColumn is not 0.
								if (columnOffsets[0] == 0 && columnOffsets[endColumn - 1] == endColumn - 1)
								{
									for (int oy = firstColumn; oy < endColumn; oy++)
									{
										output[dest] = grey8[pixels16[rowStart + oy]];
										dest += pixelStride;
									}
								}
								else
								{
									// The general path reads through columnOffsets, so any column
									// mapping works.
									for (int oy = firstColumn; oy < endColumn; oy++)
									{
										output[dest] = grey8[pixels16[rowStart + columnOffsets[oy]]];
										dest += pixelStride;
									}
								}
							}
							return;


						case DrawType.RGB:
						case DrawType.BGR:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];

								for (int oy = firstColumn; oy < endColumn; oy++)
								{
									int columnOffset = columnOffsets[oy];
									int source = rowStart + columnOffset;
									output[dest] =
									output[dest + 1] =
									output[dest + 2] = grey8[pixels16[source]];
									dest += pixelStride;
								}
							}
							return;


						case DrawType.PALETTE8:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];

								for (int oy = firstColumn; oy < endColumn; oy++)
								{
									int columnOffset = columnOffsets[oy];
									int source = rowStart + columnOffset;
									output[dest] = grey8[pixels16[source]];
									dest += pixelStride;
								}
							}
							return;
					}

					break;


				case DrawType.MONO32:

					{
						// This is the window for 32 bit data: values from Level - Width/2 across a
						// span of Width are scaled onto 0..255. For example, Level 1000 and Width
						// 400 give minValue 800 and range 400. A sample of 1000 maps to 256 * 200
						// / 400 = 128, 700 goes negative and clamps to 0, and 1200 gives 256 and
						// clamps to 255.
						long minValue = (long)(this.Level - (this.Width / 2));
						uint range = (uint)this.Width;

						switch (targetType)
						{
							case DrawType.RGB:
							case DrawType.BGR:

								for (int ox = firstRow; ox < endRow; ox++)
								{
									int dest = outputOffset + rowStride * ox;
									int rowStart = rowOffsets[ox];

									for (int oy = firstColumn; oy < endColumn; oy++)
									{
										int columnOffset = columnOffsets[oy];
										int source = rowStart + columnOffset;
										// The arithmetic is done in long, so 256 times the
										// difference cannot overflow. Samples below minValue give
										// negative results, which are clamped to 0; samples at or
										// beyond the top of the window are clamped to 255.
										long temp = (256 * ((long)pixels32[source] - minValue)) / range;
										if (temp < 0) temp = 0;
										if (temp > 255) temp = 255;
										output[dest] =
										output[dest + 1] =
										output[dest + 2] = (byte)temp;
										dest += pixelStride;
									}
								}
								return;
							case DrawType.MONO8:
								for (int ox = firstRow; ox < endRow; ox++)
								{
									int dest = outputOffset + rowStride * ox;
									int rowStart = rowOffsets[ox];
									for (int oy = firstColumn; oy < endColumn; oy++)
									{
										int columnOffset = columnOffsets[oy];
										int source = rowStart + columnOffset;
										// This is the same windowing as the colour case, written
										// as one byte per pixel.
										long temp = (256 * ((long)pixels32[source] - minValue)) / range;
										if (temp < 0)
											temp = 0;
										if (temp > 255)
											temp = 255;
										output[dest] = (byte)temp;
										dest += pixelStride;
									}
								}
								return;
						}

						// MONO32 has no 16 bit or palette target, so those requests leave the
						// switch without writing.
						break;
					}

				case DrawType.RGB16:

					// RGB16 keeps three planes of 16 bit samples: red at source, green at source +
					// plane1Offset and blue at source + plane2Offset. Each plane is read through
					// its own channel table.
					red = lut.GetModalityLutBytes();
					green = lut.GetVoiLutBytesOrDefault();
					blue = lut.GetPresentationLutBytes();

					switch (targetType)
					{
						case DrawType.MONO8:

							{
								for (int ox = firstRow; ox < endRow; ox++)
								{
									int dest = outputOffset + rowStride * ox;
									int rowStart = rowOffsets[ox];

									for (int oy = firstColumn; oy < endColumn; oy++)
									{
										int columnOffset = columnOffsets[oy];
										int source = rowStart + columnOffset;
										// Each channel is mapped through its 8 bit table before
										// ImageUtilities.LuminanceByte combines the three into one
										// grey byte.
										output[dest] = ImageUtilities.LuminanceByte(red8[pixels16[source]], green8[pixels16[source + plane1Offset]], blue8[pixels16[source + plane2Offset]]);
										dest += pixelStride;
									}
								}
							}
							return;

						case DrawType.MONO16:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];

								if (output != null)
								{
									for (int oy = firstColumn; oy < endColumn; oy++)
									{
										int columnOffset = columnOffsets[oy];
										int source = rowStart + columnOffset;
										// The 16 bit grey value comes from the 16 bit channel
										// tables, combined by ImageUtilities.LuminanceUShort. It
										// is written as two bytes or as one ushort, as in the
										// MONO8 source case.
										Array.Copy(BitConverter.GetBytes(ImageUtilities.LuminanceUShort(red16[pixels16[source]], green16[pixels16[source + plane1Offset]], blue16[pixels16[source + plane2Offset]])), 0, output, dest, 2);
										dest += pixelStride;
									}
								}
								else
								{
									int step16 = pixelStride / 2;
									dest /= 2; // start index change from byte to short
									for (int oy = firstColumn; oy < endColumn; oy++)
									{
										int columnOffset = columnOffsets[oy];
										int source = rowStart + columnOffset;
										output16[dest] = ImageUtilities.LuminanceUShort(red16[pixels16[source]], green16[pixels16[source + plane1Offset]], blue16[pixels16[source + plane2Offset]]);
										dest += step16; // change from byte to short
									}
								}
							}
							return;


						case DrawType.RGB:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];

								for (int oy = firstColumn; oy < endColumn; oy++)
								{
									int columnOffset = columnOffsets[oy];
									int source = rowStart + columnOffset;
									// RGB output keeps the plane order: byte 0 is red, byte 1
									// green and byte 2 blue.
									output[dest] = red[pixels16[source]];
									output[dest + 1] = green[pixels16[source + plane1Offset]];
									output[dest + 2] = blue[pixels16[source + plane2Offset]];
									dest += pixelStride;
								}
							}
							return;


						case DrawType.BGR:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];

								for (int oy = firstColumn; oy < endColumn; oy++)
								{
									int columnOffset = columnOffsets[oy];
									int source = rowStart + columnOffset;
									// BGR output reads the same planes and tables as the RGB case;
									// only the destination bytes are reversed.
									output[dest] = blue[pixels16[source + plane2Offset]];
									output[dest + 1] = green[pixels16[source + plane1Offset]];
									output[dest + 2] = red[pixels16[source]];
									dest += pixelStride;
								}
							}
							return;
					}

					break;


				case DrawType.RGB:

					// An 8 bit RGB source reads pixels8, with the same plane layout as RGB16.
					red = lut.GetModalityLutBytes();
					green = lut.GetVoiLutBytesOrDefault();
					blue = lut.GetPresentationLutBytes();

					switch (targetType)
					{
						case DrawType.MONO8:

							{
								for (int ox = firstRow; ox < endRow; ox++)
								{
									int dest = outputOffset + rowStride * ox;
									int rowStart = rowOffsets[ox];

									for (int oy = firstColumn; oy < endColumn; oy++)
									{
										int columnOffset = columnOffsets[oy];
										int source = rowStart + columnOffset;
										// Luminance here uses the raw samples with no channel
										// table. The MONO16 target below, by contrast, maps each
										// sample through red16, green16 and blue16 first.
										output[dest] = ImageUtilities.LuminanceByte(pixels8[source], pixels8[source + plane1Offset], pixels8[source + plane2Offset]);
										dest += pixelStride;
									}
								}
							}
							return;


						case DrawType.MONO16:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];

								if (output != null)
								{
									for (int oy = firstColumn; oy < endColumn; oy++)
									{
										int columnOffset = columnOffsets[oy];
										int source = rowStart + columnOffset;
										// Byte samples index the 16 bit channel tables here, so
										// those tables need an entry for every byte value present.
										Array.Copy(BitConverter.GetBytes(ImageUtilities.LuminanceUShort(red16[pixels8[source]], green16[pixels8[source + plane1Offset]], blue16[pixels8[source + plane2Offset]])), 0, output, dest, 2);
										dest += pixelStride;
									}
								}
								else
								{
									int step16 = pixelStride / 2;
									dest /= 2; // start index change from byte to short
									for (int oy = firstColumn; oy < endColumn; oy++)
									{
										int columnOffset = columnOffsets[oy];
										int source = rowStart + columnOffset;
										output16[dest] = ImageUtilities.LuminanceUShort(red16[pixels8[source]], green16[pixels8[source + plane1Offset]], blue16[pixels8[source + plane2Offset]]);
										dest += step16; // change from byte to short
									}
								}
							}
							return;


						case DrawType.RGB:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];

								for (int oy = firstColumn; oy < endColumn; oy++)
								{
									int columnOffset = columnOffsets[oy];
									int source = rowStart + columnOffset;
									output[dest] = red[pixels8[source]];
									output[dest + 1] = green[pixels8[source + plane1Offset]];
									output[dest + 2] = blue[pixels8[source + plane2Offset]];
									dest += pixelStride;
								}
							}
							return;


						case DrawType.BGR:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];

								for (int oy = firstColumn; oy < endColumn; oy++)
								{
									int columnOffset = columnOffsets[oy];
									int source = rowStart + columnOffset;
									output[dest] = blue[pixels8[source + plane2Offset]];
									output[dest + 1] = green[pixels8[source + plane1Offset]];
									output[dest + 2] = red[pixels8[source]];
									dest += pixelStride;
								}
							}
							return;
					}

					break;


				case DrawType.BGR:

					// For a BGR source, the sample at source is blue and the one at source +
					// plane2Offset is red. Every target below therefore swaps which plane feeds
					// the red and blue tables compared with the RGB source case.
					red = lut.GetModalityLutBytes();
					green = lut.GetVoiLutBytesOrDefault();
					blue = lut.GetPresentationLutBytes();

					switch (targetType)
					{

						case DrawType.BGR:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];

								for (int oy = firstColumn; oy < endColumn; oy++)
								{
									int columnOffset = columnOffsets[oy];
									int source = rowStart + columnOffset;
									// BGR to BGR keeps the stored order: byte 0 gets the blue
									// plane through the blue table.
									output[dest] = blue[pixels8[source]];
									output[dest + 1] = green[pixels8[source + plane1Offset]];
									output[dest + 2] = red[pixels8[source + plane2Offset]];
									dest += pixelStride;
								}
							}
							return;

						case DrawType.RGB:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];

								for (int oy = firstColumn; oy < endColumn; oy++)
								{
									int columnOffset = columnOffsets[oy];
									int source = rowStart + columnOffset;
									// BGR to RGB sends the plane at plane2Offset to byte 0 as red
									// and the plane at source to byte 2 as blue.
									output[dest] = red[pixels8[source + plane2Offset]];
									output[dest + 1] = green[pixels8[source + plane1Offset]];
									output[dest + 2] = blue[pixels8[source]];
									dest += pixelStride;
								}
							}
							return;

						case DrawType.MONO8:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];

								for (int oy = firstColumn; oy < endColumn; oy++)
								{
									int columnOffset = columnOffsets[oy];
									int source = rowStart + columnOffset;
									// Arguments are passed in red, green, blue order, so the plane
									// at plane2Offset goes first.
									output[dest] = ImageUtilities.LuminanceByte(pixels8[source + plane2Offset], pixels8[source + plane1Offset], pixels8[source]);
									dest += pixelStride;
								}
							}
							return;

						case DrawType.MONO16:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];

								if (output != null)
								{
									for (int oy = firstColumn; oy < endColumn; oy++)
									{
										int columnOffset = columnOffsets[oy];
										int source = rowStart + columnOffset;
										// The same swap applies for 16 bit grey: the red16 table
										// reads the plane at plane2Offset and blue16 reads the
										// plane at source.
										Array.Copy(BitConverter.GetBytes(ImageUtilities.LuminanceUShort(red16[pixels8[source + plane2Offset]], green16[pixels8[source + plane1Offset]], blue16[pixels8[source]])), 0, output, dest, 2);
										dest += pixelStride;
									}
								}
								else
								{
									int step16 = pixelStride / 2;
									dest /= 2; // start index change from byte to short
									for (int oy = firstColumn; oy < endColumn; oy++)
									{
										int columnOffset = columnOffsets[oy];
										int source = rowStart + columnOffset;
										output16[dest] = ImageUtilities.LuminanceUShort(red16[pixels8[source + plane2Offset]], green16[pixels8[source + plane1Offset]], blue16[pixels8[source]]);
										dest += step16;
									}
								}
							}
							return;
					}

					break;


				// Palette sources use each stored value as a table index. Grey targets use grey8
				// or grey16, and colour targets look up the same value in three separate channel
				// tables.
				case DrawType.PALETTE8:

					switch (targetType)
					{
						case DrawType.PALETTE8:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];
								for (int oy = firstColumn; oy < endColumn; oy++)
								{
									int columnOffset = columnOffsets[oy];
									int source = rowStart + columnOffset;
									output[dest] = grey8[pixels8[source]];
									dest += pixelStride;
								}
							}
							return;

						case DrawType.MONO8:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];
								for (int oy = firstColumn; oy < endColumn; oy++)
								{
									int columnOffset = columnOffsets[oy];
									int source = rowStart + columnOffset;
									output[dest] = grey8[pixels8[source]];
									dest += pixelStride;
								}
							}
							return;

						case DrawType.MONO16:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];

								if (output != null)
								{
									for (int oy = firstColumn; oy < endColumn; oy++)
									{
										int columnOffset = columnOffsets[oy];
										int source = rowStart + columnOffset;
										// The palette index is looked up in the 16 bit grey table
										// and stored as two bytes.
										Array.Copy(BitConverter.GetBytes(grey16[pixels8[source]]), 0, output, dest, 2);
										dest += pixelStride;
									}
								}
								else
								{
									int step16 = pixelStride / 2;
									dest /= 2; // start index change from byte to short
									for (int oy = firstColumn; oy < endColumn; oy++)
									{
										int columnOffset = columnOffsets[oy];
										int source = rowStart + columnOffset;
										output16[dest] = grey16[pixels8[source]];
										dest += step16;
									}
								}
							}
							return;


						case DrawType.BGR:
							{
								for (int ox = firstRow; ox < endRow; ox++)
								{
									int dest = outputOffset + rowStride * ox;
									int rowStart = rowOffsets[ox];
									for (int oy = firstColumn; oy < endColumn; oy++)
									{
										int columnOffset = columnOffsets[oy];
										int source = rowStart + columnOffset;
										// Each channel looks up the same palette index in its own
										// table, and BGR writes blue first.
										output[dest] = blue8[pixels8[source]];
										output[dest + 1] = green8[pixels8[source]];
										output[dest + 2] = red8[pixels8[source]];
										dest += pixelStride;
									}
								}
								return;
							}


						case DrawType.RGB:
							{
								for (int ox = firstRow; ox < endRow; ox++)
								{
									int dest = outputOffset + rowStride * ox;
									int rowStart = rowOffsets[ox];
									for (int oy = firstColumn; oy < endColumn; oy++)
									{
										int columnOffset = columnOffsets[oy];
										int source = rowStart + columnOffset;
										output[dest] = red8[pixels8[source]];
										output[dest + 1] = green8[pixels8[source]];
										output[dest + 2] = blue8[pixels8[source]];
										dest += pixelStride;
									}
								}
								return;
							}
					}
					break;


				// The source holds 16 bit palette indices, so every table used below needs an
				// entry for each index that occurs in pixels16.
				case DrawType.PALETTE16:

					switch (targetType)
					{
						case DrawType.PALETTE8:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];
								for (int oy = firstColumn; oy < endColumn; oy++)
								{
									int columnOffset = columnOffsets[oy];
									int source = rowStart + columnOffset;
									output[dest] = grey8[pixels16[source]];
									dest += pixelStride;
								}
							}
							return;


						case DrawType.MONO8:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];
								for (int oy = firstColumn; oy < endColumn; oy++)
								{
									int columnOffset = columnOffsets[oy];
									int source = rowStart + columnOffset;
									output[dest] = grey8[pixels16[source]];
									dest += pixelStride;
								}
							}
							return;

						case DrawType.MONO16:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];

								if (output != null)
								{
									for (int oy = firstColumn; oy < endColumn; oy++)
									{
										int columnOffset = columnOffsets[oy];
										int source = rowStart + columnOffset;
										Array.Copy(BitConverter.GetBytes(grey16[pixels16[source]]), 0, output, dest, 2);
										dest += pixelStride;
									}
								}
								else
								{
									int step16 = pixelStride / 2;
									dest /= 2; // start index change from byte to short
									for (int oy = firstColumn; oy < endColumn; oy++)
									{
										int columnOffset = columnOffsets[oy];
										int source = rowStart + columnOffset;
										output16[dest] = grey16[pixels16[source]];
										dest += step16;
									}
								}
							}
							return;

						case DrawType.BGR:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];
								for (int oy = firstColumn; oy < endColumn; oy++)
								{
									int columnOffset = columnOffsets[oy];
									int source = rowStart + columnOffset;
									output[dest] = blue8[pixels16[source]];
									output[dest + 1] = green8[pixels16[source]];
									output[dest + 2] = red8[pixels16[source]];
									dest += pixelStride;
								}
							}
							return;

						case DrawType.RGB:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];
								for (int oy = firstColumn; oy < endColumn; oy++)
								{
									int columnOffset = columnOffsets[oy];
									int source = rowStart + columnOffset;
									output[dest] = red8[pixels16[source]];
									output[dest + 1] = green8[pixels16[source]];
									output[dest + 2] = blue8[pixels16[source]];
									dest += pixelStride;
								}
							}
							return;
					}

					break;


				// YBR and YBR_ICT share one conversion. Grey targets use only the luma sample at
				// source through the grey tables and ignore both chroma planes.
				case DrawType.YBR:
				case DrawType.YBR_ICT:

					switch (targetType)
					{
						case DrawType.MONO8:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];

								for (int oy = firstColumn; oy < endColumn; oy++)
								{
									int columnOffset = columnOffsets[oy];
									int source = rowStart + columnOffset;
									output[dest] = grey8[pixels8[source]];
									dest += pixelStride;
								}
							}
							return;


						case DrawType.PALETTE8:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];

								for (int oy = firstColumn; oy < endColumn; oy++)
								{
									int columnOffset = columnOffsets[oy];
									int source = rowStart + columnOffset;
									output[dest] = grey8[pixels8[source]];
									dest += pixelStride;
								}
							}
							return;

						case DrawType.MONO16:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];

								if (output != null)
								{
									for (int oy = firstColumn; oy < endColumn; oy++)
									{
										int columnOffset = columnOffsets[oy];
										int source = rowStart + columnOffset;
										// Luma only, widened through grey16.
										Array.Copy(BitConverter.GetBytes(grey16[pixels8[source]]), 0, output, dest, 2);
										dest += pixelStride;
									}
								}
								else
								{
									int step16 = pixelStride / 2;
									dest /= 2; // start index change from byte to short
									for (int oy = firstColumn; oy < endColumn; oy++)
									{
										int columnOffset = columnOffsets[oy];
										int source = rowStart + columnOffset;
										output16[dest] = grey16[pixels8[source]];
										dest += step16;
									}
								}
							}
							return;


						case DrawType.BGR:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];
								for (int oy = firstColumn; oy < endColumn; oy++)
								{
									int columnOffset = columnOffsets[oy];
									int source = rowStart + columnOffset;
									// Both chroma samples are centred by subtracting 128, then
									// converted with integer coefficients scaled by 1000, using
									// truncating division. For example, Y 100, Cb 128 and Cr 228
									// give temp1 0 and temp2 100, so red is 100 + 140 = 240, green
									// is 100 - 0 - 71 = 29 and blue is 100. Each result goes
									// through ImageUtilities.ClampToByte before it is stored.
									int temp1 = pixels8[source + plane1Offset] - 128;
									int temp2 = pixels8[source + plane2Offset] - 128;
									int temp3 = pixels8[source];
									output[dest] = ImageUtilities.ClampToByte(temp3 + (1772 * temp1) / 1000); // blue
									output[dest + 1] = ImageUtilities.ClampToByte(temp3 - (344 * temp1) / 1000 - (714 * temp2) / 1000); //green
									output[dest + 2] = ImageUtilities.ClampToByte(temp3 + (temp2 * 1402) / 1000); //red
									dest += pixelStride;
								}
							}
							return;


						case DrawType.RGB:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];
								for (int oy = firstColumn; oy < endColumn; oy++)
								{
									int columnOffset = columnOffsets[oy];
									int source = rowStart + columnOffset;
									int temp1 = pixels8[source + plane1Offset] - 128;
									int temp2 = pixels8[source + plane2Offset] - 128;
									int temp3 = pixels8[source];
									// These are the same formulas as the BGR case, with the red
									// and blue destination bytes exchanged.
									output[dest] = ImageUtilities.ClampToByte(temp3 + (temp2 * 1402) / 1000); // red
									output[dest + 1] = ImageUtilities.ClampToByte(temp3 - (344 * temp1) / 1000 - (714 * temp2) / 1000); //green
									output[dest + 2] = ImageUtilities.ClampToByte(temp3 + (1772 * temp1) / 1000); // blue
									dest += pixelStride;
								}
							}
							return;
					}

					break;

				// YBR_RCT uses a different integer transform from the scaled coefficients above.
				// Its grey targets again read only the first plane through the grey tables.
				case DrawType.YBR_RCT:


					switch (targetType)
					{
						case DrawType.MONO8:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];

								for (int oy = firstColumn; oy < endColumn; oy++)
								{
									int columnOffset = columnOffsets[oy];
									int source = rowStart + columnOffset;
									output[dest] = grey8[pixels8[source]];
									dest += pixelStride;
								}
							}
							return;


						case DrawType.PALETTE8:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];

								for (int oy = firstColumn; oy < endColumn; oy++)
								{
									int columnOffset = columnOffsets[oy];
									int source = rowStart + columnOffset;
									output[dest] = grey8[pixels8[source]];
									dest += pixelStride;
								}
							}
							return;

						case DrawType.MONO16:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];

								if (output != null)
								{
									for (int oy = firstColumn; oy < endColumn; oy++)
									{
										int columnOffset = columnOffsets[oy];
										int source = rowStart + columnOffset;
										Array.Copy(BitConverter.GetBytes(grey16[pixels8[source]]), 0, output, dest, 2);
										dest += pixelStride;
									}
								}
								else
								{
									int step16 = pixelStride / 2;
									dest /= 2; // start index change from byte to short
									for (int oy = firstColumn; oy < endColumn; oy++)
									{
										int columnOffset = columnOffsets[oy];
										int source = rowStart + columnOffset;
										output16[dest] = grey16[pixels8[source]];
										dest += step16;
									}
								}
							}
							return;

						case DrawType.BGR:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];
								for (int oy = firstColumn; oy < endColumn; oy++)
								{
									int columnOffset = columnOffsets[oy];
									int source = rowStart + columnOffset;
									// Green is computed and stored first, and blue and red are
									// then derived from the stored, already clamped green byte, so
									// this write order must stay. For example, Y 100, Cb 148 and
									// Cr 120 give cb 20 and cr -8. Then (20 - 8) / 4 = 3, so green
									// is 97, blue 117 and red 89.
									int cb = pixels8[source + plane1Offset] - 128;
									int cr = pixels8[source + plane2Offset] - 128;
									output[dest + 1] = ImageUtilities.ClampToByte(pixels8[source] - (cb + cr) / 4); // green
									output[dest] = ImageUtilities.ClampToByte(cb + output[dest + 1]); // blue
									output[dest + 2] = ImageUtilities.ClampToByte(cr + output[dest + 1]); // red
									dest += pixelStride;
								}
							}
							return;

						case DrawType.RGB:

							for (int ox = firstRow; ox < endRow; ox++)
							{
								int dest = outputOffset + rowStride * ox;
								int rowStart = rowOffsets[ox];
								for (int oy = firstColumn; oy < endColumn; oy++)
								{
									int columnOffset = columnOffsets[oy];
									int source = rowStart + columnOffset;
									int cb = pixels8[source + plane1Offset] - 128;
									int cr = pixels8[source + plane2Offset] - 128;
									// These are the same steps as the BGR case; only the bytes
									// receiving blue and red are swapped.
									output[dest + 1] = ImageUtilities.ClampToByte(pixels8[source] - (cb + cr) / 4); // green
									output[dest + 2] = ImageUtilities.ClampToByte(cb + output[dest + 1]); // blue
									output[dest] = ImageUtilities.ClampToByte(cr + output[dest + 1]); // red
									dest += pixelStride;
								}
							}
							return;
					}

					break;


				case DrawType.UNCHANGED:


					// UNCHANGED copies samplesPerPixel raw bytes per pixel with no lookup. Sample
					// k is read at source + plane1Offset * k, so plane1Offset is the distance
					// between samples of one pixel. Any target other than UNCHANGED writes
					// nothing.
					if (targetType == DrawType.UNCHANGED)
					{
						for (int ox = firstRow; ox < endRow; ox++)
						{
							int dest = outputOffset + rowStride * ox;
							int rowStart = rowOffsets[ox];

							for (int oy = firstColumn; oy < endColumn; oy++)
							{
								int columnOffset = columnOffsets[oy];
								int source = rowStart + columnOffset;

								for (int sample = 0; sample < samplesPerPixel; sample++)
								{
									// Destination samples are packed in consecutive bytes from
									// dest, whatever the source spacing.
									output[dest + sample] = pixels8[source + plane1Offset * sample];
								}

								dest += pixelStride;
							}
						}
					}

					break;
			}
		}
	}

	#endregion

}
