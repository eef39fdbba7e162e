/*
 * Builds one DICOM graphic annotation item for this label and appends it to the graphics
 * collection. The item names the layer and references the image by its SOP class and instance
 * UIDs, plus any frame numbers. It holds one text or graphic object. Coordinates first go from the
 * label's own scale into a shared space through Matrices. An inverted matrix from matrices then
 * takes them into image pixels or a unit-sized display space, depending on the annotation units.
 * Text and Special labels give a bounding box, justification and an optional anchor. Shapes give a
 * point list, while Bitmap and Arc labels produce nothing and return an empty rectangle.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

using WelroVo.Enums;


namespace WelroVo
{
	#region public class DicomLabel

	public partial class DicomLabel
	{
		#region private RectangleF ExportGraphicAnnotation(...)

    /// <summary>
    /// Returns the label area after only the first transform, or RectangleF.Empty when nothing was
    /// added to graphics. Matrices is indexed by the label's own scale modes and matrices by the
    /// render scale, so the two arrays must line up with the ScaleMode enum values.
    /// </summary>
    private RectangleF ExportGraphicAnnotation(DicomDataSetCollection graphics, string layerName, bool create, Matrix[] Matrices, Rectangle bounds, DicomImage image, Size refSize, DicomLabel label, Matrix[] matrices)
		{
      bool exported = false;
      bool rotate = false;
      Matrix identity = new Matrix();
      string unit = GetAnnotationUnits(label.ScaleMode);

      DicomDataSet graphicAnnotationSequence = new DicomDataSet(ValidationTypes.None);
      graphicAnnotationSequence.AddString(Keyword.GraphicLayer, layerName);
      graphicAnnotationSequence.AddReferencedUids(Keyword.ReferencedImageSequence, AeTitle.b(image.DataSet.GetAttribute(Keyword.SOPClassUID).String), AeTitle.b(image.DataSet.GetAttribute(Keyword.SOPInstanceUID).String));

      // Frame numbers go only into the first item of the referenced image sequence; with an empty
      // FrameList the reference covers the image without frames.
      if (FrameList.Count > 0)
        ((DicomDataSetCollection)graphicAnnotationSequence[Keyword.ReferencedImageSequence].Value)[0].Add(Keyword.ReferencedFrameNumber, FrameList.ToArray());
      Matrix fromMatrix = Matrices[(int)ScaleMode];

      // Text is always written in pixel units, whatever the label's scale mode.
      if (ShowsText())
        unit = "PIXEL";

      // Example: ScaleMode doLabelScaleCell gives "DISPLAY", so rendering uses doLabelScaleOutput
      // and the source size is 1 by 1 rather than the image size.
      ScaleMode renderScale = unit == "PIXEL" ? ScaleMode.doLabelScaleImage : ScaleMode.doLabelScaleOutput;
			SizeF sourceSize = unit == "PIXEL" ? (SizeF)image.Size : new SizeF(1f, 1f);

      // The matrix is cloned before Invert, because Invert changes the matrix in place and would
      // otherwise alter the caller's array entry.
      Matrix toMatrix = matrices[(int)renderScale].Clone();
			toMatrix.Invert();

			bool isFormatted = IsFormatted();
			RectangleF transformedArea = MatrixExtensions.TransformRectangleF(fromMatrix, Area, isFormatted);
			RectangleF scaledArea = MatrixExtensions.TransformRectangleF(toMatrix, transformedArea, isFormatted);

			float areaLeft = scaledArea.Left;
			float areaRight = scaledArea.Right;
			float areaTop = scaledArea.Top;
			float areaBottom = scaledArea.Bottom;
			
			DicomDataSet dataSet = new DicomDataSet(ValidationTypes.None);
			// The unit string goes under one of two tags in group 0x0070, chosen by IsFormatted,
			// the same test that later picks the text or graphic object sequence.
			dataSet.Add((ushort)0x0070, IsFormatted() ? (ushort)0x0003 : (ushort)0x0005, unit);
			
			switch (LabelType)
			{
				case LabelType.Text:
				case LabelType.Special:
          exported = true;
          // The text is rendered with the identity matrix and the reference size, so it does not
          // depend on the display transform.
          string unformattedTextValue = this.a(image, identity, refSize, null);
          dataSet.AddString(Keyword.UnformattedTextValue, unformattedTextValue);

          float[] tlhCorner = PointRotator.d(2L);
          float[] brhCorner = PointRotator.d(2L);
          PointRotator.a(tlhCorner, 0, areaLeft, areaTop);
          PointRotator.a(brhCorner, 0, areaRight, areaBottom);

          dataSet.Add(Keyword.BoundingBoxTopLeftHandCorner, tlhCorner);
          dataSet.Add(Keyword.BoundingBoxBottomRightHandCorner, brhCorner);

          string alignment = "";
          // Only the horizontal alignment of StringFormat is exported, as one of the three Align
          // entries; the vertical alignment is dropped.
          StringAlignment halign = StringFormat.Alignment;
          switch (halign)
          {
            case StringAlignment.Near:
              alignment = Align[0];
              break;
            case StringAlignment.Center:
              alignment = Align[1];
              break;
            case StringAlignment.Far:
              alignment = Align[2];
              break;
          }
          dataSet.Add(Keyword.BoundingBoxTextHorizontalJustification, alignment);
			
          // The anchor has its own scale mode, so it goes through its own pair of matrices and may
          // use units that differ from the bounding box.
          if (ShowAnchor)
          {
            string anchorUnit = GetAnnotationUnits(AnchorScaleMode);
            Matrix anchorFromMatrix = Matrices[(int)AnchorScaleMode];
            ScaleMode anchorRenderScale = anchorUnit == "PIXEL" ? ScaleMode.doLabelScaleImage : ScaleMode.doLabelScaleOutput;

            Matrix anchorToMatrix = MatrixExtensions.GetInverse(matrices[(int)anchorRenderScale]);

            PointF anchorPointSource = MatrixExtensions.TransformPoint(anchorFromMatrix, Anchor);
            PointF anchorPointScaled = MatrixExtensions.TransformPoint(anchorToMatrix, anchorPointSource);

            float[] points = PointRotator.d(2L);
            PointRotator.a(points, 0, anchorPointScaled.X, anchorPointScaled.Y);

            dataSet.Add(Keyword.AnchorPointAnnotationUnits, anchorUnit);
            dataSet.Add(Keyword.AnchorPoint, points);
            dataSet.Add(Keyword.AnchorPointVisibility,"Y");
          }
          break;

				case LabelType.Bitmap:
				case LabelType.Arc:
          break;

        default:
          exported = true;
          dataSet.Add(Keyword.GraphicDimensions, 2);
				  // Fill is "N" only when the brush is exactly a SolidBrush, not a subclass, whose
				  // color is Color.Transparent; any other brush counts as filled.
				  bool transparent = Brush.GetType() == typeof(SolidBrush) && ((SolidBrush)Brush).Color == Color.Transparent;
          dataSet.Add(Keyword.GraphicFilled, transparent ? "N" : "Y");

          float[] points1;
          // This default buffer allows two floats per point plus one extra point, and at least 10
          // floats; every shape below except the circle replaces it.
          if (Points != null)
            points1 = PointRotator.d(Math.Max(10, Points.Length * 2 + 2));
          else
             points1 = PointRotator.d(4L);

          int count = 0;
          string graphicType = "";

          switch (LabelType)
          {
            case LabelType.Ellipse :
              // Equal Width and Height is written as a centre point and a point on the left edge,
              // which gives the radius.
              if (Width == Height) // circle
              {
                graphicType = "CIRCLE";
                PointRotator.a(points1, ref count, (areaLeft+areaRight) /2, (areaTop+areaBottom) /2);
                PointRotator.a(points1, ref count, areaLeft, (areaTop+areaBottom) /2);
                ResizeArray(ref points1, 4);
              }
              else
              {
                graphicType = "ELLIPSE";
                rotate = true;
                points1 = PointRotator.d(8L);
                // The first pair of points is the longer axis. Example: Width 100 and Height 50
                // put the left and right midpoints first, then the top and bottom midpoints.
                if (Width > Height)
                {
                  PointRotator.a(points1, ref count, areaLeft, (areaTop + areaBottom) / 2);
                  PointRotator.a(points1, ref count, areaRight, (areaTop + areaBottom) / 2);
                  PointRotator.a(points1, ref count, (areaLeft + areaRight) / 2, areaTop);
                  PointRotator.a(points1, ref count, (areaLeft + areaRight) / 2, areaBottom);
                }
                else
                {
                  PointRotator.a(points1, ref count, (areaLeft + areaRight) / 2, areaTop);
                  PointRotator.a(points1, ref count, (areaLeft + areaRight) / 2, areaBottom);
                  PointRotator.a(points1, ref count, areaLeft, (areaTop + areaBottom) / 2);
                  PointRotator.a(points1, ref count, areaRight, (areaTop + areaBottom) / 2);
                }
                ResizeArray(ref points1, 8);
              }
              break;

            case LabelType.Rectangle:
              graphicType = "POLYLINE";
              rotate = true;
              // Five points are written, the last repeating the top-left corner, so the outline is
              // closed.
              points1 = PointRotator.d(10L);
              PointRotator.a(points1, ref count, areaLeft, areaTop);
              PointRotator.a(points1, ref count, areaRight, areaTop);
              PointRotator.a(points1, ref count, areaRight, areaBottom);
              PointRotator.a(points1, ref count, areaLeft, areaBottom);
              PointRotator.a(points1, ref count, areaLeft, areaTop);
              break;

            case LabelType.Line:
              graphicType = "POLYLINE";
              points1 = PointRotator.d(4L);
              PointRotator.a(points1, ref count, areaLeft, areaTop);
              PointRotator.a(points1, ref count, areaRight, areaBottom);
              break;

            case LabelType.PolyLine:
            case LabelType.Polygon:
              if (isInterpolated)
                graphicType = "INTERPOLATED";
              else
                graphicType = "POLYLINE";

              // An empty point list ends the whole export here, before anything is added to
              // graphics.
              if (Points == null || Points.Length == 0)
                return RectangleF.Empty;

              long number = Points.Length;
              PointF[] transformed;
              if (fromMatrix != toMatrix)
              {
                // The points are cloned so that the in-place transforms leave the label's own
                // Points unchanged.
                transformed = Points.Clone() as PointF[];
                PointRotator.a(fromMatrix, transformed);
                PointRotator.a(toMatrix, transformed);
              }
              else
              {
                transformed = Points;
              }

              for (int i = 0; i < number; i++)
              {
                var ci = transformed[i];
                PointRotator.a(points1, ref count, ci.X, ci.Y);
              }

              // A polygon is closed by repeating its first point after the others.
              if (LabelType == LabelType.Polygon)
              {
                PointRotator.a(points1, ref count, transformed[0].X, transformed[0].Y);
              }
              ResizeArray(ref points1, count);
              break;

            case LabelType.Arrow:
            case LabelType.Ruler:
              graphicType = "POLYLINE";
              PointF[] geometry;
              // The height of one unit under toMatrix is passed on, so that sizes inside the built
              // geometry follow the target units.
              SizeF unitSize = MatrixExtensions.GetAbsoluteSize(toMatrix, new Size(1, 1));
              long geometryCount = BuildGeometry(RectangleF.FromLTRB(areaLeft, areaTop, areaRight, areaBottom), out geometry, image, identity, identity, refSize, Points, unitSize.Height);
              points1 = PointRotator.d(geometryCount * 2L);
              for (int i = 0; i < geometryCount; i++)
              {
                PointF point = geometry[i];
                PointRotator.a(points1, ref count, point.X, point.Y);
              }
              break;
          }

          // Only ellipses and rectangles are rotated, about the centre of the scaled area by Angle
          // degrees. Circles, lines, polylines, arrows and rulers keep their points as built.
          if (rotate && Angle != 0)
          {
            Matrix angle = new Matrix();
            PointF centre = PointRotator.d(RectangleF.FromLTRB(areaLeft, areaTop, areaRight, areaBottom));
            angle.RotateAt(Angle, centre);

            // count holds floats, not points, so the loop steps two at a time over x and y pairs.
            for (int i = 0; i < count; i += 2)
            {
              PointF point = new PointF(points1[i], points1[i + 1]);
              point = MatrixExtensions.TransformPoint(angle, point);
              points1[i] = point.X;
              points1[i + 1] = point.Y;
            }
          }

          // Halving count gives the number of points, for example 10 floats for a closed rectangle
          // give 5 points.
          dataSet.Add(Keyword.NumberOfGraphicPoints, count / 2);
          dataSet.Add(Keyword.GraphicData, points1);
          dataSet.AddString(Keyword.GraphicType, graphicType);
          break;
      }
			
			if (!exported)
				return RectangleF.Empty;

      if (create)
        WriteAttributes(dataSet, ScaleMode == ScaleMode.doLabelScaleCell ? (SizeF)bounds.Size : sourceSize, image);

      // OnExport runs after the attributes are written and before the object is added, so it sees
      // and can change the finished dataset.
      OnExport(dataSet, create);

      Keyword objectSequence = IsFormatted() ? Keyword.TextObjectSequence : Keyword.GraphicObjectSequence;
      graphicAnnotationSequence.AddSequenceItem(objectSequence, dataSet);
      graphics.Add(graphicAnnotationSequence);

      return transformedArea;
		}
		
		#endregion
    #region private string GetAnnotationUnits(ScaleMode)
    /// <summary>
    /// Maps the three display-relative scale modes to "DISPLAY" and image scale to "PIXEL"; any
    /// other ScaleMode value throws.
    /// </summary>
    private string GetAnnotationUnits(ScaleMode mode)
    {
      switch (mode)
      {
        case ScaleMode.doLabelScaleCell:
          return "DISPLAY";
        case ScaleMode.doLabelScaleCell1000:
          return "DISPLAY";
        case ScaleMode.doLabelScaleOutput:
          return "DISPLAY";
        case ScaleMode.doLabelScaleImage:
          return "PIXEL";
      }

      throw new Exception("Bad mode");
    }
    #endregion
  }
#endregion
}
