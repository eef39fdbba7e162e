using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Media.Media3D;
using WelroVo.Enums;

namespace WelroVo
{
	/// <summary>
	/// A DICOM dataset
	/// </summary>
	public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
	{
		/// <summary>
		/// Rebuilds every VOI LUT item so it covers all 2^bits stored values directly, then
		/// replaces the sequence with the rebuilt items. Does nothing when the sequence is absent.
		/// </summary>
		private void BuildVoiLut(int bits, float slope, float intercept) {
			DicomDataSetCollection set = new DicomDataSetCollection();
			// One entry per stored value; bits 16 gives 65536 entries.
			int aglut = 1 << bits;
			
			var dds = (this[Keyword.VOILUTSequence].Value as DicomDataSetCollection);
			if (dds == null) return;
			foreach (var ds in dds) {
				// A null item or one without descriptor or data stops the whole loop; items after
				// it are dropped from the rebuilt sequence.
				if (ds == null)
					break;
				DicomDataSet ds2 = ds.Clone(true) as DicomDataSet;
				var ld = ds[Keyword.LUTDescriptor];
				var ldd = ds[Keyword.LUTData];
				if (!ld.Exists || !ldd.Exists)
					break;
				
				ushort[] ldOld = ld.Value as ushort[];
				ushort[] ldNew = BufferAllocator.e(3L);
				
				ushort[] ldDataOld = ldd.Value as ushort[];
				ushort[] ldDataNew = BufferAllocator.e(aglut);

				ushort ldOldOffset = ldOld[1];
				
				for (int i = 0; i < aglut; i++) {
					// Maps each output index back through the rescale (i - intercept) / slope,
					// rounded to nearest, then shifts by the old table's first mapped value so j
					// indexes the old LUT data. Example: slope 2, intercept -1024, offset 0 gives
					// i = 0 -> j = 512.
					int j = (int)((i - intercept) / slope + 0.5) - ldOldOffset;
					// Out-of-range indices are clamped to the first or last entry, so values
					// outside the old table repeat its end values.
					if (j < 0)
						j = 0;
					if (j >= ldDataOld.Length)
						j = ldDataOld.Length - 1;
					ldDataNew[i] = ldDataOld[j];
				}
				// The new table has one entry per possible stored value and keeps the old
				// bits-per-entry in element 2.
				ldNew[0] = (ushort)aglut;
				ldNew[2] = ldOld[2];
				ds2.Add(Keyword.LUTDescriptor, ldNew);
				ds2.Add(Keyword.LUTData, ldDataNew);
				set.Add(ds2);
			}
			
			// Items are rebuilt into a new collection and swapped in only after the loop.
			Add(Keyword.VOILUTSequence, set);
		}

		/// <summary>
		/// Returns true with physical spacing when an ultrasound region or a spacing attribute
		/// supplies it; otherwise returns false with 1 x 1 "Pixels".
		/// </summary>
		internal bool TryGetPixelSpacing(out float xSpacing, out float ySpacing, out string units, RectangleF region, int frame) {
			xSpacing = 0;
			ySpacing = 0;
			units = "";
			DicomAttribute regions = GetAttribute(Keyword.SequenceOfUltrasoundRegions);
			if (regions.ExistsWithValue) {
				foreach (DicomDataSet item in regions.ResolveSequence()) {
					Rectangle rect = Rectangle.FromLTRB(item.GetAttribute(Keyword.RegionLocationMinX0).FirstInt32(), 
					                                    item.GetAttribute(Keyword.RegionLocationMinY0).FirstInt32(), 
					                                    item.GetAttribute(Keyword.RegionLocationMaxX1).FirstInt32(), 
					                                    item.GetAttribute(Keyword.RegionLocationMaxY1).FirstInt32());
					rect = BufferAllocator.b(rect);
					// Only a region that fully contains the requested rectangle supplies spacing;
					// the first such region with usable values wins.
					if (!rect.Contains(Rectangle.Truncate(BufferAllocator.c(region))))
						continue;

					ushort unitsX = item[Keyword.PhysicalUnitsXDirection].FirstUInt16();
					ushort unitsY = item[Keyword.PhysicalUnitsYDirection].FirstUInt16();
					// Mixed X and Y units are accepted only when the requested rectangle is a
					// line, that is, has zero width or height.
					if (unitsX != unitsY && region.Width != 0 && region.Height != 0)
						continue;

					ushort unit = unitsX;
					// A zero-width (vertical) measurement takes its unit from the Y direction.
					if (region.Width == 0)
						unit = unitsY;
					// Units outside 1-12 index past the factor and name tables, so such regions
					// are skipped.
					if (unit < 1 || unit > 12)
						continue;

					// conversion factors to millimeters
					float[] factors = new float[] { 1,    // error
						1,    // Percent
						1,    // dB
						10,    // cm to mm
						1,    // seconds
						1,    // hertz(seconds-1)
						1,    // dB/seconds
						1,    // cm/sec
						1,    // cm2
						1,    // cm2/sec
						1,    // cm3
						1,    // cm3/sec
						1 };    // degrees
					string[] names = new string[] { "error",    // error
						"Percent",    // Percent
						"dB",    // dB
						"mm",    // cm, converted to mm
						"seconds",    // seconds
						"hertz(seconds-1)", // hertz(seconds-1)
						"dB/seconds", // dB/seconds
						"cm/sec", // cm/sec
						"cm2", // cm2
						"cm2/sec", // cm2/sec
						"cm3", //cm3
						"cm3/sec", // cm3/sec
						"degrees"};   //degrees
					// Only centimetres are rescaled, by 10, to millimetres; other units keep their
					// raw deltas.
					xSpacing = (float)Math.Abs(item.GetAttribute(Keyword.PhysicalDeltaX).GetDoubleValue() * factors[unit]);
					ySpacing = (float)Math.Abs(item.GetAttribute(Keyword.PhysicalDeltaY).GetDoubleValue() * factors[unit]);
					if (xSpacing == 0 && ySpacing == 0)
						continue;
					units = names[unit];
					return true;
				}
			}

			DicomAttribute pixelSpacing = GetAttribute(Keyword.PixelSpacing);
			DicomAttribute imagerSpacing = GetAttribute(Keyword.ImagerPixelSpacing);
			DicomAttribute planeSpacing = GetAttribute(Keyword.ImagePlanePixelSpacing);
			DicomAttribute calibration = GetAttribute(Keyword.PixelSpacingCalibrationType);
			DicomAttribute frameSpacing = FindAttribute(Keyword.PixelMeasuresSequence, Keyword.PixelSpacing, frame);
			bool projection = false;
			// The projection check runs only when a calibration type is present; it compares the
			// SOP class UID prefix against the given root.
			if (calibration.ExistsWithValue) {
				projection = GetAttribute(Keyword.SOPClassUID).ToString().Substring(0, 25) + "." == "1.2.840.10008.5.1.4.1.1.1.";
			}
			// Pixel Spacing is preferred, then Imager, then Imaging Plane spacing, then the
			// per-frame Pixel Measures value. Element 1 is the row spacing (Y) and element 2 the
			// column spacing (X).
			if (pixelSpacing.ExistsWithValue && pixelSpacing.ToString() != "" && (!projection || imagerSpacing.ExistsWithValue || imagerSpacing.ToString() == "")) {
				ySpacing = string.IsNullOrEmpty(pixelSpacing.GetValueAt(1)) ? 0 : BufferAllocator.h(pixelSpacing.GetValueAt(1));
				xSpacing = string.IsNullOrEmpty(pixelSpacing.GetValueAt(2)) ? 0 : BufferAllocator.h(pixelSpacing.GetValueAt(2));
				units = "mm";
			} else if (imagerSpacing.ExistsWithValue && imagerSpacing.ToString() != "") {
				ySpacing = string.IsNullOrEmpty(imagerSpacing.GetValueAt(1)) ? 0 : BufferAllocator.h(imagerSpacing.GetValueAt(1));
				xSpacing = string.IsNullOrEmpty(imagerSpacing.GetValueAt(2)) ? 0 : BufferAllocator.h(imagerSpacing.GetValueAt(2));
				units = "mm at Imager";
			} else if (planeSpacing.ExistsWithValue && planeSpacing.ToString() != "") {
				ySpacing = string.IsNullOrEmpty(planeSpacing.GetValueAt(1)) ? 0 : BufferAllocator.h(planeSpacing.GetValueAt(1));
				xSpacing = string.IsNullOrEmpty(planeSpacing.GetValueAt(2)) ? 0 : BufferAllocator.h(planeSpacing.GetValueAt(2));
				units = "mm at Imaging Plane";
			} else if (frameSpacing.ExistsWithValue && frameSpacing.ToString() != "") {
				ySpacing = string.IsNullOrEmpty(frameSpacing.GetValueAt(1)) ? 0 : BufferAllocator.h(frameSpacing.GetValueAt(1));
				xSpacing = string.IsNullOrEmpty(frameSpacing.GetValueAt(2)) ? 0 : BufferAllocator.h(frameSpacing.GetValueAt(2));
				units = "mm";
			} else {
				xSpacing = 1;
				ySpacing = 1;
				units = "Pixels";
				return false;
			}

			// Zero row spacing counts as no spacing; a missing column spacing is assumed square
			// and copied from the row spacing.
			if (ySpacing == 0) {
				xSpacing = 1;
				ySpacing = 1;
				units = "Pixels";
				return false;
			}
			if (xSpacing == 0)
				xSpacing = ySpacing;
			return true;
		}

		/// <summary>
		/// Gets a value indicating whether this instance contains a presentation state that can be used to present the given image.
		/// </summary>
		/// <returns>	<c>true</c> if this instance contains 1 or more presentation states that can be used to present the image, otherwise <c>false</c>.</returns>
		/// <param name="Image">The image the presentation state may be applied to</param>
		/// <remarks>
		/// It is necessary to use this method, rather than <see cref="WelroVo.DicomImage.FindPresentationState(params WelroVo.DicomDataSet[])"/> since several presentation state series can exist within a single dataset.
		/// </remarks>
		public bool IsPresentationStateFor(DicomImage Image) {
			if (SOPClass != DicomUIDs.SOPClasses.GrayscaleSoftcopyPresentationState)
				return false;
			
			return Image.FindFrameDataSet(GetAttribute(Keyword.ReferencedSeriesSequence), false) != null;
		}

		/// <summary>
		/// Gets a value indicating whether this instance contains a presentation state that can be used to present the given image and frame.
		/// </summary>
		/// <returns>	<c>true</c> if this instance contains 1 or more presentation states that can be used to present the image and frame, otherwise <c>false</c>.</returns>
		/// <param name="Image">The image the presentation state may be applied to.</param>
		/// <param name="Frame">The frame the presentation state may be applied to.</param>
		/// <remarks>
		/// It is necessary to use this method, rather than <see cref="WelroVo.DicomImage.FindPresentationState(params WelroVo.DicomDataSet[])"/> since several presentation state series can exist within a single dataset.
		/// </remarks>
		public bool IsPresentationStateFor(DicomImage Image, int Frame)
		{
			// Matches any SOP class under this prefix, while the single-argument overload requires
			// exactly the grayscale presentation state.
			if (!this.SOPClass.StartsWith("1.2.840.10008.5.1.4.1.1.11.")) {
				return false;
			}
			return Image.FindSequenceItem(GetAttribute(Keyword.ReferencedSeriesSequence), Frame, false) != null;
		}
		
		/// <summary>
		/// Writes position, spacing and orientation from three points: the first pixel, a point
		/// along the row and a point along the column.
		/// </summary>
		internal void SetImagePlane(Point3D origin, Point3D rowPoint, Point3D columnPoint)
		{
			Vector3D vectorx, vectory;
			
			Add(Keyword.ImagePositionPatient, GeometryConversions.ToFloatArray(origin));
			
			vectorx = rowPoint - origin;
			vectory = columnPoint - origin;
			
			// Pixel Spacing is stored as row spacing then column spacing, so the column vector's
			// length comes first.
			Add(Keyword.PixelSpacing, new double[] { vectory.Length, vectorx.Length });

			// Normalised only after spacing is taken, since normalising discards the lengths.
			vectorx.Normalize();
			vectory.Normalize();
			
			Add(Keyword.ImageOrientationPatient, Enumerable.Concat(GeometryConversions.ToFloatArray(vectorx), GeometryConversions.ToFloatArray(vectory)));
		}
		
		/// <summary>
		/// Moves top-level spacing, position and orientation into the functional groups for the
		/// 1-based frame, then trims the per-frame sequence to that frame alone.
		/// </summary>
		internal void SetFrameGeometry(int frame)
		{
			DicomDataSet ds1 = FunctionalGroupDataSet(Keyword.PixelMeasuresSequence, frame);

			// move pixel spacing
			if (ds1 != null && this[Keyword.PixelSpacing].ExistsWithValue) {
				ds1.Add(Keyword.PixelSpacing, this[Keyword.PixelSpacing].Value);
				Remove(Keyword.PixelSpacing);
			}

			DicomDataSet ds2 = FunctionalGroupDataSet(Keyword.PlanePositionSequence, frame);

			// move position
			if (ds2 != null && this[Keyword.ImagePositionPatient].ExistsWithValue) {
				ds2.Add(Keyword.ImagePositionPatient, this[Keyword.ImagePositionPatient].Value);
				Remove(Keyword.ImagePositionPatient);
			}

			DicomDataSet ds3 = FunctionalGroupDataSet(Keyword.PlaneOrientationSequence, frame);

			// move orientation
			if (ds3 != null && this[Keyword.ImageOrientationPatient].ExistsWithValue) {
				ds3.Add(Keyword.ImageOrientationPatient, this[Keyword.ImageOrientationPatient].Value);
				Remove(Keyword.ImageOrientationPatient);
			}

			if (!this[Keyword.PerFrameFunctionalGroupsSequence].ExistsWithValue)
				return;

			DicomDataSetCollection dcoll = this[Keyword.PerFrameFunctionalGroupsSequence].Value as DicomDataSetCollection;
			// Frame is 1-based; a frame beyond the item count leaves the sequence unchanged.
			if (dcoll.Count < frame)
				return;

			DicomDataSetCollection single = new DicomDataSetCollection();
			single.Add(dcoll[frame - 1]);
			Add(Keyword.PerFrameFunctionalGroupsSequence, single);
		}
	}
}
