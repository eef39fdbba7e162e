/*
 * Rebuilds the VOI LUT sequence into full-range tables indexed by stored value, tells whether a
 * grayscale softcopy presentation state refers to an image, adds directory records with an
 * optional icon, and works out pixel spacing. RebuildVoiLut reads the VOILUTSequence items and
 * stores the rebuilt collection back under (0028,3010). The five-argument AddToDirectory builds
 * the records through the data-set overload, then attaches an icon to the record for the requested
 * level. TryGetPixelSpacing tries ultrasound regions first, then a fixed order of spacing
 * attributes, and finally falls back to 1 by 1 "Pixels".
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using WelroVo.Enums;

namespace WelroVo
{
	public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
	{
		#region Manage the Non-Image Voxel LUT information

		// Create a Normalized LUT available.
		private void RebuildVoiLut(int bits, float rescaleSlope, float rescaleIntercept)
		{
			DicomDataSetCollection sequence;
			DicomDataSetCollection dataCollection;
			int numElements;
			IEnumerator<DicomDataSet> voiLut;
			// Without a VOI LUT sequence the method returns and adds nothing.
			sequence = this[Keyword.VOILUTSequence].Value as DicomDataSetCollection;
			if (sequence == null)
			{
				return;
			}
			dataCollection = new DicomDataSetCollection();
			// One output entry per possible stored value, so 12 bits gives 4096 entries.
			numElements = 1 << bits;
			voiLut = sequence.GetEnumerator();

			try
			{
				while (voiLut.MoveNext())
				{
					DicomDataSet d;

					d = voiLut.Current;
					if (d == null)
					{
						// A null item stops the loop; tables already built are still stored.
						break;
					}
					ushort[] us0;
					// The clone keeps the item's other attributes; the rebuilt descriptor and data
					// are added to it below.
					DicomDataSet lut = d.Clone(true) as DicomDataSet;
					DicomAttribute attrLutDesc = d[Keyword.LUTDescriptor];
					DicomAttribute attrlLutData = d[Keyword.LUTData];
					if (!attrLutDesc.Exists || !attrlLutData.Exists)
					{
						// An item missing its descriptor or data ends the loop, so later items are
						// dropped.
						break;
					}
					ushort[] descrip = attrLutDesc.Value as ushort[];
					us0 = DicomUtilities.AllocateUShorts(3);
					ushort[] lutData = DicomUtilities.AllocateUShorts(numElements);
					ushort[] voiLutData = attrlLutData.Value as ushort[];
					// The second descriptor value is the first input value the source table maps;
					// it shifts each index down.
					ushort First = descrip[1];
					int i = 0;

					while (i < numElements)
					{
						int voi_idx;
						// The +0.5 then integer cast rounds non-negative results. For example, i =
						// 1000, intercept -1024, slope 1 and First 0 give 2024.5, which becomes
						// index 2024.
						voi_idx = (int)((i - (float)rescaleIntercept) / rescaleSlope + 0.5) - First;
						// Indices below the table clamp to its first entry, and those past the end
						// clamp to its last entry.
						if (voi_idx < 0)
						{
							voi_idx = 0;
						}
						if (voi_idx >= voiLutData.Length)
						{
							voi_idx = voiLutData.Length - 1;
						}
						lutData[i] = voiLutData[voi_idx];
						i++;
					}
					// The new descriptor holds the entry count and keeps the source's third value;
					// us0[1] is not set here.
					us0[0] = (ushort)numElements;
					us0[2] = descrip[2];

					lut.Add(Keyword.LUTDescriptor, us0);
					lut.Add(Keyword.LUTData, lutData);
					dataCollection.Add(lut);
				}
			}
			finally
			{
				// The enumerator is disposed even if building a table throws.
				if (voiLut != null)
				{
					voiLut.Dispose();
				}
			}
			// VOI LUT Sequence
			Add(0x0028, 0x3010, dataCollection);
		}
		#endregion

		#region Manage directory items

        /// <summary>
        /// Determines whether this instance is presentation state for the specified image.
        /// </summary>
        /// <param name="Image">The image.</param>
        /// <returns>
        /// 	<c>true</c> if presentation state; otherwise, <c>false</c>.
        /// </returns>
		public bool IsPresentationStateFor(DicomImage Image)
		{
			// Only grayscale softcopy presentation state instances can match.
			if (SOPClass != (string)DicomUIDs.SOPClasses.GrayscaleSoftcopyPresentationState)
			{
				return false;
			}
			// Matches when the image finds a data set through this state's
			// ReferencedSeriesSequence.
			return Image.ResolveDataSet(this.LookupAttribute(Keyword.ReferencedSeriesSequence), false) != null;
		}

        /// <summary>
        /// Determines whether this instance is the presentation state for the specified image.
        /// </summary>
        /// <param name="Image">The image.</param>
        /// <param name="Frame">The frame.</param>
        /// <returns>
        /// 	<c>true</c> if presentation state; otherwise, <c>false</c>.
        /// </returns>
		public bool IsPresentationStateFor(DicomImage Image, int Frame)
		{
			if (SOPClass != (string)DicomUIDs.SOPClasses.GrayscaleSoftcopyPresentationState)
			{
				return false;
			}
			// Same test as above, but resolved for one frame.
			return Image.ResolveDataSet(this.LookupAttribute(Keyword.ReferencedSeriesSequence), Frame, false) != null;
		}

        /// <summary>
        /// Adds the DICOM data set to the directory.
        /// </summary>
        /// <param name="Image">The image.</param>
        /// <param name="Path">The path.</param>
        /// <param name="TransferSyntax">The transfer syntax.</param>
        /// <param name="IconSize">Size of the icon.</param>
        /// <returns></returns>
		public DicomDataSetCollection AddToDirectory(DicomImage Image, string Path,
			string TransferSyntax, short IconSize)
		{
			// Defaults to the IMAGE query level.
			return AddToDirectory(Image, Path, TransferSyntax, IconSize, Enums.QueryLevel.IMAGE);
		}

		//Summary:
		//    Adds this DicomDataSet to a directory record.
		// Arguments:
		// Image:      DicomImage to take any necessary information a record created
		//             from DicomImage. Path:       Relative path of where the DICOM file will be placed.
		// TransferSyntax: Transfer syntax of the image and any subsequent references.
		// IconSize:   Size of the icon image. No icon is created if this value is less than
		//             or equal to 0.
		// Level:      Level at which to create the information.
		public DicomDataSetCollection AddToDirectory(DicomImage Image, string Path, string TransferSyntax,
            short IconSize, Enums.QueryLevel Level)
		{
			int samples;
			float matrix;
			DicomDataSetCollection iconDataCollection;
			DicomImage iconImage;
			DicomDataSetCollection R;

			// The records are built first; the icon steps below only add to them, and they return
			// unchanged when no icon is made.
			R = AddToDirectory(Image.DataSet, Path, TransferSyntax);
			if (IconSize <= 0)
			{
				return R;
			}
			if (Image.DataSet.Pixels == null)
			{
				return R;
			}
			// Zoom factor that fits the image into an IconSize by IconSize square.
			matrix = DicomGlobal.Zoom(Image.Matrix(new Size((int)IconSize, (int)IconSize)));
			samples = 1;
			// A positive "AllowColourIcons" registry value makes monochrome images produce
			// 3-sample icons; otherwise icons have 1 sample.
			int imageMax = DicomGlobal.GetRegWord("AllowColourIcons", 0);
			if (imageMax > 0 && IsMonochrome())
			{
				samples = 3;
			}
			// The icon is rendered at 8 bits per sample.
			iconImage = Image.PrinterImage(8, samples, false, matrix, Rectangle.Empty, true);
			iconDataCollection = new DicomDataSetCollection();
			iconDataCollection.Add(iconImage.DataSet);
			// The icon goes on the record at position Level minus 1 in the returned collection.
			R[(int)Level - 1].Add(Keyword.IconImageSequence,
				iconDataCollection);
			return R;
		}

		internal bool TryGetPixelSpacing(out float spacingX, out float spacingY, out string unitName, RectangleF area, int frame)
		{
			// Outputs start at zero and empty so every return path leaves them assigned.
			spacingX = 0;
			spacingY = 0;
			unitName = "";
			DicomAttribute attributeSequenceUltrasoundRegion =
				this.LookupAttribute(Keyword.SequenceOfUltrasoundRegions);
			if (attributeSequenceUltrasoundRegion.ExistsWithValue)
			{
				float[] units;
				string[] unitNames;
				ushort u;
				ushort v;
				ushort unit;
				IEnumerator<DicomDataSet> regions;

				// Regions are checked in order, and the first one that contains the area and has a
				// usable unit and non-zero delta wins.
				regions = attributeSequenceUltrasoundRegion.GetItems().GetEnumerator();
				try
				{
					while (regions.MoveNext())
					{
						DicomDataSet region;
						Rectangle regionRect;
						region = regions.Current;
						// create the rectangle
						regionRect = Rectangle.FromLTRB(region.LookupAttribute(Keyword.RegionLocationMinX0).GetInt32Value(),
							region.LookupAttribute(Keyword.RegionLocationMinY0).GetInt32Value(),
							region.LookupAttribute(Keyword.RegionLocationMaxX1).GetInt32Value(),
							region.LookupAttribute(Keyword.RegionLocationMaxY1).GetInt32Value());
						// Both rectangles are normalized, and the region must hold the whole area
						// after truncation to integers.
						regionRect = DicomUtilities.Normalize(regionRect);
						if (!(regionRect.Contains(Rectangle.Truncate(DicomUtilities.Normalize(area)))))
						{
							continue;
						}
						u = region[Keyword.PhysicalUnitsXDirection].GetUInt16Value();
						v = region[Keyword.PhysicalUnitsYDirection].GetUInt16Value();
						// units MUST be the same, unless the area lies along one axis
						if ((u != v) && (area.Width != 0) && (area.Height != 0))
						{
							continue;
						}
						// A zero-width, vertical area uses the Y unit; otherwise the X unit is
						// used.
						unit = (area.Width == 0) ? v : u;
						// Unit codes outside 1 to 12 have no entry below, so the region is
						// skipped.
						if ((unit < 1) || (unit > 12))
						{
							continue;
						}
						// Code 3 scales the delta by 10 and reports "mm"; a delta of 0.05 gives
						// 0.5 mm.
						units = new float[] {1, 1, 1, 10, 1, 1, 1, 1, 1, 1, 1, 1, 1};
						unitNames = new string[] {"error", "Percent", "dB", "mm",
											 "seconds", "hertz(seconds-1)","dB/seconds", "cm/sec",
											 "cm2", "cm2/sec", "cm3", "cm3/sec", "degrees"};
						spacingX = (float)Math.Abs(region.LookupAttribute(Keyword.PhysicalDeltaX).GetFirstDouble() * units[unit]);
						spacingY = (float)Math.Abs(region.LookupAttribute(Keyword.PhysicalDeltaY).GetFirstDouble() * units[unit]);
						// A region with both deltas zero does not end the search.
						if ((spacingX != 0) || (spacingY != 0))
						{
							unitName = unitNames[unit];
							return true;
						}
					}
				}
				finally
				{
					if (regions != null)
					{
						regions.Dispose();
					}
				}
			}

			// Fallback order is PixelSpacing, ImagerPixelSpacing, ImagePlanePixelSpacing, then the
			// frame's PixelMeasuresSequence; each later source is read only while spacingY is
			// still 0.
			DicomAttribute attributeImagerPixelSpacing = this.LookupAttribute(Keyword.ImagerPixelSpacing);
			DicomAttribute attributePixelSpacing = this.LookupAttribute(Keyword.PixelSpacing);
			DicomAttribute attributeImagePlanePixelSpacing = this.LookupAttribute(Keyword.ImagePlanePixelSpacing);
			DicomAttribute attributePixelMeasSequencePixelSpacing =
				FindAttribute(Keyword.PixelMeasuresSequence, Keyword.PixelSpacing,
			frame);
			if (attributePixelSpacing.ExistsWithValue && attributePixelSpacing.ToString() != "")
			{
				// Value 1 is the row (Y) spacing and value 2 the column (X) spacing, so "0.3\0.2"
				// gives Y 0.3 and X 0.2.
				spacingY = DicomUtilities.ParseFloat(attributePixelSpacing.GetValueAt(1));
				spacingX = DicomUtilities.ParseFloat(attributePixelSpacing.GetValueAt(2));
				unitName = "mm";
			}
			if (spacingY == 0 && attributeImagerPixelSpacing.ExistsWithValue && attributeImagerPixelSpacing.ToString() != "")
			{
				spacingY = DicomUtilities.ParseFloat(attributeImagerPixelSpacing.GetValueAt(1));
				spacingX = DicomUtilities.ParseFloat(attributeImagerPixelSpacing.GetValueAt(2));
				unitName = "mm at Imager";
			}
			if (spacingY == 0 && attributeImagePlanePixelSpacing.ExistsWithValue && attributeImagePlanePixelSpacing.ToString() != "")
			{
				spacingY = DicomUtilities.ParseFloat(attributeImagePlanePixelSpacing.GetValueAt(1));
				spacingX = DicomUtilities.ParseFloat(attributeImagePlanePixelSpacing.GetValueAt(2));
				unitName = "mm at Imaging Plane";
			}
			if (spacingY == 0 && attributePixelMeasSequencePixelSpacing != null
				&& attributePixelMeasSequencePixelSpacing.ExistsWithValue
				&& attributePixelMeasSequencePixelSpacing.ToString() != "")
			{
				spacingY = DicomUtilities.ParseFloat(attributePixelMeasSequencePixelSpacing.GetValueAt(1));
				spacingX = DicomUtilities.ParseFloat(attributePixelMeasSequencePixelSpacing.GetValueAt(2));
				unitName = "mm";
			}
			// With no spacing found, callers get 1 by 1 "Pixels" and a false result.
			if (spacingY == 0)
			{
				spacingX = 1;
				spacingY = 1;
				unitName = "Pixels";
				return false;
			}
			// A lone value is used for both axes, so "0.5" gives 0.5 on X and Y.
			if (spacingX == 0)
			{
				spacingX = spacingY;
			}
			return true;
		}
		#endregion
	}
}
