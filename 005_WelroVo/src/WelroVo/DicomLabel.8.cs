/*
 * Restores a label's font, rotation, sizing, shadow, area, text, alignment, pen and brush settings
 * from private attributes of a DICOM data set, and writes a label out as a graphic annotation plus
 * a coloured graphic layer. ReadSettings returns the coordinate scale that the stored area uses,
 * and it calls OnImport last on both of its exit paths, so that hook sees whatever settings were
 * applied. RenderLabel uses up a layer number on every call, even for labels it skips, so layer
 * names follow call order.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

using WelroVo.Enums;

namespace WelroVo
{
	/// <summary>
	/// Represents a text overlay
	/// </summary>
	public partial class DicomLabel
	{
		/// <summary>
		/// Each setting is applied only when its attribute has a value, so absent attributes leave
		/// the label's current values in place. If the 0x007A attribute has no value, nothing else
		/// is read and the returned scale stays 1 by 1.
		/// </summary>
		internal SizeF ReadSettings(DicomDataSet dataSet) 
		{
			SizeF scale = new SizeF(1, 1);
			if (!dataSet.GetAttributeByTag(0x6E15, 0x007A).ExistsWithValue)
			{
				OnImport(dataSet);
				return scale;
			}
			if (dataSet.GetAttributeByTag(0x6E15, 0x7A00).ExistsWithValue && dataSet.GetAttributeByTag(0x6E15, 0x7A01).ExistsWithValue) 
			{
				float fontSize = 0;
				string fontName = dataSet.GetAttributeByTag(0x6E15, 0x7A00).ToString();
				DicomAttribute sizeAttribute = dataSet.GetAttributeByTag(0x6E15, 0x7A01);
				// A two-byte value is read as an unsigned 16-bit size, and any other length goes
				// through GetFloatValue. A stored size of 0 becomes 1 through Math.Max below.
				if(sizeAttribute.ByteLength == 2) 
				{
                    fontSize = sizeAttribute.FirstUInt16();
				} 
				else 
				{
                    fontSize = sizeAttribute.GetFloatValue();
				}
				this.Font = new Font(fontName, Math.Max(fontSize, 1));
			}
			if (dataSet.GetAttributeByTag(0x6E15, 0x7A21).ExistsWithValue) 
				RotationMode = (RotationMode)dataSet.GetAttributeByTag(0x6E15, 0x7A21).FirstUInt16();
            if (dataSet.GetAttributeByTag(0x6E15, 0x7A22).ExistsWithValue) 
                RotationCentre = (RotationCentre)dataSet.GetAttributeByTag(0x6E15, 0x7A22).FirstUInt16();
			if (dataSet.GetAttributeByTag(0x6E15, 0x7A23).ExistsWithValue) 
				Angle = dataSet.GetAttributeByTag(0x6E15, 0x7A23).FirstUInt16();
            // An explicit mode at 0x7A20 takes precedence; otherwise the flag at 0x7A03 maps any
            // nonzero value to mode 3 and zero to mode 0.
            if (dataSet.GetAttributeByTag(0x6E15, 0x7A20).ExistsWithValue) 
                AutoSizeMode = (AutoSizeMode)dataSet.GetAttributeByTag(0x6E15, 0x7A20).FirstUInt16();
			else if (dataSet.GetAttributeByTag(0x6E15, 0x7A03).ExistsWithValue) 
			{
				int autoSize = dataSet.GetAttributeByTag(0x6E15, 0x7A03).FirstUInt16() > 0 ? 3 : 0;
				AutoSizeMode = (AutoSizeMode)autoSize;
			}
			if (dataSet.GetAttributeByTag(0x6E15, 0x7A04).ExistsWithValue) 
				ShowTextBox = dataSet.GetAttributeByTag(0x6E15, 0x7A04).FirstUInt16() > 0;
            if (dataSet.GetAttributeByTag(0x6E15, 0x7A05).ExistsWithValue) 
                ScaleFontSize = dataSet.GetAttributeByTag(0x6E15, 0x7A05).FirstUInt16() > 0;
			if (dataSet.GetAttributeByTag(0x6E15, 0x7A15).ExistsWithValue) 
				Shadow = dataSet.GetAttributeByTag(0x6E15, 0x7A15).FirstInt16();
            if (dataSet.GetAttributeByTag(0x6E15, 0x7A16).ExistsWithValue) 
                ShadowColor = Color.FromArgb(dataSet.GetAttributeByTag(0x6E15, 0x7A16).FirstInt32());
			if (dataSet.GetAttributeByTag(0x6E15, 0x7A07).ExistsWithValue && dataSet.GetAttributeByTag(0x6E15, 0x7A08).ExistsWithValue) 
			{
				// Any stored scale other than 1 by 1, such as 2 by 2, switches the label to output
				// scaling, while a stored 1 by 1 leaves ScaleMode as it was.
				scale = new SizeF(dataSet.GetAttributeByTag(0x6E15, 0x7A07).FirstUInt16(), dataSet.GetAttributeByTag(0x6E15, 0x7A08).FirstUInt16());
				if (scale != new SizeF(1, 1))
					ScaleMode = ScaleMode.doLabelScaleOutput;
			}
			if(dataSet.GetAttributeByTag(0x6E15, 0x7A09).ExistsWithValue) 
				LabelType = (LabelType)dataSet.GetAttributeByTag(0x6E15, 0x7A09).FirstUInt16();
            if (dataSet.GetAttributeByTag(0x6E15, 0x7A0A).ExistsWithValue
				&& dataSet.GetAttributeByTag(0x6E15, 0x7A0B).ExistsWithValue
				&& dataSet.GetAttributeByTag(0x6E15, 0x7A0C).ExistsWithValue
				&& dataSet.GetAttributeByTag(0x6E15, 0x7A0D).ExistsWithValue)
			{
                Area = new RectangleF(dataSet.GetAttributeByTag(0x6E15, 0x7A0A).FirstInt16(), dataSet.GetAttributeByTag(0x6E15, 0x7A0B).FirstInt16(), dataSet.GetAttributeByTag(0x6E15, 0x7A0C).FirstInt16(), dataSet.GetAttributeByTag(0x6E15, 0x7A0D).FirstInt16());
				// A cell-scaled label that is not a poly shape and has a stored area moves to the
				// 1000-based cell mode. The returned scale then becomes 1000 by 1000, overriding
				// any scale read above.
				if (ScaleMode == ScaleMode.doLabelScaleCell && !IsPolyShape())
				{
					ScaleMode = ScaleMode.doLabelScaleCell1000;
					scale = new SizeF(1000, 1000);
				}
			}
			if (dataSet.GetAttributeByTag(0x6E15, 0x7A0E).ExistsWithValue) 
			{
				// Stored text forces the Special type, overriding any type read from 0x7A09.
				LabelType = LabelType.Special;
				Text = dataSet.GetAttributeByTag(0x6E15, 0x7A0E).String;
			}
			if (dataSet.GetAttributeByTag(0x6E15, 0x7A0F).ExistsWithValue) {
				ushort alignment = dataSet.GetAttributeByTag(0x6E15, 0x7A0F).FirstUInt16();
				// The low two bits hold the horizontal alignment and the remaining bits hold the
				// vertical one: a stored 6 gives Alignment 2 and LineAlignment 1.
				StringFormat.Alignment = (StringAlignment)(alignment & 0x3);
				StringFormat.LineAlignment = (StringAlignment)(alignment / 0x4);
			}
			if (dataSet.GetAttributeByTag(0x6E15, 0x7A10).ExistsWithValue) 
				pen.DashStyle = (DashStyle)dataSet.GetAttributeByTag(0x6E15, 0x7A10).FirstUInt16();
			if (dataSet.GetAttributeByTag(0x6E15, 0x7A11).ExistsWithValue) 
				pen.Width = dataSet.GetAttributeByTag(0x6E15, 0x7A11).FirstUInt16();
			if (dataSet.GetAttributeByTag(0x6E15, 0x7A14).ExistsWithValue)
				Tag = dataSet.GetAttributeByTag(0x6E15, 0x7A14).ToString();
			if (dataSet.GetAttributeByTag(0x6E15, 0x7A18).ExistsWithValue) 
				textBrush = new SolidBrush(Color.FromArgb(dataSet.GetAttributeByTag(0x6E15, 0x7A18).FirstInt32()));
			if (dataSet.GetAttributeByTag(0x6E15, 0x7A19).ExistsWithValue) 
				fillBrush = new SolidBrush(Color.FromArgb(dataSet.GetAttributeByTag(0x6E15, 0x7A19).FirstInt32()));
			if (dataSet.GetAttributeByTag(0x6E15, 0x7A1A).ExistsWithValue) 
				pen.Color = Color.FromArgb(dataSet.GetAttributeByTag(0x6E15, 0x7A1A).FirstInt32());
			OnImport(dataSet);
			return scale;
		}

		/// <summary>
		/// Replaces the caller's array with a new one of the given length and copies as many
		/// leading values as fit. Extra slots stay 0, and values beyond the new length are dropped.
		/// </summary>
		internal void ResizeArray(ref float[] values, int length) {
			float[] previous = values;
			values = new float[length];
			for(int index = 0; index < length && index < previous.Length; index ++) {
				values[index] = previous[index];
			}
		}

		internal void RenderLabel(DicomDataSetCollection annotations, DicomDataSetCollection layers, bool option, ref int layerNumber, Matrix[] transforms, Rectangle bounds, DicomImage image, Size size, DicomLabel parent, Matrix[] parentTransforms)
		{
			// The name takes the number before the increment, and the increment happens before any
			// early return, so a skipped label still uses up a number. For example, with
			// layerNumber 3 the name is LAYER3 and the layer below is created with 4.
			string layerName = "LAYER" + layerNumber ++;
			if(!Visible)
				return;
			if(image != null && image.IsLabelValid(this) == false)
				return;
			if(ScaleMode == ScaleMode.Image3D)
				return;
			ExportGraphicAnnotation(annotations, layerName, option, transforms, bounds, image, size, parent, parentTransforms);
			// The pen colour is the default. A formatted label's solid text brush overrides it,
			// and a solid fill brush that is not fully transparent overrides both, because the
			// last match wins.
			Color colour = DrawingExtensions.GetPenColor(Pen);
			if(IsFormatted() && TextBrush is SolidBrush)
				colour = ((SolidBrush)TextBrush).Color;
			if(Brush is SolidBrush && ((SolidBrush)Brush).Color.A != 0)
				colour = ((SolidBrush)Brush).Color;
			layers.Add(DicomImage.CreateGraphicLayer(layerName, layerNumber, colour));
		}
	}
}
