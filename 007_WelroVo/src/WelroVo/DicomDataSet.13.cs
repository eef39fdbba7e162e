/*
 * Works out the physical spacing of image pixels, tests whether a presentation state data set
 * references a given image or frame, and writes plane geometry and per-frame group attributes.
 * Spacing is taken first from a matching ultrasound region, then from the ordered fallback
 * attributes, and otherwise reported as 1 by 1 "Pixels" with a false result. PopulateFrameGroups
 * moves top-level geometry attributes into the functional group data sets for one frame.
 */
using System;
using System.Linq;
using System.Windows.Media.Media3D;
using System.Drawing;
using WelroVo.Enums;

namespace WelroVo
{
	public partial class DicomDataSet
	{
		/// <summary>
		/// The first region whose normalized rectangle contains the truncated area and has usable
		/// units and deltas wins. Later regions are not examined.
		/// </summary>
		internal bool TryGetPhysicalPixelSpacing(out float spacingX, out float spacingY, out string units, RectangleF area, int frame)
		{
			spacingX = 0;
			spacingY = 0;
			units = "";
			DicomAttribute D = GetAttributeByKeyword(Keyword.SequenceOfUltrasoundRegions);
			if(D.ExistsWithValue)
			{
				foreach(DicomDataSet I in D.ToSequenceCollection())
				{
					Rectangle R = Rectangle.FromLTRB(I.GetAttributeByKeyword(Keyword.RegionLocationMinX0).GetFirstInt32(), I.GetAttributeByKeyword(Keyword.RegionLocationMinY0).GetFirstInt32(), I.GetAttributeByKeyword(Keyword.RegionLocationMaxX1).GetFirstInt32(), I.GetAttributeByKeyword(Keyword.RegionLocationMaxY1).GetFirstInt32());
					R = DicomUtilities.Normalize(R);
					if(!R.Contains(Rectangle.Truncate(DicomUtilities.Normalize(area))))
						continue;
					ushort S = I[Keyword.PhysicalUnitsXDirection].GetFirstUInt16(), A = I[Keyword.PhysicalUnitsYDirection].GetFirstUInt16();
					// When the X and Y unit codes differ, the region is used only if the area has
					// zero width or zero height. For an area of width 0 and height 50, the Y unit
					// code is chosen on the next line.
					if (S != A && area.Width != 0 && area.Height != 0)
						continue;
					ushort U = area.Width != 0 ? S : A;
					// Unit codes outside 1 to 12 would index past the tables below, and code 0
					// would select "error".
					if (U < 1)
						continue;
					if (U > 12)
						continue;
					// Only unit code 3 is rescaled: its deltas are multiplied by 10 and reported
					// as "mm".
					float[] F = { 1, 1, 1, 10, 1, 1, 1, 1, 1, 1, 1, 1, 1 };
					string[] G = { "error", "Percent", "dB", "mm", "seconds", "hertz(seconds-1)", "dB/seconds", "cm/sec", "cm2", "cm2/sec", "cm3", "cm3/sec", "degrees" };
					// Math.Abs makes negative deltas count as positive spacing.
					spacingX = (float)Math.Abs(I.GetAttributeByKeyword(Keyword.PhysicalDeltaX).GetFirstDouble() * F[U]);
					spacingY = (float)Math.Abs(I.GetAttributeByKeyword(Keyword.PhysicalDeltaY).GetFirstDouble() * F[U]);
					if (spacingX == 0 && spacingY == 0)
						continue;
					units = G[U];
					return true;
				}
			}
			DicomAttribute P = GetAttributeByKeyword(Keyword.PixelSpacing);
			DicomAttribute I2 = GetAttributeByKeyword(Keyword.ImagerPixelSpacing);
			DicomAttribute F2 = GetAttributeByKeyword(Keyword.ImagePlanePixelSpacing);
			DicomAttribute M = GetAttributeByKeyword(Keyword.PixelSpacingCalibrationType);
			DicomAttribute G2 = FindAttribute(Keyword.PixelMeasuresSequence, Keyword.PixelSpacing, frame);
			bool B = false;
			if(M.ExistsWithValue)
			{
				// Appending "." lets a UID equal to the prefix without its final dot also match.
				B = (GetAttributeByKeyword(Keyword.SOPClassUID).ToString() + ".").StartsWith("1.2.840.10008.5.1.4.1.1.1.", StringComparison.Ordinal);
			}
			// Precedence is PixelSpacing, then ImagerPixelSpacing, then ImagePlanePixelSpacing,
			// then the frame's PixelMeasuresSequence value. Value 1 is read as the row spacing (Y)
			// and value 2 as the column spacing (X).
			if(P.ExistsWithValue && P.ToString() != "" && (!B || I2.ExistsWithValue || I2.ToString() == ""))
			{
				spacingY = string.IsNullOrEmpty(P.GetValueAt(1)) ? 0 : DicomUtilities.ParseFloat(P.GetValueAt(1));
				spacingX = string.IsNullOrEmpty(P.GetValueAt(2)) ? 0 : DicomUtilities.ParseFloat(P.GetValueAt(2));
				units = "mm";
			} else if(I2.ExistsWithValue && I2.ToString() != "")
			{
				spacingY = string.IsNullOrEmpty(I2.GetValueAt(1)) ? 0 : DicomUtilities.ParseFloat(I2.GetValueAt(1));
				spacingX = string.IsNullOrEmpty(I2.GetValueAt(2)) ? 0 : DicomUtilities.ParseFloat(I2.GetValueAt(2));
				units = "mm at Imager";
			} else if(F2.ExistsWithValue && F2.ToString() != "")
			{
				spacingY = string.IsNullOrEmpty(F2.GetValueAt(1)) ? 0 : DicomUtilities.ParseFloat(F2.GetValueAt(1));
				spacingX = string.IsNullOrEmpty(F2.GetValueAt(2)) ? 0 : DicomUtilities.ParseFloat(F2.GetValueAt(2));
				units = "mm at Imaging Plane";
			} else if(G2.ExistsWithValue && G2.ToString() != "")
			{
				spacingY = string.IsNullOrEmpty(G2.GetValueAt(1)) ? 0 : DicomUtilities.ParseFloat(G2.GetValueAt(1));
				spacingX = string.IsNullOrEmpty(G2.GetValueAt(2)) ? 0 : DicomUtilities.ParseFloat(G2.GetValueAt(2));
				units = "mm";
			} else
			{
				spacingX = 1;
				spacingY = 1;
				units = "Pixels";
				return false;
			}
			// A missing second value copies Y into X, so a single value of "0.5" gives square 0.5
			// by 0.5 spacing.
			if(spacingY == 0)
			{
				spacingX = 1;
				spacingY = 1;
				units = "Pixels";
				return false;
			} else if(spacingX == 0)
			{
				spacingX = spacingY;
			}
			return true;
		}
		
