/*
 * Builds directory records for a data set with an optional icon, and rewrites a data set's spatial
 * attributes after its image has been transformed by a matrix. The icon overload first creates the
 * directory records, then renders a small 8-bit image and attaches it as an icon sequence to the
 * record at the requested level. The geometry method walks the attribute entry table, maps each
 * value pair through the matrix or its inverse, then transforms circular and rectangular shutters,
 * and finally derives plane position and orientation from mapped points.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Windows.Media.Media3D;
using System.IO;
using WelroVo;
using System.Collections.Generic;

namespace WelroVo
{        
	public partial class DicomDataSet : IEnumerable<DicomAttribute>, IEnumerable, IDisposable
	{
		/// <summary>
		/// Level picks the record as (int)Level - 1, so IMAGE must not exceed the number of records
		/// returned by the three-argument overload.
		/// </summary>
		public DicomDataSetCollection AddToDirectory(DicomImage Image, string Path, string TransferSyntax, short IconSize, Enums.QueryLevel Level)
		{
			float zoom = 0;
			int width = 1;

			DicomDataSetCollection ddsc = AddToDirectory(Image.DataSet, Path, TransferSyntax);

			// With no icon size or no pixel data, the plain directory records are returned without
			// an icon.
			if (IconSize <= 0 || Image.DataSet.Pixels == null) return ddsc;

			// The zoom comes from the matrix that fits the image into an IconSize by IconSize
			// square.
			zoom = DicomGlobal.Zoom(Image.Matrix(new SizeF(IconSize, IconSize)));

			if (DicomGlobal.GetRegWord("AllowColourIcons", 0) > 0 && IsMonochrome())
				width = 3;

			DicomImage dicomImage = Image.PrinterImage(8, width, false, zoom, new Rectangle(), true);
			DicomDataSetCollection collection = new DicomDataSetCollection();
			collection.Add(dicomImage.DataSet);
			// The single rendered data set is wrapped in a one-item collection so it can be stored
			// as a sequence value.
			ddsc[(int)Level - 1].Add(Enums.Keyword.IconImageSequence, collection);
			return ddsc;
		}

		public DicomDataSetCollection AddToDirectory(DicomImage Image, string Path, string TransferSyntax, short IconSize)
		{
			return AddToDirectory(Image, Path, TransferSyntax, IconSize, Enums.QueryLevel.IMAGE);
		}

		internal void ApplyShutterGeometry(Matrix matrix, DicomImage image)
		{
			DicomAttribute ShutterLeftVerticalEdge, ShutterRightVerticalEdge, ShutterUpperHorizontalEdge, ShutterLowerHorizontalEdge, RadiusOfCircularShutter;

			Matrix inverse = MatrixExtensions.CloneMatrix(matrix, true);
			inverse.Invert();

			AttributeEntry[] entries = attributeEntries;

			int entryIndex = 0;

			while (entryIndex < entries.Length)
			{
				AttributeEntry entry = entries[entryIndex];

				DicomAttribute attribute = GetAttributeByKeyword(entry.Keyword);

				// Offsets are rounded to whole numbers and other entries to four decimals, unless
				// PreserveDoublePrecision keeps the raw floats.
				int decimals = entry.Owner == SpacingKind.Offset ? 0 : 4;

				if (attribute.ExistsWithValue)
				{
					// Spacing entries use the inverse matrix, while offsets and aspect ratios use
					// the forward one.
					Matrix transform = entry.Owner == SpacingKind.Spacing ? inverse : matrix;

					int[] intValues = DicomUtilities.CreateIntArray(attribute.VM);
					float[] floatValues = DicomUtilities.CreateFloatArray(attribute.VM);
					int llp = 0;

					// Values are read in pairs, the first as height and the second as width, so VM
					// 2 runs once with llp 0.
					while (llp < (attribute.VM - 1))
					{
						// Values are numbered from 1, so the pair at llp is read from positions
						// llp + 1 and llp + 2.
						float height = DicomUtilities.ParseFloat(attribute.GetValueAt(llp + 1));
						float width = DicomUtilities.ParseFloat(attribute.GetValueAt(llp + 2));
						SizeF size = new SizeF(width, height);

						// Offsets are mapped as a point, so translation applies to them, while
						// other entries are mapped as an absolute size.
						if (entry.Owner != SpacingKind.Offset)
							size = MatrixExtensions.TransformAbsoluteSize(transform, size);
						else
							size = new SizeF(MatrixExtensions.TransformPoint(transform, (PointF)size));

						if (entry.Owner == SpacingKind.AspectRatio)
						{
							// For example, width 0.5 and height 0.6 give scale 2000, so 1200 and
							// 1000 are stored; equal sides become 1:1.
							if (size.Width == size.Height)
							{
								size = new SizeF(1, 1);
							}
							else if (size.Width < 1000)
							{
								float scale = 1000 / size.Width;
								size = new SizeF(size.Width * scale, size.Height * scale);
							}

							intValues[llp] = (int)(size.Height + 0.5);
							intValues[llp + 1] = (int)(size.Width + 0.5);
						}
						else if (DicomGlobal.PreserveDoublePrecision)
						{
							floatValues[llp] = size.Height;
							floatValues[llp + 1] = size.Width;
						}
						else
						{
							floatValues[llp] = DicomUtilities.RoundTo(size.Height, decimals);
							floatValues[llp + 1] = DicomUtilities.RoundTo(size.Width, decimals);
						}

						llp += 2;
					}

					// Aspect ratios are written back as integers and all other entries as floats.
					if (entry.Owner == SpacingKind.AspectRatio)
						Add(entry.Keyword, intValues);
					else
						Add(entry.Keyword, floatValues);
				}

				entryIndex++;
			}

			RadiusOfCircularShutter = GetAttributeByKeyword(Enums.Keyword.RadiusOfCircularShutter);

			if (RadiusOfCircularShutter.ExistsWithValue)
			{
				float PixelRatio = image.GetAspectRatio(true, false, 1);

				// The vertical extent is divided by the pixel aspect ratio before mapping, and
				// only the mapped width is kept as the new radius.
				SizeF shutter = new SizeF(RadiusOfCircularShutter.GetIntValue(1), RadiusOfCircularShutter.GetIntValue(1) / PixelRatio);

				shutter = MatrixExtensions.TransformAbsoluteSize(matrix, shutter);
				Add(Enums.Keyword.RadiusOfCircularShutter, (int)Math.Round(shutter.Width));
			}

			ShutterLeftVerticalEdge = GetAttributeByKeyword(Enums.Keyword.ShutterLeftVerticalEdge);
			ShutterRightVerticalEdge = GetAttributeByKeyword(Enums.Keyword.ShutterRightVerticalEdge);
			ShutterUpperHorizontalEdge = GetAttributeByKeyword(Enums.Keyword.ShutterUpperHorizontalEdge);
			ShutterLowerHorizontalEdge = GetAttributeByKeyword(Enums.Keyword.ShutterLowerHorizontalEdge);

			if (ShutterLeftVerticalEdge.ExistsWithValue && ShutterRightVerticalEdge.ExistsWithValue && ShutterUpperHorizontalEdge.ExistsWithValue && ShutterLowerHorizontalEdge.ExistsWithValue)
			{
				Rectangle shutter = Rectangle.FromLTRB(ShutterLeftVerticalEdge.GetIntValue(1), ShutterUpperHorizontalEdge.GetIntValue(1), ShutterRightVerticalEdge.GetIntValue(1), ShutterLowerHorizontalEdge.GetIntValue(1));

				shutter = MatrixExtensions.TransformRectangle(matrix, shutter, true);
				Add(Enums.Keyword.ShutterLeftVerticalEdge, shutter.Left);
				Add(Enums.Keyword.ShutterRightVerticalEdge, shutter.Right);
				Add(Enums.Keyword.ShutterUpperHorizontalEdge, shutter.Top);
				Add(Enums.Keyword.ShutterLowerHorizontalEdge, shutter.Bottom);
			}

			// Mapping (0,0), (1,0) and (0,1) through the inverse gives the source positions of the
			// new origin and one step along a row and a column.
			Point3D? origin = image.ImageToWorld(MatrixExtensions.TransformPoint(inverse, new PointF(0, 0)), (DicomViewer)null);
			Point3D? rowPoint = image.ImageToWorld(MatrixExtensions.TransformPoint(inverse, new PointF(1, 0)), (DicomViewer)null);
			Point3D? columnPoint = image.ImageToWorld(MatrixExtensions.TransformPoint(inverse, new PointF(0, 1)), (DicomViewer)null);

			// If the origin has no world position, position and orientation are removed rather
			// than left describing the old geometry.
			if (origin.HasValue)
			{
				SetPlaneGeometry(origin.Value, rowPoint.Value, columnPoint.Value);
			}
			else
			{
				Remove(Enums.Keyword.ImagePositionPatient);
				Remove(Enums.Keyword.ImageOrientationPatient);
			}
		}
	}
}
