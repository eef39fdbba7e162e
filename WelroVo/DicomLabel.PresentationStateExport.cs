/*
 * Turns one label into a DICOM presentation-state annotation and adds it to a collection.
 * BuildLabelGraphic maps the label's geometry from its own scale mode into either image pixels or
 * display units. It then writes a text object (a bounding box and an optional anchor) or a graphic
 * object (a typed point list), wrapped with a graphic layer and a reference to the image.
 * GetScaleModeName supplies the unit names that decide which output transform is used.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo.Enums;

namespace WelroVo
{
	public partial class DicomLabel
	{
		/// <summary>
		/// Returns the label's area after its own transform only, or RectangleF.Empty when nothing
		/// is added to annotations. Both transform arrays are indexed by ScaleMode value, so they
		/// must have an entry for every mode used.
		/// </summary>
		private RectangleF BuildLabelGraphic(DicomDataSetCollection annotations, string layerName, bool writeAttributes, Matrix[] transforms, Rectangle cellBounds, DicomImage image, Size displaySize, DicomLabel referenceLabel, Matrix[] outputTransforms)
		{
			bool hasGraphic = false;
			bool rotatable = false;
			Matrix matrix = new Matrix();
			// The name comes from the reference label's mode, before the ruler override below, so
			// an unlisted mode there throws even for a label later forced to PIXEL.
			string annotationUnits = GetScaleModeName(referenceLabel.ScaleMode);
			DicomDataSet dataSet = new DicomDataSet(ValidationTypes.None);
			dataSet.AddStringAttribute(Keyword.GraphicLayer, layerName);
			dataSet.AddReferencePair(Keyword.ReferencedImageSequence, UidString.FromString(image.DataSet.GetAttributeByKeyword(Keyword.SOPClassUID).String), UidString.FromString(image.DataSet.GetAttributeByKeyword(Keyword.SOPInstanceUID).String));
			// Frame numbers go into the first item of the referenced image sequence that
			// AddReferencePair just created.
			if (FrameList.Count > 0)
			{
				((DicomDataSetCollection)dataSet[Keyword.ReferencedImageSequence].Value)[0].Add(Keyword.ReferencedFrameNumber, FrameList.ToArray());
			}
			Matrix labelTransform = transforms[(int)ScaleMode];
			if (IsRulerOrSpecial())
			{
				annotationUnits = "PIXEL";
			}
			// PIXEL output maps into image coordinates sized by the image, while DISPLAY output
			// maps into the 1000-scaled cell space with a unit size.
			ScaleMode outputMode = (annotationUnits == "PIXEL") ? ScaleMode.doLabelScaleImage : ScaleMode.doLabelScaleCell1000;
			SizeF outputSize = (annotationUnits == "PIXEL") ? (SizeF)image.Size : new SizeF(1f, 1f);
			Matrix inverse = outputTransforms[(int)outputMode].Clone();
			inverse.Invert();
			bool hasText = HasText();
			// Geometry is first mapped forward into the shared space, then back through the
			// inverse output transform. For example, if the label transform is identity and the
			// output transform scales by 2, an edge at 100 is written as 50.
			RectangleF result = MatrixExtensions.TransformRectangleF(labelTransform, Area, hasText);
			RectangleF area = MatrixExtensions.TransformRectangleF(inverse, result, hasText);
			float left = area.Left;
			float right = area.Right;
			float top = area.Top;
			float bottom = area.Bottom;
			DicomDataSet graphicItem = new DicomDataSet(ValidationTypes.None);
			// The element number depends on HasText, so text items and graphic items carry the
			// units under different tags.
			graphicItem.Add(0x0070, HasText() ? 0x0003 : 0x0005, annotationUnits);
			LabelType labelType = LabelType;
			if (labelType == LabelType.Text || labelType == LabelType.Special)
			{
				hasGraphic = true;
				// matrix is a fresh identity Matrix, so the text and, below, the outline points
				// are computed without any extra transform.
				string displayText = GetDisplayText(image, matrix, displaySize, null);
				graphicItem.AddStringAttribute(Keyword.UnformattedTextValue, displayText);
				float[] topLeft = DicomHelpers.CreateFloatArray(2L);
				float[] bottomRight = DicomHelpers.CreateFloatArray(2L);
				DicomHelpers.SetPoint(topLeft, 0, left, top);
				DicomHelpers.SetPoint(bottomRight, 0, right, bottom);
				graphicItem.Add(Keyword.BoundingBoxTopLeftHandCorner, topLeft);
				graphicItem.Add(Keyword.BoundingBoxBottomRightHandCorner, bottomRight);
				string justification = "";
				switch (StringFormat.Alignment)
				{
				case StringAlignment.Near:
					justification = Align[0];
					break;
				case StringAlignment.Center:
					justification = Align[1];
					break;
				case StringAlignment.Far:
					justification = Align[2];
					break;
				}
				graphicItem.Add(Keyword.BoundingBoxTextHorizontalJustification, justification);
				// The anchor has its own units from AnchorScaleMode, independent of the bounding
				// box units and of the ruler override.
				if (ShowAnchor)
				{
					string anchorUnits = GetScaleModeName(AnchorScaleMode);
					Matrix anchorTransform = transforms[(int)AnchorScaleMode];
					ScaleMode anchorOutputMode = (anchorUnits == "PIXEL") ? ScaleMode.doLabelScaleImage : ScaleMode.doLabelScaleCell1000;
					// Like the bounding box inverse, this inverse uses outputTransforms.
					Matrix anchorInverse = MatrixExtensions.GetInverse(outputTransforms[(int)anchorOutputMode]);
					PointF anchorPoint = MatrixExtensions.TransformPoint(anchorTransform, Anchor);
					anchorPoint = MatrixExtensions.TransformPoint(anchorInverse, anchorPoint);
					float[] anchor = DicomHelpers.CreateFloatArray(2L);
					DicomHelpers.SetPoint(anchor, 0, anchorPoint.X, anchorPoint.Y);
					graphicItem.Add(Keyword.AnchorPointAnnotationUnits, anchorUnits);
					graphicItem.Add(Keyword.AnchorPoint, anchor);
					graphicItem.Add(Keyword.AnchorPointVisibility, "Y");
				}
			}
			else if (labelType != LabelType.Bitmap && labelType != LabelType.Arc)
			{
				hasGraphic = true;
				graphicItem.Add(Keyword.GraphicDimensions, 2);
				// Only a SolidBrush whose color is Transparent counts as unfilled, and any other
				// brush type is written as filled.
				bool unfilled = Brush.GetType() == typeof(SolidBrush) && ((SolidBrush)Brush).Color == Color.Transparent;
				graphicItem.Add(Keyword.GraphicFilled, unfilled ? "N" : "Y");
				// Room for 2n+2 floats lets a polygon append its closing point. For 3 points this
				// gives max(10, 8) = 10, and most cases below replace this buffer anyway.
				float[] data = (Points == null) ? DicomHelpers.CreateFloatArray(4L) : DicomHelpers.CreateFloatArray(Math.Max(10, Points.Length * 2 + 2));
				int count = 0;
				string graphicType = "";
				double centerX = (left + right) / 2.0;
				double centerY = (top + bottom) / 2.0;
				switch (LabelType)
				{
				case LabelType.Ellipse:
					// The circle test uses the label's own Width and Height, not the transformed
					// area. The circle is written as its center followed by a point on its left
					// edge.
					if (Width == Height)
					{
						graphicType = "CIRCLE";
						DicomHelpers.AppendPoint(data, ref count, centerX, centerY);
						DicomHelpers.AppendPoint(data, ref count, left, centerY);
						ResizeBuffer(ref data, 4);
					}
					else
					{
						graphicType = "ELLIPSE";
						rotatable = true;
						data = DicomHelpers.CreateFloatArray(8L);
						// The longer axis is written first, as a pair of end points, followed by
						// the shorter axis.
						if (Width > Height)
						{
							DicomHelpers.AppendPoint(data, ref count, left, centerY);
							DicomHelpers.AppendPoint(data, ref count, right, centerY);
							DicomHelpers.AppendPoint(data, ref count, centerX, top);
							DicomHelpers.AppendPoint(data, ref count, centerX, bottom);
						}
						else
						{
							DicomHelpers.AppendPoint(data, ref count, centerX, top);
							DicomHelpers.AppendPoint(data, ref count, centerX, bottom);
							DicomHelpers.AppendPoint(data, ref count, left, centerY);
							DicomHelpers.AppendPoint(data, ref count, right, centerY);
						}
						ResizeBuffer(ref data, 8);
					}
					break;
				case LabelType.Rectangle:
					graphicType = "POLYLINE";
					rotatable = true;
					data = DicomHelpers.CreateFloatArray(10L);
					// Five points, ending back at the top-left corner, close the outline, so the
					// buffer holds exactly 10 floats.
					DicomHelpers.AppendPoint(data, ref count, left, top);
					DicomHelpers.AppendPoint(data, ref count, right, top);
					DicomHelpers.AppendPoint(data, ref count, right, bottom);
					DicomHelpers.AppendPoint(data, ref count, left, bottom);
					DicomHelpers.AppendPoint(data, ref count, left, top);
					break;
				case LabelType.Line:
					graphicType = "POLYLINE";
					data = DicomHelpers.CreateFloatArray(4L);
					// The line runs between the top-left and bottom-right corners of the
					// transformed area.
					DicomHelpers.AppendPoint(data, ref count, left, top);
					DicomHelpers.AppendPoint(data, ref count, right, bottom);
					break;
				case LabelType.PolyLine:
				case LabelType.Polygon:
				{
					graphicType = isInterpolated ? "INTERPOLATED" : "POLYLINE";
					// An empty point list ends the export without adding anything to annotations.
					if (Points == null || Points.Length == 0)
					{
						return RectangleF.Empty;
					}
					long pointCount = Points.Length;
					PointF[] points;
					// The != compares matrix object references. When they differ, the points are
					// cloned so the label's own Points are not changed by the two mappings.
					if (labelTransform != inverse)
					{
						points = Points.Clone() as PointF[];
						DicomHelpers.TransformPoints(labelTransform, points);
						DicomHelpers.TransformPoints(inverse, points);
					}
					else
					{
						points = Points;
					}
					for (int i = 0; i < pointCount; i++)
					{
						PointF pointF = points[i];
						DicomHelpers.AppendPoint(data, ref count, pointF.X, pointF.Y);
					}
					if (LabelType == LabelType.Polygon)
					{
						// A polygon repeats its first point to close. For n points, count becomes
						// 2n+2, which fits the buffer sized above.
						DicomHelpers.AppendPoint(data, ref count, points[0].X, points[0].Y);
					}
					ResizeBuffer(ref data, count);
					break;
				}
				case LabelType.Arrow:
				case LabelType.Ruler:
				{
					graphicType = "POLYLINE";
					// The output size of one input unit is passed on as a scale factor for
					// building the outline.
					SizeF unit = MatrixExtensions.AbsoluteTransformSize(inverse, new Size(1, 1));
					PointF[] outline;
					long outlineCount = BuildOutlinePoints(RectangleF.FromLTRB(left, top, right, bottom), out outline, image, matrix, matrix, displaySize, Points, unit.Height);
					data = DicomHelpers.CreateFloatArray(outlineCount * 2L);
					for (int j = 0; j < outlineCount; j++)
					{
						PointF outlinePoint = outline[j];
						DicomHelpers.AppendPoint(data, ref count, outlinePoint.X, outlinePoint.Y);
					}
					break;
				}
				}
				// Only ellipses and rectangles are rotated, about the center of the transformed
				// area, by Angle in degrees as Matrix.RotateAt expects.
				if (rotatable && Angle != 0f)
				{
					Matrix rotation = new Matrix();
					PointF center = DicomHelpers.GetCenter(RectangleF.FromLTRB(left, top, right, bottom));
					rotation.RotateAt(Angle, center);
					for (int k = 0; k < count; k += 2)
					{
						PointF point = new PointF(data[k], data[k + 1]);
						point = MatrixExtensions.TransformPoint(rotation, point);
						data[k] = point.X;
						data[k + 1] = point.Y;
					}
				}
				// count holds floats, so a rectangle's 10 values give 5 points.
				graphicItem.Add(Keyword.NumberOfGraphicPoints, count / 2);
				graphicItem.Add(Keyword.GraphicData, data);
				graphicItem.AddStringAttribute(Keyword.GraphicType, graphicType);
			}
			// Bitmap and Arc labels reach here with no graphic and are not exported.
			if (!hasGraphic)
			{
				return RectangleF.Empty;
			}
			if (writeAttributes)
			{
				// Cell-scaled labels use the cell size, while other labels use the PIXEL or
				// DISPLAY output size chosen above.
				WriteDicomAttributes(graphicItem, (ScaleMode == ScaleMode.doLabelScaleCell) ? (SizeF)cellBounds.Size : outputSize, image);
			}
			// OnExport runs after the attributes are written and before the item is attached, so
			// it sees and can change the finished item.
			OnExport(graphicItem, writeAttributes);
			Keyword sequence = HasText() ? Keyword.TextObjectSequence : Keyword.GraphicObjectSequence;
			dataSet.AddSequenceItem(sequence, graphicItem);
			annotations.Add(dataSet);
			return result;
		}

		/// <summary>
		/// Maps the three cell and output modes to DISPLAY and the image mode to PIXEL. Any other
		/// mode throws.
		/// </summary>
		private string GetScaleModeName(ScaleMode mode)
		{
			switch (mode)
			{
			case ScaleMode.doLabelScaleCell:
			case ScaleMode.doLabelScaleCell1000:
			case ScaleMode.doLabelScaleOutput:
				return "DISPLAY";
			case ScaleMode.doLabelScaleImage:
				return "PIXEL";
			default:
				throw new Exception("Bad mode");
			}
		}
	}
}
