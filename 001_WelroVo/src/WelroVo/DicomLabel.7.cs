/*
 * Helpers for a label: drawing and building edit handles, sorting shapes into bounded and linear
 * kinds, and working out the label's bounding box. ImportDataSet reads the label's font, flags,
 * colours, type, area, text and alignment from attributes of a DicomDataSet and returns a scale
 * factor. DrawLabel exports the label as a graphic and then adds a matching graphic layer to a
 * second collection.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo.Enums;

namespace WelroVo
{
	/// <summary>
	/// Represents a label, text, graphic object or a measurement to be displayed on the image.
	/// </summary>
	public partial class DicomLabel
	{
		/// <summary>
		/// Draws a cross on each point of the flattened path
		/// </summary>
		private void DrawHandles(Graphics g, GraphicsPath path)
		{
			// Flatten changes the caller's path in place, turning curves into line segments so
			// that every vertex gets a cross.
			path.Flatten();
			if (path.PointCount <= 0)
				return;
			PointF[] pts = path.PathPoints;
			for (int i = 0; i < pts.Length; i++)
			{
				// Each cross is 12 units wide and 12 high, centred on the vertex.
				g.DrawLine(Pens.White,pts[i].X-6, pts[i].Y, pts[i].X+6, pts[i].Y);
				g.DrawLine(Pens.White,pts[i].X, pts[i].Y-6, pts[i].X, pts[i].Y+6);
			}
		}

		/// <summary>
		/// Adds a resize handle around the given point to the path.
		/// </summary>
		private void AddHandleMarker(GraphicsPath path, float x, float y)
		{
			int size = 3;
			// The outer square is 6 by 6 and the inner one 4 by 4; filled with the alternate fill
			// mode, only the ring between them is painted, which gives a hollow marker.
			path.AddRectangle(RectangleF.FromLTRB(x - size, y - size, x + size, y + size));
			path.AddRectangle(RectangleF.FromLTRB(x - size + 1 , y - size + 1, x + size -1, y + size -1));
		}
 
		/// <summary>
		/// Returns true if the label encloses an area.
		/// </summary>
		private bool IsBoundedShape()
		{
			// Annotated labels count as bounded whatever their LabelType.
			if (IsAnnotated())
				return true;
			if (LabelType == LabelType.Ellipse)
				return true;
			return LabelType == LabelType.Rectangle;
		}

		/// <summary>
		/// Returns true for six types; Polygon is neither linear nor bounded here.
		/// </summary>
		private bool IsLinearShape()
		{
			if (LabelType == LabelType.Line)
				return true;
			if (LabelType == LabelType.Arrow)
				return true;
			if (LabelType == LabelType.Ruler)
				return true;
			if (LabelType == LabelType.PolyLine)
				return true;
			if (LabelType == LabelType.Arc)
				return true;
			return LabelType == LabelType.ReferenceLine;
		}

		private RectangleF GetBounds2()
		{
			RectangleF bounds = Area;
			if (LabelType == LabelType.Polygon || LabelType == LabelType.PolyLine)
			{
				// Points must hold at least one entry for polygons and polylines, or the read of
				// Points[0] fails.
				float minX = Points[0].X;
				float maxX = Points[0].X;
				float minY = Points[0].Y;
				float maxY = Points[0].Y;
				foreach (PointF pt in Points)
				{
					minX = Math.Min(minX, pt.X);
					minY = Math.Min(minY, pt.Y);
					maxX = Math.Max(maxX, pt.X);
					maxY = Math.Max(maxY, pt.Y);
				}

				bounds = RectangleF.FromLTRB(minX, minY, maxX, maxY);
			}
			// When the label is rotated, a square whose side is the box's diagonal is returned,
			// centred on the box, so it covers the box at any angle. For a 30 by 40 box the side
			// is 50.
			if (this.Angle == 0)
				return bounds;
			float diameter = (float)Math.Sqrt(bounds.Width * bounds.Width + bounds.Height * bounds.Height);
			PointF pSize = DicomUtilities.Subtract(new PointF(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2), new SizeF(diameter / 2, diameter / 2));

			return new RectangleF(pSize.X, pSize.Y, diameter, diameter);
		}

		internal SizeF ImportDataSet(DicomDataSet ds)
		{
 			SizeF scale = new SizeF(1,1);
			// Without this attribute nothing below is read; OnImport still runs and the scale
			// stays 1 by 1.
			if (ds.FindAttribute2(0x6E15, 0x007A).ExistsWithValue)
			{
				if (ds.FindAttribute2(0x6E15, 0x7A00).ExistsWithValue && ds.FindAttribute2(0x6E15, 0x7A01).ExistsWithValue)
				{
					string fontName = ds.FindAttribute2(0x6E15, 0x7A00).ToString();
					DicomAttribute att = ds.FindAttribute2(0x6E15, 0x7A01);
					// A 2-byte value is read as an unsigned short, any other length as a float;
					// sizes below 1 are raised to 1.
					float fontSize = att.ValueLength == 2 ? att.GetUInt16Value() : att.GetFirstSingle();
					Font = new Font(fontName, Math.Max(fontSize, 1));
				}
				if (ds.FindAttribute2(0x6E15, 0x7A02).ExistsWithValue)
					RotateTextWithImage = ds.FindAttribute2(0x6E15, 0x7A02).GetUInt16Value() > 0;
				if (ds.FindAttribute2(0x6E15, 0x7A03).ExistsWithValue)
					AutoSize = ds.FindAttribute2(0x6E15, 0x7A03).GetUInt16Value() > 0;
				if (ds.FindAttribute2(0x6E15, 0x7A04).ExistsWithValue)
					ShowTextBox = ds.FindAttribute2(0x6E15, 0x7A04).GetUInt16Value() > 0;
				if (ds.FindAttribute2(0x6E15, 0x7A05).ExistsWithValue)
					ScaleFontSize = ds.FindAttribute2(0x6E15, 0x7A05).GetUInt16Value() > 0;
				if (ds.FindAttribute2(0x6E15, 0x7A15).ExistsWithValue)
					Shadow = ds.FindAttribute2(0x6E15, 0x7A15).GetInt16Value();
				if (ds.FindAttribute2(0x6E15, 0x7A16).ExistsWithValue)
					ShadowColor = Color.FromArgb(ds.FindAttribute2(0x6E15, 0x7A16).GetInt32Value());
				// Scale is read only when the label's scale is not fixed and both of its parts are
				// present.
				if (!IsScaleFixed() && ds.FindAttribute2(0x6E15, 0x7A07).ExistsWithValue && ds.FindAttribute2(0x6E15, 0x7A08).ExistsWithValue)
					scale = new SizeF(ds.FindAttribute2(0x6E15, 0x7A07).GetUInt16Value(), ds.FindAttribute2(0x6E15, 0x7A08).GetUInt16Value());
				if (ds.FindAttribute2(0x6E15, 0x7A09).ExistsWithValue)
					LabelType = (LabelType)ds.FindAttribute2(0x6E15, 0x7A09).GetUInt16Value();
				if (ds.FindAttribute2(0x6E15, 0x7A0A).ExistsWithValue && ds.FindAttribute2(0x6E15, 0x7A0B).ExistsWithValue
					&& ds.FindAttribute2(0x6E15, 0x7A0C).ExistsWithValue && ds.FindAttribute2(0x6E15, 0x7A0D).ExistsWithValue)
				{
					Area = new RectangleF(ds.FindAttribute2(0x6E15, 0x7A0A).GetUInt16Value(), ds.FindAttribute2(0x6E15, 0x7A0B).GetUInt16Value(), ds.FindAttribute2(0x6E15, 0x7A0C).GetUInt16Value(), ds.FindAttribute2(0x6E15, 0x7A0D).GetUInt16Value());
				}
				if (ds.FindAttribute2(0x6E15, 0x7A0E).ExistsWithValue)
				{
					// Applied after the type read above, so this text attribute always overrides
					// it with Special.
					LabelType = LabelType.Special;
					Text = ds.FindAttribute2(0x6E15, 0x7A0E).String;
				}
				if (ds.FindAttribute2(0x6E15, 0x7A0F).ExistsWithValue)
				{
					ushort v = ds.FindAttribute2(0x6E15, 0x7A0F).GetUInt16Value();
					// Two alignments share one value: the low two bits give the horizontal one and
					// v/4 the vertical one. For v = 6, 6 & 3 = 2 gives Far and 6 / 4 = 1 gives
					// Center.
					StringFormat.Alignment = (StringAlignment)(v & 3);
					StringFormat.LineAlignment = (StringAlignment)(v/4);
				}
				if (ds.FindAttribute2(0x6E15, 0x7A10).ExistsWithValue)
					borderPen.DashStyle = (DashStyle)(int)ds.FindAttribute2(0x6E15, 0x7A10).GetUInt16Value();
				if (ds.FindAttribute2(0x6E15, 0x7A11).ExistsWithValue)
					borderPen.Width = ds.FindAttribute2(0x6E15, 0x7A11).GetUInt16Value();
				if (ds.FindAttribute2(0x6E15, 0x7A14).ExistsWithValue)
					Tag = ds.FindAttribute2(0x6E15, 0x7A14).ToString();
				if (ds.FindAttribute2(0x6E15, 0x7A18).ExistsWithValue)
					fillBrush = new SolidBrush(Color.FromArgb(ds.FindAttribute2(0x6E15, 0x7A18).GetInt32Value()));
				if (ds.FindAttribute2(0x6E15, 0x7A19).ExistsWithValue)
					textFill = new SolidBrush(Color.FromArgb(ds.FindAttribute2(0x6E15, 0x7A19).GetInt32Value()));
				if (ds.FindAttribute2(0x6E15, 0x7A1A).ExistsWithValue)
					borderPen.Color = Color.FromArgb(ds.FindAttribute2(0x6E15, 0x7A1A).GetInt32Value());
				if (ds.FindAttribute2(0x6E15, 0x7A1B).ExistsWithValue)
					RotateAlignmentWithImage = ds.FindAttribute2(0x6E15, 0x7A1B).GetUInt16Value() > 0;
			}
			OnImport(ds);
			return scale;
		}

		internal void ResizeFloatArray(ref float[] points,int nrPoints)
		{
			// The old values are copied aside first, because points is then replaced by a new
			// array.
			float[] result = DicomUtilities.AllocateFloats(points.Length);
			points.CopyTo(result, 0);
			points = DicomUtilities.AllocateFloats(nrPoints);
			// Copies up to the shorter of the two lengths. Shrinking 4 values to 2 keeps the first
			// two; when growing, the extra entries keep whatever AllocateFloats left there.
			for (int i = 0; i < nrPoints && i < result.Length; i++)
			{
				points[i] = result[i];
			}
		}

		/// <summary>
		/// Exports the label as graphic annotation and adds a new graphic layer for it.
		/// </summary>
		internal void DrawLabel(DicomDataSetCollection dsOrig, DicomDataSetCollection ds, bool lutIsInverted, ref int countLayers, Matrix[] invMatrix, Rectangle imageBounds, DicomImage image, Size PresentationSize, DicomLabel labelOld, Matrix[] matrixStore)
		{
			// The counter goes up before the early returns, so a label that is skipped still uses
			// a layer number. For countLayers 0 the name is "LAYER0" and the layer gets 1.
			string groupName = "LAYER" + countLayers++;
			if (!Visible)
				return;
			if (image != null && !image.IsLabelValid(this))
				return;
			if (ScaleMode == ScaleMode.Image3D)
				return;

			this.ExportGraphic(dsOrig, groupName, lutIsInverted, invMatrix, imageBounds, image, PresentationSize, labelOld, matrixStore);
			// The layer colour starts as the pen colour. A solid text brush on an annotated label
			// replaces it, and a solid fill brush that is not fully transparent replaces both.
			Color layerColor = this.Pen.Color;
			if (IsAnnotated() && TextBrush is SolidBrush)
				layerColor = ((SolidBrush)this.TextBrush).Color;
			if (Brush is SolidBrush && ((SolidBrush)Brush).Color.A != 0)
				layerColor = ((SolidBrush)this.Brush).Color;
			ds.Add(DicomImage.CreateGraphicLayer(groupName, countLayers, layerColor));
		}
	}
}
