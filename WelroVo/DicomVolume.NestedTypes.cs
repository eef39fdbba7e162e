/*
 * Holds the small nested types of a DICOM volume: a flag enum, two value records, a stride
 * sampler, and Slice, which reads one frame's geometry and pixels from a DicomImage. Constructing
 * a Slice runs LoadFromImage, which fills size, position, orientation and spacing, derives the
 * plane normal and its Score, then takes that frame's pixel array. Score orders slices through
 * CompareTo and drives Interpolate, which places a shallow copy at a new Score along another
 * slice's normal. Downsample shrinks the pixels and dimensions in place.
 */
using System;
using System.Drawing;

namespace WelroVo
{
    public partial class DicomVolume
    {
		[Flags]
		internal enum ImageFlags
		{
			Alpha = 1,
			Beta = 4,
			Gamma = 8,
			Delta = 16
		}

		internal struct ColorEntry
		{
			public byte Red;
			public byte Green;
			public byte Blue;
			public byte Alpha;
			public ushort Index;
		}

		internal struct RunRange
		{
			public int Row;
			public int Column;
		}

		private sealed class Sampler
		{
			public int Step;

			public Sampler()
			{
			}

			/// <summary>
			/// True when index is a multiple of Step, so Step 3 picks 0, 3, 6 and index 0 always
			/// passes; Step 0 throws DivideByZeroException.
			/// </summary>
			internal bool IsSampled(Slice slice, int index)
			{
				return index % Step == 0;
			}
		}

		internal partial class Slice : IComparable<Slice>
		{
			public int PixelRepresentation
			{
				get
				{
					return pixelRepresentation;
				}
				set
				{
					pixelRepresentation = value;
				}
			}

			/// <summary>
			/// Width is stored in the field named height and Height in depth, so code reading those
			/// fields directly gets these values.
			/// </summary>
			public int Width
			{
				get
				{
					return height;
				}
				set
				{
					height = value;
				}
			}

			public int Height
			{
				get
				{
					return depth;
				}
				set
				{
					depth = value;
				}
			}

			public float[] ImagePosition
			{
				get
				{
					return imagePosition;
				}
				set
				{
					imagePosition = value;
				}
			}

			public float[] RowDirection
			{
				get
				{
					return rowDirection;
				}
				set
				{
					rowDirection = value;
				}
			}

			public float[] ColumnDirection
			{
				get
				{
					return columnDirection;
				}
				set
				{
					columnDirection = value;
				}
			}

			public float ColumnSpacing
			{
				get
				{
					return columnSpacing;
				}
				set
				{
					columnSpacing = value;
				}
			}

			/// <summary>
			/// RowSpacing is stored in the field named maxValue.
			/// </summary>
			public float RowSpacing
			{
				get
				{
					return maxValue;
				}
				set
				{
					maxValue = value;
				}
			}

			/// <summary>
			/// Throws unless the pixel array holds ushort samples, so callers must match the stored
			/// bit depth.
			/// </summary>
			public ushort[] UShortPixels
			{
				get
				{
					if (pixelData is ushort[])
					{
						return pixelData as ushort[];
					}
					throw new Exception("Wrong pixel depth");
				}
			}

			public byte[] BytePixels
			{
				get
				{
					if (pixelData is byte[])
					{
						return pixelData as byte[];
					}
					throw new Exception("Wrong pixel depth");
				}
			}

			/// <summary>
			/// FrameIndex is 1-based: frame 0 of a multi-frame image gives 1, and a single-frame
			/// image always gives 1.
			/// </summary>
			public Slice(DicomImage image, bool multiFrame, int frame)
			{
				Image = image;
				FrameIndex = multiFrame ? frame + 1 : 1;
				LoadFromImage(image, multiFrame, frame);
			}

			public Slice Interpolate(Slice other, float position)
			{
				// A shallow copy that shares pixelData, the direction arrays and levels with this
				// slice; only ImagePosition gets a fresh array below.
				Slice result = MemberwiseClone() as Slice;
				result.Score = position;
				result.ImagePosition = new float[3];
				for (int i = 0; i < 3; i++)
				{
					// Moves along other's normal by the Score difference, e.g. other at z 10 with
					// Score 10 and normal (0,0,1), position 12.5 gives z 12.5.
					result.ImagePosition[i] = other.ImagePosition[i] + (position - other.Score) * other.levels[i];
				}
				return result;
			}

