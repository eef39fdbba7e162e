using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Collections.ObjectModel;
namespace WelroVo {
	public partial class DicomLabel {

		/// <summary>
		/// Reads saved label settings from private group 6E15. Each setting is applied only if its
		/// element holds a value, so absent elements keep the current property values. Returns the
		/// scale the saved area is expressed in, which is 1x1 unless changed below.
		/// </summary>
		internal SizeF LoadSettings(DicomDataSet dataSet){
			SizeF scale=new SizeF(1f,1f);
			// Element 007A gates the whole block. Without it nothing is read, but OnImport still
			// runs and the scale stays 1x1.
			if(dataSet.GetAttribute((ushort)0x6E15,(ushort)0x007A).ExistsWithValue){
				if(dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A00).ExistsWithValue&&dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A01).ExistsWithValue){
					string fontName=dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A00).ToString();
					DicomAttribute sizeAttribute=dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A01);
					float fontSize;
					// A two-byte size is read as an unsigned 16-bit integer, and any other length
					// as a float.
					if(sizeAttribute.ByteLength==2u){
						fontSize=sizeAttribute.GetFirstUInt16();
					}else{
						fontSize=sizeAttribute.GetFirstFloat();
					}
					// Clamped to at least 1, so a stored size of 0 still yields a usable font.
					Font=new Font(fontName,Math.Max(fontSize,1f));
				}
				if(dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A21).ExistsWithValue){
					RotationMode=(Enums.RotationMode)dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A21).GetFirstUInt16();
				}
				if(dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A22).ExistsWithValue){
					RotationCentre=(Enums.RotationCentre)dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A22).GetFirstUInt16();
				}
				if(dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A23).ExistsWithValue){
					Angle=dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A23).GetFirstUInt16();
				}
				if(dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A24).ExistsWithValue){
					RotationPoint=new PointF(dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A24).ToFloatArray()[0],dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A24).ToFloatArray()[1]);
				}
				if(dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A20).ExistsWithValue){
					AutoSizeMode=(Enums.AutoSizeMode)dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A20).GetFirstUInt16();
				}else if(dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A03).ExistsWithValue){
					int autoSizeState=dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A03).GetFirstUInt16()>0?3:0;
					AutoSizeMode=(Enums.AutoSizeMode)autoSizeState;
				}
				if(dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A04).ExistsWithValue){
					ShowTextBox=dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A04).GetFirstUInt16()>0;
				}
				if(dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A05).ExistsWithValue){
					ScaleFontSize=dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A05).GetFirstUInt16()>0;
				}
				if(dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A15).ExistsWithValue){
					Shadow=dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A15).GetFirstInt16();
				}
				if(dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A16).ExistsWithValue){
					ShadowColor=Color.FromArgb(dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A16).GetFirstInt32());
				}
				if(dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A07).ExistsWithValue&&dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A08).ExistsWithValue){
					scale=new SizeF((float)dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A07).GetFirstUInt16(),(float)dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A08).GetFirstUInt16());
					// A saved scale of exactly 1x1 leaves ScaleMode untouched.
					if(scale!=new SizeF(1f,1f)){
						ScaleMode=Enums.ScaleMode.doLabelScaleOutput;
					}
				}
				if(dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A09).ExistsWithValue){
					LabelType=(Enums.LabelType)dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A09).GetFirstUInt16();
				}
				if(dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A0A).ExistsWithValue&&dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A0B).ExistsWithValue&&dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A0C).ExistsWithValue&&dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A0D).ExistsWithValue){
					Area=new RectangleF((float)dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A0A).GetFirstInt16(),(float)dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A0B).GetFirstInt16(),(float)dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A0C).GetFirstInt16(),(float)dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A0D).GetFirstInt16());
					// This runs after the scale elements, so when the mode is still cell-scaled, a
					// non-poly label's area is taken as 1000x1000 units. That overrides any scale
					// read above.
					if(ScaleMode==Enums.ScaleMode.doLabelScaleCell&&!IsPolyShape()){
						ScaleMode=Enums.ScaleMode.doLabelScaleCell1000;
						scale=new SizeF(1000f,1000f);
					}
				}
				// Stored text forces the Special label type, even if 7A09 set another type
				// earlier.
				if(dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A0E).ExistsWithValue){
					LabelType=Enums.LabelType.Special;
					Text=dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A0E).String;
				}
				if(dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A0F).ExistsWithValue){
					ushort alignment=dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A0F).GetFirstUInt16();
					// The low two bits hold horizontal alignment and the rest hold vertical. For
					// example, 6 gives Alignment 2 and LineAlignment 1.
					StringFormat.Alignment=(StringAlignment)(alignment&3);
					StringFormat.LineAlignment=(StringAlignment)(alignment/4);
				}
				if(dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A10).ExistsWithValue){
					borderPen.DashStyle=(DashStyle)(int)dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A10).GetFirstUInt16();
				}
				if(dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A11).ExistsWithValue){
					borderPen.Width=(float)dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A11).GetFirstUInt16();
				}
				if(dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A14).ExistsWithValue){
					Tag=dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A14).ToString();
				}
				if(dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A18).ExistsWithValue){
					bit=new SolidBrush(Color.FromArgb(dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A18).GetFirstInt32()));
				}
				if(dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A19).ExistsWithValue){
					fillBrush=new SolidBrush(Color.FromArgb(dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A19).GetFirstInt32()));
				}
				if(dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A1A).ExistsWithValue){
					borderPen.Color=Color.FromArgb(dataSet.GetAttribute((ushort)0x6E15,(ushort)0x7A1A).GetFirstInt32());
				}
			}
			// Runs whether or not the settings block was present.
			OnImport(dataSet);
			return scale;
		}

		/// <summary>
		/// Keeps the first min(old, new) values. When growing, the extra elements are left as
		/// NewFloatArray created them.
		/// </summary>
		internal void ResizeBuffer(ref float[] buffer,int length){
			float[] old=ImageUtilities.NewFloatArray((long)buffer.Length);
			buffer.CopyTo(old,0);
			buffer=ImageUtilities.NewFloatArray((long)length);
			for(int i=0;i<length&&i<old.Length;i++){
				buffer[i]=old[i];
			}
		}

		internal void RenderLabel(DicomDataSetCollection graphicObjects,DicomDataSetCollection graphicLayers,bool recurse,ref int layerNumber,Matrix[] transforms,Rectangle bounds,DicomImage image,Size cellSize,DicomLabel parentLabel,Matrix[] parentTransforms){
			// The layer number advances even for labels that are skipped below, so numbering stays
			// aligned with label order.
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
			// Colour precedence is pen, then solid text brush if there is text, then a solid fill
			// brush that is not fully transparent. Each later source overrides the earlier ones.
			Color layerColour=GraphicsExtensions.GetPenColor(Pen);
			if(HasText()&&TextBrush is SolidBrush){
				layerColour=((SolidBrush)TextBrush).Color;
			}
			if(Brush is SolidBrush&&((SolidBrush)Brush).Color.A!=0){
				layerColour=((SolidBrush)Brush).Color;
			}
			((Collection<DicomDataSet>)graphicLayers).Add(DicomImage.CreateGraphicLayer(layerName,layerNumber,layerColour));
		}
	}
}
