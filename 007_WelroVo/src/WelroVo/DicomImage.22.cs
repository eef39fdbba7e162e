/*
 * Builds the overlay labels for the current frame from its presentation state, walking that state
 * one layer at a time through a DataSetWrapper. For each layer it turns matching graphic
 * annotation items into text labels and graphic labels, as the feature flags allow. It then adds
 * curve polylines whose activation layer names that layer. Every label takes the layer colour,
 * raises RaisePSLabelCreated and is appended, in layer order, to one collection that is returned.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using WelroVo.Enums;

namespace WelroVo {
	public partial class DicomImage: IDisposable {

		/// <summary>
		/// Labels come out grouped by layer: an item's text objects come before its graphic
		/// objects, and a layer's curves follow all of its annotation items.
		/// </summary>
		private DicomLabelCollection BuildLabels(bool overlay, PresentationStateFeatures flags) {
			var labels = new DicomLabelCollection();

			//setup presentation states 
			DicomDataSet hardcopyShadingPS = GetPresentationState(GetPresentationStateFor(Frame), PresentationStateFeatures.All);
			var psFullDict = new DataSetWrapper(hardcopyShadingPS);

			// Each pass handles one layer, and the loop ends when NextLayer returns null.
			while(psFullDict.NextLayer() != null) {
				DicomDataSetCollection psList = hardcopyShadingPS.GetAttributeByKeyword(Keyword.GraphicAnnotationSequence).ToSequenceCollection();

				if(psList != null) {
					foreach(DicomDataSet ds in psList) {
						// An item is used only if its GraphicLayer equals the current layer name
						// and it references the current frame, so it is handled at most once, in
						// its own layer's pass.
						if(ds[Keyword.GraphicLayer].String != psFullDict.LayerName) continue;
						if(!IsCurrentFrameReferenced(ds, true)) continue;

						DicomDataSetCollection gsList = ds.GetAttributeByKeyword(Keyword.ReferencedImageSequence).ToSequenceCollection();
						// Frame numbers are gathered only from references to this image's instance
						// UID. Items with another UID or no ReferencedFrameNumber add nothing, so
						// the list may stay empty.
						var refFrameList = new List<int>();

						if(gsList != null && gsList.Count > 0) {
							foreach(DicomDataSet item in gsList) {
								if(item[Keyword.ReferencedSOPInstanceUID].String != InstanceUID) continue;
								if(item[Keyword.ReferencedFrameNumber] == null) continue;
								if(item[Keyword.ReferencedFrameNumber].ExistsWithValue) {
									refFrameList.AddRange(item[Keyword.ReferencedFrameNumber].GetIntValues());
								}
							}
						}

						DicomDataSetCollection anList = ds.GetAttributeByKeyword(Keyword.TextObjectSequence).ToSequenceCollection();

						// Text objects are built only when the PresentationAnnotation bit is set
						// in flags.
						if(anList != null && (flags & PresentationStateFeatures.PresentationAnnotation) > 0) {
							foreach(DicomDataSet g in anList) {
								DicomLabel an = CreateLabel(true);
								an.Visible = true;
								an.ScaleFontSize = false;
								an.RotationMode = RotationMode.NoRotate;
								an.Pen = DicomUtilities.CreatePen(psFullDict.LayerColour, 0);
								an.TextBrush = new SolidBrush(psFullDict.LayerColour);
								an.Font = DicomGlobal.PresentationStateFont;
								an.FrameList.AddRange(refFrameList);

								DicomAttribute tArnoBoundingBoxUnits = g.GetAttributeByKeyword(Keyword.BoundingBoxAnnotationUnits);
								// "PIXEL" units place the box in image pixels, and any other
								// value, including an empty one, uses cell scaling.
								an.ScaleMode = tArnoBoundingBoxUnits.String == "PIXEL" ? ScaleMode.doLabelScaleImage : ScaleMode.doLabelScaleCell;

								an.Text = g.GetAttributeByKeyword(Keyword.UnformattedTextValue).String;
								string justification = g.GetAttributeByKeyword(Keyword.BoundingBoxTextHorizontalJustification).String;

								if(justification == "RIGHT") {
									an.StringFormat.Alignment = StringAlignment.Far;
								} else if(justification == "CENTER") {
									an.StringFormat.Alignment = StringAlignment.Center;
								} else if(justification == "LEFT") {
									an.StringFormat.Alignment = StringAlignment.Near;
								}

								an.ShowTextBox = DicomGlobal.ShowTextBoxForPresentationStates;

								SizeF arnoParentFactor = an.LoadFromDataSet(g);
								DicomAttribute tArnoAnchor = g.GetAttributeByKeyword(Keyword.AnchorPoint);
								DicomAttribute tArnoShowLine = g.GetAttributeByKeyword(Keyword.AnchorPointVisibility);

								// When an anchor is present, the text box outline is turned off
								// even if the global setting turned it on.
								if(tArnoAnchor.ExistsWithValue) {
									DicomAttribute tArnoAnchorPoint = g.GetAttributeByKeyword(Keyword.AnchorPointAnnotationUnits);
									an.AnchorScaleMode = tArnoAnchorPoint.String == "PIXEL" ? ScaleMode.doLabelScaleImage : ScaleMode.doLabelScaleCell;

									float[] dpoints = tArnoAnchor.Value as float[];
									an.Anchor = new PointF(dpoints[0], dpoints[1]);
									an.ShowAnchor = tArnoShowLine.String == "Y";
									an.ShowTextBox = false;
								}

								DicomAttribute tArnoTopLeft = g.GetAttributeByKeyword(Keyword.BoundingBoxTopLeftHandCorner);
								DicomAttribute tArnoBottomRight = g.GetAttributeByKeyword(Keyword.BoundingBoxBottomRightHandCorner);

								if(tArnoTopLeft.ExistsWithValue && tArnoBottomRight.ExistsWithValue) {
									// Image-scaled boxes are used as stored; otherwise the corners
									// are multiplied by the factor that LoadFromDataSet returned.
									SizeF textScalingFactor = an.ScaleMode == ScaleMode.doLabelScaleImage ? new SizeF(1, 1) : arnoParentFactor;

									an.Left = tArnoTopLeft.GetFloatAt(0) * textScalingFactor.Width;
									an.Top = tArnoTopLeft.GetFloatAt(1) * textScalingFactor.Height;
									an.Width = (tArnoBottomRight.GetFloatAt(0) - tArnoTopLeft.GetFloatAt(0)) * textScalingFactor.Width;
									an.Height = (tArnoBottomRight.GetFloatAt(1) - tArnoTopLeft.GetFloatAt(1)) * textScalingFactor.Height;

									// A negative width or height means the corners were given
									// swapped. A horizontal swap alone gives 90 degrees, a
									// vertical swap alone gives 270, and both together give 180.
									bool isFlipHorizontal = an.Width < 0;
									bool isFlipVertical = an.Height < 0;
									bool isRotated = isFlipVertical ^ isFlipHorizontal;

									// When the attribute looked up by KeywordTable.Keyword31267
									// has a value, the angle and box normalisation below are
									// skipped.
									if(!g.GetAttributeByKeyword(KeywordTable.Keyword31267).ExistsWithValue) {
										an.Angle = (isRotated ? 90 : 0) + (isFlipVertical ? 180 : 0);

										// For image-scaled text the scroll matrix rotation is
										// subtracted. If the remaining angle modulo 180 rounds to
										// 90, the box is turned by 90 degrees before Normalize.
										float sumbuBoundingBoxRotationAngle = DicomUtilities.NormalizeDegrees(an.Angle - (an.ScaleMode == ScaleMode.doLabelScaleImage ? DicomUtilities.GetMatrixRotation(CreateScrollMatrix(false), 1f) : 0f));
										RectangleF bounds = an.Area;

										if(Math.Round(sumbuBoundingBoxRotationAngle % 180f) == 90) {
											bounds = DicomUtilities.Rotate90(bounds);
										}

										bounds = DicomUtilities.Normalize(bounds);
										an.Area = bounds;
									}
								} else {
									// With no bounding box, the label is sized from the anchor.
									// Example with the anchor in pixels, a 500x400 image and a
									// visible anchor at (450,380): Left 350, Top 300, size 250x40.
									// Its right edge at 600 passes 500, so Left moves to 250,
									// while the bottom at 340 needs no shift.
									SizeF labelfactor = an.AnchorScaleMode == ScaleMode.doLabelScaleImage ? DicomUtilities.ToSizeF(Size) : new SizeF(1, 1);
									SizeF textbalancer = an.ShowAnchor ? labelfactor : SizeF.Empty;

									an.Left = an.Anchor.X - textbalancer.Width / 5;
									an.Top = an.Anchor.Y - textbalancer.Height / 5;
									an.Width = labelfactor.Width / 2;
									an.Height = labelfactor.Height / 10;
									an.Left = an.Left - Math.Max(0, an.Area.Right - labelfactor.Width);
									an.Top = an.Top - Math.Max(0, an.Area.Bottom - labelfactor.Height);

									an.ScaleMode = an.AnchorScaleMode;
								}

								an.RaisePSLabelCreated(this, hardcopyShadingPS, g);
								labels.Add(an);
							}
						} //end of annotations 

						DicomDataSetCollection grList = ds.GetAttributeByKeyword(Keyword.GraphicObjectSequence).ToSequenceCollection();

						// This continue skips only this item's graphics; the layer's curves still
						// run after the item loop.
						if(grList == null || (flags & PresentationStateFeatures.PresentationGraphicAnnotation) <= 0) continue;

						foreach(DicomDataSet gannot in grList) {
							DicomLabel gs = CreateLabel(false);
							gs.Visible = true;
							gs.Pen = DicomUtilities.CreatePen(psFullDict.LayerColour, 1);

							if(refFrameList.Count > 0) {
								gs.FrameList.AddRange(refFrameList);
							}

							string gtype = gannot.GetAttributeByKeyword(Keyword.GraphicType).String;

							gs.ScaleMode = gannot[Keyword.GraphicAnnotationUnits].String == "PIXEL" ? ScaleMode.doLabelScaleImage : ScaleMode.doLabelScaleCell;

							if(gannot[Keyword.GraphicFilled].String == "Y") {
								gs.Brush = new SolidBrush(psFullDict.LayerColour);
							}

							SizeF dimensions = gs.LoadFromDataSet(gannot);
							DicomAttribute rawPoints = gannot.GetAttributeByKeyword(Keyword.GraphicData);

							// Each point is two 4-byte floats, so 8 bytes per point; 32 bytes give
							// 4 points, read from floats 0 to 7. Cell-scaled points are multiplied
							// by the size from LoadFromDataSet.
							int nPoints = (int)(rawPoints.DataLength / 8);
							gs.Points = new PointF[0];

							for(int j = 0; j < nPoints; j++) {
								if(gs.ScaleMode == ScaleMode.doLabelScaleImage)
									gs.AddPoint(new PointF(rawPoints.GetFloatAt(j * 2), rawPoints.GetFloatAt(j * 2 + 1)));
								else
									gs.AddPoint(new PointF(rawPoints.GetFloatAt(j * 2) * dimensions.Width, rawPoints.GetFloatAt(j * 2 + 1) * dimensions.Height));
							}

							if(gtype == "POINT") {
								gs.LabelType = LabelType.Bitmap;
							} else if((gtype == "POLYLINE" || gtype == "INTERPOLATED") && gs.LabelType != LabelType.Arrow) {
								// A polyline whose first and last points match becomes a closed
								// polygon, and labels already typed as Arrow keep that type.
								if(nPoints > 0 && gs.Points.Length >= 2 && gs.Points[0] == gs.Points[nPoints - 1])
									gs.LabelType = LabelType.Polygon;
								else
									gs.LabelType = LabelType.PolyLine;

								if(gtype == "INTERPOLATED") {
									gs.isInterpolated = true;
								}
							} else if(gtype == "CIRCLE") {
								gs.LabelType = LabelType.Ellipse;

								// CIRCLE data is the centre followed by a point on the edge.
								// Example: (10,10) and (13,14) give r 5, so the box is Left 5, Top
								// 5, 10 by 10.
								var x1 = gs.Points[0];
								var x2 = gs.Points[1];
								float r = (float)Math.Sqrt((x1.X - x2.X) * (x1.X - x2.X) + (x1.Y - x2.Y) * (x1.Y - x2.Y));
								gs.Top = x1.Y - r;
								gs.Left = x1.X - r;
								gs.Height = r * 2;
								gs.Width = r * 2;
							} else if(gtype == "ELLIPSE") {
								// ELLIPSE data gives the major axis endpoints and then the minor
								// axis endpoints. The angle is the major axis direction in
								// degrees, negated.
								PointF center = new PointF((gs.Points[0].X + gs.Points[1].X) / 2, (gs.Points[0].Y + gs.Points[1].Y) / 2);
								gs.Width = DicomUtilities.Distance(gs.Points[0], gs.Points[1]);
								gs.Height = DicomUtilities.Distance(gs.Points[2], gs.Points[3]);
								gs.Angle = -DicomUtilities.ToDegrees(Math.Atan2(gs.Points[1].Y - gs.Points[0].Y, gs.Points[1].X - gs.Points[0].X));

								// An angle of 90 or -270 becomes an unrotated box with width and
								// height swapped. For example, a major axis from (0,10) to (0,0)
								// gives atan2 -90, so the angle is 90 and the swap applies.
								if(gs.Angle == 90f || gs.Angle == -270f) {
									gs.Angle = 0;
									float t = gs.Width;
									gs.Width = gs.Height;
									gs.Height = t;
								}

								gs.LabelType = LabelType.Ellipse;
								gs.Left = center.X - gs.Width / 2;
								gs.Top = center.Y - gs.Height / 2;
							}

							gs.RaisePSLabelCreated(this, hardcopyShadingPS, gannot);
							labels.Add(gs);
						}
					}
				}

				//Curves
				for(int curveGroup = 0x5000; curveGroup < 0x5020; curveGroup += 2) {
					// The activation layer is read from the presentation state, but the curve data
					// comes from this image's own attributes.
					DicomAttribute activationLayer = hardcopyShadingPS[curveGroup, 0x1001];
					if(!activationLayer.ExistsWithValue) continue;
					if(activationLayer.String != psFullDict.LayerName) continue;

					DicomLabel sdFullPS = new DicomLabel { Visible = true, Pen = DicomUtilities.CreatePen(psFullDict.LayerColour, 1), ScaleMode = ScaleMode.doLabelScaleImage };

					DicomAttribute oWidth = this[curveGroup, 0x3000];
					// Curve points are pairs of 16-bit values, 4 bytes per point, so 12 bytes give
					// 3 points.
					uint oLength = oWidth.DataLength / 4;

					for(int k = 0; k < oLength; k++) {
						sdFullPS.AddPoint(new PointF(oWidth.GetUInt16At(k * 2), oWidth.GetUInt16At(k * 2 + 1)));
					}

					sdFullPS.LabelType = LabelType.PolyLine;
					sdFullPS.RaisePSLabelCreated(this, hardcopyShadingPS, hardcopyShadingPS);
					labels.Add(sdFullPS);
				}
			}

			return labels;
		}
	}
}
