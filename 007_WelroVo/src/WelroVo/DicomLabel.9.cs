/*
 * Restores a label's font, rotation, sizing, shadow, alignment, pen, brushes and area from a data
 * set, and writes a label out as a graphic annotation with its own display layer. LoadFromDataSet
 * sets each property only when its attribute exists with a value, so missing attributes leave the
 * current settings in place. It returns the size that the label's coordinates refer to, and it may
 * switch ScaleMode to match that size. ResizeFloatArray resizes a coordinate array in place
 * through its ref parameter. AddLayerLabel uses up a layer number on every call, even when it
 * skips the label, then calls WriteGraphic and adds a layer coloured from the pen, text brush or
 * fill brush.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using WelroVo.Enums;

namespace WelroVo
{
	public partial class DicomLabel
	{
		/// <summary>
		/// Reads the label settings from a data set and returns the size its coordinates refer to
		/// </summary>
		internal SizeF LoadFromDataSet(DicomDataSet ds)
		{
			// Returned as 1x1 unless the display size or the cell-area branch below replaces it; a
			// 1x1 size does not trigger output scaling.
			SizeF baseSize = new SizeF(1,1);

			// Everything below depends on Keyword122 having a value; without it only OnImport runs
			// and 1x1 is returned.
			if (ds.GetAttributeByKeyword(DicomTagKeyword.Keyword122).ExistsWithValue)
			{
				if (ds.GetAttributeByKeyword(DicomTagKeyword.FontName).ExistsWithValue && ds.GetAttributeByKeyword(DicomTagKeyword.FontSize).ExistsWithValue)
				{
					string font = ds.GetAttributeByKeyword(DicomTagKeyword.FontName).ToString();
					DicomAttribute fsAttr = ds.GetAttributeByKeyword(DicomTagKeyword.FontSize);
					// A two-byte value is read as a 16-bit integer, any other length as a float;
					// Math.Max then keeps the size at least 1, so 0 becomes 1.
					float fontSize = (fsAttr.DataLength == 2u) ? fsAttr.GetFirstUInt16() : fsAttr.GetFirstFloat();
					Font = new Font(font, Math.Max(fontSize, 1));
				}

				if (ds.GetAttributeByKeyword(DicomTagKeyword.FontStyle2).ExistsWithValue)
				{
					// Rebuilding the Font applies the stored style to the font loaded above,
					// falling back to Arial and MinFontSize when the name is empty or the size is
					// zero.
					Font = new Font(string.IsNullOrEmpty(Font.Name) ? "Arial" : Font.Name, Font.Size == 0f ? DicomGlobal.MinFontSize : Font.Size, (FontStyle) ds.GetAttributeByKeyword(DicomTagKeyword.FontStyle2).GetFirstUInt16());
				}

				if (ds.GetAttributeByKeyword(DicomTagKeyword.RotationMode2).ExistsWithValue)
					RotationMode = (RotationMode) ds.GetAttributeByKeyword(DicomTagKeyword.RotationMode2).GetFirstUInt16();

				if (ds.GetAttributeByKeyword(DicomTagKeyword.RotationCentre2).ExistsWithValue)
					RotationCentre = (RotationCentre) ds.GetAttributeByKeyword(DicomTagKeyword.RotationCentre2).GetFirstUInt16();

				if (ds.GetAttributeByKeyword(DicomTagKeyword.TextAngle).ExistsWithValue)
					Angle = ds.GetAttributeByKeyword(DicomTagKeyword.TextAngle).GetFirstUInt16();

				if (ds.GetAttributeByKeyword(DicomTagKeyword.RotationPoint).ExistsWithValue)
					RotationPoint = new PointF(ds.GetAttributeByKeyword(DicomTagKeyword.RotationPoint).GetFloatValues()[0], ds.GetAttributeByKeyword(DicomTagKeyword.RotationPoint).GetFloatValues()[1]);

				// AutoSizeMode2 wins when present; otherwise a non-zero AutoSize maps to
				// amFullSize and zero maps to amNone.
				if (ds.GetAttributeByKeyword(DicomTagKeyword.AutoSizeMode2).ExistsWithValue)
					AutoSizeMode = (AutoSizeMode) ds.GetAttributeByKeyword(DicomTagKeyword.AutoSizeMode2).GetFirstUInt16();
				else if (ds.GetAttributeByKeyword(DicomTagKeyword.AutoSize).ExistsWithValue)
					AutoSizeMode = ds.GetAttributeByKeyword(DicomTagKeyword.AutoSize).GetFirstUInt16() > 0 ? AutoSizeMode.amFullSize : AutoSizeMode.amNone;

				if (ds.GetAttributeByKeyword(DicomTagKeyword.ShowTextBox).ExistsWithValue)
					ShowTextBox = ds.GetAttributeByKeyword(DicomTagKeyword.ShowTextBox).GetFirstUInt16() > 0;

				if (ds.GetAttributeByKeyword(DicomTagKeyword.ScaleFontSize).ExistsWithValue)
					ScaleFontSize = ds.GetAttributeByKeyword(DicomTagKeyword.ScaleFontSize).GetFirstUInt16() > 0;

				if (ds.GetAttributeByKeyword(DicomTagKeyword.ShadowOffset).ExistsWithValue)
					Shadow = ds.GetAttributeByKeyword(DicomTagKeyword.ShadowOffset).GetFirstInt16();

				if (ds.GetAttributeByKeyword(DicomTagKeyword.ShadowColor2).ExistsWithValue)
					ShadowColor = Color.FromArgb(ds.GetAttributeByKeyword(DicomTagKeyword.ShadowColor2).GetFirstInt32());

				if (ds.GetAttributeByKeyword(DicomTagKeyword.DisplayWidth).ExistsWithValue && ds.GetAttributeByKeyword(DicomTagKeyword.DisplayHeight).ExistsWithValue)
				{
					// For example, 512 x 512 switches ScaleMode to doLabelScaleOutput, while 1 x 1
					// leaves ScaleMode unchanged.
					baseSize = new SizeF(ds.GetAttributeByKeyword(DicomTagKeyword.DisplayWidth).GetFirstUInt16(), ds.GetAttributeByKeyword(DicomTagKeyword.DisplayHeight).GetFirstUInt16());
					if (baseSize != new SizeF(1, 1))
						ScaleMode = ScaleMode.doLabelScaleOutput;
				}

				if (ds.GetAttributeByKeyword(DicomTagKeyword.LabelType2).ExistsWithValue)
					LabelType = (LabelType) ds.GetAttributeByKeyword(DicomTagKeyword.LabelType2).GetFirstUInt16();

				if (ds.GetAttributeByKeyword(DicomTagKeyword.AreaLeft).ExistsWithValue && ds.GetAttributeByKeyword(DicomTagKeyword.AreaTop).ExistsWithValue
					&& ds.GetAttributeByKeyword(DicomTagKeyword.AreaWidth).ExistsWithValue && ds.GetAttributeByKeyword(DicomTagKeyword.AreaHeight).ExistsWithValue)
				{
					Area = new RectangleF(ds.GetAttributeByKeyword(DicomTagKeyword.AreaLeft).GetFirstFloat(), ds.GetAttributeByKeyword(DicomTagKeyword.AreaTop).GetFirstFloat(), ds.GetAttributeByKeyword(DicomTagKeyword.AreaWidth).GetFirstFloat(), ds.GetAttributeByKeyword(DicomTagKeyword.AreaHeight).GetFirstFloat());
					// This runs after the display size step, so a size such as 512 x 512 has
					// already left doLabelScaleCell. Only a label still in cell scaling that is
					// not a polyline or polygon moves to 1000-unit coordinates, with a 1000x1000
					// base.
					if (ScaleMode == ScaleMode.doLabelScaleCell && !IsPolyLineOrPolygon())
					{
						ScaleMode = ScaleMode.doLabelScaleCell1000;
						baseSize = new SizeF(1000, 1000);
					}
				}

				if (ds.GetAttributeByKeyword(DicomTagKeyword.MinArrowSize).ExistsWithValue)
					MinArrowSize = ds.GetAttributeByKeyword(DicomTagKeyword.MinArrowSize).GetFirstUInt16();

				if (ds.GetAttributeByKeyword(DicomTagKeyword.Text2).ExistsWithValue)
				{
					// Text forces the Special type, overriding any LabelType2 value read above.
					LabelType = LabelType.Special;
					Text = ds.GetAttributeByKeyword(DicomTagKeyword.Text2).String;
				}

				if (ds.GetAttributeByKeyword(DicomTagKeyword.TextAlignment).ExistsWithValue)
				{
					ushort align = ds.GetAttributeByKeyword(DicomTagKeyword.TextAlignment).GetFirstUInt16();
					// The low two bits give the horizontal alignment and the value divided by 4
					// gives the vertical one. For example, 6 gives Alignment 2 (Far) and
					// LineAlignment 1 (Center).
					StringFormat.Alignment = (StringAlignment) (align & 3);
					StringFormat.LineAlignment = (StringAlignment) (align / 4);
				}

				if (ds.GetAttributeByKeyword(DicomTagKeyword.PenStyle).ExistsWithValue)
					defaultPen.DashStyle = (System.Drawing.Drawing2D.DashStyle) ds.GetAttributeByKeyword(DicomTagKeyword.PenStyle).GetFirstUInt16();

				if (ds.GetAttributeByKeyword(DicomTagKeyword.PenDashLength).ExistsWithValue)
					defaultPen.DashPattern = ds.GetAttributeByKeyword(DicomTagKeyword.PenDashLength).GetFloatValues();

				if (ds.GetAttributeByKeyword(DicomTagKeyword.LineWidth).ExistsWithValue)
					defaultPen.Width = ds.GetAttributeByKeyword(DicomTagKeyword.LineWidth).GetFirstUInt16();

				if (ds.GetAttributeByKeyword(DicomTagKeyword.Tag2).ExistsWithValue)
					Tag = ds.GetAttributeByKeyword(DicomTagKeyword.Tag2).ToString();

				// TextColor is stored in backgroundBrush2 and FillColor in backgroundBrush; both
				// are read as ARGB integers.
				if (ds.GetAttributeByKeyword(DicomTagKeyword.TextColor).ExistsWithValue)
					backgroundBrush2 = new SolidBrush(Color.FromArgb(ds.GetAttributeByKeyword(DicomTagKeyword.TextColor).GetFirstInt32()));

				if (ds.GetAttributeByKeyword(DicomTagKeyword.FillColor).ExistsWithValue)
					backgroundBrush = new SolidBrush(Color.FromArgb(ds.GetAttributeByKeyword(DicomTagKeyword.FillColor).GetFirstInt32()));

				if (ds.GetAttributeByKeyword(DicomTagKeyword.PenColor).ExistsWithValue)
					defaultPen.Color = Color.FromArgb(ds.GetAttributeByKeyword(DicomTagKeyword.PenColor).GetFirstInt32());
			}

			// OnImport runs whether or not the settings block ran.
			OnImport(ds);
			return baseSize;
		}

		/// <summary>
		/// Resizes a coordinate array, keeping its first values
		/// </summary>
		internal void ResizeFloatArray(ref float[] from, int count)
		{
			// The old values are copied to temp first because from is reassigned to a new array of
			// length count.
			float[] temp = DicomUtilities.CreateFloatArray(from.Length);
			from.CopyTo(temp, 0);
			from = DicomUtilities.CreateFloatArray(count);
			// Only min(count, old length) values are copied, so when growing, the extra entries
			// keep whatever CreateFloatArray gives them.
			for (int i=0; i<Math.Min(count, temp.Length); i++)
				from[i] = temp[i];
		}

		/// <summary>
		/// Writes this label as a graphic annotation and adds its display layer
		/// </summary>
		internal void AddLayerLabel(DicomDataSetCollection combine, DicomDataSetCollection exportDataSets, bool convert, ref int layer, Matrix[] cropTransform, Rectangle crop, DicomImage sourceImage, Size imageOffset, DicomLabel label, Matrix[] preMultiply)
		{
			// The counter is incremented before the visibility checks, so a skipped label still
			// uses up a number. With layer 3 the name is LAYER3 and layer becomes 4.
			string name = "LAYER" + (layer++).ToString();

			if (!Visible)
				return;

			if (sourceImage != null && !sourceImage.IsLabelValid(this))
				return;

			if (ScaleMode == ScaleMode.Image3D)
				return;

			// WriteGraphic receives the pre-increment name, while CreateGraphicLayer below
			// receives the incremented layer value, 4 in the example above.
			WriteGraphic(combine, name, convert, cropTransform, crop, sourceImage, imageOffset, label, preMultiply);
			// The colour priority rises from pen to text brush to fill brush; each later match
			// overrides the earlier one.
			Color color = ColorConverter.FromPen(Pen);

			if (IsTextLabel() && TextBrush is SolidBrush)
				color = ((SolidBrush)TextBrush).Color;

			// A fill brush counts only when its alpha is non-zero, so a transparent fill keeps the
			// pen or text colour.
			if (Brush is SolidBrush && ((SolidBrush)Brush).Color.A != 0)
				color = ((SolidBrush)Brush).Color;

			exportDataSets.Add(DicomImage.CreateGraphicLayer(name, layer, color));
		}
	}
}