		/**
		<summary>
			Returns true if this data set is a Presentation State object data set for the specified image.
		</summary>
		<param name="Image">The image to be checked against.</param>
		<returns>True if this is a Grayscale Presentation State, otherwise false.</returns>
		*/
		public bool IsPresentationStateFor(DicomImage Image)
		{
			// Only the grayscale softcopy class is accepted here.
			if(SOPClass != DicomUIDs.SOPClasses.GrayscaleSoftcopyPresentationState)
			{
				return false;
			}
			// A non-null result from the referenced series lookup is taken to mean the image is
			// referenced.
			return Image.FindReferencedDataSet(GetAttributeByKeyword(Keyword.ReferencedSeriesSequence), false) != null;
		}
		
		/**
		<summary>
			Returns true if this data set is a Presentation State object data set for the specified image frame.
		</summary>
		<param name="Image">The image to be checked against.</param>
		<param name="Frame">The frame to be checked against.</param>
		<returns>True if this is a presentation state, otherwise false.</returns>
		*/
		public bool IsPresentationStateFor(DicomImage Image, int Frame)
		{
			// Unlike the image overload, this accepts any SOP class under the
			// "1.2.840.10008.5.1.4.1.1.11." prefix.
			if (!SOPClass.StartsWith("1.2.840.10008.5.1.4.1.1.11."))
			{
				return false;
			}
			return Image.FindFrameDataSet(GetAttributeByKeyword(Keyword.ReferencedSeriesSequence), Frame, false) != null;
		}
		internal void SetPlaneGeometry(Point3D origin, Point3D rowEnd, Point3D columnEnd)
		{
			Add(Keyword.ImagePositionPatient, GeometryExtensions.ToFloatArray(origin));
			// Lengths are stored before normalizing, because normalizing sets both vectors to
			// length 1. For origin (0,0,0), rowEnd (2,0,0) and columnEnd (0,3,0), PixelSpacing is
			// [3, 2] and the orientation is 1,0,0,0,1,0.
			Vector3D V = rowEnd - origin, T = columnEnd - origin;
			Add(Keyword.PixelSpacing, new double[] { T.Length, V.Length});
			V.Normalize();
			T.Normalize();
			Add(Keyword.ImageOrientationPatient, GeometryExtensions.ToFloatArray(V).Concat(GeometryExtensions.ToFloatArray(T)));
		}
		internal void PopulateFrameGroups(int frame)
		{
			// Each move adds the attribute to the functional group and removes the top-level copy,
			// so the value then lives only in the group.
			DicomDataSet V = FunctionalGroupDataSet(Keyword.PixelMeasuresSequence, frame);
			if(V != null && this[Keyword.PixelSpacing].ExistsWithValue)
			{
				V.Add(Keyword.PixelSpacing, this[Keyword.PixelSpacing].Value);
				Remove(Keyword.PixelSpacing);
			}
			DicomDataSet T = FunctionalGroupDataSet(Keyword.PlanePositionSequence, frame);
			if(T != null && this[Keyword.ImagePositionPatient].ExistsWithValue)
			{
				T.Add(Keyword.ImagePositionPatient, this[Keyword.ImagePositionPatient].Value);
				Remove(Keyword.ImagePositionPatient);
			}
			DicomDataSet O = FunctionalGroupDataSet(Keyword.PlaneOrientationSequence, frame);
			if(O != null && this[Keyword.ImageOrientationPatient].ExistsWithValue)
			{
				O.Add(Keyword.ImageOrientationPatient, this[Keyword.ImageOrientationPatient].Value);
				Remove(Keyword.ImageOrientationPatient);
			}
			if(this[Keyword.PerFrameFunctionalGroupsSequence].ExistsWithValue)
			{
				DicomDataSetCollection D = this[Keyword.PerFrameFunctionalGroupsSequence].Value as DicomDataSetCollection;
				// Frame numbers are 1-based, so frame 3 selects D[2].
				if(D.Count >= frame)
				{
					DicomDataSetCollection S = new DicomDataSetCollection();
					S.Add(D[frame - 1]);
					// Replaces the per-frame sequence with one holding only this frame's item.
					Add(Keyword.PerFrameFunctionalGroupsSequence, S);
				}
			}
		}
	}
}