			/// <summary>
			/// Keeps the top-left pixel of each factor-by-factor block and drops leftover edge rows
			/// and columns, e.g. width 512 with factor 3 gives 170 columns at triple spacing.
			/// </summary>
			public void Downsample(int factor)
			{
				if (pixelData is ushort[])
				{
					ushort[] newPixels = new ushort[Width / factor * (Height / factor)];
					for (int row = 0; row < Height / factor * factor; row += factor)
					{
						int target = row / factor * (Width / factor);
						// Reads use the old Width, so the size updates below must come after both
						// loops.
						int source = row * Width;
						for (int column = 0; column < Width / factor * factor; column += factor)
						{
							newPixels[target++] = UShortPixels[source];
							source += factor;
						}
					}
					pixelData = newPixels;
				}
				else if (pixelData is byte[])
				{
					byte[] newPixels = new byte[Width / factor * (Height / factor)];
					for (int row = 0; row < Height / factor * factor; row += factor)
					{
						int target = row / factor * (Width / factor);
						int source = row * Width;
						for (int column = 0; column < Width / factor * factor; column += factor)
						{
							newPixels[target++] = BytePixels[source];
							source += factor;
						}
					}
					pixelData = newPixels;
				}
				Height /= factor;
				Width /= factor;
				ColumnSpacing *= factor;
				RowSpacing *= factor;
			}

			private void LoadFromImage(DicomImage image, bool multiFrame, int frame)
			{
				DicomDataSet dataSet = image.DataSet;
				Index = (ushort)image[Enums.Keyword.BitsStored].Value;
				PixelRepresentation = image.PixelRepresentation;
				Width = image.Size.Width;
				Height = image.Size.Height;

				// Multi-frame images keep geometry in per-frame functional groups addressed by a
				// 1-based frame number; single-frame images keep it in the top-level data set.
				DicomDataSet positionSet = multiFrame ? dataSet.FunctionalGroupDataSet(Enums.Keyword.PlanePositionSequence, frame + 1) : dataSet;
				DicomDataSet orientationSet = multiFrame ? dataSet.FunctionalGroupDataSet(Enums.Keyword.PlaneOrientationSequence, frame + 1) : dataSet;
				DicomDataSet measuresSet = multiFrame ? dataSet.FunctionalGroupDataSet(Enums.Keyword.PixelMeasuresSequence, frame + 1) : dataSet;
				if (positionSet == null || orientationSet == null || measuresSet == null)
				{
					throw new DicomException(531);
				}

				string[] position = (string[])positionSet[Enums.Keyword.ImagePositionPatient].Value;
				if (position == null)
				{
					throw new DicomException(531);
				}
				ImagePosition = new float[3];
				ImagePosition[0] = global::DicomUtilities.ParseFloat(position[0]);
				ImagePosition[1] = global::DicomUtilities.ParseFloat(position[1]);
				ImagePosition[2] = global::DicomUtilities.ParseFloat(position[2]);

				// Six direction cosines: the first three are the row direction, the last three the
				// column direction.
				string[] orientation = (string[])orientationSet[Enums.Keyword.ImageOrientationPatient].Value;
				if (orientation == null)
				{
					throw new DicomException(531);
				}
				RowDirection = new float[3];
				RowDirection[0] = global::DicomUtilities.ParseFloat(orientation[0]);
				RowDirection[1] = global::DicomUtilities.ParseFloat(orientation[1]);
				RowDirection[2] = global::DicomUtilities.ParseFloat(orientation[2]);
				ColumnDirection = new float[3];
				ColumnDirection[0] = global::DicomUtilities.ParseFloat(orientation[3]);
				ColumnDirection[1] = global::DicomUtilities.ParseFloat(orientation[4]);
				ColumnDirection[2] = global::DicomUtilities.ParseFloat(orientation[5]);

				string[] spacing = (string[])measuresSet[Enums.Keyword.PixelSpacing].Value;
				if (spacing == null)
				{
					throw new DicomException(531);
				}
				RowSpacing = global::DicomUtilities.ParseFloat(spacing[0]);
				ColumnSpacing = global::DicomUtilities.ParseFloat(spacing[1]);

				// levels is the cross product of row and column directions, the slice normal; row
				// (1,0,0) and column (0,1,0) give (0,0,1).
				levels = new float[3];
				for (int i = 0; i < 3; i++)
				{
					int next = (i + 1) % 3;
					int last = (i + 2) % 3;
					levels[i] = RowDirection[next] * ColumnDirection[last] - RowDirection[last] * ColumnDirection[next];
				}
				// Score is the position projected onto the normal, so for an axial slice it equals
				// the z coordinate.
				for (int i = 0; i < 3; i++)
				{
					Score += levels[i] * ImagePosition[i];
				}

				// Takes only this frame's entry of RawPixels; an entry that is not an Array leaves
				// pixelData null.
				pixelData = image.RawPixels.GetValue(multiFrame ? frame : 0) as Array;
			}

			public int CompareTo(Slice other)
			{
				// Orders slices by ascending Score along the normal; a NaN Score makes Math.Sign
				// throw ArithmeticException.
				return Math.Sign(Score - other.Score);
			}
		}
	}
}
