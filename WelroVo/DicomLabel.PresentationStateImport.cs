/*
 * Restores a label's display settings from attributes in DICOM group 0x6E15 and emits a label as
 * graphic objects plus a named, coloured graphic layer. LoadSettings reads each attribute only
 * when it exists with a value, so absent attributes leave the current properties as they were. It
 * then calls OnImport and returns a scale factor. ResizeBuffer resizes a float array while keeping
 * its leading values. RenderLabel hands drawing to BuildLabelGraphic and picks a layer colour from
 * the pen, text brush or fill.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Collections.ObjectModel;
namespace WelroVo {
	public partial class DicomLabel {

		/// <summary>
		/// Returns 1x1 unless the scale attributes are read. Every read is gated on the
		/// 0x6E15,0x007A attribute, but OnImport runs either way.
		/// </summary>
		internal SizeF LoadSettings(DicomDataSet dataSet){
			SizeF scale=new SizeF(1f,1f);
			if(dataSet.GetAttributeByTag(0x6E15,0x007A).ExistsWithValue){
				if(dataSet.GetAttributeByTag(0x6E15,0x7A00).ExistsWithValue&&dataSet.GetAttributeByTag(0x6E15,0x7A01).ExistsWithValue){
					string fontName=dataSet.GetAttributeByTag(0x6E15,0x7A00).ToString();
					DicomAttribute sizeAttribute=dataSet.GetAttributeByTag(0x6E15,0x7A01);
					float fontSize;
					// A two-byte value is read as an unsigned integer and anything else as a
					// float. The size is then clamped to at least 1, so a stored 0 gives a 1-point
					// font.
					if(sizeAttribute.DataLength==2u){
						fontSize=sizeAttribute.ReadUInt16();
					}else{
						fontSize=sizeAttribute.GetFloat();
					}
					Font=new Font(fontName,Math.Max(fontSize,1f));
				}
				if(dataSet.GetAttributeByTag(0x6E15,0x7A21).ExistsWithValue){
					RotationMode=(Enums.RotationMode)dataSet.GetAttributeByTag(0x6E15,0x7A21).ReadUInt16();
				}
				if(dataSet.GetAttributeByTag(0x6E15,0x7A22).ExistsWithValue){
					RotationCentre=(Enums.RotationCentre)dataSet.GetAttributeByTag(0x6E15,0x7A22).ReadUInt16();
				}
				if(dataSet.GetAttributeByTag(0x6E15,0x7A23).ExistsWithValue){
					Angle=dataSet.GetAttributeByTag(0x6E15,0x7A23).ReadUInt16();
				}
				if(dataSet.GetAttributeByTag(0x6E15,0x7A24).ExistsWithValue){
					RotationPoint=new PointF(dataSet.GetAttributeByTag(0x6E15,0x7A24).GetFloatAt(0),dataSet.GetAttributeByTag(0x6E15,0x7A24).GetFloatAt(1));
				}
				if(dataSet.GetAttributeByTag(0x6E15,0x7A20).ExistsWithValue){
					AutoSizeMode=(Enums.AutoSizeMode)dataSet.GetAttributeByTag(0x6E15,0x7A20).ReadUInt16();
				}else if(dataSet.GetAttributeByTag(0x6E15,0x7A03).ExistsWithValue){
					int autoSizeState=dataSet.GetAttributeByTag(0x6E15,0x7A03).ReadUInt16()>0?3:0;
					AutoSizeMode=(Enums.AutoSizeMode)autoSizeState;
				}
				if(dataSet.GetAttributeByTag(0x6E15,0x7A04).ExistsWithValue){
					ShowTextBox=dataSet.GetAttributeByTag(0x6E15,0x7A04).ReadUInt16()>0;
				}
				if(dataSet.GetAttributeByTag(0x6E15,0x7A05).ExistsWithValue){
					ScaleFontSize=dataSet.GetAttributeByTag(0x6E15,0x7A05).ReadUInt16()>0;
				}
				if(dataSet.GetAttributeByTag(0x6E15,0x7A15).ExistsWithValue){
					Shadow=dataSet.GetAttributeByTag(0x6E15,0x7A15).ReadInt16();
				}
				if(dataSet.GetAttributeByTag(0x6E15,0x7A16).ExistsWithValue){
					ShadowColor=Color.FromArgb(dataSet.GetAttributeByTag(0x6E15,0x7A16).GetInt32());
				}
				if(dataSet.GetAttributeByTag(0x6E15,0x7A07).ExistsWithValue&&dataSet.GetAttributeByTag(0x6E15,0x7A08).ExistsWithValue){
					scale=new SizeF(dataSet.GetAttributeByTag(0x6E15,0x7A07).ReadUInt16(),dataSet.GetAttributeByTag(0x6E15,0x7A08).ReadUInt16());
					// A scale other than 1x1, such as 2x3, switches ScaleMode to output scaling.
					// The scale is still returned when it is 1x1.
					if(scale!=new SizeF(1f,1f)){
						ScaleMode=Enums.ScaleMode.doLabelScaleOutput;
					}
				}
				if(dataSet.GetAttributeByTag(0x6E15,0x7A09).ExistsWithValue){
					LabelType=(Enums.LabelType)dataSet.GetAttributeByTag(0x6E15,0x7A09).ReadUInt16();
				}
				if(dataSet.GetAttributeByTag(0x6E15,0x7A0A).ExistsWithValue&&dataSet.GetAttributeByTag(0x6E15,0x7A0B).ExistsWithValue&&dataSet.GetAttributeByTag(0x6E15,0x7A0C).ExistsWithValue&&dataSet.GetAttributeByTag(0x6E15,0x7A0D).ExistsWithValue){
					Area=new RectangleF(dataSet.GetAttributeByTag(0x6E15,0x7A0A).ReadInt16(),dataSet.GetAttributeByTag(0x6E15,0x7A0B).ReadInt16(),dataSet.GetAttributeByTag(0x6E15,0x7A0C).ReadInt16(),dataSet.GetAttributeByTag(0x6E15,0x7A0D).ReadInt16());
					// This check runs after the scale block, so a label already switched to output
					// scaling keeps that mode. A cell-scaled label that is not a poly shape moves
					// to the 1000 variant and returns 1000x1000, replacing any scale read earlier.
					if(ScaleMode==Enums.ScaleMode.doLabelScaleCell&&!IsPolyShape()){
						ScaleMode=Enums.ScaleMode.doLabelScaleCell1000;
						scale=new SizeF(1000f,1000f);
					}
				}
				// Stored text forces LabelType to Special and overrides the 0x7A09 value read
				// above.
				if(dataSet.GetAttributeByTag(0x6E15,0x7A0E).ExistsWithValue){
					LabelType=Enums.LabelType.Special;
					Text=dataSet.GetAttributeByTag(0x6E15,0x7A0E).String;
				}
				if(dataSet.GetAttributeByTag(0x6E15,0x7A0F).ExistsWithValue){
					ushort alignment=dataSet.GetAttributeByTag(0x6E15,0x7A0F).ReadUInt16();
					// The low two bits give the horizontal alignment and the value divided by 4
					// gives the vertical one. For example, 6 gives 2 and 1.
					StringFormat.Alignment=(StringAlignment)(alignment&3);
					StringFormat.LineAlignment=(StringAlignment)(alignment/4);
				}
				if(dataSet.GetAttributeByTag(0x6E15,0x7A10).ExistsWithValue){
					borderPen.DashStyle=(DashStyle)(int)dataSet.GetAttributeByTag(0x6E15,0x7A10).ReadUInt16();
				}
				if(dataSet.GetAttributeByTag(0x6E15,0x7A11).ExistsWithValue){
					borderPen.Width=dataSet.GetAttributeByTag(0x6E15,0x7A11).ReadUInt16();
				}
				if(dataSet.GetAttributeByTag(0x6E15,0x7A14).ExistsWithValue){
					Tag=dataSet.GetAttributeByTag(0x6E15,0x7A14).ToString();
				}
				if(dataSet.GetAttributeByTag(0x6E15,0x7A18).ExistsWithValue){
					textBrush=new SolidBrush(Color.FromArgb(dataSet.GetAttributeByTag(0x6E15,0x7A18).GetInt32()));
				}
				if(dataSet.GetAttributeByTag(0x6E15,0x7A19).ExistsWithValue){
					fillBrush=new SolidBrush(Color.FromArgb(dataSet.GetAttributeByTag(0x6E15,0x7A19).GetInt32()));
				}
				if(dataSet.GetAttributeByTag(0x6E15,0x7A1A).ExistsWithValue){
					borderPen.Color=Color.FromArgb(dataSet.GetAttributeByTag(0x6E15,0x7A1A).GetInt32());
				}
			}
			OnImport(dataSet);
			return scale;
		}

		/// <summary>
		/// Copies the buffer aside and then replaces it with a new array of the requested length.
		/// Only the first min(old, new) values are carried over, so shrinking from 5 to 3 keeps the
		/// first three.
		/// </summary>
		internal void ResizeBuffer(ref float[] buffer,int length){
			float[] old=DicomHelpers.CreateFloatArray(buffer.Length);
			buffer.CopyTo(old,0);
			buffer=DicomHelpers.CreateFloatArray(length);
			for(int i=0;i<length&&i<old.Length;i++){
				buffer[i]=old[i];
			}
		}

		internal void RenderLabel(DicomDataSetCollection graphicObjects,DicomDataSetCollection graphicLayers,bool recurse,ref int layerNumber,Matrix[] transforms,Rectangle bounds,DicomImage image,Size cellSize,DicomLabel parentLabel,Matrix[] parentTransforms){
			// The name uses the number before the increment, and the counter advances even for
			// labels skipped below. For example, 4 gives the name "LAYER4", and the layer is
			// created with 5.
			string layerName="LAYER"+layerNumber++;
			if(!Visible){
				return;
			}
			if(image!=null&&!image.IsLabelValid(this)){
				return;
			}
			if(ScaleMode==Enums.ScaleMode.Image3D){
				return;
			}
			BuildLabelGraphic(graphicObjects,layerName,recurse,transforms,bounds,image,cellSize,parentLabel,parentTransforms);
			// Colour precedence runs from the pen colour, to the text colour when there is text,
			// to a non-transparent solid fill, which wins last.
			Color layerColour=GraphicsExtensions.PenColor(Pen);
			if(HasText()&&TextBrush is SolidBrush){
				layerColour=((SolidBrush)TextBrush).Color;
			}
			if(Brush is SolidBrush&&((SolidBrush)Brush).Color.A!=0){
				layerColour=((SolidBrush)Brush).Color;
			}
			graphicLayers.Add(DicomImage.CreateGraphicLayer(layerName,layerNumber,layerColour));
		}
	}
}
